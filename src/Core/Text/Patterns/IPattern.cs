/*
 * A text rewrite that maps an input string to a replaced string.
 */
namespace DialogueSystem.Runtime.Core.Text.Patterns
{
    public interface IPattern
    {
        string Replace(string input);
    }
}
