using System;
using DentalProcessors;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media.Imaging;
using DentalProcessors.Models;
using welnodor;

namespace DentalHelperLib
{
    /// <summary>
    /// Priority defaults to the sentinel DefaultPriorityIfNotSetInfile, so an entry without a
    /// Priority element keeps 999999999. FetchHighPrioritesIfNotSetInFile compares against that
    /// value to detect a missing entry.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
    [Serializable()]
    public class DentalProcessorInfo
    {
        public string ProcessorType;
        public string ToothReductionPlanGroupRow;
        public string ToothReductionPlanGroupColumn;
        public string ToothReductionPlanRestorativeType;
        public bool IsAdvanced;
        public bool ShowOnlyIfHighPriority = false;
        public bool? ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = null;
        public int Priority = DefaultPriorityIfNotSetInfile;

        public DentalProcessorInfo()
        { }

        /// <summary>
        /// Not serialized, so the XML round trip in CloneProcessorsInfoWhereDefinedInBothAssemblies
        /// always yields false. The clone step sets it afterwards.
        /// </summary>
        [XmlIgnore]
        internal bool ForceUseTypeInProcessorModelsAssembly
        {
            get;
            set;
        }

        public Type Type
        {
            get
            {
                // A forced clone resolves straight to the models-assembly type and skips the
                // lookup below.
                if (this.TypeInModelsProject != null && this.ForceUseTypeInProcessorModelsAssembly)
                {
                    return this.TypeInModelsProject;
                }
                // Lookup order is DentalProcessors, then DentalProcessors.Models with the
                // unchanged name, then the name rewritten by AddModelsToTypeString. In the first
                // two steps, a type implementing IDeprecatedProcessor counts as not found.
                var type = Type.GetType(ProcessorType + ",DentalProcessors"); //Check DentalProcessors first
                if (type == null || type.GetInterface(nameof(IDeprecatedProcessor)) != null)
                {
                    type = Type.GetType(ProcessorType + ",DentalProcessors.Models"); //Check Models second
                }
                if (type == null || type.GetInterface(nameof(IDeprecatedProcessor)) != null)
                {
                    type = this.TypeInModelsProject; //Check Models for old processors again
                }
                return type;
            }
        }

        /// <summary>
        /// use this if you need a type inside dentalprocessors.models, but do not know how the processor types look inside the xml file
        /// </summary>
        public Type TypeInModelsProject
        {
            get
            {
                return Type.GetType(this.ProcessorType.AddModelsToTypeString() + ",DentalProcessors.Models");
            }
        }

        /// <summary>
        /// use this if you need a type inside dentalprocessors, but you do not know how the processor types look inside the xml file
        /// </summary>
        public Type TypeInCLIProject
        {
            get
            {
                var type = Type.GetType(this.ProcessorType.StripModelsFromTypeString() + ",DentalProcessors");
                //deprecated processors are not returned
                if (type?.GetInterface(nameof(IDeprecatedProcessor)) != null)
                {
                    return null;
                }
                return type;
            }
        }

        /// <summary>
        /// Type.ToString() gives the full name without an assembly part, which the Type getter
        /// appends itself.
        /// </summary>
        public DentalProcessorInfo(Type processorType)
        {
            this.ProcessorType = processorType.ToString();
        }

        public string TranslationTag
        {
            get
            {
                string tag = ProcessorType + ".MenuEntry";
                // This processor shares a translation and icon key that is not derived from its
                // type name.
                if (ProcessorType == "DentalProcessors.AddRemoveMeshProcessor")
                {
                    tag = "AddRemoveMeshOrImage.MenuEntry";
                }
                return tag;
            }
        }

        // The menu icon under TranslationTag; read-only and not part of the list file.
        [XmlIgnore]
        public BitmapSource Icon
        {
            get
            {
                return DentalConfig.ConfigBase.Icon[TranslationTag];
            }
        }

        public string NameForDisplay
        {
            get
            {
                return DentalConfig.ConfigBase.Translation[TranslationTag];
            }
        }

        public static readonly int DefaultPriorityIfNotSetInfile = 999999999;
    }
}
