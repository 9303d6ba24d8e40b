using Newtonsoft.Json.Linq;

namespace Bravilio.ixreRio.ABE.Messaging
{
    /// <summary>
    /// A message on the bus: routing metadata and a JSON payload. Requests carry a
    /// MessageInformation as payload, replies the JSON answer for the client.
    /// </summary>
    public class BravilioMessage
    {
        public BravilioMetadata Metadata { get; set; } = new BravilioMetadata();
        public JToken Payload { get; set; }
    }

    public class BravilioMetadata
    {
        public string command { get; set; }
        public string resourceID { get; set; }
        public string correlationID { get; set; }
        public string user { get; set; }
        public string workspace { get; set; }
        public string origin { get; set; }
        public string clientLanguage { get; set; }
        public string replyExchange { get; set; }
        public string replyRoute { get; set; }
    }
}
