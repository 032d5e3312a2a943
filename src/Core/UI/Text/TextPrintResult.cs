/*
 * Immutable result passed to a print callback: PrintedSuccessfully is false only when printing was
 * interrupted, and Text then holds the part already shown; otherwise Text is empty.
 */
namespace DialogueSystem.Runtime.Core.UI.Text
{
    public readonly struct TextPrintResult
    {
        public string Text { get; }
        public bool PrintedSuccessfully { get; }

        public TextPrintResult(string text, bool printedSuccessfully)
        {
            Text = text;
            PrintedSuccessfully = printedSuccessfully;
        }
    }
}
