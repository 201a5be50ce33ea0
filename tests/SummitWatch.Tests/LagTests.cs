/*
 * Checks the explosion and lag-guard rules in two ways. Whole lobbies are run through the example
 * with Lobby, and their output is searched for exact substrings. ExplosionRules, StickCounter,
 * BurstLimiter, PileCap and LagReset are also called directly with small inputs whose results are
 * worked out by hand. Every scripted assertion passes the full output as its message, so a failure
 * shows the whole run.
 */
using System.Collections.Generic;
using SummitWatch.Core;
using Xunit;
using Vec = System.Numerics.Vector3;

namespace SummitWatch.Tests
{
    // J10 and J11: explosions logged, scored and capped; the pile cap and Clear lag.
    public class LagTests
    {
        [Fact]
        public void ExplosionsAreLoggedScoredNamedAndCapped()
        {
            Lobby lobby = Lobby.Run("blasts.txt");
            Assert.True(lobby.Has("log| Explosion: dynamite that Bob spawned from nowhere went off, near Bob (5 m)"), lobby.ToString());
            Assert.True(lobby.Has("log| Explosion: dynamite (its fuse ran on Carol's game), near Carol (2 m)"), lobby.ToString());
            Assert.True(lobby.Has("log| Explosion: dynamite set off by Bob, near Carol (2 m) (skipped on your screen)"), lobby.ToString());
            Assert.True(lobby.Has("[Explosion, PROOF] set off the same dynamite 2 times"), lobby.ToString());
            Assert.True(lobby.Has("log| Explosion: a rocket crash on Carol set off by Bob, near Carol (0 m) (skipped on your screen)"), lobby.ToString());
            Assert.True(lobby.Has("[Explosion, PROOF] made Carol explode"), lobby.ToString());
            Assert.True(lobby.Has("[ForeignExplosion] made someone else's Stew explode"), lobby.ToString());
            // Exact counts pin the totals: one overcooked-Stew line, one RocketExplodeRPC run and
            // eight RPC_Explode runs, alongside a lag-guard line reporting one skipped explosion.
            Assert.Equal(1, lobby.Count("Explosion: overcooked Stew"));
            Assert.Equal(1, lobby.Count("ran| RocketExplodeRPC"));
            // A scored line starts with the player's name and ids followed by '[', so this proves
            // Carol is never scored.
            Assert.False(lobby.Has("Carol (actor 3, id 300) ["), lobby.ToString());
            Assert.Equal(8, lobby.Count("ran| RPC_Explode"));
            Assert.True(lobby.Has("log| Lag guard: skipped 1 explosions on your screen (more than 3 a second)"), lobby.ToString());
        }

        [Fact]
        public void PilesAreCappedAndClearLagTakesTwoClicks()
        {
            Lobby host = Lobby.Run("piles.txt");
            Assert.True(host.Has("log| Lag guard: 20 spawned Apple piled up near you: kept the 10 nearest, switched 10 off on your screen"), host.ToString());
            Assert.Equal(1, host.Count("Cleared lag"));
            Assert.True(host.Has("log| Cleared lag: 10 piled-up items removed for everyone; saved messages of 1 suspected cheater cleared; memory freed (10x Apple)"), host.ToString());
            Assert.Equal(11, host.Count("net| destroy"));
            Assert.True(host.Has("net| remove saved RPCs of Bob (actor 2)"), host.ToString());
            Assert.False(host.Has("saved RPCs of Carol"), host.ToString());

            // Replacing the script's #client line with host 4 makes this side a client, and the
            // lag guard is switched off. Nothing is capped, and Clear lag only switches items off
            // locally, with no destroy or saved-RPC removal sent.
            Lobby client = Lobby.Run("piles.txt", client: 4, cfg: "[LagGuard]\nEnabled = false\n");
            Assert.False(client.Has("Lag guard:"), client.ToString());
            Assert.True(client.Has("log| Cleared lag: 10 piled-up items switched off on your screen; memory freed (10x Apple)"), client.ToString());
            Assert.False(client.Has("net| destroy") || client.Has("remove saved RPCs"), client.ToString());
        }

        // ------------------------------------------------------------ the rules

