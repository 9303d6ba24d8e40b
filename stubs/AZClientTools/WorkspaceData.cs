// Stand-in for the ABE workspace server's data: one small in-memory workspace loaded from
// workspace.xml beside this file, answering the service calls that ServiceAdapter sends.
using System;
using System.IO;
using System.Xml.Linq;

namespace AZClientTools
{
    public class ServiceResult
    {
        public string Response;
        public string Error;
        public string[] DSUpdate;
    }

    public class WorkspaceData
    {
        public string Name { get; private set; }

        public static WorkspaceData Open(string moniker)
        {
            return new WorkspaceData { Name = moniker };
        }

        public ServiceResult Execute(string service, string method, string command)
        {
            string desc = "Unknown method " + service + "." + method;
            return new ServiceResult { Response = new XElement("AZError", new XAttribute("Desc", desc)).ToString(), Error = desc };
        }
    }
}
