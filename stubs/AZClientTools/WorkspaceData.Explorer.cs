// Stand-in for the ABE workspace server: the explorer service (folders, objects and their attributes).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace AZClientTools
{
    public partial class WorkspaceData
    {
        private static readonly string[] notEquipment = { "File", "Bridge", "Datasheet", "Diagram", "Stream" };

        private void RegisterExplorer()
        {
            Register(Explorer, "GetFolderContents", GetFolderContents);
            Register(Explorer, "GetObjectAttributes", GetObjectAttributes);
            Register(Explorer, "GetMultipleObjectAttributes", GetObjectAttributes);
            Register(Explorer, "GetSubFolders", GetSubFolders);
            Register(Explorer, "GetSelectedObjects", r => Text(Hierarchy()));
            Register(Explorer, "GetFolderHierarchy", r => Text(Hierarchy()));
            Register(Explorer, "GetDocumentHierarchy", r => Text(DocumentHierarchy()));
            Register(Explorer, "GetObjectProperties", GetObjectProperties);
            Register(Explorer, "GetModifyViewAttrPriviledge", r => "True");
            Register(Explorer, "CreateFolder", CreateFolder);
            Register(Explorer, "RenameFolder", RenameFolder);
            Register(Explorer, "DeleteFolder", DeleteFolder);
            Register(Explorer, "AddFolderContent", r => FileObjects(r, "AddFolderContent", false, false));
            Register(Explorer, "PasteFolderContents", r => FileObjects(r, "PasteFolderContents", false, false));
            Register(Explorer, "AddFolderOriginalContent", r => FileObjects(r, "AddFolderOriginalContent", false, true));
            Register(Explorer, "RemoveFolderContent", r => FileObjects(r, "RemoveFolderContent", true, false));
            Register(Explorer, "RemoveFolderOriginalContent", r => FileObjects(r, "RemoveFolderOriginalContent", true, true));
            Register(Explorer, "CreateObject", CreateObject);
            Register(Explorer, "CloneObject", r => CopyObject(r, true));
            Register(Explorer, "CopyObject", r => CopyObject(r, false));
            Register(Explorer, "DeleteObjects", DeleteObjects);
            Register(Explorer, "RunMethod", r => RunScript(r, false));
            Register(Explorer, "RunRule", r => RunScript(r, true));
        }

        #region Model

        private IEnumerable<XElement> Objects { get { return ws.Elements("Object"); } }

        /// <summary>
        /// The object, or folder, with the OID; null when there is none.
        /// </summary>
        private XElement FindObject(string oid)
        {
            return Objects.Concat(ws.Descendants("Folder")).FirstOrDefault(o => (string)o.Attribute("OID") == oid);
        }

        private XElement Obj(string oid)
        {
            XElement found = FindObject(oid);
            if (found == null)
                throw new WorkspaceException("No object with OID " + oid);
            return found;
        }

        private static bool IsRoot(string oid)
        {
            return string.IsNullOrEmpty(oid) || oid == "0" || oid == "-1";
        }

        /// <summary>
        /// The folder with the OID; the workspace itself for the root ("", "0" or "-1").
        /// </summary>
        private XElement Folder(string oid)
        {
            if (IsRoot(oid))
                return ws;
            XElement found = ws.Descendants("Folder").FirstOrDefault(f => (string)f.Attribute("OID") == oid);
            if (found == null)
                throw new WorkspaceException("No folder with OID " + oid);
            return found;
        }

        private static string ClassOf(XElement o)
        {
            return o.Name == "Folder" ? "Folder" : (string)o.Attribute("Class");
        }

        private static string DisplayClass(XElement o)
        {
            return (string)o.Attribute("ClassDisplayName") ?? ClassOf(o);
        }

        private static bool IsEquipment(XElement o)
        {
            return !notEquipment.Contains(ClassOf(o));
        }

        private static List<string> FiledIn(XElement o)
        {
            return Split((string)o.Attribute("Folders")).ToList();
        }

        private static void SetFiledIn(XElement o, IEnumerable<string> folders)
        {
            string list = string.Join(" ", folders.Distinct());
            o.SetAttributeValue("Folders", list.Length == 0 ? null : list);
        }

        private IEnumerable<XElement> ObjectsIn(string folderOid)
        {
            return Objects.Where(o => FiledIn(o).Contains(folderOid));
        }

        #endregion

        #region Folders

        /// <summary>
        /// Request: OID or FolderOID (root "0"), optional Filter (a class, e.g. "Streams": with the
        /// root, every object of the class), Column (Name) or Columns (Type) children.
        /// </summary>
        private string GetFolderContents(XElement request)
        {
            string oid = Arg(request, "OID", "FolderOID") ?? "0";
            string filter = Arg(request, "Filter");
            XElement folder = Folder(oid);
            List<string> columns = request == null ? new List<string>() : request.Elements()
                .Where(e => e.Name == "Column" || e.Name == "Columns").Select(e => (string)e.Attribute("Name") ?? (string)e.Attribute("Type")).Where(c => c != null).ToList();
            if (columns.Count < 2)
                columns = new List<string> { "DisplayName", "Class" };
            IEnumerable<XElement> items;
            if (!string.IsNullOrEmpty(filter))
                items = (IsRoot(oid) ? Objects : ObjectsIn(oid)).Where(o => string.Equals(filter, ClassOf(o), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(filter, ClassOf(o) + "s", StringComparison.OrdinalIgnoreCase));
            else
                items = folder.Elements("Folder").Concat(IsRoot(oid) ? Enumerable.Empty<XElement>() : ObjectsIn(oid));
            return Text(new XElement("GetFolderContents", new XAttribute("OID", oid), new XAttribute("Name", (string)folder.Attribute("Name") ?? Name),
                new XElement("Objects", items.Select(o => new XElement("Object",
                    new XAttribute("OID", (string)o.Attribute("OID")), new XAttribute("Class", ClassOf(o)), new XAttribute("Name", (string)o.Attribute("Name")),
                    new XAttribute("DataType", "Object"), new XAttribute("IsShared", FiledIn(o).Count > 1 ? "1" : "0"),
                    new XElement("Columns", columns.Select(c => new XElement("Column", new XAttribute("Name", c), new XAttribute("Data", ColumnData(o, c))))))))));
        }

        private string ColumnData(XElement o, string column)
        {
            if (column == "DisplayName" || column == "Name")
                return (string)o.Attribute("Name");
            if (column == "Class")
                return DisplayClass(o);
            XElement stored = o.Elements("Case").Where(c => (string)c.Attribute("Name") == GoverningCase).Elements("Attribute")
                .FirstOrDefault(a => (string)a.Attribute("Name") == column);
            return stored == null ? "" : (string)stored.Attribute("Data");
        }

        /// <summary>
        /// Request: FolderOID (or OID), Depth (default 10). The sub folders nested as Folder
        /// elements with OID, Name and Class.
        /// </summary>
        private string GetSubFolders(XElement request)
        {
            string oid = Arg(request, "FolderOID", "OID") ?? "0";
            int depth;
            if (!int.TryParse(Arg(request, "Depth"), out depth) || depth < 1)
                depth = 10;
            Func<XElement, int, XElement> tree = null;
            tree = (f, level) => new XElement("Folder", new XAttribute("OID", (string)f.Attribute("OID")), new XAttribute("Name", (string)f.Attribute("Name")),
                new XAttribute("Class", "Folder"), level > 1 ? f.Elements("Folder").Select(s => tree(s, level - 1)) : null);
            return Text(new XElement("GetSubFolders", new XAttribute("OID", oid), Folder(oid).Elements("Folder").Select(f => tree(f, depth))));
        }

        /// <summary>
        /// The equipment (not files, bridges, documents or streams) in the folder tree, each object
        /// under every folder it is filed in (InFolder="1"), unfiled ones at the top (InFolder="0").
        /// </summary>
        private XElement Hierarchy()
        {
            Func<XElement, XElement> folder = null;
            folder = f => new XElement("Folder", new XAttribute("OID", (string)f.Attribute("OID")), new XAttribute("Name", (string)f.Attribute("Name")),
                new XAttribute("DisplayName", (string)f.Attribute("Name")), f.Elements("Folder").Select(folder),
                ObjectsIn((string)f.Attribute("OID")).Where(IsEquipment).Select(o => HierarchyObject(o, "1")));
            return new XElement("WorkspaceObjects", ws.Elements("Folder").Select(folder),
                Objects.Where(o => IsEquipment(o) && FiledIn(o).Count == 0).Select(o => HierarchyObject(o, "0")));
        }

        /// <summary>
        /// &lt;All&gt;&lt;Datasheets|Diagrams&gt;&lt;Document OID Name Status="Current|Submitted|Checked|Issued"/&gt;...,
        /// &lt;Files&gt;&lt;File OID Name/&gt;... (files and bridges).
        /// </summary>
        private XElement DocumentHierarchy()
        {
            Func<string, IEnumerable<XElement>> documents = cls => Objects.Where(d => ClassOf(d) == cls && (int)d.Attribute("Status") > 0)
                .Select(d => new XElement("Document", new XAttribute("OID", (string)d.Attribute("OID")), new XAttribute("Name", (string)d.Attribute("Title") ?? (string)d.Attribute("Name")),
                    new XAttribute("Status", statusNames[(int)d.Attribute("Status")])));
            return new XElement("All", new XElement("Datasheets", documents("Datasheet")), new XElement("Diagrams", documents("Diagram")),
                new XElement("Files", Objects.Where(f => ClassOf(f) == "File" || ClassOf(f) == "Bridge")
                    .Select(f => new XElement("File", new XAttribute("OID", (string)f.Attribute("OID")), new XAttribute("Name", (string)f.Attribute("Name"))))));
        }

        private static XElement HierarchyObject(XElement o, string inFolder)
        {
            return new XElement("Object", new XAttribute("OID", (string)o.Attribute("OID")), new XAttribute("Name", (string)o.Attribute("Name")),
                new XAttribute("DisplayName", (string)o.Attribute("Name")), new XAttribute("Class", ClassOf(o)), new XAttribute("InFolder", inFolder));
        }

        /// <summary>
        /// Request: FolderID (or ParentID; the root when absent) and Name. Answers the new OID.
        /// </summary>
        private string CreateFolder(XElement request)
        {
            string name = Required(request, "Name");
            XElement parent = Folder(Arg(request, "ParentID", "FolderID"));
            string oid = NewOid();
            parent.Add(new XElement("Folder", new XAttribute("OID", oid), new XAttribute("Name", name)));
            return oid;
        }

        /// <summary>
        /// Request: FolderID and Name.
        /// </summary>
        private string RenameFolder(XElement request)
        {
            string oid = Required(request, "FolderID");
            XElement folder = IsRoot(oid) ? null : Folder(oid);
            if (folder == null)
                throw new WorkspaceException("The root folder cannot be renamed");
            folder.SetAttributeValue("Name", Required(request, "Name"));
            return Text(new XElement("RenameFolder", new XAttribute("FolderID", oid), new XAttribute("Name", (string)folder.Attribute("Name"))));
        }

        /// <summary>
        /// Request: FolderID. The folder and its sub folders go; objects filed only there become
        /// unfiled.
        /// </summary>
        private string DeleteFolder(XElement request)
        {
            string oid = Required(request, "FolderID");
            XElement folder = IsRoot(oid) ? null : Folder(oid);
            if (folder == null)
                throw new WorkspaceException("The root folder cannot be deleted");
            int folders = folder.DescendantsAndSelf("Folder").Count();
            int unfiled = RemoveFolder(folder);
            return Text(new XElement("DeleteFolder", new XAttribute("FolderID", oid), new XAttribute("Folders", folders), new XAttribute("Unfiled", unfiled)));
        }

        /// <summary>
        /// Removes the folder and its sub folders from the tree and from the objects filed there;
        /// answers how many objects became unfiled.
        /// </summary>
        private int RemoveFolder(XElement folder)
        {
            var gone = folder.DescendantsAndSelf("Folder").Select(f => (string)f.Attribute("OID")).ToList();
            folder.Remove();
            int unfiled = 0;
            foreach (XElement o in Objects.Where(o => FiledIn(o).Intersect(gone).Any()).ToList())
            {
                SetFiledIn(o, FiledIn(o).Except(gone));
                if (FiledIn(o).Count == 0)
                    unfiled++;
            }
            return unfiled;
        }

        /// <summary>
        /// Request: FolderID and the objects (OID, MultipleOIDs or Object OID= children). Adding files
        /// an object in the folder too (as its original folder for the Original variant); a folder
        /// added is moved there. Removing takes the folder out of the object's folders.
        /// </summary>
        private string FileObjects(XElement request, string method, bool remove, bool original)
        {
            string folderOid = Required(request, "FolderID");
            XElement folder = Folder(folderOid);
            List<string> oids = Oids(request).Where(o => o != folderOid).ToList();
            foreach (string oid in oids)
            {
                XElement subFolder = Obj(oid).Name == "Folder" ? Obj(oid) : null;
                if (subFolder != null)
                {
                    if (remove || folder.AncestorsAndSelf().Contains(subFolder))
                        throw new WorkspaceException("Folder " + oid + " cannot be moved there");
                    subFolder.Remove();
                    folder.Add(subFolder);
                    continue;
                }
                XElement o = Obj(oid);
                List<string> filed = FiledIn(o);
                if (remove)
                    filed.Remove(folderOid);
                else if (original)
                    filed.Insert(0, folderOid);
                else
                    filed.Add(folderOid);
                SetFiledIn(o, IsRoot(folderOid) ? filed.Where(f => !IsRoot(f)) : filed);
            }
            return Text(new XElement(method, new XAttribute("FolderID", folderOid), new XAttribute("Count", oids.Count)));
        }

        #endregion

        #region Attributes

        /// <summary>
        /// Request (Attributes): OID, or MultipleOIDs for several objects; AllCases="1" for every
        /// case, else CaseName or the governing case; SpecificAttributes (comma separated) to
        /// limit the attributes (ItemNumber always comes). One object answers &lt;Attributes OID Class ClassDisplayName
        /// Name&gt;&lt;Case Name [Governing="1"]&gt;&lt;Attribute Name DataType Multiplicity&gt;&lt;String|Real|...
        /// Data IsSet [Units UnitsType UnitsDisplay]/&gt;; MultipleOIDs answers them inside
        /// &lt;ObjectAttributes&gt;.
        /// </summary>
        private string GetObjectAttributes(XElement request)
        {
            Need(request, "OID or MultipleOIDs");
            List<string> multiple = Split((string)request.Attribute("MultipleOIDs")).ToList();
            if (multiple.Count == 0)
                return Text(AttributesOf(Obj(Required(request, "OID")), request));
            return Text(new XElement("ObjectAttributes", multiple.Select(oid => AttributesOf(Obj(oid), request))));
        }

        private XElement AttributesOf(XElement o, XElement request)
        {
            bool allCases = (string)request.Attribute("AllCases") == "1";
            string wanted = (string)request.Attribute("CaseName");
            string[] specific = ((string)request.Attribute("SpecificAttributes") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).ToArray();
            List<string> cases = CaseNames(o);
            string governing = GoverningOf(o);
            if (!allCases && !cases.Contains(wanted ?? ""))
                wanted = governing;
            var result = new XElement("Attributes", new XAttribute("OID", (string)o.Attribute("OID")), new XAttribute("Class", ClassOf(o)),
                new XAttribute("ClassDisplayName", DisplayClass(o)), new XAttribute("Name", (string)o.Attribute("Name")));
            foreach (string name in cases.Where(c => allCases || c == wanted))
            {
                result.Add(new XElement("Case", new XAttribute("Name", name), name == governing ? new XAttribute("Governing", "1") : null,
                    CaseAttributes(o, name).Where(a => specific.Length == 0 || specific.Contains((string)a.Attribute("Name")) || (string)a.Attribute("Name") == "ItemNumber")));
            }
            return result;
        }

        /// <summary>
        /// The cases of an object: its own, or for an object without any (documents, files) its
        /// document case or the governing case.
        /// </summary>
        private List<string> CaseNames(XElement o)
        {
            List<string> names = o.Elements("Case").Select(c => (string)c.Attribute("Name")).ToList();
            if (names.Count == 0)
                names.Add((string)o.Attribute("Case") ?? GoverningCase);
            return names;
        }

        private string GoverningOf(XElement o)
        {
            List<string> names = CaseNames(o);
            return names.Contains(GoverningCase) ? GoverningCase : names[0];
        }

        private IEnumerable<XElement> CaseAttributes(XElement o, string caseName)
        {
            foreach (XElement a in o.Elements("Case").Where(c => (string)c.Attribute("Name") == caseName).Elements("Attribute"))
                yield return AttributeReply(a);
            string cls = ClassOf(o);
            if (cls == "Datasheet" || cls == "Diagram")
            {
                int status = (int)o.Attribute("Status");
                yield return Value("Status", "Integer", status.ToString());
                yield return Value("CaseName", "String", (string)o.Attribute("Case"));
                yield return Value("DocumentName", "String", (string)o.Attribute("Title") ?? (string)o.Attribute("Name"));
                yield return Value(cls == "Datasheet" ? "TemplateId" : "DiagramClass", "String", (string)o.Attribute(cls == "Datasheet" ? "TemplateId" : "DiagramClass"));
                yield return Value("Revision", "Integer", (string)o.Attribute("Revision") ?? "0");
                if (o.Attribute("Open") != null)
                    yield return Value("Open", "Integer", (string)o.Attribute("Open"));
                if (o.Attribute("LastIssuedDate") != null)
                {
                    yield return Value("LastIssuedDate", "Date", (string)o.Attribute("LastIssuedDate"));
                    yield return Value("LastIssueReason", "String", (string)o.Attribute("LastIssueReason"));
                }
                if (cls == "Diagram" && (status == 2 || status == 3))
                {
                    yield return new XElement("Attribute", new XAttribute("Name", status == 2 ? "SubmittedSchematic" : "CheckedSchematic"),
                        new XAttribute("DataType", "Object"), new XAttribute("Multiplicity", "1"), new XElement("Object", new XAttribute("IsSet", "1"),
                            new XAttribute("OID", (string)o.Attribute("OID")), new XAttribute("Name", (string)o.Attribute("Name"))));
                }
            }
            else if (cls == "File" || cls == "Bridge")
            {
                yield return Value("Filename", "String", (string)o.Attribute("Name"));
                yield return Value("Version", "Integer", (string)o.Attribute("Version") ?? "1");
            }
            List<string> filed = FiledIn(o);
            if (filed.Count > 0)
            {
                yield return new XElement("Attribute", new XAttribute("Name", "Folders"), new XAttribute("DataType", "Object"), new XAttribute("Multiplicity", "n"),
                    new XElement("Vector", new XAttribute("Count", filed.Count), new XAttribute("AttributeClass", "Folder"),
                        filed.Select((f, i) => new XElement("Object", new XAttribute("Index", i), new XAttribute("OID", f),
                            new XAttribute("Name", (string)Folder(f).Attribute("Name")), new XAttribute("AttributeClass", "Folder")))));
            }
        }

        /// <summary>
        /// A stored attribute as the server shows it; a Real in the current unit of its dimension.
        /// </summary>
        private XElement AttributeReply(XElement a)
        {
            string type = (string)a.Attribute("DataType");
            XElement reply = Value((string)a.Attribute("Name"), type, (string)a.Attribute("Data"));
            if (type == "Real")
            {
                string dimension = (string)a.Attribute("UnitsType");
                string units = (string)a.Attribute("Units");
                XElement dim = Dimension(dimension);
                string current = dim == null ? units : (string)dim.Attribute("Current");
                XElement value = reply.Elements().First();
                value.SetAttributeValue("Data", dim == null ? (string)a.Attribute("Data") : Convert((string)a.Attribute("Data"), units, current, dim));
                value.SetAttributeValue("Units", current);
                value.SetAttributeValue("UnitsType", dimension);
                value.SetAttributeValue("UnitsDisplay", current);
            }
            return reply;
        }

        private static XElement Value(string name, string type, string data)
        {
            return new XElement("Attribute", new XAttribute("Name", name), new XAttribute("DataType", type), new XAttribute("Multiplicity", "1"),
                new XElement(type, new XAttribute("Data", data ?? ""), new XAttribute("IsSet", string.IsNullOrEmpty(data) ? "0" : "1")));
        }

        /// <summary>
        /// Request: MultipleOIDs (or OID). One Properties element per object with Property Name
        /// Value pairs: OID, Name (the class), Class, DisplayName, IsShared, Governing Case, Has Clones.
        /// </summary>
        private string GetObjectProperties(XElement request)
        {
            List<string> oids = Oids(Need(request, "MultipleOIDs"));
            return Text(new XElement("GetObjectProperties", oids.Select(oid =>
            {
                XElement o = Obj(oid);
                var properties = new Dictionary<string, string>
                {
                    { "OID", oid }, { "Name", ClassOf(o) }, { "Class", ClassOf(o) }, { "DisplayName", (string)o.Attribute("Name") },
                    { "IsShared", FiledIn(o).Count > 1 ? "1" : "0" }, { "Governing Case", GoverningOf(o) },
                    { "Has Clones", (string)o.Attribute("HasClones") == "1" ? "True" : "False" }
                };
                return new XElement("Properties", properties.Select(p => new XElement("Property", new XAttribute("Name", p.Key), new XAttribute("Value", p.Value))));
            })));
        }

        #endregion

        #region Objects

        /// <summary>
        /// Request: Class, Name, optional FolderID and CaseName. The object gets the attributes of
        /// the first object of its class, unset, and ItemNumber = Name. Answers the new OID.
        /// </summary>
        private string CreateObject(XElement request)
        {
            string cls = Required(request, "Class");
            string name = Required(request, "Name");
            string caseName = Arg(request, "CaseName") ?? GoverningCase;
            WorkspaceCase(caseName);
            XElement prototype = Objects.FirstOrDefault(o => ClassOf(o) == cls);
            var attributes = new List<XElement> { new XElement("Attribute", new XAttribute("Name", "ItemNumber"), new XAttribute("DataType", "String"), new XAttribute("Data", name)) };
            if (prototype != null)
            {
                attributes.AddRange(prototype.Elements("Case").Elements("Attribute").Where(a => (string)a.Attribute("Name") != "ItemNumber")
                    .GroupBy(a => (string)a.Attribute("Name")).Select(g => new XElement(g.First())));
                attributes.ForEach(a => { if ((string)a.Attribute("Name") != "ItemNumber") a.SetAttributeValue("Data", ""); });
            }
            string oid = NewOid();
            var created = new XElement("Object", new XAttribute("OID", oid), new XAttribute("Class", cls),
                new XAttribute("ClassDisplayName", prototype == null ? cls : DisplayClass(prototype)), new XAttribute("Name", name),
                new XElement("Case", new XAttribute("Name", caseName), attributes));
            string folder = Arg(request, "FolderID");
            if (!IsRoot(folder))
                created.SetAttributeValue("Folders", (string)Folder(folder).Attribute("OID"));
            ws.Add(created);
            return oid;
        }

        /// <summary>
        /// Request: OID, optional Name and FolderID. A copy with all cases and values, filed where
        /// the source is (or in FolderID). A clone marks its source as having clones. Answers the
        /// new OID.
        /// </summary>
        private string CopyObject(XElement request, bool clone)
        {
            XElement source = Obj(Required(request, "OID"));
            if (source.Name == "Folder")
                throw new WorkspaceException("A folder cannot be copied");
            string oid = NewOid();
            var copy = new XElement(source);
            copy.SetAttributeValue("OID", oid);
            copy.SetAttributeValue("Name", Arg(request, "Name") ?? (string)source.Attribute("Name") + (clone ? " Clone" : " Copy"));
            copy.SetAttributeValue("HasClones", null);
            copy.SetAttributeValue("CloneOf", clone ? (string)source.Attribute("OID") : null);
            string folder = Arg(request, "FolderID");
            if (folder != null)
                SetFiledIn(copy, IsRoot(folder) ? new string[0] : new[] { (string)Folder(folder).Attribute("OID") });
            foreach (XElement item in copy.Elements("Case").Elements("Attribute").Where(a => (string)a.Attribute("Name") == "ItemNumber"))
                item.SetAttributeValue("Data", (string)copy.Attribute("Name"));
            if (clone)
                source.SetAttributeValue("HasClones", "1");
            ws.Add(copy);
            return oid;
        }

        /// <summary>
        /// Request: &lt;DeleteObjects&gt;&lt;Object OID="..."/&gt;... (or OID / MultipleOIDs).
        /// </summary>
        private string DeleteObjects(XElement request)
        {
            List<string> oids = Oids(Need(request, "Object OID= children"));
            if (oids.Count == 0)
                throw new WorkspaceException("No objects given");
            List<XElement> found = oids.Select(Obj).ToList();
            found.ForEach(o => { if (o.Name == "Folder") RemoveFolder(o); else o.Remove(); });
            return Text(new XElement("DeleteObjects", new XAttribute("Count", found.Count), found.Select(o => new XElement("Object", new XAttribute("OID", (string)o.Attribute("OID"))))));
        }

        /// <summary>
        /// Request: OID, Method (RunMethod) or Rule (RunRule), optional CaseName. A method reports
        /// the object's values in a dialog box; a rule reports the attributes that are not set.
        /// </summary>
        private string RunScript(XElement request, bool rule)
        {
            XElement o = Obj(Required(request, "OID"));
            string script = Arg(request, rule ? "Rule" : "Method", "Name") ?? (rule ? "CheckRequired" : "Report");
            string caseName = Arg(request, "CaseName") ?? GoverningOf(o);
            List<XElement> values = CaseAttributes(o, caseName).Where(a => (string)a.Attribute("Multiplicity") == "1").ToList();
            IEnumerable<string> lines = rule
                ? values.Where(a => (string)a.Elements().First().Attribute("IsSet") != "1").Select(a => "Attribute " + (string)a.Attribute("Name") + " is not set")
                : values.Select(a => (string)a.Attribute("Name") + " = " + (string)a.Elements().First().Attribute("Data") + " " + ((string)a.Elements().First().Attribute("UnitsDisplay") ?? "")).Select(s => s.Trim());
            List<string> text = lines.ToList();
            if (text.Count == 0)
                text.Add(rule ? "All attributes of " + (string)o.Attribute("Name") + " are set" : "No values");
            return Text(new XElement(rule ? "RunRule" : "RunMethod", new XAttribute("OID", (string)o.Attribute("OID")), new XAttribute(rule ? "Rule" : "Method", script),
                new XElement("DialogBox", new XAttribute("Title", script + " on " + (string)o.Attribute("Name") + " (" + caseName + ")"),
                    text.Select(t => new XElement("Label", new XAttribute("Text", t))),
                    new XElement("Button", new XAttribute("Text", "OK"), new XAttribute("Result", "1")))));
        }

        #endregion
    }
}
