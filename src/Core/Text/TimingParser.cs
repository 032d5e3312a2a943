/*
 * Splits dialogue text at timing markers such as [[1.5]] into segments and gives each segment a
 * print duration. Markers are cumulative times: each segment gets the gap since the previous
 * marker, and the last segment gets what remains of the total. RemoveTimingPattern strips the
 * markers for plain text.
 */
using DialogueSystem.Runtime.Utilities;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DialogueSystem.Runtime.Core.Text
{
    public class TimingParser
    {
        private const string TimingExpression = @"\[\[[-+]?[0-9]*\.?[0-9]+\]\]";
        private readonly Regex _regex = new Regex(TimingExpression);

        public Tuple<string[], float[]> Split(string input, float totalDuration)
        {
            if (totalDuration <= 0f)
            {
                Logger.LogWarning("Total duration being smaller, than zero", true);
                // A non-positive total is replaced by a value just under 1 that depends on text
                // length, e.g. 0.75 for a 4-character input.
                totalDuration = 1f - (1f / input.Length);
            }

            // The pattern has no capture groups, so Split drops the markers and returns one more
            // segment than there are matches.
            var textSplit = _regex.Split(input);
            var matches = _regex.Matches(input);

            var durations = new float[textSplit.Length];

            var currentValue = 0f;
            // Example: "Hi[[1]]there[[2.5]]!" with total 4 splits into "Hi", "there" and "!" with
            // durations 1, 1.5 and 1.5.
            for (var i = 0; i < matches.Count; i++)
            {
                var value = GetValue(matches[i].Value);

                durations[i] = GetDuration(value, currentValue);
                currentValue = value;
            }

            if (matches.Count <= textSplit.Length)
            {
                durations[textSplit.Length - 1] = GetDuration(totalDuration, currentValue);
            }

            return new Tuple<string[], float[]>(textSplit, durations);
        }

        /// <summary>
        /// A marker that is not later than the previous one, or a total that is not past the last
        /// marker, logs an error and gives 0, so that segment is shown at once.
        /// </summary>
        private static float GetDuration(float value, float previous)
        {
            var result = value - previous;

            if (result > 0)
                return result;

            Logger.LogError("Incorrect timing elements", true);
            return 0;
        }

        public string RemoveTimingPattern(string input)
        {
            return _regex.Replace(input, string.Empty);
        }

        private float GetValue(string timer)
        {
            // Strips the two bracket characters on each side; parsing with the invariant culture
            // reads "1.5" the same in every locale, and unparsable text counts as 0.
            timer = timer.Remove(0, 2);
            timer = timer.Remove(timer.Length - 2, 2);

            if (float.TryParse(timer, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            return 0;
        }
    }
}
