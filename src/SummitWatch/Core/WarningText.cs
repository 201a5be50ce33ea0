using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SummitWatch.Core
{
    /// <summary>
    /// Makes the text the mod puts on screen and sends over the network safe to show.
    /// Game state never decides whether this runs. Every warning and every name goes
    /// through it, because a modded player could otherwise carry Unity rich text, a
    /// huge string, or a name that pretends to be UI.
    /// </summary>
    public static class WarningText
    {
        public const string Prefix = "[Summit Watch] ";
        public const int MaxLength = 200;
        public const int MaxNameLength = 32;

        /// <summary>
        /// Removes whole tags only. Stray brackets that remain are dropped character by character
        /// in Clean.
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^>]*>", RegexOptions.Compiled);
        private static readonly Regex Spaces = new Regex("\\s+", RegexOptions.Compiled);

        /// <summary>Strips rich text and control characters and caps the length.</summary>
        public static string Sanitize(string text)
        {
            return Clean(text, MaxLength);
        }

        public static string SanitizeName(string name)
        {
            string clean = Clean(name, MaxNameLength);
            // An empty or all-markup name gets a placeholder, so a line never opens with a blank.
            return clean.Length == 0 ? "Unknown scout" : clean;
        }

        /// <summary>Builds the one line a scout hears about a player.</summary>
        public static string Compose(string playerName, ScoreResult result)
        {
            string who = SanitizeName(playerName);
            string line;
            if (result.Confirmed && result.ProofHit != null)
            {
                line = who + " CONFIRMED cheating: " + result.ProofHit.Reason + ".";
            }
            else
            {
                List<string> reasons = new List<string>();
                // Takes at most two detector reasons, in list order.
                for (int i = 0; i < result.Detectors.Count && reasons.Count < 2; i += 1)
                {
                    reasons.Add(result.Detectors[i].Latest.Reason);
                }
                line = who + " is " + result.Percent + "% likely griefing" +
                       (reasons.Count == 0 ? "." : ": " + string.Join("; ", reasons.ToArray()) + ".");
            }
            // The whole line is cleaned again, because reason text reaches this point unsanitized.
            return Sanitize(Prefix + line);
        }

        private static string Clean(string text, int max)
        {
            if (text == null || text.Length == 0) { return ""; }

            string value = Tags.Replace(text, "");

            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Drops brackets left by an unclosed tag, and every backslash.
                if (c == '<' || c == '>' || c == '\\') { continue; }
                // Control characters become spaces, which then collapse with other whitespace
                // below.
                sb.Append(char.IsControl(c) ? ' ' : c);
            }

            value = Spaces.Replace(sb.ToString(), " ").Trim();
            // The result is exactly max long including the dots. At 200, that is 197 characters
            // plus "...".
            if (value.Length > max) { return value.Substring(0, max - 3) + "..."; }
            return value;
        }
    }
}
