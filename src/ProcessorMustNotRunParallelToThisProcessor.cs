/*
 * A class attribute that lists processor types which must not run while the marked processor runs.
 * The check reads the attribute from the other processor's type, including an attribute inherited
 * from a base class. It answers true when myProcessorType appears in that list by exact type.
 * Otherwise it repeats the lookup once with the two roles swapped. The teeth lists are only passed
 * through and do not affect the result.
 */
using DentalData;
using EnumerableExtensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalHelperLib
{
    /// <summary>
    /// Applies only to classes.
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Class)]
    public class ProcessorMustNotRunParallelToThisProcessor : System.Attribute
    {
        /// <summary>
        /// these processor types must not run parallel while this processor is running
        /// </summary>
        public System.Type[] ForbiddenProcessorTypes { get; set; }

        public ProcessorMustNotRunParallelToThisProcessor(params Type[] values)
        {
            this.ForbiddenProcessorTypes = values;
        }
        /// <summary>
        /// Each name is resolved in two assemblies, and unresolved results are dropped. For
        /// example, "X" tries "X, DentalProcessors" and "X, DentalProcessors.Models", and a name
        /// found in neither adds nothing to the list.
        /// </summary>
        public ProcessorMustNotRunParallelToThisProcessor(params string[] processorNames)
        {
            this.ForbiddenProcessorTypes = processorNames.SelectMany(name =>
              {
                  return new Type[] {
                    Type.GetType(name + ", DentalProcessors"),
                    Type.GetType(name + ", DentalProcessors.Models"),
                  };
              }).WhereNotNull().ToArray();
        }

        public static bool? CheckProcessorMustNotRunParallelToThisProcessor(Type myProcessorType, List<Tooth> myTeeth, Type otherProcessorType, List<Tooth> otherTeeth, bool checkBothDirections = true)
        {
            var info = GetForProcessor(otherProcessorType);
            if (info != null && info.ForbiddenProcessorTypes != null)
            {
                // The match is by exact type, so a subclass of a listed type is not matched here.
                if (info.ForbiddenProcessorTypes.Contains(myProcessorType))
                {
                    return true;
                }
            }

            // The swapped call passes false, so the recursion stops after one reversal. Its result
            // is combined with ?? false.
            if (checkBothDirections)
            {
                return CheckProcessorMustNotRunParallelToThisProcessor(otherProcessorType, otherTeeth, myProcessorType, myTeeth, false) ?? false;
            }

            return false;
        }

        /// <summary>
        /// get me the processor info from this type
        /// </summary>
        public static ProcessorMustNotRunParallelToThisProcessor GetForProcessor(Type processorType)
        {
            // With inherit set to true, an attribute declared on a base processor class also
            // applies to derived classes.
            var attributes = processorType.GetCustomAttributes(typeof(ProcessorMustNotRunParallelToThisProcessor), true);
            if (attributes == null)
            {
                return null;
            }

            // Takes the first matching attribute, or null if none is present.
            var info = attributes.Select(a => a as ProcessorMustNotRunParallelToThisProcessor).Where(a => a != null).FirstOrDefault();
            return info;
        }

        /// <summary>
        /// function to obtain the processor info from processor type
        /// </summary>
        public static bool IsDefinedForProcessor(Type processorType)
        {
            return GetForProcessor(processorType) != null;
        }
    }
}
