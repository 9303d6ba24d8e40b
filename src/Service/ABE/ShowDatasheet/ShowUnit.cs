/*
 * Holds one unit entry as five string properties, UnitId, alignments, Value and PageId, each
 * mapped by XmlSerializer to a same-named attribute on a ShowUnit element.
 */
using System.Xml.Serialization;

namespace Bravilio.ixreRio.Service.ABE.ShowDatasheet
{
    [XmlRoot("ShowUnit")]
    public class ShowUnit
    {
        [XmlAttribute("UnitId")]
        public string UnitId { get; set; }

        [XmlAttribute("Alignment")]
        public string Alignment { get; set; }

        [XmlAttribute("VerticalAlignment")]
        public string VerticalAlignment { get; set; }

        [XmlAttribute("Value")]
        public string Value { get; set; }

        [XmlAttribute("PageId")]
        public string PageId { get; set; }

    }
}
