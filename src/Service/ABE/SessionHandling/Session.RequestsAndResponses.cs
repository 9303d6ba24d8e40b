/*
 * Routes one client message to the handler for its service method, then turns the server's XML
 * reply into the command string sent back to the client. handleRequest switches on ServiceMethod.
 * Most branches pass the command to postRequest with one shared StringBuilder, and many then
 * record a workspace event under either this session's SessionID or the workspace's SessionID,
 * depending on the deployment type. For the "ABEFEEDMU" deployment it then splits
 * aZDBServer.CommandText into Head/Body pairs for DSUpdateEventEventHandler. handleResponse takes
 * the same MessageInformation and that builder, rewrites ShowSketchField elements, and converts
 * the XML to JSON or a table, attaching the command name and CID. The XML helpers read attributes
 * from command text, and DeleteFolder uses removeFolderReferences to detach objects from each
 * sub-folder before the delete is posted.
 */
using AZClientTools;
using Bravilio.ixreRio.ABE.Messaging;
using Bravilio.ixreRio.ABE.Messaging.Enums;
using Bravilio.ixreRio.ABE.Resource.Utilities;
using Bravilio.ixreRio.Service.ABE.Permission;
using log4net;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Bravilio.ixreRio.Service.ABE.Events;
using Bravilio.ixreRio.ABE.Messaging.AddIns;


