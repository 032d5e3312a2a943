/*
 * Builds XmlSerializer instances whose unknown-content events log warnings that name the file
 * being read. Element "description" and attribute "texten" are skipped. Each handler receives the
 * file name through the lambda that captures it in GetVerboseXmlParser.
 */
using System;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using DialogueSystem.Runtime.Utilities;

namespace DialogueSystem.Runtime.Serializers
{
    public static class XmlSerializerHelper
    {
        /// <summary>
        /// Matched by exact, case-sensitive comparison against the attribute's Name.
        /// </summary>
        private static string[] ignoredAttributes = new string[]
        {
            "texten"
        };

        /// <summary>
        /// Matched the same way against the element's Name.
        /// </summary>
        private static string[] ignoredElements = new string[]
        {
            "description"
        };

        /// <summary>
        /// The returned serializer reports unknown nodes, elements and attributes through the
        /// handlers below, naming fileName.
        /// </summary>
        public static XmlSerializer GetVerboseXmlParser(Type type, string fileName)
        {
            var serializer = new XmlSerializer(type);
            serializer.UnknownNode += (sender, e) => HandleUnknownNode(sender, e, fileName);
            serializer.UnknownElement += (sender, e) => HandleUnknownElement(sender, e, fileName);
            serializer.UnknownAttribute += (sender, e) => HandleUnknownAttribute(sender, e, fileName);
            return serializer;
        }

        /// <summary>
        /// All three handlers log with onlyDebug set to true, so they print only in a development
        /// build.
        /// </summary>
        private static void HandleUnknownNode(object sender, XmlNodeEventArgs e, string fName)
        {
            // The line number and position come from the reader XmlSerializer uses, and locate the
            // node in the source file.
            Logger.LogWarning(
                string.Format("Unknown node of type {0} at line {1} ({2}) in {3}", e.NodeType, e.LineNumber,
                    e.LinePosition, fName), true);
        }

        private static void HandleUnknownElement(object sender, XmlElementEventArgs e, string fName)
        {
            if (ignoredElements.Contains(e.Element.Name))
                return;
            Logger.LogWarning(
                string.Format("Unknown element {0} at line {1} ({2}) in {3}", e.Element.Name, e.LineNumber,
                    e.LinePosition, fName), true);
        }

        private static void HandleUnknownAttribute(object sender, XmlAttributeEventArgs e, string fName)
        {
            if (ignoredAttributes.Contains(e.Attr.Name))
                return;
            Logger.LogWarning(
                string.Format("Unknown attribute {0} at line {1} ({2}) in {3}", e.Attr.Name, e.LineNumber,
                    e.LinePosition, fName), true);
        }
    }
}
