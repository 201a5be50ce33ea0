/*
 * Starts the plug-in as BepInEx would on a replayed lobby and checks its startup logging, that the
 * config file gets every section, and that a saved edit takes effect at the next start. It also
 * checks how the lobby, host changes, watched players and leavers are logged.
 */
using Xunit;

namespace SummitWatch.Tests
{
    // J1 and J2: the plug-in started as BepInEx starts it, and the lobby it watches.
    public class StartTests
    {
        [Fact]
        public void StartBindsEverySectionLogsAndReadsEditsAtTheNextStart()
        {
            Lobby lobby = Lobby.Run("speeder.txt");
            Assert.True(lobby.Has("log| Summit Watch 0.1.5 session started"), lobby.ToString());
            Assert.True(lobby.Has("bepinex| [Info] Summit Watch: Summit Watch v0.1.5 loaded."), lobby.ToString());
            foreach (string section in new[] { "General", "Overlay", "Trust", "Kick", "Shield", "Blacklist", "Thresholds",
                         "FloodGuard", "SpawnCleanup", "LagGuard", "Detector.Flight" })
                Assert.Contains("[" + section + "]", lobby.Config);
            Assert.True(lobby.Has("[Speed] ran 20 m/s on the ground"), lobby.ToString());

            // Raising SpeedLimit from 12 to 30 in the saved config and replaying puts the 20 m/s
            // run under the limit, so no Speed hit is expected.
            System.IO.File.WriteAllText(System.IO.Path.Combine(lobby.Dir, "BepInEx", "config", "summitwatch.cfg"),
                lobby.Config.Replace("SpeedLimit = 12", "SpeedLimit = 30"));
            lobby.Again("speeder.txt");
            Assert.False(lobby.Has("[Speed]"), lobby.ToString());
        }

        [Fact]
        public void LobbyTrackingNamesTheLobbyTheHostWhoIsWatchedAndWhoLeft()
        {
            Lobby lobby = Lobby.Run("speeder.txt");
            Assert.True(lobby.Has("log| Joined lobby Tracked"), lobby.ToString());
            Assert.True(lobby.Has("log| Host is now You (actor 1)"), lobby.ToString());
            // Bob is announced as watched once only.
            Assert.Equal(1, lobby.Count("log| Watching Bob (actor 2)"));
            Assert.True(lobby.Has("log| Bob (actor 2) left"), lobby.ToString());
            Assert.True(lobby.Has("log| Host is now Carol (actor 3)"), lobby.ToString());
        }
    }
}
