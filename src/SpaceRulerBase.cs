/*
 * Keeps a static registry of live space ruler controls, plus two counting locks that switch all of
 * them at once. Each SpaceRulerBase adds itself to the list when constructed and removes itself in
 * Dispose. SpaceRulerLock disables every registered ruler and re-enables them once the count of
 * undisposed locks is back at zero. SpaceRulerMeasurementsHiddenLock hides all measurements when
 * the first lock appears and shows them again when the last one is disposed. Rulers only come back
 * after every lock is disposed, which suits a using block.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using System.Windows;
using System.Windows.Controls;
using System.Threading;

namespace DentalHelperLib
{
    /// <summary>
    /// provides common functionality for class aggregation
    /// allows to enforce methods to enable / disable all participating instances
    /// e.g. prohibit running SR tool, while certain conditions are reached
    /// </summary>
    public abstract class SpaceRulerBase : UserControlWithChangeableOnlineHelp, IDisposable
    {
        public static IList<SpaceRulerBase> ActiveSpaceRulers
        {
            get
            {
                return _ActiveSpaceRulers;
            }
        }

        /// <summary>
        /// Shared by every ruler in the process. The locks walk this list only when they are
        /// created and when the last one is disposed, so a ruler created while a lock is held is
        /// not disabled or hidden by that lock.
        /// </summary>
        private static IList<SpaceRulerBase> _ActiveSpaceRulers = new List<SpaceRulerBase>();

        public SpaceRulerBase()
            : base()
        {
            _ActiveSpaceRulers.Add(this);
        }

        public virtual void Dispose()
        {
            _ActiveSpaceRulers.Remove(this);
        }

        public abstract void Disable();
        public abstract void Enable();
        public abstract bool HideAllMeasurements
        {
            get;
            set;
        }
    }

    public class SpaceRulerLock : IDisposable
    {
        private static int m_ActiveLockCount = 0;

        /// <summary>
        /// Locks may nest: each constructor calls Disable again on every ruler, but only the
        /// Dispose that brings the count to zero calls Enable. Example: two locks give a count of
        /// 2; the first Dispose leaves 1 and the rulers stay disabled; the second leaves 0 and
        /// Enable runs.
        /// </summary>
        public SpaceRulerLock()
            : base()
        {
            // space ruler is calling slow operations
            // which enforce the lock disposal after they are finished
            m_ActiveLockCount++;
            foreach (var sb in SpaceRulerBase.ActiveSpaceRulers)
            {
                sb.Disable();
            }
        }

        public void Dispose()
        {
            m_ActiveLockCount--;
            
            if (m_ActiveLockCount == 0)
            {
                foreach (var sb in SpaceRulerBase.ActiveSpaceRulers)
                {
                    sb.Enable();
                }
            }
        }

        public static bool IsSpaceRulerLocked
        {
            get
            {
                return m_ActiveLockCount > 0;
            }
        }
    }

    public class SpaceRulerMeasurementsHiddenLock : IDisposable
    {
        private static int m_ActiveLockCount = 0;

        /// <summary>
        /// The count is changed with Interlocked, and the rulers are touched only on the step from
        /// 0 to 1, so HideAllMeasurements is set once however many locks nest.
        /// </summary>
        public SpaceRulerMeasurementsHiddenLock()
            : base()
        {
            // space ruler is calling slow operations
            // which enforce the lock disposal after they are finished
            if (Interlocked.Increment(ref m_ActiveLockCount) == 1)
            {
                foreach (var sb in SpaceRulerBase.ActiveSpaceRulers)
                {
                    sb.HideAllMeasurements = true;
                }
            }
        }

        private object _disposeLockObject = new Object();
        private bool _isDisposed = false;
        public void Dispose()
        {
            // The per-instance flag makes a second Dispose of the same lock do nothing, so it
            // cannot lower the shared count twice and show measurements while other locks still
            // hold.
            lock (_disposeLockObject)
            {
                if (_isDisposed)
                    return;
                _isDisposed = true;
            }
            if(Interlocked.Decrement(ref m_ActiveLockCount) == 0)
            {
                foreach (var sb in SpaceRulerBase.ActiveSpaceRulers)
                {
                    sb.HideAllMeasurements = false;
                }
            }
        }
    }
}
