using Bravilio.ixreRio.Service.ABE.ShowDatasheet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Bravilio.ixreRio.Service.ABE
{
    public static class XmlExtension
    {
        /// <summary>
        /// Returns null for a null message. Otherwise it returns the serializer's UTF-16
        /// StringWriter output, including the XML declaration.
        /// </summary>
        public static string ToXml(this XMLMessage msg)
        {
            if (msg != null)
            {
                var serializer = new XmlSerializer(typeof(XMLMessage));
                var writer = new StringWriter();
                serializer.Serialize(writer, msg);
                return writer.GetStringBuilder().ToString();
            }
            return null;
        }

        /// <summary>
        /// T picks the serializer, not the runtime type of msg, so msg must be a T. A different
        /// type makes Serialize throw InvalidOperationException.
        /// </summary>
        public static string ToXml<T>(this object msg)
        {
            if (msg != null)
            {
                var serializer = new XmlSerializer(typeof(T));
                var writer = new StringWriter();
                serializer.Serialize(writer, msg);
                return writer.GetStringBuilder().ToString();
            }
            return null;
        }

        /// <summary>
        /// Minified an xml input string by removing tabs, carriage returns, newlines etc.
        /// The value in the dictionary corresponds to the space which the Key should be replaced with.
        /// </summary>
        public static string MinifyXml(this string input, Dictionary<string, string> replace)
        {
            // Replacements run in the dictionary's enumeration order, and each one sees the output
            // of the earlier ones. With keys "\r\n" then "\n", a CRLF is handled whole, but the
            // reverse order would leave a bare "\r".
            var result = input;
            foreach (var key in replace.Keys)
            {
                result = result.Replace(key, replace[key]);
            }
            return result;
        }

        /// <summary>
        /// Minified an xml input string by removing tabs, carriage returns, newlines etc.
        /// The value in the dictionary corresponds to the space which the Key should be replaced with.
        /// </summary>
        public static string EscapeXMLCharacters(this string input, Dictionary<string, string> replace)
        {
            // Same key-by-key Replace as MinifyXml. The caller's dictionary decides which
            // characters change. For example, "&" should map to "&amp;" before the other entities,
            // or their ampersands get escaped again.
            return MinifyXml(input, replace);
        }
    }
}
