/*
 * Resolves a dialogue text string from an id.
 */
namespace DialogueSystem.Runtime.Core.Providers
{
    public interface IDialogueTextProvider
    {
        string Get(string id);
    }
}
