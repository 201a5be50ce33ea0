/*
 * Tests the four voice detectors. A replayed lobby checks that each scout's pattern is logged once
 * and ordinary speakers get nothing. VoiceAnalysis.ToBlocks is checked for 20 ms blocks of level
 * and clipping. Each detector is then fed a synthetic level sequence, one 20 ms block per step,
 * and must fire on its own pattern only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J5: the voice detectors on each scout's decoded voice, from the example and block by block.
    public class VoiceDetectorTests
    {
        [Fact]
        public void ReplayedLoudSteadyAndNonstopVoicesAreEvidenceOrdinarySpeechIsNot()
        {
            Lobby lobby = Lobby.Run("j5-voice.txt");
            foreach (string line in new[] { "Bob (actor 2, id 200) [Replay] played the same 3.0 s clip again (2x)",
                         "Carol (actor 3, id 300) [Earrape]", "Dan (actor 4, id 400) [NotSpeech]", "Eve (actor 5, id 500) [Nonstop]" })
                Assert.Equal(1, lobby.Count("log| " + line));
            Assert.DoesNotContain(lobby.Lines, l => l.StartsWith("log| Fay (actor") || l.StartsWith("log| Gus (actor"));
        }

        [Fact]
        public void FramesSplitInto20MsBlocksOfLevelAndClipping()
        {
            // At 48000 Hz, 960 samples make one 20 ms block starting at the given 5 s. Silence
            // reads -120 dB with no clipping, and a full-scale square reads 0 dB and fully
            // clipped. Stereo frames of +0.5 and -0.5 cancel to silence once the channels are
            // mixed.
            VoiceBlock One(float[] frame, int channels = 1) => VoiceAnalysis.ToBlocks(frame, channels, 48000, 5).Single();
            Assert.Equal((-120f, 0f), (One(new float[960]).Db, One(new float[960]).ClipFraction));
            VoiceBlock square = One(Enumerable.Range(0, 960).Select(i => i % 2 == 0 ? 1f : -1f).ToArray());
            Assert.Equal((0f, 1f), (square.Db, square.ClipFraction));
            Assert.Equal(-120f, One(Enumerable.Range(0, 1920).Select(i => i % 2 == 0 ? 0.5f : -0.5f).ToArray(), 2).Db);
            // A trailing 479 samples are dropped, while 480, half a block, become a second block
            // 0.02 s later.
            Assert.Single(VoiceAnalysis.ToBlocks(new float[960 + 479], 1, 48000, 5));
            Assert.Equal(new[] { 5, 5.02 }, VoiceAnalysis.ToBlocks(new float[960 + 480], 1, 48000, 5).Select(b => b.Time));
        }

        // A clip's level: syllables over a slower swell, always above the active level.
        private static float Clip(int i) => -25f + 12f * (float)Math.Sin(i * 0.3) + 5f * (float)Math.Sin(i * 0.05);

        // Two plays of `first` and `second` blocks with a 0.4 s pause; then a pause, or nothing more (Tick closes it).
        private static Func<int, float?> Twice(int first, int second, Func<int, float> level, bool pauseAfter = true)
            => i => i < first ? level(i) : i < first + 20 ? -120f : i < first + 20 + second ? level(i - first - 20)
                : pauseAfter ? -120f : (float?)null;

        /// <summary>
        /// Packs a case in the theory's parameter order; clip is the clip fraction given to loud
        /// blocks.
        /// </summary>
        private static object[] Case(string name, Func<IVoiceDetector> make, int blocks, Func<int, float?> db, int hits, string reason = "",
            float clip = 0)
            => new object[] { name, make, blocks, db, clip, hits, reason };

        /// <summary>
        /// Block i sits at i × 0.02 s, so 100 blocks are 2 s, 450 are 9 s and 1550 are 31 s. A
        /// replay fires only when the second play matches the first: a longer second play, a 1 s
        /// clip or a flat hum gives nothing. 2.4 s of clipping is earrape, but isolated clipped
        /// clicks are not. Nonstop is broken by a pause of 200 blocks, 4 s.
        /// </summary>
        public static IEnumerable<object[]> Cases => new[]
        {
            Case("replay: the same 2 s clip again", () => new ReplayDetector(), 260, Twice(100, 100, Clip), 1, "played the same 2.0 s clip again (2x)"),
            Case("replay: then the voice stops", () => new ReplayDetector(), 260, Twice(100, 100, Clip, false), 1, "2.0 s clip"),
            Case("replay: a longer clip", () => new ReplayDetector(), 280, Twice(100, 140, Clip), 0),
            Case("replay: a 1 s clip again", () => new ReplayDetector(), 160, Twice(50, 50, Clip), 0),
            Case("replay: a hum again", () => new ReplayDetector(), 260, Twice(100, 100, i => -20f), 0),
            Case("earrape: 2.4 s of clipping", () => new EarrapeDetector(), 120, i => 0f, 1, "clipping-loud", 1),
            Case("earrape: a click every 0.2 s", () => new EarrapeDetector(), 300, i => i % 10 == 0 ? 0f : -30f, 0, "", 1),
            Case("notspeech: a steady tone for 9 s", () => new NotSpeechDetector(), 450, i => -20f, 1, "8 s of audio with no speech rhythm"),
            Case("notspeech: rises and falls", () => new NotSpeechDetector(), 450, i => i / 25 % 2 == 0 ? -20f : -40f, 0),
            Case("notspeech: half the time quiet", () => new NotSpeechDetector(), 450, i => i % 10 < 5 ? -20f : -120f, 0),
            Case("nonstop: talks 31 s", () => new NonstopDetector(), 1550, i => Clip(i), 1, "mic never paused for 30 s"),
            Case("nonstop: talks 31 s with a 4 s pause", () => new NonstopDetector(), 1550, i => i >= 500 && i < 700 ? -120f : Clip(i), 0),
        };

        [Theory]
        [MemberData(nameof(Cases))]
        public void EachVoiceDetectorFiresOnItsPatternOnly(string name, Func<IVoiceDetector> make, int blocks, Func<int, float?> db, float clip,
            int hits, string reason)
        {
            IVoiceDetector d = make();
            var found = new List<Hit>();
            for (int i = 0; i < blocks; i++)
            {
                // A null level means the voice stopped, so no block is sent and the detector must
                // close the clip on Tick.
                float? level = db(i);
                if (level == null) continue;
                // Only blocks at -3 dB or louder carry the case's clip fraction.
                found.Add(d.Observe(new VoiceBlock { Time = i * 0.02, Db = level.Value, ClipFraction = level.Value >= -3f ? clip : 0 }));
            }
            // Ticking one second after the last block lets a detector finish what is still open.
            // The null results are then dropped, and at most one hit is expected.
            found.Add(d.Tick(blocks * 0.02 + 1));
            found.RemoveAll(h => h == null);
            Assert.True(hits == found.Count, $"{name}: {found.Count} hits");
            if (hits > 0) Assert.Contains(reason, found.Single().Reason);
        }
    }
}
