using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bravilio.ixreRio.ABE.Messaging;
using Bravilio.ixreRio.ESBCommon;
using Bravilio.ixreRio.Service.ABE.Events;
using Bravilio.ixreRio.Service.ABE.SessionHandling;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Xunit;

namespace ServiceAdapter.Tests
{
    /// <summary>
    /// A Session in SOLO mode (the test host is not ServiceAdapter) on the in-memory workspace,
    /// publishing its replies to a fresh exchange on the local RabbitMQ, read back from a queue.
    /// </summary>
    public sealed class SoloSession : IDisposable
    {
        private readonly IConnection connection;
        private readonly IModel channel;
        private readonly string exchange = "solo.test." + Guid.NewGuid().ToString("N");
        private readonly string queue;

        public Session Session { get; }

        /// <summary>
        /// Everything published while the last Send waited for its reply.
        /// </summary>
        public List<JObject> Seen { get; private set; }

        public SoloSession(string user, string workspace, WorkspaceEventProcessor processor)
        {
            var handler = new ESBConnectionHandler("localhost", 5672, "guest", "guest", "/");
            handler.declareExchange(exchange, "direct");
            connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
            channel = connection.CreateModel();
            queue = channel.QueueDeclare().QueueName;
            channel.QueueBind(queue, exchange, "client");
            Session = new Session(user, "corr-1", workspace, "res-" + exchange, exchange, "client", "abe.work", processor);
            Session.setESBConnectionHandler(handler);
            Session.connectToWorkspace("tests");
        }

        /// <summary>
        /// The payloads published so far, oldest first.
        /// </summary>
        public List<JObject> Drain()
        {
            var list = new List<JObject>();
            BasicGetResult got;
            while ((got = channel.BasicGet(queue, true)) != null)
                list.Add((JObject)JObject.Parse(Encoding.UTF8.GetString(got.Body.ToArray()))["Payload"]);
            return list;
        }

        /// <summary>
        /// Runs one ServerMessage and returns the reply payload for the method.
        /// </summary>
        public JObject Send(string service, string method, string message, string view = "")
        {
            Drain();
            Session.handleMessage(new MessageInformation { ServiceType = service, ServiceMethod = method, Message = message, CID = "c1", View = view }, "res");
            var seen = new List<JObject>();
            for (int wait = 0; wait < 50 && !seen.Any(p => (string)(p["Command"] ?? p["Action"]) == method); wait++)
            {
                System.Threading.Thread.Sleep(100);
                seen.AddRange(Drain());
            }
            Seen = seen;
            return seen.Last(p => (string)(p["Command"] ?? p["Action"]) == method);
        }

        public void Dispose()
        {
            Session.CloseWorkspace();
            channel.ExchangeDelete(exchange);
            connection.Close();
        }
    }

    public class SoloJobTests
    {
        private static string Html(JObject reply)
        {
            return (string)reply["Result"]["htmlString"];
        }

        [Fact]
        public void GetFolderContentsListsTheFolderItems()
        {
            using (var solo = new SoloSession(@"PLANT\alice", "Plant", new WorkspaceEventProcessor()))
            {
                JObject reply = solo.Send("ExplorerService", "GetFolderContents", "<GetFolderContents OID=\"11\"/>");
                string[] names = reply["Result"]["FolderItems"].Select(i => (string)i["Name"]).ToArray();
                Assert.Contains("P-101", names);
                Assert.Contains("P-101 Datasheet", names);
                Assert.Contains("table_11", Html(reply));
            }
        }

        [Fact]
        public void AFolderCreatedInOneSessionIsSeenByAnotherOfTheSameWorkspace()
        {
            var processor = new WorkspaceEventProcessor();
            processor.initialize();
            using (var first = new SoloSession(@"PLANT\alice", "Plant", processor))
            using (var second = new SoloSession(@"PLANT\bob", "Plant", processor))
            {
                JObject created = first.Send("ExplorerService", "CreateFolder", "<CreateFolder ParentID=\"10\" Name=\"Heat Exchangers\"/>");
                string oid = (string)created["Result"]["Text"];
                JObject reply = second.Send("ExplorerService", "GetFolderContents", "<GetFolderContents OID=\"10\"/>");
                Assert.Contains("id=\"id_" + oid + "\"", Html(reply));
                System.Threading.Thread.Sleep(1600);
                Assert.Contains(second.Drain(), p => (string)p["Command"] == "WorkspaceUpdate" && (string)p["Result"]["Classes"]["OIDS"] == oid);
                processor.terminate();
            }
        }
    }
}
