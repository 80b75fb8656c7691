using System;
using System.Linq;

namespace DentalHelperLib
{
    /// <summary>
    /// class that provides information for the GC to show the processors that are compatible with smile design doing the correct filtering. Otherwise, it just shows all processors in the same category including ones that don't work in Smile Design.
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Class)]
    public class ProcessorIsCompatibleWithSmileDesignOpen : System.Attribute
    {
        /// <summary>
        /// get the info from a processor type
        /// </summary>
        public static ProcessorIsCompatibleWithSmileDesignOpen GetForProcessor(Type processorType)
        {
            // With inherit set to true, subclasses of a marked processor count as marked.
            var attributes = processorType.GetCustomAttributes(typeof(ProcessorIsCompatibleWithSmileDesignOpen), true);
            if (attributes == null)
            {
                return null;
            }

            // No attribute gives null, which IsDefinedForProcessor reports as false.
            var info = attributes.Select(a => a as ProcessorIsCompatibleWithSmileDesignOpen).Where(a => a != null).FirstOrDefault();
            return info;
        }

        /// <summary>
        /// function to obtain the info from processor type
        /// </summary>
        public static bool IsDefinedForProcessor(Type processorType)
        {
            return GetForProcessor(processorType) != null;
        }
    }
}
