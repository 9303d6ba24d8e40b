/*
 * Extension methods on Session turn each client command into one or more postRequest calls to
 * back-end services and leave a single reply in the caller's StringBuilder. That reply is
 * serialized XML, an AZError element, an "Error:" text, a /download/ path, or a JSON wrapper
 * around an HTML table. Export methods fetch document data, save it to a temp XML file, run an
 * external tool from the user-services bin folder and map the produced file from WorkFolder to a
 * /download/ path. Dimension methods keep a per-user XML cache that is filled from the server on
 * first use and updated in place afterwards. Search and unfiled-object methods reuse one response
 * builder across requests, clearing it in between. They also share the thread-static DSsAttributes
 * list, which must be reset before the unfiled helpers fill it and before the HTML table reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.DirectoryServices;
using System.Collections;
using System.Web.UI;
using System.Web.Script.Serialization;
using System.Xml;
using Bravilio.ixreRio.ABE.Messaging;
using Bravilio.ixreRio.ABE.Messaging.Enums;
using Bravilio.ixreRio.Service.ABE.SessionHandling;
using Bravilio.ixreRio.Service.ABE.ExplorerObjects;
using System.Web;
using Newtonsoft.Json.Linq;
using System.Web.UI.WebControls;
using log4net;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Bravilio.ixreRio.Service.ABE
{
    /// <summary>
    /// The server application does not know about the JSon parser. Implement methods that have a string as a parameter
    /// and return void for each Json message handled in the client.
    /// </summary>
    public static class SessionExtention
    {
        internal static readonly char[] specialCharacters = @"\<>".ToCharArray();

        /// <summary>
        /// Replacement pairs passed to XmlExtension.MinifyXml when the unfiled-objects table is
        /// built. The first pair turns each double quote into a backslash and a quote. The HTML
        /// needs that because constructJSONFromHTML places it between JSON string quotes, where a
        /// bare quote would end the string. The other pairs join tags split by a single space or by
        /// one or two CRLFs, so a closing &gt; followed by CRLF and an opening &lt; collapses to
        /// "&gt;&lt;".
        /// </summary>
        internal static Dictionary<string, string> minifyReplacements = new Dictionary<string, string>()
            {
                 { "\"" , "\\\"" },
                 { "> <" , "><" },
                 { ">\r\n<" , "><"},
                 { ">\r\n\r\n<"  , "><"}
             };

        /// <summary>
        /// These paths are computed once, when the class is first used, from ABEEnvironment. They
        /// then stay fixed for the lifetime of the AppDomain, so the folders must exist in their
        /// final place before any session method runs.
        /// </summary>
        private static string UserSvcBinFolder = ABEEnvironment.GetUserServicesBinFolder();
        /// <summary>
        /// CompilerTool is launched by the PDF export and ExportTool by the workbook export. Each
        /// export checks File.Exists on its tool before starting a process and returns an "Error:"
        /// text when the tool is absent.
        /// </summary>
        private static string CompilerTool = Path.Combine(UserSvcBinFolder, @"DataSheetCompilerTool.exe");
        private static string ExportTool = Path.Combine(UserSvcBinFolder, @"ExportToExcel.exe");

        private static string BEFolder = ABEEnvironment.GetBasicEngineeringFolder("");
        /// <summary>
        /// Files written here are the ones the client downloads. Replies swap the "WorkFolder\"
        /// prefix for "/download/", so WorkFolder\Pump.pdf becomes /download/Pump.pdf. Output must
        /// therefore land directly in this folder for the swap to yield a usable link.
        /// </summary>
        private static string WorkFolder = Path.Combine(BEFolder, @"WorkspaceLibraries\webdownload");

        /// <summary>
        /// Holds the per-user dimension cache files whose names come from GetDimensionsFilePath.
        /// Each user has one file, created on that user's first dimensions request.
        /// </summary>
        private static string AdditionalFilesFolder = Path.Combine(BEFolder, @"WorkspaceLibraries\AdditionalFiles");
        /// <summary>
        /// Used by LaunchExcelDatasheet. The two export helpers write the same "/download/" text
        /// literally, so both kinds of reply share one prefix.
        /// </summary>
        private static string DownloadURL = "/download/";
        /// <summary>
        /// Shared scratch and source folder. It holds .ztf templates, .ztx schemas, bitmaps, the
        /// temporary data files, the per-title bitmap folders and the PDF that the compiler writes
        /// before it is copied to WorkFolder.
        /// </summary>
        private static string TempFolder = Path.Combine(BEFolder, @"WorkspaceLibraries\Templates");

        // Each request thread fills and reads its own list, so concurrent searches do not mix.
        [ThreadStatic]
        private static List<DatasheetAttribute> DSsAttributes = null;

        /// <summary>
        /// Two-stage listing. The first request lists objects by class using strCommand. Then, for
        /// each returned element, a list request is built from its JOID and every child of that
        /// reply is grouped by its KBName attribute. A KB entry is created from the first child
        /// that carries a given KBName, and later children with that name only get the current
        /// object appended. An object whose reply names two KBName values therefore appears under
        /// both entries.
        /// </summary>
        public static void ListAllMethod(this Session session, string strAZServiceType, string ServiceMethodName, string strCommand, StringBuilder response)
        {
            session.postRequest(strAZServiceType, ((int)GenericServiceMessageType.MSG_GENERIC_LIST_BY_CLASS).ToString(), strCommand, response);

            XElement elements = XElement.Parse(response.ToString());
            List<KB> KBs = new List<KB>();

            foreach (XElement mod in elements.Elements())
            {
                ABEObj objMod = new ABEObj(mod);
                string strModuleName = GenericServiceMessageCreator.createListKB(objMod.JOID());

                // The shared builder is cleared before each nested request. The outer reply was
                // already parsed into elements, so losing its text here does no harm.
                session.postRequest(strAZServiceType, ((int)GenericServiceMessageType.MSG_GENERIC_LIST_KB).ToString(), strModuleName, response.Clear());

                XElement module = XElement.Parse(response.ToString());
                foreach (XElement kbElem in module.Elements())
                {
                    // A linear search keeps the entries in first-seen order; with n distinct names
                    // each child costs up to n comparisons.
                    KB kb = KBs.Where(k => k.KBName == kbElem.Attribute("KBName").Value).FirstOrDefault();

                    if (kb == null)
                    {
                        kb = new KB(kbElem);
                        KBs.Add(kb);
                    }
                    kb.Objects.Add(objMod);
                }
            }
           // The final serialization replaces whatever the last nested request left in the
           // builder.
           response.Clear().Append(XmlExtension.ToXml<List<KB>>(KBs));
        }

        /// <summary>
        /// Builds the user's option set, loads the view options and replies with its XML
        /// serialization. The workbook export feeds the same view set to its tool through ToString
        /// instead of serialization.
        /// </summary>
        public static void ListViewOptions(this Session session, string userName, StringBuilder response)
        {
            DatasheetOptions options = new DatasheetOptions(userName);
            options.ListViewOptions();
            response.Clear().Append(XmlExtension.ToXml<DatasheetOptions>(options));
        }

        /// <summary>
        /// Same as ListViewOptions but loads the print options. The PDF export passes that print
        /// set to the compiler as its third argument.
        /// </summary>
        public static void ListPrintOptions(this Session session, string userName, StringBuilder response)
        {
            DatasheetOptions options = new DatasheetOptions(userName);
            options.ListPrintOptions();

            response.Clear().Append(XmlExtension.ToXml<DatasheetOptions>(options));

        }

        /// <summary>
        /// Lists one folder's contents and then fetches each object's attributes, one request per
        /// object. Each child of an attributes reply becomes one ABECase on that object. The reply
        /// is the list of objects serialized as XML, in folder order.
        /// </summary>
        public static void ListObjectsAndCorrCases(this Session session, string strAZServiceType, string ServiceMethodName, string strCommand, StringBuilder response)
        {
            List<ABEObj> lstModTypes = new List<ABEObj>();
            session.postRequest(strAZServiceType, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_FOLDER_CONTENTS).ToString(), strCommand, response);

            XElement objects = null;
            try
            {
                // If the folder reply is not XML, the parse exception's message is returned inside
                // an AZError element and no attribute requests are made.
                objects = XElement.Parse(response.ToString()).Element("Objects");
            }
            catch (Exception exc)
            {
                response.Clear().Append("<AZError Desc=\"" + exc.Message + "\" />");
                return;
            }

            foreach (XElement obj in objects.Elements())
            {
                try
                {
                    ABEObj objModType = new ABEObj(obj);

                    string message = ExplorerServiceMessageCreator.createGetObjectAttributesMessage(objModType.JAttributes());

                    // Clearing the builder first makes the reply hold only this object's cases,
                    // which the next line parses.
                    session.postRequest(strAZServiceType, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_ATTRIBUTES).ToString(), message, response.Clear());

                    XElement attributes = XElement.Parse(response.ToString());

                    // When the reply has no child elements, Cases keeps whatever value ABEObj was
                    // constructed with, and the object is still listed.
                    if (attributes.HasElements)
                    {
                        var caseElems = attributes.Elements();
                        // The sequence is counted once to size the array and enumerated again to
                        // fill it in document order. For example, three case children fill
                        // cases[0], cases[1] and cases[2].
                        ABECase[] cases = new ABECase[caseElems.Count()];
                        int i = 0;
                        foreach (XElement oCase in caseElems)
                        {
                            cases[i++] = new ABECase(oCase);
                        }
                        objModType.Cases = cases;
                    }
                    lstModTypes.Add(objModType);
                }
                catch (Exception ex)
                {
                    // A failure for one object is logged at warning level with its type, message
                    // and stack trace, that object is left out, and the loop goes on with the next
                    // one. The message written to response is overwritten by the next Clear or by
                    // the final serialization, so the caller receives only the objects that
                    // succeeded.
                    ILog log = LogManager.GetLogger(typeof(Session));
                    log.Warn("Exception getting object attributes: (" + ex.GetType().Name + ") " + ex.Message + "\r\n" + ex.StackTrace);

                    response.Clear().Append(ex.Message);
                }
            }

            response.Clear().Append(XmlExtension.ToXml<List<ABEObj>>(lstModTypes));
        }

        /// <summary>
        /// Routes to the shared workbook export using the session's own user and the datasheet
        /// service name.
        /// </summary>
        public static void ExportDSToExcel(this Session session, string strCommand, StringBuilder response)
        {
            ExportExcelDocument(session, session.User, "AZDBDatasheetSvcs.Main", strCommand, response);
        }

        //example of launching and getting a datasheet
        public static void LaunchExcelDatasheet(this Session session, string strCommand, StringBuilder response)
        {
            // strCommand must be XML whose first child carries DocumentId and Status attributes.
            // For example, a first child with DocumentId="12" and Status="1" gives the file name
            // 121Editor.xlsx after SanitizeFileName.
            XElement elements = XElement.Parse(strCommand);
            string docId = elements.Elements().First().Attribute("DocumentId").Value;
            string version = elements.Elements().First().Attribute("Status").Value;

            string sheetPath = Path.Combine(WorkFolder, SanitizeFileName(docId + version + "Editor.xlsx"));
            string reply = string.Empty;
            string workspaceMoniker = "";
            try
            {
                // An older file with the same name is deleted first, so GenerateExcel writes a new
                // one and the reply does not point at a stale copy.
                if (File.Exists(sheetPath))
                {
                    File.Delete(sheetPath);
                }

                workspaceMoniker = session.WorkspaceMoniker;
                ExcelAddin.GenerateExcel(workspaceMoniker, docId, version, sheetPath);

                // On success the local path becomes a link; WorkFolder\121Editor.xlsx turns into
                // /download/121Editor.xlsx.
                reply = sheetPath.Replace(WorkFolder + "\\", DownloadURL);
            }
            catch (Exception e)
            {
                // Failures from the delete, the workspace moniker or the generator are all
                // returned as an AZError element that carries the exception message.
                reply = "<AZError Desc=\"" + e.Message + "\" />";
            }
            response.Clear().Append(reply);
        }

        /// <summary>
        /// The helper uses response as scratch space for the server reply, so the builder is
        /// emptied here and refilled with the helper's result. That result is a /download/ path,
        /// the server's AZError reply or an "Error:" message.
        /// </summary>
        public static void ExportExcelDocument(this Session session, string userName, string AZServiceType, string command, StringBuilder response)
        {
            string strResult = ExecuteExportExcel(session, userName, AZServiceType, command, response);
            response.Remove(0, response.Length);
            response.Append(strResult);
        }

        /// <summary>
        /// Parses DocumentId and the last Status out of the raw command text. It then asks the
        /// datasheet service for export data, picks a template and saves the reply as a temp data
        /// file. Next it gathers the template's bitmaps into a folder and runs ExportTool on the
        /// data file, the folder and the view options. The workbook is expected at WorkFolder under
        /// the sanitized title with an .xlsm extension. Checks run in a fixed order and the first
        /// failure returns its message.
        /// </summary>
        private static string ExecuteExportExcel(Session session, string userName, string AZServiceType, string command, StringBuilder response)
        {
            // Fetch document ID
            int iIndex = command.IndexOf(@"DocumentId=") + (@"DocumentId=".Length + 1);
            // iIndex points just past DocumentId=" because the extra 1 skips the opening quote. In
            // an element with DocumentId="12" Status="1", the value runs up to the next quote and
            // gives 12.
            int iEndIndex = command.IndexOf('"', iIndex);
            string docId = command.Substring(iIndex, iEndIndex - iIndex);

            // Fetch version
            iIndex = command.LastIndexOf(@"Status=") + (@"Status=".Length + 1);
            // LastIndexOf takes the final Status= in the command, so an earlier Status= in the
            // text is ignored.
            iEndIndex = command.IndexOf('"', iIndex);
            string version = command.Substring(iIndex, iEndIndex - iIndex);

            // Every occurrence of ExportExcelDocument in the command becomes ExportDocuments, so
            // the datasheet service receives its export command with the same attributes.
            command = command.Replace("ExportExcelDocument", "ExportDocuments");
            session.postRequest(AZServiceType, ((int)DatasheetServiceMessageType.MSG_DS_EXPORT_DATASHEETS).ToString(), command, response);

            string responseStr = response.ToString();
            // An AZError reply is passed back unchanged. This check comes before the empty check,
            // and both come before any attribute is read from the reply.
            if (responseStr.IndexOf("<AZError") >= 0)
                return responseStr;

            if (string.IsNullOrEmpty(responseStr))
                return "Error: Cannot get document data from ABE server.";

            iIndex = responseStr.IndexOf(@"Name=");
            // A reply with no Name= attribute anywhere is treated as missing document data.
            if (iIndex < 0)
                return "Error: Cannot get document data from ABE server.";

            // TemplateId is used only when its .ztf file exists in TempFolder; otherwise the Name
            // value is tried. For example, TemplateId="T1" with no T1.ztf falls back to
            // Name="Pump" and then requires Pump.ztf.
            string templateId = Find("TemplateId=", responseStr);
            if (string.IsNullOrEmpty(templateId) || !System.IO.File.Exists(System.IO.Path.Combine(TempFolder, templateId + ".ztf")))
            {
                templateId = Find("Name=", responseStr);
            }

            if (string.IsNullOrEmpty(templateId))
                return "Error: Cannot get document data from ABE server.";

            string sheetPath = System.IO.Path.Combine(TempFolder, templateId + ".ztf");
            if (!System.IO.File.Exists(sheetPath))
                return "Error: Cannot find datasheet template file in workspace.";

            // Fetch datasheet title
            iIndex = responseStr.IndexOf(@"Title=") + (@"Title=".Length + 1);
            iEndIndex = responseStr.IndexOf('"', iIndex);
            // The title is read the same way as DocumentId, and the escaped forms &lt; and &gt;
            // are dropped, so the title "A&lt;1&gt;" becomes "A1". After SanitizeFileName, that
            // name is the workbook file the tool must produce.
            string sheetName = responseStr.Substring(iIndex, iEndIndex - iIndex).Replace("&lt;", "").Replace("&gt;", "");

            // The data file name joins docId and version, for example data121.xml, so exports of
            // different documents or versions use separate files.
            string tempDataSheet = System.IO.Path.Combine(TempFolder, SanitizeFileName("data" + docId + version + ".xml"));
            // The writer is closed before the tool starts, so the whole reply is on disk when the
            // tool opens the file.
            System.IO.StreamWriter writer = new System.IO.StreamWriter(tempDataSheet);
            writer.Write(response.ToString());
            writer.Close();
            writer.Dispose();

            System.IO.StreamReader reader = new System.IO.StreamReader((sheetPath));
            // The returned folder, named after the template title, receives every bitmap the
            // template uses. The tool gets it as its second argument, and it is deleted after a
            // successful export.
            string sheetFolder = AnalyzeZTFTemplate(session, AZServiceType, reader.ReadToEnd());
            reader.Close();
            reader.Dispose();

            // The tool receives only the data file, the bitmap folder and the options. Even so,
            // the export is refused unless a .ztx file with the template's name sits next to it.
            string tempSchema = System.IO.Path.Combine(TempFolder, templateId + ".ztx");
            if (!System.IO.File.Exists(tempSchema))
            {
                return "Error: Cannot find datasheet template file in workspace.";
            }

            if (!System.IO.File.Exists(ExportTool))
            {
                return "Error: Cannot find export excel tool.";
            }

            DatasheetOptions options = new DatasheetOptions(userName);
            options.ListViewOptions();
            // The user's view options are flattened by ToString and passed as the third quoted
            // argument.
            string viewOptions = options.ToString();



            Process process = new Process();
            try
            {
                process.StartInfo.FileName = ExportTool;
                // Each argument is wrapped in double quotes so that paths containing spaces reach
                // the tool as single arguments.
                process.StartInfo.Arguments = "\"" + tempDataSheet + "\" \"" + sheetFolder + "\" \"" + viewOptions + "\"";
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                // WaitForExit blocks the request thread until the tool ends. Success is then
                // judged only by whether the expected workbook exists, not by the exit code.
                process.WaitForExit();
            }
            catch (Exception e)
            {
                // Only failures to start or to wait are caught here, and they are returned with an
                // "Error: " prefix.
                return "Error: " + e.Message;
            }
            process.Close();

            string fileName = SanitizeFileName(sheetName + ".xlsm");

            string excelName = Path.Combine(WorkFolder, fileName);
            // The tool must write the workbook directly into WorkFolder under the sanitized title,
            // for example A1.xlsm for the title "A&lt;1&gt;".
            if (!File.Exists(excelName))
            {
                return "Error: Cannot create Excel file for export.";
            }

            try
            {
                // Cleanup errors are swallowed, so a locked temp file cannot turn an already
                // produced workbook into an error reply.
                File.Delete(tempDataSheet);
                Directory.Delete(sheetFolder, true);
            }
            catch
            {
                //do nothing
            }

            // The workbook path is mapped to a link; WorkFolder\A1.xlsm becomes /download/A1.xlsm.
            return excelName.Replace(WorkFolder + "\\", "/download/");
        }
        /// <summary>
        /// Loads the template XML and creates, or reuses, a folder under TempFolder named after the
        /// escaped Title attribute. It then visits each Bitmap under every Page's Primitives node.
        /// A bitmap present in TempFolder is copied into the folder; a missing one is requested
        /// from the datasheet service and decoded into it. The folder path is returned for the
        /// export tool.
        /// </summary>
        private static string AnalyzeZTFTemplate(Session session, string AZServiceType, string xmlContent)
        {
            List<string> arrBitmaps = new List<string>();

            XmlDocument template = new XmlDocument();
            template.LoadXml(xmlContent);
            XmlElement root = template.DocumentElement;

            string pageTitle = session.escapeSpecialCharacters(root.Attributes["Title"].Value);
            string tempPathFolder = Path.Combine(TempFolder, pageTitle);
            if (!Directory.Exists(tempPathFolder))
            {
                Directory.CreateDirectory(tempPathFolder);
            }

            XmlNodeList nodeList = root.SelectNodes("Page");
            foreach (XmlNode page in nodeList)
            {
                XmlNodeList bmList = page.SelectSingleNode("Primitives").SelectNodes("Bitmap");
                foreach (XmlNode bm in bmList)
                {
                    string bitmapName = session.escapeSpecialCharacters(bm.Attributes["FileName"].Value);
                    string tempFile = Path.Combine(tempPathFolder, bitmapName);
                    string bitmapFile = Path.Combine(TempFolder, bitmapName);
                    // A bitmap already in TempFolder is copied only when the target is absent.
                    // Pages that reuse the same file skip the copy, and so does a folder left over
                    // from an earlier export.
                    if (File.Exists(bitmapFile))
                    {
                        if (!File.Exists(tempFile))
                        {
                            File.Copy(bitmapFile, tempFile, true);
                        }
                        arrBitmaps.Add(bitmapName);
                        continue;
                    }
                    else if (!arrBitmaps.Contains(bitmapName))
                    {
                        StringBuilder response = new StringBuilder();
                        session.postRequest(AZServiceType, ((int)DatasheetServiceMessageType.MSG_DS_TRANSLATEBITMAPS).ToString(), bitmapName, response);

                        string responseStr = response.ToString();
                        DecoderClass decoder = new DecoderClass();
                        decoder.DecodeToFile(responseStr, tempFile, 1);
                        arrBitmaps.Add(bitmapName);
                    }
                }
            }
            return tempPathFolder;
        }

        /// <summary>
        /// The helper's result, a /download/ path or an error text, replaces the server reply that
        /// the helper left in response.
        /// </summary>
        public static void ExportPDFDocument(this Session session, string userName, string strAZServiceType, string strCommand, StringBuilder response)
        {
            string strResult = ExecuteExportPDF(session, userName, strAZServiceType, strCommand, response);
            response.Clear().Append(strResult);
        }

        /// <summary>
        /// Follows the same parsing and template choice as the workbook export. It then writes the
        /// data file and runs CompilerTool on the template path, the data file and the print
        /// options. No bitmap folder is built. The compiler is expected to write &lt;title&gt;.pdf
        /// into TempFolder, and that file is copied to WorkFolder and returned as a /download/
        /// path.
        /// </summary>
        private static string ExecuteExportPDF(Session session, string userName, string strAZServiceType, string strCommand, StringBuilder response)
        {
            // Fetch document ID
            int iIndex = strCommand.IndexOf(@"DocumentId=") + (@"DocumentId=".Length + 1);
            int iEndIndex = strCommand.IndexOf('"', iIndex);
            string docId = strCommand.Substring(iIndex, iEndIndex - iIndex);

            // Fetch version
            iIndex = strCommand.LastIndexOf(@"Status=") + (@"Status=".Length + 1);
            iEndIndex = strCommand.IndexOf('"', iIndex);
            string version = strCommand.Substring(iIndex, iEndIndex - iIndex);

            // Every occurrence of ExportPDFDocument becomes ExportDocuments before the request is
            // sent.
            strCommand = strCommand.Replace("ExportPDFDocument", "ExportDocuments");
            session.postRequest(strAZServiceType, ((int)DatasheetServiceMessageType.MSG_DS_EXPORT_DATASHEETS).ToString(), strCommand, response);

            string responseStr = response.ToString();
            if (responseStr.IndexOf("<AZError") >= 0)
                return responseStr;

            if (string.IsNullOrEmpty(responseStr))
                return "Error: Cannot get document data from ABE server.";

            // Uses the same fallback as the workbook export: TemplateId first, but only if its
            // .ztf exists; otherwise Name.
            string templateId = Find("TemplateId=", responseStr);
            if (string.IsNullOrEmpty(templateId) || !System.IO.File.Exists(System.IO.Path.Combine(TempFolder, templateId + ".ztf")))
            {
                templateId = Find("Name=", responseStr);
            }

            if (string.IsNullOrEmpty(templateId))
                return "Error: Cannot get document data from ABE server.";


            string sheetPath = System.IO.Path.Combine(TempFolder, templateId + ".ztf");
            if (!System.IO.File.Exists(sheetPath))
                return "Error: Cannot find datasheet template file in workspace.";

            // Fetch datasheet title
            iIndex = responseStr.IndexOf(@"Title=") + (@"Title=".Length + 1);
            iEndIndex = responseStr.IndexOf('"', iIndex);
            // Unlike the workbook export, the escaped angle brackets are turned back into < and >,
            // and doubled backslashes into single ones. The regex below then removes those
            // characters from the file name, so "A&lt;1&gt;" still ends as A1.pdf.
            string sheetName = responseStr.Substring(iIndex, iEndIndex - iIndex);

            //Replace the following characters ( &gt; // &lt; ) with the escape characters:
            // ( > // < ) in the newly created pdf file name. 
            sheetName = sheetName.Replace("&gt;", ">").Replace("\\\\", "\\").Replace("&lt;", "<");

            string tempDataSheet = System.IO.Path.Combine(TempFolder, SanitizeFileName("data" + docId + version + ".xml"));

            if (System.IO.File.Exists(tempDataSheet))
            {
                System.IO.File.Delete(tempDataSheet);
            }
            // WriteAllText writes the full reply and closes the file before the compiler starts.
            File.WriteAllText(tempDataSheet, response.ToString());

            // The compiler must sit in the user-services bin folder; otherwise an "Error:" text is
            // returned.
            if (!System.IO.File.Exists(CompilerTool))
                return "Error: Cannot find datasheet compiler tool.";

            DatasheetOptions options = new DatasheetOptions(userName);
            options.ListPrintOptions();
            string printOptions = options.ToString();

            Process process = new Process();
            try
            {
                process.StartInfo.FileName = CompilerTool;
                // The arguments are the template path, the data file and the print options, each
                // quoted. The template path is passed directly, not a bitmap folder.
                process.StartInfo.Arguments = "\"" + sheetPath + "\" \"" + tempDataSheet + "\" \"" + printOptions + "\"";
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                process.WaitForExit();
            }
            catch (Exception e)
            {
                // Start or wait failures return the bare exception message, without the "Error:"
                // prefix that the other failures carry.
                return e.Message;
            }
            process.Close();

            string fileName = sheetName + ".pdf";
            // Removes the characters ' : * < > / " ? and backslash. Square brackets are kept,
            // unlike in SanitizeFileName, so "Pump [A]" stays "Pump [A].pdf".
            fileName = System.Text.RegularExpressions.Regex.Replace(fileName, "\'|:|\\*|<|>|/|\"|\\?|\\\\", string.Empty);
            string tempFile = Path.Combine(TempFolder, fileName);
            if (!File.Exists(tempFile))
            {
                return "Error: Cannot create PDF file for printing.";
            }

            string docFile = System.IO.Path.Combine(WorkFolder, fileName);
            if (File.Exists(docFile))
            {
                // An existing copy is deleted first because File.Copy without overwrite throws
                // when the target already exists.
                File.Delete(docFile);
            }
            File.Copy(tempFile, docFile);
            return docFile.Replace(WorkFolder + "\\", "/download/");
        }

        /// <summary>
        /// Returns the quoted value after the first occurrence of text, or null when text is
        /// absent. For example, Find("TemplateId=", "&lt;D TemplateId=\"T1\"/&gt;") returns T1.
        /// </summary>
        private static string Find(string text, string responseStr)
        {
            int index = responseStr.IndexOf(text);
            if (index < 0)
                return null;

            // Skips the attribute name plus the opening quote; the value then runs up to the next
            // double quote.
            index += text.Length + 1;
            int endIndex = responseStr.IndexOf('"', index);
            return responseStr.Substring(index, endIndex - index);
        }

        /// <summary>
        /// Strips the characters ' : * [ ] &lt; &gt; / " ? and backslash, so "a/b:[c].xlsx" becomes
        /// "abc.xlsx". Other characters pass through unchanged.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            string invalidRegStr = "\\'|:|\\*|\\[|\\]|<|>|/|\"|\\?|\\\\";
            return Regex.Replace(fileName, invalidRegStr, string.Empty);
        }

        public static string GetDimensionsFilePath(string userName)
        {
            string dimensionsFileName = userName.Replace(@"\", "") + "_Dimensions.xml";
            return Path.Combine(AdditionalFilesFolder, dimensionsFileName);
        }

        /// <summary>
        /// On a user's first call, the server list is fetched and cached to that user's file, and
        /// the server reply itself becomes the answer. Later calls never contact the server. They
        /// either build a names-only list from the cache or, when withUnits is true, append the
        /// whole cached document.
        /// </summary>
        public static void ListDimensionsAndUnits(this Session session, string userName, string AZServiceType, string command, StringBuilder response, bool withUnits = false)
        {
            string filePath = GetDimensionsFilePath(userName);
            if (!File.Exists(filePath)) //Execute at the User's first launch
            {
                session.postRequest(AZServiceType, ((int)DatasheetServiceMessageType.MSG_DS_LISTDIMENSIONSANDUNITS).ToString(), command, response);
                // Every leading { and trailing } is trimmed before saving, so
                // "{<XMLMessage>...</XMLMessage>}" is stored without braces. The reply left in
                // response keeps them.
                string xmlContent = response.ToString().TrimStart(new[] { '{' }).TrimEnd(new[] { '}' });
                // The file is overwritten rather than appended to, and it is written as UTF-8.
                StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8);
                writer.Write(xmlContent);
                writer.Close();
                writer.Dispose();
            }
            else
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(filePath);

                if (!withUnits) // search dimensions
                {
                    // Only the Name of each Dimension below XMLMessage is copied. The reply has
                    // the form <XMLMessage><Dimensions><Dimension
                    // Name="Length"/>...</Dimensions></XMLMessage>.
                    XmlNodeList dimensions = doc.SelectNodes("XMLMessage//Dimension");
                    response.Clear();
                    response.Append("<XMLMessage><Dimensions>");
                    foreach (XmlNode dimension in dimensions)
                    {
                        response.Append("<Dimension Name=\"" + dimension.Attributes["Name"].Value + "\"/>");
                    }
                    response.Append("</Dimensions></XMLMessage>");
                }
                else //search dimensions and their units
                {
                    // This branch appends without clearing, so the caller must pass an empty
                    // builder or the cached XML lands after any text already there.
                    response.Append(doc.InnerXml);
                }
            }
        }

        #region Dimensions & Units
        /// <summary>
        /// Asks for the full cached document, including units, by passing withUnits as true.
        /// </summary>
        public static void ListAllDimensions(this Session session, string userName, string AZServiceType, string command, StringBuilder response)
        {
            ListDimensionsAndUnits(session, userName, AZServiceType, command, response, true);
        }

        /// <summary>
        /// Asks for dimension names only; this is also the call other methods use to create a
        /// missing cache file.
        /// </summary>
        public static void ListDimensions(this Session session, string userName, string AZServiceType, string command, StringBuilder response)
        {
            ListDimensionsAndUnits(session, userName, AZServiceType, command, response);
        }

        /// <summary>
        /// Answers the units of the dimension named by command from the user's cache. When the
        /// cached entry has no children, the units are fetched from the server, merged into the
        /// cache and saved, so the next request for that name is served from the file.
        /// </summary>
        public static void ListDimensionUnits(this Session session, string userName, string AZServiceType, string command, StringBuilder response)
        {
            string filePath = GetDimensionsFilePath(userName);
            if (!File.Exists(filePath)) //Execute at the User's first launch
            {
                // On a first call the cache is created through ListDimensions. Its reply goes into
                // a throwaway builder, so response stays untouched.
                ListDimensions(session, userName, AZServiceType, string.Empty, new StringBuilder());
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);
            // command is used as the exact dimension name to look up.
            XmlNode dimensionUnits = FindDimensionNodeByName(doc, command);
            if (dimensionUnits == null || dimensionUnits.ChildNodes == null || dimensionUnits.ChildNodes.Count == 0) //there's no dimensionUnits available
            {
                // The server reply is merged into the cached document and saved at once. The
                // caller receives whatever postRequest leaves in response, braces included.
                session.postRequest(AZServiceType, ((int)DatasheetServiceMessageType.MSG_DS_LISTDIMENSIONUNITS).ToString(), command, response);
                AddDimensionUnits(session, doc, response.ToString().TrimStart(new[] { '{' }).TrimEnd(new[] { '}' }));
                doc.Save(filePath);
            }
            else
            {
                // SecurityElement.Escape turns & < > " and ' into entities, so a name such as A"B
                // cannot break the Name attribute. The unit XML is copied as stored.
                response.Clear().Append("<XMLMessage><DimensionUnits Name=\"" + System.Security.SecurityElement.Escape(command) + "\">" + dimensionUnits.InnerXml + "</DimensionUnits></XMLMessage>");
            }

        }

        /// <summary>
        /// Scans every Dimension under Dimensions under XMLMessage and returns the first whose Name
        /// equals the given text exactly, which is case-sensitive. Returns null when there is no
        /// match or the node lacks a Name.
        /// </summary>
        private static XmlNode FindDimensionNodeByName(XmlDocument doc, string name)
        {
            foreach (XmlNode node in doc.SelectNodes("XMLMessage//Dimensions//Dimension"))
            {
                XmlAttribute nameAttribute = node.Attributes["Name"];
                if (nameAttribute != null && nameAttribute.Value == name)
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Does nothing when the reply holds no DimensionUnits node. Otherwise it replaces the
        /// children of the cached Dimension whose name matches the reply's Name attribute, not the
        /// requested name.
        /// </summary>
        private static void AddDimensionUnits(Session session, XmlDocument doc, string dimensionUnits)
        {
            Tuple<string, string> dimensionUnitsKeyValue = GetDimensionUnitsInformation(dimensionUnits);
            if (dimensionUnitsKeyValue != null)
            {
                string nodeName = BuildDimensionNodeName(session, dimensionUnitsKeyValue.Item1);
                var dimensionNode = GetDesiredNode(doc, nodeName);
                dimensionNode.InnerXml = dimensionUnitsKeyValue.Item2;
            }
        }

        private static string BuildDimensionNodeName(Session session, string nodeName)
        {
            return string.Format("XMLMessage//Dimensions//Dimension[@Name=\"{0}\"]",
                session.escapeSpecialCharacters(nodeName));
        }

        private static XmlNode GetDesiredNode(XmlDocument doc, string nodeName)
        {
            return doc.SelectSingleNode(nodeName);
        }

        /// <summary>
        /// Returns null for a null or empty reply, or when no DimensionUnits node is present.
        /// Otherwise it returns the node's Name and its inner XML, for example ("Length", "&lt;Unit
        /// .../&gt;").
        /// </summary>
        private static Tuple<string, string> GetDimensionUnitsInformation(string dimensionUnits)
        {
            Tuple<string, string> nodeInformation = null;
            if (!string.IsNullOrEmpty(dimensionUnits))
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(dimensionUnits);
                var node = xmlDocument.SelectSingleNode("XMLMessage//DimensionUnits");
                if (node != null)
                {
                    nodeInformation = new Tuple<string, string>(node.Attributes["Name"].Value, node.InnerXml); //Tuple<NodeName, NodeInnerXml>
                }
            }

            return nodeInformation;
        }

        /// <summary>
        /// Applies unit format changes sent by the client. Each changed unit of a cached dimension
        /// is sent to the server. Its format flags are then copied into the cached unit with the
        /// same UnitId, and the whole cache is saved back to the user's file.
        /// </summary>
        public static void ChangeDimensionUnit(this Session session, string userName, string AZServiceType, string command, StringBuilder response)
        {
            string filePath = GetDimensionsFilePath(userName);
            // Everything from the first "<Dimension " to the end of command is wrapped. No closing
            // Dimensions tag is added here, so the command text must supply it. If command lacks
            // "<Dimension ", IndexOf returns -1 and Substring throws ArgumentOutOfRangeException.
            string strDimension = "<XMLMessage>\r\n<Dimensions>\r\n" + command.Substring(command.IndexOf("<Dimension ")) + "\r\n</XMLMessage>";
            if (!File.Exists(filePath))
            {
                ListDimensions(session, userName, AZServiceType, string.Empty, new StringBuilder());
            }

            // The reader detects a byte order mark and otherwise assumes UTF-8, matching how
            // ListDimensionsAndUnits writes the file.
            StreamReader sr = new StreamReader(filePath, Encoding.UTF8, true);
            string strDimensions = sr.ReadToEnd();
            sr.Close();
            sr.Dispose();

            Dimensions savedDimensions = DimensionsHelp.Parse(strDimensions);
            Dimensions newDimensions = DimensionsHelp.Parse(strDimension);

            // If either text fails to parse into a Dimensions object, nothing is sent to the
            // server and the file is left unchanged.
            if (savedDimensions == null || newDimensions == null)
            {
                return;
            }

            // Dimensions unknown to the cache are skipped without any server call. For known ones,
            // every sent unit is posted to the server, even units the cache lacks, and only units
            // found in the cache get their flags copied.
            foreach (Dimension dim in newDimensions.Dimension)
            {
                Dimension oldDim = savedDimensions.Dimension.Where(p => p.Name == dim.Name).FirstOrDefault();
                if (oldDim == null)
                {
                    continue;
                }
                foreach (DimensionUnit unit in dim.DimensionUnit)
                {
                    string changeCommand = string.Format("<ChangeDimensionUnit Name=\"{0}\" UnitId=\"{1}\"/>", dim.Name, unit.UnitId);
                    // The shared builder is cleared per request, so after the loops it holds only
                    // the last change reply.
                    session.postRequest(AZServiceType, ((int)DatasheetServiceMessageType.MSG_DS_CHANGE_DIMENSION_UNIT).ToString(), changeCommand, response.Clear());

                    DimensionUnit oldUnit = oldDim.DimensionUnit.Where(p => p.UnitId == unit.UnitId).FirstOrDefault();
                    if (oldUnit == null)
                    {
                        continue;
                    }
                    oldUnit.CurrentFormat = unit.CurrentFormat;
                    oldUnit.Default = unit.Default;
                    oldUnit.Decimal = unit.Decimal;
                    oldUnit.Scientific = unit.Scientific;
                    oldUnit.Engineering = unit.Engineering;

                }
            }
            // The cache is rebuilt from the updated object model and replaces the earlier file
            // contents.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(DimensionsHelp.ConvertToXMLMessage(savedDimensions));
            doc.Save(filePath);
        }
        #endregion
        /// <summary>
        /// strCommand has the form kind,text; for example "docSort,pump" runs SearchObjectsForDoc
        /// with "pump". Only the first two comma parts are used, so search text containing a comma
        /// is cut at that comma. areaSort, simulationSort and unknown kinds leave response as it
        /// was.
        /// </summary>
        public static void SearchObjects(this Session session, string strCommand, StringBuilder response)
        {
            string[] splitedComm = strCommand.Split(',');

            switch (splitedComm[0])
            {
                case "areaSort":
                    break;
                case "simulationSort":
                    break;
                case "equipmentSort":
                    SearchObjectsForEquip(session, splitedComm[1], response);
                    break;
                case "folderSort":
                    SearchObjectsForFolder(session, splitedComm[1], response);
                    break;
                case "docSort":
                    SearchObjectsForDoc(session, splitedComm[1], response);
                    break;

            }
        }

        #region Search Objects For Equip
        /// <summary>
        /// Lists every FolderItem and keeps those whose KnownName contains the search text,
        /// ignoring case. For each kept item it finds every Object with the same OID in the
        /// selected-objects tree. Walking up from each occurrence gives a folder path under "All
        /// Equipment". Only the deepest occurrence of each OID is returned.
        /// </summary>
        public static void SearchObjectsForEquip(this Session session, string strCommand, StringBuilder response)
        {
            String strAZServiceType = "AZDBExplorerSvcs.Main";
            String strTemp = string.Empty;
            session.postRequest(strAZServiceType, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_SELECTED_OBJECTS).ToString(), strTemp, response);
            XElement eqProcSectionNodes = XElement.Parse(response.ToString());
            IEnumerable<XElement> allObjs = eqProcSectionNodes.Descendants("Object");

            response.Clear();

            strAZServiceType = "AZDBGenericSvcs.Main";
            JObject column = new JObject();
            column.Add("FilterClass", "FolderItem");
            strTemp = GenericServiceMessageCreator.createListObjects(column);
            session.postRequest(strAZServiceType, ((int)GenericServiceMessageType.MSG_GENERIC_LIST_BY_CLASS).ToString(), strTemp, response);
            XElement foldItems = XElement.Parse(response.ToString());

            List<ABEObj> folderEqps = new List<ABEObj>();
            String name;
            foreach (XElement folderItem in foldItems.Elements())
            {
                name = folderItem.Attribute("KnownName").Value;
                // ToLower on both sides makes the match case-insensitive. An empty search text
                // matches every item.
                if (name.ToLower().IndexOf(strCommand.ToLower()) < 0)
                {
                    continue;
                }
                string oid = folderItem.Attribute("OID").Value;
                var oids = allObjs.Where(e => e.Attribute("OID").Value == oid);
                // levelPath restarts at 0 for each folder item. An occurrence at the same or a
                // greater depth replaces the entry already kept, and a shallower one is skipped.
                int levelPath = 0;
                foreach (XElement elem in oids)
                {
                    ABEObj nObj = new ABEObj();
                    nObj.KnownName = name;
                    nObj.OID = oid;
                    string folderPath = "";
                    string folderLine = "";
                    int currDepth = 0;
                    XElement parEl = elem.Parent;

                    // Climbs until a ProcessPlantEquipment or WorkspaceObjects element. With
                    // parents DisplayName "Pumps" and then "Area1", the path becomes
                    // "\Area1\Pumps" and folderLine ",,", so FolderPath is "All
                    // Equipment\Area1\Pumps".
                    while (parEl.Name != "ProcessPlantEquipment" && parEl.Name != "WorkspaceObjects")
                    {
                        folderPath = "\\" + parEl.Attribute("DisplayName").Value + folderPath;
                        folderLine += ",";
                        parEl = parEl.Parent;
                        currDepth++;
                    }
                    nObj.FolderPath = "All Equipment" + folderPath;
                    // FolderOIDs holds one comma per level followed by the object's own OID, not
                    // the OIDs of the parent folders. Two levels and OID 42 give ",,,42".
                    nObj.FolderOIDs = folderLine + "," + oid;

                    if (currDepth < levelPath)
                        continue;

                    levelPath = currDepth;
                    // For the first occurrence there is nothing to remove, and Remove(null)
                    // returns false without throwing, so the entry is simply added.
                    folderEqps.Remove(folderEqps.Where(p => p.OID == oid).FirstOrDefault());
                    folderEqps.Add(nObj);
                }
            }

            response.Clear().Append(XmlExtension.ToXml<List<ABEObj>>(folderEqps));
        }
        #endregion

        #region Search Objects For Folder
        /// <summary>
        /// Collects the OIDs of unfiled objects, files, bridges, datasheets, diagrams and streams,
        /// plus OIDs whose diagram or datasheet status matches the text. It then keeps each
        /// FolderItem whose name matches or whose OID is in that status set. Unfiled matches get
        /// the path "Unfiled". Filed matches get one entry per folder, and per status where one is
        /// known, with paths taken from GetFoldersPath. Filed entries come first in the reply.
        /// </summary>
        public static void SearchObjectsForFolder(this Session session, string strCommand, StringBuilder response)
        {
            string strAZServiceType = "AZDBExplorerSvcs.Main";
            String strTemp = string.Empty;
            session.postRequest(strAZServiceType, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_FOLDER_HIERARCHY).ToString(), strTemp, response);
            XElement foldTree = XElement.Parse(response.ToString());
            IEnumerable<XElement> allObjs = foldTree.Descendants("Object").Where(o => o.Attribute("InFolder").Value == "0");
            // Reset before the unfiled helpers run, because getUnfiledDatasheetOIDs and
            // getUnfiledDiagramOIDs add to this thread's list.
            DSsAttributes = new List<DatasheetAttribute>();
            // filOids starts with a comma, and each helper returns ",oid,oid" or an empty string,
            // giving text such as ",,12,34,56". Splitting with RemoveEmptyEntries turns that into
            // 12, 34 and 56.
            string filOids = ",";
            foreach (XElement unfiledObject in allObjs)
            {
                filOids += "," + unfiledObject.Attribute("OID").Value;
            }
            filOids += getUnfiledFileOIDs(session);
            filOids += getUnfiledBridgeOIDs(session);
            filOids += getUnfiledDatasheetOIDs(session);
            filOids += getUnfiledDiagramOIDs(session);
            filOids += getUnfiledStreamOIDs(session);
            var filOIDsArr = filOids.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries); ;

            // Both status searches return comma-terminated lists such as "12,34,". They are merged
            // with diagram hits first, and datasheet hits are added only when not already present.
            string diagrsOFI = searchDiagramByStatus(session, strCommand);
            var diagrsOFIArr = diagrsOFI.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            string dsOFI = searchDatasheetsByStatus(session, strCommand);
            var dsOFIArr = dsOFI.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            List<string> dsDiagrOIDs = new List<string>();
            foreach (var d in diagrsOFIArr)
            {
                dsDiagrOIDs.Add(d);
            }
            foreach (var d in dsOFIArr)
            {
                if (!dsDiagrOIDs.Contains(d))
                {
                    dsDiagrOIDs.Add(d);
                }
            }

            var dsDiagrOIDsArr = dsDiagrOIDs.ToArray();

            string[] dsStatuses = { "Submitted", "Checked", "Issued" };
            string foundDSStatusCrit = "";
            foreach (var dsStat in dsStatuses)
            {
                // Picks the first status containing the text once it is longer than two
                // characters. "iss" selects Issued, "ed" is too short, and "xyz" matches nothing,
                // which leaves every status shown.
                if (strCommand.Length > 2 && dsStat.ToLower().IndexOf(strCommand.ToLower()) > -1)
                {
                    foundDSStatusCrit = dsStat;
                    break;
                }
            }

            response.Clear();
            String name;

            strAZServiceType = "AZDBGenericSvcs.Main";
            JObject column = new JObject();
            column.Add("FilterClass", "FolderItem");
            strTemp = GenericServiceMessageCreator.createListObjects(column);
            session.postRequest(strAZServiceType, ((int)GenericServiceMessageType.MSG_GENERIC_LIST_BY_CLASS).ToString(), strTemp, response);
            XElement foldItems = XElement.Parse(response.ToString());

            List<ABEObj> fileLst = new List<ABEObj>();
            List<ABEObj> fileLstNoFil = new List<ABEObj>();
            string oidLst = "";
            // The names are kept in a list, not a comma-joined string, since a name may hold a comma.
            List<string> fileLstNames = new List<string>();

            foreach (XElement folderItem in foldItems.Elements())
            {
                name = folderItem.Attribute("KnownName").Value;
                var oid = folderItem.Attribute("OID").Value;
                // An item stays when its name contains the text or its OID came from a status
                // search. Items outside the unfiled set are queued for the folder lookup.
                if (name.ToLower().IndexOf(strCommand.ToLower()) < 0
                    && !dsDiagrOIDsArr.Contains(oid))
                    continue;
                //filter unfiled files
                if (!filOIDsArr.Contains(oid))
                {
                    // OIDs and names are appended together, so position k in oidsArr and in
                    // fileLstArr refers to the same item.
                    oidLst += oid + ",";
                    fileLstNames.Add(name);
                    continue;
                }
                ABEObj noFil = new ABEObj();
                noFil.KnownName = name;
                noFil.OID = oid;
                // Unfiled entries get the fixed path Unfiled and FolderOIDs ",oid", and they are
                // not expanded per status.
                noFil.FolderPath = "Unfiled";
                noFil.FolderOIDs = "," + oid;
                fileLstNoFil.Add(noFil);
            }

            //get the folders
            if (oidLst != "")
            {
                string[] oidsArr = oidLst.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                string[] fileLstArr = fileLstNames.ToArray();

                // One request fetches status and folder data for every filed OID, and that same
                // reply also builds the status list.
                string folderAttributeValues = session.getObjectsStatusAndFolders(string.Join(",", oidsArr));
                List<DatasheetAttribute> attributes = session.constructDatasheetAttrDictionary(folderAttributeValues);
                var folderContent = XElement.Parse(folderAttributeValues).Elements("Attributes");

                int i = 0;
                foreach (var file in folderContent)
                {
                    string cls = file.Attribute("Class").Value;
                    string fileOid = file.Attribute("OID").Value;
                    // Each Attributes element is matched back to its position by OID rather than
                    // by its order in the reply. With oidsArr holding 10 and 20, the element for
                    // 20 gives i = 1 and the name fileLstArr[1].
                    i = Array.IndexOf(oidsArr, fileOid);

                    // Only the first Case element's Folders attribute is read. An item that sits
                    // in three folders yields entries for each of the three.
                    var caseElem = file.Element("Case").Elements("Attribute").FirstOrDefault(a => a.Attribute("Name").Value == "Folders");
                    if (caseElem != null)
                    {
                        foreach (var folder in caseElem.Element("Vector").Elements("Object"))
                        {
                            string folderOid = folder.Attribute("OID").Value;
                            // A status such as "Current,Submitted" gives two entries per folder,
                            // "Tank" and "[Submitted] Tank". With the criterion Submitted, only
                            // the second one is kept.
                            DatasheetAttribute statusEntry = attributes.FirstOrDefault(d => d.OID == oidsArr[i]);
                            if (statusEntry != null && statusEntry.Status != "")
                            {
                                foreach (var status in statusEntry.Status.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    if (!string.IsNullOrEmpty(foundDSStatusCrit) && foundDSStatusCrit != status)
                                    {
                                        continue;
                                    }
                                    ABEObj nObj = new ABEObj();
                                    nObj.KnownName = status != "Current" ? $"[{status}] {fileLstArr[i]}" : fileLstArr[i];
                                    nObj.OID = oidsArr[i];
                                    nObj.Folders = folderOid;
                                    fileLst.Add(nObj);
                                }
                            }
                            else
                            {
                                ABEObj nObj = new ABEObj();
                                nObj.KnownName = fileLstArr[i];
                                nObj.OID = oidsArr[i];
                                nObj.Folders = folderOid;
                                fileLst.Add(nObj);
                            }
                            //foreach folder we incorporete the versions elem, as many times as we have status, displayed as status-name
                            //and we append it, for example Current-DSName, Submitted-DSName and so on

                        }

                    }
                }
            }

            //get equipments folders path
            if (fileLst.Count != 0)
            {
                // Folder paths are resolved only when there are filed entries. A folder with path
                // "\A\B" and OID chain ",5,7" gives FolderOIDs ",5,7,42" for object 42.
                Dictionary<string, string[]> folders = GetFoldersPath(session);
                for (int i = 0; i < fileLst.Count; i++)
                {
                    var elem = fileLst[i];
                    var folOID = elem.Folders;
                    // Every folder OID found in the attributes must appear in the subfolder tree;
                    // otherwise the indexer throws KeyNotFoundException.
                    var folderValues = folders[folOID.ToString()];

                    elem.FolderPath = folderValues[0];
                    elem.FolderOIDs = folderValues[1] + "," + elem.OID;

                    fileLst[i] = elem;
                }
            }
            // Filed entries come first, then unfiled ones, each group in the order it was found.
            var resultList = fileLst.Concat(fileLstNoFil).ToList();
            response.Clear().Append(XmlExtension.ToXml<List<ABEObj>>(resultList));
        }


        /// <summary>
        /// Maps the search text to a numeric datasheet status and returns the matching datasheet
        /// OIDs as "oid,oid,". Text that is empty, shorter than three characters or matches no
        /// status gives an empty string.
        /// </summary>
        private static string searchDatasheetsByStatus(this Session session, string searchText)
        {
            if (string.IsNullOrEmpty(searchText) || searchText.Length < 3)
            {
                return string.Empty;
            }

            string[] dsStatuses = { "Submitted", "Checked", "Issued" };
            string statusFilter = "";

            for (int i = 0; i < dsStatuses.Length; i++)
            {
                if (dsStatuses[i].ToLower().IndexOf(searchText.ToLower()) > -1)
                {
                    // Codes are the array index plus 2: Submitted is 2, Checked is 3 and Issued is
                    // 4. The first status containing the text wins, so "ted" matches Submitted.
                    statusFilter = (i + 2).ToString();
                    break;
                }
            }
            if (string.IsNullOrEmpty(statusFilter))
                return string.Empty;

            string oidResult = "";
            string lstOids;
            List<DatasheetAttribute> datasheets;
            // The status code is handed to both session calls, which supply the datasheets whose
            // OIDs are joined below.
            lstOids = session.listDatasheetsByStatus(statusFilter);

            datasheets = session.getOIDFromListDatasheetsByStatus(lstOids, statusFilter);

            foreach (var datasheet in datasheets)
            {
                oidResult += datasheet.OID + ",";
            }

            return oidResult;
        }

        /// <summary>
        /// Returns the OIDs of documents whose non-Current status contains the search text, each
        /// followed by a comma. Text shorter than three characters gives an empty string without
        /// any request.
        /// </summary>
        private static string searchDiagramByStatus(this Session session, string searchText)
        {
            if (string.IsNullOrEmpty(searchText) || searchText.Length < 3)
            {
                return string.Empty;
            }

            string strAZServiceType = "AZDBExplorerSvcs.Main";
            JObject parameters = new JObject();
            string message = ExplorerServiceMessageCreator.createGetDocumentHierarchy(parameters);

            StringBuilder response = new StringBuilder();

            session.postRequest(strAZServiceType, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_DOCUMENT_HIERARCHY).ToString(), message, response);
            XElement elements = XElement.Parse(response.ToString());

            List<ABEObj> lstObjects = new List<ABEObj>();
            IEnumerable<XElement> documents = elements.Descendants("Document");
            string returnString = "";
            foreach (XElement doc in documents)
            {
                string docStatus = doc.Attribute("Status").Value;
                // Current documents are excluded, so "cur" finds nothing in this search.
                if (docStatus != "Current" && docStatus.ToLower().IndexOf(searchText.ToLower()) > -1)
                {
                    returnString += doc.Attribute("OID").Value + ",";
                }
            }
            return returnString;
        }

        /// <summary>
        /// Requests the subfolder tree from folder 0 in one call and flattens it into a dictionary.
        /// Each folder OID maps to its backslash path and its comma-led OID chain.
        /// </summary>
        private static Dictionary<string, string[]> GetFoldersPath(this Session session)
        {
            Dictionary<string, string[]> folders = new Dictionary<string, string[]>();
            string strAZServiceType = "AZDBExplorerSvcs.Main";
            JObject column = new JObject();
            column["FolderOID"] = "0";
            // The root OID, depth and AllFolders flag are sent as given; folders missing from the
            // reply get no dictionary entry.
            column["Depth"] = "10";
            column["AllFolders"] = "-1";
            string message = ExplorerServiceMessageCreator.createGetSubFoldersMessage(column);

            StringBuilder response = new StringBuilder();

            session.postRequest(strAZServiceType, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_SUBFOLDERS).ToString(), message, response);
            XElement elements = XElement.Parse(response.ToString());

            foreach (XElement folder in elements.Elements())
            {
                UpdateFolderDict(folders, folder, "", ""); //we receive the full tree, we just create the paths
            }

            return folders;
        }
        /// <summary>
        /// Depth-first walk over the tree. A top folder "A" with OID 5 and a child "B" with OID 7
        /// yield 5 → ["\A", ",5"] and 7 → ["\A\B", ",5,7"].
        /// </summary>
        private static void UpdateFolderDict(Dictionary<string, string[]> folders, XElement xElement, string parentoid, string parentPath)
        {
            string path = parentPath + "\\" + xElement.Attribute("Name").Value;
            string oid = xElement.Attribute("OID").Value;
            string oidpath = parentoid + "," + oid;
            string[] dictEntry = new string[] { path, oidpath };
            // Dictionary.Add throws ArgumentException if the same folder OID appears twice in the
            // tree.
            folders.Add(oid, dictEntry);
            if (xElement.HasElements)
            {
                foreach (XElement elem in xElement.Elements())
                {
                    UpdateFolderDict(folders, elem, oidpath, path);
                }
            }

        }
        #endregion

        #region Seach Objects For Doc
        /// <summary>
        /// Searches the document hierarchy for documents whose name, or non-Current status,
        /// contains the text, and merges in datasheets found by status. Each match becomes one
        /// entry per status, or one plain entry, under "All Documents" plus the names of its parent
        /// elements. File elements whose names match are appended under "All Documents\Other
        /// Files".
        /// </summary>
        public static void SearchObjectsForDoc(this Session session, string strCommand, StringBuilder response)
        {
            string strAZServiceType = "AZDBExplorerSvcs.Main";
            JObject column = new JObject();
            string message = ExplorerServiceMessageCreator.createGetDocumentHierarchy(column);
            session.postRequest(strAZServiceType, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_DOCUMENT_HIERARCHY).ToString(), message, response);
            XElement elements = XElement.Parse(response.ToString());

            List<ABEObj> lstObjects = new List<ABEObj>();
            IEnumerable<XElement> documents = elements.Descendants("Document");

            string foundOids = "";
            foreach (XElement doc in documents)
            {
                string docName = doc.Attribute("Name").Value;
                string docStatus = doc.Attribute("Status").Value;
                // A document matches by name in any status, or by status when that status is not
                // Current; "sub" matches both a document named Substation and a Submitted one.
                if (docName.ToLower().IndexOf(strCommand.ToLower()) > -1 ||
                    (docStatus != "Current" && docStatus.ToLower().IndexOf(strCommand.ToLower()) > -1))
                {
                    foundOids += doc.Attribute("OID").Value + ",";
                }
            }


            //search datasheets by status

            string dsOFI = searchDatasheetsByStatus(session, strCommand);
            var dsOFIArr = dsOFI.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            var foundOidsArr = foundOids.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            List<string> dsOIDs = new List<string>();
            foreach (var d in foundOidsArr)
            {
                dsOIDs.Add(d);
            }
            foreach (var d in dsOFIArr)
            {
                if (!dsOIDs.Contains(d))
                {
                    dsOIDs.Add(d);
                }
            }

            // Joined without a trailing comma, ready for getObjectsStatusAndFolders.
            foundOids = string.Join(",", dsOIDs.ToArray());

            string[] dsStatuses = { "Submitted", "Checked", "Issued" };
            string foundDSStatusCrit = "";
            foreach (var dsStat in dsStatuses)
            {
                // Uses the same status criterion rule as the folder search: text longer than two
                // characters, first matching status wins.
                if (strCommand.Length > 2 && dsStat.ToLower().IndexOf(strCommand.ToLower()) > -1)
                {
                    foundDSStatusCrit = dsStat;
                    break;
                }
            }

            if (foundOids != "")
            {
                string folderAttributeValues = session.getObjectsStatusAndFolders(foundOids);
                string[] oidsArr = foundOids.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                List<DatasheetAttribute> attributes = session.constructDatasheetAttrDictionary(folderAttributeValues);

                // The hierarchy is walked again instead of the matched list, so a document listed
                // under several parents yields entries for each place. OIDs found only by the
                // datasheet status search but absent from the hierarchy produce no entry.
                foreach (var doc in elements.Descendants("Document"))
                {
                    ABEObj nObj;
                    string name = doc.Attribute("Name").Value;
                    string docOid = doc.Attribute("OID").Value;
                    if (!oidsArr.Contains(docOid))
                    {
                        continue;
                    }
                    string fPath = "";
                    string fPathOids = "";
                    XElement parEl = doc.Parent;

                    // Element names, not attributes, form the path. A Document under Datasheets
                    // under All gives "All Documents\Datasheets" and FolderOIDs ",," plus the OID.
                    while (parEl.Name != "All")
                    {
                        fPath = "\\" + parEl.Name + fPath;
                        fPathOids += ",";
                        parEl = parEl.Parent;
                    }

                    var statusEntry = attributes.FirstOrDefault(d => d.OID == docOid);
                    if (statusEntry != null && statusEntry.Status != "")
                    {
                        string status = statusEntry.Status;
                        foreach (var stat in status.Split(','))
                        {
                            if (!string.IsNullOrEmpty(foundDSStatusCrit) && foundDSStatusCrit != stat)
                            {
                                continue;
                            }

                            nObj = new ABEObj();
                            // Non-Current statuses prefix the name, as in "[Checked] Pump";
                            // Current keeps the bare name.
                            nObj.KnownName = stat != "Current" ? $"[{stat}] {name}" : name;
                            nObj.OID = docOid;
                            nObj.FolderPath = "All Documents" + fPath;
                            nObj.FolderOIDs = fPathOids + "," + docOid;

                            lstObjects.Add(nObj);
                        }
                    }
                    else
                    {
                        nObj = new ABEObj();
                        nObj.KnownName = name;
                        nObj.OID = docOid;
                        nObj.FolderPath = "All Documents" + fPath;
                        nObj.FolderOIDs = fPathOids + "," + docOid;

                        lstObjects.Add(nObj);
                    }

                }
            }

            //search files

            foreach (var file in elements.Descendants("File"))
            {
                // Files match by name only, regardless of any status criterion. All of them share
                // the fixed Other Files path with FolderOIDs ",," plus the OID.
                string name = file.Attribute("Name").Value;
                if (name.ToLower().IndexOf(strCommand.ToLower()) < 0)
                {
                    continue;
                }
                string fileOid = file.Attribute("OID").Value;

                ABEObj nObj = new ABEObj();
                nObj.KnownName = name;
                nObj.OID = fileOid;
                string fPath = "\\Other Files";
                string fPathOids = ",";
                nObj.FolderPath = "All Documents" + fPath;
                nObj.FolderOIDs = fPathOids + "," + fileOid;

                lstObjects.Add(nObj);
            }

            response.Clear().Append(XmlExtension.ToXml<List<ABEObj>>(lstObjects));
        }
        #endregion

        /// <summary>
        /// Gathers every unfiled OID from the folder hierarchy and the per-class helpers and
        /// fetches their properties in one request. It replies with JSON holding an HTML table of
        /// those objects and a JSON array of their basic properties.
        /// </summary>
        public static void GetUnfiledObjects(this Session session, string userName, string AZServiceType, string command, StringBuilder response)
        {
            // Must be reset before the helpers below, which fill this thread's list that
            // constructGetUnfiledObjectsResponse reads.
            DSsAttributes = new List<DatasheetAttribute>();
            session.postRequest(AZServiceType, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_FOLDER_HIERARCHY).ToString(), command, response);
            XElement foldTree = XElement.Parse(response.ToString());
            IEnumerable<XElement> allObjs = foldTree.Descendants("Object").Where(o => o.Attribute("InFolder").Value == "0");

            string returnString = string.Empty;

            foreach (var obj in allObjs)
            {
                returnString += "," + obj.Attribute("OID").Value;
            }

            returnString += getUnfiledFileOIDs(session);
            returnString += getUnfiledBridgeOIDs(session);
            returnString += getUnfiledDatasheetOIDs(session);
            returnString += getUnfiledDiagramOIDs(session);
            returnString += getUnfiledStreamOIDs(session);
            // The pieces all start with a comma, so only the first one needs removing: ",12,34"
            // becomes "12,34".
            returnString = string.IsNullOrEmpty(returnString) ? string.Empty : returnString.Substring(1); //clear first commma

            string htmlString = string.Empty;
            if (!string.IsNullOrEmpty(returnString))
            {
                // All OIDs go into one properties request as a comma list, for example
                // MultipleOIDs="12,34".
                string dataForReq = "<GetObjectProperties MultipleOIDs=\"" + returnString + "\" />";
                response.Clear();
                String moduleName = "AZDBExplorerSvcs.Main";
                session.postRequest(moduleName, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_OBJECT_PROPERTIES).ToString(), dataForReq, response);
                // The same properties reply feeds both the JSON item list and the HTML table.
                // returnString is replaced by the JSON array here.
                returnString = getUnfiledObjectsList(session, returnString, response.ToString());
                htmlString = constructGetUnfiledObjectsResponse(session, response.ToString());
            }

            // With no unfiled objects, both the HTML and the item list are empty and FolderItems
            // becomes "".
            response.Clear().Append(constructJSONFromHTML(htmlString, returnString));
        }

        /// <summary>
        /// Lists every File object, then asks for their Folders attribute in one multi-object
        /// request. It returns the OIDs whose first case lacks that attribute, as ",a,b", or an
        /// empty string when there are no files.
        /// </summary>
        private static string getUnfiledFileOIDs(Session session)
        {
            StringBuilder res = new StringBuilder();
            string moduleName = "AZDBGenericSvcs.Main";
            JObject filter = new JObject();
            filter.Add("FilterClass", "File");

            string dataForReq = GenericServiceMessageCreator.createListObjects(filter);

            session.postRequest(moduleName, ((int)GenericServiceMessageType.MSG_GENERIC_LIST_BY_CLASS).ToString(), dataForReq, res);

            XElement xres = XElement.Parse(res.ToString());
            string oids = string.Empty;
            string returnString = string.Empty;
            foreach (var xel in xres.Elements("Object"))
            {
                oids += "," + xel.Attribute("OID").Value;
            }

            if (string.IsNullOrEmpty(oids))
            {
                return string.Empty;
            }

            // Drops the leading comma so the OID list can go into MultipleOIDs.
            oids = oids.Substring(1);

            moduleName = "AZDBExplorerSvcs.Main";
            MessageInformation mSpecifications = new MessageInformation();
            JObject parameters = new JObject();
            // Only the Folders attribute is asked for, across all cases, with associations and
            // deprecated items included.
            parameters.Add("AllCases", "1");
            parameters.Add("AllAttributes", "0");
            parameters.Add("IncludeAssociations", "1");
            parameters.Add("IncludeSystem", "0");
            parameters.Add("IncludeDeprecated", "1");
            parameters.Add("ForceAttributeView", "0");
            parameters.Add("SpecificAttributes", "Folders");
            parameters.Add("MultipleOIDs", oids);
            mSpecifications.Parameters = parameters;
            dataForReq = ExplorerServiceMessageCreator.createGetMultipleObjectAttributesMessage(mSpecifications);
            res.Clear();
            session.postRequest(moduleName, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_MULTIPLE_ATTRIBUTES).ToString(), dataForReq, res);

            XElement getAttrResult = XElement.Parse(res.ToString());

            foreach (XElement file in getAttrResult.Elements("Attributes"))
            {
                var caseProps = file.Element("Case").Elements();
                // An object counts as unfiled when its first Case has no Folders attribute. The
                // leading comma stays in the result so callers can append it directly.
                XElement folders = caseProps.FirstOrDefault(a => a.Attribute("Name").Value == "Folders");
                if (folders == null)
                {
                    string objOID = file.Attribute("OID").Value;
                    returnString += "," + objOID;
                }
            }
            return returnString;
        }

        /// <summary>
        /// Same two-step check as getUnfiledFileOIDs, applied to Bridge objects.
        /// </summary>
        private static string getUnfiledBridgeOIDs(Session session)
        {
            StringBuilder res = new StringBuilder();
            string moduleName = "AZDBGenericSvcs.Main";
            JObject filter = new JObject();
            filter.Add("FilterClass", "Bridge");

            string dataForReq = GenericServiceMessageCreator.createListObjects(filter);

            session.postRequest(moduleName, ((int)GenericServiceMessageType.MSG_GENERIC_LIST_BY_CLASS).ToString(), dataForReq, res);

            XElement xres = XElement.Parse(res.ToString());
            string oids = string.Empty;
            string returnString = string.Empty;
            foreach (var xel in xres.Elements("Object"))
            {
                oids += "," + xel.Attribute("OID").Value;
            }

            if (string.IsNullOrEmpty(oids))
            {
                return string.Empty;
            }

            oids = oids.Substring(1);

            moduleName = "AZDBExplorerSvcs.Main";
            MessageInformation mSpecifications = new MessageInformation();
            JObject parameters = new JObject();
            parameters.Add("AllCases", "1");
            parameters.Add("AllAttributes", "0");
            parameters.Add("IncludeAssociations", "1");
            parameters.Add("IncludeSystem", "0");
            parameters.Add("IncludeDeprecated", "1");
            parameters.Add("ForceAttributeView", "0");
            parameters.Add("SpecificAttributes", "Folders");
            parameters.Add("MultipleOIDs", oids);
            mSpecifications.Parameters = parameters;
            dataForReq = ExplorerServiceMessageCreator.createGetMultipleObjectAttributesMessage(mSpecifications);
            res.Clear();
            session.postRequest(moduleName, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_MULTIPLE_ATTRIBUTES).ToString(), dataForReq, res);

            XElement getAttrResult = XElement.Parse(res.ToString());

            foreach (XElement file in getAttrResult.Elements("Attributes"))
            {
                var caseProps = file.Element("Case").Elements();
                XElement folders = caseProps.FirstOrDefault(a => a.Attribute("Name").Value == "Folders");
                if (folders == null)
                {
                    string objOID = file.Attribute("OID").Value;
                    returnString += "," + objOID;
                }
            }
            return returnString;
        }

        /// <summary>
        /// Same two-step check for Datasheet objects. For each unfiled one it also records status
        /// text and case name in this thread's DSsAttributes for the HTML table.
        /// </summary>
        private static string getUnfiledDatasheetOIDs(Session session)
        {
            StringBuilder res = new StringBuilder();
            string moduleName = "AZDBGenericSvcs.Main";
            JObject filter = new JObject();
            filter.Add("FilterClass", "Datasheet");

            string dataForReq = GenericServiceMessageCreator.createListObjects(filter);

            session.postRequest(moduleName, ((int)GenericServiceMessageType.MSG_GENERIC_LIST_BY_CLASS).ToString(), dataForReq, res);

            XElement xres = XElement.Parse(res.ToString());
            string oids = string.Empty;
            string returnString = string.Empty;
            foreach (var xel in xres.Elements("Object"))
            {
                oids += "," + xel.Attribute("OID").Value;
            }

            if (string.IsNullOrEmpty(oids))
            {
                return string.Empty;
            }

            oids = oids.Substring(1);

            moduleName = "AZDBExplorerSvcs.Main";
            MessageInformation mSpecifications = new MessageInformation();
            JObject parameters = new JObject();
            parameters.Add("AllCases", "1");
            parameters.Add("AllAttributes", "0");
            parameters.Add("IncludeAssociations", "1");
            parameters.Add("IncludeSystem", "0");
            parameters.Add("IncludeDeprecated", "1");
            parameters.Add("ForceAttributeView", "0");
            // Status, LastIssuedDate and CaseName are requested alongside Folders so that the
            // table can show them.
            parameters.Add("SpecificAttributes", "Folders,Status,LastIssuedDate,CaseName");
            parameters.Add("MultipleOIDs", oids);
            mSpecifications.Parameters = parameters;
            dataForReq = ExplorerServiceMessageCreator.createGetMultipleObjectAttributesMessage(mSpecifications);
            res.Clear();
            session.postRequest(moduleName, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_MULTIPLE_ATTRIBUTES).ToString(), dataForReq, res);

            XElement getAttrResult = XElement.Parse(res.ToString());

            foreach (XElement file in getAttrResult.Elements("Attributes"))
            {
                var caseProps = file.Element("Case").Elements();
                XElement folders = caseProps.FirstOrDefault(a => a.Attribute("Name").Value == "Folders");
                if (folders == null)
                {
                    DatasheetAttribute dsInfo = new DatasheetAttribute();
                    string objOID = file.Attribute("OID").Value;
                    returnString += "," + objOID;

                    string statusString = "";
                    XElement status = caseProps.FirstOrDefault(a => a.Attribute("Name").Value == "Status");
                    if (status != null && status.Element("Integer") != null)
                    {
                        statusString = status.Element("Integer").Attribute("Data").Value;
                        // Status 1 maps to "Current", 2 to "Current,Submitted" and 3 to
                        // "Current,Checked". Any other number is kept as its raw text.
                        if (statusString == "1")
                        {
                            statusString = "Current";
                        }
                        else if (statusString == "2")
                        {
                            statusString = "Current,Submitted";
                        }
                        else if (statusString == "3")
                        {
                            statusString = "Current,Checked";
                        }
                    }

                    XElement hasBeenIssued = caseProps.FirstOrDefault(a => a.Attribute("Name").Value == "LastIssuedDate");
                    if (hasBeenIssued != null && hasBeenIssued.Element("Date") != null)
                    {
                        // A LastIssuedDate with a Date child appends Issued, so status 2 with an
                        // issue date gives "Current,Submitted,Issued".
                        statusString += ",Issued";
                    }

                    XElement caseNameElem = caseProps.FirstOrDefault(a => a.Attribute("Name").Value == "CaseName");
                    // The fallback case name is stored in entity-escaped form.
                    string caseName = "&lt;Unknown&gt;";
                    if (caseNameElem != null && caseNameElem.Element("String") != null && caseNameElem.Element("String").Attribute("Data") != null)
                    {
                        caseName = caseNameElem.Element("String").Attribute("Data").Value;
                    }
                    dsInfo.OID = objOID;
                    dsInfo.Status = statusString;
                    dsInfo.Case = caseName;

                    // Entries go into the list that constructGetUnfiledObjectsResponse reads later
                    // on the same thread.
                    if (!DSsAttributes.Contains(dsInfo))
                    {
                        DSsAttributes.Add(dsInfo);
                    }
                }
            }
            return returnString;
        }

        /// <summary>
        /// Lists all diagrams, skips those with Status 0 and groups the rest by DocumentId, joining
        /// their statuses. It then keeps the documents with no Folders attribute and adds their
        /// details to DSsAttributes. It returns ",oid,oid", or an empty string when no diagram
        /// qualifies.
        /// </summary>
        private static string getUnfiledDiagramOIDs(Session session)
        {
            StringBuilder queryResult = new StringBuilder();
            string moduleName = "AZDBDatasheetSvcs.Main";
            string dataForReq = string.Empty;
            session.postRequest(moduleName, ((int)DatasheetServiceMessageType.MSG_DS_GETALLDIAGRAMS).ToString(), dataForReq, queryResult);

            XElement xres = XElement.Parse(queryResult.ToString());
            List<string> docs = new List<string>();
            List<DatasheetAttribute> documents = new List<DatasheetAttribute>();
            string returnString = string.Empty;
            string oids = string.Empty;

            // Diagrams with Status 0 are left out entirely.
            foreach (var diagram in xres.Descendants("Diagram").Where(d => d.Attribute("Status").Value != "0"))
            {
                string docOid = diagram.Attribute("DocumentId").Value;

                if (!docs.Contains(docOid))
                {
                    docs.Add(docOid);
                }
                var stat = diagram.Attribute("Status").Value;
                // Statuses 1 to 4 map to Current, Submitted, Checked and Issued; other values stay
                // as raw text.
                if (stat == "1")
                {
                    stat = "Current";
                }
                else if (stat == "2")
                {
                    stat = "Submitted";
                }
                else if (stat == "3")
                {
                    stat = "Checked";
                }
                else if (stat == "4")
                {
                    stat = "Issued";
                }
                var caseName = diagram.Attribute("Case").Value;
                var diagramClass = diagram.Attribute("DiagramClass").Value;

                // Diagrams sharing a document add to one entry. Statuses 1 and then 2 give
                // "Current,Submitted", and the first diagram's case and class are kept.
                var duplDoc = documents.FirstOrDefault(d => d.OID == docOid);
                if (duplDoc == null)
                {
                    documents.Add(new DatasheetAttribute() { OID = docOid, Status = stat, Case = caseName, Class = diagramClass });
                }
                else
                {
                    duplDoc.Status = duplDoc.Status + "," + stat;
                }
            }

            if (docs.Count < 1)
            {
                return string.Empty;
            }
            // Unlike the other helpers, the list is joined without a leading comma, so no
            // Substring is needed.
            oids = string.Join(",", docs.ToArray());
            moduleName = "AZDBExplorerSvcs.Main";
            MessageInformation mSpecifications = new MessageInformation();
            JObject parameters = new JObject();
            parameters.Add("AllCases", "1");
            parameters.Add("AllAttributes", "0");
            parameters.Add("IncludeAssociations", "1");
            parameters.Add("IncludeSystem", "0");
            parameters.Add("IncludeDeprecated", "1");
            parameters.Add("ForceAttributeView", "0");
            parameters.Add("SpecificAttributes", "Folders,Status,LastIssuedDate,CaseName");
            parameters.Add("MultipleOIDs", oids);
            mSpecifications.Parameters = parameters;
            dataForReq = ExplorerServiceMessageCreator.createGetMultipleObjectAttributesMessage(mSpecifications);
            queryResult.Clear();
            session.postRequest(moduleName, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_MULTIPLE_ATTRIBUTES).ToString(), dataForReq, queryResult);

            XElement getAttrResult = XElement.Parse(queryResult.ToString());

            foreach (XElement diagr in getAttrResult.Elements("Attributes"))
            {
                var caseProps = diagr.Element("Case").Elements();
                XElement folders = caseProps.FirstOrDefault(a => a.Attribute("Name").Value == "Folders");
                if (folders == null)
                {
                    string objOID = diagr.Attribute("OID").Value;
                    returnString += "," + objOID;

                    // Only documents found unfiled get their details added, and an entry already
                    // in the list is not added again.
                    var targDoc = documents.FirstOrDefault(d => d.OID == objOID);
                    if (targDoc != null && !DSsAttributes.Contains(targDoc))
                    {
                        DSsAttributes.Add(targDoc);
                    }
                }
            }

            return returnString;
        }

        /// <summary>
        /// Lists the objects in folder 0 under the Streams filter and keeps those with no Folders
        /// attribute. The result has the form ",oid,oid".
        /// </summary>
        private static string getUnfiledStreamOIDs(Session session)
        {
            StringBuilder queryResult = new StringBuilder();
            string moduleName = "AZDBExplorerSvcs.Main";
            // JSON.NET's parser accepts the single-quoted values and unquoted property names in
            // this literal.
            string folderIdOid = "{FolderOID: '0',Filter: 'Streams', Columns:[{ColID: '1', Type: 'DisplayName'}, { ColID: '2', Type: 'Class'}]}";

            var jsonObj = JObject.Parse(folderIdOid);
            string dataForReq = ExplorerServiceMessageCreator.createGetFolderContentsMessage(jsonObj);

            session.postRequest(moduleName, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_FOLDER_CONTENTS).ToString(), dataForReq, queryResult);

            XElement xres = XElement.Parse(queryResult.ToString());
            string oids = string.Empty;
            string returnString = string.Empty;
            // Descendants finds Object elements at any depth of the folder-contents reply, not
            // only direct children.
            foreach (var xel in xres.Descendants("Object"))
            {
                oids += "," + xel.Attribute("OID").Value;
            }

            if (string.IsNullOrEmpty(oids))
            {
                return string.Empty;
            }

            oids = oids.Substring(1);
            moduleName = "AZDBExplorerSvcs.Main";
            MessageInformation mSpecifications = new MessageInformation();
            JObject parameters = new JObject();
            parameters.Add("AllCases", "1");
            parameters.Add("AllAttributes", "0");
            parameters.Add("IncludeAssociations", "1");
            parameters.Add("IncludeSystem", "0");
            parameters.Add("IncludeDeprecated", "1");
            parameters.Add("ForceAttributeView", "0");
            parameters.Add("SpecificAttributes", "Folders");
            parameters.Add("MultipleOIDs", oids);
            mSpecifications.Parameters = parameters;
            dataForReq = ExplorerServiceMessageCreator.createGetMultipleObjectAttributesMessage(mSpecifications);
            queryResult.Clear();
            session.postRequest(moduleName, ((int)ExplorerServiceMessageType.MSG_EXPLORER_GET_MULTIPLE_ATTRIBUTES).ToString(), dataForReq, queryResult);

            XElement getAttrResult = XElement.Parse(queryResult.ToString());

            foreach (XElement stream in getAttrResult.Elements("Attributes"))
            {
                var caseProps = stream.Element("Case").Elements();
                XElement folders = caseProps.FirstOrDefault(a => a.Attribute("Name").Value == "Folders");
                if (folders == null)
                {
                    string objOID = stream.Attribute("OID").Value;
                    returnString += "," + objOID;
                }
            }
            return returnString;
        }


        /// <summary>
        /// Maps each Properties element to a FolderObject and serializes the list with
        /// JavaScriptSerializer into a JSON array. Any property that is missing becomes an empty
        /// string.
        /// </summary>
        private static string getUnfiledObjectsList(Session session, string oids, string message)
        {
            XElement getAttrResult = XElement.Parse(message);
            List<FolderObject> values = new List<FolderObject>();
            foreach (XElement obj in getAttrResult.Elements("Properties"))
            {
                FolderObject fObj = new FolderObject();

                var caseProps = obj.Elements("Property");
                XElement pName = caseProps.FirstOrDefault(p => p.Attribute("Name").Value == "Name");
                // DataType takes the Name property, and ClassDisplayName repeats Class unchanged.
                fObj.DataType = pName == null ? "" : pName.Attribute("Value").Value;

                pName = caseProps.FirstOrDefault(p => p.Attribute("Name").Value == "Class");
                fObj.Class = pName == null ? "" : pName.Attribute("Value").Value;
                fObj.ClassDisplayName = fObj.Class;
                pName = caseProps.FirstOrDefault(p => p.Attribute("Name").Value == "OID");
                fObj.OID = pName == null ? "" : pName.Attribute("Value").Value;

                pName = caseProps.FirstOrDefault(p => p.Attribute("Name").Value == "DisplayName");
                fObj.Name = pName == null ? "" : pName.Attribute("Value").Value;
                pName = caseProps.FirstOrDefault(p => p.Attribute("Name").Value == "IsShared");

                fObj.IsShared = pName == null ? "" : pName.Attribute("Value").Value;
                values.Add(fObj);
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The array is inserted into the reply as the raw FolderItems value.
            return serializer.Serialize(values);
        }

        /// <summary>
        /// Renders the properties reply as a single-line HTML table with id table_unfiled. The
        /// header holds a checkbox, Open and four named columns. Datasheets and diagram classes
        /// that have details in DSsAttributes get one row per status. Every other object gets one
        /// row with an empty status. The markup is minified so it can sit inside a JSON string.
        /// </summary>
        private static string constructGetUnfiledObjectsResponse(Session session, string serverResponse)
        {
            XElement getAttrResult = XElement.Parse(serverResponse);
            IEnumerable<XElement> propertys = getAttrResult.Elements("Properties");
            string tableId = "unfiled";
            StringWriter sW = new StringWriter();
            string[] dimms = { "DisplayName", "Class", "Case_Name", "Status" };

            using (HtmlTextWriter tW = new HtmlTextWriter(sW, string.Empty))
            {
                // An empty NewLine and zero indent keep the markup on one line; minifyReplacements
                // removes the remaining gaps between tags.
                tW.NewLine = "";
                tW.Indent = 0;

                // HtmlTextWriter attaches queued attributes and styles to the next RenderBeginTag,
                // so each AddAttribute must come before the tag it belongs to.
                tW.AddAttribute(HtmlTextWriterAttribute.Class, "explorerTable");
                tW.AddAttribute(HtmlTextWriterAttribute.Id, "table_" + tableId);
                tW.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
                tW.AddStyleAttribute(HtmlTextWriterStyle.BorderCollapse, "collapse");
                tW.AddStyleAttribute(HtmlTextWriterStyle.Display, "table");
                tW.RenderBeginTag(HtmlTextWriterTag.Table);
                tW.RenderBeginTag(HtmlTextWriterTag.Thead);
                tW.AddAttribute(HtmlTextWriterAttribute.Class, "tableHead");
                tW.RenderBeginTag(HtmlTextWriterTag.Tr);

                tW.AddStyleAttribute("max-width", "69px");
                tW.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                tW.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "center");
                tW.RenderBeginTag(HtmlTextWriterTag.Th);
                tW.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Checkbox_Off.svg");
                tW.RenderBeginTag(HtmlTextWriterTag.Img);
                tW.RenderEndTag();
                tW.RenderEndTag();

                tW.AddAttribute(HtmlTextWriterAttribute.Id, "content_DatasheetLaunch");
                tW.AddAttribute(HtmlTextWriterAttribute.Class, "dsLaunch");
                tW.AddStyleAttribute("max-width", "69px");
                tW.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "center");

                tW.RenderBeginTag(HtmlTextWriterTag.Th);
                tW.Write("Open");
                tW.RenderEndTag();
                // Underscores become spaces in the header text, so Case_Name shows as "Case Name".
                // The id keeps the underscore, as in content_Case_Name.
                foreach (string d in dimms)
                {
                    tW.AddAttribute(HtmlTextWriterAttribute.Id, "content_" + d);
                    tW.RenderBeginTag(HtmlTextWriterTag.Th);
                    tW.Write(d.Replace("_", " "));
                    tW.RenderEndTag();
                }

                tW.RenderEndTag(); // </TR>
                tW.RenderEndTag(); // </THead>
                tW.RenderBeginTag(HtmlTextWriterTag.Tbody);

                foreach (XElement obj in propertys)
                {
                    var attribs = obj.Elements("Property");
                    XElement pName = attribs.FirstOrDefault(p => p.Attribute("Name").Value == "Class");
                    String cls = pName == null ? "" : pName.Attribute("Value").Value;
                    pName = attribs.FirstOrDefault(p => p.Attribute("Name").Value == "Name");
                    String objClass = pName == null ? "" : pName.Attribute("Value").Value;
                    pName = attribs.FirstOrDefault(p => p.Attribute("Name").Value == "OID");
                    String objOID = pName == null ? "" : pName.Attribute("Value").Value;
                    pName = attribs.FirstOrDefault(p => p.Attribute("Name").Value == "DisplayName");
                    String objDisplayName = pName == null ? "" : pName.Attribute("Value").Value;

                    pName = attribs.FirstOrDefault(p => p.Attribute("Name").Value == "Governing Case");
                    String caseName = pName == null ? "" : pName.Attribute("Value").Value;

                    // Reads the list filled by getUnfiledDatasheetOIDs and getUnfiledDiagramOIDs,
                    // so it must run after them on the same thread.
                    DatasheetAttribute detls = DSsAttributes.FirstOrDefault(d => d.OID == objOID);
                    // A status such as "Current,Submitted" produces two datasheet rows with the
                    // same id_ OID, each with an Open icon cell and one status.
                    if (cls == "Datasheet" && detls != null)
                    {

                        var statuses = detls.Status;
                        foreach (var stat in statuses.Split(','))
                        {
                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "explorerEntry tableClass_Datasheet");
                            tW.AddAttribute(HtmlTextWriterAttribute.Id, "id_" + objOID);
                            tW.RenderBeginTag(HtmlTextWriterTag.Tr);
                            tW.AddStyleAttribute(HtmlTextWriterStyle.Width, "37px");
                            tW.AddStyleAttribute("min-width", "25px");
                            tW.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                            tW.RenderBeginTag(HtmlTextWriterTag.Td);
                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "explorerCheckbox");
                            tW.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Checkbox_Off.svg");
                            tW.RenderBeginTag(HtmlTextWriterTag.Img);
                            tW.RenderEndTag();
                            tW.RenderEndTag();
                            //portion for launching datasheet
                            tW.RenderBeginTag(HtmlTextWriterTag.Td);
                            tW.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Open.svg");
                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "launchDS");
                            tW.RenderBeginTag(HtmlTextWriterTag.Img);
                            tW.RenderEndTag();
                            tW.RenderEndTag();


                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "DisplayName");
                            tW.RenderBeginTag(HtmlTextWriterTag.Td);
                            objDisplayName = session.escapeSpecialCharacters(objDisplayName);
                            tW.Write(objDisplayName);
                            tW.RenderEndTag();

                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "Class");
                            tW.AddAttribute("ClassName", cls);
                            tW.RenderBeginTag(HtmlTextWriterTag.Td);
                            tW.Write(cls);
                            tW.RenderEndTag();

                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "Case_Name");
                            tW.RenderBeginTag(HtmlTextWriterTag.Td);
                            // The case name comes from the stored details and is passed through
                            // escapeSpecialCharacters, because Write emits text as given.
                            tW.Write(session.escapeSpecialCharacters(detls.Case));
                            tW.RenderEndTag();

                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "Status");
                            tW.RenderBeginTag(HtmlTextWriterTag.Td);
                            tW.Write(stat);
                            tW.RenderEndTag();
                            tW.RenderEndTag();
                        }
                    }
                    else if ((cls == "PFD" || cls == "SimDiagram" || cls == "PPID" || cls == "UFD" || cls == "PlotPlan" || cls == "Diagram") && detls != null)
                    {
                        // Diagram classes get one row per status like datasheets, but with no Open
                        // cell. The class shown comes from the diagram details when set, otherwise
                        // from the Class property.
                        var statuses = detls.Status;
                        foreach (var stat in statuses.Split(','))
                        {
                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "explorerEntry tableClass_Diagram");
                            tW.AddAttribute(HtmlTextWriterAttribute.Id, "id_" + objOID);
                            tW.RenderBeginTag(HtmlTextWriterTag.Tr);
                            tW.AddStyleAttribute(HtmlTextWriterStyle.Width, "37px");
                            tW.AddStyleAttribute("min-width", "25px");
                            tW.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                            tW.RenderBeginTag(HtmlTextWriterTag.Td);
                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "explorerCheckbox");
                            tW.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Checkbox_Off.svg");
                            tW.RenderBeginTag(HtmlTextWriterTag.Img);
                            tW.RenderEndTag();
                            tW.RenderEndTag();

                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "DisplayName");
                            tW.RenderBeginTag(HtmlTextWriterTag.Td);
                            objDisplayName = session.escapeSpecialCharacters(objDisplayName);
                            tW.Write(objDisplayName);
                            tW.RenderEndTag();

                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "Class");
                            tW.AddAttribute("ClassName", string.IsNullOrEmpty(detls.Class) ? cls : detls.Class);
                            tW.RenderBeginTag(HtmlTextWriterTag.Td);
                            tW.Write(string.IsNullOrEmpty(detls.Class) ? cls : detls.Class);
                            tW.RenderEndTag();

                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "Case_Name");
                            tW.RenderBeginTag(HtmlTextWriterTag.Td);
                            tW.Write(session.escapeSpecialCharacters(detls.Case));
                            tW.RenderEndTag();

                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "Status");
                            tW.RenderBeginTag(HtmlTextWriterTag.Td);
                            tW.Write(stat);
                            tW.RenderEndTag();
                            tW.RenderEndTag();
                        }
                    }
                    else
                    {
                        // Folders keep their class in the row's CSS class. Bridges are shown as
                        // File, and every other class, including a datasheet without details, is
                        // shown as Equipment.
                        if (cls == "Folder" || cls == "File" || cls == "Bridge")
                        {
                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "explorerEntry tableClass_" + (cls == "Bridge" ? "File" : cls));
                        }
                        else
                        {
                            tW.AddAttribute(HtmlTextWriterAttribute.Class, "explorerEntry tableClass_Equipment");
                        }
                        tW.AddAttribute(HtmlTextWriterAttribute.Id, "id_" + objOID);
                        tW.RenderBeginTag(HtmlTextWriterTag.Tr);
                        tW.AddStyleAttribute(HtmlTextWriterStyle.Width, "37px");
                        tW.AddStyleAttribute("min-width", "25px");
                        tW.AddStyleAttribute(HtmlTextWriterStyle.Height, "30px");
                        tW.RenderBeginTag(HtmlTextWriterTag.Td);
                        tW.AddAttribute(HtmlTextWriterAttribute.Class, "explorerCheckbox");
                        tW.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/Checkbox_Off.svg");
                        tW.RenderBeginTag(HtmlTextWriterTag.Img);
                        tW.RenderEndTag();
                        tW.RenderEndTag();
                        tW.AddAttribute(HtmlTextWriterAttribute.Class, "DisplayName");
                        tW.RenderBeginTag(HtmlTextWriterTag.Td);

                        tW.RenderBeginTag(HtmlTextWriterTag.Span);
                        objDisplayName = session.escapeSpecialCharacters(objDisplayName);
                        tW.Write(objDisplayName);
                        tW.RenderEndTag();
                        tW.RenderEndTag();

                        tW.AddAttribute(HtmlTextWriterAttribute.Class, "Class");
                        // ClassName carries the Name property, while the cell text shows the Class
                        // property.
                        tW.AddAttribute("ClassName", objClass);
                        tW.RenderBeginTag(HtmlTextWriterTag.Td);
                        tW.Write(cls);
                        tW.RenderEndTag();

                        tW.AddAttribute(HtmlTextWriterAttribute.Class, "Case_Name");
                        tW.RenderBeginTag(HtmlTextWriterTag.Td);
                        // The case comes from the Governing Case property, and the status cell is
                        // left empty for these rows.
                        tW.Write(caseName);
                        tW.RenderEndTag();

                        tW.AddAttribute(HtmlTextWriterAttribute.Class, "Status");
                        tW.RenderBeginTag(HtmlTextWriterTag.Td);
                        tW.RenderEndTag();
                        tW.RenderEndTag();
                    }

                }
                tW.RenderEndTag(); // </TBody>
                tW.RenderEndTag(); // </Table>
            }
            // The quote escaping here is what lets constructJSONFromHTML embed the table in a JSON
            // string.
            return XmlExtension.MinifyXml(sW.ToString(), minifyReplacements);
        }


        /// <summary>
        /// Builds the reply by concatenation, for example { "htmlString":"&lt;table ...&gt;",
        /// "optimized":true, "FolderItems":[{...}] }. html must already have its quotes escaped.
        /// folderContents is inserted raw as a JSON array, and an empty value becomes the empty
        /// string "".
        /// </summary>
        private static string constructJSONFromHTML(string html, string folderContents)
        {
            if (string.IsNullOrEmpty(folderContents))
            {
                return "{ \"htmlString\":\"" + html + "\", \"optimized\":true, \"FolderItems\":\"\" }";
            }
            else
            {
                return "{ \"htmlString\":\"" + html + "\", \"optimized\":true, \"FolderItems\":" + folderContents + " }";
            }
        }
    }
}
