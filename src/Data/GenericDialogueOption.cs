/*
 * Holds the XML attributes shared by dialogue options: up to four answer IDs, a free list of extra
 * option IDs, and a speaker string mapped to SpeakerType.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using DialogueSystem.Runtime.Core;
using JetBrains.Annotations;
using UnityEngine;

namespace DialogueSystem.Runtime.Data
{
    public class GenericDialogueOption : GenericElement
    {
        /// <summary>
        /// Read from the "default" attribute, not from "option1".
        /// </summary>
        [XmlAttribute("default")] public string Option1;
        [XmlAttribute("option2")] public string Option2;
        [XmlAttribute("option3")] public string Option3;
        [XmlAttribute("option4")] public string Option4;
        [XmlAttribute("speaker")] public string _speaker;
        [UsedImplicitly] public List<string> options = new List<string>();
        public bool IsActive = true;

        public SpeakerType Speaker
        {
            get
            {
                // A missing speaker is logged as an error and treated as Operator.
                if (string.IsNullOrEmpty(_speaker))
                {
                    Debug.LogErrorFormat("Dialog option {0} does not contain speaker", ID);
                    return SpeakerType.Operator;
                }
                
                return IsSpeakerOperator() ? SpeakerType.Operator : SpeakerType.NPC;
            }
        }

        public bool IsSpeakerOperator()
        {
            // The check ignores case, so "Player" or "OPERATOR_2" gives Operator and anything else
            // gives NPC.
            var val = _speaker.ToLower();
            return val.Contains("player") ||
                   val.Contains("operator");
        }
    }
}
