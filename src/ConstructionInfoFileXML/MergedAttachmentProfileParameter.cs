/*
 * A serializable name and number pair whose value stays NaN until set, so unset differs from zero.
 */
using System;
using System.Windows;
using System.Xml.Serialization;
using DentalBaseDotNet;

namespace ConstructionInfoFileXML
{
    [Serializable()]
    public class MergedAttachmentProfileParameter
    {
        public string Name;

        /// <summary>
        /// Unset == double.NaN
        /// </summary>
        public double Value = double.NaN;
    }
}
