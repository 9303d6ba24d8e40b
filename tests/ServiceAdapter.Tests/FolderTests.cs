/*
 * Checks ExplorerService folder calls: listing items together with their HTML view, creating a
 * folder that a second session sees, and a full rename, fill, empty and delete cycle. Item lists
 * are read from the reply's FolderItems and the markup from Updates.Html, and the second session's
 * view of each change goes through Updates.Seen. In the last test the steps build on one another,
 * so the objects left after the delete depend on which folders each was put in.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceAdapter.Tests
{
    public class FolderTests
    {
        [Fact]
        public void GetFolderContentsListsTheFolderItems()
        {
            using (var bus = new Bus())
            {
                bus.Open("f1");
                JObject reply = bus.Ask("f1", "ExplorerService", "GetFolderContents", "<GetFolderContents OID=\"11\"/>");
                // Folder 11 holds both an object and its datasheet, so both names are listed.
                string[] names = reply["Result"]["FolderItems"].Select(i => (string)i["Name"]).ToArray();
                Assert.Contains("P-101", names);
                Assert.Contains("P-101 Datasheet", names);
                // The id of the HTML view's table carries the folder OID.
                Assert.Contains("table_11", Updates.Html(reply));

                // Datasheets listed before a diagram keep their status and their copy mark.
                string documents = Updates.Html(bus.Ask("f1", "ExplorerService", "GetFolderContents", "<GetFolderContents OID=\"20\"/>"));
                Assert.Contains("<td class=\"Status\">Issued</td>", documents);
                // The copy mark is an img with the Reference icon placed just before the item
                // name.
                Assert.Contains("title=\"Reference\" src=\"ABEExplorer/images/Reference_item.svg\" />P-101 Datasheet", documents);
            }
        }

        [Fact]
        public void AFolderCreatedInOneSessionIsSeenByAnotherOfTheSameWorkspace()
        {
            using (var bus = new Bus())
            {
                bus.Open("first");
                bus.Open("second", @"PLANT\bob");
                JObject created = bus.Ask("first", "ExplorerService", "CreateFolder", "<CreateFolder ParentID=\"10\" Name=\"Heat Exchangers\"/>");
                // CreateFolder returns the new folder's OID as plain Text.
                string oid = (string)created["Result"]["Text"];
                // The parent folder is read from the second session, so the new folder must be
                // stored for the workspace and not only for the session that made it.
                JObject reply = bus.Ask("second", "ExplorerService", "GetFolderContents", "<GetFolderContents OID=\"10\"/>");
                Assert.Contains("id=\"id_" + oid + "\"", Updates.Html(reply));
                Updates.Seen(bus, "second", "Folder", oid);
            }
        }
            [Fact]
        public void AFolderRenamedFilledEmptiedAndDeletedIsSeenByAnotherSession()
        {
            using (var bus = new Bus())
            {
                bus.Open("f3", workspace: "Sandbox");
                bus.Open("f4", @"PLANT\carol", "Sandbox");
                Func<string, string, JObject> ask = (method, message) => bus.Ask("f3", "ExplorerService", method, message);
                // Returns a folder's item OIDs in the order listed, which the equality checks
                // below rely on.
                Func<string, string[]> items = oid => ask("GetFolderContents", "<GetFolderContents OID=\"" + oid + "\"/>")["Result"]["FolderItems"].Select(i => (string)i["OID"]).ToArray();
                string top = Updates.Text(ask("CreateFolder", "<CreateFolder ParentID=\"10\" Name=\"Top\"/>"));
                string sub = Updates.Text(ask("CreateFolder", "<CreateFolder ParentID=\"" + top + "\" Name=\"Sub\"/>"));
                string name = Updates.Unique("Renamed ");
                ask("RenameFolder", "<RenameFolder FolderID=\"" + top + "\" Name=\"" + name + "\"/>");
                // The new name must appear as a span in the view of the parent folder 10.
                Assert.Contains("<span>" + name + "</span>", Updates.Html(ask("GetFolderContents", "<GetFolderContents OID=\"10\"/>")));
                Updates.Seen(bus, "f4", "Folder", top);

                // own is created in top, while shared is created in folder 10 and then also added
                // to top, so it sits in two folders.
                string own = Updates.Text(ask("CreateObject", "<CreateObject Class=\"Vessel\" Name=\"" + Updates.Unique("TV-") + "\" FolderID=\"" + top + "\"/>"));
                string shared = Updates.Text(ask("CreateObject", "<CreateObject Class=\"Pump\" Name=\"" + Updates.Unique("TP-") + "\" FolderID=\"10\"/>"));
                ask("AddFolderContent", "<AddFolderContent FolderID=\"" + top + "\"><Object OID=\"" + shared + "\"/></AddFolderContent>");
                // own comes before shared: the object created in the folder is listed ahead of the
                // one added to it.
                Assert.Equal(new[] { own, shared }, items(top));
                ask("RemoveFolderContent", "<RemoveFolderContent FolderID=\"" + top + "\"><Object OID=\"" + shared + "\"/></RemoveFolderContent>");
                Assert.Equal(new[] { own }, items(top));
                // shared is put into sub, a child of top, just before top is deleted.
                ask("AddFolderContent", "<AddFolderContent FolderID=\"" + sub + "\"><Object OID=\"" + shared + "\"/></AddFolderContent>");

                // After top is deleted together with sub, shared is still in folder 10, and own,
                // which was only in top, is listed as unfiled.
                ask("DeleteFolder", "<DeleteFolder FolderID=\"" + top + "\"/>");
                Updates.Seen(bus, "f4", "Folder", top);
                Assert.DoesNotContain("id_" + top + "\"", Updates.Html(ask("GetFolderContents", "<GetFolderContents OID=\"10\"/>")));
                Assert.Contains(shared, items("10"));
                Assert.Contains(own, ask("GetUnfiledObjects", "")["Result"]["FolderItems"].Select(i => (string)i["OID"]));
            }
        }
    }
}
