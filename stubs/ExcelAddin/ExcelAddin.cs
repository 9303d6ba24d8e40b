// Stand-in for the ABE Excel add-in that builds a datasheet editor workbook. It writes a small
// .xlsx naming the workspace, document and version it was asked for and, when the workspace
// moniker opens, the datasheet's title and fields read from the workspace; nothing more.
using System.Collections.Generic;
using System.Xml.Linq;
using AZClientTools;

public static class ExcelAddin
{
    public static void GenerateExcel(string workspaceMoniker, string documentId, string version, string path)
    {
        var rows = new List<string[]> { new[] { "Workspace", workspaceMoniker }, new[] { "DocumentId", documentId }, new[] { "Version", version } };
        if (!string.IsNullOrEmpty(workspaceMoniker))
        {
            AZDataServiceCall call = new Globals().ConnectUsingMoniker(0, workspaceMoniker, 0, 0).NewDataServiceCall();
            call.ServiceName = "AZDBDatasheetSvcs.Main";
            call.ServiceMethod = "ExportDocuments";
            call.CommandText = new XElement("ExportDocuments", new XElement("Datasheet", new XAttribute("DocumentId", documentId), new XAttribute("Status", version))).ToString();
            call.Execute(false);
            XDocument reply = XDocument.Parse(call.ResponseText);
            if (reply.Root.Name == "AZError")
                throw new System.InvalidOperationException((string)reply.Root.Attribute("Desc"));
            var data = new DatasheetData(reply);
            rows.Add(new[] { "Title", data.Title });
            rows.AddRange(data.Fields);
        }
        Workbook.Write(path, rows.ToArray());
    }
}
