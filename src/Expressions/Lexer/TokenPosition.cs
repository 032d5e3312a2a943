namespace DialogueSystem.Runtime.Expressions.Lexer
{
    /// <summary>
    /// Holds a Token's position in the text.
    /// </summary>
    public class TokenPosition
    {
        /// <summary>
        /// Fixed once built; Token.ToString prints these three values as given.
        /// </summary>
        public TokenPosition(int index, int line, int column)
        {
            Index = index;
            Line = line;
            Column = column;
        }

        public int Column { get; private set; }

        public int Index { get; private set; }

        public int Line { get; private set; }
    }
}
