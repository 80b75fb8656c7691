/*
 * Pairs a processor Type with its menu icon, which is looked up in the icon table under the type's
 * full name followed directly by "MenuEntry", with no dot between them.
 */
using System;
using System.Windows.Media.Imaging;

namespace DentalHelperLib
{
    public class DentalProcessorDisplayInfo
    {
        public DentalProcessorDisplayInfo(Type processorType)
        {
            this.ProcessorType = processorType;
        }

        public Type ProcessorType
        {
            get;
            set;
        }

        public BitmapSource Icon
        {
            get
            {
                return DentalConfig.ConfigBase.Icon[ProcessorType.ToString() + "MenuEntry"];
            }
        }
    }
}
