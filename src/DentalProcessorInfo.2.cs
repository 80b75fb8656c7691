using System;
using System.Windows.Media.Imaging;
using DentalConfig;
using welnodor;

namespace DentalHelperLib
{
    #region -> DentalProcessorInfo <-

    /// <summary>
    /// Generic Class for a Processor that is either read from any file or has to be used (perform)
    /// </summary>
    [Serializable]
    public class DentalProcessorInfo
    {
        /// <summary>
        /// Sentinel for a priority missing from the XML; FetchHighPrioritesIfNotSetInFile compares
        /// against this exact value, so changing it changes which processors count as unset.
        /// </summary>
        public static readonly int DefaultPriorityIfNotSetInfile = 999999999;

        public string ProcessorType;
        public bool IsAdvanced;
        public bool ShowOnlyIfHighPriority;
        public bool? ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = null;
        public int Priority = DefaultPriorityIfNotSetInfile;

        public DentalProcessorInfo() {}
        /// <summary>
        /// Get the Type of this Processor
        /// </summary>
        /// <returns></returns>
        public Type Type => Type.GetType(ProcessorType + ",DentalProcessors");
        /// <summary>
        /// Creates a Processor Info (for Serialization)
        /// </summary>
        /// <param name="processorType"></param>
        public DentalProcessorInfo(Type processorType)
        {
            this.ProcessorType = processorType.ToString();
        }

        /// <summary>
        /// Get the NameKey for this Processor from Translations File (MenuEntry)
        /// </summary>
        public string TranslationTag
        {
            get
            {
                var res = this.ProcessorType + ".MenuEntry";
                // This one processor shares its menu entry key with another entry, so its icon and
                // display name come from "AddRemoveMeshOrImage.MenuEntry".
                if (this.ProcessorType == "DentalProcessors.AddRemoveMeshProcessor")
                    res = "AddRemoveMeshOrImage.MenuEntry";
                return res;
            }
        }

        /// <summary>
        /// get the icon from a DentalConfigClass that holds this info
        /// </summary>
        public BitmapSource Icon => ConfigBase.Icon[TranslationTag];

        /// <summary>
        /// Get the Name for the Semiautomatic Generateor menu from the Translation Class
        /// </summary>
        public string NameForDisplay => ConfigBase.Translation[TranslationTag];
    }
    #endregion -> DentalProcessorInfo <-

    #region -> ProcessorDisplayInfo <-

    public class DentalProcessorDisplayInfo
    {
        public DentalProcessorDisplayInfo(Type processorType)
        {
            this.ProcessorType = processorType;
        }

        public Type ProcessorType { get; set; }

        /// <summary>
        /// Key has no dot before "MenuEntry", unlike TranslationTag, so the two classes look up
        /// different keys for the same type.
        /// </summary>
        public BitmapSource Icon => ConfigBase.Icon[ProcessorType + "MenuEntry"];
    }
    #endregion -> ProcessorDisplayInfo <-
}
