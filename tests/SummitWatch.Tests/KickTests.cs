/*
 * Tests kicks through three scripted lobbies (host, shield rules, client) and then the rules and
 * trackers behind them. KickRules decides who may kick, ask, unkick or approve. KickTracker
 * contains players still present after their grace. PromptQueue limits approval prompts.
 * RejoinTracker flags rejoin spam. SwMessages drops kick notices carrying an outcome it doesn't
 * know.
 */
using System.Linq;
using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J22: kicks, as host, as a shield-bypass client and as a trusted client, and the rules they rest on.
    public class KickTests
    {
        [Fact]
        public void HostKickContainsWhoStaysUnkickLetsThemBackAndARejoinedIdIsKickedAgain()
        {
            Lobby lobby = Lobby.Run("kick-host.txt");
            string all = lobby.ToString();
            Assert.True(lobby.Has("net| kick actor 2 (Bob)"), all);
            Assert.True(lobby.Has("net| close connection of Bob (actor 2)"), all);
            Assert.True(lobby.Has("net| event 148 to Others: [1, 4, 2, \"You\", 1]"), all);
            // Still here 5 s later: contained, with proof, muted, his RPC and item dropped.
            Assert.True(lobby.Has("net| event 148 to Others: [1, 4, 2, \"\", 2]"), all);
            Assert.True(lobby.Has("[IgnoredKick, PROOF] stayed in the lobby after the host kicked them"), all);
            Assert.True(lobby.Has("log| Bob ignored the kick: Summit Watch is treating them as gone"), all);
            // Containing Bob also destroys his rope object across the network.
            Assert.True(lobby.Has("net| destroy Rope(Clone) (5000)"), all);
            // The Unmute assertions around this point are split at the index of the unkick line.
            int unkicked = lobby.Lines.IndexOf("log| Bob unkicked by you: they can rejoin");
            Assert.True(unkicked > 0, all);
            Assert.Contains("gui| button: Unmute", lobby.Lines.Take(unkicked));
            // Unkicked from the panel's list: unmuted, his RPCs run again, the panel keeps drawing.
            Assert.DoesNotContain("gui| button: Unmute", lobby.Lines.Skip(unkicked));
            // Only one of Bob's jump RPCs runs, which fits his RPCs being dropped while contained
            // and running again after the unkick.
            Assert.Equal(1, lobby.Count("ran| JumpRpc on Bob"));
            Assert.False(lobby.Has("unity|"), all);
            // Carol's id was kicked earlier, so when it returns she is kicked again automatically.
            Assert.True(lobby.Has("log| Kicked Carol (actor 4) by Summit Watch: came back after being kicked"), all);
        }

        [Fact]
        public void HostAnswersBypassKicksAndTrustedRequestsAndKicksRejoinSpamAndConfirmedPlayers()
        {
            Lobby lobby = Lobby.Run("kick-rules.txt");
            string all = lobby.ToString();
            // A real boot kick lands; with Kicking: OFF the next is refused and the lobby is told.
            Assert.Equal(1, lobby.Count("ran| RPCA_Fall on You"));
            Assert.True(lobby.Has("log| Shield: refused Bob from kicking you (RPCA_Fall)"), all);
            Assert.True(lobby.Has("net| event 148 to Others: [1, 6, 0, \"\", 3]"), all);
            Assert.True(lobby.Has("log| Carol (shield bypass) asked to kick Bob: waiting for your approval"), all);
            Assert.True(lobby.Has("log| Kicked Bob (actor 2) by Carol, approved by you"), all);
            // Eve's kick command is refused, and Dan is never kicked, because she may not kick
            // that player.
            Assert.True(lobby.Has("log| Refused a kick command from Eve: they may not kick that player"), all);
            Assert.False(lobby.Has("net| kick actor 4 (Dan)"), all);
            Assert.True(lobby.Has("log| Kick request from Dan for Eve: spawning"), all);
            Assert.True(lobby.Has("log| Kicked Eve (actor 5) by Carol:"), all);
            Assert.True(lobby.Has("log| Bob unkicked by Carol: they can rejoin"), all);
            // Rejoin spam is kicked exactly once, with a reason naming more than 3 joins and
            // leaves in 120 s.
            Assert.Equal(1, lobby.Count("by auto-kick: joined and left more than 3 times in 120 s"));
            Assert.True(lobby.Has("log| Kicked Fay (actor 15) by auto-kick"), all);
            // A CONFIRMED player is auto-kicked, and their id is then added to the blacklist.
            Assert.True(lobby.Has("log| Kicked Gus (actor 7) by auto-kick: CONFIRMED"), all);
            Assert.True(lobby.Has("log| Blacklist: added Gus (700) after kicking them while CONFIRMED"), all);
        }

        [Fact]
        public void ClientKicksThroughTheHostAnswersRequestsAndAsksWithACooldownWhenTrusted()
        {
            Lobby lobby = Lobby.Run("kick-client.txt");
            string all = lobby.ToString();
            // The client learns the host's rule that kicking is off, so kicks aimed at it are
            // refused.
            Assert.True(lobby.Has("log| Host rule: the host turned kicking off: kicks on you are refused"), all);
            Assert.True(lobby.Has("log| Shield: refused Bob from kicking you (RPCA_Fall)"), all);
            // A client may not kick trusted players, so its kick of Bob goes to the host for
            // approval instead.
            Assert.True(lobby.Has("gui| label: Kick: only the host can kick trusted players"), all);
            Assert.True(lobby.Has("log| Kick of Bob sent to the host for approval"), all);
            Assert.True(lobby.Has("[IgnoredKick, PROOF]"), all);
            Assert.True(lobby.Has("log| Bob was unkicked by Hostie"), all);
            Assert.Equal(1, lobby.Count("ran| JumpRpc on Bob"));
            Assert.True(lobby.Has("log| Kick request from Dan for Bob: flying"), all);
            Assert.Equal(2, lobby.Count("net| event 148 to actors 1: [1, 3, 2, \"\", 0]"));
            Assert.True(lobby.Has("net| event 148 to actors 1: [1, 3, 9, \"\", 0]"), all);
            Assert.True(lobby.Has("log| Asked the host's Summit Watch to kick Eve: joined and left more than 3 times"), all);
            Assert.True(lobby.Has("net| event 148 to actors 1,4: [1, 2, 2, "), all);
            // After asking, the request button shows a 30 s cooldown.
            Assert.True(lobby.Has("gui| label: Request kick: you can ask again in 30 s"), all);
        }

        [Theory]
        [InlineData(true, Role.None, false, Role.Bypass, true, false, true)]
        [InlineData(true, Role.None, true, Role.None, false, false, true)]
        [InlineData(false, Role.Bypass, false, Role.None, true, false, true)]
        [InlineData(false, Role.Bypass, false, Role.Trusted, false, false, false)]
        [InlineData(false, Role.Bypass, true, Role.None, false, false, true)]
        [InlineData(false, Role.Trusted, false, Role.None, false, true, false)]
        [InlineData(false, Role.Trusted, false, Role.Trusted, false, false, false)]
        [InlineData(false, Role.None, false, Role.None, false, false, false)]
        public void WhoMayKickAskOrUnkick(bool host, Role role, bool targetHost, Role target, bool kick, bool ask, bool unkick)
        {
            // Across these rows, the host may kick the bypass player but not another host. A
            // bypass client may kick plain players but not trusted players or the host. A trusted
            // client may only ask, and not about trusted players. A plain player may do nothing.
            // Unkicking is open to the host and to bypass clients, except a bypass client
            // unkicking a trusted player.
            Assert.Equal(kick, KickRules.CanKickDirect(host, role, targetHost, target));
            Assert.Equal(ask, KickRules.CanRequest(role, targetHost, target));
            Assert.Equal(unkick, KickRules.CanUnkick(host, role, target));
            Assert.Equal(host || role == Role.Bypass, KickRules.CanApprove(host, role));
        }

        [Fact]
        public void AKickIsContainedOnlyAfterItsGraceAndUnkickClearsTheRejoinId()
        {
            // KickTracker(5) gives a kicked actor 5 s to leave; Kicked takes actor, id and time.
            // Ignored returns the actors past their grace for whom the predicate says they are
            // still here.
            var kicks = new KickTracker(5);
            kicks.Kicked(2, "200", 10);
            kicks.Kicked(2, "200", 14);
            kicks.Kicked(3, "", 12);
            // At 14.9 no grace has run out. At 15 actor 2's has, counted from the first kick at
            // 10, so the repeat kick at 14 did not restart it.
            Assert.Empty(kicks.Ignored(14.9, a => true));
            Assert.Equal(new[] { 2 }, kicks.Ignored(15, a => true));
            Assert.Empty(kicks.Ignored(17, a => false));
            // Once reported, actor 2 is contained rather than pending; actor 3, kicked at 12, is
            // still pending.
            Assert.True(kicks.IsContained(2) && !kicks.IsPending(2) && kicks.IsPending(3));
            // The kicked id is kept so a rejoin can be caught; an empty id is never treated as
            // banned.
            Assert.True(kicks.IsBanned("200") && !kicks.IsBanned(""));
            // Unkick clears both the kept id and the actor's containment.
            kicks.Unkick("200", 2);
            Assert.False(kicks.IsBanned("200") || kicks.IsContained(2));
        }

        [Fact]
        public void PromptsAreOnePerTargetAtMostThreeAndExpireAfterAMinute()
        {
            // A KickPrompt's second argument is its target and its last is its time. The queue
            // takes one prompt per target and three at most.
            var prompts = new PromptQueue();
            Assert.True(prompts.Add(new KickPrompt(3, 2, "a", 0)));
            // A second prompt for target 2 is refused, even from a different sender.
            Assert.False(prompts.Add(new KickPrompt(4, 2, "b", 1)));
            Assert.True(prompts.Add(new KickPrompt(3, 5, "c", 30)));
            Assert.True(prompts.Add(new KickPrompt(3, 6, "d", 30)));
            Assert.False(prompts.Add(new KickPrompt(3, 7, "e", 30)));
            // Prompts live for 60 s. At exactly 60 the prompt made at 0 stays, and at 60.5 it is
            // dropped.
            prompts.Expire(60);
            Assert.Equal(3, prompts.Items.Count);
            prompts.Expire(60.5);
            Assert.Equal(new[] { 5, 6 }, prompts.Items.Select(p => p.TargetActor));
        }

        [Fact]
        public void RejoinSpamIsMoreThanTheLimitInsideTheWindow()
        {
            // RejoinTracker(3, 120) reports spam when more than 3 leaves fall within 120 s. Leaves
            // 130 s apart never build up. At 420, the leaves at 390, 400, 410 and 420 make four
            // and Left returns true. At 430 it returns false because the id is already flagged.
            var rejoins = new RejoinTracker(3, 120);
            foreach (double t in new[] { 0.0, 130, 260, 390, 400, 410 }) Assert.False(rejoins.Left("600", t));
            Assert.True(rejoins.Left("600", 420));
            Assert.False(rejoins.Left("600", 430));
            Assert.True(rejoins.IsFlagged("600"));
            // Forget clears the flag for that id.
            rejoins.Forget("600");
            Assert.False(rejoins.IsFlagged("600"));
        }

        [Theory]
        [InlineData(SwKind.KickNotice, 3, true)]
        [InlineData(SwKind.KickNotice, 4, false)]
        [InlineData(SwKind.KickCommand, 9, true)]
        public void KickNoticesWithAnUnknownOutcomeAreDropped(SwKind kind, byte outcome, bool kept)
        {
            // Encoding and decoding round-trips the message. A notice with outcome 3 comes back,
            // while outcome 4 decodes to null. A KickCommand with 9 still decodes, so the outcome
            // check shown here applies to notices.
            object data = SwMessages.Encode(new SwMessage(kind, 2, "Host", outcome));
            SwMessage m = SwMessages.Decode(data);
            Assert.Equal(kept, m != null);
        }
    }
}
