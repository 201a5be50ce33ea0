/*
 * Checks the ban list end to end through scripted lobbies and directly on the Blacklist type.
 * Lobby.Run plays a script; Again plays one into the same directory, so a ban file saved or seeded
 * there is read at the next start. Each ban is stored as one tab-separated line: id, a number,
 * name and reason.
 */
using System.IO;
using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J23: the blacklist, saved in BepInEx/config/summitwatch.bans.txt.
    public class BanTests
    {
        /// <summary>
        /// The path is built from the lobby's directory so a test can read the saved list or seed
        /// one before a run.
        /// </summary>
        private static string BansFile(Lobby lobby) => Path.Combine(lobby.Dir, "BepInEx", "config", "summitwatch.bans.txt");

        [Fact]
        public void HostBanKicksIsSavedAndKicksOnJoiningAtTheNextStart()
        {
            Lobby lobby = Lobby.Run("ban-host.txt");
            Assert.True(lobby.Has("log| Blacklist: added Bob (200): banned by you at 0%"), lobby.ToString());
            Assert.True(lobby.Has("log| Kicked Bob (actor 2) by your blacklist: banned by you at 0%"), lobby.ToString());
            // The anchored pattern proves the file holds exactly one line: id 200, a numeric
            // field, the name and the reason, with a trailing newline.
            Assert.Matches("^200\t[0-9]+\tBob\tbanned by you at 0%\n$", File.ReadAllText(BansFile(lobby)));

            // The second run finds Bob's ban only in the saved file. No new "added" line means the
            // ban isn't written twice, and no kick of actor 3 means no one else is hit.
            lobby.Again("ban-host.txt");
            Assert.True(lobby.Has("log| Kicked Bob (actor 2) by your blacklist: banned by you at 0%"), lobby.ToString());
            Assert.False(lobby.Has("Blacklist: added"), lobby.ToString());
            Assert.False(lobby.Has("net| kick actor 3"), lobby.ToString());
        }

        [Fact]
        public void ClientTreatsBannedPlayersAsGoneUntilUnbanAndSkipsDamagedLines()
        {
            var lobby = new Lobby();
            Directory.CreateDirectory(Path.GetDirectoryName(BansFile(lobby)));
            // Seeds one good line and two damaged ones: a line with no tabs, and one whose id has
            // a space and punctuation. Only Bob's line should load.
            File.WriteAllText(BansFile(lobby), "200\t1700000000\tBob\tflew around\ndamaged line\nbad id!\t1\tX\ty\n");
            lobby.Again("ban-client.txt");
            string all = lobby.ToString();
            Assert.True(lobby.Has("log| Blacklist: Bob is in this lobby (flew around); treated as gone on your screen"), all);
            // Unbanned from the list, which counts only the good line.
            Assert.True(lobby.Has("log| Blacklist: removed Bob (200)"), all);
            // Exactly one of Bob's jump RPCs runs, which fits his being treated as gone until the
            // unban.
            Assert.Equal(1, lobby.Count("ran| JumpRpc on Bob"));
            // Dan: one click lapses (his RPC still runs), two ban him; a client never kicks.
            Assert.Equal(2, lobby.Count("ran| JumpRpc on Dan"));
            Assert.True(lobby.Has("log| Blacklist: Dan is in this lobby (banned by you at 0%); treated as gone on your screen"), all);
            Assert.False(lobby.Has("net| kick"), all);
            Assert.Matches("^400\t[0-9]+\tDan\tbanned by you at 0%\n$", File.ReadAllText(BansFile(lobby)));
        }

        [Fact]
        public void ABanIsOneCleanLinePerIdUpdatedInPlace()
        {
            var bans = new Blacklist();
            // The tab and line breaks here would break the line format if they were written as
            // they are.
            bans.Add("200", "Bob\tthe\nflyer", "line1\r\nline2", 5);
            bans.Add("200", "Bob", "again", 6);
            bans.Add("", "Nobody", "x", 1);
            bans.Add("id with space", "Eve", "x", 1);
            // The second Add for id 200 replaces the name, number and reason in place. The empty
            // id and the id with a space are refused, so one line remains.
            Assert.Equal("200\t6\tBob\tagain\n", bans.Serialize());
            bans.Add("300", "Carol\tC", "why\nnot", 7);
            // Parsing the serialized text keeps the insertion order and the cleaned text.
            // "Carol\tC" comes back as "Carol C" and "why\nnot" as "why not".
            Blacklist back = Blacklist.Parse(bans.Serialize());
            Assert.Equal(new[] { "200", "300" }, new[] { back.Entries[0].Id, back.Entries[1].Id });
            Assert.Equal("Carol C", back.Get("300").Name);
            Assert.Equal("why not", back.Get("300").Reason);
            // Remove returns true only when an entry was there, so the second call on the same id
            // returns false.
            Assert.True(back.Remove("200") && !back.Remove("200") && !back.Contains("200"));
        }
    }
}
