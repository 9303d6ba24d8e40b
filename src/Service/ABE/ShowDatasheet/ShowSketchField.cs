/*
 * Adds four coordinate strings, TLX, TLY, BRX and BRY, to the inherited Field data, each read and
 * written as a same-named attribute of a ShowSketchField element.
 */
using System.Xml.Serialization;

namespace Bravilio.ixreRio.Service.ABE.ShowDatasheet
{
    [XmlRoot("ShowSketchField")]
    public class ShowSketchField : Field
    {
        [XmlAttribute("TLX")]
        public string TLX { get; set; }

        [XmlAttribute("TLY")]
        public string TLY { get; set; }

        [XmlAttribute("BRX")]
        public string BRX { get; set; }

        [XmlAttribute("BRY")]
        public string BRY { get; set; }
    }
}
