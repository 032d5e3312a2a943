/*
 * Runs scripts through the expression runner and the dialogue manager against a Library object,
 * whose fields, property, dictionary and Bump method the scripts read, assign and call. xUnit
 * builds a new ExpressionTests for each test, so every test starts with a fresh runner and a
 * Library at its defaults. The tests cover one dialogue whose properties and end actions touch the
 * library, then the script forms that work, then scripts that fail, are logged and leave the
 * library as it was.
 */
using System.Collections.Generic;
using DialogueSystem.Runtime.Core;
using DialogueSystem.Runtime.Expressions;
using Example;
using Xunit;

namespace DialogueSystem.Tests
{
    /// <summary>
    /// Script target: Score, Tags, Vars and Mode are written by assignments, $Score reads Score,
    /// and Bump is called by name.
    /// </summary>
    public class Library
    {
        public float Score;
        public float Bumped;
        public List<string> Tags = new List<string>();
        /// <summary>
        /// mood starts as calm, so Vars.mood = 'angry' overwrites an existing key.
        /// </summary>
        public Dictionary<string, object> Vars = new Dictionary<string, object> { ["mood"] = "calm" };
        public string Mode { get; set; } = "slow";

        /// <summary>
        /// Bump returns the running total after adding to it. On a fresh library, Bump(4) gives 4
        /// and Bump(2) gives 2.
        /// </summary>
        public float Bump(float by) => Bumped += by;
    }

    // Dialogue scripts.
    public class ExpressionTests
    {
        private readonly ExpressionsRunner _runner = new ExpressionsRunner();
        private readonly Library _library = new Library();

        [Fact]
        public void ADialogueRunsItsPropertiesAndEndActionsOnItsLibraries()
        {
            var scene = SampleScene.BuildPanel();
            var audio = new RecordingAudioHandler();
            var manager = new DialogueManager(scene.Panel);
            manager.SetAudioHandler(audio);
            manager.AddFunctionLibrary(_library);
            var ended = false;
            manager.OnDialogueEnded += dialogue => ended = true;

            manager.Play(TestKit.Load(TestKit.Xml(
                "id=\"1\" speaker=\"Caller\" default=\"2\" properties=\"options += '3'; RawLines.'2'.IsActive = 0\" actionOnEnd=\"Bump(2); End();\"",
                "id=\"2\" speaker=\"Player\"", "id=\"3\" speaker=\"Player\""), audio));

            Assert.Equal(new[] { "2", "3" }, manager.CurrentDialogue.FirstLine.Answers.ConvertAll(a => a.ID));
            Assert.Single(scene.OptionsParent.GetComponentsInChildren<CallSystem.Runtime.DialogueSystem.UI.DialogueOption>());
            TestKit.Frames(1f);
            Assert.Equal(2f, _library.Bumped);
            Assert.True(ended);
        }

        [Fact]
        public void RunsAssignmentsComparisonsAndReads()
        {
            // The run's result is the value of the last statement: 5, then 5 + 2 = 7.
            Assert.Equal(7f, _runner.Run(_library, "Score = 5; Score += 2"));
            Assert.Equal(7f, _library.Score);
            // += on a list appends, and the quoted 'b c' stays one item despite its space.
            _runner.Run(_library, "Tags += 'a'; Tags += 'b c'");
            Assert.Equal(new[] { "a", "b c" }, _library.Tags);
            // = on a list replaces its contents. The unquoted fast is taken as a string.
            _runner.Run(_library, "Tags = 'd'; Vars.mood = 'angry'; Mode = fast");
            Assert.Equal(new[] { "d" }, _library.Tags);
            Assert.Equal("angry", _library.Vars["mood"]);
            Assert.Equal("fast", _library.Mode);

            Assert.Equal(true, _runner.Run(_library, "$Score >= 7"));
            Assert.Equal(false, _runner.Run(_library, "$Score == 3"));
            Assert.Equal("big", _runner.Run(_library, "If($Score > 3, 'big', 'small')"));
            // 6 shows left-to-right grouping; grouping from the right would give 10 - (3 - (2 +
            // 1)) = 10.
            Assert.Equal(6f, _runner.Run(_library, "10 - 3 - 2 + 1"));
            Assert.Equal(new List<string> { "x", "y" }, (List<string>) _runner.Run(_library, "L('x', 'y')"));
            Assert.InRange((float) _runner.Run(_library, "[2, 6]"), 2f, 6f);
            // A weighted pick between two strings, weights 1 and 3. Only membership is checked,
            // since the pick is random.
            Assert.Contains(_runner.Run(_library, "[1:'left'|3:'right']"), new object[] { "left", "right" });
            Assert.Equal(4f, _runner.Run(_library, "Bump(4)"));
        }

        [Fact]
        public void BadScriptsAreLoggedAndGiveNull()
        {
            using var log = new LogCapture();

            // Index 10 is the @, counting from 0 in "Score = 5 @".
            Assert.Null(_runner.Run(_library, "Score = 5 @"));
            Assert.Contains("Unrecognized symbol '@' at index 10", log.Text);
            Assert.Null(_runner.Run(_library, "Missing = 1"));
            Assert.Contains("No element Missing", log.Text);
            Assert.Null(_runner.Run(_library, "$Score + 'a'"));
            // Score is still 0, so none of the three failed scripts changed the library.
            Assert.Equal(0f, _library.Score);

            // The string converts implicitly and parses at once; unparseable text leaves parsed
            // null.
            ExprParsedOrRaw broken = "Score = (";
            Assert.Null(broken.parsed);
            ExprParsedOrRaw parsed = "Score = 3";
            _runner.RunParsed(_library, parsed.parsed);
            Assert.Equal(3f, _library.Score);
        }
    }
}
