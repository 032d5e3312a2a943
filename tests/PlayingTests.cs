/*
 * Plays dialogues through a DialogueManager on the sample scene's panel, moving simulated time
 * forward with TestKit.Frames and SampleScene.RunUntil. The constructor wires the audio recorder
 * and records each played line id and the end event. xUnit builds a new class for every test, so
 * each test starts with a fresh scene and manager. The tests cover print pace and [[n]] pauses,
 * {label} option labels, answer flow, reminders that auto-complete, pause, speed and interrupt, a
 * printer re-enabled mid-print, and text patterns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CallSystem.Runtime.DialogueSystem.UI;
using DialogueSystem.Runtime.Core;
using DialogueSystem.Runtime.Core.Text.Patterns;
using Example;
using UnityEngine;
using Xunit;

namespace DialogueSystem.Tests
{
    // Playing a dialogue on the sample scene's panel.
    public class PlayingTests
    {
        private readonly SampleScene _scene = SampleScene.BuildPanel();
        private readonly RecordingAudioHandler _audio = new RecordingAudioHandler();
        private readonly DialogueManager _manager;
        private readonly List<string> _playedLines = new List<string>();
        private bool _ended;

        public PlayingTests()
        {
            _manager = new DialogueManager(_scene.Panel);
            _manager.SetAudioHandler(_audio);
            _manager.OnPlayLine += line => _playedLines.Add(line.ID);
            _manager.OnDialogueEnded += dialogue => _ended = true;
        }

        private Dialogue Play(string xml, Dictionary<string, string> texts)
        {
            var dialogue = TestKit.Load(xml, _audio, texts);
            _manager.Play(dialogue);
            return dialogue;
        }

        /// <summary>
        /// Waits up to 20 simulated seconds for option buttons and fails the test if none appear.
        /// </summary>
        private DialogueOption[] WaitForOptions()
        {
            Assert.True(SampleScene.RunUntil(() => _scene.ShownOptions().Length > 0, 20f));
            return _scene.ShownOptions();
        }

        /// <summary>
        /// The printed part only: the parsed text cut to maxVisibleCharacters.
        /// </summary>
        private string Shown => _scene.Text.GetParsedText().Substring(0, _scene.Text.maxVisibleCharacters);

        [Fact]
        public void PlaysLinesAnswersAndFollowUpsToTheEnd()
        {
            _audio.Durations["1"] = 2f;
            Play(TestKit.Xml("id=\"1\" speaker=\"Caller\" default=\"2\" option2=\"3\"",
                    "id=\"2\" speaker=\"Player\" default=\"4\"", "id=\"3\" speaker=\"Player\"",
                    "id=\"4\" speaker=\"Caller\" default=\"back\""),
                TestKit.Texts("1", "Hello there. [[1.0]] Help me!", "2", "{Ask} What happened?", "3", "{Bye} Bye.",
                    "4", "A fire!"));

            TestKit.Frames(0.5f);
            // After 0.5 seconds only 5 to 10 characters show. By 1.1 seconds the print has reached
            // the pause but not "me!".
            Assert.InRange(Shown.Length, 5, 10);
            Assert.Empty(_scene.ShownOptions());
            TestKit.Frames(0.6f);
            Assert.StartsWith("- Hello there. ", Shown);
            Assert.DoesNotContain("me!", Shown);
            var options = WaitForOptions();
            // The {Ask} and {Bye} prefixes become the button labels.
            Assert.Equal(new[] { "Ask", "Bye" }, options.Select(SampleScene.Label));

            SampleScene.Click(options[0]);
            options = WaitForOptions();
            Assert.Contains("<color=#66CCFF>- What happened?</color>", _scene.Text.text);
            Assert.EndsWith("- A fire!", _scene.Text.GetParsedText());
            Assert.Equal(new[] { "Bye" }, options.Select(SampleScene.Label));
            Assert.False(_ended);

            SampleScene.Click(options[0]);
            // Audio played in the same order as the lines, and the dialogue's audio is unloaded at
            // the end.
            Assert.Equal(new[] { "1", "2", "4", "3" }, _playedLines);
            Assert.Equal(_playedLines, _audio.Played);
            Assert.True(_ended);
            Assert.Equal("call", _audio.Unloaded);
            Assert.Null(_manager.CurrentDialogue);
        }

        [Fact]
        public void RemindersNeverRepeatAndAutoCompleteWithTheOnlyAnswer()
        {
            var dialogue = Play(TestKit.Xml("id=\"1\" speaker=\"Caller\" default=\"2\"", "id=\"2\" speaker=\"Player\" default=\"4\"",
                    "id=\"4\" speaker=\"Caller\"", "id=\"reminder1\" speaker=\"Caller\"", "id=\"reminder2\" speaker=\"Caller\""),
                TestKit.Texts("1", "Hello", "reminder1", "Hello?", "reminder2", "Are you there?"));
            // Across 40 random picks both reminders appear, and no reminder comes twice in a row.
            var picks = Enumerable.Range(0, 40).Select(i => dialogue.GetRandomReminder().ID).ToList();
            Assert.Equal(2, picks.Distinct().Count());
            Assert.All(picks.Zip(picks.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));

            WaitForOptions();
            _manager.SetAutoCompleteMaxReminders(2);
            for (var i = 0; i < 2; i++)
            {
                _manager.PlayReminder(dialogue.GetRandomReminder());
                TestKit.Frames(1.5f);
            }

            Assert.Contains("- Hello?", _scene.Text.text);
            Assert.Contains("- Are you there?", _scene.Text.text);
            Assert.Equal(3, _playedLines.Count);
            Assert.False(_ended);

            _manager.PlayReminder(dialogue.GetRandomReminder());
            Assert.Equal("2", _playedLines[3]);
            TestKit.Frames(1f);
            Assert.True(_ended);
        }

        [Fact]
        public void RemindersAutoCompleteWithTheAnswerThatOnlyEnds()
        {
            var dialogue = Play(TestKit.Xml("id=\"1\" speaker=\"Caller\" default=\"2\" option2=\"3\"",
                    "id=\"2\" speaker=\"Player\"", "id=\"3\" speaker=\"Player\" actionOnEnd=\"End();\"",
                    "id=\"reminder1\" speaker=\"Caller\""),
                TestKit.Texts("1", "Hello", "reminder1", "Hello?"));
            WaitForOptions();
            _manager.SetAutoCompleteMaxReminders(1);

            _manager.PlayReminder(dialogue.GetRandomReminder());
            TestKit.Frames(1f);
            Assert.False(_ended);
            _manager.PlayReminder(dialogue.GetRandomReminder());

            Assert.Equal(new[] { "1", "reminder1", "3" }, _playedLines);
            Assert.True(_ended);
        }

        [Fact]
        public void PauseSpeedAndInterruptControlThePrint()
        {
            _audio.Durations["1"] = 2f;
            var played = new List<DialogueLine>();
            _manager.OnLinePlayed += played.Add;
            Play(TestKit.Xml("id=\"1\" speaker=\"Caller\" default=\"2\"", "id=\"2\" speaker=\"Player\""),
                TestKit.Texts("1", "Hello there, how are you?", "2", "Fine"));

            // While paused, three seconds leave the visible count unchanged, and the audio is
            // paused too.
            _manager.Pause();
            var visible = _scene.Text.maxVisibleCharacters;
            TestKit.Frames(3f);
            Assert.True(_audio.Paused);
            Assert.Equal(visible, _scene.Text.maxVisibleCharacters);
            _manager.Unpause();
            // Speed changes are blocked until UnblockSpeedChanging, so this first call leaves the
            // audio at 1 and the line unfinished after a second.
            _manager.SetSpeedMultiplier(4f);
            Assert.Equal(1f, _audio.Speed);
            TestKit.Frames(1f);
            Assert.Empty(played);
            _manager.UnblockSpeedChanging();
            _manager.SetSpeedMultiplier(4f);
            Assert.Equal(4f, _audio.Speed);
            TestKit.Frames(0.4f);
            Assert.Single(played);
            Assert.Equal("Hello there, how are you?", played[0].Text);

            // SetDialogue followed by PlayLine starts a line without Play.
            _manager.SetDialogue(TestKit.Load(TestKit.Xml("id=\"1\" speaker=\"Caller\" default=\"2\"", "id=\"2\" speaker=\"Player\""),
                _audio, TestKit.Texts("1", "Another long [[1.5]] line to cut", "2", "Fine")));
            _manager.PlayLine(_manager.CurrentDialogue.FirstLine);
            TestKit.Frames(1f);
            // Interrupting after a second reports the part printed so far as the line's text. It
            // is shorter than the whole line and ends the panel's text.
            _scene.Panel.TextPrinter.InterruptPrint();
            Assert.Equal("1", played[1].ID);
            Assert.StartsWith(" Another", played[1].Text);
            Assert.True(played[1].Text.Length < "Another long line to cut".Length);
            Assert.EndsWith(played[1].Text.Trim(), _scene.Text.text.TrimEnd());
            TestKit.Frames(1f);
            // Even a second later, the rest of the line is never printed.
            Assert.DoesNotContain("cut", _scene.Text.text);

            // Hide turns the text object off. Clear removes the option buttons and empties the
            // text.
            _scene.Panel.TextPrinter.Hide();
            Assert.False(_scene.Text.gameObject.activeSelf);
            _scene.Panel.Clear();
            Assert.Equal(0, _scene.OptionsParent.childCount);
            Assert.Equal("", _scene.Text.text);
        }

        [Fact]
        public void APrinterReenabledMidPrintLetsTheNextPrintKeepItsDuration()
        {
            var printer = _scene.Panel.TextPrinter;
            var completed = 0;
            // Disabling and re-enabling the panel mid-print must not carry the first print's
            // timing into the second. The second print completes only between 1.5 and 2.1 seconds.
            printer.Print("A first line to print", 2f);
            TestKit.Frames(0.5f);
            _scene.Panel.gameObject.SetActive(false);
            _scene.Panel.gameObject.SetActive(true);

            printer.Print("A second line", 2f, false, result => completed++);
            TestKit.Frames(1.5f);
            Assert.Equal(0, completed);
            TestKit.Frames(0.6f);
            Assert.Equal(1, completed);
        }

        [Fact]
        public void FillsTheCityPlatesAndOptionTexts()
        {
            // 90 a's, a space and 20 b's: 111 characters. The test expects the label cut at that
            // space, with [...] appended.
            var longText = new string('a', 90) + " " + new string('b', 20);
            // [[STARTING_CITY]] takes the city name. The added PlatesPattern fills both [[PLATES]]
            // and [[plates]], and the two plates must differ.
            _manager.SetPlayedCityName("Springfield");
            _manager.PatternsReplacer.Add(new PlatesPattern());
            Play(TestKit.Xml("id=\"1\" speaker=\"Caller\" default=\"2\" option2=\"3\"", "id=\"2\" speaker=\"Player\"",
                    "id=\"3\" speaker=\"Player\""),
                TestKit.Texts("1", "In [[STARTING_CITY]] a car [[PLATES]] hit [[plates]].", "2", "{Ask} Spoken", "3", longText));

            var labels = WaitForOptions().Select(SampleScene.Label).ToArray();
            var match = Regex.Match(_scene.Text.text, @"^- In Springfield a car ([A-HJ-Z]{3}\d{3,5}) hit ([A-HJ-Z]{3}\d{3,5})\.$");
            Assert.True(match.Success, _scene.Text.text);
            Assert.NotEqual(match.Groups[1].Value, match.Groups[2].Value);
            Assert.Equal("Ask", labels[0]);
            // GetText gives the line's text without its {Ask} label.
            Assert.Equal("Spoken", _manager.CurrentDialogue["2"].GetText());
            Assert.Equal(new string('a', 90) + "[...]", labels[1]);
        }
    }
}
