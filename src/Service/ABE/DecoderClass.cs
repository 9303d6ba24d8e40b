using System;
using System.IO;
using System.Xml.Linq;

namespace Bravilio.ixreRio.Service.ABE
{
    /// <summary>
    /// Writes binary data that the workspace server sends as text (bitmaps of datasheet
    /// templates) to a file.
    /// </summary>
    public class DecoderClass
    {
        /// <summary>
        /// mode 1: data is base64, either bare or as the text of the reply's root element.
        /// Any other mode writes the text as it is.
        /// </summary>
        public void DecodeToFile(string data, string path, int mode)
        {
            string text = data.Trim();
            if (text.StartsWith("<"))
                text = XElement.Parse(text).Value.Trim();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (mode == 1)
                File.WriteAllBytes(path, Convert.FromBase64String(text));
            else
                File.WriteAllText(path, text);
        }
    }
}
