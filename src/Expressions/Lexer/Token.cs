namespace DialogueSystem.Runtime.Expressions.Lexer
{
    public class Token
    {
        TokenPosition position;
        string type, value;
        bool dirty = true;
        string toString;

        public Token(string type, string value, TokenPosition position)
        {
            Type = type;
            Value = value;
            Position = position;
        }

        public TokenPosition Position
        {
            get => position;
            set
            {
                dirty = true;
                position = value;
            }
        }

        public string Type
        {
            get => type;
            set
            {
                dirty = true;
                type = value;
            }
        }

        public string Value
        {
            get => value;
            set
            {
                dirty = true;
                this.value = value;
            }
        }

        public override string ToString()
        {
            if (toString == null || dirty)
            {
                dirty = false;

                toString =
                    $"Token: {{ Type: \"{Type}\", " +
                    $"Value: \"{Value}\", " +
                    $"Position: {{ Index: \"{Position.Index}\", " +
                    $"Line: \"{Position.Line}\", " +
                    $"Column: \"{Position.Column}\" }} }}";
            }

            return toString;
        }
    }
}
