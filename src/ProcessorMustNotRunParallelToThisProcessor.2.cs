/*
 * Lets a processor class list other processor types that must not run in parallel with it. The
 * static check reads that list by reflection from both processor types, so a conflict declared on
 * one side alone is enough.
 */
using DentalData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalHelperLib
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessorMustNotRunParallelToThisProcessor : System.Attribute
    {
        /// <summary>
        /// The check compares exact types, so a subclass of a listed type does not match.
        /// </summary>
        public Type[]? ForbiddenProcessorTypes { get; set; }

        public ProcessorMustNotRunParallelToThisProcessor(params Type[] values)
        {
            ForbiddenProcessorTypes = values;
        }

        /// <summary>
        ///  Returns true if the processors must not be run in parallel, otherwise false
        /// </summary>
        /// <returns></returns>
        public static bool? CheckProcessorMustNotRunParallelToThisProcessor(Type myProcessorType, List<Tooth> myTeeth, Type otherProcessorType, List<Tooth> otherTeeth, bool checkBothDirections = true)
        {
            var att = GetForProcessor(otherProcessorType);
            // Asks whether the other processor forbids mine: if B lists A, checking A against B
            // returns true here.
            if (att != null && att.ForbiddenProcessorTypes != null && att.ForbiddenProcessorTypes.Contains(myProcessorType))
            {
                return true;
            }
            if (checkBothDirections)
            {
                // Swaps the two roles once, passing false so the recursion stops after that single
                // swap.
                return CheckProcessorMustNotRunParallelToThisProcessor(otherProcessorType, otherTeeth, myProcessorType, myTeeth, false) ?? false;
            }
            else
            {
                return false;
            }
        }

        public static ProcessorMustNotRunParallelToThisProcessor? GetForProcessor(Type processorType)
        {
            var atts = processorType.GetCustomAttributes(typeof(ProcessorMustNotRunParallelToThisProcessor), true);
            if (atts == null)
                return null;
            return atts.Select(a => a as ProcessorMustNotRunParallelToThisProcessor)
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
