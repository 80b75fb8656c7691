using DentalBaseDotNet.Classes;
using DentalData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalHelperLib
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessorIsCompatibleWithTheseOtherProcessors : System.Attribute
    {
        /// <summary>
        /// AllowedProcessorTypes can be base types to allow all inherited processors of the described type
        /// </summary>
        public Type[]? AllowedProcessorTypes { get; set; }
        /// <summary>
        /// Set by subclasses to accept every other processor.
        /// </summary>
        protected bool _AllowAll = false;
        public ProcessorIsCompatibleWithTheseOtherProcessors(params Type[] values)
        {
            AllowedProcessorTypes = values;
        }

        /// <summary>
        ///  Returns true if the processors must not be run in parallel, otherwise false
        /// </summary>
        /// <returns></returns>
        public static bool? CheckProcessorMustNotRunParallelToThisProcessor(Type myProcessorType, List<Tooth> myTeeth, Type otherProcessorType, List<Tooth> otherTeeth, bool checkBothDirections = true)
        {
            var att = GetForProcessor(otherProcessorType);

            //allow all
            if (att != null && (att._AllowAll == true || att.AllowedProcessorTypes == null || att.AllowedProcessorTypes.Length == 0))
            {
                return false;
            }

            //explicitly allowed compatibility
            if (att != null && att.AllowedProcessorTypes != null)
            {
                //we have also to check the base types for inheritance
                Type? currentT = myProcessorType;
                // Walks up the base classes of myProcessorType, so allowing a base type allows all
                // its subclasses; the walk stops at IProcessor or at object's null base.
                while (currentT != null && currentT != typeof(IProcessor))
                {
                    if (att.AllowedProcessorTypes!.Contains(currentT))
                    {
                        return false;
                    }

                    currentT = currentT.BaseType;
                }
            }

            //attribute defined but no allowed type matched
            if (att != null)
            {
                // An attribute with no match answers true at once and skips the reverse check.
                return true;
            }

            // The reverse direction is consulted only when otherProcessorType has no attribute at
            // all.
            if (checkBothDirections)
            {
                return CheckProcessorMustNotRunParallelToThisProcessor(otherProcessorType, otherTeeth, myProcessorType, myTeeth, false) ?? false;
            }
            else
            {
                return false;
            }
        }

        public static ProcessorIsCompatibleWithTheseOtherProcessors? GetForProcessor(Type processorType)
        {
            var atts = processorType.GetCustomAttributes(typeof(ProcessorIsCompatibleWithTheseOtherProcessors), true);
            if (atts == null)
                return null;
            return atts.Select(a => a as ProcessorIsCompatibleWithTheseOtherProcessors)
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

    public class Registration3DToolIsCompatibleWithTheseOtherProcessors : ProcessorIsCompatibleWithTheseOtherProcessors
    {
        
        public Registration3DToolIsCompatibleWithTheseOtherProcessors(params Type[] values)
            : base(values) //allowedProcessorTypes
        {
            // The setting is read on each construction of the attribute, i.e. whenever the
            // attribute is fetched by reflection.
            if (DentalData.Config.ApplicationSettings.Registration3DToolForbidOtherProcessorsInParallel == false)
                _AllowAll = true;
        }
    }
}
