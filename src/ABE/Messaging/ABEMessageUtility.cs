using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bravilio.ixreRio.ABE.Messaging
{
    /// <summary>
    /// Translates between the web client's JSON messages and the workspace server's XML: service
    /// names, request XML, and the JSON replies published to the websocket exchange.
    /// A reply is {"Command": method or event, "CID": client id, "Result": JSON of the server's
    /// reply}; a plain text message is {"Command", "CID", "Message": text}.
    /// </summary>
    public class ABEMessageUtility
    {
        private static readonly Dictionary<string, string> serviceTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Admin", "AZDBAdminSvcs.Main" },
            { "ServerService", "AZDBExplorerSvcs.Main" },
            { "ExplorerService", "AZDBExplorerSvcs.Main" },
            { "DatasheetService", "AZDBDatasheetSvcs.Main" },
            { "GenericService", "AZDBGenericSvcs.Main" },
            { "DiagramService", "AZDBPFDSvcs.Main" },
            { "FileService", "AZDBFileSvcs.Main" }
        };

        private static readonly Dictionary<string, string> serviceNamespaces = new Dictionary<string, string>()
        {
            { "AZDBAdminSvcs.Main", ServiceMessageCreator.AdminNamespace },
            { "AZDBDatasheetSvcs.Main", ServiceMessageCreator.DatasheetNamespace },
            { "AZDBGenericSvcs.Main", ServiceMessageCreator.GenericNamespace }
        };

        /// <summary>
        /// Maps a client service name to the server's; a full server name (or any unknown name)
        /// passes through.
        /// </summary>
        public string getServiceType(string service)
        {
            string serverName;
            if (service != null && serviceTypes.TryGetValue(service, out serverName))
                return serverName;
            return service;
        }

        /// <summary>
        /// Sets Message to the XML request for ServiceMethod built from Parameters.
        /// </summary>
        public void createServiceMessage(MessageInformation info)
        {
            string ns;
            if (!serviceNamespaces.TryGetValue(getServiceType(info.ServiceType) ?? "", out ns))
                ns = ServiceMessageCreator.ExplorerNamespace;
            info.Message = ServiceMessageCreator.create(info.ServiceMethod, ns, info.Parameters);
        }

        /// <summary>
        /// Wraps a JSON result with the command and client id; a result that is not JSON is kept
        /// as a string.
        /// </summary>
        public string addCommand(string json, string command, string cid)
        {
            var output = new JObject
            {
                ["Command"] = command,
                ["CID"] = cid,
                ["Result"] = ParseOrText(json)
            };
            return output.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Converts an XML reply to JSON. An empty reply gives {}, a reply that is not XML
        /// {"Text": reply}.
        /// </summary>
        public string convertXMLtoJSON(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return "{}";
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml.Trim());
                if (doc.FirstChild is XmlDeclaration)
                    doc.RemoveChild(doc.FirstChild);
                return JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.None);
            }
            catch (XmlException)
            {
                return new JObject { ["Text"] = xml }.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        public string messageToJSON(string text, string command, string cid)
        {
            var output = new JObject
            {
                ["Command"] = command,
                ["CID"] = cid,
                ["Message"] = text
            };
            return output.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// A datasheet update event: the header as text and the body's JSON.
        /// </summary>
        public string DSUpdateMessageToJSON(string header, string json, string eventType)
        {
            var output = new JObject
            {
                ["Command"] = eventType,
                ["Header"] = header,
                ["Result"] = ParseOrText(json)
            };
            return output.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// An error reported by the service ("ERROR..." text) as {"ServiceError": text}.
        /// </summary>
        public string convertServiceErrorMessage(string text)
        {
            return new JObject { ["ServiceError"] = text }.ToString(Newtonsoft.Json.Formatting.None);
        }

        public BravilioMessage convertResponseToWSMessage(string json)
        {
            return new BravilioMessage { Payload = ParseOrText(json) };
        }

        public byte[] encodeBytes(BravilioMessage message)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message, Newtonsoft.Json.Formatting.None,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }

        private static JToken ParseOrText(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new JObject();
            try
            {
                return JToken.Parse(json);
            }
            catch (JsonReaderException)
            {
                return new JValue(json);
            }
        }
    }
}
