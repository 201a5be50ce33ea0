/*
 * Renders one player's evaluated score and hit history as plain text: a header line, a status
 * line, an optional per-detector evidence list, then every offense newest first. Names and ids
 * pass through WarningText before they are appended. Detector display names and reliability tags
 * come from DetectorIds in both lists. The caller supplies clockOf, which turns each hit's time
 * into its printed timestamp.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SummitWatch.Core
{
    // Builds the plain-text report for one player.
    public static class ReportText
    {
        public static string Build(string playerName, string userId, int actor,
            ScoreResult result, IReadOnlyList<Hit> hits, Func<double, string> clockOf)
        {
            var text = new StringBuilder();
            string name = WarningText.SanitizeName(playerName);
            // A null or empty userId drops the id part, so the header reads "(actor 7)" rather
            // than "(id ..., actor 7)".
            string peer = string.IsNullOrEmpty(userId) ? "" : "id " + WarningText.Sanitize(userId) + ", ";
            text.Append("Summit Watch report: ").Append(name)
                .Append(" (").Append(peer).Append("actor ").Append(actor).Append(")\n");
            if (result.Confirmed)
                text.Append("Status: CONFIRMED cheating\n");
            else
                text.Append("Status: ").Append(result.Percent).Append("% likely griefing (")
                    .Append(result.Band).Append(")\n");
            if (result.Confirmed || result.Detectors.Count > 0)
            {
                text.Append("Evidence by detector:\n");
                if (result.Confirmed)
                    text.Append("- [Proof] ").Append(DetectorIds.DisplayName(result.ProofHit.Detector))
                        .Append(": ").Append(result.ProofHit.Reason).Append('\n');
                // Detector scores are 0..1 and print as rounded whole percents, e.g. 0.456 becomes
                // 46%; the xN suffix appears only when more than one non-proof signal of that
                // detector is in the window.
                foreach (var d in result.Detectors)
                    text.Append("- [").Append(DetectorIds.Reliability(d.Detector)).Append("] ")
                        .Append(DetectorIds.DisplayName(d.Detector)).Append(' ')
                        .Append((int)Math.Round(d.Score * 100)).Append('%')
                        .Append(d.Count > 1 ? " x" + d.Count : "")
                        .Append(": ").Append(d.Latest.Reason).Append('\n');
            }
            if (hits.Count == 0)
            {
                text.Append("Offenses: none");
                return text.ToString();
            }
            text.Append("Offenses (").Append(hits.Count).Append(", newest first):");
            // Walks the list from its last element back, so with hits kept in arrival order the
            // newest prints first; each entry starts with its own newline, so the text never ends
            // with one.
            for (int i = hits.Count - 1; i >= 0; i--)
            {
                var h = hits[i];
                text.Append('\n')
                    .Append(clockOf(h.Time)).Append("  [")
                    .Append(DetectorIds.Reliability(h.Detector)).Append("] ")
                    .Append(DetectorIds.DisplayName(h.Detector))
                    .Append(h.Proof ? " (PROOF)" : "").Append(": ").Append(h.Reason);
            }
            return text.ToString();
        }
    }
}
