/*
 * Checks ExplorerService and GenericService search and listing replies through Bus. Found sends a
 * search string of sort name, comma and text, and flattens the ABEObj result, which may be one
 * object or a list, through Updates.Items. The tests expect seeded objects such as OIDs 100, 101,
 * 200, 201, 900 and 901, and one test creates a uniquely named pump and then searches for it.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceAdapter.Tests
{
    public class SearchTests
    {
        private static JToken[] Found(Bus bus, string search)
        {
            return Updates.Items(bus.Ask("s1", "ExplorerService", "SearchObjects", search)["Result"]["ArrayOfABEObj"]["ABEObj"]).ToArray();
        }

        [Fact]
        public void EachSortFindsWhatMatchesWithItsFolderPath()
        {
            using (var bus = new Bus())
            {
                bus.Open("s1");
                JToken[] equipment = Found(bus, "equipmentSort,P-10");
                // Only the first two results are compared, in order, so equipmentSort must list
                // 100 before 101.
                Assert.Equal(new[] { "100", "101" }, equipment.Select(o => (string)o["OID"]).Take(2));
                Assert.Equal(@"All Equipment\Area 100\Pumps", (string)equipment[0]["FolderPath"]);

                JToken[] filed = Found(bus, "folderSort,P-1");
                // FolderOIDs holds the folder chain with a leading comma, here ",10,12,101" for
                // object 101.
                Assert.Contains(filed, o => (string)o["OID"] == "101" && (string)o["FolderPath"] == @"\Area 100\Vessels" && (string)o["FolderOIDs"] == ",10,12,101");
                Assert.Contains(filed, o => (string)o["OID"] == "200" && (string)o["FolderPath"] == @"\Documents");

                Assert.Contains(Found(bus, "docSort,Issued"), o => (string)o["OID"] == "201" && (string)o["KnownName"] == "[Issued] V-101 Datasheet");

                // A name with a comma is found whole.
                string name = Updates.Unique("P-7, spare ");
                // The Text of a CreateObject reply is the new object's OID.
                string oid = Updates.Text(bus.Ask("s1", "ExplorerService", "CreateObject", "<CreateObject Class=\"Pump\" Name=\"" + name + "\" FolderID=\"12\"/>"));
                // Only the first comma splits sort from text, so "P-7, spare " plus the suffix is
                // searched whole.
                Assert.Contains(Found(bus, "folderSort," + name), o => (string)o["OID"] == oid && (string)o["KnownName"] == name);
            }
        }

        [Fact]
        public void MethodsAreListedPerKnowledgeBaseAndObjectsWithTheirCases()
        {
            using (var bus = new Bus())
            {
                bus.Open("s2");
                JToken[] kbs = Updates.Items(bus.Ask("s2", "GenericService", "ListAllMethod", "<ListObjects FilterClass=\"Module\"/>")["Result"]["ArrayOfKB"]["KB"]).ToArray();
                JToken pumpSizing = kbs.Single(k => (string)k["KBName"] == "PumpSizing");
                // Objects and Cases go through Items because each may be one object or a list.
                Assert.Equal(new[] { "900", "901" }, Updates.Items(pumpSizing["Objects"]["ABEObj"]).Select(o => (string)o["OID"]));
                // CaseFixed is compared as the string "1".
                Assert.Equal("1", (string)kbs.Single(k => (string)k["KBName"] == "LineSizing")["CaseFixed"]);

                JToken[] objects = Updates.Items(bus.Ask("s2", "ExplorerService", "ListObjectsAndCases", "<GetFolderContents OID=\"11\"/>")["Result"]["ArrayOfABEObj"]["ABEObj"]).ToArray();
                JToken pump = objects.Single(o => (string)o["OID"] == "100");
                Assert.Equal(new[] { "Design", "Rated" }, Updates.Items(pump["Cases"]["ABECase"]).Select(c => (string)c["Name"]));
                Assert.Contains(objects, o => (string)o["OID"] == "200");
            }
        }
    }
}
