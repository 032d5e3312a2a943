/*
 * Replaces every [[PLATES]] token, in any letter case, with a newly generated random plate, so two
 * tokens in one text usually get different plates.
 */
using System.Text.RegularExpressions;
using UnityEngine;

namespace DialogueSystem.Runtime.Core.Text.Patterns
{
    public class PlatesPattern : IPattern
    {
        private readonly Regex _regex =
            new Regex(@"\[\[PLATES\]\]", RegexOptions.IgnoreCase);

        private readonly MatchEvaluator _matchEvaluator = GetRandomPlates;

        public string Replace(string input)
        {
            return _regex.Replace(input, _matchEvaluator);
        }

        private static string GetRandomPlates(Match match)
        {
            return GetRandomPlates();
        }

        /// <summary>
        /// Three letters from a 25-letter alphabet followed by a number from 100 to 99999, since
        /// Random.Range's int upper bound is exclusive. The number has no leading zeros, so a plate
        /// is six to eight characters long.
        /// </summary>
        private static string GetRandomPlates()
        {
            var alphabet = "ABCDEFGHJKLMNOPQRSTUVWXYZ";
            return alphabet[Random.Range(0, alphabet.Length)].ToString() +
                   alphabet[Random.Range(0, alphabet.Length)].ToString() +
                   alphabet[Random.Range(0, alphabet.Length)].ToString() +
                   Random.Range(100, 100000).ToString();
        }
    }
}
