// Part of the stand-ins for the ABE installation's datasheet compiler and Excel exporter: reads the
// datasheet data XML that the service writes (the workspace server's ExportDocuments reply).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

internal class DatasheetData
{
    public string Title;
    public List<string[]> Fields = new List<string[]>();

    // The datasheet is the first element with a Title attribute (the caller reads the first
    // "Title="); its fields are the Show...Field elements below it: the name is their
    // Substitution, the value their Value, and a ShowUnit right after a field gives its units.
    public DatasheetData(string dataFile) : this(XDocument.Load(NativePath(dataFile)))
    {
    }

    public DatasheetData(XDocument data)
    {
        XElement datasheet = data.Root.DescendantsAndSelf().First(e => e.Attribute("Title") != null);
        Title = datasheet.Attribute("Title").Value;
        foreach (XElement field in datasheet.Descendants().Where(e => e.Attribute("Substitution") != null))
        {
            string value = (string)field.Attribute("Value") ?? "";
            XElement next = field.ElementsAfterSelf().FirstOrDefault();
            string units = next != null && next.Name.LocalName == "ShowUnit" ? (string)next.Attribute("Value") : null;
            Fields.Add(new[] { field.Attribute("Substitution").Value, string.IsNullOrEmpty(units) ? value : value + " " + units });
        }
    }

    // The file name the caller looks for: the title plus extension without the characters it strips.
    public string FileName(string extension, string stripped)
    {
        return Regex.Replace(Title + extension, stripped, string.Empty);
    }

    // The service builds paths with backslashes; on this side of the process boundary use the
    // platform's separator so that Path methods see every folder.
    public static string NativePath(string path)
    {
        return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
    }
}
