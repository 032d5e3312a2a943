/*
 * Helpers shared by the dialogue tests: a fake audio handler that records calls, console error
 * capture, a synchronous coroutine runner, builders for dialogue XML and text keys, and fixed-step
 * frame advancing. Load writes XML to a fresh temporary folder, then drives Dialogue.Loader to
 * completion with Run. The assembly attribute turns off test parallelization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CallSystem.Runtime.Audio;
using DialogueSystem.Runtime.Core;
using DialogueSystem.Runtime.Data;
using DialogueSystem.Runtime.Sample;
using UnityEngine;
using Xunit;

// The engine stand-in's state is global: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DialogueSystem.Tests
{
    /// <summary>
    /// Records what the dialogue asked of its audio.
    /// </summary>
    public class RecordingAudioHandler : IDialogueAudioHandler
    {
        /// <summary>
        /// Tests fill this in beforehand; an ID with no entry reports a duration of 0.
        /// </summary>
        public readonly Dictionary<string, float> Durations = new Dictionary<string, float>();
        public readonly List<string> Played = new List<string>();
        /// <summary>
        /// Holds the same list that was passed to Load, not a copy.
        /// </summary>
        public List<string> LoadedLines;
        public string Unloaded;
        public float Speed = 1f;
        public bool Paused;

        public System.Collections.IEnumerator Load(string id, List<string> dialogueLines)
        {
            // Recorded before the yield, so it is already set after the first MoveNext.
            LoadedLines = dialogueLines;
            yield return null;
        }

        public void Unload(string id) => Unloaded = id;
        public void PlayDialogueLine(DialogueLine dialogueLine) => Played.Add(dialogueLine.ID);
        public void StopCurrentDialogueLine() { }
        public float GetDuration(string id) => Durations.TryGetValue(id, out var duration) ? duration : 0f;
        public void SetSpeed(float multiplier) => Speed = multiplier;
        public void PlayTransmissionBackground(string id) { }
        public void StopTransmissionBackground() { }
        public void PauseTransmission() => Paused = true;
        public void UnpauseTransmission() => Paused = false;
    }

    /// <summary>
    /// Captures what the engine's Debug writes.
    /// </summary>
    public sealed class LogCapture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor redirects Console.Error, so the real
        /// writer is saved first.
        /// </summary>
        private readonly TextWriter _previous = Console.Error;
        private readonly StringWriter _writer = new StringWriter();

        public LogCapture() => Console.SetError(_writer);

        public string Text => _writer.ToString();

        /// <summary>
        /// Restores whatever writer was active when the capture began.
        /// </summary>
        public void Dispose() => Console.SetError(_previous);
    }

    public static class TestKit
    {
        public static string TempFolder()
        {
            // Each call makes a new folder; none is deleted afterwards.
            var folder = Path.Combine(Path.GetTempPath(), "DialogueSystemTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Loads dialogue XML through Dialogue.Loader, with each line's text under its key.
        /// </summary>
        public static Dialogue Load(string xml, IDialogueAudioHandler audio, Dictionary<string, string> texts = null)
        {
            var folder = TempFolder();
            File.WriteAllText(Path.Combine(folder, "call.xml"), xml);
            var result = new Dialogue.Loader.Result();
            // Missing keys fall back to the key itself, so lines without text show their keys.
            var loader = new Dialogue.Loader(new ExampleDialogueTextProvider(texts ?? new Dictionary<string, string>()), audio);
            Run(loader.Load<GenericDialogueElement>(folder, "call", result));
            return result.Dialogue;
        }

        /// <summary>
        /// Runs a coroutine to its end at once, nested ones included.
        /// </summary>
        public static void Run(System.Collections.IEnumerator routine)
        {
            while (routine.MoveNext())
            {
                // A nested enumerator runs to its end before the outer one continues; other
                // yielded values are skipped, so no time passes.
                if (routine.Current is System.Collections.IEnumerator nested) Run(nested);
            }
        }

        /// <summary>
        /// One dialogOption element a line: id, speaker, then attributes as written.
        /// </summary>
        public static string Xml(params string[] lines)
        {
            var options = string.Join("\n", Array.ConvertAll(lines, l => "<dialogOption " + l + " />"));
            return "<element id=\"call\"><dialog>\n" + options + "\n</dialog></element>";
        }

        public static Dictionary<string, string> Texts(params string[] idsAndTexts)
        {
            var texts = new Dictionary<string, string>();
            for (var i = 0; i < idsAndTexts.Length; i += 2)
            {
                // Keys match the element id "call" used by Xml: Texts("1", "Hi") gives
                // "call.dialog.1" → "Hi". An odd-length argument list throws on the last id.
                texts["call.dialog." + idsAndTexts[i]] = idsAndTexts[i + 1];
            }

            return texts;
        }

        public static void Frames(float seconds)
        {
            // The 0.001 margin keeps float drift from adding a frame: 0.6 gives 12 frames, 0.12
            // rounds up to 3 frames (0.15 s), and 0 runs none.
            for (var time = 0f; time < seconds - 0.001f; time += 0.05f)
            {
                EngineLoop.RunFrame(0.05f);
            }
        }
    }
}
