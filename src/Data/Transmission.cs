/*
 * Defines the XML shapes of dialogue files and a generic deserializer. A root element with id,
 * properties and actionOnEnd attributes holds a "dialog" element, whose "dialogOption" children
 * become DialogueLine objects; Transmission adds title and graphic children.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;
using DialogueSystem.Runtime.Core;
using DialogueSystem.Runtime.Serializers;
using UnityEngine;

namespace DialogueSystem.Runtime.Data
{
    [XmlRoot("element")]
    public class GenericElement
    {
        [XmlAttribute("id")] public string ID;
        [XmlAttribute("properties")] public string Properties;
        [XmlAttribute("actionOnEnd")] public string ActionOnEnd;

        /// <summary>
        /// Hook that Deserialize calls after reading, so subclasses can post-process their fields.
        /// </summary>
        public virtual void OnRead()
        {
        }

        public static T Deserialize<T>(string data, string fileName) where T : GenericElement
        {
            var serializer = XmlSerializerHelper.GetVerboseXmlParser(typeof(T), fileName);
            // The string is re-encoded as UTF-8 bytes for the serializer's stream.
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(data));
            // The as-cast yields null when the result is not a T; the type check below then skips
            // OnRead and null is returned.
            T elem = serializer.Deserialize(stream) as T;

            if (elem is GenericElement)
            {
                elem.OnRead();
            }

            return elem;
        }
    }

    [XmlRoot("transmission")]
    public class Transmission : GenericDialogueElement
    {
        [XmlElement("title")] public GenericElement Title;
        [XmlElement("graphic")] public GenericElement Graphic;
    }

    [XmlRoot("element")]
    public class GenericDialogueElement : GenericElement
    {
        [XmlElement("dialog")] public DialogueTemplate Dialog;
    }

    public class DialogueTemplate
    {
        [XmlElement("dialogOption")] public DialogueLine[] Options;
    }
}
