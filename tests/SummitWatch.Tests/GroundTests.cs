/*
 * Tests the host's ground control. A scripted lobby shows flung players pulled back to where they
 * last stood, flyers pulled down, and a repeat flyer locked so every takeoff is pulled until you
 * unlock them. FlightLock and PendingRescue are then checked on their timing: how flags build a
 * lock, when a pull is due, and when a pending rescue is handed out or skipped.
 */
using System.Linq;
using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J13: as host, the rescue of flung players, flyers pulled down and the flight lock; on FlightLock and PendingRescue.
    public class GroundTests
    {
        [Fact]
        public void HostPullsFlungAndFlyingPlayersBackAndLocksRepeatFlyers()
        {
            Lobby lobby = Lobby.Run("ground.txt");
            // This exact warp of Bob to (20, 0.3, 0) is counted between snapshots to show the lock
            // working and then stopping.
            const string pullBob = "net| RPC WarpPlayerRPC to All on Bob (2001) [(20.00, 0.30, 0.00), False]";
            Assert.True(lobby.Has("log| Host rescue: Dan was flung, but we never saw them stand anywhere"), lobby.ToString());
            Assert.Equal(1, lobby.Count("net| RPC WarpPlayerRPC to All on Carol (3001) [(-20.00, 0.30, 0.00), False]"));
            Assert.True(lobby.Has("log| Host rescue: Carol was flung, pulled them back to where they stood"), lobby.ToString());
            // No detector line for Carol means her hop was not treated as flight.
            Assert.False(lobby.Has("Carol (actor 3, id 300) ["), lobby.ToString());   // her hop is no flight
            Assert.True(lobby.Has("log| Ground flyers: pulled Bob back to where they last stood"), lobby.ToString());
            Assert.True(lobby.Has("log| Ground flyers: Bob didn't come down (their menu blocks the host's teleport): kick them"), lobby.ToString());
            Assert.True(lobby.Has("log| Flight lock: Bob was caught flying again; pulled down on every takeoff from now on"), lobby.ToString());
            // Locked: his takeoff after landing is pulled down; unlocked: the next one isn't.
            int[] shows = Enumerable.Range(0, lobby.Lines.Count).Where(i => lobby.Lines[i].StartsWith("gui| cursor")).ToArray();
            // Between the first two snapshots, while Bob is locked, he is pulled exactly once.
            Assert.Equal(1, lobby.Lines.Skip(shows[0]).Take(shows[1] - shows[0]).Count(l => l == pullBob));
            Assert.True(lobby.Has("log| Flight lock: Bob unlocked by you"), lobby.ToString());
            Assert.DoesNotContain(pullBob, lobby.Lines.Skip(shows[1]));
        }

        [Fact]
        public void FlightLockStartsAtTheNthFlagInItsWindowUntilUnlocked()
        {
            // FlightLock(2, 600): a lock starts when a second flag falls within 600 s. Note
            // returns true only for the flag that starts it.
            var lockout = new FlightLock(2, 600);
            Assert.False(lockout.Note(0));
            Assert.False(lockout.Locked(1, false));
            // The second argument of Locked marks a confirmed player, who is locked no matter how
            // many flags there are.
            Assert.True(lockout.Locked(1, true));           // CONFIRMED is always locked
            Assert.True(lockout.Note(100));
            Assert.False(lockout.Note(200));                // already locked: started only once
            Assert.True(lockout.Locked(300, false));
            // The lock lasts while two flags stay in the window. At 700 the flags at 100 and 200
            // remain; by 801 both are more than 600 s old.
            Assert.True(lockout.Locked(700, false));        // two flags still inside 600 s
            Assert.False(lockout.Locked(801, false));
            Assert.False(lockout.Note(802));
            // The flags at 802 and 803 form a fresh pair, so Note reports a new lock start.
            Assert.True(lockout.Note(803));                 // flags expired: a new lock starts again
            // Unlock lifts the lock at once, even though the two recent flags are still in the
            // window.
            lockout.Unlock();
            Assert.False(lockout.Locked(804, false));
        }

        [Theory]
        [InlineData(1.1, 0f, false, false, true)]
        [InlineData(0.5, 0.5f, false, false, true)]
        [InlineData(0.5, 0f, true, false, true)]
        [InlineData(0.5, 0.4f, false, false, false)]
        [InlineData(5.0, 5f, true, true, false)]
        public void LockedPlayersArePulledWhenOffTheirFeet(double airborne, float rise, bool walkingOnAir, bool excused, bool pull)
            => Assert.Equal(pull, FlightLock.ShouldPull(airborne, rise, walkingOnAir, excused));

        [Fact]
        public void HostRescueWaitsKeepsTheFirstFlingAndSkipsSelfRescued()
        {
            // A rescue is due 0.6 s after the first fling. The second fling at 10.3 does not move
            // it: the rescue is already due at 10.7, and it reports 10.
            var pending = new PendingRescue(0.6);
            Assert.False(pending.TakeDue(1, double.NegativeInfinity, out _));   // nothing flung
            pending.Flung(10);
            pending.Flung(10.3);
            Assert.False(pending.TakeDue(10.5, double.NegativeInfinity, out _));
            Assert.True(pending.TakeDue(10.7, double.NegativeInfinity, out double flungAt));
            Assert.Equal(10, flungAt);
            // TakeDue hands each rescue out only once.
            Assert.False(pending.TakeDue(11, double.NegativeInfinity, out _));  // taken
            pending.Flung(20);
            // The second argument is the time of the player's own rescue. At 19.6, against a fling
            // at 20, nothing is due.
            Assert.False(pending.TakeDue(21, 19.6, out _));                     // their own Summit Watch rescued them
        }
    }
}
