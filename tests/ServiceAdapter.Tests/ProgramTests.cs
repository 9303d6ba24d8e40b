/*
 * Runs ServiceAdapter.exe under mono as its own process and exercises it only through RabbitMQ
 * messages, besides a ListWorkspace check through Bus. The end-to-end test waits for the program's
 * startup line and binds a private reply queue to the "client.e2e" route. It then sends
 * OpenWorkspace, a GetFolderContents server message and CloseWorkspace in that order, since the
 * query needs the opened workspace. The process is killed in finally whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Xunit;

namespace ServiceAdapter.Tests
{
    /// <summary>
    /// Starts the real ServiceAdapter.exe (MU mode, named by its process) against the broker
    /// stand-in and talks to it over RabbitMQ only.
    /// </summary>
    [Collection("broker")]
    public class ProgramTests
    {
        [Fact]
        public void ListWorkspaceAnswersTheUsersWorkspacesFromTheBroker()
        {
            using (var bus = new Bus())
            {
                bus.Send(Bus.Request("ListWorkspace", "l1", user: BrokerTests.User));
                var reply = bus.NextWith("ListWorkspace");
                // The expected list comes from AZClientTools.WorkspaceData for the same user, so
                // the reply must match that source in content and order.
                Assert.Equal(AZClientTools.WorkspaceData.WorkspacesOf(BrokerTests.User), reply["Payload"]["Result"].ToObject<string[]>());
                Assert.Equal("l1", (string)reply["Metadata"]["resourceID"]);
            }
        }

        [Fact]
        public void TheProgramOpensQueriesAndClosesAWorkspace()
        {
            // Finds the built program by swapping the test project's path segment for "src" in the
            // test's base directory, so both build outputs must sit at parallel places in the
            // tree.
            string bin = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "ServiceAdapter.Tests"), "src");
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "ServiceAdapter.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // MONO_IOMAP=all makes mono resolve file paths case-insensitively and with either
            // separator.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process program = Process.Start(start))
            using (IConnection connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection())
            using (IModel channel = connection.CreateModel())
            {
                try
                {
                    string line;
                    // Reads output until the startup line so no request is published before the
                    // program listens; if the program exits first, ReadLine returns null and the
                    // loop ends too.
                    while ((line = program.StandardOutput.ReadLine()) != null && !line.Contains("ServiceAdapter started"))
                    {
                    }
                    // Drains the rest of the output in the background so the child never blocks on
                    // a full pipe.
                    Task.Run(() => program.StandardOutput.ReadToEnd());
                    // QueueDeclare without arguments gives a server-named exclusive, auto-deleting
                    // queue, bound to the same route the requests name as replyRoute.
                    string queue = channel.QueueDeclare().QueueName;
                    channel.QueueBind(queue, "abe.websocket", "client.e2e");
                    Func<string, JObject> ask = (request) =>
                    {
                        channel.BasicPublish("abe.service", "abe.requests", null, Encoding.UTF8.GetBytes(request));
                        // Polls up to 400 times with 50 ms sleeps, about 20 seconds, taking the
                        // first reply with auto-ack; otherwise throws with the request as message.
                        for (int i = 0; i < 400; i++)
                        {
                            BasicGetResult result = channel.BasicGet(queue, true);
                            if (result != null)
                                return JObject.Parse(Encoding.UTF8.GetString(result.Body.ToArray()));
                            System.Threading.Thread.Sleep(50);
                        }
                        throw new TimeoutException(request);
                    };
                    // The user's backslash is doubled so the domain-style name stays a valid JSON
                    // string.
                    string meta = "\"resourceID\":\"e2e\",\"correlationID\":\"c\",\"user\":\"" + BrokerTests.User.Replace("\\", "\\\\") + "\",\"workspace\":\"Plant\",\"origin\":\"web\",\"replyRoute\":\"client.e2e\"";

                    Assert.Equal("Successfully connected to workspace", (string)ask("{\"Metadata\":{\"command\":\"OpenWorkspace\"," + meta + "}}")["Payload"]["Message"]);
                    JObject folders = ask("{\"Metadata\":{\"command\":\"ServerMessage\"," + meta + "},\"Payload\":{\"ServiceType\":\"ServerService\",\"ServiceMethod\":\"GetFolderContents\",\"Message\":\"<GetFolderContents OID=\\\"10\\\"/>\",\"CID\":\"f\"}}");
                    Assert.Contains("explorerTable", (string)folders["Payload"]["Result"]["htmlString"]);
                    Assert.Equal("CloseWorkspace", (string)ask("{\"Metadata\":{\"command\":\"CloseWorkspace\"," + meta + "}}")["Payload"]["Command"]);
                }
                finally
                {
                    program.Kill();
                }
            }
        }
    }
}
