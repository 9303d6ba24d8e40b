// Stand-in for the ABE workspace server: the file and admin services (files, packages, access control, options, bitmaps).
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace AZClientTools
{
    public partial class WorkspaceData
    {
        private void RegisterFiles()
        {
            Register(FileService, "AddFile", AddFile);
            Register(FileService, "CheckinFile", CheckinFile);
            Register(FileService, "GetFile", r => FileReply(r, "GetFile"));
            Register(FileService, "GetLatestVersion", r => FileReply(r, "GetLatestVersion"));
            Register(FileService, "CheckoutFile", r => FileReply(r, "CheckoutFile"));
            Register(FileService, "ListPackages", r => Text(new XElement("ListPackages", ws.Elements("Package").Select(p => new XElement("Package",
                new XAttribute("Name", (string)p.Attribute("Name")), new XAttribute("FileName", (string)p.Attribute("FileName")), new XAttribute("Objects", p.Elements("Object").Count()))))));
            Register(FileService, "ExportPackage", ExportPackage);
            Register(FileService, "ImportPackage", ImportPackage);
            Register(Admin, "GetAllAccessControl", r => Text(ws.Element("AccessControl")));
            Register(Datasheet, "SetViewOptions", r => SetOptions(r, "SetViewOptions"));
            Register(Datasheet, "SetPrintOptions", r => SetOptions(r, "SetPrintOptions"));
            Register(Datasheet, "TranslateBitmaps", (r, c) => Bitmap(c.Trim()));
        }

        /// <summary>
        /// Request: &lt;AddFile Name= [FolderID=]&gt;text&lt;/AddFile&gt;. Answers the new OID.
        /// </summary>
        private string AddFile(XElement request)
        {
            string name = Required(request, "Name", "FileName");
            string folder = Arg(request, "FolderID");
            string oid = NewOid();
            ws.Add(new XElement("Object", new XAttribute("OID", oid), new XAttribute("Class", "File"), new XAttribute("ClassDisplayName", "File"),
                new XAttribute("Name", Path.GetFileName(name)), IsRoot(folder) ? null : new XAttribute("Folders", (string)Folder(folder).Attribute("OID")),
                new XAttribute("Version", "1"), request.Value));
            return oid;
        }

        private XElement FileObject(XElement request)
        {
            XElement f = Obj(Required(request, "OID"));
            if (ClassOf(f) != "File" && ClassOf(f) != "Bridge")
                throw new WorkspaceException((string)f.Attribute("Name") + " is not a file");
            return f;
        }

        /// <summary>
        /// Request: &lt;CheckinFile OID=&gt;new text&lt;/CheckinFile&gt;: a new version, no longer checked out.
        /// </summary>
        private string CheckinFile(XElement request)
        {
            XElement f = FileObject(request);
            f.SetAttributeValue("Version", ((int?)f.Attribute("Version") ?? 1) + 1);
            f.SetAttributeValue("CheckedOut", null);
            f.Value = request.Value;
            return Text(new XElement("CheckinFile", new XAttribute("OID", (string)f.Attribute("OID")), new XAttribute("FileName", (string)f.Attribute("Name")),
                new XAttribute("Version", (string)f.Attribute("Version"))));
        }

        /// <summary>
        /// Request: OID. Answers &lt;Method OID FileName Version&gt;text with CRLF lines&lt;/Method&gt;;
        /// CheckoutFile also marks the file checked out.
        /// </summary>
        private string FileReply(XElement request, string method)
        {
            XElement f = FileObject(request);
            if (method == "CheckoutFile")
                f.SetAttributeValue("CheckedOut", "1");
            string text = f.Value.Replace("\r\n", "\n").Replace("\n", "\r\n");
            if (!text.EndsWith("\r\n"))
                text += "\r\n";
            return Text(new XElement(method, new XAttribute("OID", (string)f.Attribute("OID")), new XAttribute("FileName", (string)f.Attribute("Name")),
                new XAttribute("Version", (string)f.Attribute("Version") ?? "1"), new XAttribute("CheckedOut", (string)f.Attribute("CheckedOut") ?? "0"), text));
        }

        /// <summary>
        /// Request: FileName, optional Name, and FolderID or the objects (OID, MultipleOIDs, Object
        /// children). The objects are kept as a package of the workspace and answered as
        /// &lt;Package Name FileName&gt;objects&lt;/Package&gt;.
        /// </summary>
        private string ExportPackage(XElement request)
        {
            string fileName = Path.GetFileName(Required(request, "FileName"));
            string folder = Arg(request, "FolderID");
            var objects = (folder != null ? ObjectsIn((string)Folder(folder).Attribute("OID")) : Oids(request).Select(Obj)).ToList();
            if (objects.Count == 0)
                throw new WorkspaceException("Nothing to export");
            var package = new XElement("Package", new XAttribute("Name", Arg(request, "Name") ?? Path.GetFileNameWithoutExtension(fileName)),
                new XAttribute("FileName", fileName), objects.Select(o => new XElement(o)));
            package.Elements("Object").Attributes("Folders").Remove();
            ws.Elements("Package").Where(p => (string)p.Attribute("FileName") == fileName).Remove();
            ws.Add(package);
            return Text(package);
        }

        /// <summary>
        /// Request: FileName of a package of the workspace (or Object children to import), optional
        /// FolderID to file the new objects in. Every object gets a new OID.
        /// </summary>
        private string ImportPackage(XElement request)
        {
            Need(request, "FileName");
            string fileName = Arg(request, "FileName");
            XElement package = request.Descendants("Object").Any() ? request
                : ws.Elements("Package").FirstOrDefault(p => string.Equals((string)p.Attribute("FileName"), Path.GetFileName(fileName ?? ""), StringComparison.OrdinalIgnoreCase));
            if (package == null)
                throw new WorkspaceException("No package " + fileName);
            string folder = Arg(request, "FolderID");
            var imported = package.Elements("Object").Select(o => new XElement(o)).ToList();
            foreach (XElement o in imported)
            {
                o.SetAttributeValue("OID", NewOid());
                SetFiledIn(o, IsRoot(folder) ? new string[0] : new[] { (string)Folder(folder).Attribute("OID") });
                ws.Add(o);
            }
            return Text(new XElement("ImportPackage", new XAttribute("FileName", fileName ?? ""), new XAttribute("Count", imported.Count),
                imported.Select(o => new XElement("Object", new XAttribute("OID", (string)o.Attribute("OID")), new XAttribute("Name", (string)o.Attribute("Name"))))));
        }

        /// <summary>
        /// Request: Behavior and Colors; kept per workspace and answered back.
        /// </summary>
        private string SetOptions(XElement request, string method)
        {
            var options = new XElement(method, new XAttribute("Behavior", Required(request, "Behavior")), new XAttribute("Colors", Arg(request, "Colors") ?? ""));
            ws.Elements(method).Remove();
            ws.Add(options);
            return Text(options);
        }

        /// <summary>
        /// The request is a bitmap file name; answers the base64 of an 8x8 24-bit BMP whose colour
        /// comes from the name.
        /// </summary>
        private static string Bitmap(string fileName)
        {
            if (fileName.Length == 0)
                throw new WorkspaceException("No bitmap file name");
            byte[] colour = Encoding.ASCII.GetBytes(fileName.PadRight(3, '_'));
            var bmp = new MemoryStream();
            var writer = new BinaryWriter(bmp);
            writer.Write((byte)'B');
            writer.Write((byte)'M');
            writer.Write(54 + 8 * 8 * 3);
            writer.Write(0);
            writer.Write(54);
            writer.Write(40);
            writer.Write(8);
            writer.Write(8);
            writer.Write((short)1);
            writer.Write((short)24);
            writer.Write(0);
            writer.Write(8 * 8 * 3);
            writer.Write(new byte[16]);
            for (int i = 0; i < 64; i++)
                writer.Write(new[] { colour[0], colour[1], colour[2] });
            writer.Flush();
            return System.Convert.ToBase64String(bmp.ToArray());
        }
    }
}
