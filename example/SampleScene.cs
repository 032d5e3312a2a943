/*
 * Builds the sample dialogue scene in code and drives it frame by frame. Each component's private
 * serialized fields are filled by reflection, as loading a scene would. The objects are created
 * under an inactive root that is switched on only after every field is set. The host then calls
 * RunUntil to advance frames, ShownOptions to see whether answers are ready, and Click to pick
 * one.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using CallSystem.Runtime.DialogueSystem.UI;
using DialogueSystem.Runtime.Core;
using DialogueSystem.Runtime.Core.UI;
using DialogueSystem.Runtime.Core.UI.Text;
using DialogueSystem.Runtime.Importers.Credentials;
using DialogueSystem.Runtime.Sample;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The sample scene as a scene file would hold it: its objects, with their serialized fields
    /// set, and the frames that run it.
    /// </summary>
    public class SampleScene
    {
        /// <summary>
        /// Each frame advances game time by 0.05 s, so 20 frames make one second for waits and
        /// fades.
        /// </summary>
        public const float FrameTime = 0.05f;

        public DialoguePanel Panel;
        public TextMeshProUGUI Text;
        public Transform OptionsParent;
        public DialogueSystemTester Tester;

        /// <summary>
        /// Reads the Tester's private field by reflection; when the scene was built without a
        /// Tester, Tester is null and this throws.
        /// </summary>
        public DialogueManager Manager => (DialogueManager) Field(Tester, "_dialogueManager").GetValue(Tester);

        /// <summary>
        /// The panel alone, active.
        /// </summary>
        public static SampleScene BuildPanel() => Build(null, false);

        /// <summary>
        /// The whole sample scene; a null credential leaves the Tester's field empty.
        /// </summary>
        public static SampleScene Build(ScriptableGoogleSheetCredential credential, bool withTester = true)
        {
            var scene = new SampleScene();
            var root = new GameObject("Scene");
            // While the root is inactive, AddComponent enables none of the behaviours below it, so
            // their Awake and OnEnable run only when the root is activated, after the panel,
            // printer and Tester fields are all set.
            root.SetActive(false);

            var panelObject = Child("DialoguePanel", root.transform, typeof(RectTransform));
            scene.Panel = panelObject.AddComponent<DialoguePanel>();
            var scrollRect = panelObject.AddComponent<ScrollRect>();
            var printer = panelObject.AddComponent<TextPrinter>();
            scene.Text = Child("Text", panelObject.transform).AddComponent<TextMeshProUGUI>();
            scene.OptionsParent = Child("Options", panelObject.transform, typeof(RectTransform)).transform;

            // Created with no parent, so it stays outside the root's tree; it is only handed to
            // the panel as _dialogueOptionPrefab.
            var optionObject = new GameObject("DialogueOption", typeof(RectTransform));
            optionObject.AddComponent<Image>();
            var button = optionObject.AddComponent<Button>();
            var option = optionObject.AddComponent<DialogueOption>();
            var label = Child("Label", optionObject.transform).AddComponent<TextMeshProUGUI>();
            Set(option, "_button", button);
            Set(option, "_text", label);

            Set(printer, "_textMesh", scene.Text);
            Set(printer, "_scrollRect", scrollRect);
            Set(scene.Panel, "containerObject", panelObject.transform);
            Set(scene.Panel, "_textPrinter", printer);
            Set(scene.Panel, "_dialogueOptionPrefab", option);
            Set(scene.Panel, "_dialogueOptionsParent", scene.OptionsParent);
            Set(scene.Panel, "playerTextColor", new Color(0.4f, 0.8f, 1f));

            if (withTester)
            {
                var testerObject = Child("DialogueSystemTester", root.transform);
                testerObject.AddComponent<AudioSource>();
                var audioHandler = testerObject.AddComponent<ExampleDialogueAudioHandler>();
                scene.Tester = testerObject.AddComponent<DialogueSystemTester>();
                Set(scene.Tester, "_dialogueAudioHandler", audioHandler);
                Set(scene.Tester, "_dialoguePanel", scene.Panel);
                Set(scene.Tester, "_credential", credential);
            }

            root.SetActive(true);
            return scene;
        }

        public static ScriptableGoogleSheetCredential Credential(string refreshToken)
        {
            var credential = ScriptableObject.CreateInstance<ScriptableGoogleSheetCredential>();
            Set(credential, "_clientId", "example-client");
            Set(credential, "_clientSecret", "example-secret");
            Set(credential, "_refreshToken", refreshToken);
            return credential;
        }

        /// <summary>
        /// Runs frames until the condition holds; false when it still fails after that much game
        /// time.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds = 120f)
        {
            // The condition is checked before each frame, so one that already holds returns true
            // without running any frame.
            for (var time = 0f; !condition(); time += FrameTime)
            {
                if (time >= maxSeconds) return false;
                EngineLoop.RunFrame(FrameTime);
                // Each frame also waits 2 ms of real time, during which background work, such as
                // the stub's web requests, can finish.
                Thread.Sleep(2);
            }

            return true;
        }

        /// <summary>
        /// The answer buttons once all of them have faded in; none before.
        /// </summary>
        public DialogueOption[] ShownOptions()
        {
            var options = Enumerable.Range(0, OptionsParent.childCount)
                .Select(i => OptionsParent.GetChild(i).gameObject.GetComponent<DialogueOption>()).ToArray();
            // Answers count as shown only when the options parent is active and every option's
            // first text has reached full alpha, so options still fading in give an empty array;
            // an active parent with no children also gives an empty array.
            var shown = OptionsParent.gameObject.activeSelf &&
                        options.All(o => o.GetComponentsInChildren<TextMeshProUGUI>()[0].color.a >= 1f);
            return shown ? options : new DialogueOption[0];
        }

        /// <summary>
        /// The first TextMeshProUGUI in the option's tree is the "Label" child, since the option
        /// object itself carries an Image rather than text.
        /// </summary>
        public static string Label(DialogueOption option) => option.GetComponentsInChildren<TextMeshProUGUI>()[0].text;

        /// <summary>
        /// Calls the button's onClick listeners at once, as a press would, without running a frame.
        /// </summary>
        public static void Click(DialogueOption option) => option.GetComponent<Button>().onClick.Invoke();

        private static GameObject Child(string name, Transform parent, params Type[] components)
        {
            var child = new GameObject(name, components);
            child.transform.SetParent(parent);
            return child;
        }

        /// <summary>
        /// Fills a serialized field, as the engine does when it loads a scene or an asset.
        /// </summary>
        public static void Set(object target, string field, object value) => Field(target, field).SetValue(target, value);

        /// <summary>
        /// The loop walks up through base types because GetField does not return private fields
        /// declared on a base class; a name found on no type throws MissingFieldException with the
        /// type and field names.
        /// </summary>
        private static FieldInfo Field(object target, string field)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (info != null) return info;
            }

            throw new MissingFieldException(target.GetType().Name, field);
        }
    }
}
