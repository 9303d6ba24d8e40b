using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Xml;
using Bravilio.ixreRio.Service.ABE.ExplorerObjects;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using System.Xml.Schema;
using System.Globalization;
using System.Security.Permissions;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using System.Web.UI;

namespace Bravilio.ixreRio.Service.ABE.SessionHandling
{
    public partial class Session : IDisposable
    {
        /// <summary>
        /// This will construct the get folder contents html table to be passed back to the client
        /// </summary>
        /// <param name="serverResponse">An XML string from the ABEServer object</param>
        /// <returns>A string HTML table of this object and its children</returns>
        private string constructGetFolderContentsResponse(string serverResponse)
        {
            string response = serverResponse.Trim();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            XmlElement XMLMessage = doc.DocumentElement;
            XmlNodeList folder = XMLMessage.SelectNodes("Objects");
            string folderOID = "0";//Set a default
            StringWriter stringWriter = new StringWriter();
            folderOID = XMLMessage.GetAttribute("OID");

            var addedHeaders = new[] { "DisplayName", "Class", "Case_Name", "Status" };//Add the additional headers to be added that are not in the get folder contents message structure
            List<DatasheetAttribute> dsAttr = new List<DatasheetAttribute>();
            string oidToCheck = "";     //A new string of just objects we need to get cases and status for
            bool ShowStatusColumn = false;                       //Whether or not we should show the status column
            string allOIDs = "";

            Dictionary<string, List<string>> ObjectsToListCopyReferences = new Dictionary<string, List<string>>();
            Dictionary<string, bool> ObjectsWithCloneReference = new Dictionary<string, bool>();

            if (folder.Count != 0)          //Check where the file was retrieved properly
            {
                XmlNode folderNode = folder.Item(0);     //Get the first folder
                XmlNodeList objects = folderNode.SelectNodes("Object");   //Empty list of objects to be appended to this folder file entry in the explorer table

                //Build the list of OIDs contained in this folder and sub folders for querying the file statuses
                //The status has been requested, parse the new string array of OIDs
                fillOIDandAllOIDLists(objects, out oidToCheck, out allOIDs);

                //Check if we need the status column
                if (oidToCheck != "")     //Check if anything in the folder needs the status column
                {
                    ShowStatusColumn = true;
                }

                if (allOIDs != "")      //Check if we need to query the wss for more information
                {
                    //Execute a query to the wss containing both the datasheet fields needed, and all objects in this folder needing to get the Status added
                    string dsFields = getObjectsStatusAndFolders(allOIDs);
                    //Parse into the the array we want
                    dsAttr = constructDatasheetAttrDictionary(dsFields);

                    //Used to trace objects with clone or copy
                    populateCopyReferencesDictionary(dsFields, ObjectsToListCopyReferences);

                    getObjectsWithCloneReference(allOIDs, ObjectsWithCloneReference);
                }
            }

            using (HtmlTextWriter writer = new HtmlTextWriter(stringWriter, string.Empty))
            {
                //Settings for the HtmlTextWriter 
                writer.NewLine = "";
                writer.Indent = 0;

                //Create the header tags
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerTable"); //"class=\"explorerTable\""
                writer.AddAttribute(HtmlTextWriterAttribute.Id, "table_" + folderOID);//"id=\"table_<folder OID>\""
                writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");//"cellspacing=\"0\""
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderCollapse, "collapse");//"border-collapse:collapse"
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "table");//"display:table"
                writer.RenderBeginTag(HtmlTextWriterTag.Table);

                ////Add the header
                writer.RenderBeginTag(HtmlTextWriterTag.Thead);
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "tableHead");//"class=\"tableHead\""
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                //Start the new header labeled select
                writer.AddStyleAttribute("max-width", "69px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "center");
                writer.RenderBeginTag(HtmlTextWriterTag.Th);

                writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Checkbox_Off.svg"); //"src=\"ABEExplorer/images/Checkbox_Off.svg\""
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
                writer.RenderEndTag();

                //Start the new header labeled launch
                writer.AddAttribute(HtmlTextWriterAttribute.Id, "content_DatasheetLaunch");//"id=\"content_DatasheetLaunch\""
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "dsLaunch"); //"class=\"dsLaunch\""
                writer.AddStyleAttribute("max-width", "69px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "center");
                writer.RenderBeginTag(HtmlTextWriterTag.Th);
                writer.Write("Open");
                writer.RenderEndTag();

                //Add the additional columns
                string columnName = "";
                foreach (string header in addedHeaders)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Id, "content_" + header);//"id=\"content_DisplayName\""
                    writer.RenderBeginTag(HtmlTextWriterTag.Th);

