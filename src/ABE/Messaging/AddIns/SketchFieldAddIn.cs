using System.IO;
using System.Net;
using System.Threading;

namespace Bravilio.ixreRio.ABE.Messaging.AddIns
{
    /// <summary>
    /// Turns the sketch that a ShowSketchField carries in its Value attribute (escaped XML) into
    /// a file in the web download folder, and the attribute into the file's URL.
    /// </summary>
    public class SketchFieldAddIn
    {
        /// <summary>
        /// How many sketch fields are being rewritten at the moment.
        /// </summary>
        public static int ShowSketchFieldCount;

        private static int fileNumber;

        private readonly string targetId;
        private readonly string fieldId;

        public SketchFieldAddIn(string targetId, string fieldId)
        {
            this.targetId = targetId;
            this.fieldId = fieldId;
        }

        /// <summary>
        /// Writes the sketch to Sketch_target_field_n.xml and returns the attribute text that
        /// replaces Value="...": SketchUrl="/download/...". An empty value gives an empty
        /// SketchUrl.
        /// </summary>
        public string HandleMessageFromServer(string valueXML)
        {
            if (string.IsNullOrEmpty(valueXML))
                return "SketchUrl=\"\" ";
            string folder = FileServiceAddIn.WorkFolder;
            string fileName = "Sketch_" + targetId + "_" + fieldId + "_" + Interlocked.Increment(ref fileNumber) + ".xml";
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, fileName), WebUtility.HtmlDecode(valueXML));
            return "SketchUrl=\"/download/" + fileName + "\" ";
        }
    }
}
