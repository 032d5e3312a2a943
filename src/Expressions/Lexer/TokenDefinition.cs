/*
 * Pairs a token type name with the regex that recognises it and a flag marking it as ignored; all
 * three are fixed at construction.
 */
using System.Text.RegularExpressions;

namespace DialogueSystem.Runtime.Expressions.Lexer
{
    /// <summary>
    /// Describes how individual lexer tokens should be parsed.
    /// </summary>
    public class TokenDefinition
    {
        /// <summary>
        /// Shorthand for a token definition that is not ignored.
        /// </summary>
        public TokenDefinition(string type, Regex regex)
            : this(type, regex, false)
        {
        }

        public TokenDefinition(string type, Regex regex, bool isIgnored)
        {
            Type = type;
            Regex = regex;
            IsIgnored = isIgnored;
        }

        public bool IsIgnored { get; private set; }

        public Regex Regex { get; private set; }

        public string Type { get; private set; }
    }
}
