/*
 * Checks that listing dimensions writes a cache file for the user, that a unit format change by a
 * permitted user shows in later listings and in the attribute and equipment HTML views, and that a
 * user without that right gets an empty result. One Bus carries three sessions. The assertions
 * depend on the order of the calls, because each change alters what the later listings and views
 * show.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceAdapter.Tests
{
    public class DimensionTests
    {
        [Fact]
        public void DimensionsAreListedFromTheUsersCacheAndOnlyAUserWithTheRightChangesThem()
        {
            // The cache file is deleted first, so the File.Exists check after the first call
            // proves that call wrote it.
            string cache = Path.Combine(Libraries.Prepare("AdditionalFiles"), "PLANTalice_Dimensions.xml");
            File.Delete(cache);
            using (var bus = new Bus())
            {
                // d1 runs as the user whose cache is checked, in the Sandbox workspace. d2 runs as
                // a second user in the default workspace.
                bus.Open("d1", @"PLANT\alice", "Sandbox");
                bus.Open("d2", @"PLANT\bob");
                // The first call of a user fetches the dimensions and caches them.
                JObject units = bus.Ask("d1", "DatasheetService", "ListDimensionUnits", "Pressure");
                Assert.True(File.Exists(cache));
                // Units are compared as a sequence, so the order in which the service returns them
                // is part of the expectation.
                Assert.Equal(new[] { "kPa", "bar", "psi" }, units["Result"]["XMLMessage"]["DimensionUnits"]["DimensionUnit"].Select(u => (string)u["@UnitId"]));
                JToken names = bus.Ask("d1", "DatasheetService", "ListDimensions", "")["Result"]["XMLMessage"]["Dimensions"]["Dimension"];
                Assert.Equal(new[] { "Pressure", "VolumeFlow", "Length" }, names.Select(d => (string)d["@Name"]));
                // ListDimensions gives names only. Units with their formats appear only in
                // ListAllDimensions below.
                Assert.All(names, d => Assert.Null(d["DimensionUnit"]));

                // This change gives bar a Decimal format with two digits. The second user sends
                // the same change at the end, where it must have no effect.
                string change = "<Dimensions><Dimension Name=\"Pressure\"><DimensionUnit UnitId=\"bar\" CurrentFormat=\"Decimal\"><Decimal Precision=\"2\"/></DimensionUnit></Dimension></Dimensions>";
                Assert.Equal("bar", (string)bus.Ask("d1", "DatasheetService", "ChangeDimensionUnit", change)["Result"]["ChangeDimensionUnit"]["@UnitId"]);
                JToken all = bus.Ask("d1", "DatasheetService", "ListAllDimensions", "")["Result"]["XMLMessage"]["Dimensions"]["Dimension"];
                JToken bar = all.First(d => (string)d["@Name"] == "Pressure")["DimensionUnit"].First(u => (string)u["@UnitId"] == "bar");
                Assert.Equal("Decimal", (string)bar["@CurrentFormat"]);
                Assert.Equal("2", (string)bar["Decimal"]["@Precision"]);
                // Switching to the SI set makes kPa the Pressure unit again, so the values checked
                // below are shown in kPa.
                JToken set = bus.Ask("d1", "DatasheetService", "ChangeDimensionSet", "<ChangeDimensionSet Name=\"SI\"/>")["Result"]["ChangeDimensionSet"];
                Assert.Equal("kPa", (string)set["Dimension"].First(d => (string)d["@Name"] == "Pressure")["@UnitId"]);

                // A Scientific format with a negative Exponent, then a Default one without Precision,
                // of the unit the values are shown in (kPa), in the attribute and equipment views.
                bus.Open("d3");
                // Both views are read from a third session, so a format change made in d1 must
                // reach other sessions. The lambda reads the views again after each change.
                Func<string> views = () => Updates.Html(bus.Ask("d3", "ExplorerService", "GetObjectAttributes", "<Attributes OID=\"100\" AllCases=\"1\"/>", "attrTable"))
                    + Updates.Html(bus.Ask("d3", "ExplorerService", "GetObjectAttributes", "<Attributes MultipleOIDs=\"100\" AllCases=\"1\" CaseName=\"\" SpecificAttributes=\"DischargePressure\"/>", "equipTable"));
                bus.Ask("d1", "DatasheetService", "ChangeDimensionUnit", "<Dimensions><Dimension Name=\"Pressure\"><DimensionUnit UnitId=\"kPa\" CurrentFormat=\"Scientific\"><Scientific Exponent=\"-3\" Precision=\"2\"/></DimensionUnit></Dimension></Dimensions>");
                string scientific = views();
                // 850 kPa with Exponent -3 and Precision 2 is scaled by 10^3 to 850000, written
                // with two decimals and followed by e-3.
                Assert.Contains("title=\"850000.00e-3\"", scientific);
                Assert.Contains("<td class=\"DischargePressure\">850000.00e-3</td>", scientific);
                // An empty CurrentFormat with a Default element drops the formatting, so the same
                // value shows as 850 with no decimals.
                bus.Ask("d1", "DatasheetService", "ChangeDimensionUnit", "<Dimensions><Dimension Name=\"Pressure\"><DimensionUnit UnitId=\"kPa\" CurrentFormat=\"\"><Default/></DimensionUnit></Dimension></Dimensions>");
                string plain = views();
                Assert.Contains("title=\"850\"", plain);
                Assert.Contains("<td class=\"DischargePressure\">850</td>", plain);

                // bob lacks "Globally Change Display Units": nothing is changed.
                Assert.False(bus.Ask("d2", "DatasheetService", "ChangeDimensionUnit", change)["Result"].HasValues);
                // Changing the dimension set is refused in the same way, with an empty Result.
                Assert.False(bus.Ask("d2", "DatasheetService", "ChangeDimensionSet", "<ChangeDimensionSet Name=\"US\"/>")["Result"].HasValues);
            }
        }
    }
}
