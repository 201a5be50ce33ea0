/*
 * Covers the ColdHeat detector, which names a scout whose own cold or heat bar stays at zero while
 * two nearby peers visibly suffer. A lobby script first shows it is off by default and on once the
 * settings file enables it. StatusPeerDetector is then fed one window per Observe call: time,
 * status, own change, own level, peer values and an exemption flag. Each status keeps its own run
 * of windows.
 */
using System.IO;
using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J16: a scout whose cold or heat never rises while the scouts beside them suffer (ColdHeat, off by default).
    public class ColdHeatTests
    {
        [Fact]
        public void ColdHeatIsOffUntilTheSettingsSwitchItOnThenNamesOnlyTheImmuneScout()
        {
            Lobby lobby = Lobby.Run("j16-coldheat.txt");
            Assert.False(lobby.Has("[ColdHeat]"), lobby.ToString());
            // Writing this ini-style section to summitwatch.cfg before the second run is what
            // turns the detector on.
            File.WriteAllText(Path.Combine(lobby.Dir, "BepInEx", "config", "summitwatch.cfg"), "[Detector.ColdHeat]\nEnabled = true\n");
            lobby.Again("j16-coldheat.txt");
            // Only Bob is named, and only once.
            Assert.Equal(1, lobby.Count("[ColdHeat]"));
            Assert.True(lobby.Has("log| Bob (actor 2, id 200) [ColdHeat] cold never rose while 2 scouts nearby were freezing"), lobby.ToString());
        }

        [Theory]
        [InlineData("Cold", 0.05f, 0f, false, 6, 1)]
        [InlineData("Hot", 0.05f, 0f, false, 6, 1)]
        [InlineData("Cold", 0.05f, 0f, false, 5, 0)]  // six windows in a row are needed
        [InlineData("Cold", 0.01f, 0f, false, 6, 0)]  // only one peer is visibly suffering
        [InlineData("Cold", 0.05f, 0.1f, false, 6, 0)] // their own bar isn't at zero
        [InlineData("Cold", 0.05f, 0f, true, 6, 0)]   // protected (a heat bar, a buff, ...)
        public void SixWindowsBesideTwoSufferingPeersAreNeeded(string status, float secondPeer, float level, bool exempt, int windows, int hits)
        {
            var d = new StatusPeerDetector();
            int found = 0;
            // Each call is one window, ten seconds apart. Six qualifying windows give one Hit and
            // five give none, so the Hit arrives on the sixth window of an unbroken run; otherwise
            // Observe returns null.
            for (int i = 0; i < windows; i++)
            {
                Hit h = d.Observe(i * 10, status, 0f, level, new[] { 0.05f, secondPeer }, exempt);
                if (h == null) continue;
                found++;
                // Every hit carries the detector name "ColdHeat" and a weight of 0.4.
                Assert.Equal(("ColdHeat", 0.4f), (h.Detector, h.Weight));
                // The wording follows the status: "Hot" gets overheating wording, "Cold" starts
                // with "cold never rose".
                Assert.StartsWith(status == "Hot" ? "hot never rose while 2 scouts nearby were overheating" : "cold never rose", h.Reason);
            }
            Assert.Equal(hits, found);
        }

        [Fact]
        public void ABrokenWindowStartsTheCountAgainForThatStatusOnly()
        {
            // One detector fed both statuses shows that Cold and Hot are counted separately.
            var d = new StatusPeerDetector();
            float[] peers = { 0.05f, 0.05f };
            for (int i = 0; i < 5; i++)
            {
                Assert.Null(d.Observe(i, "Cold", 0f, 0f, peers, false));
                Assert.Null(d.Observe(i, "Hot", 0f, 0f, peers, false));
            }
            // An own change of 0.01 breaks the Cold run on its sixth window, while Hot reaches its
            // sixth and hits. Cold then needs six fresh windows, 6 through 11, before it hits.
            Assert.Null(d.Observe(5, "Cold", 0.01f, 0f, peers, false)); // the bar moved
            Assert.NotNull(d.Observe(5, "Hot", 0f, 0f, peers, false));
            for (int i = 6; i < 11; i++) Assert.Null(d.Observe(i, "Cold", 0f, 0f, peers, false));
            Assert.NotNull(d.Observe(11, "Cold", 0f, 0f, peers, false));
        }
    }
}
