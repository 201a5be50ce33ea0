using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J6: the RPC rules, through the example and on NetRules and ForceSpamDetector.
    public class RpcRulesTests
    {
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

        private static RpcFacts Facts(string method, string setup)
        {
            var f = new RpcFacts { Method = method, SenderActor = 2, TargetOwnerActor = 3, TargetIsCharacter = true, TargetName = "Carol" };
            switch (setup)
            {
                case "host": f.SenderIsHost = true; break;
                case "own": f.TargetOwnerActor = 2; break;
                case "item": f.TargetIsCharacter = false; break;
                case "cannibal": f.CannibalismPossible = true; break;
                case "thrown": f.SenderOwnsThrownWarpItemOfTarget = true; break;
                case "wasHost": f.SenderWasHostRecently = true; break;
                case "hook": f.SenderHoldingRescueHook = true; break;
                case "kick": f.IsKick = true; f.SenderDistance = 2f; break;
                case "farKick": f.IsKick = true; f.SenderDistance = 4f; break;
                case "creature": f.TargetHeldByCreature = true; break;
                case "warpItem": f.SenderUsedWarpItemRecently = true; break;
                case "segment": f.RecentSegmentChange = true; break;
                case "spawnPoint": f.TargetNearSpawnPoint = true; break;
                case "rescued": f.SenderRescued = true; break;
                case "effigy": f.SenderUsedEffigyRecently = true; break;
                case "chest": f.SenderNearRespawnChest = true; break;
                case "skeleton": f.SenderNearSkeleton = true; break;
                case "allowed": f.SpawnItemAllowed = true; break;
            }
            return f;
        }

        [Theory]
        [InlineData("RPCA_Die", "", "Puppeteer")]
        [InlineData("RPCA_Die", "host", null)]
        [InlineData("RPCA_Die", "own", null)]
        [InlineData("RPCA_Die", "item", null)]
        [InlineData("RPCA_Die", "cannibal", null)]
        [InlineData("WarpPlayerRPC", "thrown", null)]
        [InlineData("RPCA_AddForceToBodyPart", "", null)]
        [InlineData("RPC_GetKicked", "", "HostKick")]
        [InlineData("RPC_GetKicked", "host", null)]
        [InlineData("RPC_GetKicked", "wasHost", null)]
        [InlineData("RPC_SyncTime", "", "HostTimer")]
        [InlineData("RPCEndGame_ForceWin", "host", "ForceWin")]
        public void ProofAndHostOnlyRules(string method, string setup, string detector)
        {
            RpcFacts f = Facts(method, setup);
            Hit hit = NetRules.Puppeteer(in f) ?? NetRules.HostOnly(in f, 0.6f) ?? NetRules.NeverSent(in f);
            Assert.Equal(detector, hit?.Detector);
            if (hit != null) Assert.Equal(detector != "HostTimer", hit.Proof);
        }

        [Theory]
        [InlineData("RPCA_AddForceToBodyPart", "", 501f, 0f, "impossible force (501")]
        [InlineData("RPCA_AddForceToBodyPart", "", 500f, 0f, null)]
        [InlineData("RPCA_AddForceToBodyPart", "", float.NaN, 0f, "impossible force (NaN")]
        [InlineData("RPCA_AddForceToBodyPart", "hook", 900f, 0f, null)]
        [InlineData("RPCA_AddForceToBodyPart", "creature", 900f, 0f, null)]
        [InlineData("RPCA_AddForceToBodyPart", "host", 900f, 0f, null)]
        [InlineData("RPCA_AddForceAtPosition", "", 20001f, 0f, "impossible force (20001")]
        [InlineData("RPCA_Fall", "", 0f, 31f, "down for 31 s")]
        [InlineData("RPCA_AddForceAtPosition", "kick", 101f, 0f, "impossible kick (force 101")]
        [InlineData("RPCA_Fall", "kick", 0f, 4f, "kicked Carol down for 4 s")]
        [InlineData("RPCA_AddForceAtPosition", "farKick", 20f, 0f, "from 4 m away")]
        [InlineData("RPCA_AddForceAtPosition", "kick", 20f, 1f, null)]
        public void HugeForceKnowsTheGamesLimits(string method, string setup, float force, float fall, string says)
        {
            RpcFacts f = Facts(method, setup);
            f.ForceMagnitude = force;
            f.FallSeconds = fall;
            Hit hit = NetRules.ImpossibleForce(in f, 0.7f);
            if (says == null) Assert.Null(hit);
            else Assert.Contains(says, hit.Reason);
        }

        [Theory]
        [InlineData("WarpPlayerRPC", "", true)]
        [InlineData("WarpPlayerRPC", "host", false)]
        [InlineData("WarpPlayerRPC", "warpItem", false)]
        [InlineData("WarpPlayerRPC", "segment", false)]
        [InlineData("WarpPlayerRPC", "spawnPoint", false)]
        [InlineData("WarpPlayerRPC", "rescued", false)]
        [InlineData("WarpPlayerRPC", "other", false)]
        [InlineData("RPCA_ReviveAtPosition", "", true)]
        [InlineData("RPCA_ReviveAtPosition", "own", false)]
        [InlineData("RPCA_ReviveAtPosition", "host", false)]
        [InlineData("RPCA_ReviveAtPosition", "effigy", false)]
        [InlineData("RPCA_ReviveAtPosition", "chest", false)]
        [InlineData("RPCA_ReviveAtPosition", "skeleton", false)]
        public void SelfWarpAndForeignReviveOnlyWithoutAnExcuse(string method, string setup, bool hit)
        {
            RpcFacts f = Facts(method, setup);
            // A warp counts on their own scout; someone else's is the puppeteer rule's.
            if (method == "WarpPlayerRPC" && setup != "other") f.TargetOwnerActor = 2;
            Assert.Equal(hit, (NetRules.SelfWarp(in f, 0.5f) ?? NetRules.ForeignRevive(in f, 0.4f)) != null);
        }

        [Theory]
        [InlineData("RPC_SpawnItemInHandMaster", "", "in their hand")]
        [InlineData("InstantiateAndGrabRPC", "", "into their hands")]
        [InlineData("InstantiateAndGrabRPC", "allowed", null)]
        [InlineData("RPCA_Die", "", null)]
        public void SpawnRequestsUnlessAllowed(string method, string setup, string says)
        {
            RpcFacts f = Facts(method, setup);
            f.Detail = "Rope";
            Hit hit = NetRules.SpawnInHand(in f, 0.6f);
            if (says == null) Assert.Null(hit);
            else Assert.EndsWith("a Rope " + says, hit.Reason);
        }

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
            for (int i = 0; i < 4; i++) Assert.Null(Push(i * 0.5));       // the first drops out of the window
            Assert.Null(Push(2.25));
            Hit hit = Push(2.5);
            Assert.Equal("ForceSpam", hit.Detector);
            Assert.Contains("5 times", hit.Reason);
            Assert.Null(Push(2.75));                                         // counted afresh after firing
            foreach (string setup in new[] { "host", "own", "hook", "creature" })
            {
                var other = new ForceSpamDetector(1, 2.0, 0.5f);
                RpcFacts g = Facts("RPCA_AddForceToBodyPart", setup);
                Assert.Null(other.Observe(in g));
            }
        }
    }
}
