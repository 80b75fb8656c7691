/*
 * Turns processor type names, given as one comma-separated string or as a sequence, into a
 * serializable processor list whose other fields keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welnodor;
namespace DentalHelperLib
{
    /// <summary>
    /// Serializable List of Processors
    /// </summary>
    [Serializable]
    [GenerateXmlSerializerInclude]
    public class DentalProcessorInfoList : List<DentalProcessorInfo>
    {
        /// <summary>
        /// Splits on commas without trimming, so "A, B" gives "A" and " B".
        /// </summary>
        public static DentalProcessorInfoList FromProcessorNames(string processorNames) =>
            FromProcessorNames(processorNames.Split(','));

        public static DentalProcessorInfoList FromProcessorNames(IEnumerable<string> processorNames)
        {
            DentalProcessorInfoList list = new DentalProcessorInfoList();
            // Duplicates and order are kept as given.
            list.AddRange(processorNames.Select(s => new DentalProcessorInfo() { ProcessorType = s }));
            return list;
        }
    }
}
