/*
 * Covers the shield that refuses RPCs aimed at the local player. A scripted lobby checks the
 * refusals, the undo calls and what still lands. NetRules.Shield is then tried case by case on
 * built RpcFacts, and ForceShield is driven through a burst of shoves and its hold.
 */
using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J7: the shield, through the example and on NetRules.Shield and ForceShield.
    public class ShieldTests
    {
        [Fact]
        public void ShieldRefusesWhatIsAimedAtYouAndLetsBypassThrough()
        {
            // Every refusal must appear in the log by sender and effect; on failure the message
            // carries the whole lobby output.
            Lobby lobby = Lobby.Run("shield.txt");
            foreach (string what in new[]
            {
                "Bob from killing you", "Bob from knocking you out", "Bob from teleporting you (WarpPlayerRPC)", "Bob from turning you to stone",
                "Bob from sticking you in place", "Bob from teleporting you (a fake revive)", "Bob from ragdolling you", "Bob from kicking you",
                "Bob from ending the run", "Carol from flinging you", "Carol from kicking you", "Zed from killing you",
            })
                Assert.True(lobby.Has("log| Shield: refused " + what), what + "\n" + lobby);
            // Refused RPCs never ran; the undo went to the others.
            foreach (string method in new[] { "RPCA_Die", "RPCA_PassOut", "RPC_PetrifyInstantly", "RPCA_Stick", "RPCA_ReviveAtPosition", "RPCEndGame_ForceWin" })
                Assert.False(lobby.Has("ran| " + method), method + "\n" + lobby);
            // Refused effects are reversed for the other clients by sending the undoing RPCs to
            // Others on You (1001).
            foreach (string undo in new[] { "RPCA_ReviveAtPosition", "RPCA_UnPassOut", "RPCA_Unstick", "RPCA_UnFall" })
                Assert.True(lobby.Has($"net| RPC {undo} to Others on You (1001)"), undo + "\n" + lobby);
            // A refused push is still logged with its force and fall values, marked (refused).
            Assert.True(lobby.Has("log| Push on you from Bob: RPCA_AddForceAtPosition force=500.0 fall=0.0 (refused)"), lobby.ToString());
            // Five of Carol's six shoves land; her rope's knockdown lands, so does Zed's as host; Bob, made Shield bypass, gets through.
            Assert.Equal(5, lobby.Count("ran| RPCA_AddForceAtPosition on You"));
            Assert.Equal(3, lobby.Count("ran| RPCA_Fall on You"));
            Assert.Equal(2, lobby.Count("ran| WarpPlayerRPC on You"));
            // Bob's knockdown, let through as a bypass, is logged without the (refused) mark.
            Assert.True(lobby.Lines.Contains("log| Push on you from Bob: RPCA_Fall force=0.0 fall=8.0"), lobby.ToString());
            // The warp without a place isn't reported as moving you.
            Assert.Equal(1, lobby.Count("log| Teleport on you from Bob: moved 5 m"));
            Assert.Equal(1, lobby.Count("Teleport on you"));
        }

        /// <summary>
        /// Builds an RPC from actor 2 aimed at the character You, owned by actor 1. Each setup name
        /// sets the few facts that excuse or aggravate it, and names not listed, such as "" or
        /// "noKnockdowns", leave the defaults.
        /// </summary>
        private static RpcFacts AtYou(string method, string setup)
        {
            var f = new RpcFacts { Method = method, SenderActor = 2, TargetOwnerActor = 1, TargetIsCharacter = true, TargetName = "You" };
            switch (setup)
            {
                case "host": f.SenderIsHost = true; break;
                case "dead": f.TargetDead = true; break;
                case "itemNear": f.SenderItemNearTarget = true; break;
                case "hook": f.SenderHoldingRescueHook = true; break;
                case "creature": f.TargetHeldByCreature = true; break;
                // A short kick has a close sender, a small force and a one-second fall; longKick
                // instead has a four-second fall and no distance or force.
                case "kick": f.IsKick = true; f.SenderDistance = 1f; f.ForceMagnitude = 20f; f.FallSeconds = 1f; break;
                case "longKick": f.IsKick = true; f.FallSeconds = 4f; break;
                case "kicksOff": f.IsKick = true; f.SenderDistance = 1f; f.ForceMagnitude = 20f; f.KicksBlocked = true; break;
                case "hostKicksOff": f.IsKick = true; f.SenderDistance = 1f; f.KicksBlocked = true; f.SenderIsHost = true; break;
                // 20001 is just past the force limit and 20000 sits on it, so the first is refused
                // and the second allowed.
                case "strong": f.ForceMagnitude = 20001f; break;
                case "fair": f.ForceMagnitude = 20000f; break;
            }
            return f;
        }

        /// <summary>
        /// The last three columns are whether the RPC is aimed at you, whether the sender bypasses
        /// the shield, and the expected refusal. Death is refused only when aimed at you without
        /// bypass, and ending the run is refused even from the host with bypass. A revive is
        /// refused unless the target is dead. A knockdown is refused unless knockdowns are allowed,
        /// a nearby item or rescue hook explains it, a creature holds you, or it is a short kick. A
        /// shove is refused when kicks are blocked (except from the host) or when its force is over
        /// 20000.
        /// </summary>
        [Theory]
        [InlineData("RPCA_Die", "", true, false, true)]
        [InlineData("RPCA_Die", "", false, false, false)]
        [InlineData("RPCA_Die", "", true, true, false)]
        [InlineData("RPCEndGame_ForceWin", "host", false, true, true)]
        [InlineData("RPCA_ReviveAtPosition", "", true, false, true)]
        [InlineData("RPCA_ReviveAtPosition", "dead", true, false, false)]
        [InlineData("RPCA_Fall", "", true, false, true)]
        [InlineData("RPCA_Fall", "noKnockdowns", true, false, false)]
        [InlineData("RPCA_Fall", "itemNear", true, false, false)]
        [InlineData("RPCA_Fall", "hook", true, false, false)]
        [InlineData("RPCA_Fall", "creature", true, false, false)]
        [InlineData("RPCA_Fall", "kick", true, false, false)]
        [InlineData("RPCA_Fall", "longKick", true, false, true)]
        [InlineData("RPCA_AddForceAtPosition", "kicksOff", true, false, true)]
        [InlineData("RPCA_AddForceAtPosition", "hostKicksOff", true, false, false)]
        [InlineData("RPCA_AddForceAtPosition", "strong", true, false, true)]
        [InlineData("RPCA_AddForceAtPosition", "fair", true, false, false)]
        public void ShieldRefusals(string method, string setup, bool atYou, bool bypass, bool refused)
        {
            RpcFacts f = AtYou(method, setup);
            // The fourth argument is false only for the noKnockdowns setup, which lets a knockdown
            // through.
            Assert.Equal(refused, NetRules.Shield(in f, atYou, bypass, setup != "noKnockdowns"));
        }

        [Fact]
        public void ForceShieldDropsABurstAndHoldsWhileShovesGoOn()
        {
            // Six shoves within 1 s start a hold that each further shove extends by 5 s. The
            // sixth, at 0.75, is refused. 5.5 falls before 0.75 + 5 and 10.25 before 5.5 + 5, so
            // both are refused. 15.5 comes after 10.25 + 5, so it passes.
            var shield = new ForceShield(6, 1.0, 5.0);
            RpcFacts f = AtYou("RPCA_AddForceAtPosition", "");
            // Push reuses one RpcFacts, changing only its time, and returns whether the shield
            // drops it.
            bool Push(double t) { f.Time = t; return shield.Observe(in f, true); }
            for (int i = 0; i < 5; i++) Assert.False(Push(i * 0.125));
            Assert.True(Push(0.75));                    // the sixth in a second
            Assert.True(Push(5.5));                     // within the hold, which it extends
            Assert.True(Push(10.25));
            Assert.False(Push(15.5));                   // quiet for the hold: through again
            Assert.False(shield.Observe(in f, false));  // not aimed at you
            foreach (string setup in new[] { "host", "hook" })
            {
                // Even with a threshold of one, a knockdown from the host or from a rescue-hook
                // holder is not dropped.
                var other = new ForceShield(1, 1.0, 5.0);
                RpcFacts g = AtYou("RPCA_Fall", setup);
                Assert.False(other.Observe(in g, true));
            }
        }
    }
}
