/*
 * Checks the warning feature end to end and in parts: a scripted lobby run must send, copy, show
 * and log a warning and gate received ones, while the sanitizing, composing and rate-limiting
 * helpers are pinned case by case.
 */
using System.Collections.Generic;
using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J20: warnings sent and received.
    public class WarningTests
    {
        [Fact]
        public void WarnLobbySendsCopiesAndShowsAndAtMostOneWarningASenderIsShownIn30Seconds()
        {
            // Every check below reads the recorded output lines of this one scripted run, and each
            // assert passes the full dump so that a failure shows the whole transcript.
            Lobby lobby = Lobby.Run("warnings.txt");
            string all = lobby.ToString();
            const string text = "[Summit Watch] Bob CONFIRMED cheating: is running the Atlas cheat menu";
            Assert.True(lobby.Has("net| event 147 to Others: \"" + text), all);
            Assert.True(lobby.Has("clip| " + text), all);
            Assert.True(lobby.Has("feed| <color=#FF6B6B>You warns:</color> " + text), all);
            Assert.True(lobby.Has("log| Warning sent (copied to clipboard): " + text), all);
            // Relative positions tie each button state to a spot in the transcript: disabled two
            // lines after the Carol button, enabled two lines before Copy report.
            Assert.Equal("gui| button: Warn lobby [disabled]", lobby.Lines[lobby.Lines.IndexOf("gui| button: Carol") + 2]);
            Assert.Equal("gui| button: Warn lobby", lobby.Lines[lobby.Lines.IndexOf("gui| button: Copy report") - 2]);

            Assert.True(lobby.Has("feed| <color=#FF6B6B>Carol warns:</color> Bob is flying"), all);
            Assert.True(lobby.Has("log| Warning received from Carol (actor 3): Bob is flying"), all);
            Assert.True(lobby.Has("log| Warning received from Bob (actor 2): Carol is lying"), all);
            Assert.True(lobby.Has("log| Warning received from Carol (actor 3): later"), all);
            // Exact counts, unlike Has, fail the test if any further received or shown warning
            // slips through.
            Assert.Equal(3, lobby.Count("log| Warning received"));
            Assert.Equal(4, lobby.Count("feed| "));
        }

        [Theory]
        [InlineData("<color=red>Bob</color>\tflies\n\n fast", "Bob flies fast")]
        [InlineData("<b></b> <i> </i>", "")]
        [InlineData(null, "")]
        [InlineData("a > b \\ c <", "a b c")]
        public void WarningsAreStrippedOfRichTextAndControlCharacters(string raw, string shown)
            => Assert.Equal(shown, WarningText.Sanitize(raw));

        [Fact]
        public void LongTextAndNamesAreCutAndANamelessScoutIsNamed()
        {
            string cut = WarningText.Sanitize(new string('x', 300));
            Assert.Equal(WarningText.MaxLength, cut.Length);
            // A 300-character text is cut so that, ellipsis included, its length equals MaxLength.
            Assert.EndsWith("x...", cut);
            Assert.Equal(WarningText.MaxNameLength, WarningText.SanitizeName(new string('n', 40)).Length);
            Assert.Equal("Unknown scout", WarningText.SanitizeName("<b></b>"));
        }

        [Fact]
        public void AWarningNamesTheProofOrThePercentWithAtMostTwoReasons()
        {
            // A confirmed result quotes the proof hit's reason, strips tags from the name and adds
            // a closing period.
            var proof = new Hit("CheatMenu", 1f, "is running a menu", "", 0, true);
            Assert.Equal("[Summit Watch] Bob CONFIRMED cheating: is running a menu.",
                WarningText.Compose("<i>Bob</i>", new ScoreResult { Confirmed = true, ProofHit = proof }));
            var result = new ScoreResult { Percent = 45, Detectors = new List<DetectorScore>() };
            Assert.Equal("[Summit Watch] Bob is 45% likely griefing.", WarningText.Compose("Bob", result));
            foreach (string reason in new[] { "flew", "sped", "warped" })
                result.Detectors.Add(new DetectorScore { Latest = new Hit("X", 0.3f, reason, "", 0) });
            // Of three detector reasons only the first two appear, joined by "; ".
            Assert.Equal("[Summit Watch] Bob is 45% likely griefing: flew; sped.", WarningText.Compose("Bob", result));
        }

        [Fact]
        public void TheLimiterAllowsOneASenderAnIntervalEachSenderApart()
        {
            var limit = new RateLimiter(30);
            Assert.True(limit.Allow(3, 0));
            Assert.False(limit.Allow(3, 29.9));
            Assert.True(limit.Allow(2, 29.9));
            // At 30 the interval since 0 has fully passed, so it is allowed; the denial at 29.9
            // did not restart the window.
            Assert.True(limit.Allow(3, 30));
            // The window now counts from 30, so 45 is still inside it.
            Assert.False(limit.Allow(3, 45));
        }
    }
}
