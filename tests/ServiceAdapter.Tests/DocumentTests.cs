/*
 * Walks datasheets and diagrams through their status steps over DatasheetService and
 * DiagramService, while a second user session in the same Sandbox workspace observes the updates.
 * Step and DiagramStep each wrap one status call and return the new status: a number for
 * datasheets and a name for diagrams. IsOpen looks for an attribute named Open among an object's
 * attributes. The last test sends a step that an issued datasheet cannot take and expects both an
 * error in the reply and a ServerError message.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceAdapter.Tests
{
    public class DocumentTests
    {
        /// <summary>
        /// DocumentId and ObjectId get the same id. The extra text is inserted inside the opening
        /// tag, so it must start with a space, as the Reason argument does.
        /// </summary>
        private static string Step(Bus bus, string method, string id, string extra = "")
        {
            JObject reply = bus.Ask("d1", "DatasheetService", method, "<" + method + extra + "><Datasheet DocumentId=\"" + id + "\" ObjectId=\"" + id + "\"/></" + method + ">");
            return (string)reply["Result"]["XMLMessage"][method]["Datasheet"]["@Status"];
        }

        private static string DiagramStep(Bus bus, string method, string id)
        {
            // Diagrams are addressed by ServerReference and report StatusName rather than a
            // numeric Status.
            return (string)bus.Ask("d1", "DiagramService", method, "<" + method + " ServerReference=\"" + id + "\"/>")["Result"][method]["@StatusName"];
        }

        private static bool IsOpen(Bus bus, string resource, string id)
        {
            // Matches the serialized JSON text, so it depends on Newtonsoft's default indented
            // output writing the property as "@Name": "Open".
            return bus.Ask(resource, "ExplorerService", "GetObjectAttributes", "<Attributes OID=\"" + id + "\" AllCases=\"1\"/>")["Result"].ToString().Contains("\"@Name\": \"Open\"");
        }

        [Fact]
        public void DocumentsAndDiagramsGoThroughTheirStatesAndTheActiveDocumentIsClosed()
        {
            using (var bus = new Bus())
            {
                bus.Open("d1", workspace: "Sandbox");
                bus.Open("d2", @"PLANT\carol", "Sandbox");
                Func<string, string> create = title => (string)bus.Ask("d1", "DatasheetService", "CreateDocuments", "<CreateDocuments CaseName=\"Design\"><Datasheet ObjectId=\"100\" TemplateId=\"DS-PUMP\" Title=\""
                    + Updates.Unique(title) + "\"/></CreateDocuments>")["Result"]["XMLMessage"]["CreateDocuments"]["Datasheet"]["@DocumentId"];
                Action<string> open = id => Assert.Equal(id, (string)bus.Ask("d1", "DatasheetService", "OpenDocuments", "<XMLMessage><OpenDocuments><Datasheet DocumentId=\""
                    + id + "\" Status=\"1\"/></OpenDocuments></XMLMessage>")["Result"]["XMLMessage"]["OpenDocuments"]["Datasheet"]["@DocumentId"]);

                // Both documents are created on object 100. Document a takes the full submit,
                // check and issue path, while b is submitted and then withdrawn.
                string a = create("TA-"), b = create("TB-");
                Updates.Seen(bus, "d2", "Document", "100");
                // A newly created document is not open until OpenDocuments is sent for it.
                Assert.False(IsOpen(bus, "d1", a));
                open(a);
                Assert.True(IsOpen(bus, "d1", a));

                // The numeric statuses traced here are 2 after submit, 3 after check and 4 after
                // issue, with a withdraw going back to 1.
                Assert.Equal("2", Step(bus, "SubmitDocuments", a));
                Updates.Seen(bus, "d2", "Document", a);
                Assert.Equal("3", Step(bus, "CheckDocuments", a));
                // The Reason attribute is stored and then shown in the IssuedReason column of the
                // docTable view.
                Assert.Equal("4", Step(bus, "IssueDocuments", a, " Reason=\"For build\""));
                Assert.Contains("<td class=\"IssuedReason\">For build</td>", Updates.Html(bus.Ask("d1", "ExplorerService", "GetObjectAttributes",
                    "<Attributes MultipleOIDs=\"" + a + "\" AllCases=\"1\" CaseName=\"\"/>", "docTable")));
                Assert.Equal("2", Step(bus, "SubmitDocuments", b));
                Assert.Equal("1", Step(bus, "WithdrawDocuments", b));

                string diagram = Updates.Text(bus.Ask("d1", "DiagramService", "CreateDiagram", "<CreateDiagram Name=\"" + Updates.Unique("PFD-") + "\" FolderID=\"10\" DiagramClass=\"PFD\" Items=\"100\"/>"));
                Updates.Seen(bus, "d2", "Diagram", diagram);
                // After the withdraw, the diagram has to be submitted again before it can be
                // checked.
                Assert.Equal("Submitted", DiagramStep(bus, "SubmitDiagrams", diagram));
                Assert.Equal("Current", DiagramStep(bus, "WithdrawDiagrams", diagram));
                DiagramStep(bus, "SubmitDiagrams", diagram);
                Assert.Equal("Checked", DiagramStep(bus, "CheckDiagrams", diagram));
                Assert.Equal("Issued", DiagramStep(bus, "IssueDiagrams", diagram));
                Updates.Seen(bus, "d2", "Diagram", diagram);

                // The open state of a is visible from d2 while d1 holds the document. Closing d1's
                // workspace closes its active document, which d2 then sees as no longer open.
                Assert.True(IsOpen(bus, "d2", a));
                bus.Send(Bus.Request("CloseWorkspace", "d1"));
                bus.NextWith("CloseWorkspace", "d1");
                Assert.False(IsOpen(bus, "d2", a));
            }
        }

        [Fact]
        public void AStatusStepTheDocumentCannotTakeIsRefused()
        {
            using (var bus = new Bus())
            {
                bus.Open("d3");
                // Document 201 is already Issued in the sample data, so the check step is refused.
                JObject reply = bus.Ask("d3", "DatasheetService", "CheckDocuments", "<CheckDocuments><Datasheet DocumentId=\"201\" ObjectId=\"201\"/></CheckDocuments>");
                Assert.Contains("V-101 Datasheet is Issued and cannot become Checked", (string)reply["Result"]["AZError"]["@Desc"]);
                Assert.Contains("is Issued and cannot", (string)bus.NextWith("ServerError", "d3")["Payload"]["Message"]);
            }
        }
    }
}
