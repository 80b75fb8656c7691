using DentalConfig;
using DentalData;
using EnumerableExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DentalHelperLib
{
    /// <summary>
    /// Whitelist. The marked processor may run in parallel only with the listed types.
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Class)]
    public class ProcessorIsCompatibleWithTheseOtherProcessors : System.Attribute
    {
        /// <summary>
        /// these processor types are compatible with this processor (so all other processors not listed here are incompatible with this processor) - null or empty means: all other processors are compatible with this one
        /// </summary>
        public System.Type[] AllowedProcessorTypes { get; set; }

        /// <summary>
        /// Set by subclasses to treat every processor as compatible.
        /// </summary>
        protected bool _AllowAll = false;

        public ProcessorIsCompatibleWithTheseOtherProcessors(params Type[] values)
        {
            this.AllowedProcessorTypes = values;
        }
        public ProcessorIsCompatibleWithTheseOtherProcessors(params string[] processorNames)
        {
            this.AllowedProcessorTypes = processorNames.SelectMany(name =>
              {
                  return new Type[] {
                    Type.GetType(name + ", DentalProcessors"),
                    Type.GetType(name + ", DentalProcessors.Models"),
                  };
              }).WhereNotNull().ToArray();
        }

        /// <summary>
        /// Returns true when the pair is incompatible; the name matches the other attribute's
        /// check. When the other type carries this attribute, its answer is final and the reverse
        /// direction is never checked.
        /// </summary>
        public static bool? CheckProcessorMustNotRunParallelToThisProcessor(Type myProcessorType, List<Tooth> myTeeth, Type otherProcessorType, List<Tooth> otherTeeth, bool checkBothDirections = true)
        {
            var info = ProcessorIsCompatibleWithTheseOtherProcessors.GetForProcessor(otherProcessorType);
            if (info != null && (info._AllowAll || info.AllowedProcessorTypes == null || info.AllowedProcessorTypes.Length == 0))
            {
                return false;
            }
            if (info != null && info.AllowedProcessorTypes != null)
            {
                // Walks myProcessorType and its base classes below IProcessor, or up to object for
                // a type outside it. Listing a base type therefore allows all of its subclasses.
                for (Type myProcessorType__ = myProcessorType; myProcessorType__ != null && myProcessorType__ != typeof(IProcessor); myProcessorType__ = myProcessorType__.BaseType)
                {
                    if (info.AllowedProcessorTypes.Contains(myProcessorType__))
                    {
                        return false;
                    }
                }
            }
            // The attribute is present but did not allow my type, so the pair is blocked.
            if (info != null)
            {
                return true;
            }

            // Only reached when the other type carries no attribute of this kind.
            if (checkBothDirections)
            {
                return CheckProcessorMustNotRunParallelToThisProcessor(otherProcessorType, otherTeeth, myProcessorType, myTeeth, false) ?? false;
            }

            return false;
        }

        /// <summary>
        /// get me the processor info from this type
        /// </summary>
        public static ProcessorIsCompatibleWithTheseOtherProcessors GetForProcessor(Type processorType)
        {
            var attributes = processorType.GetCustomAttributes(typeof(ProcessorIsCompatibleWithTheseOtherProcessors), true);
            if (attributes == null)
            {
                return null;
            }

            var info = attributes.Select(a => a as ProcessorIsCompatibleWithTheseOtherProcessors).Where(a => a != null).FirstOrDefault();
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

    /// <summary>
    /// Similar to ProcessorIsCompatibleWithTheseOtherProcessors, but configurable!
    /// </summary>
    public class Registration3DToolIsCompatibleWithTheseOtherProcessors : ProcessorIsCompatibleWithTheseOtherProcessors
    {
        /// <summary>
        /// The setting is read each time the attribute is built by reflection. If it is false,
        /// every processor is allowed, whatever is listed.
        /// </summary>
        public Registration3DToolIsCompatibleWithTheseOtherProcessors(params Type[] values) : base(values)
        {
            if (Config.ApplicationSettings.Registration3DToolForbidOtherProcessorsInParallel == false)
            {
                this._AllowAll = true;
            }
        }
    }
}
