// Stand-in for the ABE workspace server: one shared in-memory copy per workspace, loaded from workspace.xml, answering service calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace AZClientTools
{
    public class ServiceResult
    {
        public string Response;
        public string Error;
        public string[] DSUpdate;
    }

    /// <summary>
    /// A request the workspace cannot carry out; its message becomes the AZError reply.
    /// </summary>
    public class WorkspaceException : Exception
    {
        public WorkspaceException(string message) : base(message) { }
    }

    /// <summary>
    /// One workspace of the server. Every session of a workspace shares the same instance, so a
    /// change made through one session is seen by the others. Calls are serialized by a lock.
    /// </summary>
    public partial class WorkspaceData
    {
        public const string Explorer = "AZDBExplorerSvcs.Main";
        public const string Generic = "AZDBGenericSvcs.Main";
        public const string Datasheet = "AZDBDatasheetSvcs.Main";
        public const string Diagram = "AZDBPFDSvcs.Main";
        public const string Admin = "AZDBAdminSvcs.Main";
        public const string FileService = "AZDBFileSvcs.Main";

        /// <summary>
        /// The methods that clients send by number, and the name each number stands for.
        /// </summary>
        public static readonly Dictionary<string, string> MethodNumbers = new Dictionary<string, string>
        {
            { "101", "GetFolderContents" }, { "102", "GetObjectAttributes" }, { "103", "GetMultipleObjectAttributes" },
            { "104", "GetSubFolders" }, { "105", "GetSelectedObjects" }, { "106", "GetFolderHierarchy" },
            { "107", "GetDocumentHierarchy" }, { "108", "GetObjectProperties" }, { "199", "GetSubFolders" },
            { "301", "ListObjects" }, { "302", "ListKB" },
            { "401", "ExportDocuments" }, { "402", "TranslateBitmaps" }, { "403", "ListDimensionsAndUnits" },
            { "404", "ListDimensionUnits" }, { "405", "ChangeDimensionUnit" }, { "406", "GetAllDiagrams" }
        };

        private static readonly object openLock = new object();
        private static readonly Dictionary<string, WorkspaceData> open = new Dictionary<string, WorkspaceData>(StringComparer.OrdinalIgnoreCase);
        private static XElement server;

        private readonly XElement ws;
        private readonly Dictionary<string, Func<XElement, string, string>> methods = new Dictionary<string, Func<XElement, string, string>>();
        private readonly Dictionary<string, string> methodService = new Dictionary<string, string>();
        private string[] dsUpdate;
        private int nextOid;

        public string Name { get; private set; }

        private WorkspaceData(XElement data)
        {
            ws = data;
            Name = (string)data.Attribute("Name");
            XElement first = server.Elements("Workspace").First();
            foreach (string section in new[] { "Dimensions", "Module", "AccessControl" })
            {
                if (ws.Element(section) == null)
                    ws.Add(first.Elements(section).Select(e => new XElement(e)));
            }
            nextOid = ws.Descendants().Select(e => (string)e.Attribute("OID")).Where(o => o != null && o.All(char.IsDigit))
                .Select(int.Parse).DefaultIfEmpty(0).Max() + 1;
            RegisterExplorer();
            RegisterGeneric();
            RegisterDatasheet();
            RegisterFiles();
        }

        private static XElement Server
        {
            get
            {
                if (server == null)
                {
                    string file = new[] { Path.GetDirectoryName(typeof(WorkspaceData).Assembly.Location), AppDomain.CurrentDomain.BaseDirectory }
                        .Select(d => Path.Combine(d ?? "", "workspace.xml")).FirstOrDefault(File.Exists);
                    if (file == null)
                        throw new FileNotFoundException("workspace.xml is not next to AZClientTools.dll");
                    server = XElement.Load(file);
                }
                return server;
            }
        }

        /// <summary>
        /// The shared workspace named by the moniker: a workspace name or "user@workspace" (the
        /// user must then be allowed to open it).
        /// </summary>
        public static WorkspaceData Open(string moniker)
        {
            lock (openLock)
            {
                string name = moniker ?? "";
                int at = name.LastIndexOf('@');
                if (at >= 0)
                {
                    string user = name.Substring(0, at);
                    name = name.Substring(at + 1);
                    if (!WorkspacesOf(user).Contains(name, StringComparer.OrdinalIgnoreCase))
                        throw new WorkspaceException("User " + user + " may not open workspace " + name);
                }
                WorkspaceData data;
                if (!open.TryGetValue(name, out data))
                {
                    XElement source = Server.Elements("Workspace").FirstOrDefault(w => string.Equals((string)w.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
                    if (source == null)
                        throw new WorkspaceException("Unknown workspace '" + name + "'");
                    data = new WorkspaceData(new XElement(source));
                    open[name] = data;
                }
                return data;
            }
        }

        /// <summary>
        /// The workspaces the user (e.g. PLANT\alice) may open; none for an unknown user.
        /// </summary>
        public static string[] WorkspacesOf(string user)
        {
            lock (openLock)
            {
                XElement entry = FindUser(user);
                return entry == null ? new string[0] : Split((string)entry.Attribute("Workspaces"));
            }
        }

        /// <summary>
        /// True for a known user whose password is the user name (the service sends the user name
        /// as the password).
        /// </summary>
        public static bool CheckUser(string user, string password)
        {
            lock (openLock)
            {
                return FindUser(user) != null && string.Equals(user, password, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static XElement FindUser(string user)
        {
            return Server.Elements("User").FirstOrDefault(u => string.Equals((string)u.Attribute("Name"), user, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Runs one service call. The method is a name or a number of MethodNumbers. A failed call
        /// answers &lt;AZError Desc="..."/&gt; and sets Error to the description.
        /// </summary>
        public ServiceResult Execute(string service, string method, string command)
        {
            lock (this)
            {
                string name = method ?? "";
                MethodNumbers.TryGetValue(name, out name);
                name = name ?? method;
                dsUpdate = null;
                Func<XElement, string, string> handler;
                string owner;
                try
                {
                    if (!methods.TryGetValue(name, out handler))
                        throw new WorkspaceException("Unknown method");
                    if (methodService.TryGetValue(name, out owner) && owner != service)
                        throw new WorkspaceException("Not a method of this service but of " + owner);
                    XElement request = ParseRequest(command);
                    return new ServiceResult { Response = handler(request, command ?? ""), DSUpdate = dsUpdate };
                }
                catch (Exception e)
                {
                    string desc = service + "." + method + ": " + e.Message;
                    return new ServiceResult { Response = Text(new XElement("AZError", new XAttribute("Desc", desc))), Error = desc };
                }
            }
        }

        private void Register(string service, string name, Func<XElement, string, string> handler)
        {
            methods[name] = handler;
            methodService[name] = service;
        }

        private void Register(string service, string name, Func<XElement, string> handler)
        {
            Register(service, name, (r, c) => handler(r));
        }

        /// <summary>
        /// The request as XML without namespaces, or null when it is not XML (some requests are a
        /// bare OID, status or file name).
        /// </summary>
        private static XElement ParseRequest(string command)
        {
            if (string.IsNullOrWhiteSpace(command) || !command.TrimStart().StartsWith("<"))
                return null;
            XElement root = XElement.Parse(command.Trim());
            foreach (XElement e in root.DescendantsAndSelf())
            {
                e.Name = e.Name.LocalName;
                e.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
                foreach (XAttribute a in e.Attributes().Where(a => a.Name.Namespace != XNamespace.None).ToList())
                {
                    a.Remove();
                    if (a.Name.Namespace != XNamespace.Xmlns)
                        e.SetAttributeValue(a.Name.LocalName, a.Value);
                }
            }
            return root;
        }

        private static XElement Need(XElement request, string what)
        {
            if (request == null)
                throw new WorkspaceException("The request must be XML with " + what);
            return request;
        }

        /// <summary>
        /// The first non-empty value of the named attributes on the request root or on its
        /// elements; null when there is none.
        /// </summary>
        private static string Arg(XElement request, params string[] names)
        {
            if (request == null)
                return null;
            foreach (string name in names)
            {
                string value = request.DescendantsAndSelf().Select(e => (string)e.Attribute(name)).FirstOrDefault(v => !string.IsNullOrEmpty(v));
                if (value != null)
                    return value;
            }
            return null;
        }

        private static string Required(XElement request, params string[] names)
        {
            string value = Arg(Need(request, names[0]), names);
            if (value == null)
                throw new WorkspaceException("The request has no " + names[0]);
            return value;
        }

        /// <summary>
        /// The OIDs a request names: OID or MultipleOIDs (comma separated) on the root, and the OID
        /// of Object children.
        /// </summary>
        private static List<string> Oids(XElement request)
        {
            var list = new List<string>();
            if (request == null)
                return list;
            list.AddRange(Split((string)request.Attribute("MultipleOIDs")));
            list.AddRange(Split((string)request.Attribute("OID")));
            list.AddRange(request.Descendants("Object").Select(o => (string)o.Attribute("OID")).Where(o => !string.IsNullOrEmpty(o)));
            return list.Distinct().ToList();
        }

        private static string[] Split(string list)
        {
            return (list ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private string NewOid()
        {
            return (nextOid++).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// XML text without declaration or indentation, line breaks kept as they are. A
        /// ShowSketchField ends right after its Value ("/&gt;), as the server writes it.
        /// </summary>
        private static string Text(XElement element)
        {
            var builder = new StringBuilder();
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.None };
            using (XmlWriter writer = XmlWriter.Create(builder, settings))
                element.WriteTo(writer);
            return System.Text.RegularExpressions.Regex.Replace(builder.ToString(), "(<ShowSketchField [^>]*\") />", "$1/>");
        }

        private static string Number(double value)
        {
            return Math.Round(value, 6).ToString("R", CultureInfo.InvariantCulture);
        }

        private static double ToDouble(string value)
        {
            double result;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                throw new WorkspaceException("'" + value + "' is not a number");
            return result;
        }
    }
}
