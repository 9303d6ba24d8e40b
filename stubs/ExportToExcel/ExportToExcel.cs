// Stand-in for the ABE installation's Excel exporter (ExportToExcel.exe): writes a datasheet's
// title, fields and the bitmaps of its template folder to "<title>.xlsm" in the download folder.
// Usage: ExportToExcel.exe <data.xml> <template sheet folder> <viewOptions>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class ExportToExcel
{
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: ExportToExcel.exe <data.xml> <sheetFolder> [viewOptions]");
            return 1;
        }
        var data = new DatasheetData(args[0]);
        string sheetFolder = DatasheetData.NativePath(args[1]).TrimEnd(Path.DirectorySeparatorChar);

        var rows = new List<string[]> { new[] { "Title", data.Title } };
        rows.AddRange(data.Fields);
        rows.AddRange(Directory.GetFiles(sheetFolder).Select(f => new[] { "Bitmap", Path.GetFileName(f) }));

        // sheetFolder is WorkspaceLibraries/Templates/<template title>; the download folder is
        // WorkspaceLibraries/webdownload.
        string libraries = Path.GetDirectoryName(Path.GetDirectoryName(sheetFolder));
        string excelFile = Path.Combine(libraries, "webdownload", data.FileName(".xlsm", "\\'|:|\\*|\\[|\\]|<|>|/|\"|\\?|\\\\"));
        if (File.Exists(excelFile))
            File.Delete(excelFile);
        Workbook.Write(excelFile, rows);
        return 0;
    }
}