namespace Bravilio.ixreRio.Service.ABE.SessionHandling
{
    public partial class Session : IDisposable
    {
        /// <summary>
        /// Returns the builder that the chosen branch filled. When the session is closing, no
        /// branch runs and an empty builder comes back. Because no request was posted in that case,
        /// the caller gets an empty response rather than an error.
        /// </summary>
        private System.Text.StringBuilder handleRequest(MessageInformation messageObj)
        {
            StringBuilder response = new StringBuilder();

            if (!closing)
            {
                String command = messageObj.Message;
                String serviceMethod = messageObj.ServiceMethod;
                String service = messageObj.ServiceType;
                // The service type is normalised through abeMessageUtility once, so every
                // postRequest call below receives the converted value rather than the raw
                // ServiceType.
                service = this.abeMessageUtility.getServiceType(service);
                // The deployment type is read once and does two jobs. In every branch that records
                // an event, "ABEFEEDMU" uses this session's own SessionID and any other value uses
                // this.workspace.SessionID. After the switch, it also decides whether the
                // datasheet update pass runs.
                String deploymentType = getDeploymentType();

                switch (serviceMethod)
                {
                    // ListAllMethod receives the original serviceMethod and command, while the
                    // option listings that follow are built only from the current user and never
                    // reach postRequest.
                    case "ListAllMethod":
                        this.ListAllMethod(service, serviceMethod, command, response);
                        break;
                    case "ListViewOptions":
                        this.ListViewOptions(user, response);
                        break;
                    case "ListPrintOptions":
                        this.ListPrintOptions(user, response);
                        break;
                    // Both setters share one DatasheetOptions handler, which receives the whole
                    // MessageInformation rather than just the command text.
                    case "SetViewOptions":
                    case "SetPrintOptions":
                        new DatasheetOptions(user).setDSOptions(messageObj, response);
                        break;
                    // A null or empty command leaves the response empty and records nothing.
                    case "AddFile":
                        if (!String.IsNullOrEmpty(command))
                        {
                            // A command that contains "FileId" anywhere in its text is echoed back
                            // unchanged and is not posted, and no event is recorded. Any other
                            // command is posted, and a "File" event is recorded whose payload is
                            // the response text postRequest left in the builder.
                            if (command.IndexOf("FileId") != -1)
                            {
                                response.Append(command);
                            }
                            else
                            {
                                postRequest(service, serviceMethod, command, response);
                                if (deploymentType == "ABEFEEDMU")
                                {
                                    workspaceEventProcessor.addWorkspaceEvent(this.SessionID, this.workspaceName, "File", response.ToString());
                                }
                                else
                                {
                                    workspaceEventProcessor.addWorkspaceEvent(this.workspace.SessionID, this.workspaceName, "File", response.ToString());
                                }
                            }
                        }
                        break;
                    // CheckinFile uses the same "FileId" test as AddFile with the branches in
                    // reverse order, but it records no workspace event in either case.
                    case "CheckinFile":
                        if (!String.IsNullOrEmpty(command))
                        {
                            if (command.IndexOf("FileId") == -1)
                            {
                                postRequest(service, serviceMethod, command, response);
                            }
                            else
                            {
                                response.Append(command);
                            }
                        }
                        break;
                    // SetSketchField is forwarded only when it has text. It also appears in the
                    // ABEFEEDMU method list below, so its datasheet updates are processed after
                    // posting.
                    case "SetSketchField":
                        if (!String.IsNullOrEmpty(command))
                        {
                            postRequest(service, serviceMethod, command, response);
                        }
                        break;
                    case "ListObjectsAndCases":
                        this.ListObjectsAndCorrCases(service, serviceMethod, command, response);
                        break;
                    case "SaveDatasheet":
                        this.ExportDSToExcel(command, response);
                        break;
                    case "LaunchExcelDSEditor":
                        this.LaunchExcelDatasheet(command, response);
                        break;
                    case "ExportPDFDocument":
                        this.ExportPDFDocument(user, service, command, response);
                        break;
                    case "ExportExcelDocument":
                        this.ExportExcelDocument(user, service, command, response);
                        break;
                    // The builder is cleared before the command text is appended, so the response
                    // is exactly the command, whatever the builder held. The event carries the
                    // literal payload "none".
                    case "UploadPackage":
                        response.Clear().Append(command);
                        if (deploymentType == "ABEFEEDMU")
                        {
                            this.workspaceEventProcessor.addWorkspaceEvent(this.SessionID, this.workspaceName, "UploadPackage", "none");
                        }
                        else
                        {
                            this.workspaceEventProcessor.addWorkspaceEvent(this.workspace.SessionID, this.workspaceName, "UploadPackage", "none");
                        }

                        break;
                    case "ListAllDimensions":
                        this.ListAllDimensions(user, service, command, response);
                        break;
                    case "ListDimensions":
                        this.ListDimensions(user, service, command, response);
                        break;
                    case "ListDimensionUnits":
                        this.ListDimensionUnits(user, service, command, response);
                        break;
                    // The change is applied only when the user's privilege named "Globally Change
                    // Display Units" has Granted equal to "2"; otherwise the response stays empty.
                    // First throws when no privilege of that name is in the list, so the
                    // access-control data must contain it.
                    case "ChangeDimensionUnit":
                        List<PrivilegeRight> unitPrivileges = AccessControlHelper.InternalGetPrivilegeList(user, AccessControlHelper.Parse(GetAccessControl()));
                        PrivilegeRight changeUnitsRight = unitPrivileges.First(p => p.Name == "Globally Change Display Units");
                        if (changeUnitsRight != null && changeUnitsRight.Granted == "2")
                        {
                            this.ChangeDimensionUnit(user, service, command, response);
                        }
                        break;
                    // The dimension-set change is gated by the same privilege name and value as
                    // the unit change. Unlike the unit change, it goes through postRequest rather
                    // than a local method.
                    case "ChangeDimensionSet":
                        List<PrivilegeRight> setPrivileges = AccessControlHelper.InternalGetPrivilegeList(user, AccessControlHelper.Parse(GetAccessControl()));
                        PrivilegeRight changeSetRight = setPrivileges.First(p => p.Name == "Globally Change Display Units");
                        if (changeSetRight != null && changeSetRight.Granted == "2")
                        {
                            postRequest(service, serviceMethod, command, response);
                        }
                        break;
                    case "SearchObjects":
                        this.SearchObjects(command, response);
                        break;
                    case "GetUnfiledObjects":
                        this.GetUnfiledObjects(user, service, command, response);
                        break;
                    case "GetObjectsDSaDiagram":
                        GetObjectsDSaDiagram(command, response);
                        break;
                    // DeleteFolder records its own "Folder" event, so none is added here.
                    case "DeleteFolder":
                        DeleteFolder(command, service, serviceMethod, response);
                        break;
                    case "CreateFolder":
                        postRequest(service, serviceMethod, command, response);
                        if (deploymentType == "ABEFEEDMU")
                        {
                            workspaceEventProcessor.addWorkspaceEvent(this.SessionID, this.workspaceName, "Folder", response.ToString());
                        }
                        else
                        {
                            workspaceEventProcessor.addWorkspaceEvent(this.workspace.SessionID, this.workspaceName, "Folder", response.ToString());
                        }
                        break;
                    // These folder edits post first. The event payload is the FolderID attribute
                    // on the command's root element, not the response, and a command without that
                    // attribute records no event.
                    case "AddFolderContent":
                    case "RemoveFolderContent":
                    case "AddFolderOriginalContent":
                    case "RemoveFolderOriginalContent":
                    case "PasteFolderContents":
                    case "RenameFolder":
                        postRequest(service, serviceMethod, command, response);
                        String folderId = getSingleAttributeValue(command, "FolderID");
                        if (folderId != null)
                        {
                            if (deploymentType == "ABEFEEDMU")
                            {
                                workspaceEventProcessor.addWorkspaceEvent(this.SessionID, this.workspaceName, "Folder", folderId);
                            }
                            else
                            {
                                workspaceEventProcessor.addWorkspaceEvent(this.workspace.SessionID, this.workspaceName, "Folder", folderId);
                            }
                        }
                        break;
                    case "CopyObject":
                        // Without an OID attribute on the root, nothing is posted and the response
                        // stays empty.
                        String objId = getSingleAttributeValue(command, "OID");
                        if (objId != null)
                        {
                            // The class is looked up for the source object. It decides how the
                            // copy is made and also becomes the event category. For example, an
                            // OID whose class is "Datasheet" is copied by
                            // CreateDatasheetswithObjects and recorded as a "Datasheet" event with
                            // the source OID as payload.
                            String objClass = getObjectsClass(objId);
                            
                            if (objClass == "Datasheet")
                            {
                                CreateDatasheetswithObjects(objId, response);
                            }
                            else
                            {
                                postRequest(service, serviceMethod, command, response);
                            }
                            if (deploymentType == "ABEFEEDMU")
                            {
                                workspaceEventProcessor.addWorkspaceEvent(this.SessionID, this.workspaceName, objClass, objId);
                            }
                            else
                            {
                                workspaceEventProcessor.addWorkspaceEvent(this.workspace.SessionID, this.workspaceName, objClass, objId);
                            }
                            
                        }
                        break;
                    case "CreateDiagram":
                        // As with CreateFolder and CreateCase, the event payload is the full
                        // response text returned for the new object.
                        postRequest(service, serviceMethod, command, response);
                        if (deploymentType == "ABEFEEDMU")
                        {
                            workspaceEventProcessor.addWorkspaceEvent(this.SessionID, this.workspaceName, "Diagram", response.ToString());
                        }
                        else
                        {
                            workspaceEventProcessor.addWorkspaceEvent(this.workspace.SessionID, this.workspaceName, "Diagram", response.ToString());
                        }
                        break;
                    // The event payload for these four diagram methods is the ServerReference
                    // attribute of the command, and it is skipped when that attribute is absent.
                    case "SubmitDiagrams":
                    case "CheckDiagrams":
                    case "WithdrawDiagrams":
                    case "IssueDiagrams":
                        postRequest(service, serviceMethod, command, response);
                        String serverReference = getSingleAttributeValue(command, "ServerReference");
                        if (serverReference != null)
                        {
                            if (deploymentType == "ABEFEEDMU")
                            {
                                workspaceEventProcessor.addWorkspaceEvent(this.SessionID, this.workspaceName, "Diagram", serverReference);
                            }
                            else
                            {
                                workspaceEventProcessor.addWorkspaceEvent(this.workspace.SessionID, this.workspaceName, "Diagram", serverReference);
                            }
                        }
                        break;
                    case "CreateCase":
                        this.postRequest(service, serviceMethod, command, response);
                        if (deploymentType == "ABEFEEDMU")
                        {
                            workspaceEventProcessor.addWorkspaceEvent(this.SessionID, this.workspaceName, "Case", response.ToString());
                        }
                        else
                        {
                            workspaceEventProcessor.addWorkspaceEvent(this.workspace.SessionID, this.workspaceName, "Case", response.ToString());
                        }
                        break;
                    // The event carries the case's previous name taken from CaseNameOld, not the
                    // new one.
                    case "RenameCase":
                        postRequest(service, serviceMethod, command, response);
                        String oldCaseName = getSingleAttributeValue(command, "CaseNameOld");
                        if (oldCaseName != null)
                        {
                            if (deploymentType == "ABEFEEDMU")
                            {
                                workspaceEventProcessor.addWorkspaceEvent(this.SessionID, this.workspaceName, "Case", oldCaseName);
                            }
                            else
                            {
                                workspaceEventProcessor.addWorkspaceEvent(this.workspace.SessionID, this.workspaceName, "Case", oldCaseName);
                            }
                        }
                        break;
                    // All five case methods report the CaseName attribute of the command, and they
                    // record no event when it is missing.
                    case "DeleteCase":
                    case "SetGoverningCase":
                    case "RemoveObjectCase":
                    case "AssignObjectCase":
                    case "CopyObjectCase":
                        this.postRequest(service, serviceMethod, command, response);
                        String caseName = getSingleAttributeValue(command, "CaseName");
                        if (caseName != null)
                        {
                            if (deploymentType == "ABEFEEDMU")
                            {
                                workspaceEventProcessor.addWorkspaceEvent(this.SessionID, this.workspaceName, "Case", caseName);
                            }
                            else
                            {
                                workspaceEventProcessor.addWorkspaceEvent(this.workspace.SessionID, this.workspaceName, "Case", caseName);
                            }
                        }
                        break;
                    case "CreateDocuments":
                        postRequest(service, serviceMethod, command, response);
                        // The ObjectId values of the direct child Datasheet elements are gathered
                        // into a set. For example, two children with ObjectId="7" and one with
                        // ObjectId="9" give {"7","9"}, which becomes one "Document" entry in
                        // targets.
                        ISet<String> createDocDSids = getMultipleAttributeValues(command, "Datasheet", "ObjectId");
                        Boolean createIsEmpty = createDocDSids == null || createDocDSids.Count <= 0;
                        // if clean create with no datasheets, don't reopen datasheets, otherwise reopen with new id's
                        if (!createIsEmpty)
                        {
                            Dictionary<String, ISet<String>> targets = new Dictionary<String, ISet<String>>();
                            targets.Add("Document", createDocDSids);
                            if (deploymentType == "ABEFEEDMU")
                            {
                                workspaceEventProcessor.addWorkspaceEvents(this.SessionID, this.workspaceName, targets);
                            }
                            else
                            {
                                workspaceEventProcessor.addWorkspaceEvents(this.workspace.SessionID, this.workspaceName, targets);
                            }

                        }
                        break;
                    // These document methods share the CreateDocuments logic: when no Datasheet
                    // children carry an ObjectId, the command is posted but no event is recorded.
                    case "SubmitDocuments":
                    case "CheckDocuments":
                    case "WithdrawDocuments":
                    case "IssueDocuments":
                    case "RenameDocuments":
                    case "RecaseDocuments":
                        postRequest(service, serviceMethod, command, response);
                        ISet<String> docDSids = getMultipleAttributeValues(command, "Datasheet", "ObjectId");
                        Boolean isEmpty = docDSids == null || docDSids.Count <= 0;
                        if (!isEmpty)
                        {
                            Dictionary<String, ISet<String>> targets = new Dictionary<String, ISet<String>>();
                            targets.Add("Document", docDSids);
                            if (deploymentType == "ABEFEEDMU")
                            {
                                workspaceEventProcessor.addWorkspaceEvents(this.SessionID, this.workspaceName, targets);
                            }
                            else
                            {
                                workspaceEventProcessor.addWorkspaceEvents(this.workspace.SessionID, this.workspaceName, targets);
                            }

                        }

                        break;
                    case "CreateObject":
                        postRequest(service, serviceMethod, command, response);
                        // The new object's class comes from the command's Class attribute, and the
                        // payload is the response. When the attribute is absent, the object is
                        // still created but no event is recorded.
                        String createClass = getSingleAttributeValue(command, "Class");
                        if (createClass != null)
                        {
                            if (deploymentType == "ABEFEEDMU")
                            {
                                workspaceEventProcessor.addWorkspaceEvent(this.SessionID, this.workspaceName, createClass, response.ToString());
                            }
                            else
                            {
                                workspaceEventProcessor.addWorkspaceEvent(this.workspace.SessionID, this.workspaceName, createClass, response.ToString());
                            }
                        }
                        break;
                    case "CloneObject":
                        // The command is posted before the source OID's class is looked up. The
                        // event is recorded under that class with the response text as payload.
                        postRequest(service, serviceMethod, command, response);
                        String cloneObjId = getSingleAttributeValue(command, "OID");
                        if (cloneObjId != null)
                        {
                            String cloneObjClass = getObjectsClass(cloneObjId);
                            if (deploymentType == "ABEFEEDMU")
                            {
                                workspaceEventProcessor.addWorkspaceEvent(this.SessionID, this.workspaceName, cloneObjClass, response.ToString());
                            }
                            else
                            {
                                workspaceEventProcessor.addWorkspaceEvent(this.workspace.SessionID, this.workspaceName, cloneObjClass, response.ToString());
                            }
                        }
                        break;
                    case "DeleteObjects":
                        postRequest(service, serviceMethod, command, response);
                        // parseDeleteTargets puts every child OID under the single key "Deleted".
                        // It returns null only if parsing could yield null, so an empty dictionary
                        // from a command with no children is still passed to addWorkspaceEvents.
                        Dictionary<String, ISet<String>> deletedTargets = parseDeleteTargets(command, "Object", "OID");
                        if (deletedTargets != null)
                        {
                            if (deploymentType == "ABEFEEDMU")
                            {
                                workspaceEventProcessor.addWorkspaceEvents(this.SessionID, this.workspaceName, deletedTargets);
                            }
                            else
                            {
                                workspaceEventProcessor.addWorkspaceEvents(this.workspace.SessionID, this.workspaceName, deletedTargets);
                            }
                        }
                        break;
                    case "ImportPackage":
                        // The imported content is not identified, so a single "Package" event with
                        // the payload "none" is recorded.
                        postRequest(service, serviceMethod, command, response);
                        if (deploymentType == "ABEFEEDMU")
                        {
                            this.workspaceEventProcessor.addWorkspaceEvent(this.SessionID, this.workspaceName, "Package", "none");
                        }
                        else
                        {
                            this.workspaceEventProcessor.addWorkspaceEvent(this.workspace.SessionID, this.workspaceName, "Package", "none");
                        }

                        break;                    
                    // Methods not listed above are forwarded unchanged and record no workspace
                    // event.
                    default:
                        postRequest(service, serviceMethod, command, response);
                        break;
                }
                // Every deployment type other than "ABEFEEDMU" returns here, so the Head/Body
                // processing below runs only for that deployment.
                if (deploymentType != "ABEFEEDMU")
                {
                    return response;
                }
                String responseText = "";
                serviceMethod = messageObj.ServiceMethod;
                // Deployment is already known to be "ABEFEEDMU" at this point, so the test depends
                // on the method list alone. It also passes for any other method whenever the
                // server's ResponseText is empty.
                if (deploymentType == "ABEFEEDMU" && (
                    (serviceMethod == "SetRealField")
                    || (serviceMethod == "SetUnit")
                    || (serviceMethod == "SetFieldStatus")
                    || (serviceMethod == "SetFieldFormat")
                    || (serviceMethod == "ChangeDatasheetDimensionSet")
                    || (serviceMethod == "DatasheetOverspill")
                    || (serviceMethod == "RecaseDocuments")
                    || (serviceMethod == "SetStringField")
                    || (serviceMethod == "ShowFieldCase")
                    || (serviceMethod == "SetPageCase")
                    || (serviceMethod == "ChangeDatasheetDimensionUnit")
                    || (serviceMethod == "ApplyDatasheetSort")
                    || (serviceMethod == "ApplyDatasheetFilter")
                    || (serviceMethod == "HideFieldObjects")
                    || (serviceMethod == "ShowFieldObjects")
                    || (serviceMethod == " ")
                    || (serviceMethod == "SetSketchField")
                    || (serviceMethod == "CreateAnnotation")
                    || (serviceMethod == "SubmitDocuments")
                    || (serviceMethod == "CheckDocuments")
                    || (serviceMethod == "IssueDocuments")
                    || (serviceMethod == "InsertPages")
                    || (this.aZDBServer.ResponseText == "")))
                {

                    // The update pairs are read from the server's CommandText, not from the
                    // response builder. The text must be well-formed XML, since LoadXml throws
                    // otherwise.
                    responseText = this.aZDBServer.CommandText;
                    if (responseText != null)
                    {
                        string header = "";
                        string body = "";
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(responseText);
                        // Head and Body elements are collected at any depth and matched by
                        // position: the i-th Head goes with the i-th Body. GetElementsByTagName
                        // does not return null, so the counts are taken whenever the lists exist.
                        XmlNodeList headList = xmlDoc.GetElementsByTagName("Head");
                        XmlNodeList bodyList = xmlDoc.GetElementsByTagName("Body");
                        XmlNode headNode = xmlDoc.SelectSingleNode("//Head");
                        XmlNode bodyNode = xmlDoc.SelectSingleNode("//Body");
                        int headCount = 0;
                        int bodyCount = 0;
                        if (headList != null && bodyList != null)
                        {
                            headCount = headList.Count;
                            bodyCount = bodyList.Count;
                        }

                        // Pairs are processed only when at least one Head and one Body exist and
                        // their counts match. For example, two Heads and one Body dispatch
                        // nothing, while three of each dispatch three pairs in document order.
                        if (headNode != null && bodyNode != null && (headCount == bodyCount))
                        {

                            for (int i = 0; i < headCount; i++)
                            {
                                header = headList[i].InnerText;
                                body = bodyList[i].InnerText;
                                // Only InnerText is passed on, so any child markup inside Head or
                                // Body is flattened to its text before the update handler sees it.
                                DSUpdateEventEventHandler(header, body);

                            }
                        }
                    }
                }
            }

            return response;
        }
		
