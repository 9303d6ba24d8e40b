using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ServiceAdapter.Tests
{
    /// <summary>
    /// Reading what the jobs publish: WorkspaceUpdates (batched: Classes and OIDS may each be one
    /// or a list), single-or-list JSON values, and the text of a reply.
    /// </summary>
    public static class Updates
    {
        public static IEnumerable<JToken> Items(JToken token)
        {
            return token == null ? Enumerable.Empty<JToken>() : token is JArray ? (IEnumerable<JToken>)token : new[] { token };
        }

        /// <summary>
        /// Waits until the resource gets a WorkspaceUpdate naming the OID (or case) under the class.
        /// </summary>
        public static void Seen(Bus bus, string resource, string className, string oid)
        {
            while (true)
            {
                JToken classes = bus.NextWith("WorkspaceUpdate", resource)["Payload"]["Result"]["Classes"];
                if (Items(classes).Any(c => (string)c["ClassName"] == className && Items(c["OIDS"]).Any(o => (string)o == oid)))
                    return;
            }
        }

        public static string Text(JObject reply)
        {
            return (string)reply["Result"]["Text"];
        }

        public static string Html(JObject reply)
        {
            return (string)reply["Result"]["htmlString"];
        }

        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
