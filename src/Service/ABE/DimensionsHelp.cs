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
        [XmlElement("Dimension")]
        public List<Dimension> Dimension { get; set; } = new List<Dimension>();
    }

    public class Dimension
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlElement("DimensionUnit")]
        public List<DimensionUnit> DimensionUnit { get; set; } = new List<DimensionUnit>();
    }

    public class DimensionUnit
    {
        [XmlAttribute("UnitId")]
        public string UnitId { get; set; }
        [XmlAttribute("CurrentFormat")]
        public string CurrentFormat { get; set; }
        [XmlAttribute("Default")]
        public string Default { get; set; }
        [XmlAttribute("Decimal")]
        public string Decimal { get; set; }
        [XmlAttribute("Scientific")]
        public string Scientific { get; set; }
        [XmlAttribute("Engineering")]
        public string Engineering { get; set; }
    }
}
