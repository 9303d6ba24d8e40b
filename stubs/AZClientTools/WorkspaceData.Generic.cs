// Stand-in for the ABE workspace server: the generic service (object lists, modules and KBs, cases).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace AZClientTools
{
    public partial class WorkspaceData
    {
        private void RegisterGeneric()
        {
            Register(Generic, "ListObjects", ListObjects);
            Register(Generic, "ListKB", ListKB);
            Register(Generic, "ObjectClass", r => ClassOf(Obj(Required(r, "OID"))));
            Register(Generic, "ListCases", r => Text(new XElement("ListCases", ws.Elements("Case").Select(c => new XElement(c)))));
            Register(Generic, "CreateCase", CreateCase);
            Register(Generic, "RenameCase", RenameCase);
            Register(Generic, "DeleteCase", DeleteCase);
            Register(Generic, "SetGoverningCase", SetGoverningCase);
            Register(Generic, "AssignObjectCase", r => ObjectCase(r, "AssignObjectCase"));
            Register(Generic, "RemoveObjectCase", r => ObjectCase(r, "RemoveObjectCase"));
            Register(Generic, "CopyObjectCase", r => ObjectCase(r, "CopyObjectCase"));
        }

        private string GoverningCase
        {
            get { return (string)ws.Elements("Case").First(c => (string)c.Attribute("Governing") == "1").Attribute("Name"); }
        }

        private XElement WorkspaceCase(string name)
        {
            XElement found = ws.Elements("Case").FirstOrDefault(c => (string)c.Attribute("Name") == name || (string)c.Attribute("ID") == name);
            if (found == null)
                throw new WorkspaceException("No case " + name);
            return found;
        }

        /// <summary>
        /// Request: FilterClass: empty or "FolderItem" for every object, "Module" for the modules,
        /// else a class. Answers Object elements with OID, KnownName, Name and Class.
        /// </summary>
        private string ListObjects(XElement request)
        {
            string filter = Arg(request, "FilterClass") ?? "";
            IEnumerable<XElement> found = filter == "Module" ? ws.Elements("Module")
                : Objects.Where(o => filter == "" || filter == "FolderItem" || string.Equals(filter, ClassOf(o), StringComparison.OrdinalIgnoreCase));
            return Text(new XElement("ListObjects", found.Select(o => new XElement("Object", new XAttribute("OID", (string)o.Attribute("OID")),
                new XAttribute("KnownName", (string)o.Attribute("KnownName") ?? (string)o.Attribute("Name")), new XAttribute("Name", (string)o.Attribute("Name")),
                new XAttribute("Class", o.Name == "Module" ? "Module" : ClassOf(o)), new XAttribute("Editable", (string)o.Attribute("Editable") ?? "1")))));
        }

        /// <summary>
        /// Request: OID of a module. Answers its KB elements (KBName, Display, CaseFixed).
        /// </summary>
        private string ListKB(XElement request)
        {
            string oid = Required(request, "OID");
            XElement module = ws.Elements("Module").FirstOrDefault(m => (string)m.Attribute("OID") == oid);
            if (module == null && FindObject(oid) == null)
                throw new WorkspaceException("No module with OID " + oid);
            return Text(new XElement("ListKB", new XAttribute("OID", oid), module == null ? null : module.Elements("KB").Select(k => new XElement(k))));
        }

        /// <summary>
        /// Request: CaseName, optional CopyFrom (a case whose values the objects that have it copy).
        /// Answers the new case ID.
        /// </summary>
        private string CreateCase(XElement request)
        {
            string name = Required(request, "CaseName", "Name");
            if (ws.Elements("Case").Any(c => (string)c.Attribute("Name") == name))
                throw new WorkspaceException("Case " + name + " exists");
            string id = (ws.Elements("Case").Select(c => (int)c.Attribute("ID")).Max() + 1).ToString();
            ws.Elements("Case").Last().AddAfterSelf(new XElement("Case", new XAttribute("ID", id), new XAttribute("Name", name)));
            string from = Arg(request, "CopyFrom");
            if (from != null)
            {
                WorkspaceCase(from);
                foreach (XElement source in Objects.Elements("Case").Where(c => (string)c.Attribute("Name") == from).ToList())
                    source.Parent.Add(new XElement("Case", new XAttribute("Name", name), source.Elements().Select(a => new XElement(a))));
            }
            return id;
        }

        /// <summary>
        /// Request: CaseNameOld and CaseName (the new name).
        /// </summary>
        private string RenameCase(XElement request)
        {
            string old = Required(request, "CaseNameOld");
            string name = Required(request, "CaseName");
            if (ws.Elements("Case").Any(c => (string)c.Attribute("Name") == name))
                throw new WorkspaceException("Case " + name + " exists");
            WorkspaceCase(old).SetAttributeValue("Name", name);
            foreach (XElement c in Objects.Elements("Case").Where(c => (string)c.Attribute("Name") == old))
                c.SetAttributeValue("Name", name);
            foreach (XElement d in Objects.Where(d => (string)d.Attribute("Case") == old))
                d.SetAttributeValue("Case", name);
            return Text(new XElement("RenameCase", new XAttribute("CaseNameOld", old), new XAttribute("CaseName", name)));
        }

        /// <summary>
        /// Request: CaseName. The governing case and a case a document uses cannot be deleted.
        /// </summary>
        private string DeleteCase(XElement request)
        {
            string name = Required(request, "CaseName");
            XElement found = WorkspaceCase(name);
            if ((string)found.Attribute("Governing") == "1")
                throw new WorkspaceException("The governing case " + name + " cannot be deleted");
            if (Objects.Any(d => (string)d.Attribute("Case") == name))
                throw new WorkspaceException("Case " + name + " is used by a document");
            found.Remove();
            List<XElement> cases = Objects.Elements("Case").Where(c => (string)c.Attribute("Name") == name).ToList();
            cases.ForEach(c => c.Remove());
            return Text(new XElement("DeleteCase", new XAttribute("CaseName", name), new XAttribute("Objects", cases.Count)));
        }

        /// <summary>
        /// Request: CaseName.
        /// </summary>
        private string SetGoverningCase(XElement request)
        {
            XElement found = WorkspaceCase(Required(request, "CaseName"));
            foreach (XElement c in ws.Elements("Case"))
                c.SetAttributeValue("Governing", null);
            found.SetAttributeValue("Governing", "1");
            return Text(new XElement("SetGoverningCase", new XAttribute("CaseName", (string)found.Attribute("Name"))));
        }

        /// <summary>
        /// Request: OID (or MultipleOIDs) and CaseName; CopyObjectCase also SourceCaseName (default
        /// the object's governing case). Assign gives the objects the case with the values of their
        /// governing case, Remove takes it away (not an object's last case), Copy copies the values
        /// of the source case into it.
        /// </summary>
        private string ObjectCase(XElement request, string method)
        {
            string name = (string)WorkspaceCase(Required(request, "CaseName")).Attribute("Name");
            List<string> oids = Oids(request);
            if (oids.Count == 0)
                throw new WorkspaceException("No objects given");
            foreach (XElement o in oids.Select(Obj))
            {
                XElement target = o.Elements("Case").FirstOrDefault(c => (string)c.Attribute("Name") == name);
                if (method == "RemoveObjectCase")
                {
                    if (target == null || o.Elements("Case").Count() == 1)
                        throw new WorkspaceException("Case " + name + " cannot be removed from " + (string)o.Attribute("Name"));
                    target.Remove();
                    continue;
                }
                string from = method == "CopyObjectCase" ? Arg(request, "SourceCaseName") ?? GoverningOf(o) : GoverningOf(o);
                XElement source = o.Elements("Case").FirstOrDefault(c => (string)c.Attribute("Name") == from);
                if (method == "AssignObjectCase" && target != null)
                    throw new WorkspaceException((string)o.Attribute("Name") + " has case " + name);
                if (method == "CopyObjectCase" && (target == null || source == null))
                    throw new WorkspaceException((string)o.Attribute("Name") + " lacks case " + (target == null ? name : from));
                if (target != null)
                    target.Remove();
                o.Add(new XElement("Case", new XAttribute("Name", name), source == null ? null : source.Elements().Select(a => new XElement(a))));
            }
            return Text(new XElement(method, new XAttribute("CaseName", name), new XAttribute("Count", oids.Count)));
        }
    }
}
