/*
 * Builds XML requests for the remote explorer, datasheet and diagram services, sends each through
 * postRequest, and turns the XML replies into DatasheetAttribute lists or an HTML table of
 * documents. Raw reply strings flow from the request methods into the parsers, and
 * constructDocumentViewResponse makes its own listDatasheetsByStatus call to look up datasheet
 * rows. Document status is derived in one place, getStatusValue, which maps numeric codes to
 * labels such as "Current,Submitted,Issued" and serves both the attribute parser and the table
 * builder. GetObjectsDSaDiagram chains the per-object listing calls, merges their OIDs into one
 * comma list and passes the result on for rendering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.Linq;
using Bravilio.ixreRio.Service;
using System.Net.NetworkInformation;
using System.IO.Compression;
using Bravilio.ixreRio.Service.ABE.ExplorerObjects;
using System.Web.UI;

namespace Bravilio.ixreRio.Service.ABE.SessionHandling
{
    public partial class Session
    {
        #region ABEServicesCommands

        /// <summary>
        /// Gets attributes for cases associated with requested objects
        /// </summary>
        /// <param name="OIDs">OIDs of the requested objects</param>
        /// <returns>xml output containing cases, attirbutes and their values</returns>
        private string getObjectsReferences(string OIDs)
        {
            // Each request method names a service and a command and posts a prebuilt message. The
            // returned string is whatever is in the response builder after postRequest returns.
            var serviceName = "AZDBExplorerSvcs.Main";
            var command = "GetObjectAttributes";
            StringBuilder response = new StringBuilder();

            // OIDs goes verbatim into the MultipleOIDs attribute, so callers must pass it already
            // formatted for that attribute. AllCases, AllAttributes and IncludeAssociations are
            // set to 1 and IncludeSystem to 0.
            string message = "<?xml version = \"1.0\" encoding = \"utf-16\"?><Attributes xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" AllCases=\"1\" OID=\"0\" AllAttributes=\"1\" IncludeAssociations=\"1\" IncludeSystem=\"0\" IncludeDeprecated=\"1\" ForceAttributeView=\"0\" UnitSet=\"SI\" ClassView=\"\" CaseName=\"\" SpecificAttributes=\"Folders\" MultipleOIDs=\"" + OIDs + "\" xmlns=\"http://tempuri.org/ABEExplorerServiceMessage.xsd\" />";

            postRequest(serviceName, command, message, response);
            return response.ToString();
        }

        /// <summary>
        /// Gets names, associations of the requested objects
        /// </summary>
        /// <param name="OIDs">OIDs of the requested objects</param>
        /// <returns>xml output containing associations and object attributes(either properties or latest case attributes)</returns>
        private string getObjectCloneProperties(string OIDs)
        {
            var serviceName = "AZDBExplorerSvcs.Main";
            var command = "GetObjectProperties";
            StringBuilder response = new StringBuilder();

            // This uses the same envelope and namespace as getObjectsReferences but sets only
            // MultipleOIDs, so the OID list alone drives the request.
            string message = "<?xml version = \"1.0\" encoding = \"utf-16\"?><GetObjectProperties xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" MultipleOIDs=\"" + OIDs + "\" xmlns=\"http://tempuri.org/ABEExplorerServiceMessage.xsd\" />";

            postRequest(serviceName, command, message, response);
            return response.ToString();
        }

        /// <summary>
        /// Unlike the other requests, the message is the bare status string, not XML.
        /// constructDocumentViewResponse calls this with no argument and so relies on the default
        /// "1".
        /// </summary>
        public string listDatasheetsByStatus(string status="1")
        {
            var serviceName = "AZDBDatasheetSvcs.Main";
            var command = "ListDatasheetsByStatus";
            StringBuilder response = new StringBuilder();

            string message = status; 
            postRequest(serviceName, command, message, response);
            return response.ToString();
        }

        public string listDiagrams()
        {
            var serviceName = "AZDBDatasheetSvcs.Main";
            var command = "ListDiagrams";
            StringBuilder response = new StringBuilder();

            // ListDiagrams takes no parameters, so an empty message is posted.
            string message = string.Empty;

            postRequest(serviceName, command, message, response);
            return response.ToString();
        }

        public string listDatasheetsByObject(string OID)
        {
            var serviceName = "AZDBDatasheetSvcs.Main";
            var command = "ListDatasheetsByObject";
            StringBuilder response = new StringBuilder();

            // The single OID goes into an ObjectId child element here. listDiagramsByObject
            // instead carries it in a ServerReference attribute.
            string message = "<?xml version = \"1.0\" encoding = \"utf-16\"?><ListDatasheetsByObject xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://tempuri.org/ABEExplorerServiceMessage.xsd\" ><ObjectId>" + OID + "</ObjectId></ListDatasheetsByObject>";

            postRequest(serviceName, command, message, response);
            return response.ToString();
        }

        public string listDiagramsByObject(string OID)
        {
            // This request goes to a different service than the datasheet listings, and its
            // command name is qualified with "::".
            var serviceName = "AZDBPFDSvcs.Main";
            var command = "DwgManagement::ListDiagramsForObject";
            StringBuilder response = new StringBuilder();

            string message = "<?xml version = \"1.0\" encoding = \"utf-16\"?><Object xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" ServerReference=\"" + OID + "\" xmlns=\"http://tempuri.org/ABEExplorerServiceMessage.xsd\" />";

            postRequest(serviceName, command, message, response);
            return response.ToString();
        }

        #endregion

        /// <summary>
        /// Collects datasheets whose Status attribute equals filterStatus by plain string
        /// comparison, so "1" and "01" differ. An empty or null response returns an empty list
        /// without parsing. Any other reply must be well-formed XML, or XElement.Parse throws.
        /// </summary>
        public List<DatasheetAttribute> getOIDFromListDatasheetsByStatus(String response, string filterStatus)
        {
            List<DatasheetAttribute> objectIDs = new List<DatasheetAttribute>();
            if (String.IsNullOrEmpty(response))
                return objectIDs;
            // Trim removes whitespace around the reply before parsing. Descendants searches all
            // depths for elements named Datasheet with no namespace. Each match needs Status and
            // DocumentId attributes, or reading .Value throws NullReferenceException.
            XElement allOIDS = XElement.Parse(response.Trim());
            foreach (XElement datasheetElement in allOIDS.Descendants("Datasheet"))
            {
                if (datasheetElement.Attribute("Status").Value != filterStatus)
                    continue;
                // Because of the filter above, status always equals filterStatus here.
                string status = datasheetElement.Attribute("Status").Value;
                string oid = datasheetElement.Attribute("DocumentId").Value;
                DatasheetAttribute datasheetAttr = new DatasheetAttribute
                {
                    OID = oid,
                    Status = status
                };

                // List.Contains uses DatasheetAttribute's Equals. Repeated DocumentIds are
                // therefore dropped only if that type compares by value; under reference equality
                // every new instance is added.
                if (!objectIDs.Contains(datasheetAttr))
                {
                    objectIDs.Add(datasheetAttr);
                }
            }
            return objectIDs;
        }

        /// <summary>
        /// Builds one DatasheetAttribute for each top-level Attributes element that has at least
        /// one Case. OID, case name and derived status come from the governing case. Attributes
        /// elements with no Case child add nothing. Class is read only to pick the status wording
        /// in getStatusValue and is not stored on the result.
        /// </summary>
        public List<DatasheetAttribute> constructDatasheetAttrDictionary(String response)
        {
            string responseString = response.Trim();
            XmlDocument serverResponse = new XmlDocument();
            serverResponse.LoadXml(responseString);
            XmlElement root = serverResponse.DocumentElement;

            // SelectNodes with a bare name matches only direct children of the root that have no
            // namespace, so Attributes elements nested deeper are not visited.
            XmlNodeList documentAtt = root.SelectNodes("Attributes");
            List<DatasheetAttribute> documentList = new List<DatasheetAttribute>();
            foreach (XmlNode document in documentAtt)
            {
                DatasheetAttribute ds = new DatasheetAttribute();
                String OID = document.Attributes["OID"].Value;
                String Class = document.Attributes["Class"].Value;
                XmlNodeList Cases = document.SelectNodes("Case");
                // These defaults are reset for each document. If none of the matching attributes
                // appear, status stays empty and all flags stay false.
                string status = "";
                string caseName = "";
                bool issuedFlag = false;
                bool submittedDiagram = false;
                bool checkedDiagram = false;

                if (Cases.Count != 0)
                {
                    // The governing case is the first Case whose Governing attribute is "1".
                    // Without one, the first Case is used.
                    XmlNode governCase = Cases[0];
                    foreach (XmlNode candidateCase in Cases)
                    {
                        // A Case without a Governing attribute counts as non-governing, and only
                        // the exact text "1" selects a case.
                        if (candidateCase.Attributes["Governing"] != null && candidateCase.Attributes["Governing"].Value == "1")
                        {
                            governCase = candidateCase;
                            break;
                        }
                    }
                    // The case element's Name is the fallback. A CaseName attribute carrying Data
                    // overrides it in the loop below.
                    caseName = governCase.Attributes["Name"].Value;
                    XmlNodeList attributeNodes = governCase.SelectNodes("Attribute");
                    if (attributeNodes.Count != 0)
                    {
                        foreach (XmlNode childNode in attributeNodes)
                        {
                            string Name = childNode.Attributes["Name"].Value;
                            // Each recognised attribute needs a first child node. CaseName,
                            // LastIssuedDate and Status read that child's Data attribute, while
                            // the two schematic flags test its Name attribute. An attribute whose
                            // first child lacks the tested attribute is ignored.
                            if (Name == "CaseName" && childNode.HasChildNodes && childNode.FirstChild.Attributes["Data"] != null)
                            {
                                caseName = childNode.FirstChild.Attributes["Data"].Value;
                            }
                            else if (Name == "LastIssuedDate" && childNode.HasChildNodes && childNode.FirstChild.Attributes["Data"] != null)
                            {
                                // Only the presence of a Data value matters here; the date itself
                                // is neither parsed nor kept.
                                issuedFlag = true;
                            }
                            else if (Name == "Status" && childNode.HasChildNodes && childNode.FirstChild.Attributes["Data"] != null)
                            {
                                status = childNode.FirstChild.Attributes["Data"].Value;
                            }
                            else if (Name == "SubmittedSchematic" && childNode.HasChildNodes && childNode.FirstChild.Attributes["Name"] != null)
                            {
                                // The submitted and checked flags affect the result only for
                                // classes in ClassWithStatus other than Datasheet, as
                                // getStatusValue shows.
                                submittedDiagram = true;
                            }
                            else if (Name == "CheckedSchematic" && childNode.HasChildNodes && childNode.FirstChild.Attributes["Name"] != null)
                            {
                                checkedDiagram = true;
                            }
                        }
                        // This runs only when the governing case has Attribute children; with
                        // none, status stays "" and is stored raw. Example: Class "Datasheet",
                        // Status data "2" and a LastIssuedDate with Data give
                        // "Current,Submitted,Issued".
                        status = getStatusValue(Class, status, issuedFlag, submittedDiagram, checkedDiagram);
                    }
                    ds.OID = OID;
                    ds.Case = caseName;
                    ds.Status = status;

                    documentList.Add(ds);
                }


            }

            return documentList;
        }

        /// <summary>
        /// Lists every Diagram element at any depth and skips those whose Status is "0". Status
        /// keeps its raw code here and does not go through getStatusValue. Each Diagram must carry
        /// Status, DocumentId, Name, Case and DiagramClass, or reading .Value throws. No duplicate
        /// check is made, so a repeated DocumentId gives repeated entries.
        /// </summary>
        public List<DatasheetAttribute> constructDiagramsAttrDictionary(String response)
        {
            string responseString = response.Trim();
            List<DatasheetAttribute> documentList = new List<DatasheetAttribute>();
            // An empty or whitespace-only reply makes XElement.Parse throw.
            XElement root = XElement.Parse(responseString);
            IEnumerable<XElement> diagrams =
                    from el in root.Descendants("Diagram")
                    select el;
            foreach (XElement diagram in diagrams)
            {
                string status = diagram.Attribute("Status").Value;
                if (status == "0")
                    continue;
                string oID = diagram.Attribute("DocumentId").Value;
                string name = diagram.Attribute("Name").Value;
                string caseName = diagram.Attribute("Case").Value;
                string classs = diagram.Attribute("DiagramClass").Value;
                // Name and Class are filled here. constructDatasheetAttrDictionary leaves both
                // unset.
                DatasheetAttribute ds = new DatasheetAttribute
                {
                    Name = name,
                    OID = oID,
                    Status = status,
                    Class = classs,
                    Case = caseName
                };
                documentList.Add(ds);
            }
            return documentList;
        }

        /// <summary>
        /// Generate status value based on class and raw status value 
        /// </summary>
        /// <param name="Class">Class type of the document</param>
        /// <param name="status">Current status value</param>
        private static string getStatusValue(string Class, string status, bool issued, bool isSubmittedDiagram, bool isCheckedDiagram)
        {
            // Maps the raw code to a label. "1" and "4" give "Current"; "2" and "3" give "Current"
            // plus ",Submitted" or ",Checked". Any other code, including "", passes through
            // unchanged. ",Issued" is then appended whenever issued is true, so an empty code with
            // issued gives ",Issued".
            switch (status)
            {
                case "1":
                    status = "Current";
                    break;
                case "2":
                    // For classes in ClassWithStatus other than Datasheet, the Submitted suffix
                    // depends on the submitted flag. Datasheet and every class outside
                    // ClassWithStatus always get it for code "2". Example: a class in
                    // ClassWithStatus with no submitted link gives just "Current".
                    if (ClassWithStatus.Contains(Class) && Class != "Datasheet")
                    {
                        status = "Current";
                        if (isSubmittedDiagram)
                        {
                            status += ",Submitted";
                        }
                    }
                    else
                    {
                        status = "Current,Submitted";
                    }
                    break;
                case "3":
                    // Same rule as code "2", keyed on the checked flag instead.
                    if (ClassWithStatus.Contains(Class) && Class != "Datasheet")
                    {
                        status = "Current";
                        if (isCheckedDiagram)
                        {
                            status += ",Checked";
                        }
                    }
                    else
                    {
                        status = "Current,Checked";
                    }
                    break;
                case "4":
                    status = "Current";
                    break;
                default:

                    break;
            }
            // This is applied after the switch, so it stacks on any code. For example, "3" for a
            // Datasheet with issued true gives "Current,Checked,Issued".
            if (issued)
            {
                status += ",Issued";
            }
            return status;
        }

        /// <summary>
        /// Turns a day count into a date counted from 1899-12-30. TimeSpan.Parse reads a bare
        /// integer as days, so "2" gives 1900-01-01. The output format follows the current
        /// culture's short date pattern; an empty value stays empty.
        /// </summary>
        private string FormatDate(String days)
        {
            if (days == "")
                return days;
            DateTime firstLookupDateTime = new DateTime(1899, 12, 30);
            // Any string that TimeSpan.Parse rejects throws FormatException, which is not caught
            // here. A whitespace-only string passes the empty check above and reaches Parse.
            TimeSpan TS = TimeSpan.Parse(days);
            return (firstLookupDateTime+TS).ToShortDateString();
        }

        /// <summary>
        /// Constructs the html body content for document view
        /// </summary>
        /// <param name="serverResponse">Response from Get attributes call</param>
        /// <param name="oidToNameMap">Map between the oid and display name for non-container objects</param>
        /// <returns>the html body content for document view</returns>
        private String constructDocumentViewResponse(String serverResponse, Dictionary<string, string> oidToNameMap)
        {
            //parse the datatable xml
            string responseString = serverResponse.Trim();
            // Parses the attributes reply and renders an HTML table with a checkbox column, an
            // Open column and six text columns. Each document gets zero, one or several rows
            // depending on its Class; objects whose Class matches none of the three branches below
            // get no row. Datasheet rows take their case, title and status from a separate
            // ListDatasheetsByStatus reply matched on DocumentId. Other classes use the attributes
            // of their first Case.
            XmlDocument attributesDoc = new XmlDocument();
            attributesDoc.LoadXml(responseString);
            XmlElement root = attributesDoc.DocumentElement;

            XmlNodeList documentAtt = root.SelectNodes("Attributes");

            StringWriter stringWriter = new StringWriter();
            List<String> header = new List<string>();
            header.Add("Document Name");
            header.Add("Document Type");
            header.Add("Case");
            header.Add("Status");
            header.Add("Last Issued");
            header.Add("Issue Reason");

            // This call always uses the default status "1". Its reply must be well-formed XML, or
            // LoadXml throws before any HTML is written.
            string response = listDatasheetsByStatus();
            string responseMessage = response.Trim();
            XmlDocument datasheetListDoc = new XmlDocument();
            datasheetListDoc.LoadXml(responseMessage);
            XmlElement rootResponse = datasheetListDoc.DocumentElement;

            // When the reply has no Documents child, docs stays null and Datasheet objects produce
            // no rows at all, because the Datasheet branch requires docs.
            XmlNode documentsNode = rootResponse.SelectSingleNode("Documents");
            XmlNodeList docs = null;
            if (documentsNode != null)
            {
                docs = documentsNode.SelectNodes("Datasheet");
            }

            string Class = "";
            if (documentAtt.Count != 0)
            {
                foreach (XmlNode document in documentAtt)
                {
                    Class = document.Attributes["Class"].Value;
                    if (Class == "Datasheet")
                    {
                        break;
                    }
                }
            }
            // Attributes queued with AddAttribute and AddStyleAttribute attach to the next
            // RenderBeginTag call and are then cleared. Each group of Add calls must therefore sit
            // directly before the tag it belongs to.
            using (HtmlTextWriter writer = new HtmlTextWriter(stringWriter, string.Empty))
            {
                // An empty NewLine and zero indent keep the markup on one line before it goes
                // through MinifyXml.
                writer.NewLine = "";
                writer.Indent = 0;
                // These class and id values are fixed, so every table this method returns has the
                // id "table_undefined".
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerTable");
                writer.AddAttribute(HtmlTextWriterAttribute.Id, "table_undefined");
                writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderCollapse, "collapse");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "table");
                writer.RenderBeginTag(HtmlTextWriterTag.Table);
                writer.RenderBeginTag(HtmlTextWriterTag.Thead);

                writer.AddAttribute(HtmlTextWriterAttribute.Class, "tableHead");
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                writer.AddStyleAttribute("max-width", "69px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "center");

                // The style attributes queued above land on this th. The class and src queued next
                // land on the img inside it.
                writer.RenderBeginTag(HtmlTextWriterTag.Th);
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerCheckAll");
                writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Checkbox_Off.svg");
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.AddStyleAttribute("max-width", "69px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "center");
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "dsLaunch");
                writer.AddAttribute(HtmlTextWriterAttribute.Id, "content_DatasheetLaunch");
                writer.RenderBeginTag(HtmlTextWriterTag.Th);
                writer.Write("Open");
                writer.RenderEndTag();
                string headerText = "";
                // Each header cell gets the id "content_" plus the column name with its spaces
                // kept, e.g. "content_Last Issued". The underscore replace changes only the
                // display text and leaves these six names as they are.
                foreach (String columnName in header)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Id, "content_" + columnName);
                    writer.RenderBeginTag(HtmlTextWriterTag.Th);
                    headerText = columnName.Replace("_", " ");
                    writer.Write(headerText);
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
                writer.RenderEndTag();

                // The row variables below persist across the loop. Most are cleared at the end of
                // each pass, and oid, name and launchType are also overwritten at its start.
                writer.RenderBeginTag(HtmlTextWriterTag.Tbody);
                //Datatable data
                string oid = "";
                string name = "";
                string caseName = "";
                string caseNameTmp = "";
                string status = "";
                string filename = "";
                string issueReason = "";
                string issuedDate = "";
                string attributeName = "";
                string displayName = "";
                string launchType = "";
                string clonedDisplayName = "";
                if (documentAtt.Count != 0)
                {
                    foreach (XmlNode document in documentAtt)
                    {
                        oid = document.Attributes["OID"].Value;
                        name = escapeSpecialCharacters(document.Attributes["ClassDisplayName"].Value);
                        launchType = escapeSpecialCharacters(document.Attributes["Class"].Value);
                        bool submittedFlag = false;
                        bool isCheckedDiagram = false;
                        XmlNodeList cases = document.SelectNodes("Case");
                        if (cases.Count != 0)
                        {
                            // The first Case is taken as is; its Governing attribute is not
                            // consulted here.
                            XmlNode governCase = cases[0];
                            caseName = escapeSpecialCharacters(governCase.Attributes["Name"].Value);
                            XmlNodeList attributeNodes = governCase.SelectNodes("Attribute");
                            if (attributeNodes.Count != 0)
                            {
                                foreach (XmlNode childNode in attributeNodes)
                                {
                                    attributeName = escapeSpecialCharacters(childNode.Attributes["Name"].Value);
                                    switch (attributeName)
                                    {
                                        case "DocumentName":
                                            displayName = GetAttributeDataValue(childNode);
                                            break;
                                        case "Filename":
                                            filename = GetAttributeDataValue(childNode);
                                            break;
                                        case "CaseName":
                                            caseName = GetAttributeDataValue(childNode);
                                            break;
                                        case "LastIssueReason":
                                            issueReason = GetAttributeDataValue(childNode);
                                            break;
                                        case "LastIssuedDate":
                                            // LastIssuedDate is converted through FormatDate, so
                                            // its Data value must be empty or a string
                                            // TimeSpan.Parse accepts.
                                            issuedDate = FormatDate(GetAttributeDataValue(childNode));
                                            break;
                                        case "Status":
                                            status = GetAttributeDataValue(childNode);
                                            break;
                                        case "SubmittedSchematic":
                                            // This is reassigned for each SubmittedSchematic seen,
                                            // so the last such attribute decides the flag.
                                            submittedFlag = childNode.HasChildNodes && childNode.FirstChild.Attributes["Name"] != null;
                                            break;
                                        case "CheckedSchematic":
                                            isCheckedDiagram = childNode.HasChildNodes && childNode.FirstChild.Attributes["Name"] != null;
                                            break;
                                    }
                                }
                                // Issued is inferred from a non-empty formatted issue date. This
                                // runs only when the first Case has Attribute children; otherwise
                                // status stays the empty string set at the end of the previous
                                // pass.
                                status = getStatusValue(launchType, status, issuedDate != "", submittedFlag, isCheckedDiagram);
                            }

                        }
                        // All rows for one document share this id, including the several rows a
                        // diagram can produce below.
                        string tableRowId = escapeSpecialCharacters("id_" + oid);
                        // Datasheet rows are written only for list entries whose DocumentId equals
                        // this OID. A datasheet missing from the list gets no row, and one listed
                        // twice gets two.
                        if (launchType == "Datasheet" && docs != null)
                        {
                            foreach (XmlNode datasheetNode in docs)
                            {
                                string docOID = datasheetNode.Attributes["DocumentId"].Value;

                                if (docOID == oid)
                                {
                                    string statusCode = escapeSpecialCharacters(datasheetNode.Attributes["Status"].Value);
                                    string DSStatus;
                                    // Unknown status codes fall back to the label under key "1".
                                    // That fallback reads the key directly, so "1" must be present
                                    // in datasheetStatus.
                                    if (datasheetStatus.ContainsKey(statusCode))
                                    {
                                        DSStatus = datasheetStatus[statusCode];
                                    }
                                    else
                                    {
                                        DSStatus = datasheetStatus["1"];
                                    }
                                    // Case and Title are required on each matching Datasheet
                                    // element. Revision is optional; when it is absent, the row
                                    // gets an empty revision attribute.
                                    string caseN = escapeSpecialCharacters(datasheetNode.Attributes["Case"].Value);
                                    string Title = escapeSpecialCharacters(datasheetNode.Attributes["Title"].Value);
                                    string revision = "";
                                    if (datasheetNode.Attributes["Revision"] != null)
                                    {
                                        revision = escapeSpecialCharacters(datasheetNode.Attributes["Revision"].Value);
                                    }
                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerEntry tableClass_Datasheet");
                                    writer.AddAttribute(HtmlTextWriterAttribute.Id, tableRowId);
                                    writer.AddAttribute("revision", revision);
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

                                    // The td opens before the class and src are queued, so they
                                    // attach to the Open image rather than to the cell.
                                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "launchDS");
                                    writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Open.svg");
                                    writer.RenderBeginTag(HtmlTextWriterTag.Img);
                                    writer.RenderEndTag();
                                    writer.RenderEndTag();
                                    // The default label is title plus case, e.g. "Pump Sheet
                                    // (Design)". An entry in oidToNameMap replaces it, and a null
                                    // map is allowed.
                                    clonedDisplayName = Title + " (" + caseN + ")";
                                    if (oidToNameMap != null && oidToNameMap.ContainsKey(oid))
                                    {
                                        oidToNameMap.TryGetValue(oid, out clonedDisplayName);
                                        clonedDisplayName = escapeSpecialCharacters(clonedDisplayName);
                                    }
                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "DisplayName");
                                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                    writer.Write(clonedDisplayName);
                                    writer.RenderEndTag();

                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "Class");
                                    writer.AddAttribute("ClassName", launchType);
                                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                    writer.Write(name);
                                    writer.RenderEndTag();

                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "Case_Name");
                                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                    writer.Write(caseN);
                                    writer.RenderEndTag();

                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "Status");
                                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                    writer.Write(DSStatus);
                                    writer.RenderEndTag();

                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "IssuedDate");
                                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                    // issuedDate and issueReason come from the object's first
                                    // Case, not from the datasheet list.
                                    writer.Write(issuedDate);
                                    writer.RenderEndTag();

                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "IssuedReason");
                                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                    writer.Write(issueReason);
                                    writer.RenderEndTag();

                                    writer.RenderEndTag();
                                }
                            }
                        }
                        else if (launchType == "File" || launchType == "Bridge")
                        {
                            // File and Bridge rows have six cells. The Open cell is written empty
                            // and the Status cell is left blank, with no issue date or reason
                            // cells after it.
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerEntry tableClass_File");
                            writer.AddAttribute(HtmlTextWriterAttribute.Id, tableRowId);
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

                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            writer.RenderEndTag();

                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "DisplayName");
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            writer.RenderBeginTag(HtmlTextWriterTag.Span);
                            writer.Write(escapeSpecialCharacters(filename));
                            writer.RenderEndTag();
                            writer.RenderEndTag();

                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "Class");
                            writer.AddAttribute("ClassName", launchType);
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            writer.Write(name);
                            writer.RenderEndTag();

                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "Case_Name");
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            writer.Write(caseName);
                            writer.RenderEndTag();

                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "Status");
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            writer.RenderEndTag();

                            writer.RenderEndTag();

                        }
                        else if (launchType == "PFD" || launchType == "SimDiagram" || launchType == "Sim" ||
                            launchType == "Diagram" || launchType == "PPID" || launchType == "UFD" || launchType == "PlotPlan")
                        {
                            // One row is written for each comma-separated label in the derived
                            // status, and every row repeats the other columns. Example:
                            // "Current,Checked,Issued" gives three rows showing Current, Checked
                            // and Issued, while an empty status gives one row with an empty Status
                            // cell.
                            foreach (String statusLabel in status.Split(','))
                            {
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerEntry tableClass_Diagram");
                                writer.AddAttribute(HtmlTextWriterAttribute.Id, tableRowId);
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
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                // The launch image here gets a class but no src.
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "launchDS");
                                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                                writer.RenderEndTag();
                                writer.RenderEndTag();
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "DisplayName");
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                writer.Write(escapeSpecialCharacters(displayName));
                                writer.RenderEndTag();

                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "Class");
                                writer.AddAttribute("ClassName", launchType);
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                writer.Write(name);
                                writer.RenderEndTag();

                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "Case_Name");
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                writer.Write(caseName);
                                writer.RenderEndTag();

                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "Status");
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                writer.Write(statusLabel);
                                writer.RenderEndTag();

                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "IssuedDate");
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                writer.Write(issuedDate);
                                writer.RenderEndTag();

                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "IssuedReason");
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                writer.Write(issueReason);
                                writer.RenderEndTag();

                                writer.RenderEndTag();
                            }

                        }
                        // Clearing here means a document whose first Case lacks an attribute does
                        // not show the previous document's value for it.
                        oid = "";
                        name = "";
                        caseName = "";
                        attributeName = "";
                        displayName = "";
                        status = "";
                        filename = "";
                        issueReason = "";
                        issuedDate = "";
                    }
                }

                writer.RenderEndTag(); // table body
                writer.RenderEndTag(); // table
            }

            string unFormattedString = stringWriter.ToString();

            // The single-line markup is passed through XmlExtension.MinifyXml with
            // minifyReplacements, and that result is what callers receive.
            return XmlExtension.MinifyXml(unFormattedString, minifyReplacements);
        }

        private string GetAttributeDataValue(XmlNode attribute)
        {
            // Returns the escaped Data attribute of the node's first child. It returns "" when the
            // node has no children or that child lacks Data, and callers treat "" as not present,
            // as in the issued test.
            if (attribute.HasChildNodes && attribute.FirstChild.Attributes["Data"] != null)
            {
                return escapeSpecialCharacters(attribute.FirstChild.Attributes["Data"].Value);
            }
            else
                return "";
        }

        // This gets objects (non-container) directly linked to the object clicked by the user
        private void GetObjectsDSaDiagram(string command, StringBuilder response)
        {
            // get OID of object clicked by the user
            string OID = command.Trim();
            string OIDS = string.Empty;
            List<DatasheetAttribute> OIDlist = new List<DatasheetAttribute>();
            // Both listing calls use the clicked object's OID. The same OIDlist is handed to both
            // OID extractors and later to constructObjectsDSaDiagramResponse.
            string DCDSList = listDatasheetsByObject(OID);
            OIDS += getOIDFromListDatasheetsByObject(DCDSList, OIDlist);
            string diagramResponse = listDiagramsByObject(OID);
            OIDS = OIDS + "," + getOIDFromlistDiagramsByObject(diagramResponse, OIDlist);
            // Splitting on commas with empty entries removed, then rejoining, strips stray
            // separators. Example: "" from datasheets and "A,B" from diagrams first give ",A,B",
            // which becomes "A,B"; two empty parts give ",", which becomes "".
            OIDS = string.Join(",", OIDS.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries));

            string objectsListResponse = string.Empty;
            // The status lookup and full response are built only when at least one linked OID
            // exists. The next check covers the empty case with just a header for the clicked
            // object.
            if (!string.IsNullOrEmpty(OIDS))
            {
                var responseObjectsStatus = getObjectsStatus(OIDS);
                objectsListResponse = constructObjectsDSaDiagramResponse(OID, responseObjectsStatus, OIDlist);
            }
            if (string.IsNullOrEmpty(OIDS))
            {
                objectsListResponse = constructOjbectDsaDiagramHeader(OID);
            }
            // The joined OID list is wrapped in double quotes before being passed along with the
            // HTML.
            objectsListResponse = constructJSONFromHTML(objectsListResponse, "\"" + OIDS + "\"");
            // Clear returns the same builder, so the caller's response is emptied and then holds
            // only the new result.
            StringBuilder strB = response.Clear();
            strB.Append(objectsListResponse);
        }
    }
}
