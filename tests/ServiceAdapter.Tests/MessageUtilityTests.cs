/*
 * Tests ABEMessageUtility directly, without a Bus. It covers converting a server's XML reply to
 * JSON, wrapping that JSON with a command and client id, mapping client service names to server
 * ones, and building an XML request from JSON parameters.
 */
using Bravilio.ixreRio.ABE.Messaging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceAdapter.Tests
{
    public class MessageUtilityTests
    {
        private readonly ABEMessageUtility utility = new ABEMessageUtility();

        [Fact]
        public void AnXmlReplyIsWrappedWithItsCommandAndClientId()
        {
            // XML attributes become properties prefixed with @, and the XML declaration does not
            // appear in Result.
            string json = utility.convertXMLtoJSON("<?xml version=\"1.0\"?><Folder OID=\"12\"><Object Name=\"P-101\"/></Folder>");
            JObject reply = JObject.Parse(utility.addCommand(json, "GetFolderContents", "cid-1"));
            Assert.Equal("GetFolderContents", (string)reply["Command"]);
            Assert.Equal("cid-1", (string)reply["CID"]);
            Assert.Equal("12", (string)reply["Result"]["Folder"]["@OID"]);
            Assert.Equal("P-101", (string)reply["Result"]["Folder"]["Object"]["@Name"]);
        }

        [Theory]
        [InlineData("", "{}")]
        [InlineData("4711", "{\"Text\":\"4711\"}")]
        public void AnEmptyOrPlainReplyStillGivesJson(string serverReply, string expected)
        {
            string reply = utility.addCommand(utility.convertXMLtoJSON(serverReply), "CreateFolder", "c");
            Assert.Equal(JToken.Parse(expected).ToString(), JObject.Parse(reply)["Result"].ToString());
        }

        [Fact]
        public void AResultThatIsNotJsonIsKeptAsText()
        {
            // A string that does not parse as JSON is placed in Result as a plain string.
            JObject reply = JObject.Parse(utility.addCommand("<table>", "GetUnfiledObjects", "c"));
            Assert.Equal("<table>", (string)reply["Result"]);
        }

        [Fact]
        public void ServiceNamesOfClientsMapToTheServersAndFullNamesPass()
        {
            // Short client names are mapped to server names, while a name already in the server
            // form is returned unchanged.
            Assert.Equal("AZDBExplorerSvcs.Main", utility.getServiceType("ServerService"));
            Assert.Equal("AZDBPFDSvcs.Main", utility.getServiceType("AZDBPFDSvcs.Main"));
        }

        [Fact]
        public void ARequestIsBuiltFromItsParameters()
        {
            var info = new MessageInformation
            {
                ServiceType = "ServerService",
                ServiceMethod = "CreateFolder",
                Parameters = JObject.Parse("{\"ParentOID\":\"1\",\"Name\":\"A & B\"}")
            };
            // createServiceMessage fills info.Message in place. The root element is in the message
            // schema namespace, and the ampersand must be escaped for XElement.Parse to succeed
            // and give A & B back.
            utility.createServiceMessage(info);
            var root = System.Xml.Linq.XElement.Parse(info.Message);
            Assert.Equal("{http://tempuri.org/ABEExplorerServiceMessage.xsd}CreateFolder", root.Name.ToString());
            Assert.Equal("A & B", (string)root.Attribute("Name"));
        }
    }
}