        /// <summary>
        /// The command's root element must carry FolderID, because the attribute's Value is read
        /// without a null check. Each sub-folder returned by getsubFolders is emptied of this
        /// folder's references one at a time, and only after all of them is the delete request
        /// posted.
        /// </summary>
        private void DeleteFolder(string command, string service, string deleteFolderMethod, StringBuilder response)
        {

            string cmd = command.Trim();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(cmd);
            XmlElement root = xmlDoc.DocumentElement;

            XmlAttributeCollection attrList = root.Attributes;
            XmlAttribute folderIDAttr = attrList.GetNamedItem("FolderID") as XmlAttribute;
            string folderIDVal = folderIDAttr.Value;

            Dictionary<string, string> subFolders = getsubFolders(folderIDVal);
            foreach (string subFolderOID in subFolders.Keys)
            {
                removeFolderReferences(subFolderOID);
            }

            postRequest(service, deleteFolderMethod, command, response);

            // The ID is read a second time from the trimmed command, and a blank value suppresses
            // the "Folder" event even though the delete was still posted.
            String deletedFolderId = getSingleAttributeValue(cmd, "FolderID");
            if (!String.IsNullOrWhiteSpace(deletedFolderId))
            {
                string deploymentType = getDeploymentType();
                if (deploymentType == "ABEFEEDMU")
                {
                    workspaceEventProcessor.addWorkspaceEvent(this.SessionID, this.workspaceName, "Folder", deletedFolderId);
                }
                else
                {
                    workspaceEventProcessor.addWorkspaceEvent(this.workspace.SessionID, this.workspaceName, "Folder", deletedFolderId);
                }
            }
        }
        
