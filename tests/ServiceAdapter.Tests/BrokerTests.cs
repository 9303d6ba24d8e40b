using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AbeServer;
using AZClientTools;
using Bravilio.ixreRio.ABE.Resource.Utilities;
using Bravilio.ixreRio.Service.ABE.SessionHandling;
using Xunit;

namespace ServiceAdapter.Tests
{
    /// <summary>
    /// Runs the broker stand-in (AbeServer.exe, copied beside the tests) for the tests of this
    /// class.
    /// </summary>
    public class BrokerFixture : IDisposable
    {
        /// <summary>
        /// Shared by every test in the "broker" collection. Its StandardInput is how a test makes
        /// the broker push a server message.
        /// </summary>
        public readonly Process Broker;

        public BrokerFixture()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AbeServer.exe");
            // The path is quoted so that a folder name with spaces stays one argument to mono.
            Broker = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            string line;
            // Reading stops either at the broker's line containing "listening" or at null once its
            // output closes.
            while ((line = Broker.StandardOutput.ReadLine()) != null && !line.Contains("listening"))
            {
            }
            // Null means the process ended its output without announcing itself. Its error output
            // is added to the exception to show why.
            if (line == null)
                throw new InvalidOperationException("the broker stand-in did not start: " + exe + " " + Broker.StandardError.ReadToEnd());
            // Output is drained in the background from here on, because an unread redirected pipe
            // fills up and the broker's writes would then block.
            Task.Run(() => Broker.StandardOutput.ReadToEnd());
        }

