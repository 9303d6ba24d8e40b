/*
 * Converts dimension lists between their XMLMessage text and objects, using XmlSerializer in both
 * directions. DimensionsMessage is the serializer's root and holds only the Dimensions element.
 * XmlAnyAttribute members keep attributes that have no property, so a parse followed by
 * ConvertToXMLMessage writes them back.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Bravilio.ixreRio.Service.ABE
{
    /// <summary>
    /// Converts between the dimensions XML message and Dimensions objects, as DatasheetHelp does
    /// for datasheets.
    /// </summary>
    public static class DimensionsHelp
    {
        /// <summary>
        /// Reads &lt;XMLMessage&gt;&lt;Dimensions&gt;...; null when the text holds no Dimensions.
        /// </summary>
        public static Dimensions Parse(string xml)
        {
            // A root element other than XMLMessage makes Deserialize throw
            // InvalidOperationException instead of returning null.
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                var serializer = new XmlSerializer(typeof(DimensionsMessage));
                var message = (DimensionsMessage)serializer.Deserialize(reader);
                return message.Dimensions;
            }
        }

        public static string ConvertToXMLMessage(Dimensions dimensions)
        {
            var serializer = new XmlSerializer(typeof(DimensionsMessage));
            // Because a StringWriter reports UTF-16, the output starts with an encoding="utf-16"
            // declaration. The serializer also adds xsi and xsd namespace declarations to the
            // root.
            var writer = new StringWriter();
            serializer.Serialize(writer, new DimensionsMessage { Dimensions = dimensions });
            return writer.ToString();
        }
    }

    [XmlRoot("XMLMessage")]
    public class DimensionsMessage
    {
        [XmlElement("Dimensions")]
        public Dimensions Dimensions { get; set; }
    }

    public class Dimensions
    {
        /// <summary>
        /// With XmlElement on the list, Dimension elements repeat directly under Dimensions with no
        /// wrapper element; none present leaves the list empty.
        /// </summary>
        [XmlElement("Dimension")]
        public List<Dimension> Dimension { get; set; } = new List<Dimension>();
    }

    public class Dimension
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlElement("DimensionUnit")]
        public List<DimensionUnit> DimensionUnit { get; set; } = new List<DimensionUnit>();

        /// <summary>
        /// Collects any attribute of a Dimension other than Name, or stays null when there are
        /// none.
        /// </summary>
        [XmlAnyAttribute]
        public XmlAttribute[] OtherAttributes { get; set; }
    }

    /// <summary>
    /// A unit of a dimension: CurrentFormat names which of the format elements (Default, Decimal,
    /// Scientific, Engineering) displays its values.
    /// </summary>
    public class DimensionUnit
    {
        [XmlAttribute("UnitId")]
        public string UnitId { get; set; }
        /// <summary>
        /// The value is kept as text and is not checked against which format elements are present.
        /// </summary>
        [XmlAttribute("CurrentFormat")]
        public string CurrentFormat { get; set; }
        [XmlElement("Default")]
        public DimensionFormat Default { get; set; }
        [XmlElement("Decimal")]
        public DimensionFormat Decimal { get; set; }
        [XmlElement("Scientific")]
        public DimensionFormat Scientific { get; set; }
        [XmlElement("Engineering")]
        public DimensionFormat Engineering { get; set; }

        [XmlAnyAttribute]
        public XmlAttribute[] OtherAttributes { get; set; }
    }

    public class DimensionFormat
    {
        /// <summary>
        /// Precision and Exponent stay strings, so values pass through unparsed and unvalidated.
        /// </summary>
        [XmlAttribute("Precision")]
        public string Precision { get; set; }
        [XmlAttribute("Exponent")]
        public string Exponent { get; set; }
    }
}
