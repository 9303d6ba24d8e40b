/*
 * Turns a JSON parameter object into the one-line XML request string that the workspace server
 * reads. The create method builds the root element in the given namespace, and AddContent walks
 * the parameters recursively to fill it. The Explorer and Generic creators are thin wrappers that
 * fix the element name and namespace; ABEMessageUtility.createServiceMessage instead picks the
 * namespace from the service name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Bravilio.ixreRio.ABE.Messaging
{
    /// <summary>
    /// Builds request XML in the shape the workspace server reads: an XML declaration, one element
    /// named after the request with its values as attributes, in the service's tempuri namespace.
    /// </summary>
    public static class ServiceMessageCreator
    {
        public const string ExplorerNamespace = "http://tempuri.org/ABEExplorerServiceMessage.xsd";
        public const string GenericNamespace = "http://tempuri.org/ABEGenericServiceMessage.xsd";
        public const string DatasheetNamespace = "http://tempuri.org/ABEDatasheetServiceMessage.xsd";
        public const string AdminNamespace = "http://tempuri.org/ABEAdminServiceMessage.xsd";

        private static readonly XNamespace xsd = "http://www.w3.org/2001/XMLSchema";
        private static readonly XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// Scalar parameters become attributes; an object becomes a child element and an array of
        /// objects repeated child elements, each named after its property.
        /// </summary>
        public static string create(string elementName, string ns, JObject parameters)
        {
            // An empty ns string gives XNamespace.None, so the element name carries no namespace.
            XNamespace x = ns;
            // The xsd and xsi prefixes are declared on the root even when no attribute uses them.
            var root = new XElement(x + elementName,
                new XAttribute(XNamespace.Xmlns + "xsd", xsd.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "xsi", xsi.NamespaceName));
            // Adding content after the xmlns attributes keeps those declarations first in the
            // output.
            AddContent(root, x, parameters);
            // XElement.ToString writes no declaration, so it is prepended as text;
            // DisableFormatting keeps the request on a single line.
            return "<?xml version=\"1.0\" encoding=\"utf-16\"?>" + root.ToString(SaveOptions.DisableFormatting);
        }

        private static void AddContent(XElement element, XNamespace x, JObject parameters)
        {
            // Null parameters leave an empty root element, for example <GetSubFolders xmlns=...
            // />.
            if (parameters == null)
                return;
            foreach (var property in parameters.Properties())
            {
                // Child elements use the same namespace x as the root, so the whole request stays
                // in the service's namespace.
                if (property.Value is JObject child)
                {
                    var childElement = new XElement(x + property.Name);
                    AddContent(childElement, x, child);
                    element.Add(childElement);
                }
                else if (property.Value is JArray items)
                {
                    // Each array item becomes a sibling element with the property's name, and an
                    // empty array adds nothing. For example,
                    // "Column":[{"Index":"1"},{"Index":"2"}] gives <Column Index="1"/><Column
                    // Index="2"/>.
                    foreach (var item in items)
                    {
                        var childElement = new XElement(x + property.Name);
                        if (item is JObject itemObject)
                            AddContent(childElement, x, itemObject);
                        else
                            childElement.Value = item.ToString();
                        // A non-object item, including a nested array, is written as the item's
                        // ToString text in the element's content.
                        element.Add(childElement);
                    }
                }
                else
                {
                    // Any other value, including null, becomes an unqualified attribute holding
                    // JToken.ToString; a string value is written without its JSON quotes.
                    element.SetAttributeValue(property.Name, property.Value.ToString());
                }
            }
        }
    }

    public static class ExplorerServiceMessageCreator
    {
        public static string createGetFolderContentsMessage(string oid, IDictionary<string, string> columns)
        {
            var parameters = new JObject { ["OID"] = oid };
            // Keys sort with the default culture string comparison, not numerically, so keys "10"
            // and "2" are sent as 10 before 2.
            parameters["Column"] = new JArray(columns.OrderBy(c => c.Key).Select(c => new JObject { ["Index"] = c.Key, ["Name"] = c.Value }));
            return ServiceMessageCreator.create("GetFolderContents", ServiceMessageCreator.ExplorerNamespace, parameters);
        }

        public static string createGetFolderContentsMessage(JObject parameters)
        {
            return ServiceMessageCreator.create("GetFolderContents", ServiceMessageCreator.ExplorerNamespace, parameters);
        }

        public static string createRemoveFolderContentMessage(string folderOID, ISet<string> oids)
        {
            var parameters = new JObject { ["FolderID"] = folderOID };
            // Each OID becomes its own <Object OID="..."/> under the root; the set's order is the
            // element order.
            parameters["Object"] = new JArray(oids.Select(o => new JObject { ["OID"] = o }));
            return ServiceMessageCreator.create("RemoveFolderContent", ServiceMessageCreator.ExplorerNamespace, parameters);
        }

        public static string createGetSubFoldersMessage(JObject parameters)
        {
            return ServiceMessageCreator.create("GetSubFolders", ServiceMessageCreator.ExplorerNamespace, parameters);
        }

        public static string createGetObjectAttributesMessage(JObject parameters)
        {
            // Single- and multi-object attribute requests both use the element name Attributes;
            // only the parameters differ.
            return ServiceMessageCreator.create("Attributes", ServiceMessageCreator.ExplorerNamespace, parameters);
        }

        public static string createGetMultipleObjectAttributesMessage(MessageInformation specifications)
        {
            return ServiceMessageCreator.create("Attributes", ServiceMessageCreator.ExplorerNamespace, specifications.Parameters);
        }

        public static string createGetDocumentHierarchy(JObject parameters)
        {
            return ServiceMessageCreator.create("GetDocumentHierarchy", ServiceMessageCreator.ExplorerNamespace, parameters);
        }
    }

    public static class GenericServiceMessageCreator
    {
        public static string createListKB(JObject module)
        {
            return ServiceMessageCreator.create("ListKB", ServiceMessageCreator.GenericNamespace, module);
        }

        public static string createListObjects(JObject filter)
        {
            return ServiceMessageCreator.create("ListObjects", ServiceMessageCreator.GenericNamespace, filter);
        }
    }
}
