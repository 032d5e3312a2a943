using System;
using System.IO;
using System.Linq;
using DialogueSystem.Runtime.Core;
using DialogueSystem.Runtime.Data;
using DialogueSystem.Runtime.Sample;
using Xunit;

namespace DialogueSystem.Tests
{
    // Loading a dialogue.
    public class LoadingTests
    {
        /// <summary>
        /// The root's texten and unknown attributes, the description element and the mood attribute
        /// are all outside what the test reads, and loading must still succeed. option3="back" is
        /// what the test ties to IncludePreviousAnswers.
        /// </summary>
        private const string TransmissionXml = @"<transmission id=""call"" texten=""ignored"" unknown=""x"">
  <title id=""t"" />
  <graphic id=""map7"" />
  <description>not part of the schema</description>
  <dialog>
    <dialogOption id=""1"" speaker=""Caller"" default=""2"" option2=""3"" option3=""back"" option4=""generic_bye"" mood=""odd"" />
    <dialogOption id=""2"" speaker=""Player"" default=""generic_bye""><options><string>3</string></options></dialogOption>
    <dialogOption id=""3"" speaker=""Player"" />
    <dialogOption id=""generic_bye"" speaker=""Caller"" />
    <dialogOption id=""reminder1"" speaker=""Caller"" />
  </dialog>
</transmission>";

        [Fact]
        public void LoadsATransmissionWithItsTextsAnswersAndReminders()
        {
            var folder = TestKit.TempFolder();
            File.WriteAllText(Path.Combine(folder, "call.xml"), TransmissionXml);
            var audio = new RecordingAudioHandler();
            var provider = new ExampleDialogueTextProvider(TestKit.Texts("1", "Hello", "reminder1", "Still there?"));
            var result = new Dialogue.Loader.Result();

            TestKit.Run(new Dialogue.Loader(provider, audio).Load<Transmission>(folder, "call", result));

            var dialogue = result.Dialogue;
            Assert.Equal("Hello", dialogue.FirstLine.Text);
            Assert.Equal("generic_bye", dialogue["generic_bye"].Text);
            Assert.Equal("call.dialog.3", dialogue["3"].Text);
            // Answers follow default, option2, option4. back adds no answer but sets
            // IncludePreviousAnswers.
            Assert.Equal(new[] { "2", "3", "generic_bye" }, dialogue.FirstLine.Answers.Select(a => a.ID));
            Assert.True(dialogue.FirstLine.IncludePreviousAnswers);
            Assert.Equal(new[] { "generic_bye", "3" }, dialogue["2"].Answers.Select(a => a.ID));
            Assert.Equal("Still there?", dialogue.Reminders.Single().Text);
            Assert.Equal("map7", result.GraphicId);
            Assert.Equal("map7", dialogue.GraphicID);
            // Audio is loaded for all five lines in file order, reminder included.
            Assert.Equal(new[] { "1", "2", "3", "generic_bye", "reminder1" }, audio.LoadedLines);
            // LoadDialogue parses the file without the loader, and the title element's id is read
            // back.
            Assert.Equal("t", Dialogue.Loader.LoadDialogue<Transmission>(folder, "call").Title.ID);
        }

        [Fact]
        public void AFileWithoutLineOneCallsOnFailAndThrows()
        {
            var folder = TestKit.TempFolder();
            File.WriteAllText(Path.Combine(folder, "call.xml"), TestKit.Xml("id=\"2\" speaker=\"Caller\""));
            var failed = false;
            var audio = new RecordingAudioHandler();

            // The last argument is the failure callback.
            var load = new Dialogue.Loader(new ExampleDialogueTextProvider(TestKit.Texts()), audio)
                .Load<GenericDialogueElement>(folder, "call", new Dialogue.Loader.Result(), () => failed = true);

            // The first step already throws. onFail has run by then, and LoadedLines stays null,
            // so no audio was loaded.
            Assert.ThrowsAny<Exception>(() => load.MoveNext());
            Assert.True(failed);
            Assert.Null(audio.LoadedLines);
        }
    }
}
