// Stand-in for the ABE installation's datasheet compiler (DataSheetCompilerTool.exe): renders a
// datasheet's data with its template to "<title>.pdf" next to the template, nothing more.
// Usage: DataSheetCompilerTool.exe <template.ztf> <data.xml> <printOptions>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

internal static class DataSheetCompilerTool
{
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: DataSheetCompilerTool.exe <template.ztf> <data.xml> [printOptions]");
            return 1;
        }
        string templateFile = DatasheetData.NativePath(args[0]);
        XElement template = XDocument.Load(templateFile).Root;
        var data = new DatasheetData(args[1]);

        // One page per template Page: its Text primitives and Field primitives (label: value) in
        // order; the data fields that no page places go to the last page.
        var values = data.Fields.GroupBy(f => f[0]).ToDictionary(g => g.Key, g => g.First()[1]);
        var placed = new HashSet<string>();
        var pages = new List<List<string>>();
        foreach (XElement page in template.Elements("Page"))
        {
            var lines = new List<string>();
            foreach (XElement primitive in page.Elements("Primitives").Elements())
            {
                string name = (string)primitive.Attribute("Name");
                if (primitive.Name == "Text")
                    lines.Add((string)primitive.Attribute("Value") ?? primitive.Value);
                else if (primitive.Name == "Field" && name != null)
                {
                    string value;
                    values.TryGetValue(name, out value);
                    lines.Add(((string)primitive.Attribute("Label") ?? name) + ": " + value);
                    placed.Add(name);
                }
            }
            pages.Add(lines);
        }
        if (pages.Count == 0)
            pages.Add(new List<string>());
        pages[pages.Count - 1].AddRange(data.Fields.Where(f => !placed.Contains(f[0])).Select(f => f[0] + ": " + f[1]));

        string pdfFile = Path.Combine(Path.GetDirectoryName(templateFile), data.FileName(".pdf", "\'|:|\\*|<|>|/|\"|\\?|\\\\"));
        File.WriteAllBytes(pdfFile, Pdf(data.Title, pages));
        return 0;
    }

    // A PDF 1.4 file: catalog, page tree, Helvetica, then a page and its content stream per page.
    private static byte[] Pdf(string title, List<List<string>> pages)
    {
        var objects = new List<string>();
        objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
        objects.Add("<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        for (int i = 0; i < pages.Count; i++)
        {
            var text = new StringBuilder("BT /F1 16 Tf 50 790 Td 20 TL (" + Escape(title) + ") Tj /F1 10 Tf 14 TL T* (Page " + (i + 1) + " of " + pages.Count + ") Tj T*");
            foreach (string line in pages[i].Take(50))
                text.Append(" T* (" + Escape(line) + ") Tj");
            text.Append(" ET");
            objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
            objects.Add("<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream");
        }

        Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
        foreach (int offset in offsets)
            pdf.Append(offset.ToString("D10") + " 00000 n \n");
        pdf.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        return latin1.GetBytes(pdf.ToString());
    }

    private static string Escape(string text)
    {
        var latin1 = new string(text.Select(c => c < 256 && c >= 32 ? c : '?').ToArray());
        return latin1.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
    }
}
