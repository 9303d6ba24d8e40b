using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Bravilio.ixreRio.ABE.Messaging;
using Bravilio.ixreRio.ESBCommon;
using Bravilio.ixreRio.Service.ABE;
using Bravilio.ixreRio.Service.ABE.Events;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;

namespace ServiceAdapter.Tests
{
    /// <summary>
    /// The program's own dispatch on a local RabbitMQ, with a queue that collects the replies
    /// published to this test's websocket exchange.
    /// </summary>
    public class Bus : IDisposable
    {
        public readonly string Exchange = "test.ws." + Guid.NewGuid().ToString("N");
        public readonly ESBConnectionHandler Handler = new ESBConnectionHandler("localhost", 5672, "guest", "guest", "/");
        public readonly WorkspaceEventProcessor Processor = new WorkspaceEventProcessor();
        public readonly WorkspaceCommandDispatcher Dispatcher;
        private readonly IConnection connection;
        private readonly IModel channel;
        private readonly string queue;
        private readonly List<JObject> backlog = new List<JObject>();
        private readonly Dictionary<string, string> users = new Dictionary<string, string>();

        public Bus()
        {
            Processor.initialize();
            Dispatcher = new WorkspaceCommandDispatcher(Handler, Processor);
            connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
            channel = connection.CreateModel();
            channel.ExchangeDeclare(Exchange, ExchangeType.Topic, false, true);
            queue = channel.QueueDeclare().QueueName;
            channel.QueueBind(queue, Exchange, "#");
        }

        public static BravilioMessage Request(string command, string resource, string user = @"PLANT\alice", string workspace = "Plant", object payload = null)
        {
            var message = new BravilioMessage { Payload = payload == null ? null : JToken.FromObject(payload) };
            message.Metadata.command = command;
            message.Metadata.resourceID = resource;
            message.Metadata.correlationID = "corr-" + resource;
            message.Metadata.user = user;
            message.Metadata.workspace = workspace;
            message.Metadata.origin = "test";
            message.Metadata.replyRoute = "client." + resource;
            return message;
        }

        public void Send(BravilioMessage request)
        {
            request.Metadata.replyExchange = Exchange;
            Dispatcher.dispatch(Encoding.UTF8.GetBytes(JObject.FromObject(request).ToString()));
        }

        /// <summary>
        /// The next reply published to the exchange, with its correlation id and routing key.
        /// </summary>
        public (JObject Message, string CorrelationId, string Route) Next(int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                BasicGetResult result = channel.BasicGet(queue, true);
                if (result != null)
                    return (JObject.Parse(Encoding.UTF8.GetString(result.Body.ToArray())), result.BasicProperties.CorrelationId, result.RoutingKey);
                Thread.Sleep(50);
            }
            throw new TimeoutException("no reply on " + Exchange);
        }

        /// <summary>
        /// The first reply, in the order published, whose payload has the command (or, for an
        /// access control answer, the action), for the resource when one is named. Replies passed
        /// over are kept for later calls.
        /// </summary>
        public JObject NextWith(string command, string resource = null, int seconds = 20)
        {
            Func<JObject, bool> fits = message =>
            {
                JObject payload = message["Payload"] as JObject;
                return payload != null && (string)(payload["Command"] ?? payload["Action"]) == command
                    && (resource == null || (string)message["Metadata"]["resourceID"] == resource);
            };
            var watch = Stopwatch.StartNew();
            while (true)
            {
                JObject found = backlog.FirstOrDefault(fits);
                if (found != null)
                {
                    backlog.Remove(found);
                    return found;
                }
                backlog.Add(Next(Math.Max(1, seconds - (int)watch.Elapsed.TotalSeconds)).Message);
            }
        }

        /// <summary>
        /// Opens the workspace for the resource and waits until it is open.
        /// </summary>
        public void Open(string resource, string user = @"PLANT\alice", string workspace = "Plant")
        {
            users[resource] = user;
            Send(Request("OpenWorkspace", resource, user, workspace));
            NextWith("OpenWorkspace", resource);
        }

        /// <summary>
        /// Runs one ServerMessage on the resource's session and returns the reply's payload.
        /// </summary>
        public JObject Ask(string resource, string service, string method, string message, string view = "", object parameters = null)
        {
            Send(Request("ServerMessage", resource, users[resource], payload: new { ServiceType = service, ServiceMethod = method, Message = message, CID = "c-" + method, View = view, Parameters = parameters }));
            return (JObject)NextWith(method, resource)["Payload"];
        }

        public void Dispose()
        {
            Dispatcher.closeAll();
            Processor.terminate();
            channel.Close();
            connection.Close();
            Handler.close();
        }
    }
}
