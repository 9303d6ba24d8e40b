/*
 * Runs one long sequence of ExplorerService, DatasheetService and GenericService calls on a
 * session in the Sandbox workspace, while a second session checks each change through
 * Updates.Seen. Objects are created, cloned, copied and deleted, and a datasheet is copied. A case
 * is created, renamed, assigned, copied into, made governing, removed and deleted, and each step
 * uses OIDs or names returned by earlier ones. A second test sends an empty message, expects a
 * ServerError and checks that the session still answers.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceAdapter.Tests
{
    public class ObjectTests
    {
        [Fact]
        public void ObjectsAndCasesChangedInOneSessionAreSeenByAnother()
        {
            using (var bus = new Bus())
            {
                bus.Open("o1", workspace: "Sandbox");
                bus.Open("o2", @"PLANT\carol", "Sandbox");
                Func<string, string, string, JObject> ask = (service, method, message) => bus.Ask("o1", service, method, message);
                Func<string, string, JObject> explore = (method, message) => ask("ExplorerService", method, message);
                // Reads an object's name from its attributes, and is used to confirm that the
                // clone got the requested name.
                Func<string, string> nameOf = oid => (string)explore("GetObjectAttributes", "<Attributes OID=\"" + oid + "\" AllCases=\"1\"/>")["Result"]["Attributes"]["@Name"];

                string pump = Updates.Text(explore("CreateObject", "<CreateObject Class=\"Pump\" Name=\"" + Updates.Unique("TP-") + "\" FolderID=\"10\"/>"));
                Updates.Seen(bus, "o2", "Pump", pump);
                string cloneName = Updates.Unique("TC-");
                string clone = Updates.Text(explore("CloneObject", "<CloneObject OID=\"" + pump + "\" Name=\"" + cloneName + "\"/>"));
                Updates.Seen(bus, "o2", "Pump", clone);
                Assert.Equal(cloneName, nameOf(clone));
                // The copy is also given a name, but only its distinct OID is checked, and the
                // update is checked against the original pump.
                string copy = Updates.Text(explore("CopyObject", "<CopyObject OID=\"" + pump + "\" Name=\"" + Updates.Unique("TK-") + "\"/>"));
                Updates.Seen(bus, "o2", "Pump", pump);
                Assert.NotEqual(pump, copy);

                string sheet = (string)ask("DatasheetService", "CreateDocuments", "<CreateDocuments CaseName=\"Design\"><Datasheet ObjectId=\"" + pump + "\" TemplateId=\"DS-PUMP\" Title=\"" + Updates.Unique("TD-") + "\"/></CreateDocuments>")
                    ["Result"]["XMLMessage"]["CreateDocuments"]["Datasheet"]["@DocumentId"];
                // A datasheet copied without a Name still becomes a new Datasheet object that uses
                // the same DS-PUMP template.
                string sheetCopy = Updates.Text(explore("CopyObject", "<CopyObject OID=\"" + sheet + "\"/>"));
                Updates.Seen(bus, "o2", "Datasheet", sheet);
                JToken copied = explore("GetObjectAttributes", "<Attributes OID=\"" + sheetCopy + "\" AllCases=\"1\"/>")["Result"]["Attributes"];
                Assert.NotEqual(sheet, sheetCopy);
                Assert.Equal("Datasheet", (string)copied["@Class"]);
                Assert.Contains("\"DS-PUMP\"", copied.ToString());

                // All three OIDs go in one request, and Count reports 3. The pump itself must
                // remain in folder 10.
                Assert.Equal("3", (string)explore("DeleteObjects", "<DeleteObjects><Object OID=\"" + clone + "\"/><Object OID=\"" + copy + "\"/><Object OID=\"" + sheetCopy + "\"/></DeleteObjects>")["Result"]["DeleteObjects"]["@Count"]);
                Updates.Seen(bus, "o2", "Deleted", sheetCopy);
                string[] left = explore("GetFolderContents", "<GetFolderContents OID=\"10\"/>")["Result"]["FolderItems"].Select(i => (string)i["OID"]).ToArray();
                Assert.Contains(pump, left);
                Assert.DoesNotContain(clone, left);

                Func<string, string, JObject> generic = (method, message) => ask("GenericService", method, message);
                // Lists folder 10's objects with their cases, picks the pump by its OID and
                // returns that object's case names.
                Func<string[]> casesOfPump = () => Updates.Items(Updates.Items(explore("ListObjectsAndCases", "<GetFolderContents OID=\"10\"/>")["Result"]["ArrayOfABEObj"]["ABEObj"])
                    .Single(o => (string)o["OID"] == pump)["Cases"]["ABECase"])
                    .Select(c => (string)c["Name"]).ToArray();
                // Two unique names: the case is created under the first and then renamed to the
                // second.
                string first = Updates.Unique("Case "), second = Updates.Unique("Case ");
                Updates.Seen(bus, "o2", "Case", Updates.Text(generic("CreateCase", "<CreateCase CaseName=\"" + first + "\"/>")));
                generic("RenameCase", "<RenameCase CaseNameOld=\"" + first + "\" CaseName=\"" + second + "\"/>");
                Updates.Seen(bus, "o2", "Case", first);
                generic("AssignObjectCase", "<AssignObjectCase OID=\"" + pump + "\" CaseName=\"" + second + "\"/>");
                Updates.Seen(bus, "o2", "Case", second);
                Assert.Contains(second, casesOfPump());
                // Design data is copied into the new case, and the governing case is set to that
                // case and back to Design before the case is removed from the pump.
                generic("CopyObjectCase", "<CopyObjectCase OID=\"" + pump + "\" CaseName=\"" + second + "\" SourceCaseName=\"Design\"/>");
                generic("SetGoverningCase", "<SetGoverningCase CaseName=\"" + second + "\"/>");
                generic("SetGoverningCase", "<SetGoverningCase CaseName=\"Design\"/>");
                generic("RemoveObjectCase", "<RemoveObjectCase OID=\"" + pump + "\" CaseName=\"" + second + "\"/>");
                Assert.DoesNotContain(second, casesOfPump());
                // DeleteCase answers with the name of the deleted case.
                Assert.Equal(second, (string)generic("DeleteCase", "<DeleteCase CaseName=\"" + second + "\"/>")["Result"]["DeleteCase"]["@CaseName"]);
                Updates.Seen(bus, "o2", "Case", second);
            }
        }

        [Fact]
        public void AnEmptyCommandIsAnsweredWithAServerError()
        {
            using (var bus = new Bus())
            {
                bus.Open("o3", workspace: "Sandbox");
                // An empty Message body for DeleteObjects must produce a ServerError with a
                // non-empty message.
                bus.Send(Bus.Request("ServerMessage", "o3", workspace: "Sandbox", payload: new { ServiceType = "ExplorerService", ServiceMethod = "DeleteObjects", Message = "", CID = "c-1" }));
                Assert.NotEmpty((string)bus.NextWith("ServerError", "o3")["Payload"]["Message"]);
                // The same session still serves calls after the error.
                Assert.NotNull(bus.Ask("o3", "ExplorerService", "GetUnfiledObjects", "")["Result"]["FolderItems"]);
            }
        }
    }
}
