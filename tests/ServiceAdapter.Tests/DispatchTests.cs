/*
 * Sends raw commands through a Bus and reads each reply with Next. It checks the payload,
 * metadata, correlation id and route of the open, close and error replies. The calls must run in
 * order, because UpdateID only shows its effect on the close that follows it.
 */
using Xunit;

namespace ServiceAdapter.Tests
{
    public class DispatchTests
    {
        [Fact]
        public void OpenUpdateIdAndCloseAWorkspace()
        {
            using (var bus = new Bus())
            {
                // The reply carries corr-r1 and the route client.r1, both tied to the resource id
                // r1.
                bus.Send(Bus.Request("OpenWorkspace", "r1"));
                var open = bus.Next();
                Assert.Equal("Successfully connected to workspace", (string)open.Message["Payload"]["Message"]);
                Assert.Equal("r1", (string)open.Message["Metadata"]["resourceID"]);
                Assert.Equal("corr-r1", open.CorrelationId);
                Assert.Equal("client.r1", open.Route);

                // Only one reply is read after UpdateID and CloseWorkspace are sent. It is the
                // close reply, and it carries the new correlation id.
                var update = Bus.Request("UpdateID", "r1");
                update.Metadata.correlationID = "corr-new";
                bus.Send(update);
                bus.Send(Bus.Request("CloseWorkspace", "r1"));
                var close = bus.Next();
                Assert.Equal("CloseWorkspace", (string)close.Message["Payload"]["Command"]);
                Assert.Equal("r1", (string)close.Message["Metadata"]["resourceID"]);
                Assert.Equal("corr-new", close.CorrelationId);

                // A service call to the closed resource is answered with a ServerError whose
                // message names r1.
                bus.Send(Bus.Request("ServerMessage", "r1", payload: new { ServiceType = "ServerService", ServiceMethod = "GetFolderContents", Message = "<GetFolderContents OID=\"1\"/>", CID = "c1" }));
                var closed = bus.Next();
                Assert.Equal("ServerError", (string)closed.Message["Payload"]["Command"]);
                Assert.Contains("r1", (string)closed.Message["Payload"]["Message"]);
            }
        }

        [Fact]
        public void ACommandWithoutCodeIsAnsweredWithAServerError()
        {
            // CreateWorkspace is expected to be answered with a ServerError, and the error message
            // must name the command.
            const string command = "CreateWorkspace";
            using (var bus = new Bus())
            {
                bus.Send(Bus.Request(command, "r2"));
                var reply = bus.Next().Message;
                Assert.Equal("ServerError", (string)reply["Payload"]["Command"]);
                Assert.Contains(command, (string)reply["Payload"]["Message"]);
            }
        }
    }
}
