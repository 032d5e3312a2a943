/*
 * Keeps text patterns in the order they were added, and Replace runs them in that order, each on
 * the output of the one before, so later patterns see earlier substitutions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DialogueSystem.Runtime.Core.Text.Patterns
{
    public class PatternsReplacer
    {
        private readonly List<IPattern> _patterns = new List<IPattern>();

        public void Add<T>(T instance)
            where T : IPattern
        {
            _patterns.Add(instance);
        }

        public string Replace(string input)
        {
            foreach (var pattern in _patterns)
            {
                input = pattern.Replace(input);
            }

            return input;
        }
    }
}
