/*
 * Turns backend config section and key names into what the settings window shows: a UI category
 * per section, which keys are hidden, a readable label, and bounds for numeric fields. Range picks
 * min and max from the Known table first, then from rules on the key name, then from the default
 * value; Step derives a notch size from that range's width, and Snap rounds to that notch and
 * clamps. TryParseTyped reads what was typed into a number box, and Matches applies the search
 * filter. No state changes after load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SummitWatch.Core
{
    // Display rules for the in-game settings window. Backends own their own section
    // names; everything here reads them and never writes back.
    public static class ConfigUi
    {
        // UI categories: how the window groups the backend's sections.
        public const string All = "All";
        public const string Detectors = "Detectors";
        public const string Thresholds = "Thresholds";
        public const string Protection = "Protection";   // guards and the shield
        public const string Cleanup = "Cleanup";
        public const string Host = "Host & kicks";
        public const string General = "General";

        /// <summary>
        /// Detector sections are this prefix plus a detector id, so "Detector.Flight" yields the id
        /// "Flight"; the check is ordinal and case-sensitive.
        /// </summary>
        public const string DetectorPrefix = "Detector.";

        public static bool IsDetector(string section)
        {
            return section != null && section.StartsWith(DetectorPrefix, StringComparison.Ordinal);
        }

        public static string DetectorId(string section)
        {
            // Non-detector and null sections give null rather than the whole name.
            return IsDetector(section) ? section.Substring(DetectorPrefix.Length) : null;
        }

        /// <summary>
        /// Category never returns All, so All exists only as the "show everything" choice in this
        /// list.
        /// </summary>
        public static readonly string[] Categories =
        {
            All, Detectors, Thresholds, Protection, Cleanup, Host, General,
        };

        /// <summary>
        /// Unlisted section names, and null, fall through to General.
        /// </summary>
        public static string Category(string section)
        {
            if (IsDetector(section)) return Detectors;
            switch (section)
            {
                case "Thresholds": return Thresholds;
                case "Shield":
                case "LagGuard": return Protection;
                case "FloodGuard":
                case "SpawnCleanup": return Cleanup;
                case "Kick":
                case "Blacklist":
                case "Trust": return Host;
                default: return General;
            }
        }

        public static bool Hidden(string section, string key)
        {
            // Managed from their own screens, not as raw text boxes.
            var full = section + "." + key;
            // Only these four exact section.key pairs are hidden; a null section yields ".key",
            // which matches none of them.
            return full == "General.TrustedPlayers" || full == "Trust.Players"
                || full == "General.PanelShortcut" || full == "Kick.PrisonCell";
        }

        /// <summary>
        /// Separators become spaces and keep the next letter's case, while camel-case boundaries
        /// lowercase it: "Max_Lines" gives "Max Lines", but "MaxLines" gives "Max lines".
        /// </summary>
        public static string Pretty(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var sb = new StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '.' || c == '_') { sb.Append(' '); continue; }
                // Word boundary: lower->upper, or the last upper of an acronym run
                // before a lowercase word ("IPThenPort" -> "IP then port").
                if (i > 0 && char.IsUpper(c)
                    && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1])))
                    && sb.Length > 0 && sb[sb.Length - 1] != ' ')
                {
                    // The check that the builder does not already end in a space stops a separator
                    // followed by a capital from producing a double space.
                    sb.Append(' ');
                    sb.Append(char.ToLowerInvariant(c));
                }
                else
                {
                    // Only the first character is forced to upper case; all others are copied
                    // unchanged.
                    sb.Append(i == 0 ? char.ToUpperInvariant(c) : c);
                }
            }
            return sb.ToString();
        }

        // Known limits where one exists; otherwise a defensive range.
        public static void Range(string section, string key, double defaultValue, bool isInt, out double min, out double max)
        {
            Span span;
            // Exact "Section.Key" entries take precedence over the name rules below.
            if (Known.TryGetValue(section + "." + key, out span))
            {
                min = span.Min;
                max = span.Max;
                return;
            }
            // Only non-integer settings with these names get 0 to 1; an integer "Cap" falls
            // through to the later rules.
            if (!isInt && (key == "Weight" || key == "Cap" || key == "Opacity"))
            {
                min = 0;
                max = 1;
                return;
            }
            // Any key containing "Percent" (case-sensitive) gets 0 to 99, whether it is an integer
            // or not.
            if (key.IndexOf("Percent", StringComparison.Ordinal) >= 0)
            {
                min = 0;
                max = 99;
                return;
            }
            min = 0;
            // Fallback min is always 0; default 25 gives max 100, default 1 gives 10, and default
            // -3 gives 12.
            max = Math.Max(Math.Abs(defaultValue) * 4, 10);
        }

        // Slider resolution and number box step. The wider the range, the coarser
        // the notch.
        public static double Step(double min, double max, bool isInt)
        {
            if (isInt) return 1;
            double span = max - min;
            // Range 0..1 steps 0.01, 0..99 steps 0.5, 0..200 steps 5.
            if (span <= 2) return 0.01;
            if (span <= 100) return 0.5;
            return 5;
        }

        // Clamp to the range, snap to grid.
        public static double Snap(double v, double min, double max, bool isInt)
        {
            double step = Step(min, max, isInt);
            // With step 0.01, 0.337 becomes 33.7, rounds to 34, and gives 0.34.
            v = Math.Round(v / step, MidpointRounding.AwayFromZero) * step;
            v = Math.Round(v, 4);                 // cut floating drift
            // Clamping comes after rounding, so a bound off the grid still holds: with max 99 and
            // step 5, 98 rounds to 100 and is clamped to 99.
            if (v < min) v = min;
            if (v > max) v = max;
            return v;
        }

        // What the user typed into the number box; false when nothing sensible came out.
        public static bool TryParseTyped(string text, bool isInt, out double v)
        {
            v = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // The invariant culture means a dot is always the decimal mark; NaN and infinities are
            // refused.
            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                || double.IsNaN(v) || double.IsInfinity(v)) return false;
            // Negatives become 0 and there is no upper bound here; integers round half away from
            // zero, so 2.5 becomes 3.
            if (v < 0) v = 0;
            if (isInt) v = Math.Round(v, MidpointRounding.AwayFromZero);
            return true;
        }

        public static bool Matches(string filter, params string[] texts)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            // Every space-separated term must occur, case-insensitively, in at least one text;
            // "lag pile" matches the texts "LagGuard" and "PileTrigger" together. Null texts are
            // skipped.
            foreach (var term in filter.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                bool hit = false;
                foreach (var text in texts)
                    if (text != null && text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                    { hit = true; break; }
                if (!hit) return false;
            }
            return true;
        }

        /// <summary>
        /// Inclusive min and max for one setting.
        /// </summary>
        struct Span
        {
            public double Min, Max;
            public Span(double min, double max) { Min = min; Max = max; }
        }

        /// <summary>
        /// Keys are compared ordinally, so case must match the backend exactly.
        /// </summary>
        static readonly Dictionary<string, Span> Known = new Dictionary<string, Span>(StringComparer.Ordinal)
        {
            { "Kick.FlightLockFlags", new Span(1, 3) },
            { "Kick.PrisonMinPercent", new Span(0, 99) },
            { "Kick.RejoinLimit", new Span(1, 20) },
            { "Overlay.MaxLines", new Span(1, 40) },
            { "Overlay.Opacity", new Span(0, 1) },
            { "LagGuard.ExplosionsPerSecond", new Span(1, 20) },
            { "LagGuard.PileTrigger", new Span(2, 100) },
            { "LagGuard.PileKeep", new Span(1, 50) },
            { "FloodGuard.Threshold", new Span(2, 100) },
            { "Shield.FlingRescueLookback", new Span(0, 30) },
        };
    }
}
