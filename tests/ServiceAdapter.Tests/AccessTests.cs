/*
 * These tests check access rights in two ways: through Bus, which runs the program's own dispatch
 * and collects the published replies, and by calling AccessControlHelper.CheckPrivilege directly
 * with an access list held in the test. Each Bus test opens a workspace for one or two resources
 * first. Ask then pairs the reply with its request by method and resource. The cases cover a
 * user's own privilege list, a role that is not defined, IssueDocuments with and without the
 * right, and a message that starts with ERROR.
 */
using System.Linq;
using Bravilio.ixreRio.Service.ABE.Permission;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceAdapter.Tests
{
    public class AccessTests
    {
        [Fact]
        public void ThePrivilegeListIsTheUsersOwn()
        {
            using (var bus = new Bus())
            {
                bus.Open("a1", @"PLANT\bob");
                bus.Open("a2", @"PLANT\carol");
                JObject bob = bus.Ask("a1", "Admin", "AccessControl", "");
                // Bus.Ask sends CID "c-" plus the method, so this checks that the reply echoes the
                // request's CID.
                Assert.Equal("c-AccessControl", (string)bob["CID"]);
                Assert.Equal("0", (string)bob["List"].First(p => (string)p["Name"] == "IssueDocument")["Granted"]);
                // carol has no entry, so she has no right.
                JObject carol = bus.Ask("a2", "Admin", "AccessControl", "");
                Assert.Empty(carol["List"]);
            }
        }

        [Fact]
        public void ARoleThatIsNotDefinedGivesNoRight()
        {
            string accessList = "<AccessControl><Roles><Role Name=\"Lead\"><PrivilegeRight Name=\"IssueDocument\" Granted=\"2\" /></Role></Roles>"
                + "<Users><User Name=\"dave\" Domain=\"PLANT\" IsGroup=\"false\"><RoleName>Retired</RoleName><RoleName>Lead</RoleName></User></Users></AccessControl>";
            // The access list comes from the lambda, so the check reads only this XML. Dave holds
            // the undefined role Retired and the role Lead. Single fails if the unknown role adds
            // an entry of its own, so the list must hold exactly one IssueDocument entry, the one
            // Lead grants with 2.
            CheckPrivilegeResult list = AccessControlHelper.CheckPrivilege(@"PLANT\dave", "AccessControl", "c-1", () => accessList);
            Assert.Equal("2", (string)JObject.Parse(list.Detail)["List"].Single(p => (string)p["Name"] == "IssueDocument")["Granted"]);
            Assert.False(AccessControlHelper.CheckPrivilege(@"PLANT\dave", "IssueDocuments", "c-2", () => accessList).DeniedOrPrivilegeList);
        }

        [Fact]
        public void IssueDocumentsIsRefusedWithoutTheRightAndCarriedOutWithIt()
        {
            using (var bus = new Bus())
            {
                bus.Open("a3");
                bus.Open("a4", @"PLANT\bob");
                // a3 runs as Bus's default user, while a4 runs as bob, whose IssueDocument right
                // is 0 in the first test. The XML reply comes back as JSON, with attributes under
                // names that start with "@".
                JToken created = bus.Ask("a3", "DatasheetService", "CreateDocuments", "<CreateDocuments CaseName=\"Design\"><Datasheet ObjectId=\"121\" TemplateId=\"DS-PUMP\"/></CreateDocuments>")["Result"];
                string doc = (string)created["XMLMessage"]["CreateDocuments"]["Datasheet"]["@DocumentId"];
                string issue = "<IssueDocuments Reason=\"Test\"><Datasheet DocumentId=\"" + doc + "\" ObjectId=\"" + doc + "\"/></IssueDocuments>";

                JObject refused = bus.Ask("a4", "DatasheetService", "IssueDocuments", issue);
                Assert.Equal("Not Authorized.", (string)refused["text"]);
                JObject issued = bus.Ask("a3", "DatasheetService", "IssueDocuments", issue);
                Assert.Equal("4", (string)issued["Result"]["XMLMessage"]["IssueDocuments"]["Datasheet"]["@Status"]);
                // NextWith keeps the replies it passes over in its backlog. The update for a3 is
                // therefore found even when it was published before the IssueDocuments reply.
                Assert.Contains(doc, (string)bus.NextWith("DatasheetUpdate", "a3")["Payload"]["Header"]);
            }
        }

        [Fact]
        public void AMessageStartingWithErrorIsAnsweredAsAServiceError()
        {
            using (var bus = new Bus())
            {
                bus.Open("a5");
                JObject reply = bus.Ask("a5", "ExplorerService", "GetFolderContents", "ERROR: the service failed");
                Assert.Equal("c-GetFolderContents", (string)reply["CID"]);
                // The CID is still echoed, and the service's text is carried in
                // Result.ServiceError.
                Assert.Contains("the service failed", (string)reply["Result"]["ServiceError"]);
            }
        }
    }
}
