/*
 * Drives the sample call scene end to end against a local spreadsheet server and checks the
 * sample's audio handler, text provider, mumble data and directory definitions. The scene tests
 * step the engine loop in fixed frames through TestKit and poll with SampleScene.RunUntil until
 * the expected options or the end event appear. The audio test writes a real PCM WAV file so that
 * the handler has a clip with a known length. GoogleSheet's URLs and the engine state are global,
 * so these tests rely on running one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CallSystem;
using CallSystem.Runtime.Audio;
using DialogueSystem.Runtime.Core;
using DialogueSystem.Runtime.Importers;
using DialogueSystem.Runtime.Sample;
using DialogueSystem.Runtime.Utilities.Files;
using Example;
using SheetsService;
using UnityEngine;
using Xunit;
using static DialogueSystem.Runtime.Core.SpeakerDialogueLineContainer;

namespace DialogueSystem.Tests
{
    // The mumble data, the sample's audio and text, directories and the sample scene.
    public class SampleTests
    {
        [Fact]
        public void PlaysTheSampleSceneFromTheSpreadsheetStandIn()
        {
            // The server serves from the Sheets folder in the output directory and is disposed
            // when the test returns.
            using var server = new SheetsServer(Path.Combine(AppContext.BaseDirectory, "Sheets"));
            // These are set through the type, so they stay pointed at this server for any later
            // code that reads them.
            GoogleSheet.TOKEN_URL = server.TokenUrl;
            GoogleSheet.SHEETS_URL = server.SheetsUrl;
            var scene = SampleScene.Build(SampleScene.Credential("refresh"));
            var played = new List<string>();
            var ended = false;
            // Subscribing before any frame runs keeps the first played line from being missed.
            scene.Manager.OnLinePlayed += line => played.Add(line.ID);
            scene.Manager.OnDialogueEnded += dialogue => ended = true;

            Assert.True(SampleScene.RunUntil(() => scene.ShownOptions().Length == 2));
            Assert.StartsWith("- Hello? Is this the emergency line?", scene.Text.GetParsedText());
            Assert.Equal(new[] { "Ask if anyone is hurt", "Send firefighters" }, scene.ShownOptions().Select(SampleScene.Label));
            // Loading the sheet also leaves a language file in the temporary cache.
            Assert.True(File.Exists(Path.Combine(Application.temporaryCachePath, "Languages", "de-DE.json")));

            SampleScene.Click(scene.ShownOptions()[0]);
            scene.Tester.SetSpeedMultiplier(4f);
            TestKit.Frames(0.6f);
            Assert.Equal(new[] { "1", "2" }, played);
            Assert.True(SampleScene.RunUntil(() => scene.ShownOptions().Length == 1));
            Assert.EndsWith("- No, everyone got out.  But the fire is spreading fast!", scene.Text.GetParsedText());

            SampleScene.Click(scene.ShownOptions()[0]);
            Assert.True(SampleScene.RunUntil(() => ended));
            Assert.EndsWith("- Thank you! Please hurry!", scene.Text.GetParsedText());
            // The order follows the branch taken, not the ID numbers, so 4 plays before 3.
            Assert.Equal(new[] { "1", "2", "4", "3", "5" }, played);
        }

        [Fact]
        public void WithoutACredentialTheSceneLogsAndPlaysNothing()
        {
            using var log = new LogCapture();
            var scene = SampleScene.Build(null);
            // One second is twenty frames, which gives the scene time to report the missing
            // credential.
            TestKit.Frames(1f);

            Assert.Contains("Error: Please provide credential", log.Text);
            Assert.Equal("", scene.Text.text);
            // No option buttons are created when nothing loads.
            Assert.Equal(0, scene.OptionsParent.childCount);
        }

        [Fact]
        public void TheExampleAudioHandlerPlaysClipsFromResources()
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources", "t_call", "sounds");
            Directory.CreateDirectory(folder);
            WriteWav(Path.Combine(folder, "t_call_1.wav"), 16000, 24000);
            var gameObject = new GameObject("Audio");
            var source = gameObject.AddComponent<AudioSource>();
            var handler = gameObject.AddComponent<ExampleDialogueAudioHandler>();
            // Calls go through the interface, the same way the dialogue uses the handler.
            IDialogueAudioHandler audio = handler;

            // Run completes the loading coroutine at once, without stepping frames.
            TestKit.Run(audio.Load("t_call", new List<string> { "1", "2" }));
            audio.PlayDialogueLine(new DialogueLine { ID = "1" });
            audio.SetSpeed(2f);

            // The duration is still 1.5 after SetSpeed(2), so it reports the clip length without
            // scaling it by speed.
            Assert.Equal(1.5f, audio.GetDuration("1"));
            Assert.Equal(0f, audio.GetDuration("2"));
            Assert.Equal("t_call_1", source.clip.name);
            Assert.True(source.isPlaying);
            Assert.Equal(2f, source.pitch);
            // After unloading, the clip's duration falls back to 0.
            audio.Unload("t_call");
            Assert.Equal(0f, audio.GetDuration("1"));

            var provider = new ExampleDialogueTextProvider(new Dictionary<string, string> { ["a.dialog.1"] = "Hi" });
            Assert.Equal("Hi", provider.Get("a.dialog.1"));
            // A key with no text comes back unchanged.
            Assert.Equal("a.dialog.2", provider.Get("a.dialog.2"));
        }

        /// <summary>
        /// Writes a 44-byte RIFF/WAVE header for mono 16-bit PCM, followed by silent data: sample
        /// rate is byteRate / 2 and block align is 2 bytes. The RIFF size is 36 plus the data size,
        /// and BinaryWriter writes the integers little-endian as the format expects.
        /// </summary>
        private static void WriteWav(string path, int byteRate, int dataBytes)
        {
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write("RIFF".ToCharArray());
            writer.Write(36 + dataBytes);
            writer.Write("WAVEfmt ".ToCharArray());
            writer.Write(16);
            writer.Write((short) 1);
            writer.Write((short) 1);
            writer.Write(byteRate / 2);
            writer.Write(byteRate);
            writer.Write((short) 2);
            writer.Write((short) 16);
            writer.Write("data".ToCharArray());
            writer.Write(dataBytes);
            writer.Write(new byte[dataBytes]);
        }

        [Fact]
        public void MumbleDataFindsClipsBySpeakerAndLength()
        {
            AudioClip Clip(string name) => new AudioClip { name = name };
            // Builds a container holding one clip entry of the given length, setting its fields by
            // name.
            T Container<T>(SpeakerType speaker, SpeakerDialogLengthType length, AudioClip clip) where T : SpeakerDialogueLineContainer, new()
            {
                var entry = new SpeakerClip();
                SampleScene.Set(entry, "speakerDialogLengthType", length);
                SampleScene.Set(entry, "audioClip", clip);
                var container = new T();
                SampleScene.Set(container, "speakerType", speaker);
                SampleScene.Set(container, "clips", new List<SpeakerClip> { entry });
                return container;
            }

            NpcDialogueLineContainer Npc(NpcSpeakerType type, AudioClip clip)
            {
                // Every NPC container holds only a Mid clip.
                var npc = Container<NpcDialogueLineContainer>(SpeakerType.NPC, SpeakerDialogLengthType.Mid, clip);
                SampleScene.Set(npc, "npcSpeakerType", type);
                return npc;
            }

            var data = ScriptableObject.CreateInstance<SpeakersMumbleData>();
            // Only Long has a maximum, so asking for Short throws, as the last assertion shows.
            SampleScene.Set(data, "dialogLengthValues", new Dictionary<SpeakerDialogLengthType, int> { [SpeakerDialogLengthType.Long] = 120 });
            SampleScene.Set(data, "operatorMumbledAnswers",
                Container<SpeakerDialogueLineContainer>(SpeakerType.Operator, SpeakerDialogLengthType.Short, Clip("operator")));
            SampleScene.Set(data, "npcDefaultMumble", Npc(NpcSpeakerType.Caller, Clip("default")));
            SampleScene.Set(data, "npcsMumbledAnswers", new List<NpcDialogueLineContainer>
                { Npc(NpcSpeakerType.Farmer, Clip("farmer")), Npc(NpcSpeakerType.Priest, null) });

            Assert.Equal("operator", data.GetOperatorDialogueLineData(SpeakerDialogLengthType.Short).name);
            // The operator container holds only a Short clip, so Long yields null.
            Assert.Null(data.GetOperatorDialogueLineData(SpeakerDialogLengthType.Long));
            // A speaker name that merely contains the type name, in any letter case, is expected
            // to match Farmer.
            Assert.Equal("farmer", data.GetNpcDialogueLineData("Old FARMER Joe", SpeakerDialogLengthType.Mid).name);
            // Priest is listed but its clip is null.
            Assert.Null(data.GetNpcDialogueLineData("Priest", SpeakerDialogLengthType.Mid));
            // An unlisted speaker gets null here; the default clip comes only from
            // GetDefaultNpcClip.
            Assert.Null(data.GetNpcDialogueLineData("Nomad", SpeakerDialogLengthType.Mid));
            Assert.Equal("default", data.GetDefaultNpcClip(SpeakerDialogLengthType.Mid).name);
            Assert.Equal(120, data.GetDialogueLengthMaxValue(SpeakerDialogLengthType.Long));
            Assert.Throws<KeyNotFoundException>(() => data.GetDialogueLengthMaxValue(SpeakerDialogLengthType.Short));
        }

        [Theory]
        [InlineData(DirectoryDefinition.DirectoryType.PersistentData)]
        [InlineData(DirectoryDefinition.DirectoryType.StreamingAssets)]
        [InlineData(DirectoryDefinition.DirectoryType.Temp)]
        public void DirectoriesResolveUnderTheirRootAndAreCreated(DirectoryDefinition.DirectoryType type)
        {
            var roots = new Dictionary<DirectoryDefinition.DirectoryType, string>
            {
                [DirectoryDefinition.DirectoryType.PersistentData] = Application.persistentDataPath,
                [DirectoryDefinition.DirectoryType.StreamingAssets] = Application.streamingAssetsPath,
                [DirectoryDefinition.DirectoryType.Temp] = Application.temporaryCachePath,
            };
            // A fresh GUID keeps every run from finding a directory left by an earlier one.
            var relative = Path.Combine("Saves", Guid.NewGuid().ToString("N"));
            var definition = new DirectoryDefinition { RelativePath = relative };
            definition.SetDirectoryType(type);

            definition.CreateDirectory();

            Assert.Equal(Path.Combine(roots[type], relative), definition.AbsolutePath);
            Assert.True(Directory.Exists(definition.AbsolutePath));
            // Removes only the created leaf; the Saves parent stays behind.
            Directory.Delete(definition.AbsolutePath);
        }
    }
}
