using Xunit;

namespace ServiceAdapter.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void ViewAndPrintOptionsAreReadBackAfterASet()
        {
            using (var bus = new Bus())
            {
                bus.Send(Bus.Request("OpenWorkspace", "o1", user: @"PLANT\opt"));
                bus.NextWith("OpenWorkspace");
                bus.Send(Bus.Request("ServerMessage", "o1", user: @"PLANT\opt", payload: new { ServiceType = "ServerService", ServiceMethod = "SetViewOptions", Message = "", CID = "s", Parameters = new { Behavior = "10101010101010", Colors = "1, 2, 3" } }));
                bus.NextWith("SetViewOptions");
                bus.Send(Bus.Request("ServerMessage", "o1", user: @"PLANT\opt", payload: new { ServiceType = "ServerService", ServiceMethod = "SetPrintOptions", Message = "", CID = "p", Parameters = new { Behavior = "01010101010101", Colors = "4, 5, 6" } }));
                bus.NextWith("SetPrintOptions");

                bus.Send(Bus.Request("ServerMessage", "o1", user: @"PLANT\opt", payload: new { ServiceType = "ServerService", ServiceMethod = "ListViewOptions", Message = "", CID = "l" }));
                var view = bus.NextWith("ListViewOptions")["Payload"]["Result"]["DatasheetOptions"];
                Assert.Equal("10101010101010", (string)view["Behavior"]);
                Assert.Equal("1, 2, 3", (string)view["Colors"]);
                bus.Send(Bus.Request("ServerMessage", "o1", user: @"PLANT\opt", payload: new { ServiceType = "ServerService", ServiceMethod = "ListPrintOptions", Message = "", CID = "l" }));
                var print = bus.NextWith("ListPrintOptions")["Payload"]["Result"]["DatasheetOptions"];
                Assert.Equal("01010101010101", (string)print["Behavior"]);
            }
        }
    }
}