                    columnName = header.Replace("_", " ");
                    writer.Write(columnName);
                    writer.RenderEndTag();
                }

                writer.RenderEndTag();
                writer.RenderEndTag();

                //Start building the body
                writer.RenderBeginTag(HtmlTextWriterTag.Tbody);
                //Check to make sure there was a valid file for this folder
                if (folder.Count != 0)          //Check where the file was retrieved properly
                {
                    XmlNode folderNode = folder.Item(0);     //Get the first folder
                    XmlNodeList objects = folderNode.SelectNodes("Object");   //Empty list of objects to be appended to this folder file entry in the explorer table

                    //Iterate through all of the objects in this given folder 
                    foreach (XmlNode objectNode in objects)
                    {
                        //Store the needed information including OID, ClassName, DisplayName, and Datasheet status if included
                        var xmlObj = new
                        {
                            OID = objectNode.Attributes["OID"].Value,
                            ClassName = objectNode.Attributes["Class"].Value,
                            DisplayName = objectNode.Attributes["Name"].Value,
                        };
                        DatasheetAttribute ds = dsAttr.FirstOrDefault(d => d.OID == xmlObj.OID);

                        //Now that we have all the info required start writing this table entry
                        if (ClassWithStatus.Contains(xmlObj.ClassName) && ds != null)
                        {
                            string ClassDisplayName = xmlObj.ClassName;
                            string DisName = xmlObj.DisplayName;

                            //Start Status
                            string Status = ds.Status;

                            foreach (string currentStatus in Status.Split(','))
                            {
                                if (ClassDisplayName == "Datasheet")
                                {
                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerEntry tableClass_Datasheet");//"class=\"explorerEntry tableClass_Datasheet\""
                                }
                                else if (ClassDisplayName == "PFD" || ClassDisplayName == "SimDiagram" || ClassDisplayName == "Sim" || ClassDisplayName == "Diagram" || ClassDisplayName == "PPID" || ClassDisplayName == "UFD" || ClassDisplayName == "PlotPlan")
                                {
                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerEntry tableClass_Diagram");//"class=\"explorerEntry tableClass_Diagram\""
                                }
                                writer.AddAttribute(HtmlTextWriterAttribute.Id, "id_" + ds.OID);//"id=\"id_<%OID%>\""
                                writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "37px");
                                writer.AddStyleAttribute("min-width", "25px");
                                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerCheckbox"); // "class=\"explorerCheckbox\""
                                writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Checkbox_Off.svg");// "src=\"ABEExplorer/images/Checkbox_Off.svg\""
                                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                                writer.RenderEndTag();
                                writer.RenderEndTag();

                                //Add in open data sheet button
                                if (ClassDisplayName == "Datasheet")
                                {
                                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                    writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Open.svg");
                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "launchDS");
                                    writer.RenderBeginTag(HtmlTextWriterTag.Img);
                                    writer.RenderEndTag();
                                    writer.RenderEndTag();

                                }

                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "DisplayName " + DisName);//"class=\"DisplayName <OBJECT DISPLAYNAME STRING>\""
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);

                                if (ObjectsToListCopyReferences.ContainsKey(xmlObj.OID) && ObjectsToListCopyReferences[xmlObj.OID].Contains(folderOID))
                                {
                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "isReference");//"class=\"isReference\""
                                    writer.AddAttribute(HtmlTextWriterAttribute.Title, "Reference");//"title=\"Reference\""
                                    writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Reference_item.svg");//"src=\"ABEExplorer/images/Reference_item.svg\""
                                    writer.RenderBeginTag(HtmlTextWriterTag.Img);
                                    writer.RenderEndTag();
                                }


                                if (ObjectsWithCloneReference.ContainsKey(xmlObj.OID) && ObjectsWithCloneReference[xmlObj.OID])
                                {
                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "isClone");//"class=\"isClone\""
                                    writer.AddAttribute(HtmlTextWriterAttribute.Title, "Has a Clone");//"title=\"Has a Clone\""
                                    writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Cloned_item.svg");//"src=\"ABEExplorer/images/Cloned_item.svg\""
                                    writer.RenderBeginTag(HtmlTextWriterTag.Img);
                                    writer.RenderEndTag();
                                }

                                DisName = escapeSpecialCharacters(DisName);

                                writer.Write(DisName);//OBJECT DISPLAY NAME STRING
                                writer.RenderEndTag();
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "Class");//"class=\"Class\""
                                writer.AddAttribute("ClassName", xmlObj.ClassName);//"ClassName=\"<xml Class name string>\""

                                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                writer.WriteEncodedText(ClassDisplayName);//"<ClassDisplayName>"
                                writer.RenderEndTag();

                                //Start Case Name
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "Case_Name");//"class=\"Case_Name\""
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                writer.WriteEncodedText(ds.Case);
                                writer.RenderEndTag();
                                //End Case Name

                                //Start Status
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "Status");//"class=\"Status\""
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                writer.WriteEncodedText(currentStatus);
                                writer.RenderEndTag();
                                //End Status

                                writer.RenderEndTag();
                            }

                        }
                        else
                        {

                            if (xmlObj.ClassName == "Folder" || xmlObj.ClassName == "File" || xmlObj.ClassName == "Bridge")
                            {
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerEntry tableClass_" + (xmlObj.ClassName == "Bridge" ? "File" : xmlObj.ClassName));//"class=\"explorerEntry tableClass_<Folder or File>\""
                            }
                            else //Assume it is equipment, hence the LIQs, SSS, and offpage connections
                            {
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerEntry tableClass_Equipment");//"class=\"explorerEntry tableClass_Equipment\""
                            }

                            writer.AddAttribute(HtmlTextWriterAttribute.Id, "id_" + xmlObj.OID);//"id=\"id_<%OID%>\""

                            writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                            writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "37px");
                            writer.AddStyleAttribute("min-width", "25px");
                            writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerCheckbox");//"class=\"explorerCheckbox\""
                            writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Checkbox_Off.svg");// "src=\"ABEExplorer/images/Checkbox_Off.svg\""
                            writer.RenderBeginTag(HtmlTextWriterTag.Img);
                            writer.RenderEndTag();
                            writer.RenderEndTag();


                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "DisplayName " + xmlObj.DisplayName);//"class=\"DisplayName <OBJECT DISPLAYNAME STRING>\""
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);

                            if (ObjectsToListCopyReferences.ContainsKey(xmlObj.OID) && ObjectsToListCopyReferences[xmlObj.OID].Contains(folderOID))
                            {
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "isReference");//"class=\"isReference\""
                                writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Reference_item.svg");//"src=\"ABEExplorer/images/Reference_item.svg\""
                                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                                writer.RenderEndTag();
                            }

                            if (ObjectsWithCloneReference.ContainsKey(xmlObj.OID) && ObjectsWithCloneReference[xmlObj.OID])
                            {
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "isClone");//"class=\"isClone\""
                                writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Cloned_item.svg");//"src=\"ABEExplorer/images/Cloned_item.svg\""
                                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                                writer.RenderEndTag();
                            }

                            writer.RenderBeginTag(HtmlTextWriterTag.Span);

                            string DisplayName = escapeSpecialCharacters(xmlObj.DisplayName);

                            writer.Write(DisplayName);//OBJECT DISPLAY NAME STRING
                            writer.RenderEndTag();
                            writer.RenderEndTag();
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "Class");//"class=\"Class\""
                            writer.AddAttribute("ClassName", xmlObj.ClassName);//"ClassName=\"<xml Class name string>\""
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            string objectType;
                            try
                            {
                                objectType = objectNode["Columns"].ChildNodes[1].Attributes["Data"].Value;
                                if (string.IsNullOrEmpty(objectType))
                                {
                                    objectType = xmlObj.ClassName;
                                }
                            }
                            catch
                            {
                                objectType = xmlObj.ClassName; //This should be used as a default
                            }
                            writer.WriteEncodedText(objectType);
                            writer.RenderEndTag();

                            //Start Case Name
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "Case_Name"); //"class=\"Case_Name\""
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            writer.WriteEncodedText(ds != null ? ds.Case : "Design"); //ds will be null if the folder is empty
                            writer.RenderEndTag();
                            //End Case Name

                            //Start Status
                            //This will always be blank for Equipment, is it blank or does not contain a Status tag| Only show for in datasheet view
                            if (ShowStatusColumn == true)
                            {
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "Status");//"class=\"Status\""
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                writer.RenderEndTag();
                            }
                            //End Status

                            writer.RenderEndTag();
                        }


                    }
                }
                //Close the body
                writer.RenderEndTag();
                //Close the table
                writer.RenderEndTag();
            }
            return XmlExtension.MinifyXml(stringWriter.ToString(), minifyReplacements);
        }

        /// <summary>
        /// Builds the comma separated OID lists for the given objects
        /// </summary>
        /// <param name="objects">The objects of the folder</param>
        /// <param name="OIDs">The OIDs of the objects that need the status column</param>
        /// <param name="allOIDs">The OIDs of all objects</param>
        private void fillOIDandAllOIDLists(XmlNodeList objects, out string OIDs, out string allOIDs)
        {
            //Initialize the returned strings
            OIDs = "";
            allOIDs = "";

            bool firstStatusOID = true;
            bool firstOID = true;
            //Create the big string  for all the OIDs
            foreach (XmlNode n in objects)      //This is a XmlNodeList from up above
            {
                if (ClassWithStatus.Contains(n.Attributes["Class"].Value) && n.Attributes["Class"].Value != "Datasheet" && n.Attributes["Class"].Value != "PFD" && n.Attributes["Class"].Value != "PPID" && n.Attributes["Class"].Value != "Sim" && n.Attributes["Class"].Value != "UFD" && n.Attributes["Class"].Value != "PlotPlan")  //Check if we need Status data
                {
                    if (firstStatusOID)
                    {
                        OIDs = n.Attributes["OID"].Value;
                        allOIDs = firstOID ? n.Attributes["OID"].Value : allOIDs + "," + n.Attributes["OID"].Value;
                        firstOID = false;
                        firstStatusOID = false;
                    }
                    else
                    {
                        OIDs = OIDs + "," + n.Attributes["OID"].Value;
                        allOIDs = allOIDs + "," + n.Attributes["OID"].Value;
                    }
                }
                else
                {
                    if (firstOID)
                    {
                        allOIDs = n.Attributes["OID"].Value;

                        firstOID = false;
                    }
                    else
                    {
                        allOIDs = allOIDs + "," + n.Attributes["OID"].Value;

                    }

                }
            }
        }


        /// <summary>
        /// Replaces the decimal point of the number with the decimal separator of the given language
        /// </summary>
        /// <param name="language">The culture name of the client</param>
        /// <param name="number">The number with a decimal point</param>
        private string ReformatValue(string language, string number)
        {
            string reformattedValue = number;
            if (!string.IsNullOrEmpty(language))
            {
                System.Globalization.CultureInfo cultureInfo = null;
                try
                {
                    cultureInfo = new System.Globalization.CultureInfo(language);
                }
                catch
                {

                }
                if (cultureInfo != null)
                {
                    reformattedValue = reformattedValue.Replace(".", cultureInfo.NumberFormat.NumberDecimalSeparator);
                }
            }
            return reformattedValue;
        }


        /// <summary>
        /// Builds the equipment view html table
        /// </summary>
        /// <param name="serverResponse">An XML string with the attributes of the equipment</param>
        /// <param name="specificAttributes">The attributes to show as additional columns</param>
        /// <param name="OIDtoNameMap">Optional display names by OID</param>
        /// <param name="specifiedCaseName">The case to show, the governing case if empty</param>
        /// <param name="clientLanguage">The culture name of the client</param>
        /// <returns>A string HTML table of the equipment</returns>
        private string constructEquipmentViewTable(string serverResponse, List<string> specificAttributes, Dictionary<string, string> OIDtoNameMap, string specifiedCaseName = "", string clientLanguage = "")
        {
            string response = serverResponse.Trim();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            XmlElement XMLMessage = doc.DocumentElement;
            XmlNodeList equipmentViewObjects = XMLMessage.SelectNodes("Attributes");
            StringWriter stringWriter = new StringWriter();

            //Add the additional headers to be added that are not in the get folder contents message structure
            List<string> additionalHeaders = new List<string>();
            //Set 3 default headers
            additionalHeaders.Add("DisplayName");
            additionalHeaders.Add("Class");
            additionalHeaders.Add("Case_Name");
            //Loop through the optional attributes and add them to the additional headers, if any were given
            if (specificAttributes != null)
            {
                foreach (string attribute in specificAttributes)
                {
                    additionalHeaders.Add(attribute);
                }

            }
            using (HtmlTextWriter writer = new HtmlTextWriter(stringWriter, string.Empty))
            {
                //Settings for the HtmlTextWriter 
                writer.NewLine = "";
                writer.Indent = 0;

                //Create the header tags
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerTable"); //"class=\"explorerTable\""
                writer.AddAttribute(HtmlTextWriterAttribute.Id, "table_undefined");//"id=\"table_undefined\""
                writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");//"cellspacing=\"0\""
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderCollapse, "collapse");//"border-collapse:collapse"
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "table");//"display:table"
                writer.RenderBeginTag(HtmlTextWriterTag.Table);

                //Add the header
                writer.RenderBeginTag(HtmlTextWriterTag.Thead);
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "tableHead");//"class=\"tableHead\""
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                //Start the new header labeled select
                writer.AddStyleAttribute("max-width", "69px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "center");
                writer.RenderBeginTag(HtmlTextWriterTag.Th);

                writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerCheckAll"); //"class=\"explorerCheckAll\""
                writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Checkbox_Off.svg"); //"src=\"ABEExplorer/images/Checkbox_Off.svg\""
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
                writer.RenderEndTag();

                //Add the additional possibly customized columns, this will always contain the first three also: DisplayName, Class, and Case_Name
                string columnName = "";
                foreach (string attributeName in additionalHeaders)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Id, "content_" + attributeName);//"id=\"content_DisplayName\""
                    writer.RenderBeginTag(HtmlTextWriterTag.Th);

                    columnName = attributeName.Replace("_", " ");
                    writer.WriteEncodedText(columnName);
                    writer.RenderEndTag();
                }

                writer.RenderEndTag();
                writer.RenderEndTag();

                //Start building the body
                writer.RenderBeginTag(HtmlTextWriterTag.Tbody);

                //Create a new dictionary containing the attributes as they are constantly accessed across multiple loops
                Dictionary<string, AttributeObject> attributeNameToValueMap = null;
                if (specificAttributes != null)
                {
                    attributeNameToValueMap = new Dictionary<string, AttributeObject>();

                    foreach (string attribute in specificAttributes)
                    {
                        attributeNameToValueMap.Add(attribute, new AttributeObject());
                    }

                }

                //First create all of the initalized string that will be loaded from the file
                string OID = "";
                string typeName = "";
                string className = "";
                string ItemNumber = "";
                string nameValue = "";
                string governingCaseName = "";
                string caseAttributeName = "";
                List<string> displayedCases = new List<string>();

                //Whether the units row has still to be added to the equipment table
                bool showUnitsRow = true;
                //Whether any of the attributes has units to display
                bool displayUnits = false;
                //Check where the file was retrieved properly
                if (equipmentViewObjects.Count > 0)
                {
                    //Iterate through all of the objects in this given folder 
                    foreach (XmlNode attributesNode in equipmentViewObjects)
                    {
                        //At the root we can now grab the object's OID
                        OID = attributesNode.Attributes["OID"].Value;

                        //Retrieve the Type and Class attributes
                        typeName = attributesNode.Attributes["ClassDisplayName"].Value;
                        className = attributesNode.Attributes["Class"].Value;

                        //Grab all of the different cases
                        XmlNodeList cases = attributesNode.SelectNodes("Case");

                        //If there are no cases we will not get the ItemNumber, which will create an issue. so only iterate through attributes if we have them
                        if (cases.Count > 0)
                        {
                            //Load the dimensions file used to format the values with units
                            string dimensionsFilepath = SessionExtention.GetDimensionsFilePath(user);
                            XmlDocument dimensionsDoc = new XmlDocument();

                            if (File.Exists(dimensionsFilepath))
                            {
                                dimensionsDoc.Load(dimensionsFilepath);
                            }

                            //Iterate through the different cases to find retrieve the information we need
                            foreach (XmlNode caseNode in cases)
                            {
                                nameValue = caseNode.Attributes["Name"].Value;

                                if (caseNode.Attributes["Governing"] != null && caseNode.Attributes["Governing"].Value == "1")
                                {
                                    governingCaseName = nameValue;
                                }
                                if ((!string.IsNullOrEmpty(specifiedCaseName) && !specifiedCaseName.Equals(nameValue, StringComparison.OrdinalIgnoreCase))
                                    || (string.IsNullOrEmpty(specifiedCaseName) && (caseNode.Attributes["Governing"] == null || caseNode.Attributes["Governing"].Value != "1"))
                                    || displayedCases.Contains(nameValue))
                                {
                                    continue;
                                }
                                displayedCases.Add(nameValue);
                                XmlNodeList caseAttributes = caseNode.SelectNodes("Attribute");

                                //Check to make sure there were attributes retrieved for this case
                                if (caseAttributes.Count > 0)
                                {
                                    //Iterate through this case's attributes
                                    foreach (XmlNode attributeNode in caseAttributes)
                                    {
                                        //Grab attribute name
                                        caseAttributeName = attributeNode.Attributes["Name"].Value;

                                        //Check if this attribute is the ItemNumber
                                        if (caseAttributeName == "ItemNumber")
                                        {
                                            if (attributeNode.FirstChild.Attributes != null && attributeNode.FirstChild.Attributes["Data"] != null)
                                            {
                                                //Retrieve the the item number value
                                                ItemNumber = escapeSpecialCharacters(attributeNode.FirstChild.Attributes["Data"].Value);
                                            }
                                        }//Check if this is one of the requested attributes
                                        else if (attributeNameToValueMap != null && attributeNameToValueMap.ContainsKey(caseAttributeName))
                                        {
                                            attributeNameToValueMap[caseAttributeName].UnitsDisplay = attributeNode.FirstChild.Attributes["UnitsDisplay"] != null ? attributeNode.FirstChild.Attributes["UnitsDisplay"].Value : "";
                                            if (!string.IsNullOrEmpty(attributeNameToValueMap[caseAttributeName].UnitsDisplay))
                                            {
                                                displayUnits = true;
                                            }
                                            attributeNameToValueMap[caseAttributeName].Data = attributeNode.FirstChild.Attributes["Data"] != null ? attributeNode.FirstChild.Attributes["Data"].Value : "";
                                            XmlAttribute isSetAttribute = attributeNode.FirstChild.Attributes["IsSet"]; //Need to check is set first
                                            if (isSetAttribute != null && isSetAttribute.Value == "1")
                                            {
                                                //Check if the datatype is Real
                                                if (attributeNode.Attributes["DataType"].Value == "Real")
                                                {
                                                    //Grab the Data value and convert it to a double so we can treat it like a number
                                                    if (double.TryParse(attributeNode.FirstChild.Attributes["Data"].Value, out double realValue) && dimensionsDoc.InnerXml.Length > 0)
                                                    {
                                                        //Find the Dimension to convert from, create an Xpath string for the Dimension with name that matches Units value on attributeNode
                                                        XmlNode dimensionTypeNode = dimensionsDoc.SelectSingleNode(string.Format("XMLMessage//Dimensions//Dimension[@Name=\"{0}\"]", attributeNode.FirstChild.Attributes["UnitsType"].Value));

                                                        if (dimensionTypeNode != null && dimensionTypeNode.ChildNodes.Count > 0)
                                                        {
                                                            //Find the appropriate conversion factor for the Units 
                                                            //Create an Xpath string for the DimensionUnit with unitId that matches Units value on attributeNode
                                                            XmlNode unitNode = dimensionTypeNode.SelectSingleNode(string.Format("DimensionUnit[@UnitId=\"{0}\"]", attributeNode.FirstChild.Attributes["Units"].Value));

                                                            if (unitNode != null && unitNode.ChildNodes.Count > 0)
                                                            {
                                                                //Get the current format if there is one
                                                                string currentFormat = string.Empty;
                                                                if (unitNode.Attributes["CurrentFormat"] != null)
                                                                {
                                                                    currentFormat = unitNode.Attributes["CurrentFormat"].Value;
                                                                }
                                                                //If there is a CurrentFormat
                                                                if (!string.IsNullOrEmpty(currentFormat) && unitNode.SelectSingleNode(currentFormat) != null)
                                                                {
                                                                    XmlNode node = unitNode.SelectSingleNode(currentFormat);
                                                                    //If it is Default Scientific or Floating
                                                                    if (currentFormat != "Scientific" && node.Attributes["Precision"] != null && !string.IsNullOrEmpty(node.Attributes["Precision"].Value) && node.Attributes["Precision"].Value != "0" && int.TryParse(node.Attributes["Precision"].Value, out int output))
                                                                    {
                                                                        attributeNameToValueMap[caseAttributeName].Data = ReformatValue(clientLanguage, realValue.ToString("F" + node.Attributes["Precision"].Value));
                                                                    }
                                                                    else if (node.Attributes["Exponent"] != null && !string.IsNullOrEmpty(node.Attributes["Exponent"].Value) && node.Attributes["Exponent"].Value != "0" && int.TryParse(node.Attributes["Exponent"].Value, out output))
                                                                    {
                                                                        // number of decimal to move
                                                                        String decMove = node.Attributes["Exponent"].Value;

                                                                        //Calculate the power to apply to realValue given Exponent
                                                                        string pow = "1";
                                                                        int preLoop = Math.Abs(Convert.ToInt32(decMove));
                                                                        for (int i = 0; i < preLoop; i++)
                                                                        {
                                                                            pow += "0";
                                                                        }
                                                                        //Dividing an exponent format number by a power of 10 (multiplying for a negative Exponent) only needs to update the Exponent within the value
                                                                        realValue = Convert.ToInt32(decMove) < 0 ? realValue * Convert.ToDouble(pow) : realValue / Convert.ToDouble(pow);
                                                                        //Apply the format
                                                                        if (node.Attributes["Precision"] != null && !string.IsNullOrEmpty(node.Attributes["Precision"].Value) && node.Attributes["Precision"].Value != "0" && int.TryParse(node.Attributes["Precision"].Value, out output))
                                                                        {
                                                                            string precision = node.Attributes["Precision"].Value;
                                                                            attributeNameToValueMap[caseAttributeName].Data = ReformatValue(clientLanguage, realValue.ToString("F" + precision) + "e" + decMove);
                                                                        }
                                                                        else //Don't use a precision and format the number with only the exponent
                                                                        {
                                                                            attributeNameToValueMap[caseAttributeName].Data = ReformatValue(clientLanguage, realValue.ToString() + "e" + decMove);
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        //Just use the Datasheet value, no special formatting needed
                                                                    }
                                                                }
                                                                else//Use the Default, first entry in this case
                                                                {
                                                                    XmlNode node = unitNode.SelectSingleNode("Default");
                                                                    //Apply the default formatting for this units, usually a precision
                                                                    if (node != null && node.Attributes["Precision"] != null && !string.IsNullOrEmpty(node.Attributes["Precision"].Value) && node.Attributes["Precision"].Value != "0")
                                                                    {
                                                                        attributeNameToValueMap[caseAttributeName].Data = ReformatValue(clientLanguage, realValue.ToString("F" + node.Attributes["Precision"].Value));
                                                                    }
                                                                    else
                                                                    {
                                                                        //Just use the Datasheet value, no special formatting needed
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                //Just use the Datasheet value, no special formatting needed
                                                            }
                                                        }
                                                        else
                                                        {
                                                            //Just use the Datasheet value, no special formatting needed
                                                        }
                                                    }
                                                    else
                                                    {
                                                        //Just use the Datasheet value, no special formatting needed
                                                    }

                                                }
                                                else if (attributeNode.Attributes["DataType"].Value == "Boolean")
                                                {
                                                    string booleanValue = attributeNameToValueMap[caseAttributeName].Data;
                                                    
                                                    if (booleanValue.Equals("0"))
                                                    {
                                                        attributeNameToValueMap[caseAttributeName].Data = "False";
                                                    }
                                                    else if (booleanValue.Equals("1"))
                                                    {
                                                        attributeNameToValueMap[caseAttributeName].Data = "True";
                                                    }
                                                    else
                                                    {
                                                        attributeNameToValueMap[caseAttributeName].Data = "";
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                //Just use the Datasheet value, no special formatting needed
                                            }
                                        }
                                        else
                                        {
                                            //Just use the Datasheet value, no special formatting needed
                                        }
                                    }
                                }
                                break;
                            }
                        }

                        //Help ensure this loop iteration does not break upon reaching empty equipment
                        if (ItemNumber == "")
                        {
                            ItemNumber = "&lt;F-" + OID + "&gt;";
                        }

                        //Check if a mapping dictionary was sent from/by the client and if this equipment OID
                        if (OIDtoNameMap != null)
                        {
                            //Grab the values from the map using the OID as the key, if it exists
                            if (OIDtoNameMap.ContainsKey(OID))
                            {
                                OIDtoNameMap.TryGetValue(OID, out ItemNumber);
                                ItemNumber = escapeSpecialCharacters(ItemNumber);
                            }
                        }

                        //Optional only include the units header if any were requested
                        if (specificAttributes != null && showUnitsRow && (displayUnits == true))
                        {
                            //START Units Row

                            writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                            //Empty cell under the checkbox column
                            writer.AddAttribute(HtmlTextWriterAttribute.Id, "content_units");//"id=\"content_units\"
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            writer.RenderEndTag();//"<!--Need a td here so that table body knows there is a row present, even without any content in it-->"

                            AttributeObject attributeObject = null;

                            //If it exists as one of the additional headers, add its units to the row
                            foreach (string attributeName in additionalHeaders)
                            {
                                writer.AddAttribute(HtmlTextWriterAttribute.Id, "content_units");//"id=\"content_units\"
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);

                                attributeNameToValueMap.TryGetValue(attributeName, out attributeObject);
                                string unitDisplayValue = "";
                                if (attributeObject != null && !string.IsNullOrEmpty(attributeObject.UnitsDisplay))
                                {
                                    unitDisplayValue = attributeObject.UnitsDisplay;
                                }
                                writer.WriteEncodedText(unitDisplayValue);
                                writer.RenderEndTag();

                            }

                            //END Units Row

                            writer.RenderEndTag();

                            //Only display this once 
                            showUnitsRow = false;
                        }

                        //Now that we have all the info required start writing this table entry
                        writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerEntry");//"class=\"explorerEntry\""

                        writer.AddAttribute(HtmlTextWriterAttribute.Id, "id_" + OID);//"id=\"id_<%OID%>\""

                        writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                        writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "37px");//"width:37px"
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");//"height:30px"
                        writer.RenderBeginTag(HtmlTextWriterTag.Td);
                        writer.AddAttribute(HtmlTextWriterAttribute.Class, "explorerCheckbox"); //"class=\"explorerCheckbox\""
                        writer.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Checkbox_Off.svg"); //"src=\"ABEExplorer/images/Checkbox_Off.svg\""
                        writer.RenderBeginTag(HtmlTextWriterTag.Img);
                        writer.RenderEndTag();
                        writer.RenderEndTag();

                        writer.AddAttribute(HtmlTextWriterAttribute.Class, "DisplayName");//"class=\"DisplayName\""
                        writer.RenderBeginTag(HtmlTextWriterTag.Td);

                        writer.RenderBeginTag(HtmlTextWriterTag.Span);

                        writer.Write(ItemNumber);//OBJECT DISPLAY NAME STRING
                        writer.RenderEndTag();
                        writer.RenderEndTag();
                        writer.AddAttribute(HtmlTextWriterAttribute.Class, "Class");//"class=\"Class\""
                        writer.AddAttribute("ClassName", className);
                        writer.RenderBeginTag(HtmlTextWriterTag.Td);
                        writer.WriteEncodedText(typeName);//"<ClassDisplayName>"
                        writer.RenderEndTag();

                        writer.AddAttribute(HtmlTextWriterAttribute.Class, "Case_Name"); //"class=\"Case_Name\""
                        writer.RenderBeginTag(HtmlTextWriterTag.Td);
                        writer.WriteEncodedText((string.IsNullOrEmpty(specifiedCaseName)) ? governingCaseName : specifiedCaseName);
                        writer.RenderEndTag();

                        //Optional, add the attribute if it was requested
                        if (specificAttributes != null)
                        {
                            AttributeObject attributeObject = null;

                            //Add a cell for each of the requested attributes
                            foreach (string requestedAttribute in specificAttributes)
                            {
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, requestedAttribute);
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);

                                attributeNameToValueMap.TryGetValue(requestedAttribute, out attributeObject);
                                string dataValue = "";
                                if (attributeObject != null && !string.IsNullOrEmpty(attributeObject.Data))
                                {
                                    dataValue = attributeObject.Data;
                                }
                                writer.WriteEncodedText(dataValue);
                                writer.RenderEndTag();

                                //Set the value to blank again
                                attributeNameToValueMap[requestedAttribute] = new AttributeObject();

                            }
                        }
                        writer.RenderEndTag();

                        //Reset all of the variables for the next iteration
                        OID = "";
                        typeName = "";
                        nameValue = "";
                        governingCaseName = "";
                        ItemNumber = "";
                        caseAttributeName = "";
                        displayedCases.Clear();

                    }

                }
                //Close the body
                writer.RenderEndTag();
                //Close the table
                writer.RenderEndTag();

            }
            return XmlExtension.MinifyXml(stringWriter.ToString(), minifyReplacements);
        }
    }
}
