/*
 * Libraries runs a preparation script once per test run and hands out subfolders of the
 * WorkspaceLibraries folder. ExportTests uses those folders to check that each export method
 * writes its file into the download folder. The script is found by walking up from the test
 * binaries' folder until stubs/prepare-folders.sh exists. The second test checks that
 * DatasheetHelp.Parse reads a complete message and throws on a cut-off one.
 */
using System;
using System.Diagnostics;
using System.IO;
using Bravilio.ixreRio.Service.ABE;
using Bravilio.ixreRio.Service.ABE.ShowDatasheet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceAdapter.Tests
{
    /// <summary>
    /// The WorkspaceLibraries folders of the Basic Engineering folder, prepared once per run by
    /// stubs/prepare-folders.sh (folders and the sample datasheet templates).
    /// </summary>
    internal static class Libraries
    {
        /// <summary>
        /// Lazy runs the script only once even when several tests call Prepare. Its default
        /// thread-safe mode also covers tests that run in parallel.
        /// </summary>
        private static readonly Lazy<string> folder = new Lazy<string>(() =>
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd drops a trailing separator, so that GetDirectoryName moves up to the parent
            // instead of returning the same folder.
            while (!File.Exists(Path.Combine(root, "stubs", "prepare-folders.sh")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            string be = ABEEnvironment.GetBasicEngineeringFolder("");
            // Both paths are quoted so that spaces in them survive bash's argument splitting.
            // WaitForExit makes sure the folders exist before the path is returned.
            using (Process script = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(root, "stubs", "prepare-folders.sh") + "\" \"" + be + "\"") { UseShellExecute = false }))
                script.WaitForExit();
            return Path.Combine(be, "WorkspaceLibraries");
        });

        /// <summary>
        /// Only joins the subfolder name to the prepared root. The first call is what triggers the
        /// script.
        /// </summary>
        public static string Prepare(string subFolder)
        {
            return Path.Combine(folder.Value, subFolder);
        }
    }

    public class ExportTests
    {
        private static string Export(Bus bus, string method)
        {
            // Every export asks for datasheet 201 at Status 4. The reply's Text is the path of the
            // file that was written.
            JObject reply = bus.Ask("e1", "DatasheetService", method, "<" + method + "><Datasheet DocumentId=\"201\" Status=\"4\"/></" + method + ">");
            return (string)reply["Result"]["Text"];
        }

        [Fact]
        public void EachExportWritesTheFileItsReplyNames()
        {
            string download = Libraries.Prepare("webdownload");
            // The PDF in the Templates folder is removed first, so a file from an earlier run
            // cannot satisfy the checks.
            File.Delete(Path.Combine(Libraries.Prepare("Templates"), "V-101 Datasheet.pdf"));
            using (var bus = new Bus())
            {
                bus.Open("e1");
                foreach (string method in new[] { "ExportPDFDocument", "ExportExcelDocument", "SaveDatasheet", "LaunchExcelDSEditor" })
                {
                    string path = Export(bus, method);
                    Assert.True(File.Exists(path), method + ": " + path);
                    // PDF files start with %PDF, and the other three outputs are expected to be
                    // zip based and start with PK. ReadAllText on the binary file is enough for
                    // this prefix check.
                    Assert.StartsWith(method == "ExportPDFDocument" ? "%PDF" : "PK", File.ReadAllText(path));
                    // Backslashes in the reply path become slashes and both sides are made
                    // absolute before comparing, so the file must lie under the download folder.
                    Assert.StartsWith(Path.GetFullPath(download), Path.GetFullPath(path.Replace('\\', '/')));
                    File.Delete(path);
                }
            }
        }

        [Fact]
        public void AMessageThatCannotBeParsedNeverAnswersWithAnEarlierDatasheet()
        {
            string datasheet = "<XMLMessage><ExportDocuments><Datasheet DocumentId=\"201\"><Page PageId=\"1\" Name=\"Data\"/>"
                + "<ShowStringField PageId=\"1\" FieldId=\"1\" Value=\"V-101\"/></Datasheet></ExportDocuments></XMLMessage>";
            // A complete message parses and yields its DocumentId. A cut-off message must throw,
            // and it must throw again on a second try made right after.
            Assert.Equal("201", DatasheetHelp.Parse(datasheet).DocumentId);
            Assert.ThrowsAny<Exception>(() => DatasheetHelp.Parse("<XMLMessage><ExportDocuments>"));
            Assert.ThrowsAny<Exception>(() => DatasheetHelp.Parse("<XMLMessage><ExportDocuments>"));
        }
    }
}
