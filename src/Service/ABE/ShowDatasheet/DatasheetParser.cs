/*
 * Turns datasheet XML messages into an object model and back. Parse deserializes the nested
 * XMLMessage, ExportDocuments and Datasheet elements. It then has the datasheet copy each field
 * from its flat, datasheet-wide lists into the page whose PageId the field names.
 * ConvertToXMLMessage wraps a datasheet in the same two outer elements and serializes it. Parse
 * keeps the last text and its result in static fields under one lock, so identical text returns
 * the same object without reparsing.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Xml;

namespace Bravilio.ixreRio.Service.ABE.ShowDatasheet
{
    public static class DatasheetHelp
    {
        /// <summary>
        /// The one-entry cache is the last text given to Parse and the datasheet built from it.
        /// Both are read and written only inside the lock in Parse.
        /// </summary>
        private static string datasheetText = string.Empty;
        private static ShowDatasheet document = null;
        private static object objLock = new object();
        
        /// <summary>
        /// Returns a shared instance, so a caller who edits the datasheet or its pages changes what
        /// later callers get for the same text. Alternating between two messages reparses on every
        /// call.
        /// </summary>
        public static ShowDatasheet Parse(string messageText)
        {
            lock (objLock)  
            {
                // Ordinal comparison means any difference, even in case or whitespace, counts as a
                // new message.
                if (document != null && string.Equals(datasheetText, messageText, StringComparison.Ordinal))  //When the same datasheet , no need to deseriaze and generating ShowDatasheet 
                {                                                                                               // datasheet again   
                    return document;                                                                            
                }
                else
                {
                    // The text is stored before deserializing and the document dropped, so if
                    // deserializing throws, no datasheet is cached for the new text.
                    datasheetText = messageText;
                    document = null;
                    using (var reader = XmlReader.Create(new StringReader(datasheetText)))
                    {
                        // A root other than XMLMessage makes Deserialize throw. If ExportDocuments
                        // or Datasheet is absent, the property chain below is null and throws.
                        XmlSerializer deserializer = new XmlSerializer(typeof(XMLMessage));
                        XMLMessage xmlMessage = (XMLMessage)deserializer.Deserialize(reader);
                        document = xmlMessage.document.datasheet; 
                        // Pages are filled before caching, so both cached and fresh results come
                        // back with their per-page lists set.
                        document.InitialDatasheetPage();                        
                        return document;
                    }
                }
            }
        }

        // Convert datasheet to XML message
        public static string ConvertToXMLMessage(ShowDatasheet datasheet)
        {
            // Builds the same nesting that Parse reads, so this output has the shape Parse
            // expects.
            XMLMessage xmlMessage = new XMLMessage();
            xmlMessage.document = new ExportDocuments();
            xmlMessage.document.datasheet = datasheet;

            // serialize
            XmlSerializer serializer = new XmlSerializer(typeof(XMLMessage));
            // Because a StringWriter's encoding is UTF-16, the serializer declares UTF-16 in the
            // XML header.
            StringWriter sw = new StringWriter();
            serializer.Serialize(sw, xmlMessage);
            return sw.GetStringBuilder().ToString();
        }
    }

    #region Datasheet Entity

    [XmlRootAttribute("XMLMessage")]
    public class XMLMessage
    {
        [XmlElement("ExportDocuments")]
        public ExportDocuments document { get; set; }
    }

    /// <summary>
    /// XmlRoot here and on the types below applies only when a type is serialized on its own. When
    /// nested, the element name comes from the XmlElement on the property that holds it.
    /// </summary>
    [XmlRootAttribute("ExportDocuments")]
    public class ExportDocuments
    {
        [XmlElement("Datasheet")]
        public ShowDatasheet datasheet { get; set; }
    }

    [XmlRootAttribute("Datasheet")]
    public class ShowDatasheet
    {
        [XmlAttribute("DocumentId")]
        public string DocumentId { get; set; }

        [XmlAttribute("TargetId")]
        public string TargetId { get; set; }

        [XmlAttribute("Status")]
        public string Status { get; set; }

        [XmlAttribute("Title")]
        public string Title { get; set; }

        [XmlAttribute("Watermark")]
        public string Watermark { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }
        #region property
        /// <summary>
        /// XmlElement on a list means repeated Page elements sit directly under Datasheet with no
        /// wrapper element. The same holds for each field list below.
        /// </summary>
        [XmlElement("Page")]
        public List<OpenPage> Pages { get; set; }

        [XmlElement("ShowStringField")]
        public List<ShowStringField> ShowStringField { get; set; }

        [XmlElement("ShowDateField")]
        public List<ShowDateField> ShowDateField { get; set; }

        [XmlElement("ShowIntegerField")]
        public List<ShowIntegerField> ShowIntegerField { get; set; }

        [XmlElement("ShowRealField")]
        public List<ShowRealField> ShowRealField { get; set; }

        [XmlElement("ShowRadioField")]
        public List<ShowRadioField> ShowRadioField { get; set; }

        [XmlElement("ShowCheckField")]
        public List<ShowCheckField> ShowCheckField { get; set; }

        [XmlElement("ShowBoolField")]
        public List<ShowBoolField> ShowBoolField { get; set; }

        [XmlElement("ShowUnit")]
        public List<ShowUnit> ShowUnit { get; set; }

        [XmlElement("ShowRevision")]
        public List<ShowRevision> ShowRevision { get; set; }

        [XmlElement("ShowAnnotationField")]
        public List<ShowAnnotationField> ShowAnnotationField { get; set; }

        [XmlElement("ShowSketchField")]
        public List<ShowSketchField> ShowSketchField { get; set; }

        #endregion
        /// <summary>
        /// Fields are tied to pages only by their PageId attribute. Pages and each of the eleven
        /// field lists are dereferenced, so all must be non-null.
        /// </summary>
        public void InitialDatasheetPage()
        {
            foreach (OpenPage page in Pages)
            {
                // FindAll builds a new list per page, but it holds the same field objects as the
                // datasheet-wide list, so an edit shows in both. Example: string fields with
                // PageId "P1", "P2", "P1" give page P1 two fields and P2 one. A field with "p1"
                // matches neither page, because string equality is case-sensitive.
                page.StringFields = ShowStringField.FindAll(f => f.PageId == page.PageId);
                page.DateFields = ShowDateField.FindAll(f => f.PageId == page.PageId);
                page.IntegerFields = ShowIntegerField.FindAll(f => f.PageId == page.PageId);
                page.RealFields = ShowRealField.FindAll(f => f.PageId == page.PageId);
                page.RadioFields = ShowRadioField.FindAll(f => f.PageId == page.PageId);
                page.CheckFields = ShowCheckField.FindAll(f => f.PageId == page.PageId);
                page.BoolFields = ShowBoolField.FindAll(f => f.PageId == page.PageId);
                page.Units = ShowUnit.FindAll(f => f.PageId == page.PageId);
                page.Revisions = ShowRevision.FindAll(f => f.PageId == page.PageId);
                page.AnnotationFields = ShowAnnotationField.FindAll(f => f.PageId == page.PageId);
                page.SketchFields = ShowSketchField.FindAll(f => f.PageId == page.PageId);
            }
        }
    }

    [XmlRootAttribute("Page")]
    public class OpenPage
    {
        [XmlAttribute("PageId")]
        public string PageId { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("TemplatePageId")]
        public string TemplatePageId { get; set; }

        [XmlAttribute("TemplateId")]
        public string TemplateId { get; set; }

        #region properties
        /// <summary>
        /// These page lists have no XML attribute, so the serializer also writes them as nested
        /// elements named after each property. ConvertToXMLMessage therefore outputs each field
        /// twice, and Parse overwrites any such lists it reads.
        /// </summary>
        private List<ShowStringField> _showStringFields;
        public List<ShowStringField> StringFields
        {
            get
            {
                return _showStringFields;
            }
            set
            {
                _showStringFields = value;
            }
        }

        private List<ShowDateField> _showDateFields;
        public List<ShowDateField> DateFields
        {
            get
            {
                return _showDateFields;
            }
            set
            {
                _showDateFields = value;
            }
        }

        private List<ShowIntegerField> _showIntegerFields;
        public List<ShowIntegerField> IntegerFields
        {
            get
            {
                return _showIntegerFields;
            }
            set
            {
                _showIntegerFields = value;
            }
        }

        private List<ShowRealField> _showRealFields;
        public List<ShowRealField> RealFields
        {
            get
            {
                return _showRealFields;
            }
            set
            {
                _showRealFields = value;
            }
        }

        private List<ShowRadioField> _showRadioFields;
        public List<ShowRadioField> RadioFields
        {
            get
            {
                return _showRadioFields;
            }
            set
            {
                _showRadioFields = value;
            }
        }

        private List<ShowCheckField> _showCheckFields;
        public List<ShowCheckField> CheckFields
        {
            get
            {
                return _showCheckFields;
            }
            set
            {
                _showCheckFields = value;
            }
        }

        private List<ShowBoolField> _showBoolFields;
        public List<ShowBoolField> BoolFields
        {
            get
            {
                return _showBoolFields;
            }
            set
            {
                _showBoolFields = value;
            }
        }

        private List<ShowUnit> _showUnits;
        public List<ShowUnit> Units
        {
            get
            {
                return _showUnits;
            }
            set
            {
                _showUnits = value;
            }
        }

        private List<ShowRevision> _showRevisions;
        public List<ShowRevision> Revisions
        {
            get
            {
                return _showRevisions;
            }
            set
            {
                _showRevisions = value;
            }
        }

        private List<ShowAnnotationField> _showAnnotationFields;
        public List<ShowAnnotationField> AnnotationFields
        {
            get
            {
                return _showAnnotationFields;
            }
            set
            {
                _showAnnotationFields = value;
            }
        }

        private List<ShowSketchField> _showSketchFields;
        public List<ShowSketchField> SketchFields
        {
            get
            {
                return _showSketchFields;
            }
            set
            {
                _showSketchFields = value;
            }
        }
        #endregion
    }

    /// <summary>
    /// Common shape of the field elements. All eleven attributes stay strings, so Value, Index and
    /// Format are neither parsed nor checked here.
    /// </summary>
    public class Field
    {
        [XmlAttribute("FieldId")]
        public string FieldId { get; set; }

        [XmlAttribute("Alignment")]
        public string Alignment { get; set; }

        [XmlAttribute("VerticalAlignment")]
        public string VerticalAlignment { get; set; }

        [XmlAttribute("State")]
        public string State { get; set; }

        [XmlAttribute("Value")]
        public string Value { get; set; }

        [XmlAttribute("Substitution")]
        public string Substitution { get; set; }

        [XmlAttribute("Prefix")]
        public string Prefix { get; set; }

        [XmlAttribute("Postfix")]
        public string Postfix { get; set; }

        [XmlAttribute("Format")]
        public string Format { get; set; }

        [XmlAttribute("Index")]
        public string Index { get; set; }

        /// <summary>
        /// InitialDatasheetPage matches this against OpenPage.PageId to group the field.
        /// </summary>
        [XmlAttribute("PageId")]
        public string PageId { get; set; }
    }

    /// <summary>
    /// The subclasses add no members. Their distinct types keep each datasheet and page list to a
    /// single kind of field.
    /// </summary>
    [XmlRootAttribute("ShowStringField")]
    public class ShowStringField : Field
    {
    }

    [XmlRootAttribute("ShowDateField")]
    public class ShowDateField : Field
    {
    }

    [XmlRootAttribute("ShowIntegerField")]
    public class ShowIntegerField : Field
    {
    }

    [XmlRootAttribute("ShowRealField")]
    public class ShowRealField : Field
    {
    }

    [XmlRootAttribute("ShowRadioField")]
    public class ShowRadioField : Field
    {
    }

    [XmlRootAttribute("ShowCheckField")]
    public class ShowCheckField : Field
    {
    }

    [XmlRootAttribute("ShowBoolField")]
    public class ShowBoolField : Field
    {
    }

    #endregion
}
