/*
 * Turns wildcard name lists into anchored regular expressions and tests names against them.
 * GetPatternsToMatch builds the patterns once, and MatchesAny and GetMatchedCollection then match
 * inputs to them, with case folding chosen on each call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UiPath.Shared
{
    public static class RegexMethods
    {
        /// <summary>
        /// Turns entries such as "password" or "*Secret*" into whole-name patterns, where * stands
        /// for any run of characters and ? for one.
        /// </summary>
        public static List<string> GetPatternsToMatch(IEnumerable<string> entries)
        {
            // Escaping first keeps every other character literal, so only the escaped \* and \?
            // change: "*Secret*" becomes "^.*Secret.*$". Blank entries are dropped.
            return entries.Where(entry => !string.IsNullOrWhiteSpace(entry))
                .Select(entry => "^" + Regex.Escape(entry.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$")
                .ToList();
        }

        public static bool MatchesAny(string input, IEnumerable<string> patterns, bool ignoreCase)
        {
            var options = ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
            // A null input or an empty pattern list gives false.
            return input != null && patterns.Any(pattern => Regex.IsMatch(input, pattern, options));
        }

        public static List<string> GetMatchedCollection(IEnumerable<string> inputs, IEnumerable<string> patterns, bool ignoreCase)
        {
            // Keeps the matching inputs in their order, duplicates included.
            return inputs.Where(input => MatchesAny(input, patterns, ignoreCase)).ToList();
        }
    }
}
