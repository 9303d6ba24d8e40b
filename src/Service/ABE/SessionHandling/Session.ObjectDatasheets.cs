/*
 * Builds the HTML tables that list an object's datasheets and diagrams, and makes the service
 * calls that feed them or create a new datasheet, as part of the Session class. Server replies
 * arrive as XML strings. The getOIDFrom methods pull document ids and titles out of list replies
 * into a shared DatasheetAttribute list, and constructObjectsDSaDiagramResponse can take that list
 * to look up names by OID while turning an attributes reply into table rows.
 * constructOjbectDsaDiagramHeader renders a table holding only the add button and a no-documents
 * message. CreateDatasheetswithObjects chains several lookups into a CreateDocuments request and
 * passes state through the activeDocId and activeDocStatus fields.
 */
using AZClientTools;
using Bravilio.ixreRio.Service.ABE.Events;
using Bravilio.ixreRio.Service.ABE.ExplorerObjects;
using Bravilio.ixreRio.ESBCommon;
using Bravilio.ixreRio.ABE.Messaging;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Web.UI;
using System.Xml;
using System.Xml.Linq;
using log4net.Core;
using log4net.Plugin;
using System.Text;
using System.Linq;
using System.Net.NetworkInformation;

namespace Bravilio.ixreRio.Service.ABE.SessionHandling
{
    /// <summary>
    /// Session.cs
    /// This class encapsulates a session with an EngineeringDB workspace.
    /// </summary>
    public partial class Session : IDisposable
    {
        #region Member variables

        /// <summary>
        /// One log4net logger is shared by every Session instance and is keyed by the Session type.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(Session));

        /// <summary>
        /// Document class names. The row-class check in constructObjectsDSaDiagramResponse tests
        /// the same eight names, treating Datasheet on its own and the other seven as diagrams.
        /// </summary>
        private static readonly string[] ClassWithStatus =
        {
            "Datasheet", "PFD", "PlotPlan", "PPID", "Sim", "UFD", "SimDiagram", "Diagram"
        };
        #endregion

