using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Bravilio.ixreRio.ABE.Messaging
{
    /// <summary>
    /// One client request for the workspace server: the service and method to call, the XML
    /// command (Message) or the Parameters it is built from, and what the reply views need.
    /// </summary>
    public class MessageInformation
    {
        public string ServiceType { get; set; }
        public string ServiceMethod { get; set; }
        public string Message { get; set; }
        public string CID { get; set; }
        public string View { get; set; }
        public JObject Parameters { get; set; }
        public Dictionary<string, string> OIDtoNameMap { get; set; }
        public string Username { get; set; }
    }
}
