// Stand-in for the ABE Excel add-in that builds a datasheet editor workbook. It writes a small
// .xlsx (one sheet naming the workspace, document and version it was asked for), nothing more.
public static class ExcelAddin
{
    public static void GenerateExcel(string workspaceMoniker, string documentId, string version, string path)
    {
        Workbook.Write(path, new[] { new[] { "Workspace", workspaceMoniker }, new[] { "DocumentId", documentId }, new[] { "Version", version } });
    }
}
