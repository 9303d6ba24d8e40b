// Stand-in for the ABE workspace server's broker: listens on port 2231 and serves one thread per client connection; reads error/warning/status lines from stdin and pushes them to the clients.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;

namespace AbeServer
{
    public static class Program
    {
        private const int Port = 2231;
        private static readonly List<Connection> connections = new List<Connection>();

        /// <summary>
        /// Listens on the first IPv4 address of this machine's name, as the client looks it up.
        /// </summary>
        public static int Main(string[] args)
        {
            IPAddress address = Dns.GetHostEntry(Environment.MachineName).AddressList
                .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            if (address == null)
            {
                Console.Error.WriteLine("No IPv4 address for " + Environment.MachineName);
                return 1;
            }
            var listener = new TcpListener(address, Port);
            listener.Start();
            Log(0, "listening on " + address + ":" + Port + "; type 'error|warning|status <text>' to push a message");
            new Thread(readCommands) { IsBackground = true }.Start();
            while (true)
            {
                var connection = new Connection(listener.AcceptSocket());
                lock (connections)
                    connections.Add(connection);
                new Thread(connection.Run) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// "error|warning|status text" on stdin becomes a "[Error: text]" (...) message to every
        /// client connected to a workspace.
        /// </summary>
        private static void readCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                string kind = parts[0].ToLowerInvariant();
                if (parts.Length < 2 || (kind != "error" && kind != "warning" && kind != "status"))
                {
                    Log(0, "unknown command '" + line + "'; use error|warning|status <text>");
                    continue;
                }
                string text = "<Message>[" + char.ToUpper(kind[0]) + kind.Substring(1) + ": " + SecurityElement.Escape(parts[1]) + "]</Message>";
                foreach (Connection connection in inWorkspace(c => true))
                    connection.Push(text);
            }
        }

        /// <summary>
        /// Sends a datasheet update to the other clients on the same workspace.
        /// </summary>
        public static void PushToOthers(Connection from, string update)
        {
            foreach (Connection connection in inWorkspace(c => c != from && string.Equals(c.Moniker, from.Moniker, StringComparison.OrdinalIgnoreCase)))
                connection.Push(update);
        }

        private static List<Connection> inWorkspace(Func<Connection, bool> filter)
        {
            List<Connection> list;
            lock (connections)
                list = connections.Where(c => c.InWorkspace && filter(c)).ToList();
            foreach (Connection connection in list)
                Log(connection.Id, "pushing message");
            return list;
        }

        public static void Remove(Connection connection)
        {
            lock (connections)
                connections.Remove(connection);
        }

        public static void Log(int id, string text)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + id + "] " + text);
        }
    }
}