        /// <summary>
        /// Only attributes on the root element are read, never those on descendants. For example,
        /// &lt;Cmd FolderID="12"&gt;&lt;Folder FolderID="9"/&gt;&lt;/Cmd&gt; yields "12". A missing
        /// attribute gives null, and malformed XML makes XElement.Parse throw instead of returning
        /// null.
        /// </summary>
        private String getSingleAttributeValue(String xml, String attrName)
        {
            String ret = null;

            XElement parsed = XElement.Parse(xml);
            if (parsed != null)
            {
                XAttribute attr = parsed.Attribute(attrName);
                if (attr != null)
                {
                    String val = attr.Value;
                    if (val != null)
                    {
                        ret = val;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Only direct children with the given name are scanned, so deeper matches are ignored.
        /// Children without the attribute are skipped and duplicates collapse in the HashSet. When
        /// nothing matches, the result is an empty set rather than null, because Elements returns
        /// an empty sequence.
        /// </summary>
        private ISet<String> getMultipleAttributeValues(String xml, String elementName, String attrName)
        {
            ISet<String> ret = null;

            XElement parsed = XElement.Parse(xml);
            if (parsed != null)
            {
                IEnumerable<XElement> elements = parsed.Elements(elementName);
                if (elements != null)
                {
                    ret = new HashSet<String>();
                    foreach (XElement e in elements)
                    {
                        XAttribute attr = e.Attribute(attrName);
                        if (attr != null)
                        {
                            String val = attr.Value;
                            if (val != null)
                            {
                                ret.Add(val);
                            }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Every direct child is taken, whatever its name, and each one must carry attrName or
        /// reading .Value throws. All IDs share the key "Deleted". For example, children with OID 4
        /// and 5 give {"Deleted": {"4","5"}}, and a root with no children gives an empty
        /// dictionary.
        /// </summary>
        private Dictionary<String, ISet<String>> parseDeleteTargets(String xml, String elementName, String attrName)
        {
            Dictionary<String, ISet<String>> ret = null;

            XElement parsed = XElement.Parse(xml);
            if (parsed != null)
            {
                ret = new Dictionary<String, ISet<String>>();
                IEnumerable<XElement> elements = parsed.Elements();
                if (elements != null)
                {
                    foreach (XElement e in elements)
                    {
                        String targetId = e.Attribute(attrName).Value;
                        String targetClass = "Deleted";
                        if (!ret.ContainsKey(targetClass))
                        {
                            ret.Add(targetClass, new HashSet<String>());
                        }
                        ret[targetClass].Add(targetId);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// The server is asked for this folder's contents and the status and parent folders of
        /// every object in it. Only objects whose recorded parents include folderOID are selected
        /// for a RemoveFolderContent request. A separate builder is used, so the caller's response
        /// is never touched.
        /// </summary>
        private void removeFolderReferences(string folderOID)
		{
            string explorerService = this.abeMessageUtility.getServiceType(ABEServiceType.ServerService.ToString());
            StringBuilder serverResponse = new StringBuilder();
            string getFolderContentsCommand = createGetFolderContentsCommand(folderOID);
            postRequest(explorerService, "GetFolderContents", getFolderContentsCommand, serverResponse);
            XmlElement root = getRootNode(serverResponse.ToString());
            // Only a direct "Objects" child of the reply root is considered, and only its first
            // occurrence is used. A reply without one returns without posting anything.
            XmlNodeList objectNodes = root.SelectNodes("Objects");
            String objList = "";
            String allObjList = "";
            Dictionary<string, List<String>> parentFolders = new Dictionary<string, List<String>>();
            
            if (objectNodes.Count != 0)
            {
                XmlNode objectsNode = objectNodes.Item(0);
                XmlNodeList objects = objectsNode.SelectNodes("Object");
                // Both lists are produced, but only allObjList is used here. When it comes back
                // empty, no status query and no removal are posted.
                fillOIDandAllOIDLists(objects, out objList, out allObjList);
                if (allObjList != "")
                {
                    String statusAndFolders = getObjectsStatusAndFolders(allObjList);
                    populateCopyReferencesDictionary(statusAndFolders, parentFolders);

                    HashSet<String> OIDsToBeRemovedFromFolder = new HashSet<String>();
                    // An object is removed only if its own parent list names this folder. For
                    // example, OID 5 with parents {"12","30"} is removed from folder "12", while
                    // an object that isn't in parentFolders is left alone.
                    foreach (XmlNode child in objects)
                    {
                        String oid = child.Attributes["OID"].Value;
                        if (parentFolders.ContainsKey(oid) && parentFolders[oid].Contains(folderOID))
                        {
                            OIDsToBeRemovedFromFolder.Add(oid);
                        }
                    }

                    String removeFolderContentsCommand = createRemoveFolderContentCommand(folderOID, OIDsToBeRemovedFromFolder);
                    // The builder is cleared so the RemoveFolderContent reply does not get
                    // appended to the earlier GetFolderContents reply.
                    serverResponse.Clear();
                    postRequest(explorerService, "RemoveFolderContent", removeFolderContentsCommand, serverResponse);
                }
            }
        }

        /// <summary>
        /// The content request asks for two attributes per object, DisplayName and Class, keyed "1"
        /// and "2" in the order the message creator receives them.
        /// </summary>
        private string createGetFolderContentsCommand(string oid)
        {
            IDictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("1", "DisplayName");
            dictionary.Add("2", "Class");
            return ExplorerServiceMessageCreator.createGetFolderContentsMessage(oid, dictionary);
        }

        private string createRemoveFolderContentCommand(string folderOID, ISet<String> oids)
        {
            return ExplorerServiceMessageCreator.createRemoveFolderContentMessage(folderOID, oids);
        }

        private XmlElement getRootNode(String serverResponse)
        {
            // Whitespace is trimmed before loading because XmlDocument.LoadXml rejects text before
            // an XML declaration. Malformed input still throws.
            string xmlResponse = serverResponse.Trim();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlResponse);

            return xmlDoc.DocumentElement;
        }

        /// <summary>
        /// The result is the command string for the client, usually JSON with the method name and
        /// CID added through addCommand. clientLanguage is passed only to the equipment and
        /// attribute table builders.
        /// </summary>
        private String handleResponse(MessageInformation messageObj, StringBuilder response, String clientLanguage = "")
        {
            string message = messageObj.Message;
            string serviceMethod = messageObj.ServiceMethod;
            string cid = messageObj.CID;
            String extCmd = String.Empty;
            // responseText is captured before any sketch-field rewrite, so branches that use it,
            // such as GetFile and ExportPackage, see the server's original text rather than the
            // rewritten builder.
            String responseText = response.ToString();
            // The rewrite runs when "<ShowSketchField" appears after the first character of the
            // text, and it changes the builder in place before the switch reads it.
            if (responseText.IndexOf("<ShowSketchField") > 0) updateSketchFieldInResponse(response);
            switch (serviceMethod)
            {
                case "GetFile":
                    // A reply containing a carriage return is replaced wholesale by
                    // FileServiceAddIn's analysis of the original text. Other replies are
                    // converted as they are.
                    if (responseText.Contains("\r"))
                    {
                        response.Remove(0, response.Length);
                        response.Append(FileServiceAddIn.AnalizeResponse(responseText));
                    }
                    extCmd = abeMessageUtility.convertXMLtoJSON(response.ToString());
                    extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                    break;
                case "CheckoutFile":
                    if (responseText.Contains("\r"))
                    {
                        response.Remove(0, response.Length);
                        response.Append(FileServiceAddIn.AnalizeResponse(responseText));
                    }
                    extCmd = abeMessageUtility.convertXMLtoJSON(response.ToString());
                    extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                    break;
                case "GetLatestVersion":
                    if (responseText.Contains("\r"))
                    {
                        response.Remove(0, response.Length);
                        response.Append(FileServiceAddIn.AnalizeResponse(responseText));
                    }
                    extCmd = abeMessageUtility.convertXMLtoJSON(response.ToString());
                    extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                    break;
                case "OpenDocuments":
                    // The document ID and status come from the request message here, while
                    // CreateDocuments below reads them from the response.
                    setDocIdAndStatus(message);
                    extCmd = abeMessageUtility.convertXMLtoJSON(response.ToString());
                    extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                    logger.Debug("(" + this.correlationID + ") Document: " + this.activeDocId + " has status: " + this.activeDocStatus + " after open.");
                    break;
                case "CreateDocuments":
                    // The ID and status are taken from the response. When both are non-empty, they
                    // are passed to closeDocument and then reset to empty strings, so no document
                    // stays marked active after a create.
                    setDocIdAndStatus(response.ToString());
                    logger.Debug("(" + this.correlationID + ") Document: " + this.activeDocId + " has status: " + this.activeDocStatus + " before clearing on create.");
                    if (this.activeDocId != "" && this.activeDocStatus != "")
                    {
                        closeDocument(this.activeDocId, this.activeDocStatus);
                        //close active document
                        this.activeDocId = "";
                        this.activeDocStatus = "";
                        logger.Debug("(" + this.correlationID + ") Document id and status cleared on create.");
                    }
                    extCmd = abeMessageUtility.convertXMLtoJSON(response.ToString());
                    extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                    break;
                case "ListPackages":
                    // CopyPackages runs before the listing is converted, and the conversion itself
                    // uses only the reply.
                    FileServiceAddIn.CopyPackages();
                    extCmd = abeMessageUtility.convertXMLtoJSON(response.ToString());
                    extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                    break;
                case "ExportPackage":
                    // The file name is the first quoted value after FileName=. For example, <X
                    // FileName="a.pkg"/> gives the substring FileName="a.pkg"/>, which splits on
                    // quotes to index 1, "a.pkg". A message without FileName=" makes Substring
                    // throw, because IndexOf returns -1.
                    string fromFileName = message.Substring(message.IndexOf("FileName=\""));
                    string fileName = fromFileName.Split('"')[1];
                    FileServiceAddIn.WritePackage(fileName, responseText);
                    extCmd = abeMessageUtility.convertXMLtoJSON(response.ToString());
                    extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                    break;
                case "GetFolderContents":
                    // The reply root must carry an OID attribute. Its sub-folders are listed
                    // separately, and their contents are merged into the HTML-derived JSON before
                    // the command is added.
                    var parsed = XElement.Parse(response.ToString());
                    string rootOID = parsed.Attribute("OID").Value;
                    var subFolders = getsubFolders(rootOID);
                    string subContents = getFolderContentsList(response.ToString(), subFolders);
                    extCmd = constructGetFolderContentsResponse(response.ToString());
                    extCmd = constructJSONFromHTML(extCmd, subContents);
                    extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                    break;
                case "GetObjectAttributes":
                case "GetMultipleObjectAttributes":
                    string viewType = messageObj.View;
                    // The view name chooses the table builder. A view other than these four leaves
                    // extCmd as String.Empty, which is what the caller receives.
                    switch (viewType)
                    {                        
                        case "equipTable":
                            List<String> attrsList = getSpecificAttributes(message);
                            String cases = getSpecifiedCase(message);
                            // Both branches make the same calls, because attrsList is passed as-is
                            // and is null in the first one. The specified case is passed unchanged
                            // in both.
                            if (attrsList == null)
                            {
                                extCmd = constructEquipmentViewTable(Common.Refine(response.ToString()), null, messageObj.OIDtoNameMap, cases, clientLanguage);
                                extCmd = prepMessageForOptimization(extCmd, viewType);
                                extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                            }
                            else
                            {
                                extCmd = constructEquipmentViewTable(Common.Refine(response.ToString()), attrsList, messageObj.OIDtoNameMap, cases, clientLanguage);
                                extCmd = prepMessageForOptimization(extCmd, viewType);
                                extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                            }
                            break;
                        case "attrTable":
                            extCmd = constructAttributesTable(Common.Refine(response.ToString()), clientLanguage);
                            extCmd = prepMessageForOptimization(extCmd, viewType);
                            extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                            break;
                        case "docTable":
                            extCmd = constructDocumentViewResponse(Common.Refine(response.ToString()), messageObj.OIDtoNameMap);
                            extCmd = prepMessageForOptimization(extCmd, viewType);
                            extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                            break;
                        case "":
                            // With no view, sub-attribute nodes are serialized first and the
                            // result goes through the generic XML-to-JSON conversion, unlike the
                            // table views, which skip that conversion.
                            extCmd = SerializeSubAttributeNodes( Common.Refine( response.ToString()));
                            extCmd = abeMessageUtility.convertXMLtoJSON(extCmd);
                            extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                            break;
                    }
                    break;
                case "GetUnfiledObjects":
                    // These replies skip the XML-to-JSON conversion, because the request handlers
                    // for these methods have already built the text.
                    extCmd = response.ToString();                    
                    extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                    break;
                case "GetObjectsDSaDiagram":
                    extCmd = response.ToString();
                    extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                    break;
                case "RunMethod":
                case "RunRule":
                    // Script replies are reshaped by constructScriptResponse before the usual JSON
                    // conversion.
                    extCmd = constructScriptResponse(response.ToString());
                    extCmd = abeMessageUtility.convertXMLtoJSON(extCmd);
                    extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                    break;
                default:
                    extCmd = abeMessageUtility.convertXMLtoJSON(response.ToString());
                    extCmd = abeMessageUtility.addCommand(extCmd, serviceMethod, cid);
                    break;
            }
            return extCmd;
        }

        /// <summary>
        /// Show Sketch Field XML response is replace in-line with Sketch Field Add-in output
        /// </summary>
        private void updateSketchFieldInResponse(StringBuilder response)
        {
            string fieldId = string.Empty;
            string targetId = string.Empty;
            string valueXML = string.Empty;
            string strMessage = response.ToString();
            // The lookbehind and lookahead capture the attribute text of each ShowSketchField
            // element without its tag name or its closing "/>". For example, <ShowSketchField
            // FieldId="3" Value="abc"/> gives the match ' FieldId="3" Value="abc"'.
            string strPattern = @"(?<=<ShowSketchField)[.\s\S]*?(?=/>)";
            System.Text.RegularExpressions.Regex matchPattern = new System.Text.RegularExpressions.Regex(strPattern);

            System.Text.RegularExpressions.MatchCollection matches = matchPattern.Matches(strMessage);
            // TargetId is taken from its first occurrence anywhere in the message, so every sketch
            // field in one reply shares that target. It stays empty if no TargetId is found.
            strPattern = @"TargetId=""(\d+)""";
            matchPattern = new System.Text.RegularExpressions.Regex(strPattern);
            System.Text.RegularExpressions.GroupCollection groups = matchPattern.Match(strMessage).Groups;
            if (groups.Count > 1)
            {
                targetId = groups[1].Value;
            }
            foreach (Object match in matches)
            {
                string matchString = match.ToString();
                strPattern = @"FieldId=""(\d+)""";
                matchPattern = new System.Text.RegularExpressions.Regex(strPattern);
                groups = matchPattern.Match(matchString).Groups;
                // fieldId is declared outside the loop, so a match without a FieldId reuses the
                // previous field's ID, or an empty string on the first match.
                if (groups.Count > 1)
                {
                    fieldId = groups[1].Value;
                }
                SketchFieldAddIn sfAddIn = new SketchFieldAddIn(targetId, fieldId);
                // The value starts one character after "Value=", skipping the opening quote, and
                // stops one character before the end, dropping the closing quote. In the
                // 24-character match ' FieldId="3" Value="abc"', "Value=" is at index 13, so the
                // start is 13+6+1=20 and the length is 24-13-6-1-1=3, giving "abc".
                valueXML = matchString.Substring(matchString.IndexOf("Value=") + "Value=".Length + 1, matchString.Length - matchString.IndexOf("Value=") - "Value=".Length - 1 - 1);
                // The add-in call is bracketed by an increment and a decrement of the shared
                // static counter, so the counter is raised only while the call runs.
                SketchFieldAddIn.ShowSketchFieldCount++;
                string serverResponse = sfAddIn.HandleMessageFromServer(valueXML);
                // Only a non-empty value is replaced. The text from "Value=" onward is swapped for
                // the add-in output, and the "/>" that follows the match in the message stays in
                // place. string.Replace changes every identical occurrence of the match, not just
                // this one.
                if (valueXML.Length > 0)
                {
                    string responseString = matchString.Substring(0, matchString.IndexOf("Value=")) + serverResponse;
                    strMessage = strMessage.Replace(matchString, responseString);
                }
                SketchFieldAddIn.ShowSketchFieldCount--;
            }
            // The builder's contents are replaced with the rewritten message, so later readers of
            // response see the add-in output instead of the raw values.
            response.Clear().Append(strMessage);
        }
    }
}
