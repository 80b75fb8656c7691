/*
 * A serializable list of DentalProcessorInfo that serves as the root type processor list files are
 * deserialized into. FromProcessorNames builds one entry per name, with every other field left at
 * its default.
 */
using welnodor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalHelperLib
{
    [Serializable()]
    [GenerateXmlSerializerIncludeAttribute]
    public class DentalProcessorInfoList : List<DentalProcessorInfo>
    {
        public DentalProcessorInfoList()
        {
        }

        public static DentalProcessorInfoList FromProcessorNames(string processorNames)
        {
            // Split does not trim, so "A, B" yields a second entry whose name is " B", with the
            // leading space.
            return FromProcessorNames(processorNames.Split(','));
        }

        public static DentalProcessorInfoList FromProcessorNames(IEnumerable<string> processorNames)
        {
            var il = new DentalProcessorInfoList();

            il.AddRange(from string s in processorNames select new DentalProcessorInfo() { ProcessorType = s });
            return il;
        }
    }
}
