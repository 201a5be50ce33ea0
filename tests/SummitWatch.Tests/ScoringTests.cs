/*
 * Checks the suspicion score end to end and in parts. A scripted lobby is checked for its overlay
 * percentages and toasts. PlayerScore is then evaluated with per-detector caps and a half-life,
 * followed by the band thresholds and mod floors. Last comes HitGate, which holds, mutes or halves
 * hits before they reach the score.
 */
using System.Linq;
using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J4: the % from the evidence, the 59% hold, CONFIRMED, the band toasts; the gate hits pass through first.
    public class ScoringTests
    {
        [Fact]
        public void OneKindIsHeldAt59ASecondLiftsItToLikelyAndProofConfirms()
        {
            Lobby lobby = Lobby.Run("j4-score.txt");
            string[] shown = lobby.Lines.Where(l => l.StartsWith("gui| label: ") && l.EndsWith("%")).ToArray();
            // Substring(12) strips the 12-character "gui| label: " prefix, leaving only the
            // percent labels in the order the overlay drew them.
            Assert.Equal(new[] { "59%", "0%", "0%", "80%", "15%", "0%", "15%", "0%", "7%", "0%" }, shown.Select(l => l.Substring(12)));
            Assert.True(lobby.Has("gui| box: Summit Watch: Bob is 80% likely griefing"), lobby.ToString());
            // A count of 1 means the move to Likely is logged a single time for Bob.
            Assert.Equal(1, lobby.Count("log| Bob reached Likely (80%)"));
            Assert.True(lobby.Has("log| Bob reached Confirmed"), lobby.ToString());
            Assert.True(lobby.Has("gui| box: Summit Watch: Bob CONFIRMED cheating"), lobby.ToString());
            Assert.True(lobby.Has("log| Dan (actor 4, id 400) [Noclip] moved through solid terrain (2.0 m) | w=0.15"), lobby.ToString());
            Assert.False(lobby.Has("Carol reached"), lobby.ToString());
        }

        /// <summary>
        /// Builds a Hit whose reason is made from the detector name, with an empty fourth field, a
        /// time that defaults to 0, and no proof unless asked.
        /// </summary>
        private static Hit H(string det, float w, double t = 0, bool proof = false) => new Hit(det, w, det + " reason", "", t, proof);
        /// <summary>
        /// Per-detector cap: Speed stops at 0.6 and every other detector at 0.85, so four Speed
        /// hits of 0.3 (1.2 in all) are expected to report Score 0.6.
        /// </summary>
        private static float Cap(string id) => id == "Speed" ? 0.6f : 0.85f;

        [Fact]
        public void TheHoldNeedsASecondFamilyPastItsFloorAndTheFirstProofStays()
        {
            var score = new PlayerScore();
            for (int i = 0; i < 4; i++) score.Add(H("Speed", 0.3f));
            score.Add(H("Teleport", 0.35f));  // same family as Speed
            score.Add(H("Hunger", 0.1f));     // another family, below the floor
            // Evaluated at time 0 with a 180 s half-life. Speed and Teleport share a family and
            // Hunger's 0.1 is below the floor, so no second family counts and the percent is held
            // at 59 with NeedsCorroboration set.
            ScoreResult r = score.Evaluate(0, 180, Cap);
            Assert.Equal((59, true, Band.Watch), (r.Percent, r.NeedsCorroboration, r.Band));
            Assert.Equal(new[] { "Speed", "Teleport", "Hunger" }, r.Detectors.Select(d => d.Detector));
            Assert.Equal((4, 0.6f), (r.Detectors[0].Count, r.Detectors[0].Score));

            // Stamina at 0.5 supplies a second family past its floor, which lifts the hold; the
            // test expects 88 and Likely.
            score.Add(H("Stamina", 0.5f));
            r = score.Evaluate(0, 180, Cap);
            Assert.Equal((88, false, Band.Likely), (r.Percent, r.NeedsCorroboration, r.Band));

            Hit first = H("Puppeteer", 1f, 1, true);
            score.Add(first);
            score.Add(H("HostKick", 1f, 2, true));
            // Two proof hits, at t=1 and t=2, confirm the player. The percent is expected to stay
            // 88, and ProofHit must be the same object as the earlier proof hit, not the later
            // one.
            r = score.Evaluate(2, 180, Cap);
            Assert.Equal((true, Band.Confirmed, 88), (r.Confirmed, r.Band, r.Percent));
            Assert.Same(first, r.ProofHit);
        }

        [Theory]
        [InlineData(0.5f, 0, 0.3f, 30)]    // a detector alone stops at its cap
        [InlineData(0.5f, 180, 1f, 25)]    // one half-life later it counts half
        [InlineData(0.5f, 1801, 1f, 0)]    // past ten half-lives it no longer counts
        public void EvidenceFadesAndIsCapped(float weight, double age, float cap, int percent)
        {
            var score = new PlayerScore();
            score.Add(H("Flight", weight));
            // Weight 0.5 with cap 0.3 at age 0 gives 30. At age 180, one half-life, with cap 1 the
            // 0.5 halves to 0.25, so 25. At 1801 s, past 10 × 180 = 1800, the hit counts for
            // nothing.
            Assert.Equal(percent, score.Evaluate(age, 180, _ => cap).Percent);
        }

        /// <summary>
        /// Boundaries: 24 is Clean, 25 Watch, 60 Likely and 90 VeryLikely; a confirmed player is
        /// Confirmed whatever the percent, here 10.
        /// </summary>
        [Theory]
        [InlineData(24, false, Band.Clean)]
        [InlineData(25, false, Band.Watch)]
        [InlineData(60, false, Band.Likely)]
        [InlineData(90, false, Band.VeryLikely)]
        [InlineData(10, true, Band.Confirmed)]
        public void BandsStartAt25_60_90(int percent, bool confirmed, Band band)
            => Assert.Equal(band, Scoring.BandFor(percent, confirmed));

        [Theory]
        [InlineData(30, false, 90, 90, Band.VeryLikely)]
        [InlineData(70, false, 50, 70, Band.Likely)]      // never lowers
        [InlineData(30, false, 120, 99, Band.VeryLikely)]
        [InlineData(30, true, 90, 30, Band.Confirmed)]     // CONFIRMED stays as it is
        public void AModFloorRaisesTheScore(int percent, bool confirmed, int floor, int shown, Band band)
        {
            // The band starts from the original percent, so the expected band shows ApplyFloor
            // recomputing it. A starting 30 rises to 90, a floor of 120 is cut to 99, 70 is not
            // lowered to 50, and a confirmed 30 keeps both its percent and its band.
            var r = new ScoreResult { Percent = percent, Confirmed = confirmed, NeedsCorroboration = true, Band = Scoring.BandFor(percent, confirmed) };
            Scoring.ApplyFloor(r, floor, "Mod");
            Assert.Equal((shown, band), (r.Percent, r.Band));
        }

        [Fact]
        public void TheGateHoldsHitsDropsThoseInAMutedSpanAndHalvesLaggingOnes()
        {
            // With this gate a hit at t=0 is still held at 1.4 and released by 1.6. A hit offered
            // as lagging (true) comes out at half weight, 0.4 becoming 0.2.
            var gate = new HitGate(1.5, 1.5, 10);
            gate.Offer(H("Speed", 0.4f, 0), false);
            Assert.Empty(gate.Release(1.4));
            Assert.Equal(0.4f, gate.Release(1.6).Single().Weight);
            gate.Offer(H("Speed", 0.4f, 5), true);
            Assert.Equal(0.2f, gate.Release(7).Single().Weight);

            // Muting at 20 drops hits at 18.6 and 29.9 but keeps 18.4 and 30.1, so the muted span
            // starts just before the mute time and runs about 10 s after it.
            gate.Mute(20);
            foreach (double t in new[] { 18.4, 18.6, 29.9, 30.1 }) gate.Offer(H("Teleport", 0.35f, t), false);
            Assert.Equal(new[] { 18.4, 30.1 }, gate.Release(40).Select(h => h.Time));
        }
    }
}
