/*
 * Reveals text in a TextMeshPro label over a set time, raising maxVisibleCharacters every frame
 * from a coroutine, optionally appending to what is already shown, and keeps a scroll rect on the
 * newest lines. Print runs one timed reveal and calls its callback at the end; the array form of
 * PrintLine chains reveals, one per segment. Starting a new print first skips the running one,
 * which fires that print's callback. InterruptPrint cuts the text at the visible point and reports
 * the shown part as an unsuccessful result. Pause, the speed multiplier and the remaining time are
 * shared by whichever reveal is running.
 */
using DialogueSystem.Runtime.Utilities;
using JetBrains.Annotations;
using System;
using System.Collections;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DialogueSystem.Runtime.Core.UI.Text
{
    public class TextPrinter : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _textMesh;

        [Tooltip("Printer will move scroll rect to bottom, while printing")]
        [SerializeField] private ScrollRect _scrollRect;
        /// <summary>
        /// While the visible lines fit within this count, the scroll stays at the top.
        /// </summary>
        [SerializeField] private int visibleLinesCount = 2;

        /// <summary>
        /// Parsed (tag-free) and raw character counts already in the label before the current
        /// print, so an appended reveal starts after them.
        /// </summary>
        private int _startIndex;
        private int _startIndexRaw;

        private string _parsedText;
        /// <summary>
        /// The current print's text without newlines, used by InterruptPrint to find the part not
        /// yet shown.
        /// </summary>
        private string _rawPrintedText;

        private Coroutine _printingCoroutine;
        private Action<TextPrintResult> _onCompleted;
        private bool _isPaused;

        private float _currentDuration;
        private float _fullDuration;
        private float _speedMultiplier = 1f;

        /// <summary>
        /// Raw-text position up to which characters count as shown; InterruptPrint cuts the label
        /// text there.
        /// </summary>
        private int _visibleCharactersRaw;

        private void OnEnable()
        {
            // Unity stops coroutines when the GameObject is deactivated, so this resumes with the
            // remaining time; _fullDuration is unchanged, so progress continues from the same
            // fraction, e.g. 1 of 4 seconds left resumes at 0.75.
            _printingCoroutine = StartCoroutine(Print(_currentDuration));
        }

        public void Pause()
        {
            _isPaused = true;
        }

        public void Unpause()
        {
            _isPaused = false;
        }

        public void PrintLine(string text, float duration, Action<TextPrintResult> onComplete = null)
        {
            // A newline is added only when the label already has content, so the first line starts
            // at the top without a blank line.
            AddEnvironmentNewLine(ref text);
            Print(text, duration, true, onComplete);
        }

        /// <summary>
        /// Prints segments one after another with their own durations; the callback runs only after
        /// the last one, or with the result of a segment that was interrupted.
        /// </summary>
        public void PrintLine(string[] texts, float[] durations, Action<TextPrintResult> onComplete = null)
        {
            // Only the first segment gets the newline; the later segments continue on the same
            // line.
            AddEnvironmentNewLine(ref texts[0]);
            Print(0, texts, durations, onComplete);
        }

        private void AddEnvironmentNewLine(ref string text)
        {
            if (string.IsNullOrEmpty(_textMesh.text) == false)
            {
                text = Environment.NewLine + text;
            }
        }

        private void Print(int index, string[] texts, float[] durations, Action<TextPrintResult> onComplete = null)
        {
            _textMesh.gameObject.SetActive(true);
            if (index >= texts.Length)
            {
                onComplete?.Invoke(new TextPrintResult(string.Empty, true));
                return;
            }

            Print(texts[index], durations[index], true, (result) =>
            {
                // An interrupted segment ends the line; the later segments are not printed.
                if (result.PrintedSuccessfully == false)
                {
                    onComplete?.Invoke(result);
                    return;
                }

                Print(index + 1, texts, durations, onComplete);
            });
        }

        public void Print(string text, float duration, bool append = false, Action<TextPrintResult> onComplete = null)
        {
            _textMesh.gameObject.SetActive(true);

            //used for interrupt printing
            _rawPrintedText = Regex.Replace(text, Environment.NewLine, "");

            // Completes the previous print first: its text becomes fully visible and its pending
            // callback runs before _onCompleted is replaced below.
            Skip(true);

            if (append)
            {
                // Example: with 20 parsed characters already shown and 10 appended,
                // maxVisibleCharacters rises from 20 to 30.
                _startIndex = _parsedText?.Length ?? 0;
                _startIndexRaw = _textMesh.text.Length;
                _textMesh.text += text;
            }
            else
            {
                _startIndex = 0;
                _startIndexRaw = 0;
                _textMesh.text = text;
            }

            _onCompleted = onComplete;
            // Forces TextMeshPro to rebuild now so GetParsedText and textInfo match the new text
            // in this frame.
            _textMesh.ForceMeshUpdate();
            _parsedText = _textMesh.GetParsedText();

            _fullDuration = duration;
            _printingCoroutine = StartCoroutine(Print(duration));
        }

        /// <summary>
        /// Stops the reveal and shows the text in full; with withCallback the pending callback runs
        /// once as a success, because InvokeOnComplete clears it.
        /// </summary>
        public void Skip(bool withCallback = true)
        {
            if (_printingCoroutine != null)
            {
                StopCoroutine(_printingCoroutine);
            }

            UpdateText(1);

            if (withCallback)
            {
                InvokeOnComplete();
            }
        }

        public void InterruptPrint()
        {
            // If every character is already visible there is nothing to cut, and the print is left
            // to finish on its own.
            if (_visibleCharactersRaw == _textMesh.text.Length)
                return;

            // Zero remaining time means a later OnEnable restart finishes at once instead of
            // resuming the cut text.
            _currentDuration = 0;
            if (_printingCoroutine != null)
            {
                StopCoroutine(_printingCoroutine);
            }

            // Example: with label "Hello world" and 5 raw characters visible, the label becomes
            // "Hello", " world" is looked up in _rawPrintedText, and the text before it, "Hello",
            // is reported as shown.
            var remainingText = _textMesh.text.Substring(_visibleCharactersRaw);

            _textMesh.text = _textMesh.text.Remove(_visibleCharactersRaw);

            var restText = "";
            var index = _rawPrintedText.IndexOf(remainingText);
            // If the remainder is not found in the current print's text, an empty string is
            // reported.
            if (index > -1)
            {
                restText = _rawPrintedText.Remove(index);
            }

            _textMesh.ForceMeshUpdate();
            _parsedText = _textMesh.GetParsedText();
            // Recomputes the visible counts for the shortened text so all that remains stays
            // visible.
            UpdateText(1);

            InvokeOnComplete(true, restText);
        }

        public void Hide()
        {
            _textMesh.gameObject.SetActive(false);
        }

        /// <summary>
        /// Each unpaused frame subtracts scaled frame time and shows the elapsed fraction of
        /// _fullDuration, e.g. 2 seconds at speed 2 takes 1 second; a duration of 0 or less skips
        /// the loop and shows everything at once.
        /// </summary>
        private IEnumerator Print(float duration)
        {
            _currentDuration = duration;

            while (_currentDuration > 0)
            {
                if (_isPaused == false)
                {
                    _currentDuration -= Time.deltaTime * _speedMultiplier;
                    UpdateText(1 - _currentDuration / _fullDuration);
                }

                yield return null;
            }

            UpdateText(1f);

            InvokeOnComplete();
        }

        private void InvokeOnComplete(bool interrupted = false, string interruptedText = "")
        {
            // The callback is cleared before it runs, so it fires only once even if it starts
            // another print that calls Skip.
            var action = _onCompleted;
            _onCompleted = null;

            if (interrupted)
            {
                action?.Invoke(new TextPrintResult(interruptedText, false));
            }
            else
            {
                action?.Invoke(new TextPrintResult(string.Empty, true));
            }
        }

        /// <summary>
        /// Maps progress 0 to 1 onto the new characters of both the parsed and the raw text,
        /// flooring the result: progress 0.5 over 11 characters shows 5. The parsed count drives
        /// what TextMeshPro shows, and the raw count is used by InterruptPrint.
        /// </summary>
        private void UpdateText(float value)
        {
            var currentParsedTextLength = GetParsedTextLength();
            var currentRawTextLength = GetRawTextLength();

            var amountToPrintFloat = Mathf.Lerp(0f, currentParsedTextLength, value);
            var amountToPrintRawFloat = Mathf.Lerp(0f, currentRawTextLength, value);

            var amountToPrint = Mathf.FloorToInt(amountToPrintFloat);
            var amountToPrintRaw = Mathf.FloorToInt(amountToPrintRawFloat);

            _textMesh.maxVisibleCharacters = _startIndex + amountToPrint;
            _visibleCharactersRaw = _startIndexRaw + amountToPrintRaw;

            MoveScrollRectToLastLine();
        }

        private void MoveScrollRectToLastLine()
        {
            if (_scrollRect == null)
            {
                return;
            }

            // Beyond visibleLinesCount, the scroll moves by the share of lines revealed: 3 of 6
            // lines gives 0.5, and the vertical position becomes 1 - 0.5, where 1 is the top.
            var lineCount = _textMesh.textInfo.lineCount;
            float normalizedPosition;
            if (lineCount == 0)
            {
                normalizedPosition = 0;
            }
            else
            {
                var visibleLines = VisibleLineCount(_textMesh);
                if (visibleLines <= visibleLinesCount)
                {
                    normalizedPosition = 0;
                }
                else
                {
                    normalizedPosition = (float) visibleLines / lineCount;
                }
            }

            var verticalPosition = 1f - normalizedPosition;
            SetVerticalScrollPos(verticalPosition);
        }

        private void SetVerticalScrollPos(float position)
        {
            _scrollRect.verticalNormalizedPosition = position;
        }

        /// <summary>
        /// Adds up per-line character counts until they cover maxVisibleCharacters and returns the
        /// number of lines reached; lines of 10 and 8 characters with 12 visible give 2.
        /// </summary>
        private int VisibleLineCount(TextMeshProUGUI textComponent)
        {
            int count;
            var charactersCount = 0;
            for (count = 0; count < textComponent.textInfo.lineInfo.Length; count++)
            {
                charactersCount += textComponent.textInfo.lineInfo[count].characterCount;
                if (textComponent.maxVisibleCharacters <= charactersCount)
                {
                    break;
                }
            }

            return count + 1;
        }

        private int GetParsedTextLength()
        {
            if (_parsedText == null)
                return 0;

            return _parsedText.Length - _startIndex;
        }

        private int GetRawTextLength()
        {
            return _textMesh.text.Length - _startIndexRaw;
        }

        [UsedImplicitly]
        public void SetSpeedMultiplier(float multiplier)
        {
            // Zero or negative values fall back to normal speed instead of halting the reveal;
            // Pause is what stops it.
            if (multiplier <= 0)
            {
                multiplier = 1;
            }

            _speedMultiplier = multiplier;
        }

        public void MoveScrollRectToBottom()
        {
            // On a vertical ScrollRect, 0 is the bottom.
            SetVerticalScrollPos(0f);
        }
    }
}
