/*
 * Checks two DatasheetService and ExplorerService behaviours through Bus: setting a sketch field
 * writes the sketch to a file under the webdownload folder and answers with its URL instead of the
 * value, and a script dialog's commands carry indexes while a method with no dispatch case still
 * returns its reply. Libraries.Prepare provides the download folder before the bus starts.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceAdapter.Tests
{
    public class SketchAndScriptTests
    {
        [Fact]
        public void ASketchFieldSetIsAnsweredWithTheUrlOfItsSketchFile()
        {
            string download = Libraries.Prepare("webdownload");
            using (var bus = new Bus())
            {
                bus.Open("s1");
                JToken created = bus.Ask("s1", "DatasheetService", "CreateDocuments", "<CreateDocuments CaseName=\"Design\"><Datasheet ObjectId=\"111\" TemplateId=\"DS-PUMP\"/></CreateDocuments>")["Result"];
                // The new document's id is read from the DocumentId attribute of the created
                // Datasheet and later names the sketch file.
                string doc = (string)created["XMLMessage"]["CreateDocuments"]["Datasheet"]["@DocumentId"];
                string sketch = "<Sketch><Line X1=\"1\" Y1=\"2\" X2=\"3\" Y2=\"4\" /></Sketch>";
                // Escaping keeps the quotes and angle brackets of the sketch XML intact inside the
                // Value attribute.
                string set = "<SetSketchField DocumentId=\"" + doc + "\" FieldId=\"60\" Value=\"" + System.Security.SecurityElement.Escape(sketch) + "\"/>";

                JToken field = bus.Ask("s1", "DatasheetService", "SetSketchField", set)["Result"]["SetSketchField"]["Datasheet"]["ShowSketchField"];
                Assert.Null(field["@Value"]);
                string url = (string)field["@SketchUrl"];
                Assert.StartsWith("/download/Sketch_" + doc + "_60_", url);
                // The part of the URL after "/download/" is the file name inside the download
                // folder, and its content must equal the raw sketch XML.
                Assert.Equal(sketch, File.ReadAllText(Path.Combine(download, url.Substring("/download/".Length))));
            }
        }

        [Fact]
        public void ScriptDialogCommandsAreIndexedAndOtherMethodsAreForwarded()
        {
            using (var bus = new Bus())
            {
                bus.Open("s2");
                JToken dialog = bus.Ask("s2", "ExplorerService", "RunMethod", "<RunMethod OID=\"100\" Method=\"Report\"/>")["Result"]["RunMethod"]["DialogBox"];
                // The labels and the single Button are checked together as one command list.
                JToken[] commands = dialog["Label"].Concat(new[] { dialog["Button"] }).ToArray();
                // Sorted numerically, the indexes must be exactly 0 to n-1, so every command gets
                // a distinct index with no gaps; three labels and a button give 0, 1, 2, 3.
                Assert.Equal(Enumerable.Range(0, commands.Length).Select(i => i.ToString()), commands.Select(c => (string)c["@Index"]).OrderBy(i => int.Parse(i)));

                // GetAllDiagrams has no case of its own in the dispatch.
                JToken diagrams = bus.Ask("s2", "DatasheetService", "GetAllDiagrams", "<GetAllDiagrams/>")["Result"]["GetAllDiagrams"]["Diagram"];
                // Diagram may be one element or a list, so both shapes are turned into a list of
                // names.
                Assert.Contains("PFD-100", diagrams.Type == JTokenType.Array ? diagrams.Select(d => (string)d["@Name"]) : new[] { (string)diagrams["@Name"] });
            }
        }
    }
}
