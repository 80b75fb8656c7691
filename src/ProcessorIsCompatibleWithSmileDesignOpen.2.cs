/*
 * Marker attribute for processor classes; its static helpers look it up by reflection, counting
 * inherited declarations, and report whether a processor type carries it.
 */
using System;
using System.Linq;

namespace DentalHelperLib
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessorIsCompatibleWithSmileDesignOpen : System.Attribute
    {

        public static ProcessorIsCompatibleWithSmileDesignOpen? GetForProcessor(Type processorType)
        {
            // Passing true also searches base classes, so a subclass of a marked processor is
            // found too.
            var atts = processorType.GetCustomAttributes(typeof(ProcessorIsCompatibleWithSmileDesignOpen), true);
            if (atts == null)
                return null;
            // Returns the first match, or null when none exists.
            return atts.Select(a => a as ProcessorIsCompatibleWithSmileDesignOpen)
                .FirstOrDefault(a => a != null);
        }

        /// <summary>
        ///  Returns true if the attribute is defined for the processor type
        /// </summary>
        /// <returns></returns>
        public static bool IsDefinedForProcessor(Type processorType)
        {
            var att = GetForProcessor(processorType);
            return att != null;
        }
    }
}
