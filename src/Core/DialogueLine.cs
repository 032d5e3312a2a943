/*
 * A single dialogue node that carries its text, the lines that answer it, and an optional pattern
 * replacer used when the display text is produced. Braces in Text split what is spoken, with the
 * braced part removed, from the option label, which is the braced part.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using DialogueSystem.Runtime.Core.Text.Patterns;
using DialogueSystem.Runtime.Data;
using JetBrains.Annotations;
using UnityEngine;

namespace DialogueSystem.Runtime.Core
{
    [UsedImplicitly]
    public class DialogueLine : GenericDialogueOption
    {
        /// <summary>
        /// Filled by Dialogue; it holds no duplicates and no nulls, because AddAnswer filters both.
        /// </summary>
        public readonly List<DialogueLine> Answers = new List<DialogueLine>();
        private const string _reminderID = "reminder";

        [XmlIgnore]
        public float Duration { get; private set; }

        public string Text;
        public bool IncludePreviousAnswers;

        public PatternsReplacer PatternsReplacer;

        public bool HasAnswer => IncludePreviousAnswers || Answers?.Count > 0;
        /// <summary>
        /// Case-sensitive: "reminder1" counts as a reminder, but "Reminder1" does not.
        /// </summary>
        public bool IsReminder => ID.Contains(_reminderID);

        public void Initialize(string text, float duration)
        {
            Text = text;
            Duration = duration;
        }

        public string GetText() => GetText(PatternsReplacer);

        public string GetText(PatternsReplacer patternsReplacer)
        {
            // Greedy within one text line, so "Hi {a} there {b}!" loses everything from the first
            // "{" to the last "}", giving "Hi !".
            var text = Regex.Replace(Text, @"\{.*\}", "");
            if (patternsReplacer != null)
            {
                text = patternsReplacer.Replace(text);
            }

            return text.Trim();
        }

        public string GetDialogOptionText()
        {
            // "Say {Yes} now" gives "Yes"; text without braces passes through unchanged, and "{}"
            // yields "", which falls back to the full Text.
            var result = Regex.Replace(Text, @".*\{(.*)\}.*", "$1");
            if (result == "")
            {
                result = Text;
            }

            return result;
        }

        public void AddAnswer([CanBeNull] DialogueLine dialogueLine)
        {
            if (dialogueLine == null)
            {
                return;
            }

            if (Answers.Contains(dialogueLine))
            {
                Debug.LogWarning("Dialogue line " + ID + ", already contains answer " + dialogueLine.ID);
                return;
            }

            Answers.Add(dialogueLine);
        }

        public string GetTextWithDash() => "- " + GetText();
    }
}
