/*
 * Checks roles end to end and piece by piece. A scripted lobby covers a client that only accepts
 * the host's list and a host that adopts, sets, broadcasts and demotes. TrustList, HostTrust,
 * Demotion and SwMessages are also called directly to pin parsing, the old names list, host
 * silence and which message shapes decode.
 */
using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J21: roles from the host's list, set in a profile, broadcast, adopted from old names, and taken back.
    public class RoleTests
    {
        [Fact]
        public void RolesComeFromTheHostAreSavedAndBroadcastAndADemotionTakesBackSpawns()
        {
            // Starts with dee and Zed in the old TrustedPlayers setting; only Dee is adopted, so
            // Zed alone stays in that setting afterwards.
            Lobby lobby = Lobby.Run("roles.txt", cfg: "[General]\nTrustedPlayers = dee, Zed\n");
            string all = lobby.ToString();
            // A client: only the host's list counts.
            Assert.True(lobby.Has("log| Ignored a trust list from Carol: they aren't the host"), all);
            Assert.True(lobby.Has("log| Your role in this lobby: Trusted"), all);
            Assert.True(lobby.Has("gui| box: Summit Watch: you're now Trusted in this lobby"), all);
            Assert.True(lobby.Has("log| Carol demoted: 1 items they spawned hidden on your screen"), all);
            // The host: Dee adopted by id, Carol trusted then demoted, Dee made Shield bypass, all broadcast.
            Assert.True(lobby.Has("log| Role: Dee moved from the old trusted-names list (now Trusted by id)"), all);
            Assert.True(lobby.Has("net| event 148 to Others: [1, 1, 0, \"400|1|Dee;300|1|Carol\", 0]"), all);
            Assert.True(lobby.Has("log| Carol demoted: 1 items they spawned deleted for everyone"), all);
            Assert.True(lobby.Has("net| destroy Orb (5001)"), all);
            Assert.Equal(2, lobby.Count("net| event 148 to Others: [1, 1, 0, \"400|2|Dee\", 0]")); // now and 15 s on
            Assert.Equal(5, lobby.Count("net| event 148 to Others: [1, 6, 0, \"\", 2]"));
            Assert.Contains("Players = 400|2|Dee\n", lobby.Config);
            Assert.Contains("TrustedPlayers = Zed\n", lobby.Config);
        }

        [Fact]
        public void AListKeepsValidEntriesOnlyAndCleansNames()
        {
            // Only entries with three fields, a numeric id and role 1 or 2 are kept. The bad
            // entry, role 0, role 3, the ü id, role x and the two-field Lee entry are all dropped.
            // Names are cleaned, so <b>Ann becomes b Ann, and an empty name becomes Unknown scout.
            TrustList list = TrustList.Parse("100|1|You;bad;200|0|Zero;300|3|Three;4ü0|1|Uml;500|x|X;600|2|<b>Ann;Lee|</b>;700|2|");
            Assert.Equal("100|1|You;600|2|b Ann;700|2|Unknown scout", list.Serialize());
            Assert.Equal(Role.Bypass, list.RoleOf("600"));
            // Setting Role.None removes the entry, and a non-numeric id such as "a b" is not
            // added.
            list.Set("600", "Ann", Role.None);
            list.Set("a b", "Spaced", Role.Trusted);
            Assert.Equal("100|1|You;700|2|Unknown scout", list.Serialize());
            Assert.Equal(Role.None, list.RoleOf(null));
        }

        [Fact]
        public void AnOldTrustedNameIsAdoptedOnceCaseBlindAndNeverOverAnIdAlreadyListed()
        {
            var names = new System.Collections.Generic.List<string> { "Dee", "Zed", "Eve" };
            var list = TrustList.Parse("500|2|Eve");
            // dee matches Dee regardless of case, is removed from the names and added as Trusted
            // under the name given. Eve is refused because id 500 is already listed, and she stays
            // in the names; Kim was never there.
            Assert.True(list.AdoptLegacy(names, "dee", "400"));
            Assert.False(list.AdoptLegacy(names, "Eve", "500"));
            Assert.False(list.AdoptLegacy(names, "Kim", "800"));
            Assert.Equal(new[] { "Zed", "Eve" }, names);
            Assert.Equal("500|2|Eve;400|1|dee", list.Serialize());
        }

        [Fact]
        public void ClientsTakeRolesOnlyFromTheCurrentHostWhileItKeepsSendingThem()
        {
            // Only a list from the current host is accepted, and its roles hold for SilenceSeconds
            // after it. At SilenceSeconds + 1 they lapse, and once actor 3 is host, the old host's
            // list no longer counts.
            var trust = new HostTrust();
            Assert.False(trust.Accept(3, 2, "100|1|You", 0));
            Assert.Equal(Role.None, trust.RoleOf("100", 2, 0));
            Assert.True(trust.Accept(2, 2, "100|1|You", 0));
            Assert.Equal(Role.Trusted, trust.RoleOf("100", 2, HostTrust.SilenceSeconds));
            Assert.Equal(Role.None, trust.RoleOf("100", 2, HostTrust.SilenceSeconds + 1));
            Assert.Equal(Role.None, trust.RoleOf("100", 3, 1));
            Assert.False(trust.HostHasMod(3, 1));
        }

        /// <summary>
        /// Of these rows, only Trusted to None under the same host is a demotion; Bypass to None
        /// under another host, Bypass to Trusted, and None to None are not.
        /// </summary>
        [Theory]
        [InlineData(Role.Trusted, Role.None, true, true)]
        [InlineData(Role.Bypass, Role.None, false, false)]
        [InlineData(Role.Bypass, Role.Trusted, true, false)]
        [InlineData(Role.None, Role.None, true, false)]
        public void OnlyTheSameHostTakingARoleAwayIsADemotion(Role before, Role after, bool sameHost, bool demoted)
            => Assert.Equal(demoted, Demotion.IsDemotion(before, after, sameHost));

        [Fact]
        public void LobbyMessagesDecodeOnlyInTheirOwnShapeAndKeepTheListRaw()
        {
            // A round trip keeps list text raw, angle brackets included, while a message whose
            // second element is 4 has its text cleaned to Bob. Decode returns null for a first
            // element other than 1, a second element of 9, a third element sent as a string, a
            // last element of 99, text over 12000 characters, four elements, or a plain string.
            var list = SwMessages.Decode(SwMessages.Encode(new SwMessage(SwKind.TrustList, 0, "100|1|<You>", 0)));
            Assert.Equal((SwKind.TrustList, "100|1|<You>"), (list.Kind, list.Text));
            Assert.Equal("Bob", SwMessages.Decode(new object[] { (byte)1, (byte)4, 2, "<b>Bob</b>", (byte)1 }).Text);
            Assert.Null(SwMessages.Decode(new object[] { (byte)2, (byte)1, 0, "", (byte)0 }));
            Assert.Null(SwMessages.Decode(new object[] { (byte)1, (byte)9, 0, "", (byte)0 }));
            Assert.Null(SwMessages.Decode(new object[] { (byte)1, (byte)1, "0", "", (byte)0 }));
            Assert.Null(SwMessages.Decode(new object[] { (byte)1, (byte)4, 2, "Bob", (byte)99 }));
            Assert.Null(SwMessages.Decode(new object[] { (byte)1, (byte)1, 0, new string('x', 12001), (byte)0 }));
            Assert.Null(SwMessages.Decode(new object[] { (byte)1, (byte)1, 0, "" }));
            Assert.Null(SwMessages.Decode("100|1|You"));
        }
    }
}
