// Stand-in for the ABE workspace server's broker: one client connection (one session), answering its requests through the AZClientTools workspace data.
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using AZClientTools;

namespace AbeServer
{
    public class Connection
    {
        // The client reads a packet's first 49 bytes (4 + a 45-byte header) before the rest. A
        // query reply needs more than its 45-byte header, so it is at least 50 bytes long; a
        // message (31-byte header) fills at least those 49 bytes and may end there.
        private const uint ResponseHeaderLength = 45;
        private const uint MessageHeaderLength = 31;
        private const int MinXmlBody = 50;

        private static int nextId;
        private readonly Socket socket;
        private readonly object sendLock = new object();
        private string key;
        private string user;
        private WorkspaceData workspace;

        public Connection(Socket socket)
        {
            this.socket = socket;
            Id = System.Threading.Interlocked.Increment(ref nextId);
        }

        public int Id { get; }
        public string Moniker { get; private set; }
        public bool InWorkspace => workspace != null;

        /// <summary>
        /// Serves the client until it disconnects.
        /// </summary>
        public void Run()
        {
            Program.Log(Id, "connected from " + socket.RemoteEndPoint);
            try
            {
                PacketReader request;
                while ((request = PacketReader.Receive(socket)) != null)
                    handle(request);
            }
            catch (Exception e)
            {
                Program.Log(Id, "connection ended: " + e.Message);
            }
            Program.Remove(this);
            socket.Close();
            Program.Log(Id, "disconnected" + (user == null ? "" : " (" + user + ")"));
        }

        private void handle(PacketReader request)
        {
            switch (request.JobType)
            {
                case Jobs.NegotiateSession:
                    negotiate(request);
                    break;
                case Jobs.ListWorkspace:
                    listWorkspaces(request);
                    break;
                case Jobs.ConnectToWorkspace:
                    connect(request);
                    break;
                case Jobs.SendQuery:
                    query(request);
                    break;
                default:
                    Program.Log(Id, "ignoring job type " + request.JobType);
                    break;
            }
        }

        private void negotiate(PacketReader request)
        {
            uint major = request.ReadDWord();
            uint minor = request.ReadDWord();
            key = newKey();
            Program.Log(Id, "negotiated session, client version " + major + "." + minor);
            send(new PacketWriter(Jobs.Response).DWord(ResponseHeaderLength).DWord(request.SeqNum)
                .Byte(Jobs.NegotiateSession).DWord(major).DWord(minor).Text(key).ToBytes());
        }

        private void listWorkspaces(PacketReader request)
        {
            string name = request.ReadText();
            string[] names = workspacesOf(name);
            Program.Log(Id, "workspaces of " + name + ": " + string.Join(", ", names));
            send(new PacketWriter(Jobs.Response).DWord(ResponseHeaderLength).DWord(request.SeqNum)
                .Byte(Jobs.ListWorkspace).Array(names).ToBytes());
        }

        private void connect(PacketReader request)
        {
            string name = request.ReadText();
            string application = request.ReadText();
            string encrypted = request.ReadText();
            string server = request.ReadText();
            string moniker = request.ReadText();
            string refusal = null;
            uint error = 0;
            if (key == null)
            {
                error = 1;
                refusal = "Session not negotiated";
            }
            else if (!WorkspaceData.CheckUser(name, decrypt(key, encrypted)))
            {
                error = 2;
                refusal = "Unknown user or wrong password: " + name;
            }
            else if (moniker == null || !workspacesOf(name).Contains(moniker.Substring(moniker.LastIndexOf('@') + 1), StringComparer.OrdinalIgnoreCase))
            {
                error = 3;
                refusal = "No workspace " + moniker + " for " + name;
            }
            else
            {
                try
                {
                    workspace = WorkspaceData.Open(moniker);
                    user = name;
                    Moniker = moniker;
                }
                catch (Exception e)
                {
                    error = 4;
                    refusal = "Cannot open " + moniker + ": " + e.Message;
                }
            }
            var reply = new PacketWriter(Jobs.Response).DWord(ResponseHeaderLength).DWord(error);
            if (refusal == null)
            {
                Program.Log(Id, name + " connected to " + moniker + " from " + application + " on " + server);
                reply.Byte(Jobs.ConnectToWorkspace).Text("ABS" + Id);
            }
            else
            {
                Program.Log(Id, "refused: " + refusal);
                reply.Byte(0).Text(refusal);
            }
            send(reply.ToBytes());
        }

        private void query(PacketReader request)
        {
            uint serverSeq = request.ReadDWord();
            string service = request.ReadText();
            string method = request.ReadText();
            string command = request.ReadText();
            ServiceResult result;
            try
            {
                if (workspace == null)
                    throw new InvalidOperationException("No workspace open");
                lock (workspace)
                    result = workspace.Execute(service, method, command);
            }
            catch (Exception e)
            {
                string desc = service + "." + method + " failed: " + e.Message;
                result = new ServiceResult { Response = new XElement("AZError", new XAttribute("Desc", desc)).ToString(), Error = desc };
            }
            string update = result.DSUpdate == null ? "<Update/>"
                : new XElement("Update", new XElement("Head", result.DSUpdate[0]), new XElement("Body", result.DSUpdate[1])).ToString(SaveOptions.DisableFormatting);
            Program.Log(Id, "query " + serverSeq + " " + service + "." + method + (result.Error == null ? "" : " error: " + result.Error));
            send(new PacketWriter(Jobs.Response).DWord(ResponseHeaderLength).DWord(result.Error == null ? 0u : 1u)
                .Byte(Jobs.SendQuery).Text(result.Response ?? "").Text(update).ToBytes(MinXmlBody));
            if (result.Error != null)
                Push("<Message>[Error: " + SecurityElement.Escape(result.Error) + "]</Message>");
            if (result.DSUpdate != null)
                Program.PushToOthers(this, update);
        }

        /// <summary>
        /// Sends an unprompted Job_AZMessages packet carrying the text.
        /// </summary>
        public void Push(string text)
        {
            try
            {
                send(new PacketWriter(Jobs.Messages).DWord(MessageHeaderLength).DWord(0).Text(text).ToBytes((int)ResponseHeaderLength));
            }
            catch (Exception e)
            {
                Program.Log(Id, "push failed: " + e.Message);
            }
        }

        private void send(byte[] packet)
        {
            lock (sendLock)
                socket.Send(packet);
        }

        private static string[] workspacesOf(string name)
        {
            return WorkspaceData.WorkspacesOf(name);
        }

        private static string newKey()
        {
            // Letters only: the client reads a string starting with "00" as null.
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
        }

        /// <summary>
        /// Reverses AbeStrEncrypt (stubs/ABEEncryption): four hex digits per UTF-16 unit, rotated
        /// left by the low 4 bits of the key unit at that position and XORed with it. Null when the
        /// text is not such a string.
        /// </summary>
        private static string decrypt(string key, string hex)
        {
            if (hex == null || hex.Length % 4 != 0)
                return null;
            var text = new StringBuilder();
            for (int i = 0; i < hex.Length / 4; i++)
            {
                ushort v;
                if (!ushort.TryParse(hex.Substring(i * 4, 4), System.Globalization.NumberStyles.AllowHexSpecifier, null, out v))
                    return null;
                ushort k = key.Length == 0 ? (ushort)0 : key[i % key.Length];
                int r = k & 15;
                v = (ushort)((v >> r) | (v << ((16 - r) & 15)));
                text.Append((char)(v ^ k));
            }
            return text.ToString();
        }
    }
}
