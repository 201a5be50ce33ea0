/*
 * Checks the RPC rules. A scripted lobby must score each of Bob's cheating calls under its
 * detector and leave Carol's fair ones alone. NetRules and ForceSpamDetector are also fed
 * hand-built RpcFacts, with one setup flag switched per row.
 */
using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J6: the RPC rules, through the example and on NetRules and ForceSpamDetector.
    public class RpcRulesTests
    {
        /// <summary>
        /// Each expected hit must appear on a log line with Bob's prefix; the substrings carry the
        /// detector, PROOF where it applies, and the start of the reason.
        /// </summary>
        [Fact]
        public void CheatingRpcsAreScoredAndFairOnesAreNot()
        {
            Lobby lobby = Lobby.Run("rules.txt");
            foreach (string hit in new[]
            {
                "[Puppeteer, PROOF] made Carol die", "[HostKick, PROOF] tried to kick Carol", "[ForceWin, PROOF] forced the run",
                "[HugeForce] shoved Carol with an impossible force (900", "[HugeForce] kicked Carol with an impossible kick (force 150",
                "[ForeignRevive] revived Carol", "[SpawnRequest] asked the host to spawn a Rope", "[HostTimer] changed the run timer",
                "[ForceSpam] shoved Carol 5 times", "[SuperJump] jumped 5 m high", "[SelfWarp] teleported themselves 38 m",
                "[ItemSpawn] spawned a Rope",
            })
                Assert.True(lobby.Has("log| Bob (actor 2, id 200) " + hit), hit + "\n" + lobby);
            // The timer change sent before the server clock ran was stale: it ran, unscored.
            Assert.Equal(2, lobby.Count("ran| RPC_SyncTime on You"));
            Assert.Equal(1, lobby.Count("[HostTimer]"));
            // Carol's hard push, fair kick and equipped item count for nothing.
            Assert.False(lobby.Has("Carol (actor 3, id 300) ["), lobby.ToString());
        }

        // Bob acting on Carol's scout ("own": on his); setup may name a flag of RpcFacts to set (TargetIsCharacter: to clear).
        private static RpcFacts Facts(string method, string setup)
        {
            object f = new RpcFacts { Method = method, SenderActor = 2, TargetOwnerActor = setup == "own" ? 2 : 3, TargetIsCharacter = true, TargetName = "Carol" };
            // GetField returns null for setups that name no field, such as own, other or an empty
            // string, so nothing is set. TargetIsCharacter is set false, and any other named flag
            // is set true. Holding the facts as object lets SetValue change them in place even if
            // RpcFacts is a value type.
            typeof(RpcFacts).GetField(setup)?.SetValue(f, setup != "TargetIsCharacter");
            return (RpcFacts)f;
        }

        [Theory]
        [InlineData("RPCA_Die", "", "Puppeteer")]
        [InlineData("RPCA_Die", "SenderIsHost", null)]
        [InlineData("RPCA_Die", "own", null)]
        [InlineData("RPCA_Die", "TargetIsCharacter", null)]
        [InlineData("RPCA_Die", "CannibalismPossible", null)]
        [InlineData("WarpPlayerRPC", "SenderOwnsThrownWarpItemOfTarget", null)]
        [InlineData("RPCA_AddForceToBodyPart", "", null)]
        [InlineData("RPC_GetKicked", "", "HostKick")]
        [InlineData("RPC_GetKicked", "SenderIsHost", null)]
        [InlineData("RPC_GetKicked", "SenderWasHostRecently", null)]
        [InlineData("RPC_SyncTime", "", "HostTimer")]
        [InlineData("RPCEndGame_ForceWin", "SenderIsHost", "ForceWin")]
        public void ProofAndHostOnlyRules(string method, string setup, string detector)
        {
            RpcFacts f = Facts(method, setup);
            // The first rule to return a hit wins, in this order. Rows expect no hit from any rule
            // when the sender is host, acts on their own scout or a non-character, or has an
            // excuse flag set.
            Hit hit = NetRules.Puppeteer(in f) ?? NetRules.HostOnly(in f, 0.6f) ?? NetRules.NeverSent(in f);
            Assert.Equal(detector, hit?.Detector);
            // Every one of these hits is proof except HostTimer.
            if (hit != null) Assert.Equal(detector != "HostTimer", hit.Proof);
        }

        [Theory]
        [InlineData("RPCA_AddForceToBodyPart", "", 501f, 0f, "impossible force (501")]
        [InlineData("RPCA_AddForceToBodyPart", "", 500f, 0f, null)]
        [InlineData("RPCA_AddForceToBodyPart", "", float.NaN, 0f, "impossible force (NaN")]
        [InlineData("RPCA_AddForceToBodyPart", "SenderHoldingRescueHook", 900f, 0f, null)]
        [InlineData("RPCA_AddForceToBodyPart", "TargetHeldByCreature", 900f, 0f, null)]
        [InlineData("RPCA_AddForceToBodyPart", "SenderIsHost", 900f, 0f, null)]
        [InlineData("RPCA_AddForceAtPosition", "", 20001f, 0f, "impossible force (20001")]
        [InlineData("RPCA_Fall", "", 0f, 31f, "down for 31 s")]
        [InlineData("RPCA_AddForceAtPosition", "IsKick", 101f, 0f, "impossible kick (force 101")]
        [InlineData("RPCA_Fall", "IsKick", 0f, 4f, "kicked Carol down for 4 s")]
        [InlineData("RPCA_AddForceAtPosition", "IsKick", 20f, 0f, null)]
        public void HugeForceKnowsTheGamesLimits(string method, string setup, float force, float fall, string says)
        {
            // The limits traced here: a body-part force of 500 passes, while 501 or NaN fails. A
            // positional force fails at 20001, and a 31 s fall fails. With IsKick, a force of 101
            // or a 4 s fall fails while 20 passes. Holding a rescue hook, being held by a creature
            // or being host excuses the force.
            RpcFacts f = Facts(method, setup);
            f.ForceMagnitude = force;
            f.FallSeconds = fall;
            Hit hit = NetRules.ImpossibleForce(in f, 0.7f);
            if (says == null) Assert.Null(hit);
            else Assert.Contains(says, hit.Reason);
            // A fair kick landed from too far away.
            f.SenderDistance = 4f;
            if (setup == "IsKick" && says == null) Assert.Contains("from 4 m away", NetRules.ImpossibleForce(in f, 0.7f).Reason);
        }

        [Theory]
        [InlineData("WarpPlayerRPC", "", true)]
        [InlineData("WarpPlayerRPC", "SenderIsHost", false)]
        [InlineData("WarpPlayerRPC", "SenderUsedWarpItemRecently", false)]
        [InlineData("WarpPlayerRPC", "RecentSegmentChange", false)]
        [InlineData("WarpPlayerRPC", "TargetNearSpawnPoint", false)]
        [InlineData("WarpPlayerRPC", "SenderRescued", false)]
        [InlineData("WarpPlayerRPC", "other", false)]
        [InlineData("RPCA_ReviveAtPosition", "", true)]
        [InlineData("RPCA_ReviveAtPosition", "own", false)]
        [InlineData("RPCA_ReviveAtPosition", "SenderIsHost", false)]
        [InlineData("RPCA_ReviveAtPosition", "SenderUsedEffigyRecently", false)]
        [InlineData("RPCA_ReviveAtPosition", "SenderNearRespawnChest", false)]
        [InlineData("RPCA_ReviveAtPosition", "SenderNearSkeleton", false)]
        public void SelfWarpAndForeignReviveOnlyWithoutAnExcuse(string method, string setup, bool hit)
        {
            RpcFacts f = Facts(method, setup);
            // A warp counts on their own scout; someone else's is the puppeteer rule's.
            if (method == "WarpPlayerRPC" && setup != "other") f.TargetOwnerActor = 2;
            // The other setup leaves the warp on Carol's scout, so neither rule gives a hit.
            Assert.Equal(hit, (NetRules.SelfWarp(in f, 0.5f) ?? NetRules.ForeignRevive(in f, 0.4f)) != null);
        }

        [Theory]
        [InlineData("RPC_SpawnItemInHandMaster", "", "in their hand")]
        [InlineData("InstantiateAndGrabRPC", "", "into their hands")]
        [InlineData("InstantiateAndGrabRPC", "SpawnItemAllowed", null)]
        [InlineData("RPCA_Die", "", null)]
        public void SpawnRequestsUnlessAllowed(string method, string setup, string says)
        {
            RpcFacts f = Facts(method, setup);
            f.Detail = "Rope";
            Hit hit = NetRules.SpawnInHand(in f, 0.6f);
            if (says == null) Assert.Null(hit);
            else Assert.EndsWith("a Rope " + says, hit.Reason);
        }

        /// <summary>
        /// A now of 0 counts as stale, since there is no clock. Otherwise a call is stale once more
        /// than 5000 has passed, so a gap of 5001 is stale and exactly 5000 is not.
        /// </summary>
        [Theory]
        [InlineData(0, 0, true)]
        [InlineData(10000, 4999, true)]
        [InlineData(10000, 5000, false)]
        public void StaleAfterFiveSecondsOrWithoutAClock(int now, int sentAt, bool stale)
            => Assert.Equal(stale, NetRules.IsStale(now, sentAt, 5000));

        [Fact]
        public void ForceSpamCountsPushesOnOthersInItsWindowOnce()
        {
            var spam = new ForceSpamDetector(5, 2.0, 0.5f);
            RpcFacts f = Facts("RPCA_AddForceAtPosition", "");
            Hit Push(double t) { f.Time = t; return spam.Observe(in f); }
            // With a 2 s window and a limit of 5, the push at 2.5 fires only if the one at 0.5,
            // exactly 2 s old, still counts alongside 1.0, 1.5, 2.25 and 2.5.
            for (int i = 0; i < 4; i++) Assert.Null(Push(i * 0.5));       // the first drops out of the window
            Assert.Null(Push(2.25));
            Hit hit = Push(2.5);
            Assert.Equal("ForceSpam", hit.Detector);
            Assert.Contains("5 times", hit.Reason);
            Assert.Null(Push(2.75));                                         // counted afresh after firing
            foreach (string setup in new[] { "SenderIsHost", "own", "SenderHoldingRescueHook", "TargetHeldByCreature" })
            {
                // With a limit of 1, the first counted push would be enough to fire, so a null
                // shows each excuse keeps the push out of the count.
                var other = new ForceSpamDetector(1, 2.0, 0.5f);
                RpcFacts g = Facts("RPCA_AddForceToBodyPart", setup);
                Assert.Null(other.Observe(in g));
            }
        }
    }
}
