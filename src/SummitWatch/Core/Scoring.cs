using System;
using System.Collections.Generic;

namespace SummitWatch.Core
{
    // One detector signal.
    public sealed class Hit
    {
        public string Detector;
        public float Weight;
        public string Reason;
        public string Raw;       // raw detail line
        public double Time;      // stamped at arrival time
        public bool Proof;       // hard evidence: confirms cheating outright, skips fading and caps

        // Creates one detector hit with its reason detail and arrival time.
        public Hit(string detector, float weight, string reason, string raw, double time, bool proof = false)
        {
            Detector = detector;
            Weight = weight;
            Reason = reason;
            Raw = raw;
            Time = time;
            Proof = proof;
        }
    }

    // One detector's contribution to a player's score.
    public sealed class DetectorScore
    {
        public string Detector;
        public float Score;      // detector score 0..1
        public int Count;        // non-proof signals inside the window
        public Hit Latest;
    }

    // Evidence behind one player's percentage.
    public sealed class ScoreResult
    {
        public int Percent;
        public bool Confirmed;
        public Band Band;
        public Hit ProofHit;                               // set when Confirmed
        public bool NeedsCorroboration;
        public int ModFloor;
        public string FloorMod;
        public List<DetectorScore> Detectors = new List<DetectorScore>();
    }

    // Turns accumulated weights into the displayed percentage.
    public static class Scoring
    {
        // Halves the weight once per half-life of age.
        public static float Fade(float weight, double age, double halfLife)
        {
            if (age <= 0) return weight;
            // With a zero or negative half-life, any positive age fades the weight away
            // completely.
            if (halfLife <= 0) return 0;
            // Weight 0.4 at age 2 with half-life 1 gives 0.4 * 0.25 = 0.1.
            return (float)(weight * Math.Pow(0.5, age / halfLife));
        }

        // Combines one detector's faded signals with saturation and the per-detector cap
        public static float CombineDetector(IEnumerable<float> faded, float cap)
        {
            // Signals 0.5 and 0.5 combine to 0.75, and a cap of 0.6 lowers that to 0.6. The cap is
            // clamped to 0..1 as well.
            return Math.Min(Clamp01(cap), CombineOverall(faded));
        }

        // Combines all detector values into one saturating score
        public static float CombineOverall(IEnumerable<float> scores)
        {
            double remaining = 1;
            // Each value removes its share of what is left. For example, 0.5 and 0.4 give 1 - 0.5
            // * 0.6 = 0.7. An empty input gives 0.
            foreach (var s in scores) remaining *= 1 - Clamp01(s);
            return (float)(1 - remaining);
        }

        // Rounds the normalized score to a 0 through 99 display value.
        public static int ToPercent(float score)
        {
            // 0.995 rounds to 100 and is shown as 99. Only Confirmed stands above 99.
            int p = (int)Math.Round(Clamp01(score) * 100, MidpointRounding.AwayFromZero);
            return p > 99 ? 99 : p;
        }

        // Maps a display percentage and proof result to the shared severity band.
        public static Band BandFor(int percent, bool confirmed)
        {
            if (confirmed) return Band.Confirmed;
            if (percent < 25) return Band.Clean;
            if (percent < 60) return Band.Watch;
            if (percent < 90) return Band.Likely;
            return Band.VeryLikely;
        }

        // Raises a non-confirmed score to a conservative floor for a bypassing mod, capped at 99 percent
        public static void ApplyFloor(ScoreResult result, int floor, string mod)
        {
            if (result == null || result.Confirmed || floor <= 0) return;
            if (floor > 99) floor = 99;
            // A floor only raises the percentage. An equal floor still records the mod and clears
            // the corroboration flag.
            if (floor < result.Percent) return;
            result.Percent = floor;
            result.ModFloor = floor;
            result.FloorMod = mod;
            // A mod floor is not subject to the single-kind 59% cap.
            result.NeedsCorroboration = false;
            result.Band = BandFor(result.Percent, false);
        }

        // Clamps a score input to the useful 0 through 1 range.
        private static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
    }

    // One player's signal history.
    public sealed class PlayerScore
    {
        private const int MaxHits = 5000;
        private const float MinFaded = 0.001f;

        // Detector score a kind needs to count toward corroboration.
        private const float CorroborationFloor = 0.2f;

        // Display ceiling while only one detector kind is past the floor.
        private const int SingleKindMaxPercent = 59;

        private readonly List<Hit> _hits = new List<Hit>();
        public IReadOnlyList<Hit> Hits { get { return _hits; } }

        // earliest proof hit: neither fading nor the corroboration cap touch it
        public Hit ProofHit { get; private set; }

        // Stores one detector hit and retains the first proof hit for permanent confirmation.
        public void Add(Hit h)
        {
            if (h.Proof && ProofHit == null) ProofHit = h;
            _hits.Add(h);
            // The oldest hit is dropped first. ProofHit is kept separately, so confirmation
            // survives this pruning.
            if (_hits.Count > MaxHits) _hits.RemoveAt(0);
        }

        // signals older than 10 half-lives cannot move the score by a percent
        public ScoreResult Evaluate(double now, double halfLife, Func<string, float> capFor)
        {
            var pooled = new Dictionary<string, List<float>>();
            var byDet = new Dictionary<string, DetectorScore>();
            // 0.5^10 is about 0.001, so weight 1 at that age is below MinFaded. With half-life 0,
            // only hits stamped exactly now survive.
            double cutoff = halfLife > 0 ? now - halfLife * 10 : now;
            for (int i = _hits.Count - 1; i >= 0; i--)
            {
                var h = _hits[i];
                // This break relies on hits being added in non-decreasing time order.
                if (h.Time < cutoff) break; // newest first, anything older is irrelevant
                if (h.Proof) continue;
                float w = Scoring.Fade(h.Weight, now - h.Time, halfLife);
                // MinFaded stops very old signals from each adding a tiny amount.
                if (w < MinFaded) continue;
                List<float> list;
                if (!pooled.TryGetValue(h.Detector, out list))
                {
                    list = new List<float>();
                    pooled[h.Detector] = list;
                    // Iteration runs newest first, so the first hit seen for a detector is its
                    // latest.
                    byDet[h.Detector] = new DetectorScore { Detector = h.Detector, Latest = h };
                }
                list.Add(w);
                byDet[h.Detector].Count++;
            }
            var result = new ScoreResult();
            var overall = new List<float>();
            foreach (var kv in byDet)
            {
                kv.Value.Score = Scoring.CombineDetector(pooled[kv.Key], capFor(kv.Key));
                result.Detectors.Add(kv.Value);
                overall.Add(kv.Value.Score);
            }
            result.Detectors.Sort(delegate(DetectorScore x, DetectorScore y) { return y.Score.CompareTo(x.Score); });
            result.Percent = Scoring.ToPercent(Scoring.CombineOverall(overall));
            result.Confirmed = ProofHit != null;
            // corroboration rule: without a second detector kind past its floor
            // the display cannot pass 59%
            var kinds = new HashSet<string>();
            foreach (var d in result.Detectors)
                if (d.Score >= CorroborationFloor) kinds.Add(DetectorIds.Family(d.Detector));
            // For example, one kind at 0.8 would show 80% but is held at 59.
            if (!result.Confirmed && kinds.Count < 2 && result.Percent > SingleKindMaxPercent)
            {
                result.Percent = SingleKindMaxPercent;
                result.NeedsCorroboration = true;
            }
            result.ProofHit = ProofHit;
            result.Band = Scoring.BandFor(result.Percent, result.Confirmed);
            return result;
        }
    }
}
