using System;
using DentalBaseDotNet;

namespace DentalHelperLib
{
    /// <summary>
    /// A (serializable) reference counter for the cut view being disabled.
    /// If the counter is a value above 0, the cut view is disabled. If it is 0
    /// or below 0, the cut view is enabled.
    /// IsCutViewDisabled is derived from this counter, so with no locks
    /// (the default) the cut view is enabled. This counts up how many locks
    /// are using it to determine if the cut view can be enabled or not.
    /// The counter is increased when this object is created, and decreased
    /// when this object is disposed.
    /// </summary>
    [Serializable]
    public class CutViewDisabledLock : IDisposable
    {
        /// <summary>
        /// An event that triggers when the value of CutViewDisabled changes.
        /// bool = cutViewDisabled
        /// </summary>
        [field: NonSerialized]
        public static event CutViewDisabledChangedEventHandler OnCutViewDisabledChanged;

        public delegate void CutViewDisabledChangedEventHandler(bool cutViewDisabled);

        /// <summary>
        /// True if the cut view is disabled.
        /// This is done through this object's constructor/Dispose functions.
        /// </summary>
        public static bool IsCutViewDisabled
        {
            get
            {
                return _disabledLockNumber.Value > 0;
            }
        }

        /// <summary>
        /// The number of locks that are active.
        /// If the cut view is disabled.
        /// </summary>
        private static InterlockedInteger _disabledLockNumber = 0;

        /// <summary>
        /// If this object currently has a lock active.
        /// </summary>
        [NonSerialized]
        private bool hasLock;

        public CutViewDisabledLock()
        {
            this.hasLock = true;

            //Increase the lock counter
            bool wasCutViewDisabled = _disabledLockNumber > 0;
            // The count changes before listeners are notified, so handlers reading
            // IsCutViewDisabled see the new state.
            _disabledLockNumber++;

            // Listeners hear only the change from enabled to disabled; a second lock while one is
            // active raises no event.
            if(!wasCutViewDisabled)
                OnCutViewDisabledChanged?.Invoke(true);
        }

        public void Dispose()
        {
            // hasLock makes a second Dispose do nothing, so one lock never lowers the count twice.
            if(this.hasLock)
            {
                this.hasLock = false;

                //Signal that this lock is no longer active
                _disabledLockNumber--;

                // Two locks give a count of 2. The first Dispose leaves 1 and raises nothing. The
                // second leaves 0 and raises false.
                if (_disabledLockNumber <= 0)
                    OnCutViewDisabledChanged?.Invoke(false);
            }
        }
    }
}
