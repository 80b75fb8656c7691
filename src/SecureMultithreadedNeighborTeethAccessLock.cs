using DentalData;
using System.Collections.Generic;
using static DentalData.ToothList;

namespace DentalHelperLib
{
    /// <summary>
    /// A class that holds a neighbor access lock for each of several teeth. Set includeNeighbors = true, then all neighbors are included recursively (i.e. forming an entire dental segment containing 1 or more teeth).
    /// </summary>
    public class SecureMultithreadedNeighborTeethAccessLock : System.IDisposable

    {
        /// <summary>
        /// Takes one neighbor-access lock per tooth, in list order. The locks are held until
        /// Dispose.
        /// </summary>
        public SecureMultithreadedNeighborTeethAccessLock(List<Tooth> teeth)
        {
            toothLocks = new List<Tooth.SecureMultithreadedNeighborToothAccessLock>();
            foreach (var tooth_ in teeth)
            {
                toothLocks.Add(new Tooth.SecureMultithreadedNeighborToothAccessLock(tooth_));
            }
        }
        public SecureMultithreadedNeighborTeethAccessLock(List<ToothPart> parts) : this(FromToothParts(parts))
        {
        }

        public SecureMultithreadedNeighborTeethAccessLock(List<Tooth> teeth, bool includeNeighbors) : this(includeNeighbors ? FromTeethAndNeighbors(teeth, false) : teeth)
        {
        }

        public SecureMultithreadedNeighborTeethAccessLock(List<ToothPart> parts, bool includeNeighbors) : this(includeNeighbors ? FromToothPartsAndNeighbors(parts) : FromToothParts(parts))
        {
        }

        /// <summary>
        /// Must be called, for example through using, or the tooth locks stay held.
        /// </summary>
        public void Dispose()
        {
            foreach (var toothLock in toothLocks)
            {
                toothLock.Dispose();
            }
        }

        // LockInfo, which must be disposed to release the lock

        private List<Tooth.SecureMultithreadedNeighborToothAccessLock> toothLocks;
    }
}