        [Theory]
        [InlineData(1, true, null, false)]
        [InlineData(1, false, "ForeignExplosion", false)]
        [InlineData(2, true, "Explosion", true)]
        public void DynamiteIsFlaggedWhenForeignOrSetOffTwice(int times, bool own, string detector, bool proof)
        {
            // The first argument is 5 in every row; the rest are times, own and weight. One blast
            // of your own gives no hit, one foreign blast gives a non-proof ForeignExplosion, and
            // a second blast gives a proof Explosion. h?.Detector turns no hit into null, so the
            // first row compares against null.
            Hit h = ExplosionRules.OnDynamite(5, times, own, 0.6f);
            Assert.Equal(detector, h?.Detector);
            if (h != null) Assert.Equal(proof, h.Proof);
        }

        [Fact]
        public void RocketsAndCookingAreFlaggedOnlyOnSomeoneElses()
        {
            Assert.Null(ExplosionRules.OnRocket(1, true, "Carol"));
            Assert.True(ExplosionRules.OnRocket(1, false, "Carol").Proof);
            Assert.Null(ExplosionRules.OnCooking(1, true, "Stew", 0.6f));
            Hit h = ExplosionRules.OnCooking(1, false, "Stew", 0.6f);
            Assert.Equal("ForeignExplosion", h.Detector);
            Assert.Equal(0.6f, h.Weight);
            // Note counts per value passed: 7, then 8, then 7 again give 1, 1 and 2.
            var sticks = new StickCounter();
            Assert.Equal(new[] { 1, 1, 2 }, new[] { sticks.Note(7), sticks.Note(8), sticks.Note(7) });
        }

        [Fact]
        public void TheBurstLimiterAllowsSoManyASecond()
        {
            // A one-second window over allowed calls fits the expected list. At 0.9 the calls at
            // 0, 0.1 and 0.2 still fill it; at 1.05 the one at 0 has aged out; at 1.08 it is full
            // again; by 1.15 the one at 0.1 has gone. The refusals at 0.3, 0.9 and 1.08 make
            // Skipped 3.
            var limit = new BurstLimiter(3);
            var allowed = new List<bool>();
            foreach (double t in new[] { 0, 0.1, 0.2, 0.3, 0.9, 1.05, 1.08, 1.15, 1.25 }) allowed.Add(limit.Allow(t));
            Assert.Equal(new[] { true, true, true, false, false, true, false, true, true }, allowed);
            Assert.Equal(3, limit.Skipped);
        }

        [Fact]
        public void ThePileCapHidesAllButTheNearestOnlyFromTheTrigger()
        {
            var distances = new List<float> { 5, 1, 4, 2, 3 };
            // Five items against a trigger of 6 hide nothing. At 5, the two nearest (distances 1
            // and 2, at indexes 1 and 3) stay and the rest are flagged, in input order.
            Assert.Equal(new bool[5], PileCap.Hide(distances, 6, 2));
            Assert.Equal(new[] { true, false, true, false, true }, PileCap.Hide(distances, 5, 2));
        }

        [Fact]
        public void ClearLagTakesTheHiddenAndFarthestOfEachCrowd()
        {
            var pile = new List<Vec>();
            for (int i = 0; i < 6; i++) pile.Add(new Vec(i, 0, 0));
            pile.Add(new Vec(100, 0, 0));
            var hidden = new List<bool> { false, true, false, false, false, false, false };
            // Six items lie 0 to 5 m out and one at 100 m. With 5, the hidden item at index 1 goes
            // first, then the farthest, indexes 4 and 5, leaving the three nearest; the 100 m one
            // stays. With 8, six items is no crowd, so even the hidden item is kept.
            bool[] remove = LagReset.Extras(pile, Vec.Zero, 5, 3, 10, hidden);
            Assert.Equal(new[] { false, true, false, false, true, true, false }, remove);
            Assert.Equal(new bool[7], LagReset.Extras(pile, Vec.Zero, 8, 3, 10, hidden));
            Assert.Equal("Cleared lag: no piles found; memory freed", LagReset.Summary(true, 0, 0, 0));
            Assert.Equal("Cleared lag: 1 piled-up item and 2 spawned objects switched off on your screen; " +
                "saved messages of 2 suspected cheaters cleared; memory freed", LagReset.Summary(false, 1, 2, 2));
        }
    }
}
