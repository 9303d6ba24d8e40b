using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceAdapter.Tests
{
    public class FolderTests
    {
        private static string Html(JObject reply)
        {
            return (string)reply["Result"]["htmlString"];
        }

        [Fact]
        public void GetFolderContentsListsTheFolderItems()
        {
            using (var bus = new Bus())
            {
                bus.Open("f1");
                JObject reply = bus.Ask("f1", "ExplorerService", "GetFolderContents", "<GetFolderContents OID=\"11\"/>");
                string[] names = reply["Result"]["FolderItems"].Select(i => (string)i["Name"]).ToArray();
                Assert.Contains("P-101", names);
                Assert.Contains("P-101 Datasheet", names);
                Assert.Contains("table_11", Html(reply));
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
                string oid = (string)created["Result"]["Text"];
                JObject reply = bus.Ask("second", "ExplorerService", "GetFolderContents", "<GetFolderContents OID=\"10\"/>");
                Assert.Contains("id=\"id_" + oid + "\"", Html(reply));
                JObject update = bus.NextWith("WorkspaceUpdate", "second");
                Assert.Equal(oid, (string)update["Payload"]["Result"]["Classes"]["OIDS"]);
            }
        }
    }
}
