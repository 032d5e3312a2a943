/*
 * Puts dialogue lines on screen. Show colours operator lines, splits the text at timing markers,
 * hands it to TextPrinter and reports back through onShown when printing ends or is interrupted.
 * It also builds one button per active answer, forwards their clicks through OnLineSelected, and
 * reveals the buttons one after another with a short delay. A transcript of the shown lines,
 * without timing markers, builds up in _recordedDialogue until Clear.
 */
using CallSystem.Runtime.DialogueSystem.UI;
using DialogueSystem.Runtime.Core.Text;
using DialogueSystem.Runtime.Core.UI.Text;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace DialogueSystem.Runtime.Core.UI
{
    public class DialoguePanel : MonoBehaviour
    {
        public event Action<DialogueLine> OnLineSelected;

        public TextPrinter TextPrinter => _textPrinter;

        [SerializeField] private RectTransform containerObject;

        [SerializeField] private TextPrinter _textPrinter;
        [SerializeField] private DialogueOption _dialogueOptionPrefab;
        [SerializeField] private Transform _dialogueOptionsParent;
        [SerializeField] private Color playerTextColor = Color.white;

        [Inject] private DialogueManager _dialogueManager;

        private readonly StringBuilder _recordedDialogue = new StringBuilder();
        private readonly TimingParser _timingParser = new TimingParser();
        private List<DialogueOption> _activeDialogueOptions = new List<DialogueOption>();

        private Coroutine _showDialogueOptionsCoroutine;
        /// <summary>
        /// Created once from the constant, so the same WaitForSeconds object is reused for every
        /// delay between buttons.
        /// </summary>
        private WaitForSeconds _showOptionWaitFor = new WaitForSeconds(_showOptionsTimeBetween);
        private const float _showOptionsTimeBetween = 0.1f;

        private string _playerTextColor;

        private void Awake()
        {
            // Hex string without '#', used both in the <color> tag and to check whether the text
            // already contains that colour.
            _playerTextColor = ColorUtility.ToHtmlStringRGB(playerTextColor);
        }

        public void Show(DialogueLine dialogueLine, Action<DialogueLine> onShown,
            IEnumerable<DialogueLine> additionalAnswers, bool clearDialogOptions, float duration)
        {
            var parsedText = ParseDialogueText(dialogueLine);
            // Reminders are printed as one piece over the whole duration; other lines are printed
            // segment by segment with the split durations.
            var (textToPrint, printDurations) = _timingParser.Split(parsedText, duration);
            // The transcript keeps the colour tag and dash but not the timing markers.
            _recordedDialogue.AppendLine(_timingParser.RemoveTimingPattern(parsedText));

            if (dialogueLine.IsReminder)
            {
                _textPrinter.PrintLine(parsedText, duration, (printResult) =>
                {
                    var shownLine = dialogueLine;
                    // Speed returns to normal after each line, so a speed-up lasts only for the
                    // line during which it was set.
                    _textPrinter.SetSpeedMultiplier(1f);
                    // After an interruption the callback gets a shortened copy that holds only the
                    // text actually shown, not the original line.
                    if (printResult.PrintedSuccessfully == false)
                    {
                        shownLine = GetTrimmedLine(shownLine, printResult.Text);
                    }
                    onShown?.Invoke(shownLine);
                });
            }
            else
            {
                _textPrinter.PrintLine(textToPrint, printDurations, (printResult) =>
                {
                    var shownLine = dialogueLine;
                    _textPrinter.SetSpeedMultiplier(1f);
                    if (printResult.PrintedSuccessfully == false)
                    {
                        shownLine = GetTrimmedLine(shownLine, printResult.Text);
                    }
                    onShown?.Invoke(shownLine);
                });
            }


            // Clearing happens before new buttons are created, so the extra answers and the line's
            // own answers replace the old buttons.
            if (clearDialogOptions)
            {
                ClearDialogOptions();
            }

            if (additionalAnswers != null)
            {
                CreateDialogueOptions(dialogueLine, additionalAnswers);
            }
        }

        /// <summary>
        /// The copy carries only ID, speaker and the shown text, trimmed and with every '-'
        /// removed; all other members keep the defaults of a new DialogueLine.
        /// </summary>
        private DialogueLine GetTrimmedLine(DialogueLine originLine, string text)
        {
            return new DialogueLine
            {
                ID = originLine.ID,
                _speaker = originLine._speaker,
                Text = text.Trim().Replace("-","")
            };
        }

        private string ParseDialogueText(DialogueLine line)
        {
            var parsedText = line.GetTextWithDash();
            // The tag is skipped when the text already contains the colour's hex code, which
            // avoids wrapping it twice.
            if (line.Speaker == SpeakerType.Operator && parsedText.Contains(_playerTextColor) == false)
            {
                parsedText = "<color=#" + _playerTextColor + ">" + parsedText + "</color>";
            }

            return parsedText;
        }

        public void Pause()
        {
            _textPrinter.Pause();
        }

        public void Unpause()
        {
            _textPrinter.Unpause();
        }

        /// <summary>
        /// Earlier answers are added before the line's own answers, so their buttons come first.
        /// </summary>
        private void CreateDialogueOptions(DialogueLine dialogueLine, IEnumerable<DialogueLine> additionalAnswers)
        {
            foreach (var additionalAnswer in additionalAnswers)
            {
                CreateDialogueOption(additionalAnswer);
            }

            foreach (var answer in dialogueLine.Answers)
            {
                CreateDialogueOption(answer);
            }
        }

        private void CreateDialogueOption(DialogueLine dialogueLine)
        {
            if (dialogueLine.IsActive == false)
                return;

            var option = CreateDialogueOptionObject(dialogueLine);
            option.OnClicked += OnLineSelected;
        }

        public DialogueOption CreateDialogueOptionObject(DialogueLine dialogueLine)
        {
            var option = Instantiate(_dialogueOptionPrefab, _dialogueOptionsParent);
            option.Initialize(dialogueLine);
            _activeDialogueOptions.Add(option);
            return option;
        }

        /// <summary>
        /// Printing an empty text runs Skip first, so a line still printing reports completion to
        /// its callback before the label is blanked.
        /// </summary>
        public void Clear()
        {
            if (_showDialogueOptionsCoroutine != null)
            {
                StopCoroutine(_showDialogueOptionsCoroutine);
                _showDialogueOptionsCoroutine = null;
            }

            ClearDialogOptions();
            _textPrinter.Print(string.Empty, 1f);
            _recordedDialogue.Clear();
        }

        private void ClearDialogOptions()
        {
            for (var i = _activeDialogueOptions.Count - 1; i >= 0; i--)
            {
                Destroy(_activeDialogueOptions[i].gameObject);
            }

            _activeDialogueOptions.Clear();
        }

        public void ShowAnswersButtons()
        {
            _dialogueOptionsParent.gameObject.SetActive(true);

            // The coroutine shows the buttons one at a time, 0.1 seconds apart; the layout is
            // rebuilt right away so the scroll to the bottom uses the panel's new size.
            _showDialogueOptionsCoroutine = StartCoroutine(ShowDialogueOptionsCoroutine(_showOptionsTimeBetween));
            LayoutRebuilder.ForceRebuildLayoutImmediate(containerObject);

            _textPrinter.MoveScrollRectToBottom();
        }

        public void HideAnswersButtons()
        {
            _dialogueOptionsParent.gameObject.SetActive(false);
            // Each option is hidden too, so ShowAnswersButtons can reveal them one by one again.
            foreach (var option in _activeDialogueOptions)
            {
                option.Hide();
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(containerObject);
        }

        private IEnumerator ShowDialogueOptionsCoroutine(float timeBetween)
        {
            for (var i = 0; i < _activeDialogueOptions.Count; i++)
            {
                _activeDialogueOptions[i].Show();

                yield return _showOptionWaitFor;
            }
        }
    }
}
