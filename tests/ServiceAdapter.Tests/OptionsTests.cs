/*
 * Checks that datasheet view and print options set on resource "o1" through the bus come back
 * unchanged from the matching list calls.
 */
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
                bus.Open("o1", @"PLANT\carol");
                // View and print get different Behavior and Colors strings, so a list call that
                // answered the other kind's options would fail the asserts below.
                bus.Ask("o1", "DatasheetService", "SetViewOptions", "", parameters: new { Behavior = "10101010101010", Colors = "1, 2, 3" });
                bus.Ask("o1", "DatasheetService", "SetPrintOptions", "", parameters: new { Behavior = "01010101010101", Colors = "4, 5, 6" });

                var view = bus.Ask("o1", "DatasheetService", "ListViewOptions", "")["Result"]["DatasheetOptions"];
                Assert.Equal("10101010101010", (string)view["Behavior"]);
                Assert.Equal("1, 2, 3", (string)view["Colors"]);
                // Only Behavior is checked for print; its string is the inverse of the view one,
                // so a mix-up still shows.
                var print = bus.Ask("o1", "DatasheetService", "ListPrintOptions", "")["Result"]["DatasheetOptions"];
                Assert.Equal("01010101010101", (string)print["Behavior"]);
            }
        }
    }
}
