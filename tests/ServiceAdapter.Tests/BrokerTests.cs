using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
        public readonly Process Broker;

        public BrokerFixture()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AbeServer.exe");
            Broker = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            string line;
            while ((line = Broker.StandardOutput.ReadLine()) != null && !line.Contains("listening"))
            {
            }
            if (line == null)
                throw new InvalidOperationException("the broker stand-in did not start: " + exe + " " + Broker.StandardError.ReadToEnd());
            Task.Run(() => Broker.StandardOutput.ReadToEnd());
        }

        public void Dispose()
        {
            Broker.Kill();
            Broker.WaitForExit();
        }
    }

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

        private static T within<T>(Func<T> job)
        {
            Task<T> task = Task.Run(job);
            Assert.True(task.Wait(TimeSpan.FromSeconds(20)), "no answer from the broker");
            return task.Result;
        }

        private static void within(Action job)
        {
            within(() => { job(); return 0; });
        }

        /// <summary>
        /// Negotiates a key and connects with the user name as password, as Session does.
        /// </summary>
        private static AsynchronousClient connect(string user, out uint error)
        {
            var client = new AsynchronousClient();
            within(() => client.ConnecttoBusinessServer(Environment.MachineName));
            string key = within(() => client.NegotiationSessionWithBroker());
            Assert.False(string.IsNullOrEmpty(key));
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
            Assert.Null(client.ResponseText);
        }

        [Fact]
        public void ListsTheUsersWorkspaces()
        {
            var client = new AsynchronousClient();
            within(() => client.ConnecttoBusinessServer(Environment.MachineName));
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
                    string[] query = queries[i % queries.Length];
                    Assert.Equal(0u, within(() => client.SendRequestToAZDBServer(query[0], query[1], "<Request/>", false)));
                    Assert.Contains("<" + query[1], client.ResponseText);
                }
            }
            finally
            {
                client.Disconnect();
            }
        }

        [Fact]
        public void AnswersAQueryAndPushesServerMessages()
        {
            uint error;
            AsynchronousClient client = connect(User, out error);
            Assert.Equal(0u, error);
            Assert.False(string.IsNullOrEmpty(client.ResponseText));
            client.StartAsyncRcvThread();
            try
            {
                within(() => client.SendRequestToAZDBServer("DataService", "NoSuchMethod", "<Request/>", false));
                Assert.Contains("NoSuchMethod", client.ResponseText);
                Assert.NotNull(client.CommandText);

                fixture.Broker.StandardInput.WriteLine("status Plant saved");
                fixture.Broker.StandardInput.Flush();
                string message = within(() =>
                {
                    while (true)
                    {
                        client.WaitOnOutOfBandData();
                        string text = client.CommandText;
                        client.ResetOutOfBandData();
                        client.SetRcvOutOfBandData();
                        if (text.Contains("Status: "))
                            return text;
                    }
                });
                Assert.Equal("<Message>[Status: Plant saved]</Message>", message);
            }
            finally
            {
                client.Disconnect();
            }
        }
    }
}
