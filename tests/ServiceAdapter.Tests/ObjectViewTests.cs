/*
 * Asks ExplorerService for objects through the equipTable, attrTable and docTable HTML views and
 * through a plain view, checking the markup each view produces for objects from the sample data.
 * The view name is passed as Ask's last argument, and an empty name gives the JSON attributes
 * instead of HTML. The second test checks that an unknown OID comes back as a ServerError naming
 * it.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceAdapter.Tests
{
    public class ObjectViewTests
    {
        [Fact]
        public void EachViewShowsTheObjectsItNames()
        {
            using (var bus = new Bus())
            {
                bus.Open("v1");
                System.Func<string, string, string, JObject> ask = (method, message, view) => bus.Ask("v1", "ExplorerService", method, message, view);

                // SpecificAttributes limits the columns, so FlowRate gets a column and Service
                // does not.
                string equip = Updates.Html(ask("GetObjectAttributes", "<Attributes MultipleOIDs=\"100,101\" AllCases=\"1\" CaseName=\"\" SpecificAttributes=\"FlowRate\"/>", "equipTable"));
                Assert.Contains("id=\"content_FlowRate\"", equip);
                Assert.Contains("id=\"id_101\"", equip);
                Assert.Contains("<span>P-101</span>", equip);
                Assert.DoesNotContain("content_Service", equip);
                string vessels = Updates.Html(ask("GetMultipleObjectAttributes", "<Attributes MultipleOIDs=\"100,110\" AllCases=\"1\" CaseName=\"\"/>", "equipTable"));
                Assert.Contains("ClassName=\"Vessel\">Vertical Vessel</td>", vessels);
                // The name is sent XML-escaped, and the HTML view keeps it escaped, so the angle
                // brackets stay as entities.
                string spare = Updates.Text(ask("CreateObject", "<CreateObject Class=\"Pump\" Name=\"P-9 &lt;spare&gt;\" FolderID=\"11\"/>", ""));
                Assert.Contains("<span>P-9 &lt;spare&gt;</span>", Updates.Html(ask("GetObjectAttributes", "<Attributes MultipleOIDs=\"" + spare + "\" AllCases=\"1\" CaseName=\"\"/>", "equipTable")));

                // With a single OID, the attribute view gives a tbody keyed by that OID and an id
                // for each case.
                string attrs = Updates.Html(ask("GetObjectAttributes", "<Attributes OID=\"100\" AllCases=\"1\"/>", "attrTable"));
                Assert.Contains("<tbody id=\"attrTable_100\">", attrs);
                Assert.Contains("id=\"case_Rated\"", attrs);
                Assert.Contains("title=\"Feed pump\"", attrs);

                string docs = Updates.Html(ask("GetObjectAttributes", "<Attributes MultipleOIDs=\"200,201\" AllCases=\"1\" CaseName=\"\"/>", "docTable"));
                // A document's display name adds its case in brackets.
                Assert.Contains("<td class=\"DisplayName\">V-101 Datasheet (Design)</td>", docs);
                Assert.Contains("<td class=\"IssuedReason\">For design</td>", docs);
                Assert.Contains("id=\"id_200\" revision=\"0\"", docs);

                JToken plain = ask("GetObjectAttributes", "<Attributes OID=\"100\" AllCases=\"1\"/>", "")["Result"]["Attributes"];
                Assert.Equal("P-101", (string)plain["@Name"]);
                // The plain view lists the cases in the order Design, then Rated.
                Assert.Equal(new[] { "Design", "Rated" }, Updates.Items(plain["Case"]).Select(c => (string)c["@Name"]));

                // The message here is a bare OID. The reply carries both HTML and a
                // comma-separated list of datasheet and diagram OIDs.
                JObject both = ask("GetObjectsDSaDiagram", "100", "");
                Assert.Contains("id=\"equipDSTable_100\"", Updates.Html(both));
                // Superset allows the list to hold more OIDs than 200 and 300.
                Assert.Superset(new[] { "200", "300" }.ToHashSet(), ((string)both["Result"]["FolderItems"]).Split(',').ToHashSet());

                var unfiled = ask("GetUnfiledObjects", "", "")["Result"]["FolderItems"].Select(i => (string)i["OID"]).ToList();
                // The unfiled list must include at least these three objects and must not include
                // object 100.
                Assert.Superset(new[] { "111", "121", "410" }.ToHashSet(), unfiled.ToHashSet());
                Assert.DoesNotContain("100", unfiled);
            }
        }

        [Fact]
        public void AnUnknownObjectIsAnsweredWithAServerErrorNamingIt()
        {
            using (var bus = new Bus())
            {
                bus.Open("v2");
                // The request asks for the attrTable view, yet the reply is a ServerError.
                bus.Send(Bus.Request("ServerMessage", "v2", payload: new { ServiceType = "ExplorerService", ServiceMethod = "GetObjectAttributes", Message = "<Attributes OID=\"99999\" AllCases=\"1\"/>", CID = "c-1", View = "attrTable" }));
                Assert.Contains("99999", (string)bus.NextWith("ServerError", "v2")["Payload"]["Message"]);
            }
        }
    }
}
