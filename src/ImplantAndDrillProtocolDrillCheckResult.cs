using DentalData;

namespace DentalHelperLib
{
    public static partial class ImplantPlanningHelper
    {
        /// <summary>
        /// What the check of an implant against the drill of one protocol step found: missing parts,
        /// overdrilling or underdrilling, with the distances of the ray test that found it.
        /// </summary>
        public class ImplantAndDrillProtocolDrillCheckResult
        {
            public enum ImplantAndDrillProtocolDrillCheckResultType
            {
                MissingParts,
                Overdrilling,
                Underdrilling
            }

            public ImplantAndDrillProtocolDrillCheckResult(ImplantAndDrillProtocolDrillCheckResultType type, Tooth tooth)
            {
                Type = type;
                Tooth = tooth;
            }

            public ImplantAndDrillProtocolDrillCheckResult(ImplantAndDrillProtocolDrillCheckResultType type, Tooth tooth, double t, double tForced, double distance)
                : this(type, tooth)
            {
                T = t;
                TForced = tForced;
                Distance = distance;
            }

            public ImplantAndDrillProtocolDrillCheckResultType Type { get; }

            public Tooth Tooth { get; }

            public double T { get; }

            public double TForced { get; }

            public double Distance { get; }

            public bool IsWarningOverdrilling => Type == ImplantAndDrillProtocolDrillCheckResultType.Overdrilling;

            public bool IsWarningUnderdrilling => Type == ImplantAndDrillProtocolDrillCheckResultType.Underdrilling;

            /// <summary>
            /// One line for the session log.
            /// </summary>
            public string IssueTraceMessage => "ImplantAndDrillProtocolDrillCheckResult(Type=" + Type + ", ToothNumber=" + Tooth?.ToothNumber + ", T=" + T + ", TForced=" + TForced + ", Distance=" + Distance + ")";
        }
    }
}