        /// <summary>
        /// Renders the table shell for an object with no documents. The first header row holds the
        /// clickable add-datasheet image, and the second row holds an italic message that embeds
        /// another copy of the same image. The table id is "equipDSTable_" plus OID, the same id
        /// the full table uses, so both tables carry one id for a given object. The markup is
        /// minified with this.minifyReplacements before it is returned.
        /// </summary>
        private string constructOjbectDsaDiagramHeader(string OID)
        {
            StringWriter stringWriter = new StringWriter();
            // HtmlTextWriter queues attributes and styles added with AddAttribute and
            // AddStyleAttribute and applies them to the next RenderBeginTag, so every Add call
            // below must come right before the tag it belongs to.
            using (HtmlTextWriter writer = new HtmlTextWriter(stringWriter, string.Empty))
            {

                // An empty NewLine and zero Indent keep the markup on one line, with no
                // indentation, before it is minified.
                writer.NewLine = "";
                writer.Indent = 0;
                /** Tree table and Table head start **/
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "eDatasheetTable");
                writer.AddAttribute(HtmlTextWriterAttribute.Id, "equipDSTable_" + OID);
                writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderCollapse, "collapse");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "table");
                //Add Table
                writer.RenderBeginTag(HtmlTextWriterTag.Table);
                writer.RenderBeginTag(HtmlTextWriterTag.Thead);
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "37px");
                writer.AddStyleAttribute("min-width", "25px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "white");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "Middle");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "none");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "AddDatasheetButton");
                writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/New Datasheet.svg");
                //Add Tooltip to the add button
                writer.AddAttribute(HtmlTextWriterAttribute.Title, "Add New Datasheet");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "28px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                // RenderEndTag always closes the most recently opened tag, so these three close
                // the image, its cell and the first row in that order.
                writer.RenderEndTag();
                writer.RenderEndTag();
                writer.RenderEndTag();

                // The italic style is queued before Tr, so it lands on the message row rather than
                // on its cell.
                writer.AddStyleAttribute(HtmlTextWriterStyle.FontStyle, "italic");
                // First line Start
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "37px");
                writer.AddStyleAttribute("min-width", "25px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "white");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "Middle");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "none");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.Write("No documents exist for this object. To create a datasheet, click the ");
                // This image inside the sentence uses a different class from the add button above
                // and has no title attribute.
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "AddNonClickDatasheetButton");
                writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/New Datasheet.svg");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "28px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
                writer.Write(" in the menu.");
                writer.RenderEndTag();
                // The message row is still inside Thead, and the table has no Tbody.
                writer.RenderEndTag();
                // Close Table
                writer.RenderEndTag();
                writer.RenderEndTag();
            }

            string stringoutput = stringWriter.ToString();

            // MinifyXml receives the markup and the replacement list this.minifyReplacements, and
            // the full table method returns its output the same way.
            return XmlExtension.MinifyXml(stringoutput, this.minifyReplacements);
            

        }



        /// <summary>
        /// Turns an XML attributes reply into the full documents table. The header has two rows of
        /// eight cells each. The first row holds the add button, six empty placeholders and the
        /// export icon. The second row holds the check-all box, Open and the six names in columns.
        /// Each root child named Attributes gives one or more body rows, one per comma-separated
        /// status. serverResponse must not be null and, after trimming, must be well-formed XML, or
        /// Trim or LoadXml throws. Nothing here catches that exception.
        /// </summary>
        private string constructObjectsDSaDiagramResponse(string OID, string serverResponse, List<DatasheetAttribute> datasheetAttributes)
        {

            string responseString = serverResponse.Trim();
            

            XmlDocument responseDoc = new XmlDocument();
            responseDoc.LoadXml(responseString);

            XmlElement elem = responseDoc.DocumentElement;
            // SelectNodes with a bare name picks only the direct children of the root element that
            // are named Attributes, so deeper ones are ignored.
            XmlNodeList attrsList = elem.SelectNodes("Attributes");

            StringWriter stringWriter = new StringWriter();

            // Six data column titles. Each also forms a header id, e.g. "Last Issued" gives the id
            // "content_Last Issued" with the space kept.
            List<string> columns = new List<string>();
            columns.Add("Document Name");
            columns.Add("Document Type");
            columns.Add("Case");
            columns.Add("Status");
            columns.Add("Last Issued");
            columns.Add("Issue Reason");
            using (HtmlTextWriter writer = new HtmlTextWriter(stringWriter, string.Empty))
            {

                writer.NewLine = "";
                writer.Indent = 0;
                // These locals carry one document's values through the attribute loop and into the
                // row loop, and they are cleared at the end of each entry.
                string Doc_name, content, Doc_type, Status, Case, filename, Reason, LastIssueDate, attributeName, ObjectType;
                bool isSubmitted, isChecked;
                /** Tree table and Table head start **/
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "eDatasheetTable");
                writer.AddAttribute(HtmlTextWriterAttribute.Id, "equipDSTable_" + OID);
                writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderCollapse, "collapse");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "table");
                //Add Table
                writer.RenderBeginTag(HtmlTextWriterTag.Table);
                writer.RenderBeginTag(HtmlTextWriterTag.Thead);
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "37px");
                writer.AddStyleAttribute("min-width", "25px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "white");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "Middle");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "none");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "AddDatasheetButton");
                writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/New Datasheet.svg");
                //Add Tooltip to the add button
                writer.AddAttribute(HtmlTextWriterAttribute.Title, "Add New Datasheet");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "28px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
                writer.RenderEndTag();

                /** Placeholder to align the table with the columns **/
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "none");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "white");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.RenderEndTag();

                /** Placeholder to align the table with the columns **/
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "none");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "white");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.RenderEndTag();

                // Six empty cells in all, this one and its neighbours, sit between the add button
                // and the export icon. This gives the first row eight cells, matching the eight
                // header cells of the second row.
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "none");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "white");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.RenderEndTag();

                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "none");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "white");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.RenderEndTag();

                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "none");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "white");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.RenderEndTag();

                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "none");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "white");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.RenderEndTag();

                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "none");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "white");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                /* Export icon code here */
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "tableExport");
                writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/export_data.svg");
                writer.AddAttribute(HtmlTextWriterAttribute.Title, "Table Export");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "28px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "none");
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
                writer.RenderEndTag();
                writer.RenderEndTag();
                // The class is queued before Tr, so tableHead marks the whole column header row,
                // not a cell.
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "tableHead");
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                writer.AddStyleAttribute("max-width", "69px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "center");
                writer.RenderBeginTag(HtmlTextWriterTag.Th);
                // The check-all image starts in the off state, the same image each body row's
                // checkbox uses.
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerCheckAll");
                writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Checkbox_Off.svg");
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
                writer.RenderEndTag();
                writer.AddStyleAttribute("max-width", "69px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "center");
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "dsLaunch");
                // The Open header gets the id "content_DatasheetLaunch", in the same "content_" id
                // family as the data columns written below.
                writer.AddAttribute(HtmlTextWriterAttribute.Id, "content_DatasheetLaunch");
                writer.RenderBeginTag(HtmlTextWriterTag.Th);
                writer.Write("Open");
                writer.RenderEndTag();
                content = "";
                foreach (string col in columns)
                {

                    // Each data header gets the id "content_" plus its title.
                    writer.AddAttribute(HtmlTextWriterAttribute.Id, "content_" + col);

                    writer.RenderBeginTag(HtmlTextWriterTag.Th);

                    content = col.Replace("_", " ");

                    writer.Write(content);

                    writer.RenderEndTag();
                }
                writer.RenderEndTag();

                // Close table head
                writer.RenderEndTag();
                /** Tree table and Table head End **/
                /** Table Body Start **/
                writer.RenderBeginTag(HtmlTextWriterTag.Tbody);
                // The OID parameter has already been written into the table id above. From here on
                // it is reused to hold each document's own OID.
                OID = "";
                Doc_name = "";
                Doc_type = "";
                Status = "";
                Case = "";
                filename = "";
                Reason = "";
                LastIssueDate = "";
                ObjectType = "";
                attributeName = "";
                // With no Attributes children the body stays empty, and the result is a table with
                // headers only.
                if (attrsList.Count != 0)
                {
                    foreach (XmlNode document in attrsList)
                    {
                        // Each Attributes element must carry OID, ClassDisplayName and Class
                        // attributes. If one is absent, the indexer returns null and reading Value
                        // throws. All three are escaped once on read, and later writes use them as
                        // they are.
                        OID = document.Attributes["OID"].Value;
                        OID = escapeSpecialCharacters(OID);
                        Doc_type = document.Attributes["ClassDisplayName"].Value;
                        Doc_type = escapeSpecialCharacters(Doc_type);
                        ObjectType = document.Attributes["Class"].Value;
                        ObjectType = escapeSpecialCharacters(ObjectType);
                        // The schematic flags are reset for each entry, so one document's
                        // submitted or checked state never carries into the next.
                        isSubmitted = false;
                        isChecked = false;
                        XmlNodeList caseList = document.SelectNodes("Case");
                        // Without a Case child, Case and Status stay empty from the previous reset
                        // and getStatusValue is not called, so the entry gets a single row with an
                        // empty status.
                        if (caseList.Count != 0)
                        {
                            // Only the first Case is read. Its Name gives the default case label,
                            // which a CaseName attribute below can replace.
                            XmlNode firstCase = caseList[0];
                            Case = firstCase.Attributes["Name"].Value;
                            Case = escapeSpecialCharacters(Case);
                            XmlNodeList attrList = firstCase.SelectNodes("Attribute");
                            if (attrList.Count != 0)
                            {
                                foreach (XmlNode attr in attrList)
                                {
                                    attributeName = attr.Attributes["Name"].Value;
                                    // A value attribute counts only when its first child has a
                                    // Data attribute. Otherwise the earlier value, empty after the
                                    // reset, is kept.
                                    if (attributeName == "DocumentName" && attr.HasChildNodes && attr.FirstChild.Attributes["Data"] !=null)
                                    {
                                        Doc_name = GetAttributeDataValue(attr);
                                    } else if (attributeName == "Filename" && attr.HasChildNodes && attr.FirstChild.Attributes["Data"] != null) {
                                        filename = GetAttributeDataValue(attr);
                                    } else if (attributeName == "CaseName" && attr.HasChildNodes && attr.FirstChild.Attributes["Data"] != null) {
                                        Case = GetAttributeDataValue(attr);
                                    } else if (attributeName == "LastIssueReason" && attr.HasChildNodes && attr.FirstChild.Attributes["Data"] != null) {
                                        Reason = GetAttributeDataValue(attr);
                                    } else if (attributeName == "LastIssuedDate" && attr.HasChildNodes && attr.FirstChild.Attributes["Data"] != null) {
                                        // The date is stored already formatted by FormatDate.
                                        // Whether it is non-empty is later passed to
                                        // getStatusValue.
                                        LastIssueDate = FormatDate(GetAttributeDataValue(attr));
                                    } else if (attributeName == "Status" && attr.HasChildNodes && attr.FirstChild.Attributes["Data"] != null) {
                                        Status = GetAttributeDataValue(attr);
                                    } else if (attributeName == "SubmittedSchematic" && attr.HasChildNodes && attr.FirstChild.Attributes["Name"] !=null) {
                                        isSubmitted = true;
                                    } else if (attributeName == "CheckedSchematic" && attr.HasChildNodes && attr.FirstChild.Attributes["Name"] != null) {
                                        isChecked = true;
                                    }
                                }
                                // The raw status is replaced by the result of getStatusValue,
                                // which receives the raw class, the raw status, whether an issue
                                // date was found and both flags. The result may hold several
                                // comma-separated values. getStatusValue is reached only when the
                                // first Case has at least one Attribute child.
                                Status = getStatusValue(ObjectType, Status, LastIssueDate != "", isSubmitted, isChecked);

                            }
                        }

                        // Splitting on commas gives one table row per status value. An empty
                        // Status still splits into one empty string, so every entry yields at
                        // least one row. E.g. a Status of "A,B" gives two rows that share the OID,
                        // name, type and case but differ in the Status cell.
                        foreach (string statusvalue in Status.Split(','))
                        {
                            // Datasheets and the seven listed diagram classes get different row
                            // classes. Any other class gets no class attribute at all, though its
                            // row is still written.
                            if (ObjectType == "Datasheet")
                            {
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerEntry tableClass_Datasheet");
                            } else if (ObjectType == "PFD" || ObjectType == "SimDiagram" || ObjectType == "Sim" || ObjectType == "Diagram" || ObjectType == "PPID" || ObjectType == "UFD" || ObjectType == "PlotPlan")
                            {
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerEntry tableClass_Diagram");
                            }

                            // All rows split from one entry carry the same id, "id_" plus the
                            // document's OID.
                            writer.AddAttribute(HtmlTextWriterAttribute.Id, "id_" + OID);
                            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                            writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "37px");
                            writer.AddStyleAttribute("min-width", "25px");
                            writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);

                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerCheckbox");
                            writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Checkbox_Off.svg");
                            writer.RenderBeginTag(HtmlTextWriterTag.Img);
                            writer.RenderEndTag();
                            writer.RenderEndTag();
                            //For the launch Symbol
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "launchDS");
                            // Only datasheet rows get an image source for the launch icon. Other
                            // classes still get an img with the launchDS class but no src.
                            if (ObjectType == "Datasheet")
                            {
                                writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Open.svg");
                            }
                            writer.RenderBeginTag(HtmlTextWriterTag.Img);
                            writer.RenderEndTag();
                            writer.RenderEndTag();

                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "DisplayName");
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            // When a lookup list is given, the name comes only from it, matched
                            // against the escaped OID. An entry with no match shows an empty name
                            // even if a DocumentName attribute was read. Without the list, the
                            // DocumentName value is used.
                            if (datasheetAttributes != null)
                            {
                                DatasheetAttribute dsAttr = datasheetAttributes.FirstOrDefault(a => a.OID == OID);
                                Doc_name = dsAttr != null ? dsAttr.Name : "";
                            }
                            // The name is escaped here at write time, unlike OID, type and class,
                            // which were escaped on read.
                            writer.Write(escapeSpecialCharacters(Doc_name));
                            writer.RenderEndTag();
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "Class");
                            // The ClassName attribute carries the class value, while the cell text
                            // shows the display name.
                            writer.AddAttribute("ClassName", ObjectType);
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            writer.Write(Doc_type);
                            writer.RenderEndTag();
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "Case_Name");
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            writer.Write(Case);
                            writer.RenderEndTag();
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "Status");
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            writer.Write(statusvalue);
                            writer.RenderEndTag();
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "IssuedDate");
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            // The date and reason are written when "Issued" occurs anywhere in the
                            // whole Status string, not in statusvalue. Every row split from one
                            // entry therefore shows the same date and reason.
                            writer.Write(Status.IndexOf("Issued") >= 0 ? LastIssueDate : String.Empty );
                            writer.RenderEndTag();
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "IssuedReason");
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            writer.Write(Status.IndexOf("Issued") >= 0 ? Reason : String.Empty);
                            writer.RenderEndTag();
                            writer.RenderEndTag();
                        }

                        // Clearing these values stops a later entry that lacks a Case or some
                        // attribute from showing this entry's data. ObjectType is not cleared
                        // here, but it is reassigned at the start of every entry.
                        OID = "";
                        Doc_name = "";
                        Doc_type = "";
                        Case = "";
                        filename = "";
                        Status = "";
                        Reason = "";
                        LastIssueDate = "";
                        attributeName = "";
                    }
                }
                /** Table Body End **/
                writer.RenderEndTag();
                // Close Table
                writer.RenderEndTag();
            }
            string stringoutput = stringWriter.ToString();
            return XmlExtension.MinifyXml(stringoutput, this.minifyReplacements);
        }

        /// <summary>
        /// Collects the ids of datasheets from a list reply. Each Datasheet element anywhere in the
        /// tree whose Status is not "0" contributes its DocumentId once. A DatasheetAttribute with
        /// that id and its Title is appended to datasheetAttributes for later name lookup. E.g.
        /// elements with ids X (status 1), Y (status 0) and X (status 2) return "X" and add one
        /// entry. Every Datasheet element needs a Status attribute, and every kept one needs
        /// DocumentId and Title, or reading Value throws.
        /// </summary>
        private string getOIDFromListDatasheetsByObject(string serverResponse, List<DatasheetAttribute> datasheetAttributes)
        {
            // An empty or null reply returns an empty string and leaves datasheetAttributes
            // untouched.
            if (string.IsNullOrEmpty(serverResponse))
                return string.Empty;
            List<string> datasheetOIDs = new List<string>();
            XElement tree = XElement.Parse(serverResponse);
            // The server has status of 0 for datasheets which were deleted but not yet purged.
            // Filter out those datasheets whose status is 0 when sending the OID to retrieve the datasheet attributes
            IEnumerable<XElement> datasheets =
                    from el in tree.Descendants("Datasheet")
                    where el.Attribute("Status").Value != "0"
                    select el;
            foreach (XElement el in datasheets)
            {
                string oid = el.Attribute("DocumentId").Value;
                // The duplicate check uses the list of ids collected in this call only. Entries
                // already in datasheetAttributes from an earlier call can therefore be added again.
                if (!datasheetOIDs.Contains(oid))
                {
                    datasheetOIDs.Add(oid);
                    datasheetAttributes.Add(new DatasheetAttribute()
                    {
                        OID =oid,
                        Name = el.Attribute("Title").Value
                    });
                }
            }
            return String.Join(",", datasheetOIDs.ToArray());
        }

        /// <summary>
        /// Works like the datasheet version but reads Document elements, using ServerReference as
        /// the id and Name as the title, with no status filter. Duplicates within one reply are
        /// skipped, each new id is appended to datasheetAttributes, and the ids come back
        /// comma-joined. An empty reply returns an empty string without touching the list.
        /// </summary>
        private string getOIDFromlistDiagramsByObject(string serverResponse, List<DatasheetAttribute> datasheetAttributes)
        {
            if (string.IsNullOrEmpty(serverResponse))
                return string.Empty;
            List<string> diagramsOIDs = new List<string>();
            XElement tree = XElement.Parse(serverResponse);
            IEnumerable<XElement> diagrams = tree.Descendants("Document");
            foreach (XElement el in diagrams)
            {
                string oid = el.Attribute("ServerReference").Value;
                if (!diagramsOIDs.Contains(oid))
                {
                    diagramsOIDs.Add(oid);
                    datasheetAttributes.Add(new DatasheetAttribute()
                    {
                        OID = oid,
                        Name = el.Attribute("Name").Value
                    });
                }
            }
            return String.Join(",", diagramsOIDs.ToArray());
        }

        /// <summary>
        /// Creates a datasheet for sourceOID using that document's case and template. The steps run
        /// in order. The object id comes from the ListDatasheetObjects reply, and the case name and
        /// template id come from one getDatasheetCaseNameAndTemplateID reply. The case name is then
        /// turned into a case id through ListCases, and CreateDocuments is posted with the three
        /// ids. The lookups shown here return an empty string on failure instead of throwing, and
        /// createDatasheet is called even then.
        /// </summary>
        private void CreateDatasheetswithObjects(string sourceOID, StringBuilder response)
        {
            string datasheetObjects = listDatasheetObjects(sourceOID);
            string objectId = getObjectID(datasheetObjects);
            string caseNameAndTemplateFromDatasheetAttr = getDatasheetCaseNameAndTemplateID(sourceOID);
            string caseName = getCaseNameFromDatasheetAttributes(caseNameAndTemplateFromDatasheetAttr);
            string caseId = getCaseID(caseName);
            string templateId = getTemplateIDFromDatasheetAttributes(caseNameAndTemplateFromDatasheetAttr);
            string datasheet = createDatasheet(caseId, objectId, templateId);
            // activeDocId and activeDocStatus are Session fields read right after this call, so
            // what setDocIdAndStatus produces reaches the steps below through them rather than
            // through a return value.
            setDocIdAndStatus(datasheet);
            if(activeDocId !="")
            {
                // Clear returns the same StringBuilder, so appending to _xml replaces the caller's
                // response with the new document id. When no id was set, the response is left as
                // it was.
                StringBuilder _xml = response.Clear();
                _xml.Append(activeDocId);
            }
            if (activeDocId != "" && activeDocStatus !="")
            {
                // The document is closed only when both id and status are set, and both fields are
                // then emptied for the next call. If only the id was set, the fields keep their
                // values.
                closeDocument(activeDocId, activeDocStatus);
                activeDocId = "";
                activeDocStatus = "";
            }
        }

        /// <summary>
        /// Posts a CreateDocuments message to AZDBDatasheetSvcs.Main for one Datasheet with the
        /// given case, object and template ids, with CreateAsBuiltSummary set to 0. It returns
        /// whatever postRequest wrote into the builder.
        /// </summary>
        private string createDatasheet(string caseId, string objectId, string templateId)
        {
            string zservice = "AZDBDatasheetSvcs.Main";
            string zmethod = "CreateDocuments";
            StringBuilder Docxmlresp = new StringBuilder();
            string message = @"<?xml version=""1.0"" encoding=""utf-16""?><XMLMessage xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" TargetId=""App"" Status="""" xmlns=""http://tempuri.org/ABEExplorerServiceMessage.xsd"" ><CreateDocuments CaseId=""" + caseId + @""" CreateAsBuiltSummary=""0""><Datasheet ObjectId=""" + objectId + @""" TemplateId=""" + templateId + @""" /></CreateDocuments></XMLMessage>";
            postRequest(zservice, zmethod, message, Docxmlresp);
            return Docxmlresp.ToString();
        }

        /// <summary>
        /// Reads the text of root/Objects/ObjectId from a ListDatasheetObjects reply. Malformed XML
        /// or a missing Objects element throws inside the try and yields an empty string. A missing
        /// ObjectId element also yields an empty string.
        /// </summary>
        private string getObjectID(string serverResponse)
        {
            if (string.IsNullOrEmpty(serverResponse))
            {
                return string.Empty;
            }
            else
            {
                string objectId = string.Empty;
                try
                {
                    XElement tree = XElement.Parse(serverResponse);
                    XElement objects = tree.Element("Objects");
                    XElement objectIdElement = objects.Element("ObjectId");
                    if (objectIdElement != null)
                    {
                        objectId = objectIdElement.Value;
                    }

                }
                catch
                {
                    //ignore error
                }
                return objectId;
            }
        }
        /// <summary>
        /// Maps a case name to its ID by fetching the full case list through listCases on every
        /// call. It takes the first Case element, at any depth, whose Name matches exactly,
        /// case-sensitive. A parse error, a Case lacking Name that is checked before the match, or
        /// a matching Case lacking ID throws, and the catch turns that into an empty string, as it
        /// does when nothing matches.
        /// </summary>
        private string getCaseID(string caseName)
        {
            if (string.IsNullOrEmpty(caseName))
            {
                return string.Empty;
            }
            else
            {
                string caseId = string.Empty;
                try
                {
                    string responseListCases = listCases();
                    XElement tree = XElement.Parse(responseListCases);
                    IEnumerable<XElement> Cases = tree.Descendants("Case");
                    XElement Case = Cases.FirstOrDefault(a => a.Attribute("Name").Value == caseName);
                    if (Case != null)
                    {
                        caseId = Case.Attribute("ID").Value;
                    }

                }
                catch
                {
                    //ignore error
                }
                return caseId;
            }
        }
        /// <summary>
        /// Asks AZDBGenericSvcs.Main for all cases with a parameterless message and returns the raw
        /// reply string.
        /// </summary>
        private string listCases()
        {
            string zservice = "AZDBGenericSvcs.Main";
            string zmethod = "ListCases";
            StringBuilder _xml = new StringBuilder();
            string message = @"<?xml version =""1.0"" encoding =""utf-16""?><ListCases xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns=""http://tempuri.org/ABEExplorerServiceMessage.xsd"" />";
            postRequest(zservice, zmethod, message, _xml);
            return _xml.ToString();
        }


        /// <summary>
        /// Reads the Data attribute of the String child of the Attribute named CaseName, inside the
        /// first Case under root/Attributes. Any missing step, such as no Case (First throws) or no
        /// such Attribute (null), lands in the catch and gives an empty string.
        /// </summary>
        private string getCaseNameFromDatasheetAttributes(string serverResponse)
        {
            if (string.IsNullOrEmpty(serverResponse))
            {
                return string.Empty;
            }
            else
            {
                string caseName = string.Empty;
                try
                {
                    XElement tree = XElement.Parse(serverResponse);
                    XElement attributes = tree.Element("Attributes");
                    XElement Case = attributes.Elements("Case").First();
                    XElement attributeStr = Case.Elements("Attribute").FirstOrDefault(a => a.Attribute("Name").Value == "CaseName");
                    caseName = attributeStr.Element("String").Attribute("Data").Value;

                }
                catch
                {
                    //ignore error
                }
                return caseName;
            }
        }

        /// <summary>
        /// Follows the same path as the case name lookup, but for the Attribute named TemplateId.
        /// CreateDatasheetswithObjects parses the same reply twice, once for each value.
        /// </summary>
        private string getTemplateIDFromDatasheetAttributes(string serverResponse)
        {
            if (string.IsNullOrEmpty(serverResponse))
            {
                return string.Empty;
            }
            else
            {
                string templateId = string.Empty;
                try
                {
                    XElement tree = XElement.Parse(serverResponse);
                    XElement attributes = tree.Element("Attributes");
                    XElement Case = attributes.Elements("Case").First();
                    XElement attributeStr = Case.Elements("Attribute").FirstOrDefault(a => a.Attribute("Name").Value == "TemplateId");
                    templateId = attributeStr.Element("String").Attribute("Data").Value;

                }
                catch
                {
                    //ignore error
                }
                return templateId;
            }
        }
        /// <summary>
        /// Posts an ObjectClass request to AZDBGenericSvcs.Main with the OID placed in the
        /// message's OID attribute, and returns the raw reply.
        /// </summary>
        private string getObjectsClass(string OID)
        {
            string zservice = "AZDBGenericSvcs.Main";
            string zmethod = "ObjectClass";
            StringBuilder _xml = new StringBuilder();
            string message = @"<?xml version = ""1.0"" encoding = ""utf-16""?><ObjectClass xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" OID=""" + OID + @""" xmlns=""http://tempuri.org/ABEExplorerServiceMessage.xsd"" />";
            postRequest(zservice, zmethod, message, _xml);
            return _xml.ToString();
        }

        /// <summary>
        /// Unlike the other requests, the message here is the bare OID string with no XML wrapper
        /// around it.
        /// </summary>
        private string listDatasheetObjects(string OID)
        {
            string zservice = "AZDBDatasheetSvcs.Main";
            string zmethod = "ListDatasheetObjects";
            StringBuilder _xml = new StringBuilder();
            string message = OID;
            postRequest(zservice, zmethod, message, _xml);
            return _xml.ToString();
        }
        /// <summary>
        /// Sends an empty message to GetModifyViewAttrPriviledge on AZDBExplorerSvcs.Main and
        /// returns the raw reply.
        /// </summary>
        private string getModifyViewAttrPrivilege()
        {
            string zservice = "AZDBExplorerSvcs.Main";
            string zmethod = "GetModifyViewAttrPriviledge";
            string message = String.Empty;
            StringBuilder _xml = new StringBuilder();
            postRequest(zservice, zmethod, message, _xml);
            return _xml.ToString();
        }

        #region IDisposable Support

        /// <summary>
        /// Releases the session once, since disposedValue makes any later call do nothing. With
        /// disposing true, an open workspace is closed first. The event handler fields, event
        /// processor, workspace handler and message utility are then set to null, so the session no
        /// longer holds them. With disposing false, only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (this.workspace != null)
                    {
                        CloseWorkspace();
                    }
                    handler = null;
                    ChangeStatusEventHandler = null;
                    CompleteDataServiceCallEventHandler = null;
                    DSUpdateEventHandler = null;
                    ErrorMessageEventHandler = null;
                    KBDialogRequestEventHandler = null;
                    StatusMessageEventHandler = null;
                    TraceMessageEventHandler = null;
                    WarningMessageHandler = null;
                    workspaceEventProcessor = null;
                    workspaceEventHandler = null;
                    abeMessageUtility = null;
                } // End-if for disposing

                // Mark that the instance has been disposed.
                disposedValue = true;
            } // End-if for disposedValue
        } // End-metod Dispose

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
