/*
 * Builds a runtime dialogue graph from a deserialized GenericDialogueElement. Loader reads
 * "<id>.xml", and the private constructor registers each DialogueLine by ID and turns each line's
 * answer IDs into DialogueLine references; Loader then yields the audio load for every line ID.
 * The registered lines are the template's own objects, so later setup changes them in place. After
 * construction, SetFunctionsLibraries runs the property expressions of the dialogue and of each
 * line, and SetPatternReplacer hands one PatternsReplacer to every line. Dispose or the finalizer
 * unloads this dialogue's audio through the handler by ID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CallSystem.Runtime.Audio;
using DialogueSystem.Runtime.Core.Providers;
using DialogueSystem.Runtime.Core.Text.Patterns;
using DialogueSystem.Runtime.Data;
using DialogueSystem.Runtime.Expressions;
using JetBrains.Annotations;
using UnityEngine;

namespace DialogueSystem.Runtime.Core
{
    public class Dialogue : IDisposable
    {
        public readonly string ID;
        public readonly DialogueLine FirstLine;
        public IReadOnlyDictionary<string, object> RawLines => _rawLines;

        /// <summary>
        /// Runs the property expression strings of the dialogue and its lines against this dialogue
        /// and the function libraries.
        /// </summary>
        private readonly ExpressionsRunner _expressionsRunner = new ExpressionsRunner();

        //Order not expected
        public readonly List<DialogueLine> Reminders = new List<DialogueLine>();

        public int RemindersCount => Reminders.Count;
        /// <summary>
        /// Set only in InvokePropertiesExpression, so it stays false until SetFunctionsLibraries
        /// has run.
        /// </summary>
        public bool HasPauseProperty { get; private set; }
        public bool ContainsEndActionOnly { get; private set; }

        [CanBeNull] public string GraphicID => (_template as Transmission)?.Graphic?.ID;

        private readonly Dictionary<string, DialogueLine> _lines = new Dictionary<string, DialogueLine>();
        private readonly Dictionary<string, object> _rawLines = new Dictionary<string, object>();
        private readonly IDialogueTextProvider _dialogueTextProvider;
        private readonly IDialogueAudioHandler _dialogueAudioHandler;
        /// <summary>
        /// Index of the last reminder returned by GetRandomReminder; -1 means none has been picked
        /// yet.
        /// </summary>
        private int _recentReminderIndex = -1;
        private GenericDialogueElement _template;
        private List<object> _functionsLibraries;
        private PatternsReplacer _patternsReplacer;
        private const string _pauseProperty = "PauseGame();";
        public const string EndAction = "End();";

        /// <summary>
        /// InitializeLines must run before AddAnswers, because AddAnswer resolves IDs through
        /// GetLine, which throws for any ID not yet registered.
        /// </summary>
        private Dialogue(GenericDialogueElement template, IDialogueTextProvider dialogueTextProvider,
            IDialogueAudioHandler dialogueAudioHandler)
        {
            _template = template;
            ID = template.ID;
            _dialogueTextProvider = dialogueTextProvider;
            _dialogueAudioHandler = dialogueAudioHandler;
            InitializeLines(template.Dialog.Options);
            AddAnswers(template.Dialog.Options);

            ContainsEndActionOnly = CheckContainsEndActionOnly(template.Dialog.Options);

            // The template must contain a line with ID "1"; otherwise the dictionary lookup throws
            // KeyNotFoundException.
            FirstLine = _lines["1"];
        }

        private void InitializeLines(DialogueLine[] dialogOptions)
        {
            foreach (var line in dialogOptions)
            {
                InitializeLine(line);
            }
        }

        private void InitializeLine(DialogueLine line)
        {
            // Text comes from the provider under the key built by GetKey, and duration always
            // starts at 0.
            line.Initialize(_dialogueTextProvider.Get(GetKey(ID, line)), 0f);
            // Dictionary.Add throws ArgumentException if two lines share an ID.
            _lines.Add(line.ID, line);
            _rawLines.Add(line.ID, line);

            if (line.IsReminder)
            {
                InitializeReminder(line);
            }
        }

        /// <summary>
        /// Returns true when every non-empty ActionOnEnd equals "End();", including when no line
        /// sets one; for example, lines with "", "End();" and null give true, but one "Jump();"
        /// gives false.
        /// </summary>
        private bool CheckContainsEndActionOnly(DialogueLine[] dialogOptions)
        {
            for (int i = 0; i < dialogOptions.Length; i++)
            {
                var dialogueLine = dialogOptions[i];
                var actionOnEnd = dialogueLine.ActionOnEnd;
                if (!string.IsNullOrEmpty(actionOnEnd))
                {
                    if (actionOnEnd != EndAction)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private void InitializeReminder(DialogueLine line)
        {
            Reminders.Add(line);
        }

        private void InvokePropertiesExpression(GenericDialogueElement template)
        {
            // HasPauseProperty is left untouched when Properties is null or empty.
            if (!string.IsNullOrEmpty(template.Properties))
            {
                HasPauseProperty = template.Properties.Contains(_pauseProperty);
            }
            _expressionsRunner.Run(new object[] { this, _functionsLibraries }, template.Properties, true);
            foreach (var option in template.Dialog.Options)
            {
                // The line, the dialogue and the libraries are passed as context; this[option.ID]
                // is the same object as option, because the lines registered are the template's
                // own.
                _expressionsRunner.Run(new object[] { this[option.ID], this, _functionsLibraries }, option.Properties,
                    true);
                var currentLine = GetLine(option.ID);
                //Add options to current template before initialization of local DialogLine copy
                AddExtraOptions(option, currentLine);
            }
        }

        /// <summary>
        /// Links answers in a second pass, so a line may name any line of the template, including
        /// later ones.
        /// </summary>
        private void AddAnswers(DialogueLine[] dialogOptions)
        {
            foreach (DialogueLine option in dialogOptions)
            {
                var currentLine = GetLine(option.ID);
                AddAnswer(currentLine, option.Option1);
                AddAnswer(currentLine, option.Option2);
                AddAnswer(currentLine, option.Option3);
                AddAnswer(currentLine, option.Option4);
                AddExtraOptions(option, currentLine);
            }
        }

        private void AddExtraOptions(DialogueLine template, DialogueLine line)
        {
            if (template.options.Count == 0)
            {
                return;
            }

            //Add options to local DialogLine
            foreach (var linesRawOption in template.options)
            {
                AddAnswer(line, linesRawOption);
            }
        }

        /// <summary>
        /// Null or empty IDs are skipped, and "back" in any letter case sets IncludePreviousAnswers
        /// instead of adding a line.
        /// </summary>
        private void AddAnswer(DialogueLine line, string answerId)
        {
            if (string.IsNullOrEmpty(answerId))
            {
                return;
            }

            if (answerId.Equals("back", StringComparison.OrdinalIgnoreCase))
            {
                line.IncludePreviousAnswers = true;
                return;
            }

            // An unknown answer ID throws KeyNotFoundException from GetLine.
            line.AddAnswer(GetLine(answerId));
        }

        public DialogueLine this[string id] => GetLine(id);

        public DialogueLine GetLine(string id) => _lines[id];

        /// <summary>
        /// Needs at least one reminder: with none, Next(0) returns 0 and Reminders[0] throws. With
        /// two or more, the same reminder is never returned twice in a row.
        /// </summary>
        public DialogueLine GetRandomReminder()
        {
            var generator = new System.Random();
            var index = 0;

            if (Reminders.Count == 1)
            {
                return Reminders[index];
            }

            // Redraws until the index differs from the previous pick; for example, with 3
            // reminders and a last index of 1, only 0 or 2 can end the loop.
            do
            {
                index = generator.Next(Reminders.Count);
            } while (_recentReminderIndex == index);

            _recentReminderIndex = index;

            return Reminders[_recentReminderIndex];
        }

        /// <summary>
        /// IDs that contain "generic" are used as shared keys as they are; otherwise dialogue
        /// "intro" and line "2" give "intro.dialog.2".
        /// </summary>
        public static string GetKey(string dialogueId, GenericDialogueOption elem)
        {
            if (elem.ID.Contains("generic"))
            {
                return elem.ID;
            }
            return dialogueId + ".dialog." + elem.ID;
        }

        private void ReleaseUnmanagedResources()
        {
            _dialogueAudioHandler.Unload(ID);
        }

        /// <summary>
        /// SuppressFinalize stops the finalizer from unloading the same audio a second time.
        /// </summary>
        public void Dispose()
        {
            ReleaseUnmanagedResources();
            GC.SuppressFinalize(this);
        }

        ~Dialogue()
        {
            ReleaseUnmanagedResources();
        }

        public bool ContainsLine(string line) => _lines.ContainsKey(line);

        /// <summary>
        /// Runs the property expressions as soon as the libraries are set, so calling this again
        /// runs them again.
        /// </summary>
        public void SetFunctionsLibraries(List<object> functionsLibraries)
        {
            _functionsLibraries = functionsLibraries;
            InvokePropertiesExpression(_template);
        }

        public void SetPatternReplacer(PatternsReplacer patternsReplacer)
        {
            _patternsReplacer = patternsReplacer;

            // Replaces any replacer set earlier on each line; GetText() then uses it.
            foreach (var line in _lines.Values)
            {
                line.PatternsReplacer = _patternsReplacer;
            }
        }

        public class Loader
        {
            private readonly IDialogueTextProvider _dialogueTextProvider;
            private readonly IDialogueAudioHandler _audioHandler;

            public Loader(IDialogueTextProvider dialogueTextProvider, IDialogueAudioHandler audioHandler)
            {
                _dialogueTextProvider = dialogueTextProvider;
                _audioHandler = audioHandler;
            }

            /// <summary>
            /// Because this is an iterator, nothing runs until the first MoveNext. Any failure
            /// while reading, deserializing or constructing calls onFail and is then rethrown to
            /// the caller of MoveNext.
            /// </summary>
            public IEnumerator Load<T>(string path, string id, Result result, Action onFail = null)
                where T : GenericDialogueElement
            {
                try
                {
                    T template = GenericElement.Deserialize<T>(File.ReadAllText(Path.Combine(path, id + ".xml")), id + ".xml");
                    result.Dialogue = new Dialogue(template, _dialogueTextProvider, _audioHandler);

                    if (template is Transmission transmission)
                    {
                        // GraphicId stays null for templates that are not a Transmission or that
                        // have no graphic.
                        result.GraphicId = transmission.Graphic?.ID;
                    }
                }
                catch (Exception)
                {
                    onFail?.Invoke();
                    throw;
                }

                // Result.Dialogue is already set before this yield, so callers can read it while
                // the audio for all line IDs loads.
                yield return _audioHandler.Load(id, result.Dialogue._lines.Keys.ToList());
            }

            /// <summary>
            /// Only reads and deserializes the XML; it builds no Dialogue and loads no audio.
            /// </summary>
            public static T LoadDialogue<T>(string path, string id) where T : GenericDialogueElement
            {
                var str = File.ReadAllText(Path.Combine(path, id + ".xml"));
                return GenericElement.Deserialize<T>(str, id + ".xml");
            }

            public class Result
            {
                public Dialogue Dialogue;
                public string GraphicId;
            }
        }
    }
}
