// Stand-in for the ABE workspace server: the datasheet and diagram services (documents, fields, dimensions).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace AZClientTools
{
    public partial class WorkspaceData
    {
        private static readonly string[] statusNames = { "Deleted", "Current", "Submitted", "Checked", "Issued" };
        private static readonly string[] watermarks = { "", "Draft", "Submitted", "Checked", "Issued" };

        private void RegisterDatasheet()
        {
            Register(Datasheet, "ListDatasheetsByStatus", (r, c) => ListDatasheets("ListDatasheetsByStatus", d => (int)d.Attribute("Status") >= int.Parse(c.Trim())));
            Register(Datasheet, "ListDatasheetsByObject", r => ListDatasheets("ListDatasheetsByObject", d => (string)d.Attribute("ObjectId") == ObjectIdOf(r)));
            Register(Datasheet, "ListDatasheetObjects", (r, c) => Text(new XElement("ListDatasheetObjects",
                new XElement("Objects", new XElement("ObjectId", (string)Document(c.Trim(), "Datasheet").Attribute("ObjectId"))))));
            Register(Datasheet, "OpenDocuments", r => Documents(r, "OpenDocuments", d => DatasheetXml(Opened(d, 1), true)));
            Register(Datasheet, "CloseDocuments", r => Documents(r, "CloseDocuments", d => DocumentEntry(Opened(d, -1))));
            Register(Datasheet, "ExportDocuments", r => Documents(r, "ExportDocuments", d => DatasheetXml(d, true)));
            Register(Datasheet, "CreateDocuments", CreateDocuments);
            Register(Datasheet, "SubmitDocuments", r => ChangeDocuments(r, "SubmitDocuments"));
            Register(Datasheet, "CheckDocuments", r => ChangeDocuments(r, "CheckDocuments"));
            Register(Datasheet, "IssueDocuments", r => ChangeDocuments(r, "IssueDocuments"));
            Register(Datasheet, "WithdrawDocuments", r => ChangeDocuments(r, "WithdrawDocuments"));
            Register(Datasheet, "RenameDocuments", r => ChangeDocuments(r, "RenameDocuments"));
            Register(Datasheet, "RecaseDocuments", r => ChangeDocuments(r, "RecaseDocuments"));
            Register(Datasheet, "SetStringField", r => SetField(r, "SetStringField"));
            Register(Datasheet, "SetRealField", r => SetField(r, "SetRealField"));
            Register(Datasheet, "SetUnit", r => SetField(r, "SetUnit"));
            Register(Datasheet, "SetSketchField", r => SetField(r, "SetSketchField"));
            Register(Datasheet, "ListDimensionsAndUnits", r => Text(new XElement("XMLMessage", new XElement(ws.Element("Dimensions")))));
            Register(Datasheet, "ListDimensionUnits", (r, c) => Text(new XElement("XMLMessage", new XElement("DimensionUnits",
                new XAttribute("Name", c.Trim()), KnownDimension(c.Trim()).Elements().Select(u => new XElement(u))))));
            Register(Datasheet, "ChangeDimensionUnit", ChangeDimensionUnit);
            Register(Datasheet, "ChangeDimensionSet", ChangeDimensionSet);
            Register(Datasheet, "GetAllDiagrams", r => ListDiagrams("GetAllDiagrams"));
            Register(Datasheet, "ListDiagrams", r => ListDiagrams("ListDiagrams"));
            Register(Diagram, "DwgManagement::ListDiagramsForObject", r => Text(new XElement("ListDiagramsForObject",
                Objects.Where(d => ClassOf(d) == "Diagram" && Split((string)d.Attribute("Items")).Contains(Required(r, "ServerReference")))
                    .Select(d => new XElement("Document", new XAttribute("ServerReference", (string)d.Attribute("OID")), new XAttribute("Name", (string)d.Attribute("Name")),
                        new XAttribute("Status", (string)d.Attribute("Status")))))));
            Register(Diagram, "CreateDiagram", CreateDiagram);
            foreach (string method in new[] { "SubmitDiagrams", "CheckDiagrams", "IssueDiagrams", "WithdrawDiagrams" })
                Register(Diagram, method, r => ChangeDiagram(r, method));
        }

        #region Documents

        private XElement Document(string oid, string cls)
        {
            XElement d = Obj(oid);
            if (ClassOf(d) != cls)
                throw new WorkspaceException(oid + " is not a " + cls);
            return d;
        }

        private static string ObjectIdOf(XElement request)
        {
            XElement id = Need(request, "ObjectId").DescendantsAndSelf("ObjectId").FirstOrDefault();
            return id != null ? id.Value.Trim() : Required(request, "ObjectId", "OID");
        }

        private IEnumerable<XElement> Datasheets
        {
            get { return Objects.Where(d => ClassOf(d) == "Datasheet" && (int)d.Attribute("Status") > 0); }
        }

        /// <summary>
        /// ListDatasheetsByStatus: the request is a bare status code; the datasheets that reached
        /// it (Status &gt;= code). ListDatasheetsByObject: &lt;ListDatasheetsByObject&gt;&lt;ObjectId&gt;oid&lt;/ObjectId&gt;.
        /// </summary>
        private string ListDatasheets(string method, Func<XElement, bool> filter)
        {
            return Text(new XElement(method, new XElement("Documents", Datasheets.Where(filter).Select(DocumentEntry))));
        }

        /// <summary>
        /// Counts the sessions that hold the datasheet open (attribute Open, absent when none).
        /// </summary>
        private static XElement Opened(XElement d, int change)
        {
            int open = Math.Max(0, ((int?)d.Attribute("Open") ?? 0) + change);
            d.SetAttributeValue("Open", open == 0 ? null : (object)open);
            return d;
        }

        private static XElement DocumentEntry(XElement d)
        {
            return new XElement("Datasheet", new XAttribute("DocumentId", (string)d.Attribute("OID")), new XAttribute("Status", (string)d.Attribute("Status")),
                new XAttribute("Case", (string)d.Attribute("Case")), new XAttribute("Title", (string)d.Attribute("Title")),
                new XAttribute("Revision", (string)d.Attribute("Revision") ?? "0"), new XAttribute("ObjectId", (string)d.Attribute("ObjectId") ?? ""),
                new XAttribute("TemplateId", (string)d.Attribute("TemplateId") ?? ""));
        }

        /// <summary>
        /// The datasheets a request names: Datasheet elements (anywhere) with DocumentId or
        /// ObjectId, else the root's DocumentId or TargetId.
        /// </summary>
        private List<XElement> RequestedDatasheets(XElement request)
        {
            List<string> ids = Need(request, "Datasheet DocumentId=").DescendantsAndSelf("Datasheet")
                .Select(e => (string)e.Attribute("DocumentId") ?? (string)e.Attribute("ObjectId")).Where(i => !string.IsNullOrEmpty(i)).ToList();
            if (ids.Count == 0)
                ids.Add(Required(request, "DocumentId", "TargetId"));
            return ids.Distinct().Select(i => Document(i, "Datasheet")).ToList();
        }

        /// <summary>
        /// Request: &lt;XMLMessage&gt;&lt;Method&gt;&lt;Datasheet DocumentId= Status=/&gt;... Answers
        /// &lt;XMLMessage&gt;&lt;Method&gt;one element per datasheet&lt;/Method&gt;&lt;/XMLMessage&gt;.
        /// </summary>
        private string Documents(XElement request, string method, Func<XElement, XElement> entry)
        {
            return Text(new XElement("XMLMessage", new XElement(method, RequestedDatasheets(request).Select(entry))));
        }

        /// <summary>
        /// A datasheet's content: Datasheet (Title first, Name and TemplateId) with one Page, a
        /// field per attribute of its object in its case (FieldId = position), a ShowUnit per
        /// Real field, and its sketch fields (Value last).
        /// </summary>
        private XElement DatasheetXml(XElement d, bool content)
        {
            int status = (int)d.Attribute("Status");
            string id = (string)d.Attribute("OID");
            var sheet = new XElement("Datasheet", new XAttribute("Title", (string)d.Attribute("Title")), new XAttribute("DocumentId", id), new XAttribute("TargetId", id),
                new XAttribute("Status", status), new XAttribute("Name", (string)d.Attribute("TemplateId")), new XAttribute("TemplateId", (string)d.Attribute("TemplateId")),
                new XAttribute("Case", (string)d.Attribute("Case")), new XAttribute("Revision", (string)d.Attribute("Revision") ?? "0"),
                new XAttribute("Watermark", watermarks[status]));
            if (!content)
                return sheet;
            sheet.Add(new XElement("Page", new XAttribute("PageId", "1"), new XAttribute("Name", "Page 1"), new XAttribute("TemplatePageId", "1"),
                new XAttribute("TemplateId", (string)d.Attribute("TemplateId"))));
            List<XElement> fields = Fields(d);
            for (int i = 0; i < fields.Count; i++)
                sheet.Add(FieldXml(fields[i], i + 1));
            sheet.Add(d.Elements("Sketch").Select(SketchXml));
            return sheet;
        }

        private List<XElement> Fields(XElement d)
        {
            XElement target = FindObject((string)d.Attribute("ObjectId") ?? "");
            if (target == null)
                return new List<XElement>();
            return target.Elements("Case").Where(c => (string)c.Attribute("Name") == (string)d.Attribute("Case")).Elements("Attribute").ToList();
        }

        private static IEnumerable<XElement> FieldXml(XElement a, int fieldId)
        {
            string type = (string)a.Attribute("DataType");
            string kind = type == "Real" || type == "Integer" || type == "Date" ? type : type == "Boolean" ? "Bool" : "String";
            yield return new XElement("Show" + kind + "Field", new XAttribute("FieldId", fieldId), new XAttribute("PageId", "1"),
                new XAttribute("Substitution", (string)a.Attribute("Name")), new XAttribute("Value", (string)a.Attribute("Data") ?? ""));
            if (type == "Real")
                yield return new XElement("ShowUnit", new XAttribute("UnitId", (string)a.Attribute("Units") ?? ""), new XAttribute("PageId", "1"),
                    new XAttribute("Value", (string)a.Attribute("Units") ?? ""));
        }

        private static XElement SketchXml(XElement s)
        {
            return new XElement("ShowSketchField", new XAttribute("FieldId", (string)s.Attribute("FieldId")), new XAttribute("PageId", "1"),
                new XAttribute("TLX", "0"), new XAttribute("TLY", "0"), new XAttribute("BRX", "100"), new XAttribute("BRY", "60"),
                new XAttribute("Value", (string)s.Attribute("Value") ?? ""));
        }

        /// <summary>
        /// Request: &lt;XMLMessage&gt;&lt;CreateDocuments CaseId= (or CaseName=)&gt;&lt;Datasheet ObjectId= TemplateId=
        /// [Title=]/&gt;... A missing case is the governing case. Each datasheet is filed where its
        /// object is and opened for the caller. Answers the new datasheets (DocumentId, Status, ...).
        /// </summary>
        private string CreateDocuments(XElement request)
        {
            string caseRef = Arg(request, "CaseId", "CaseName");
            string caseName = (string)WorkspaceCase(caseRef ?? GoverningCase).Attribute("Name");
            var created = new List<XElement>();
            foreach (XElement e in Need(request, "Datasheet ObjectId=").DescendantsAndSelf("Datasheet").ToList())
            {
                XElement target = Obj((string)e.Attribute("ObjectId") ?? "");
                string template = (string)e.Attribute("TemplateId");
                if (string.IsNullOrEmpty(template))
                    throw new WorkspaceException("No TemplateId for " + (string)target.Attribute("Name"));
                string title = (string)e.Attribute("Title") ?? (string)target.Attribute("Name") + " Datasheet";
                var d = new XElement("Object", new XAttribute("OID", NewOid()), new XAttribute("Class", "Datasheet"), new XAttribute("ClassDisplayName", "Datasheet"),
                    new XAttribute("Name", title), new XAttribute("ObjectId", (string)target.Attribute("OID")), new XAttribute("Case", caseName),
                    new XAttribute("Title", title), new XAttribute("TemplateId", template), new XAttribute("Status", "1"), new XAttribute("Revision", "0"));
                SetFiledIn(d, FiledIn(target));
                ws.Add(Opened(d, 1));
                created.Add(d);
            }
            if (created.Count == 0)
                throw new WorkspaceException("No Datasheet ObjectId= given");
            return Text(new XElement("XMLMessage", new XElement("CreateDocuments", created.Select(DocumentEntry))));
        }

        /// <summary>
        /// Request as OpenDocuments; Reason (issue), Title (rename), Case or CaseName (recase) on the
        /// Datasheet element or the root. Submit: Current or Issued to Submitted; Check: Submitted
        /// to Checked; Issue: to Issued with a new revision and date; Withdraw: back to Current.
        /// </summary>
        private string ChangeDocuments(XElement request, string method)
        {
            List<XElement> sheets = RequestedDatasheets(request);
            foreach (XElement d in sheets)
            {
                int status = (int)d.Attribute("Status");
                string name = (string)d.Attribute("Title");
                switch (method)
                {
                    case "SubmitDocuments":
                        d.SetAttributeValue("Status", Step(name, status, new[] { 1, 4 }, 2));
                        break;
                    case "CheckDocuments":
                        d.SetAttributeValue("Status", Step(name, status, new[] { 2 }, 3));
                        break;
                    case "IssueDocuments":
                        d.SetAttributeValue("Status", Step(name, status, new[] { 1, 2, 3 }, 4));
                        IssueNow(d, Arg(request, "Reason", "IssueReason") ?? "Issued");
                        break;
                    case "WithdrawDocuments":
                        d.SetAttributeValue("Status", Step(name, status, new[] { 2, 3 }, 1));
                        break;
                    case "RenameDocuments":
                        d.SetAttributeValue("Title", Required(request, "Title", "Name"));
                        d.SetAttributeValue("Name", (string)d.Attribute("Title"));
                        break;
                    default:
                        d.SetAttributeValue("Case", (string)WorkspaceCase(Required(request, "CaseName", "Case")).Attribute("Name"));
                        break;
                }
            }
            Push(method, sheets.Select(d => DatasheetXml(d, method == "RecaseDocuments")));
            return Text(new XElement("XMLMessage", new XElement(method, sheets.Select(DocumentEntry))));
        }

        private static int Step(string name, int status, int[] from, int to)
        {
            if (!from.Contains(status))
                throw new WorkspaceException(name + " is " + statusNames[status] + " and cannot become " + statusNames[to]);
            return to;
        }

        private static void IssueNow(XElement d, string reason)
        {
            d.SetAttributeValue("Revision", ((int?)d.Attribute("Revision") ?? 0) + 1);
            d.SetAttributeValue("LastIssuedDate", (int)(DateTime.Today - new DateTime(1899, 12, 30)).TotalDays);
            d.SetAttributeValue("LastIssueReason", reason);
        }

        /// <summary>
        /// The datasheet update the server pushes: header "method DocumentId", body
        /// &lt;DSUpdate TargetId=&gt;&lt;Datasheet Title= TargetId=...&gt;changed fields&lt;/Datasheet&gt;&lt;/DSUpdate&gt;
        /// (the root names the first datasheet's TargetId).
        /// </summary>
        private void Push(string method, IEnumerable<XElement> sheets)
        {
            List<XElement> list = sheets.ToList();
            dsUpdate = new[] { method + " " + string.Join(",", list.Select(s => (string)s.Attribute("TargetId"))),
                Text(new XElement("DSUpdate", list.Take(1).Select(s => new XAttribute("TargetId", (string)s.Attribute("TargetId"))), list)) };
        }

        /// <summary>
        /// Request: DocumentId (or TargetId), FieldId, Value (SetUnit: UnitId). A field is an
        /// attribute of the datasheet's object, so the change shows in the object's attributes; a
        /// sketch field is kept with the datasheet (a new FieldId adds one).
        /// </summary>
        private string SetField(XElement request, string method)
        {
            XElement d = Document(Required(request, "DocumentId", "TargetId"), "Datasheet");
            if ((int)d.Attribute("Status") != 1)
                throw new WorkspaceException((string)d.Attribute("Title") + " is " + statusNames[(int)d.Attribute("Status")] + " and cannot be edited");
            string fieldId = Required(request, "FieldId");
            XElement sheet = DatasheetXml(d, false);
            if (method == "SetSketchField")
            {
                XElement sketch = d.Elements("Sketch").FirstOrDefault(s => (string)s.Attribute("FieldId") == fieldId);
                if (sketch == null)
                    d.Add(sketch = new XElement("Sketch", new XAttribute("FieldId", fieldId)));
                sketch.SetAttributeValue("Value", Arg(request, "Value") ?? "");
                sheet.Add(SketchXml(sketch));
            }
            else
            {
                List<XElement> fields = Fields(d);
                int index;
                if (!int.TryParse(fieldId, out index) || index < 1 || index > fields.Count)
                    throw new WorkspaceException("No field " + fieldId + " on " + (string)d.Attribute("Title"));
                XElement a = fields[index - 1];
                string type = (string)a.Attribute("DataType");
                if ((method == "SetStringField") == (type == "Real"))
                    throw new WorkspaceException("Field " + fieldId + " is " + type + ", not for " + method);
                if (method == "SetUnit")
                {
                    string unit = Required(request, "UnitId");
                    XElement dim = KnownDimension((string)a.Attribute("UnitsType"));
                    a.SetAttributeValue("Data", Convert((string)a.Attribute("Data"), (string)a.Attribute("Units"), unit, dim));
                    a.SetAttributeValue("Units", unit);
                }
                else
                {
                    string value = Arg(request, "Value") ?? "";
                    a.SetAttributeValue("Data", type == "Real" && value != "" ? Number(ToDouble(value)) : value);
                }
                sheet.Add(FieldXml(a, index));
            }
            Push(method, new[] { sheet });
            return Text(new XElement(method, new XAttribute("DocumentId", (string)d.Attribute("OID")), new XAttribute("FieldId", fieldId), sheet));
        }

        #endregion

        #region Dimensions

        private XElement Dimension(string name)
        {
            return ws.Element("Dimensions").Elements("Dimension").FirstOrDefault(d => (string)d.Attribute("Name") == name);
        }

        private XElement KnownDimension(string name)
        {
            XElement found = Dimension(name);
            if (found == null)
                throw new WorkspaceException("No dimension " + name);
            return found;
        }

        private static XElement Unit(XElement dim, string unitId)
        {
            XElement unit = dim.Elements("DimensionUnit").FirstOrDefault(u => (string)u.Attribute("UnitId") == unitId);
            if (unit == null)
                throw new WorkspaceException("No unit " + unitId + " for " + (string)dim.Attribute("Name"));
            return unit;
        }

        private static string Convert(string data, string from, string to, XElement dim)
        {
            if (string.IsNullOrEmpty(data) || from == to)
                return data;
            return Number(ToDouble(data) * ToDouble((string)Unit(dim, from).Attribute("Factor")) / ToDouble((string)Unit(dim, to).Attribute("Factor")));
        }

        /// <summary>
        /// Request: &lt;ChangeDimensionUnit Name= UnitId=/&gt;: the unit Real values of the dimension
        /// are shown in.
        /// </summary>
        private string ChangeDimensionUnit(XElement request)
        {
            XElement dim = KnownDimension(Required(request, "Name"));
            string unit = (string)Unit(dim, Required(request, "UnitId")).Attribute("UnitId");
            dim.SetAttributeValue("Current", unit);
            return Text(new XElement("ChangeDimensionUnit", new XAttribute("Name", (string)dim.Attribute("Name")), new XAttribute("UnitId", unit)));
        }

        /// <summary>
        /// Request: Name (or UnitSet) of a unit set (SI, Metric, US): every dimension shows its
        /// first unit of the set.
        /// </summary>
        private string ChangeDimensionSet(XElement request)
        {
            string set = Required(request, "Name", "UnitSet");
            var changed = new List<XElement>();
            foreach (XElement dim in ws.Element("Dimensions").Elements("Dimension"))
            {
                XElement unit = dim.Elements("DimensionUnit").FirstOrDefault(u => Split((string)u.Attribute("Sets")).Contains(set));
                if (unit != null)
                {
                    dim.SetAttributeValue("Current", (string)unit.Attribute("UnitId"));
                    changed.Add(new XElement("Dimension", new XAttribute("Name", (string)dim.Attribute("Name")), new XAttribute("UnitId", (string)unit.Attribute("UnitId"))));
                }
            }
            if (changed.Count == 0)
                throw new WorkspaceException("No unit set " + set);
            return Text(new XElement("ChangeDimensionSet", new XAttribute("Name", set), changed));
        }

        #endregion

        #region Diagrams

        private string ListDiagrams(string method)
        {
            return Text(new XElement(method, Objects.Where(d => ClassOf(d) == "Diagram").Select(d => new XElement("Diagram",
                new XAttribute("DocumentId", (string)d.Attribute("OID")), new XAttribute("Name", (string)d.Attribute("Name")), new XAttribute("Status", (string)d.Attribute("Status")),
                new XAttribute("Case", (string)d.Attribute("Case")), new XAttribute("DiagramClass", (string)d.Attribute("DiagramClass"))))));
        }

        /// <summary>
        /// Request: Name, optional DiagramClass (PFD), CaseName, FolderID, Items (OIDs on it).
        /// Answers the new OID.
        /// </summary>
        private string CreateDiagram(XElement request)
        {
            string name = Required(request, "Name");
            string items = string.Join(" ", Split(Arg(request, "Items")).Select(i => (string)Obj(i).Attribute("OID")));
            string folder = Arg(request, "FolderID");
            string oid = NewOid();
            ws.Add(new XElement("Object", new XAttribute("OID", oid), new XAttribute("Class", "Diagram"), new XAttribute("ClassDisplayName", Arg(request, "DiagramClass") ?? "PFD"),
                new XAttribute("Name", name), IsRoot(folder) ? null : new XAttribute("Folders", (string)Folder(folder).Attribute("OID")),
                new XAttribute("DiagramClass", Arg(request, "DiagramClass") ?? "PFD"), new XAttribute("Case", (string)WorkspaceCase(Arg(request, "CaseName") ?? GoverningCase).Attribute("Name")),
                new XAttribute("Status", "1"), new XAttribute("Items", items)));
            return oid;
        }

        /// <summary>
        /// Request: ServerReference (the diagram's OID), optional Reason. Status steps as for
        /// datasheets.
        /// </summary>
        private string ChangeDiagram(XElement request, string method)
        {
            XElement d = Document(Required(request, "ServerReference"), "Diagram");
            int status = (int)d.Attribute("Status");
            string name = (string)d.Attribute("Name");
            int next = method == "SubmitDiagrams" ? Step(name, status, new[] { 1, 4 }, 2) : method == "CheckDiagrams" ? Step(name, status, new[] { 2 }, 3)
                : method == "IssueDiagrams" ? Step(name, status, new[] { 1, 2, 3 }, 4) : Step(name, status, new[] { 2, 3 }, 1);
            d.SetAttributeValue("Status", next);
            if (next == 4)
                IssueNow(d, Arg(request, "Reason") ?? "Issued");
            return Text(new XElement(method, new XAttribute("ServerReference", (string)d.Attribute("OID")), new XAttribute("Status", next),
                new XAttribute("StatusName", statusNames[next])));
        }

        #endregion
    }
}
