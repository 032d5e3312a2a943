// Stand-in for the text mesh add-on (namespace TMPro). There is no renderer, so there is no
// wrapping: lines are the parsed text split at line breaks.
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.UI;

namespace TMPro
{
    public struct TMP_LineInfo
    {
        public int characterCount;
    }

    public class TMP_TextInfo
    {
        public int lineCount;
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
    }

    public class TextMeshProUGUI : Graphic
    {
        public string text = string.Empty;
        public int maxVisibleCharacters = 99999;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        /// <summary>
        /// The text without its rich-text tags, such as &lt;color=#FFFFFF&gt;.
        /// </summary>
        public string GetParsedText() => Regex.Replace(text ?? string.Empty, "<[^<>]*>", string.Empty);

        /// <summary>
        /// Each line counts its characters with its line break.
        /// </summary>
        public void ForceMeshUpdate()
        {
            var parsed = GetParsedText();
            var lines = parsed.Length == 0 ? new string[0] : parsed.Split('\n');
            textInfo.lineCount = lines.Length;
            textInfo.lineInfo = lines.Select((line, i) => new TMP_LineInfo
                { characterCount = line.Length + (i < lines.Length - 1 ? 1 : 0) }).ToArray();
        }
    }
}
