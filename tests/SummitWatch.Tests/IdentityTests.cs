using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J14: copied ids and a stolen host.
    public class IdentityTests
    {
        [Fact]
        public void CopiedIdAndStolenHostAreProvenTakenBackAndKickedByTheHost()
        {
            Lobby lobby = Lobby.Run("identity.txt");
            string all = lobby.ToString();
            // A client: Mallory's copy of the host's trusted id is proof and gives her no role, but isn't kicked.
            Assert.True(lobby.Has("log| Mallory (actor 3, id 200) [FakeId, PROOF]"), all);
            Assert.False(lobby.Has("net| kick actor 3"), all);
            // The trusted list still shows Bob first after the FAKE ID section, so Mallory's
            // copied id gave her no place in it.
            int trusted = lobby.Lines.IndexOf("gui| label: Trusted by the host (still logged)");
            Assert.True(trusted > lobby.Lines.IndexOf("gui| label: FAKE ID"), all);
            Assert.Equal("gui| button: Bob", lobby.Lines[trusted + 1]);
            // Bob left before the host moved to Dee: no theft. Eve took it from Dee, who was still here.
            Assert.False(lobby.Has("Host theft: Dee"), all);
            Assert.True(lobby.Has("log| Eve (actor 5) [HostTheft, PROOF] took the host role while the host (Dee) was still here"), all);
            // Your own lobby: Zed (your id) and Pat (Ann's) are kicked; Kim took the host, you take it back and kick Kim.
            Assert.True(lobby.Has("log| Zed (actor 7, id 100) [FakeId, PROOF]"), all);
            Assert.True(lobby.Has("log| Kicked Zed (actor 7) by Summit Watch: using someone else's id"), all);
            // Exactly three proofs. Players with no id can't be judged as copies.
            Assert.Equal(3, lobby.Count("[FakeId, PROOF]")); // Mallory, Zed and Pat; not Bob, Ann, nor Dee and Eve (no id)
            // Pat's kick records no id: Ann, its owner, stays and the id isn't blacklisted.
            Assert.True(lobby.Has("log| Kicked Pat (actor 9) by Summit Watch: using someone else's id"), all);
            Assert.False(lobby.Has("Blacklist: added Pat"), all);
            Assert.True(lobby.Has("log| Kim (actor 8, id 800) [HostTheft, PROOF]"), all);
            // The host role comes back to you exactly once.
            Assert.Equal(1, lobby.Count("net| master client -> You (actor 1)"));
            Assert.True(lobby.Has("log| Kicked Kim (actor 8) by you: stole the host"), all);
            Assert.False(lobby.Has("Kicked Ann"), all);
        }

        /// <summary>
        /// A null or empty id is Unknown even when it matches, so it can never be judged a
        /// Duplicate.
        /// </summary>
        [Theory]
        [InlineData(null, false, IdVerdict.Unknown)]
        [InlineData("", true, IdVerdict.Unknown)]
        [InlineData("200", false, IdVerdict.Ok)]
        [InlineData("200", true, IdVerdict.Duplicate)]
        public void AnIdIsJudgedUnknownOkOrDuplicate(string id, bool copies, IdVerdict verdict)
            => Assert.Equal(verdict, IdCheck.Classify(id, copies));

        [Fact]
        public void AHostChangeIsJudgedOnceAfterTheGraceAndOnlyWhileTheOldHostStays()
        {
            // 2 s grace. A change at 10 is judged at 12, not at 11.5, and only once (15 gives
            // nothing).
            var watch = new HostWatch(2);
            Assert.False(watch.Check(0, true, true, out _, out _));
            watch.MasterChanged(1, 2, 10);
            Assert.False(watch.Check(11.5, true, true, out _, out _));
            Assert.True(watch.Check(12, true, true, out int victim, out int thief));
            Assert.Equal((1, 2), (victim, thief));
            Assert.False(watch.Check(15, true, true, out _, out _));
            watch.MasterChanged(2, 3, 20);
            // Either flag being false means no theft verdict for that change.
            Assert.False(watch.Check(23, false, true, out _, out _));
            watch.MasterChanged(3, 4, 30);
            Assert.False(watch.Check(33, true, false, out _, out _));
        }
    }
}
