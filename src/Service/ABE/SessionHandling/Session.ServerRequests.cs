/*
 * Session's server-request helpers build XML and JSON requests for the back-end datasheet,
 * explorer and admin services, send them through postRequest, and turn the XML replies into folder
 * lists, sorted case attributes, indexed dialog commands and copy or clone reference maps.
 * postRequest picks a transport from getDeploymentType, waits at most commandTimeout seconds, and
 * appends the reply or an error text to a StringBuilder owned by the caller. The helpers share
 * Session state: correlationID for log lines, activeDocId and activeDocStatus for the open
 * document, workspace or aZDBServer as the transport, and handler for websocket publishing. On the
 * TCP path the reply is read from aZDBServer.ResponseText after the send completes, so that read
 * must follow the awaited send.
 */
using Bravilio.ixreRio.ABE.Messaging;
using Bravilio.ixreRio.ABE.Messaging.Enums;
using Bravilio.ixreRio.ABE.Resource.Utilities;
using Bravilio.ixreRio.ESBCommon;
using Bravilio.ixreRio.Service.ABE.ExplorerObjects;
using AZClientTools;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace Bravilio.ixreRio.Service.ABE.SessionHandling
{
    public partial class Session : IDisposable
    {
        /// <summary>
        /// Reads the first DocumentId and Status pair from raw message text into activeDocId and
        /// activeDocStatus; if either marker is missing, both fields keep their earlier values, and
        /// the last log line reports those. Trace for `DocumentId="42" Status="1"`: the id starts
        /// at 12, Status at 16, so the length is 16-12-2=2, giving "42", and the status character
        /// sits at 16+8=24, giving "1".
        /// </summary>
        private void setDocIdAndStatus(string message)
        {
            string docid = "";
            string statusVal = "";
            int docIdIndex = message.IndexOf("DocumentId=");
            if (docIdIndex != -1)
            {
                // Drops everything before the first DocumentId, so the Status search below finds
                // the first Status after it rather than an earlier one.
                message = message.Substring(docIdIndex);
                docIdIndex = message.IndexOf("DocumentId=");
                int statusIndex = message.IndexOf("Status=");
                logger.Debug("(" + correlationID + ") SetDocIdAndStatus references: (" + docIdIndex + ", " + statusIndex + ").");
                if (docIdIndex != -1 && statusIndex != -1)
                {
                    // Skips the 12 characters of `DocumentId="`, so docIdIndex now points at the
                    // first character of the id value.
                    docIdIndex += 12;
                    // The 2 covers the closing quote and the single space expected before Status.
                    int docIdLength = statusIndex - docIdIndex - 2;
                    docid = message.Substring(docIdIndex, docIdLength);
                    logger.Debug("(" + correlationID + ") SetDocIdAndStatus raw docid: (" + docid + ").");
                    // Strips any quotes or spaces left over when the gap before Status is not
                    // exactly one quote and one space.
                    docid = docid.Replace("\"", "");
                    docid = docid.Replace(" ", "");
                    activeDocId = docid;
                    // Skips the 8 characters of `Status="`; only one character of the value is
                    // kept, so a longer status is cut to its first character.
                    statusIndex += 8;
                    statusVal = message.Substring(statusIndex, 1);
                    logger.Debug("(" + correlationID + ") SetDocIdAndStatus raw status: (" + statusVal + ").");
                    activeDocStatus = statusVal;
                }
            }
            logger.Debug("(" + correlationID + ") SetDocIdAndStatus reports Document: " + activeDocId + " has status: " + activeDocStatus  + " after open.");
        }
        private string getIdentifiedABEClass(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return string.Empty;
            }
            string identifiedABEClass = string.Empty;
           
            return identifiedABEClass;
        }
        /// <summary>
        /// Sends a CloseDocuments request for one datasheet with the given id and status to the
        /// datasheet service; both the reply and the success flag of postRequest are discarded.
        /// </summary>
        private void closeDocument(string activeDocId, string activeDocStatus )
        {
            string serviceType = "AZDBDatasheetSvcs.Main";
            string methodName = "CloseDocuments";
            StringBuilder resposeBuilder = new StringBuilder();
            string theMsg = "<?xml version=\"1.0\" encoding=\"utf-16\"?><XMLMessage xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" TargetId=\"App\" Status=\"\" xmlns=\"http://tempuri.org/ABEDatasheetServiceMessage.xsd\"><CloseDocuments><Datasheet DocumentId=\"" + activeDocId + "\" Status=\"" + activeDocStatus + "\"/></CloseDocuments></XMLMessage>";
            postRequest(serviceType, methodName, theMsg, resposeBuilder);
        }
        /// <summary>
        /// Asks the explorer service for the folder tree under oid and flattens it into an
        /// OID-to-Class map through UpdateFolderDict. The result of postRequest is not checked, so
        /// on a timeout the empty builder makes XElement.Parse throw, and on an error the appended
        /// message text is parsed as XML.
        /// </summary>
        private Dictionary<string, string> getsubFolders(string oid)
        {
            Dictionary<string, string> subfolders = new Dictionary<string, string>();

            string serviceType = "AZDBExplorerSvcs.Main";
            JObject metaData = new JObject();
            metaData["FolderOID"] = oid;
            metaData["Depth"] = "10"; 
            metaData["AllFolders"] = "-1";
            string msg = ExplorerServiceMessageCreator.createGetSubFoldersMessage(metaData);
            StringBuilder resposeBuilder = new StringBuilder();

            postRequest(serviceType, ExplorerServiceMessageType.GetSubFolders.ToString(), msg, resposeBuilder);
            // Only the children of the reply's root are walked, so the root element itself never
            // enters the map.
            XElement serverResponse = XElement.Parse(resposeBuilder.ToString());

            //Collect every folder returned by the service
            foreach (XElement folderElement in serverResponse.Elements())
            {
                UpdateFolderDict(subfolders, folderElement);
           }
            return subfolders;
        }
        
        /// <summary>
        /// Takes the first Objects element under the root and turns each Object that has an OID not
        /// already a key in subFolders into a FolderObject, then serialises the list to a JSON
        /// array. It returns an empty string when there is no Objects element, and "[]" when every
        /// Object is filtered out.
        /// </summary>
        private string getFolderContentsList(string serverResponse, Dictionary<string, string> subFolders)
        {
            
            var serverResponseTrimmed = serverResponse.Trim();

            //Parse results into a list of objects
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(serverResponseTrimmed);

            //focusing in on the sigificant nodes
            XmlElement root = doc.DocumentElement;
            XmlNodeList objectsList = root.SelectNodes("Objects");
            List<FolderObject> foList = new List<FolderObject>();

            //Nodes Object are what we are intrested in
            if (objectsList.Count != 0)
            {
                XmlNode objectsNode = objectsList.Item(0);
                XmlNodeList objNodeList = objectsNode.SelectNodes("Object");
                foreach (XmlNode objectNode in objNodeList)
                {
                    //See if the subfolders has the current projectOid if so then we don't want to add it
                    if (objectNode.Attributes["OID"] != null && !subFolders.ContainsKey(objectNode.Attributes["OID"].Value))
                    {
                        FolderObject fo = new FolderObject();
                        fo.Class = extractStringValue(objectNode, "Class");
                        fo.DataType = extractStringValue(objectNode, "DataType");
                        fo.IsShared = extractStringValue(objectNode, "IsShared");
                        fo.Name = extractStringValue(objectNode, "Name");
                        fo.OID = extractStringValue(objectNode, "OID");
                        // The display name comes from the Data attribute of the second Column
                        // under the first Columns child; an Object lacking either makes this line
                        // throw and aborts the whole list.
                        fo.ClassDisplayName = objectNode.SelectNodes("Columns")[0].SelectNodes("Column")[1].Attributes["Data"].Value;
                        foList.Add(fo);
                    }
                }
                //Tansform the result into a list for the HTML files to work with
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Serialize(foList);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gives an empty string instead of null when the attribute is absent, so FolderObject
        /// fields set through it are never null.
        /// </summary>
        private string extractStringValue(XmlNode node , string attributeName)
        {
            string returnStr;
            if (node.Attributes[attributeName] != null)
            {
                returnStr = node.Attributes[attributeName].Value;
            }
            else
            {
                returnStr = string.Empty;
            }
            return returnStr;
        }

        /// <summary>
        /// Converts a JSON reply into a BravilioMessage, stamps this session's resourceID into its
        /// metadata, and publishes the encoded bytes via handler with the session's exchange,
        /// routes and correlationID.
        /// </summary>
        private void sendWebsocketMessage( string jsonMessage)
        {
            BravilioMessage websocketMessage = abeMessageUtility.convertResponseToWSMessage(jsonMessage);

            // Setting resourceID for Server Session and Client Session
            websocketMessage.Metadata.resourceID = resourceID;

            handler.publish(websocketExchange, websocketRoute, workRoute, correlationID, null, abeMessageUtility.encodeBytes(websocketMessage));
        }
        /// <summary>
        /// Returns true only when the call completes within commandTimeout seconds, with the reply
        /// appended to response. On a timeout it returns false and leaves response untouched; on an
        /// exception it returns false with the error text appended. The builder is appended to,
        /// never cleared, so reusing one across calls concatenates replies.
        /// </summary>
        public bool postRequest(string strAZServiceType, string ServiceMethodName, string strCommand, StringBuilder response)
        {
            //Determine the transport method
            var serviceTransportMethod = getDeploymentType();
            // The "ABEFEEDMU" deployment uses the TCP path; any other value goes through a
            // workspace data service call.
            if (serviceTransportMethod == "ABEFEEDMU")
            {
                return postRequestTCP(strAZServiceType, ServiceMethodName, strCommand, response);
            }
            else
            {
                AZDataServiceCall dataServiceCall = workspace.NewDataServiceCall();
                dataServiceCall.ServiceName = strAZServiceType;
                dataServiceCall.ServiceMethod = ServiceMethodName;

                dataServiceCall.CommandText = strCommand;
                dataServiceCall.SendEventsToWorkspace = false;

                try
                {
                    logger.Debug("(" + correlationID + ") Post Request Message IN - Method: " + ServiceMethodName + " User: " + user);
                    Task t = dataServiceExecuteCall(dataServiceCall);
                    // Wait blocks this thread; a faulted task makes Wait throw an
                    // AggregateException whose InnerException is the real error, which is why the
                    // catch below prefers InnerException. After a timeout the task keeps running
                    // and its reply is never read.
                    if (t.Wait(TimeSpan.FromSeconds(commandTimeout)))
                    {
                        response.Append(dataServiceCall.ResponseText);
                        logger.Debug("(" + correlationID + ") Post Request Message OUT - Method: " + ServiceMethodName + " User: " + user);
                        return true;
                    }
                    else
                    {
                        logger.Debug("(" + correlationID + ") Post Request Message TIMED OUT - Method: " + ServiceMethodName + " User: " + user);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    string sErrMsg;
                    if (e.InnerException != null)
                        sErrMsg = e.InnerException.Message;
                    else
                        sErrMsg = e.Message;

                    response.Append(sErrMsg);
                    return false;
                }
            }
            
        }
        /// <summary>
        /// Logs the full command text before running the call.
        /// </summary>
        private static async Task dataServiceExecuteCall(AZDataServiceCall dataServiceCall)
        {
            try
            {
                logger.Debug(dataServiceCall.CommandText);
                // Exceptions are logged and passed on, so a failed call fails the task and
                // postRequest returns false with the error.
                await dataServiceCall.ExecuteAsyncCall();

            }
            catch (Exception e)
            {
                logger.Debug(e.ToString());
                throw;
            }
        }
        private async Task DataServiceExecuteCallTCP(string strAZServiceType, string ServiceMethodName, string strCommand, bool cmdFlag)
        {
            try
            {
                // Errors are passed on as well, so the caller sees a failed task instead of
                // reading aZDBServer.ResponseText, which may hold the reply of an earlier request.
                await this.AsyncSendAbeAzDbRequest(strAZServiceType, ServiceMethodName, strCommand, cmdFlag);
            }
            catch (Exception e)
            {
                logger.Debug(e.ToString());
                throw;
            }
        }
        /// <summary>
        /// Same contract as postRequest: true with the reply appended when the send finishes in
        /// time, false on a timeout, false with error text on an exception. The reply is not
        /// returned by the task but read from the shared aZDBServer.ResponseText, and the send is
        /// always made with cmdFlag false.
        /// </summary>
        public bool postRequestTCP(string strAZServiceType, string ServiceMethodName, string strCommand, StringBuilder response)
        {
            try
            {
                logger.Debug("(" + correlationID + ") Post Request Message IN - Method: " + ServiceMethodName + " User: " + user);
                Task t = DataServiceExecuteCallTCP(strAZServiceType, ServiceMethodName, strCommand, false);
                if (t.Wait(TimeSpan.FromSeconds(commandTimeout)))
                {
                    response.Append(aZDBServer.ResponseText);
                    logger.Debug("(" + correlationID + ") Post Request Message OUT - Method: " + ServiceMethodName + " User: " + user);
                    //Indicate the response has successfully setup
                    return true;
                }
                else
                {
                    logger.Debug("(" + correlationID + ") Post Request Message TIMED OUT - Method: " + ServiceMethodName + " User: " + user);
                    return false;
                }
            }
            catch (Exception e)
            {
                string sErrMsg;
                if (e.InnerException != null)
                    sErrMsg = e.InnerException.Message;
                else
                    sErrMsg = e.Message;

                response.Append(sErrMsg);
                return false;
            }
        }
        /// <summary>
        /// createServiceMessage is called first so msg is prepared before msg.Message is sent, and
        /// ServiceType is mapped to the transport's service name through getServiceType. Returns
        /// the reply text, or null on a timeout or failure, in which case any error text is
        /// dropped.
        /// </summary>
        private string postRequest(MessageInformation msg)
        {
            abeMessageUtility.createServiceMessage(msg);
            string serviceType = abeMessageUtility.getServiceType(msg.ServiceType);
            StringBuilder response = new StringBuilder();

            if (postRequest(serviceType, msg.ServiceMethod, msg.Message, response))
            {
                return response.ToString();
            }
            else return null;
        }
        /// <summary>
        /// Builds the JSON by concatenation: html lands inside quotes and must already be
        /// JSON-escaped, while folderContents is inserted as a raw JSON value, such as the array
        /// from getFolderContentsList; an empty folderContents gives invalid JSON.
        /// </summary>
        private String constructJSONFromHTML(String html, String folderContents)
        {
            return "{ \"htmlString\":\"" + html + "\", \"optimized\":true, \"FolderItems\":" + folderContents + " }";
        }
        /// <summary>
        /// Unlike constructJSONFromHTML, optimized is written here as a quoted string holding type,
        /// not as a boolean.
        /// </summary>
        private String prepMessageForOptimization(String html, String type )
        {
            return "{ \"htmlString\":\"" + html + "\", \"optimized\":\"" + type + "\" }";
        }
        /// <summary>
        /// Numbers every child of the DialogBox element with a zero-based Index attribute, so three
        /// commands get 0, 1 and 2. Text that fails to parse, or any other exception, returns the
        /// original reply unchanged; on success XElement.ToString returns indented XML.
        /// </summary>
        private String constructScriptResponse(String serverResponse)
        {
            try
            {
                XElement xMessage = XElement.Parse(serverResponse);
                XElement xDialogBox = xMessage.Element("DialogBox");
                int index = 0;
                if (xDialogBox != null)
                {
                    foreach (XElement xCommand in xDialogBox.Elements())
                    {
                        xCommand.Add(new XAttribute("Index", (index++).ToString()));
                    }
                }
                return xMessage.ToString();
            }
            catch
            {
                //Simply return server's response if we get an exception
                return serverResponse;
            }
        }
        /// <summary>
        /// Sorts the Attribute children of each Case under the root by their Name, using
        /// culture-sensitive String.Compare, and returns the whole document as unindented XML. An
        /// Attribute without a Name makes the sort throw.
        /// </summary>
        private String SerializeSubAttributeNodes(String serverResponse)
        {
            var serverResponseTrimmed = serverResponse.Trim();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(serverResponseTrimmed);

            //focusing in on the sigificant nodes
            XmlElement root = doc.DocumentElement;
            // Only Case elements that are direct children of the root are sorted.
            XmlNodeList caseList = root.SelectNodes("Case");
            foreach (XmlNode oCase in caseList)
            {
                XmlAttribute nameAttribute = oCase.Attributes["Name"];
                XmlAttribute governing = oCase.Attributes["Governing"];
                XmlNodeList attributeNodeList = oCase.SelectNodes("Attribute");
                List<XmlNode> attributes = new List<XmlNode>();
                foreach (XmlNode att in attributeNodeList)
                {
                    attributes.Add(att);
                }
                attributes.Sort((a, b) => { return String.Compare(a.Attributes["Name"].Value, b.Attributes["Name"].Value); });
                //remove all the attributes('Case') child nodes from the case node.
                oCase.RemoveAll();
                //add back sorted attribute nodes.
                attributes.ForEach(att => oCase.AppendChild(att));
                if (nameAttribute != null)
                {
                    //add back the name attribute.
                    oCase.Attributes.Append(nameAttribute);
                }
                if(governing != null)
                {
                    oCase.Attributes.Append(governing);
                }
            }
            return doc.InnerXml;
        }

        /// <summary>
        /// Requests GetAllAccessControl from the admin service with no parameters; returns the
        /// reply text or null.
        /// </summary>
        public string GetAccessControl()
        {
            MessageInformation infoMessage = new MessageInformation();
            infoMessage.ServiceMethod = AdminServiceMessageType.GetAllAccessControl.ToString();
            infoMessage.ServiceType = ABEServiceType.Admin.ToString();

            return postRequest(infoMessage);
        }
        /// <summary>
        /// Same admin request as GetAccessControl, but passes id as the OID parameter.
        /// </summary>
        private string GetObjectAccessControl(string id)
        {
            JObject message = new JObject();
            message["OID"] = id;

            MessageInformation infoMessage = new MessageInformation();
            infoMessage.ServiceMethod = AdminServiceMessageType.GetAllAccessControl.ToString();
            infoMessage.ServiceType = ABEServiceType.Admin.ToString();
            infoMessage.Parameters = message;

            return postRequest(infoMessage);
        }
        /// <summary>
        /// Walks the element tree depth-first, adding each element's OID and Class; an element
        /// missing either attribute throws, and a repeated OID throws from Dictionary.Add.
        /// </summary>
        private void UpdateFolderDict(Dictionary<string, string> subfolders, XElement xElement)
        {
            string myOID = xElement.Attribute("OID").Value;

            string myClass = xElement.Attribute("Class").Value;

            subfolders.Add(myOID, myClass);

            if (xElement.HasElements)
            {
                foreach (XElement newXElement in xElement.Elements())
                {
                    UpdateFolderDict(subfolders, newXElement);
                }
            }
        }
        /// <summary>
        /// Splits the root's comma-separated SpecificAttributes value and keeps entries without
        /// parentheses; for "A1,B2(x),C3" the result is A1 and C3. Returns null when the attribute
        /// is missing or empty, since GetAttribute gives an empty string for a missing one. Entries
        /// are not trimmed, so "A1, C3" keeps " C3".
        /// </summary>
        private List<string> getSpecificAttributes(String incoming)
        {
            String serverResponseTrimmed = incoming.Trim();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(serverResponseTrimmed);

            XmlElement root = doc.DocumentElement;
            string caseString = root.GetAttribute("SpecificAttributes");

            if (string.IsNullOrEmpty(caseString))
            {
                return null;
            }
            else
            {
                //print all specific attributes. It maybe user selected.
                string[] attributesOIDArray = caseString.Split(',');
                List<string> attributeOIDList = new List<string>();
                foreach (string attributeOID in attributesOIDArray)
                {
                    //If attributeOID is a user selected attribute, output its OID
                    if (!attributeOID.Contains("(") && !attributeOID.Contains(")"))
                    {
                        attributeOIDList.Add(attributeOID);
                    }
                }
                return attributeOIDList;
            }
        }

        /// <summary>
        /// Returns the root's CaseName attribute, or an empty string when it is absent.
        /// </summary>
        private string getSpecifiedCase( String incoming)
        {
            String serverResponseTrimmed = incoming.Trim();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(serverResponseTrimmed);

            XmlElement root = doc.DocumentElement;
            return root.GetAttribute("CaseName");
        }


        /// <summary>
        /// Fills references from the reply of getObjectsReferences for the given OIDs; a reply that
        /// is not XML makes the parse throw.
        /// </summary>
        private void getObjectsWithCopyReference(string OIDs, Dictionary<string, List<string>> references)
        {
            //wide spectrum call to get all of the references
           string response = getObjectsReferences(OIDs);

            populateCopyReferencesDictionary(response, references);

        }

        /// <summary>
        /// For each Attributes element, skips the classes listed in ClassWithStatus other than
        /// Datasheet, and skips objects with no Case. In the governing case it finds the Attribute
        /// named Folders and records every parent OID after the first when there is more than one.
        /// For parents -1, F1, F2 the object maps to F1 and F2.
        /// </summary>
        private void populateCopyReferencesDictionary(string response, Dictionary<string, List<string>> references)
        {
            String serverResponseTrimmed = response.Trim();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(serverResponseTrimmed);

            XmlElement root = doc.DocumentElement;
            XmlNodeList attributesList = root.SelectNodes("Attributes");

            foreach (XmlNode attributes in attributesList)
            {
                string attributesClass = attributes.Attributes["Class"].Value;

                if (ClassWithStatus.Contains(attributesClass) && attributesClass != "Datasheet")
                {
                    continue;
                }
                string attributesOID = attributes.Attributes["OID"].Value;
                XmlNodeList caseNodeList = attributes.SelectNodes("Case");
                
                if (caseNodeList.Count < 1)
                {
                    continue;
                }

                XmlNode goveringCaseNode = caseNodeList[0];
                foreach (XmlNode caseNode in caseNodeList)
                {
                    if (caseNode.Attributes["Governing"] != null && caseNode.Attributes["Governing"].Value == "1")
                    {
                        goveringCaseNode = caseNode;
                        break;
                    }
                }
                // Without a case marked Governing, the first case is used.
                XmlNodeList attributesSubList = goveringCaseNode.SelectNodes("Attribute");

                foreach (XmlNode attributeSub in attributesSubList)
                {
                    if (attributeSub.Attributes["Name"].Value != "Folders")
                    {
                        continue;
                    }
                    // Parents are read as Object elements under the first child node of the
                    // Folders attribute.
                    XmlNodeList parents = attributeSub.ChildNodes[0].SelectNodes("Object");
                    //if the objects list is more than 1 we know there has been an explicit copy.
                    // -1 is the root, if it is selcted then we don't have a copy
                    if (parents.Count > 1)
                    {
                        List<String> subList = new List<string>();

                        //we ignore the parents count - 1 is becasue we don't want to include root folder references.
                        for (int i = 1; i < parents.Count; i++)
                        {
                            subList.Add(parents.Item(i).Attributes["OID"].Value);
                        }
                        // The indexer overwrites, so a later Folders entry for the same OID
                        // replaces an earlier one instead of throwing.
                        references[attributesOID] = subList;
                    }
                }
            }

        }

        /// <summary>
        /// Fills references from the reply of getObjectCloneProperties for the given OIDs.
        /// </summary>
        private void getObjectsWithCloneReference(string OIDs, Dictionary<string, bool> references)
        {
            //wide spectrum call to get all of the references
            string response = getObjectCloneProperties(OIDs);

            populateCloneReferencesDictionary(response, references);

        }

        /// <summary>
        /// For each Properties element, reads the OID and "Has Clones" values from its Property
        /// name and value pairs, with the last one winning if repeated, and maps the OID to the
        /// flag. A block without an OID is skipped, and one without "Has Clones" maps to false.
        /// </summary>
        private void populateCloneReferencesDictionary(string response, Dictionary<string, bool> references)
        {
            String serverResponseTrimmed = response.Trim();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(serverResponseTrimmed);

            XmlElement root = doc.DocumentElement;
            XmlNodeList propertiesList = root.SelectNodes("Properties");

            foreach (XmlNode properties in propertiesList)
            {
                XmlNodeList propertyList = properties.SelectNodes("Property");
                string currentOID = null;
                bool hasClones = false;
                foreach (XmlNode property in propertyList)
                {
                    string propertyName = property.Attributes["Name"].Value;
                    string propertyValue = property.Attributes["Value"].Value;

                    switch (propertyName)
                    {

                        case "OID":
                            currentOID = propertyValue;
                            break;
                        case "Has Clones":
                            // Boolean.Parse accepts "True" or "false" in any case but throws
                            // FormatException for values like "1".
                            hasClones = Boolean.Parse(propertyValue);
                            break;

                    }

                }//end for each

                if (currentOID != null)
                {
                    // Add throws on an OID that is already present, including one left in the
                    // dictionary by an earlier call.
                    references.Add(currentOID, hasClones);
                }
            }

        }


    }
}
