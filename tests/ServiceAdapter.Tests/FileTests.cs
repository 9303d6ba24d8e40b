/*
 * Exercises FileService with two sessions: one adds, checks in, fetches and packages items, and
 * the other receives the WorkspaceUpdate that each change sends. Fetched files and exported
 * packages are expected in the webdownload library folder. The tests delete them between steps, so
 * each existence check proves that the latest call wrote the file.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceAdapter.Tests
{
    public class FileTests
    {
        [Fact]
        public void AFileAddedAndCheckedInIsFetchedToTheDownloadFolder()
        {
            string download = Libraries.Prepare("webdownload");
            using (var bus = new Bus())
            {
                bus.Open("fi1");
                bus.Open("fi2", @"PLANT\bob");
                // AddFile's reply Text is the new object's OID, and the other session gets the
                // same OID in the update's Classes.OIDS.
                string oid = (string)bus.Ask("fi1", "FileService", "AddFile", "<AddFile Name=\"fi1.txt\" FolderID=\"20\">first</AddFile>")["Result"]["Text"];
                Assert.Equal(oid, (string)bus.NextWith("WorkspaceUpdate", "fi2")["Payload"]["Result"]["Classes"]["OIDS"]);
                // Checking in new content raises the version to 2. The newline splits that content
                // into the two lines checked below.
                Assert.Equal("2", (string)bus.Ask("fi1", "FileService", "CheckinFile", "<CheckinFile OID=\"" + oid + "\">second\nline</CheckinFile>")["Result"]["CheckinFile"]["@Version"]);

                foreach (string method in new[] { "GetFile", "CheckoutFile", "GetLatestVersion" })
                {
                    // The downloaded copy is removed before each call, so every method must write
                    // it again.
                    File.Delete(Path.Combine(download, "fi1.txt"));
                    JToken file = bus.Ask("fi1", "FileService", method, "<" + method + " OID=\"" + oid + "\"/>")["Result"][method];
                    // The reply gives a URL under /download, while the file itself lands in the
                    // webdownload folder.
                    Assert.Equal("/download/fi1.txt", (string)file["@Url"]);
                    Assert.Equal(new[] { "second", "line" }, File.ReadAllLines(Path.Combine(download, "fi1.txt")));
                }
                // CheckoutFile ran inside the loop, so the file now reports CheckedOut 1.
                Assert.Equal("1", (string)bus.Ask("fi1", "FileService", "GetFile", "<GetFile OID=\"" + oid + "\"/>")["Result"]["GetFile"]["@CheckedOut"]);
            }
        }

        [Fact]
        public void APackageExportedIsDownloadableListedAndImportedAsNewObjects()
        {
            string download = Libraries.Prepare("webdownload");
            using (var bus = new Bus())
            {
                bus.Open("pk1");
                bus.Open("pk2", @"PLANT\bob");
                // Object 110 is exported. The package is expected both in the download folder and
                // in the Packages library folder.
                JToken exported = bus.Ask("pk1", "FileService", "ExportPackage", "<ExportPackage FileName=\"pk1.pkg\" MultipleOIDs=\"110\"/>")["Result"]["Package"];
                Assert.Equal("V-101", (string)exported["Object"]["@Name"]);
                Assert.Contains("V-101", File.ReadAllText(Path.Combine(download, "pk1.pkg")));
                Assert.True(File.Exists(Path.Combine(Libraries.Prepare("Packages"), "pk1.pkg")));
                File.Delete(Path.Combine(download, "pk1.pkg"));

                // ListPackages puts the package back into the download folder, which was cleared
                // just before.
                JToken packages = bus.Ask("pk1", "FileService", "ListPackages", "<ListPackages/>")["Result"]["ListPackages"]["Package"];
                Assert.Contains("pk1.pkg", packages.Select(p => (string)p["@FileName"]));
                Assert.True(File.Exists(Path.Combine(download, "pk1.pkg")));

                // Importing into folder 12 creates a new object, so its OID differs from the
                // exported 110.
                JToken imported = bus.Ask("pk1", "FileService", "ImportPackage", "<ImportPackage FileName=\"pk1.pkg\" FolderID=\"12\"/>")["Result"]["ImportPackage"];
                string oid = (string)imported["Object"]["@OID"];
                Assert.NotEqual("110", oid);
                Assert.Equal("Package", (string)bus.NextWith("WorkspaceUpdate", "pk2")["Payload"]["Result"]["Classes"]["ClassName"]);
                string folder = (string)bus.Ask("pk1", "ExplorerService", "GetFolderContents", "<GetFolderContents OID=\"12\"/>")["Result"]["htmlString"];
                Assert.Contains("id=\"id_" + oid + "\"", folder);

                // UploadPackage echoes its message text as the reply and also sends an update to
                // the other session.
                Assert.Equal("pk1 upload", (string)bus.Ask("pk1", "FileService", "UploadPackage", "pk1 upload")["Result"]["Text"]);
                Assert.NotNull(bus.NextWith("WorkspaceUpdate", "pk2"));
            }
        }
    }
}
