using System.IO;
using System.Linq;
using System.Xml.Linq;
using Bravilio.ixreRio.Service.ABE;

namespace Bravilio.ixreRio.ABE.Messaging.AddIns
{
    /// <summary>
    /// Moves files and packages that the workspace server sends in its replies to the web
    /// download folder (WorkspaceLibraries\webdownload, served as /download/), and back.
    /// </summary>
    public static class FileServiceAddIn
    {
        private const string DownloadURL = "/download/";

        internal static string WorkFolder
        {
            get { return Path.Combine(ABEEnvironment.GetBasicEngineeringFolder(""), "WorkspaceLibraries", "webdownload"); }
        }

        private static string PackagesFolder
        {
            get { return Path.Combine(ABEEnvironment.GetBasicEngineeringFolder(""), "WorkspaceLibraries", "Packages"); }
        }

        /// <summary>
        /// A reply that carries a file's content (the text of its element with a FileName) is
        /// written to the download folder; the element keeps its attributes and gets the file's
        /// Url in place of the content.
        /// </summary>
        public static string AnalizeResponse(string response)
        {
            XElement root = XElement.Parse(response);
            XElement file = root.DescendantsAndSelf().FirstOrDefault(e => e.Attribute("FileName") != null && !e.HasElements);
            if (file == null)
                return response;
            string fileName = Path.GetFileName(file.Attribute("FileName").Value);
            Directory.CreateDirectory(WorkFolder);
            File.WriteAllText(Path.Combine(WorkFolder, fileName), file.Value);
            file.Value = string.Empty;
            file.SetAttributeValue("Url", DownloadURL + fileName);
            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Makes every package of the workspace libraries downloadable.
        /// </summary>
        public static void CopyPackages()
        {
            if (!Directory.Exists(PackagesFolder))
                return;
            Directory.CreateDirectory(WorkFolder);
            foreach (string package in Directory.GetFiles(PackagesFolder))
                File.Copy(package, Path.Combine(WorkFolder, Path.GetFileName(package)), true);
        }

        /// <summary>
        /// Writes an exported package to the download folder and to the packages folder.
        /// </summary>
        public static void WritePackage(string fileName, string content)
        {
            string name = Path.GetFileName(fileName);
            Directory.CreateDirectory(WorkFolder);
            Directory.CreateDirectory(PackagesFolder);
            File.WriteAllText(Path.Combine(WorkFolder, name), content);
            File.WriteAllText(Path.Combine(PackagesFolder, name), content);
        }
    }
}
