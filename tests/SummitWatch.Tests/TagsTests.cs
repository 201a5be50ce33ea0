/*
 * Tests cheat-menu tags and mod detection. A replayed lobby checks that a menu's own tag is proof
 * against its holder, that a tag put on someone else is not, and that unlisted mod signals hold a
 * player's percent at 25. CheatTags' extra-tag parsing and matching and KnownMods' list parsing
 * and cheat chances are then checked directly.
 */
using System.Collections.Generic;
using System.IO;
using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J15: cheat-menu tags and mods seen.
    public class TagsTests
    {
        [Fact]
        public void OwnTagsAreProofOthersTagsAreNotAndOtherSignalsAreModsThatHoldThePercentUp()
        {
            // Adds one extra tag, GhostMenu for a Ghost menu; UserID is a game key and is expected
            // to be ignored.
            Lobby lobby = Lobby.Run("tags.txt", cfg: "[General]\nExtraCheatTags = GhostMenu=Ghost, UserID\n");
            string all = lobby.ToString();
            Assert.True(lobby.Has("log| Bob (actor 2, id 200) [CheatMenu, PROOF] is running the Atlas cheat menu"), all);
            Assert.True(lobby.Has("log| Dee (actor 4, id 400) [CheatMenu, PROOF] is running the Ghost cheat menu"), all);
            Assert.True(lobby.Has("log| Cheat menu tag: Bob (actor 2) put the Cherry tag \"CherryOwner\" on Carol: not counted against Carol"), all);
            // Carol gets no detector line at all, even though Bob tagged her and she runs mods.
            Assert.False(lobby.Has("Carol (actor 3, id 300) ["), all);
            Assert.True(lobby.Has("log| Mods seen: Carol runs an unlisted mod (25% likely a cheat; sent network call \"HudSync\")"), all);
            Assert.True(lobby.Has("log| Mods seen: Carol runs an unlisted mod (25% likely a cheat; sent player tag \"HudMod\")"), all);
            Assert.Equal(2, lobby.Count("log| Mods seen:")); // not UserID, JumpRpc or the room settings no listed mod sets
            // Carol's percent label is the line right after her button, showing the mod floor of
            // 25 and the Watch band.
            int carol = lobby.Lines.IndexOf("gui| button: Carol");
            Assert.Equal("gui| label: 25%  Watch", lobby.Lines[carol + 1]);
            Assert.Contains("gui| label:     Mods (keeps them at 25%+): unlisted mod 25%", lobby.Lines);
        }

        [Fact]
        public void ExtraTagsSkipGameKeysAndBlanksAndMatchAfterTheMenusOwnTags()
        {
            // Keys and values are trimmed, empty entries and the game key UserID are skipped, and
            // a bare name or an empty value falls back to the key. AtlUser=Mine is kept, yet
            // TryMatch still reports Atlas because the menu's own tags are matched first. Matching
            // is case-sensitive and a null tag never matches.
            Dictionary<string, string> extra = CheatTags.ParseExtra(" GhostMenu = Ghost ,UserID=Sneaky,, Solo,Blank=,AtlUser=Mine");
            Assert.Equal(new[] { "GhostMenu", "Solo", "Blank", "AtlUser" }, extra.Keys);
            Assert.Equal(new[] { "Ghost", "Solo", "Blank", "Mine" }, extra.Values);
            Assert.True(CheatTags.TryMatch("GhostMenu", extra, out CheatTags.Tag tag));
            Assert.Equal(("Ghost", false), (tag.Menu, tag.Owner));
            Assert.True(CheatTags.TryMatch("AtlUser", extra, out tag));
            Assert.Equal("Atlas", tag.Menu);
            Assert.True(CheatTags.TryMatch("CherryOwner", null, out tag) && tag.Owner);
            Assert.False(CheatTags.TryMatch("ghostmenu", extra, out _));
            Assert.False(CheatTags.TryMatch(null, extra, out _));
            Assert.Empty(CheatTags.ParseExtra(null));
            Assert.StartsWith("is the owner of the Cherry cheat menu", CheatTags.Reason("CherryOwner", tag));
        }

        [Fact]
        public void TheModListReadsMatchersAndCheatLinesAndSkipsTheRest()
        {
            // Only the HudSync rpc and CubeX prop lines count. A matcher with no '=', no ':', an
            // empty name, or only blank mods is skipped. Cheat values are clamped (150 to 100), a
            // non-number leaves the default, and rpc matchers do not answer property lookups.
            KnownMods known = KnownMods.Parse("# list\r\nrpc:HudSync = Hud | Cam\nprop:CubeX = Cube-X\ncheat:Cube-X = 90\n" +
                "cheat:Hud = 150\ncheat:Cam = x\nprop:NoEquals\nnocolon = A\nrpc: = A\nprop:Empty = | \n");
            Assert.Equal(2, known.Count);
            Assert.True(known.TryRpc("HudSync", out string[] mods));
            Assert.Equal(new[] { "Hud", "Cam" }, mods);
            Assert.False(known.TryProperty("HudSync", out _));
            Assert.False(known.TryProperty("Empty", out _));
            Assert.Equal(100, known.CheatChance("Hud"));
            Assert.Equal(KnownMods.DefaultCheat, known.CheatChance("Cam"));
            Assert.Equal(53, known.CheatChance(mods)); // (100 + 5) / 2, rounded up
            Assert.Equal(KnownMods.UnlistedCheat, known.CheatChance((string[])null));
            Assert.True(known.TryProperty("CubeX", out mods));
            Assert.Equal(90, known.CheatChance(mods));
            // Describe lists the first three names and counts the rest.
            Assert.Equal("one of A, B, C (+1 more)", KnownMods.Describe(new[] { "A", "B", "C", "D" }));
            Assert.Equal(0, KnownMods.Parse(null).Count);
        }
    }
}
