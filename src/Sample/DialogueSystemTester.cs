/*
 * A sample scene component that imports dialogue data from a spreadsheet and plays one dialogue
 * from it. Awake points the output folders at the temporary cache and starts the import in the
 * background. A CallSheetProcessor receives the "Example" tab and writes translations when the
 * import ends. The Start coroutine waits each frame for that import, builds a text provider from
 * the English file, loads "c_sm_serial1" through Loader and plays it through the DialogueManager
 * built in Awake.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DialogueSystem.Runtime.Core;
using static DialogueSystem.Runtime.Core.Dialogue;
using DialogueSystem.Runtime.Core.Providers;
using DialogueSystem.Runtime.Core.UI;
using DialogueSystem.Runtime.Data;
using DialogueSystem.Runtime.Importers;
using DialogueSystem.Runtime.Importers.Credentials;
using Newtonsoft.Json;
using UnityEngine;

namespace DialogueSystem.Runtime.Sample
{
    public class DialogueSystemTester : MonoBehaviour
    {
        [SerializeField] private ExampleDialogueAudioHandler _dialogueAudioHandler;
        [SerializeField] private DialoguePanel _dialoguePanel;
        [SerializeField] private ScriptableGoogleSheetCredential _credential;

        private Loader _loader;
        private DialogueManager _dialogueManager;
        private Task _importTask;
        
        /// <summary>
        /// Static, so every instance shares these paths, and each Awake overwrites them.
        /// </summary>
        private static string _dialogueDataPath;
        private static string _languagesPath;

        /// <summary>
        /// Without a credential no import starts, which makes Start exit early.
        /// </summary>
        private void Awake() {
            if (_credential == null) {
                Debug.LogError("Please provide credential, to DialogueSystemTester component in scene");
                return;
            }
            
            // These must be set before LoadTestCalls, because its object initializer copies them
            // into the processor.
            _dialogueDataPath = Path.Combine(Application.temporaryCachePath, "Dialogues");
            _languagesPath = Path.Combine(Application.temporaryCachePath, "Languages");
            
            // The import runs in the background; Start waits for its task before reading its
            // output.
            LoadTestCalls();

            _dialogueManager = new DialogueManager(_dialoguePanel);
            _dialogueManager.SetAudioHandler(_dialogueAudioHandler);
            _dialogueManager.UnblockSpeedChanging();
            _dialogueManager.OnLinePlayed += OnLinePlayed;
        }

        private IEnumerator Start()
        {
            // The task is null when Awake returned early for a missing credential.
            if(_importTask == null)
                yield break;

            // DoImport logs its own failures, so the task also completes after a failed import.
            // The file read below then runs anyway.
            while (!_importTask.IsCompleted)
                yield return null;

            // Throws if en-US.json is absent; the processor's SaveTranslations writes it once the
            // import is done.
            var dialogueTextProvider = new ExampleDialogueTextProvider(
                JsonConvert.DeserializeObject<Dictionary<string, string>>(
                    File.ReadAllText(Path.Combine(_languagesPath, "en-US.json"))));
            _loader = new Loader(dialogueTextProvider, _dialogueAudioHandler);
            
            // Start reads result.Dialogue only after the yielded load has run.
            Loader.Result result = new Loader.Result();
            yield return _loader.Load<GenericDialogueElement>(_dialogueDataPath, "c_sm_serial1", result);
            
            _dialogueManager.Play(result.Dialogue);
        }
        
        private void LoadTestCalls()
        {
            var serialImporter = new CallSheetProcessor
            {
                ImportPath = _dialogueDataPath,
                TextImportPath = _languagesPath,

                RootElement = "element",
                NestingElements = new[] { "dialog" },
                CreateSubfolders = false,
                TextMergeFilePrefix = string.Empty,
            };
            
            // DoImport starts right away and returns its running task. OnImportDone makes
            // SaveTranslations run once, after the "Example" tab has been processed.
            var serialSheet = new GoogleSheet.Importer("YOUR_SPREADSHEET_ID", _credential, serialImporter.ProcessSheet)
            {
                SheetFilter = d => d.title == "Example",
                OnImportDone = serialImporter.SaveTranslations,
            }.DoImport(false);
            
            _importTask = serialSheet;
            // Awaiting inside an async void method rethrows any exception the task ends with, so
            // it is not left unobserved.
            WrapErrors(serialSheet);
        }
        
        public static async void WrapErrors(Task task)
        {
            await task;
        }

        private void OnLinePlayed(DialogueLine dialogueLine)
        {
            // Reset speed back to normal
            _dialogueManager.SetSpeedMultiplier(1f);
        }

        /// <summary>
        /// Any speed set here lasts only until the next line plays, when OnLinePlayed puts it back
        /// to 1.
        /// </summary>
        public void SetSpeedMultiplier(float multiplier)
        {
            _dialogueManager.SetSpeedMultiplier(multiplier);
        }
    }
}
