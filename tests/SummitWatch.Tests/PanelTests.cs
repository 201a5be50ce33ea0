/*
 * Runs scripted lobbies through the example and checks what the overlay, panel, profile and config
 * windows and nametags draw, read from the gui, clip, tag, log and net lines in the output. The
 * config and nametag tests rely on Lobby.Again reusing the same folder, so a setting saved in one
 * run is read by the next.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SummitWatch.Tests
{
    // J17, J18, J19 and J24: what the overlay, the panel, the profile and config windows and the nametags show.
    public class PanelTests
    {
        [Fact]
        public void OverlayCyclesMiniThenPanelWithBadgesThenOffAndModFriendlyStopsTheShield()
        {
            var lobby = new Lobby(); // Zed was banned before this start
            Directory.CreateDirectory(Path.Combine(lobby.Dir, "BepInEx", "config"));
            // Seeds the bans file before the first run, so the panel's blacklist starts with the
            // one entry its button is expected to show.
            File.WriteAllText(Path.Combine(lobby.Dir, "BepInEx", "config", "summitwatch.bans.txt"), "900\t0\tZed\tcheating\n");
            lobby.Again("panel.txt");
            string all = lobby.ToString();
            Assert.True(lobby.Has("gui| label: No other scouts yet"), all);
            Assert.True(lobby.Has("gui| label: CONFIRMED · flight lock"), all);
            Assert.True(lobby.Has("gui| window: Summit Watch  (Ctrl+0 to close)"), all);
            Assert.True(lobby.Has("gui| label: IGNORED KICK"), all);
            Assert.True(lobby.Has("gui| label: Kicked this session"), all);
            Assert.True(lobby.Has("gui| button: Unkick"), all);
            Assert.True(lobby.Has("gui| button: > Your blacklist (1)"), all);
            // While the window is open, the cursor is freed and camera and input are off. The last
            // cursor line must be the locked one, so the run ends with the panel closed.
            Assert.True(lobby.Has("gui| cursor None, visible True; camera moves False, input False"), all);
            Assert.Equal("gui| cursor Locked, visible False; camera moves True, input True", lobby.Lines.Last(l => l.StartsWith("gui| cursor")));
            Assert.True(lobby.Has("log| Shield: refused Dave from killing you (RPCA_Die)"), all);
            Assert.Equal(1, lobby.Count("ran| RPCA_Die on You"));
        }

        [Fact]
        public void ProfileCopiesBansKicksAndSetsRolesAsHostAndRequestsAsTrustedClient()
        {
            // clip lines are what was put on the clipboard: the id alone, then a full report. The
            // Click again button stands for the first click of a two-click action, and the later
            // lines show Bob added to and then removed from the blacklist.
            Lobby lobby = Lobby.Run("profile.txt");
            string all = lobby.ToString();
            Assert.True(lobby.Has("clip| 200"), all);
            Assert.True(lobby.Has("clip| Summit Watch report: Bob (id 200, actor 2)"), all);
            Assert.True(lobby.Has("log| Report copied for Bob (actor 2)"), all);
            Assert.True(lobby.Has("gui| button: Click again"), all);
            Assert.True(lobby.Has("log| Blacklist: added Bob (200): banned by you at 0%"), all);
            Assert.True(lobby.Has("log| Blacklist: removed Bob (200)"), all);
            Assert.True(lobby.Has("log| Role: Bob is now Trusted"), all);
            Assert.True(lobby.Has("log| Kicked Carol (actor 3) by you"), all);
            Assert.True(lobby.Has("gui| label: Saved for when you host:"), all);
            Assert.True(lobby.Has("gui| label: Role here: Not trusted (set by the host)"), all);
            Assert.True(lobby.Has("log| Kick request sent for Erin"), all);
            Assert.True(lobby.Has("gui| label: Request kick: you can ask again in 30 s"), all);
        }

        [Fact]
        public void ConfigEditsWorkAtOnceAreSavedOnCloseReadBackAndResetWithTwoClicks()
        {
            Lobby lobby = Lobby.Run("config.txt");
            string all = lobby.ToString();
            Assert.True(lobby.Has("gui| button: Top right  >"), all);
            Assert.True(lobby.Has("gui| label: +1 more"), all);
            Assert.Contains("MaxLines = 2", lobby.Config);
            Assert.Contains("Corner = TopRight", lobby.Config);
            Assert.Contains("ToastsEnabled = false", lobby.Config);
            Assert.Contains("Opacity = 0.75", lobby.Config);

            // Runs the reset script in the same folder, so it starts from the settings saved
            // above. After the reset, the General values read back as MaxLines 12, Corner TopLeft
            // and ToastsEnabled true.
            lobby.Again("config-reset.txt");
            all = lobby.ToString();
            Assert.True(lobby.Has("gui| button: Top right  >"), all);
            Assert.True(lobby.Has("log| Config: 2 settings set back to default (General)"), all);
            Assert.Contains("MaxLines = 12", lobby.Config);
            Assert.Contains("Corner = TopLeft", lobby.Config);
            Assert.Contains("ToastsEnabled = true", lobby.Config);
        }

        [Fact]
        public void NametagsGetASlotEachGrowThePoolAndStandOverGhostsUnlessSwitchedOff()
        {
            Lobby lobby = Lobby.Run("nametags.txt");
            string all = lobby.ToString();
            Assert.True(lobby.Has("tag| slot 3: Erin at 2.0 1.2 8.0, shown"), all);
            Assert.True(lobby.Has("tag| slot 1: Carol at 1.0 2.7 5.0, shown"), all);

            string path = Path.Combine(lobby.Dir, "BepInEx", "config", "summitwatch.cfg");
            // Edits the config the first run saved. Replace does nothing if those lines aren't
            // written exactly as "= true", in which case the rerun would still show the fixed
            // tags.
            File.WriteAllText(path, lobby.Config.Replace("FixNametags = true", "FixNametags = false").Replace("GhostNametags = true", "GhostNametags = false"));
            lobby.Again("nametags.txt");
            all = lobby.ToString();
            // With both switched off, Erin takes slot 0, Carol's tag sits at 1.2 instead of 2.7,
            // and slot 3 is never used.
            Assert.True(lobby.Has("tag| slot 0: Erin at 2.0 1.2 8.0, shown"), all);
            Assert.True(lobby.Has("tag| slot 1: Carol at 1.0 1.2 5.0, shown"), all);
            Assert.False(lobby.Has("tag| slot 3"), all);
        }
    }
}
