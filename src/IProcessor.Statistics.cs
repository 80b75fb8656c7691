namespace DentalHelperLib
{
    public partial class IProcessor
    {
        /// <summary>
        /// The short statistics name of a processor or control type name (see ProcessorViewStatistics).
        /// </summary>
        public static string ProcessorTypeStatisticsStringGenerateFromTypeName(string processorTypeName)
        {
            return ProcessorViewStatistics.ProcessorTypeStatisticsStringGenerateFromTypeName(processorTypeName);
        }
    }
}
