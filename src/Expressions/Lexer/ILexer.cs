using System.Collections.Generic;

namespace DialogueSystem.Runtime.Expressions.Lexer
{
    /// <summary>
    /// Splits expression source into tokens using the token definitions added to it.
    /// </summary>
    public interface ILexer
    {
        /// <summary>
        ///     Add new token rule to the lexer
        /// </summary>
        /// <param name="tokenDefinition"></param>
        void AddDefinition(TokenDefinition tokenDefinition);

        /// <summary>
        ///     Try parse source string into tokens
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        IEnumerable<Token> Tokenize(string source);
    }
}
