using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DialogueSystem.Runtime.Expressions.Lexer
{
    /// <summary>
    /// At each position the first definition, in the order they were added, whose regex matches
    /// right there gives the token.
    /// </summary>
    public class Lexer : ILexer
    {
        private readonly List<TokenDefinition> _tokenDefinitions = new List<TokenDefinition>();

        public void AddDefinition(TokenDefinition tokenDefinition)
        {
            _tokenDefinitions.Add(tokenDefinition);
        }

        /// <summary>
        /// Lazy. The last token has the type "(end)" and stays the enumerator's Current after the
        /// end. Text that no definition matches throws when it is reached.
        /// </summary>
        public IEnumerable<Token> Tokenize(string source)
        {
            var index = 0;
            var line = 1;
            var column = 1;

            while (index < source.Length)
            {
                TokenDefinition definition = null;
                Match match = null;
                foreach (var candidate in _tokenDefinitions)
                {
                    match = candidate.Regex.Match(source, index);
                    if (match.Success && match.Index == index && match.Length > 0)
                    {
                        definition = candidate;
                        break;
                    }
                }

                if (definition == null)
                {
                    throw new Exception(string.Format("Unrecognized symbol '{0}' at index {1} (line {2}, column {3})",
                        source[index], index, line, column));
                }

                if (!definition.IsIgnored)
                {
                    yield return new Token(definition.Type, match.Value, new TokenPosition(index, line, column));
                }

                foreach (var character in match.Value)
                {
                    line += character == '\n' ? 1 : 0;
                    column = character == '\n' ? 1 : column + 1;
                }

                index += match.Length;
            }

            yield return new Token("(end)", null, new TokenPosition(index, line, column));
        }
    }
}
