/*
 * Holds one revision entry as six string properties, each mapped by XmlSerializer to a same-named
 * attribute on a ShowRevision element; numbers such as Index stay unparsed text.
 */
using System.Xml.Serialization;

namespace Bravilio.ixreRio.Service.ABE.ShowDatasheet
{
    [XmlRoot("ShowRevision")]
    public class ShowRevision
    {
        [XmlAttribute("RevisionId")]
        public string RevisionId { get; set; }

        [XmlAttribute("Alignment")]
        public string Alignment { get; set; }

        [XmlAttribute("VerticalAlignment")]
        public string VerticalAlignment { get; set; }

        [XmlAttribute("Value")]
        public string Value { get; set; }

        [XmlAttribute("Index")]
        public string Index { get; set; }

        [XmlAttribute("PageId")]
        public string PageId { get; set; }
    }
}
