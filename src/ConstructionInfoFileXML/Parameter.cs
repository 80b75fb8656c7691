/*
 * Holds one construction parameter as an XML record: a value with its lower and upper bound and an
 * optional step size. The enum Type is kept out of the XML and travels as a string through a
 * wrapper property that converts it in both directions.
 */
using System;
using System.Xml.Serialization;
using DentalData;

namespace ConstructionInfoFileXML
{
    [Serializable]
    public class Parameter
    {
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

        /// <summary>
        /// XmlSerializer reads and writes this string instead of Type, so on load the setter is
        /// what turns the Type element back into the enum.
        /// </summary>
        [XmlElement("Type")]
        public string TypeForXmlDeserialization { get { return ProjectFileXML.Parameter.ConvertToString(Type); } set { Type = ProjectFileXML.Parameter.ConvertFromString(value); } }

        public Parameter()
        {
            // Unknown and NaN stand for unset until the serializer or a caller fills them in.
            Type = ConstructionParam.Unknown;
            Value = double.NaN;
            MinValue = double.NaN;
            MaxValue = double.NaN;
        }

        [XmlIgnore]
        public bool IsUnknownParameterSpecified { get { return Type < ConstructionParam.FirstValue; } }
        public bool IsUnknownParameter { get { return Type < ConstructionParam.FirstValue; } }
    }
}
