/*
 * Defines XML-serializable construction-info data: a parameter whose value and bounds are doubles
 * and whose type is written as text, plus a holder for an abutment design's name, optional version
 * and base64 library entry.
 */
using DentalData;
using System;
using System.Xml.Serialization;
//----------------------------------------------------------------------------------------------------
namespace ConstructionInfoFileXML
{
    //----------------------------------------------------------------------------------------------------
    [Serializable]
    public class Parameter
    {
        //----------------------------------------------------------------------------------------------------
        [XmlIgnore]
        public ConstructionParam Type;
        [XmlElement("Value")]
        public double Value;
        [XmlElement("MinValue")]
        public double MinValue;
        [XmlElement("MaxValue")]
        public double MaxValue;
        [XmlElement("StepSize")]
        public double? StepSize;
        public Parameter()
        {
            this.Type = default(ConstructionParam);
            // Value and bounds start as NaN, so a parameter whose elements are absent from the XML
            // keeps NaN, distinguishable from a real zero.
            this.Value = double.NaN;
            this.MinValue = double.NaN;
            this.MaxValue = double.NaN;
        }
        //----------------------------------------------------------------------------------------------------
        [XmlElement("Type")]
        public string TypeForXmlDeserialization
        {
            // The enum is not serialized directly; the serializer reads and writes this string,
            // which round-trips through the ProjectFileXML conversion helpers.
            get { return ProjectFileXML.Parameter.ConvertToString(Type); }
            set { Type = ProjectFileXML.Parameter.ConvertFromString(value); }
        }
        /// <summary>
        /// A negative enum value marks a type that the conversion could not map to a known
        /// parameter.
        /// </summary>
        [XmlIgnore]
        public bool IsUnknownParameterSpecified { get { return (int)Type < 0; } }
        public bool IsUnknownParameter { get { return (int)Type < 0; } }
    }
    //----------------------------------------------------------------------------------------------------
    public class ConstructionInfoAbutmentDesignInformation
    {
        //----------------------------------------------------------------------------------------------------
        public String AbutmentDesignName;
        public int? AbutmentDesignVersion;
        public String AbutmentDesignLibraryEntryBase64;
    }
}