        public void Dispose()
        {
            // Waiting after Kill makes sure the process has ended before the fixture is gone.
            Broker.Kill();
            Broker.WaitForExit();
        }
    }

    /// <summary>
    /// With ICollectionFixture, xUnit makes one BrokerFixture for all classes in this collection
    /// and runs their tests one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("broker")]
    public class BrokerCollection : ICollectionFixture<BrokerFixture>
    {
    }

    [Collection("broker")]
    public class BrokerTests
    {
        public const string User = @"PLANT\alice";
        private const string Workspace = "Plant";
        private readonly BrokerFixture fixture;

        public BrokerTests(BrokerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// If the job throws, task.Result rethrows its exception wrapped in an AggregateException.
        /// A job that times out keeps running in the background after the assertion fails.
        /// </summary>
        private static T within<T>(Func<T> job)
        {
            Task<T> task = Task.Run(job);
            Assert.True(task.Wait(TimeSpan.FromSeconds(20)), "no answer from the broker");
            return task.Result;
        }

        private static void within(Action job)
        {
            // The action is wrapped as a function returning 0, so that it can share the timeout of
            // the generic version.
            within(() => { job(); return 0; });
        }

        /// <summary>
        /// Negotiates a key and connects with the user name as password, as Session does.
        /// </summary>
        private static AsynchronousClient connect(string user, out uint error)
        {
            var client = new AsynchronousClient();
            within(() => client.ConnecttoBusinessServer(Environment.MachineName));
            // The key exists only after the server connection, and the password below is encrypted
            // with it, so the order of these three calls cannot change.
            string key = within(() => client.NegotiationSessionWithBroker());
            Assert.False(string.IsNullOrEmpty(key));
            // The error code is handed back instead of asserted, so that RefusesAnUnknownUser can
            // expect a nonzero value.
            error = within(() => client.ConnectToWorkspace("Tests", user, Encryption.AbeStrEncrypt(key, user), Environment.MachineName, Workspace));
            return client;
        }

        [Fact]
        public void RefusesAnUnknownUser()
        {
            uint error;
            AsynchronousClient client = connect(@"PLANT\mallory", out error);
            client.Close();
            Assert.NotEqual(0u, error);
            // A refused connect leaves no response text behind.
            Assert.Null(client.ResponseText);
        }

        [Fact]
        public void ListsTheUsersWorkspaces()
        {
            var client = new AsynchronousClient();
            within(() => client.ConnecttoBusinessServer(Environment.MachineName));
            // Listing workspaces needs only the server connection, not a workspace session. The
            // names must match WorkspaceData.WorkspacesOf in the same order.
            Array names = within(() => client.ListWorkspacesByUser(User));
            client.Close();
            Assert.Contains(Workspace, names.Cast<string>());
            Assert.Equal(WorkspaceData.WorkspacesOf(User), names.Cast<string>().ToArray());
        }

        /// <summary>
        /// Queries one after another, as a session sends a client's requests: a reply that comes
        /// back before the send has completed must still answer its own query. The pause lets the
        /// receive thread (which sleeps 10 ms after each packet) wait for the reply first.
        /// </summary>
        [Fact]
        public void AnswersEachOfManyQueriesInARow()
        {
            uint error;
            AsynchronousClient client = connect(User, out error);
            Assert.Equal(0u, error);
            client.StartAsyncRcvThread();
            string[][] queries =
            {
                new[] { WorkspaceData.Generic, "ListCases" },
                new[] { WorkspaceData.FileService, "ListPackages" },
                new[] { WorkspaceData.Datasheet, "GetAllDiagrams" },
                new[] { WorkspaceData.Datasheet, "ListDiagrams" }
            };
            try
            {
                for (int i = 0; i < 100; i++)
                {
                    Thread.Sleep(20);
                    // i modulo 4 cycles through the four queries, so each is sent 25 times; i=5,
                    // for example, sends FileService ListPackages.
                    string[] query = queries[i % queries.Length];
                    Assert.Equal(0u, within(() => client.SendRequestToAZDBServer(query[0], query[1], "<Request/>", false)));
                    // The reply must contain the element named after this query, such as
                    // "<ListCases". A reply that answered the previous query would fail here.
                    Assert.Contains("<" + query[1], client.ResponseText);
                }
            }
            finally
            {
                // Disconnect sits in finally, so the connection ends even when an assertion inside
                // the loop fails.
                client.Disconnect();
            }
        }

        [Fact]
        public void AnswersAQueryAndPushesServerMessages()
        {
            uint error;
            AsynchronousClient client = connect(User, out error);
            Assert.Equal(0u, error);
            // A successful ConnectToWorkspace leaves its reply in ResponseText.
            Assert.False(string.IsNullOrEmpty(client.ResponseText));
            client.StartAsyncRcvThread();
            try
            {
                within(() => client.SendRequestToAZDBServer("DataService", "NoSuchMethod", "<Request/>", false));
                // An unknown method still gets a reply, and that reply names the method.
                Assert.Contains("NoSuchMethod", client.ResponseText);
                Assert.NotNull(client.CommandText);

                // A short message fits whole in the client's first read.
                fixture.Broker.StandardInput.WriteLine("status ok");
                fixture.Broker.StandardInput.Flush();
                string message = within(() =>
                {
                    while (true)
                    {
                        client.WaitOnOutOfBandData();
                        // The text is read before ResetOutOfBandData. SetRcvOutOfBandData then
                        // makes the client wait for the next pushed message. Pushes without
                        // "Status: " are skipped, so other server messages do not end the loop.
                        string text = client.CommandText;
                        client.ResetOutOfBandData();
                        client.SetRcvOutOfBandData();
                        if (text.Contains("Status: "))
                            return text;
                    }
                });
                Assert.Equal("<Message>[Status: ok]</Message>", message);
            }
            finally
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// The job's exception, or null when it ends without one.
        /// </summary>
        private static Exception failureOf(Action job)
        {
            Task task = Task.Run(job);
            // The task's wait handle is used instead of task.Wait, which would throw for a faulted
            // task. GetBaseException unwraps the AggregateException so that callers see the job's
            // own exception type.
            Assert.True(((IAsyncResult)task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20)), "no answer from the broker");
            return task.Exception?.GetBaseException();
        }

        [Fact]
        public void AConnectThatFailsReachesTheCaller()
        {
            // A name under .invalid cannot resolve, so the connect fails with a SocketException.
            Assert.IsType<SocketException>(failureOf(() => new AsynchronousClient().ConnecttoBusinessServer("nosuchhost.invalid")));
            // Nothing listens on this loopback address.
            var client = new AsynchronousClient();
            // The failure may come from the connect or from the list call, so only its presence is
            // asserted.
            Assert.NotNull(failureOf(() => { client.ConnecttoBusinessServer("127.0.0.3"); client.ListWorkspacesByUser(User); }));
        }

        /// <summary>
        /// A broker on another loopback address that answers each request of one connection with
        /// the packet its function gives, and closes the connection where that is null or the
        /// client has gone.
        /// </summary>
        private sealed class OtherBroker : IDisposable
        {
            public const string Address = "127.0.0.2";
            /// <summary>
            /// ReuseAddress lets the next OtherBroker in a test bind the same address and port
            /// right after the previous one stops.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Parse(Address), 2231);

            public OtherBroker(Func<PacketReader, byte[]> answer)
            {
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                // Only one connection is accepted. The loop ends when Receive gives null because
                // the client has gone, or when the answer function gives null, and disposing the
                // socket then closes the connection.
                Task.Run(() =>
                {
                    using (Socket socket = listener.AcceptSocket())
                    {
                        PacketReader request;
                        byte[] reply;
                        while ((request = PacketReader.Receive(socket)) != null && (reply = answer(request)) != null)
                            socket.Send(reply);
                    }
                });
            }

            public void Dispose()
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// The second DWord is what ConnectToWorkspace returns, as the 0x80004005 case below shows,
        /// so this packet answers a connect with 0.
        /// </summary>
        private static readonly byte[] connected = new PacketWriter(Jobs.Response).DWord(45).DWord(0).Byte(Jobs.ConnectToWorkspace).Text("ABS1").ToBytes();

        [Fact]
        public void AClosedConnectionOrAnOddReplyEndsTheWait()
        {
            // The broker closes the connection instead of answering.
            using (new OtherBroker(request => null))
            {
                var client = new AsynchronousClient();
                within(() => client.ConnecttoBusinessServer(OtherBroker.Address));
                // The closed connection makes ListWorkspacesByUser return null instead of waiting.
                Assert.Null(within(() => client.ListWorkspacesByUser(User)));
            }
            // A connect answered by something other than a response is refused.
            using (new OtherBroker(request => new PacketWriter(Jobs.Messages).DWord(31).DWord(0).Text("<Message/>").ToBytes()))
            {
                var client = new AsynchronousClient();
                within(() => client.ConnecttoBusinessServer(OtherBroker.Address));
                // A Messages packet instead of a Response makes the connect return a nonzero code.
                Assert.NotEqual(0u, within(() => client.ConnectToWorkspace("Tests", User, "00", Environment.MachineName, Workspace)));
            }
            // Bytes of 0x80 and more in a reply are read as they were sent.
            using (new OtherBroker(request => new PacketWriter(Jobs.Response).DWord(45).DWord(0x80004005).Byte(Jobs.ConnectToWorkspace).Text("ABS1").ToBytes()))
            {
                var client = new AsynchronousClient();
                within(() => client.ConnecttoBusinessServer(OtherBroker.Address));
                // The returned code equals the one sent, so the byte 0x80 in it came through
                // unchanged.
                Assert.Equal(0x80004005u, within(() => client.ConnectToWorkspace("Tests", User, "00", Environment.MachineName, Workspace)));
            }
            // A query answered by a response to another job gets an error code and no text.
            using (new OtherBroker(request => request.JobType == Jobs.SendQuery
                ? new PacketWriter(Jobs.Response).DWord(45).DWord(0).Byte(Jobs.ListWorkspace).Text("<ListWorkspace/>").ToBytes(50)
                : connected))
            {
                var client = new AsynchronousClient();
                within(() => client.ConnecttoBusinessServer(OtherBroker.Address));
                Assert.Equal(0u, within(() => client.ConnectToWorkspace("Tests", User, "00", Environment.MachineName, Workspace)));
                client.StartAsyncRcvThread();
                try
                {
                    Assert.NotEqual(0u, within(() => client.SendRequestToAZDBServer(WorkspaceData.Generic, "ListCases", "<Request/>", false)));
                    // After the mismatched reply, the query leaves no response text.
                    Assert.Null(client.ResponseText);
                }
                finally
                {
                    client.Disconnect();
                }
            }
        }
    }
}
