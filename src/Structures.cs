/*
 * Holds immutable-reference data: a description pairing a processor type with copied tooth lists,
 * and event arguments that carry that description plus a nullable accept-or-reject result.
 */
using System;
using System.Collections.Generic;
using DentalData;

namespace DentalHelperLib {
    public class ProcessorStartDescription {
        public readonly Type ProcessorType;
        public readonly List<Tooth> Teeth, ApplicableTeeth;
        public ProcessorStartDescription(Type ProcessorType, List<Tooth> Teeth, List<Tooth> ApplicableTeeth) {
            this.ProcessorType = ProcessorType;
            // Copies the list so that later changes to the caller's list do not reach this
            // description; a null argument stays null rather than becoming empty.
            this.Teeth = Teeth == null ? null : new List<Tooth>(Teeth);
            this.ApplicableTeeth = ApplicableTeeth == null ? null : new List<Tooth>(ApplicableTeeth);
        }
    }
    public class ControlHostClosedEventArgs : EventArgs {
        public readonly ProcessorStartDescription ProcessorStartDescription;
        /// <summary>
        /// Nullable, so null is a third outcome alongside true and false.
        /// </summary>
        public readonly bool? AcceptOrReject;
        public ControlHostClosedEventArgs(ProcessorStartDescription processorStartDescription, bool? AcceptOrReject) {
            this.AcceptOrReject = AcceptOrReject;
            this.ProcessorStartDescription = processorStartDescription;
        }
    }
}
