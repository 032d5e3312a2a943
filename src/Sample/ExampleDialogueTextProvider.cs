/*
 * Looks up dialogue text by id in a dictionary given at construction. When the dictionary has no
 * entry, it returns the id itself, so missing text shows its key.
 */
using System.Collections.Generic;
using DialogueSystem.Runtime.Core.Providers;

namespace DialogueSystem.Runtime.Sample
{
    public class ExampleDialogueTextProvider : IDialogueTextProvider
    {
        private readonly Dictionary<string, string> _text;

        public ExampleDialogueTextProvider(Dictionary<string, string> text) {
            _text = text;
        }
        
        public string Get(string id)
        {
            if (_text.ContainsKey(id) == false)
                return id;
            
            return _text[id];
        }
    }
}
