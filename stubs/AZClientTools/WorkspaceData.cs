// Stand-in for the ABE workspace server's data: one small in-memory workspace loaded from
// workspace.xml beside this file, answering the service calls that ServiceAdapter sends.
using System;
using System.Collections.Generic;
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

        // Fallback for the broker until the workspace data holds its users: each user's
        // workspaces; a user's password is the user name.
        private static readonly Dictionary<string, string[]> users = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "alice", new[] { "Plant" } },
            { "bob", new[] { "Plant", "Refinery" } }
        };

        public static string[] WorkspacesOf(string user)
        {
            string[] names;
            return user != null && users.TryGetValue(user, out names) ? names : new string[0];
        }

        public static bool CheckUser(string user, string password)
        {
            return user != null && users.ContainsKey(user) && password == user;
        }

        public ServiceResult Execute(string service, string method, string command)
        {
            string desc = "Unknown method " + service + "." + method;
            return new ServiceResult { Response = new XElement("AZError", new XAttribute("Desc", desc)).ToString(), Error = desc };
        }
    }
}
