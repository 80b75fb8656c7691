using DentalData;
using System;
using System.Collections.Generic;

namespace DentalHelperLib
{
    //disposable as possibility to guarantee exception secure unlocks
    public class SecureMultithreadedNeighborTeethAccessLock : IDisposable
    {
        List<Tooth.SecureMultithreadedNeighborToothAccessLock> toothLocks;

        /// <summary>
        /// One lock per tooth is created in list order; their lock behaviour comes from
        /// Tooth.SecureMultithreadedNeighborToothAccessLock.
        /// </summary>
        public SecureMultithreadedNeighborTeethAccessLock(List<Tooth> teeth)
        {
            toothLocks = new();
            foreach (var t in teeth)
            {
                toothLocks.Add(new(t));
            }
        }

        public SecureMultithreadedNeighborTeethAccessLock(List<ToothPart> parts)
            : this(ToothList.FromToothParts(parts))
        {
        }

        //used to lock parent teeth and also their neighbors (if the second parameter is true)
        public SecureMultithreadedNeighborTeethAccessLock(List<Tooth> teeth, bool includeNeighbors)
            : this(includeNeighbors ? ToothList.FromTeethAndNeighbors(teeth, false) : teeth)
        {
        }

        //used to lock parent teeth and also their neighbors (if the second parameter is true)
        public SecureMultithreadedNeighborTeethAccessLock(List<ToothPart> parts, bool includeNeighbors)
            : this(includeNeighbors ? ToothList.FromToothPartsAndNeighbors(parts) : ToothList.FromToothParts(parts))
        {
        }

        public void Dispose()
        {
            // No guard against repeated Dispose calls; each one disposes all tooth locks again.
            foreach (var toothLock in toothLocks)
            {
                toothLock.Dispose();
            }
        }
    }
}
