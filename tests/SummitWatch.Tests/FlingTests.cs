/*
 * Tests anti-fling protection for your own scout. A scripted lobby checks that impossible pushes
 * are undone, that flings are rescued back to the last stable spot, and that fast bodies stop
 * colliding with you for a while. FlingGuard's threshold helpers, SafeSpots, FlingEpisode,
 * FloatTimer and RescueLimiter are then checked at the edges of their limits. All times are in
 * seconds.
 */
using System.Linq;
using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J12: your scout against flings, through the example and on FlingGuard and its helpers.
    public class FlingTests
    {
        [Fact]
        public void PushesAreUndoneFlingsRescuedAndFastBodiesKeptOffForAWhile()
        {
            Lobby lobby = Lobby.Run("fling.txt");
            // Line returns the index of the first output line containing a fragment, so the tests
            // can compare the order of events.
            int Line(string part) => lobby.Lines.FindIndex(l => l.Contains(part));
            // Each "gui| cursor" line marks a snapshot point. Bodies reads the first two collision
            // lines printed after a given snapshot.
            int[] shows = Enumerable.Range(0, lobby.Lines.Count).Where(i => lobby.Lines[i].StartsWith("gui| cursor")).ToArray();
            string[] Bodies(int show) => lobby.Lines.Skip(shows[show]).Where(l => l.StartsWith("body|")).Take(2).ToArray();
            // Three snapshots are expected: after the push, after Carol's rescue, and after the
            // keep-off time has passed.
            Assert.True(shows.Length == 3, lobby.ToString());
            Assert.True(lobby.Has("log| Anti-fling: flung by Bob, but there was no stable spot to return to"), lobby.ToString());
            Assert.True(Line("log| Anti-fling: undid an impossible push from Bob") < shows[0], lobby.ToString());
            // After the push Bob passes through you; Carol, who walked up and was warped beside you, doesn't.
            Assert.Equal(new[] { "body| Bob passes through yours", "body| Carol collides with yours" }, Bodies(0));
            Assert.True(lobby.Has("net| event 148 to Others: [1, 5, 2, \"\", 0]"), lobby.ToString());
            Assert.True(lobby.Has("net| RPC WarpPlayerRPC to All on You (1001) [(0.00, 0.30, 0.00), False]"), lobby.ToString());
            Assert.True(lobby.Has("log| Anti-fling: flung by Bob, teleported you back to the last place you stood"), lobby.ToString());
            // Carol, flung beside you, is kept off; only her rescue claim is taken.
            Assert.True(Line("log| Anti-fling: Carol's body can't touch you for 30 s") > Line("log| Carol was flung by Bob and returned to safety"), lobby.ToString());
            // A rescue claim is accepted only from a player seen being flung, so Bob's claim is
            // ignored.
            Assert.True(lobby.Has("log| Ignored a rescue claim from Bob: they weren't seen being flung"), lobby.ToString());
            Assert.Equal("body| Carol passes through yours", Bodies(1)[1]);
            // AntiFlingSeconds later both can touch you again.
            Assert.True(Line("log| Anti-fling: Bob can touch you again") < shows[2], lobby.ToString());
            Assert.Equal(new[] { "body| Bob collides with yours", "body| Carol collides with yours" }, Bodies(2));
        }

        [Theory]
        [InlineData(0f, 0f, 41f, true)]
        [InlineData(0f, 0f, 39f, false)]
        [InlineData(0f, 60f, 10f, false)]   // slowing down is dampening
        public void ImpulseTooBigOnlyWhenItSpeedsUp(float before, float beforeY, float after, bool tooBig)
            => Assert.Equal(tooBig, FlingGuard.ImpulseTooBig(before, beforeY, 0f, after, 0f, 0f, 40f));

        [Theory]
        [InlineData(30f, 0f, 30f, true)]
        [InlineData(0f, 35f, 0f, true)]
        [InlineData(20f, -90f, 20f, false)]  // falling never counts
        public void FlingLaunches(float vx, float vy, float vz, bool launch)
            => Assert.Equal(launch, FlingGuard.IsFlingLaunch(vx, vy, vz, 40f, 35f));

        [Theory]
        [InlineData(2f, 0.5f, true)]
        [InlineData(0.7f, 0.02f, true)]
        [InlineData(0.5f, 0.02f, false)]
        [InlineData(5f, 0f, false)]
        public void BodiesFlingByJumpOrSpeed(float moved, float dt, bool flinging)
            => Assert.Equal(flinging, FlingGuard.BodyIsFlinging(moved, dt, 2f, 30f));

        [Theory]
        [InlineData(3.0, 0f, 5.0, true)]
        [InlineData(2.9, 0f, 1.0, false)]
        [InlineData(0.0, 0.6f, 1.0, true)]
        [InlineData(3.0, 0f, 5.1, false)]
        public void PuppetRescueNeedsSomeoneElseActingLately(double floating, float solid, double sinceOther, bool rescue)
            => Assert.Equal(rescue, FlingGuard.PuppetRescue(floating, solid, sinceOther));

        [Fact]
        public void RescueClaimsOnlyWithinFiveSecondsOfBeingSeenFast()
        {
            // Claims are accepted up to 5 s after you were seen fast: 10 to 15 passes, 15.5
            // doesn't.
            Assert.True(FlingGuard.AcceptRescueClaim(10.0, 15.0));
            Assert.False(FlingGuard.AcceptRescueClaim(10.0, 15.5));
        }

        [Fact]
        public void RescueSpotIsFromBeforeTheFlingOrItsFirstSafeSpot()
        {
            // SafeSpots(20) keeps spots for 20 s. The first Add argument is the time and the
            // second is the x the tests read back.
            var spots = new SafeSpots(20);
            spots.Add(1, 1, 0, 0);
            spots.Add(4, 4, 0, 0);
            spots.Add(6, 6, 0, 0);
            // A fling at 5 going back 0 gives the latest spot before 5, at x 4. Going back 3 gives
            // the latest spot at or before 2, at x 1.
            Assert.True(FlingGuard.TryRescueSpot(spots, 5, 0, out float x, out _, out _));
            Assert.Equal(4f, x);
            Assert.True(FlingGuard.TryRescueSpot(spots, 5, 3, out x, out _, out _));
            Assert.Equal(1f, x);
            Assert.True(FlingGuard.TryRescueSpot(spots, 5, 10, out x, out _, out _));   // nothing that old: the earliest before it
            Assert.Equal(1f, x);
            // Adding a spot at time 30 with a 20 s span drops the spots at 1, 4 and 6, so a fling
            // at 9 has nothing before it.
            spots.Add(30, 30, 0, 0);                                                   // keeps 20 s
            Assert.False(FlingGuard.TryRescueSpot(spots, 9, 0, out _, out _, out _));
        }

        [Fact]
        public void AnEpisodeStartsAtItsFirstTroubleAndEndsAfterQuiet()
        {
            // Trouble at 12, within 10 s of the trouble at 5, extends the episode but keeps its
            // start. The episode is active up to 22, 10 s after the last trouble, and not at 22.5.
            // Trouble at 30 then starts a new episode.
            var episode = new FlingEpisode(10);
            episode.Trouble(5);
            episode.Trouble(12);
            Assert.Equal(5, episode.Start);
            Assert.True(episode.Active(22));
            Assert.False(episode.Active(22.5));
            episode.Trouble(30);
            Assert.Equal(30, episode.Start);
        }

        [Fact]
        public void FloatTimerCountsOnlyUnsupportedAndNotFalling()
        {
            // Step(dt, supported, vy, excused) adds dt while unsupported and not falling fast. A
            // vy of -0.5 still counts; being supported, a vy of -2 or an excuse resets the timer
            // to zero.
            var timer = new FloatTimer();
            timer.Step(1f, false, 0f, false);
            timer.Step(1f, false, -0.5f, false);
            Assert.Equal(2, timer.Seconds);
            foreach ((bool supported, float vy, bool excused) in new[] { (true, 0f, false), (false, -2f, false), (false, 0f, true) })
            {
                timer.Step(1f, false, 0f, false);
                timer.Step(1f, supported, vy, excused);
                Assert.Equal(0, timer.Seconds);
            }
        }

        [Fact]
        public void RescuesAreThreeSecondsApartAndThreeInThirty()
        {
            // Rescues need 3 s between them and at most three in 30 s. The rescues at 0, 3 and 6
            // use all three, so 9 is refused; 30 is allowed once the rescue at 0 leaves the
            // window.
            var limiter = new RescueLimiter();
            Assert.True(limiter.Allow(0));
            Assert.False(limiter.Allow(2.5));
            Assert.True(limiter.Allow(3));
            Assert.True(limiter.Allow(6));
            Assert.False(limiter.Allow(9));
            Assert.True(limiter.Allow(30));
        }
    }
}
