using DentalProcessors.Models;

namespace DentalHelperLib
{
    public partial class IProcessor
    {
        /// <summary>
        /// Tooth reduction plan placement, as the processor list file gives it (SetProcessorInfoService).
        /// </summary>
        public string ToothReductionPlanGroupRow { get; set; }

        public string ToothReductionPlanGroupColumn { get; set; }

        public string ToothReductionPlanRestorativeType { get; set; }

        /// <summary>
        /// The processor's type name as the translation keys use it: a processor of the models
        /// assembly reads as the DentalProcessors one ("DentalProcessors.Models.X" gives "DentalProcessors.X").
        /// </summary>
        public string ToNormalizedProcessorTypeString()
        {
            return GetType().ToString().StripModelsFromTypeString();
        }
    }
}
