/*
 * Adds X, Y and Markup to the inherited Field data, each kept as a string and mapped to a
 * same-named XML attribute under a ShowAnnotationField root.
 */
using System.Xml.Serialization;

namespace Bravilio.ixreRio.Service.ABE.ShowDatasheet
{
    [XmlRoot("ShowAnnotationField")]
    public class ShowAnnotationField : Field
    {
        [XmlAttribute("X")]
        public string X { get; set; }

        [XmlAttribute("Y")]
        public string Y { get; set; }

        [XmlAttribute("Markup")]
        public string Markup { get; set; }
    }
}
