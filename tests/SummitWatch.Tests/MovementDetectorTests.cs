/*
 * Checks the movement detectors in two ways. A scripted lobby must log each cheater under its
 * detector and leave the clean player alone, and a rerun shows that a disabled detector goes quiet
 * and that calibration mode writes a CSV. Each ISampleDetector is also fed a synthetic track built
 * from a Case row. A row gives a sample function of time and index, a duration, a step and the
 * number of hits expected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J3: the eleven movement detectors, from the example and one by one.
    public class MovementDetectorTests
    {
        [Fact]
        public void EachCheatGivesItsEvidenceCleanPlayNoneAndSettingsSwitchAndRecord()
        {
            Lobby lobby = Lobby.Run("j3-moves.txt");
            // Matches only log lines that begin with that player's prefix and also contain the
            // bracketed detector name, so the name appearing elsewhere in the output doesn't
            // count.
            bool Hit(string who, string det) => lobby.Lines.Any(l => l.StartsWith($"log| {who} (actor") && l.Contains($"[{det}]"));
            foreach (var (who, det) in new[] { ("Flo", "Flight"), ("Flo", "DefyGravity"), ("Sam", "Speed"), ("Tom", "Teleport"),
                         ("Nia", "Noclip"), ("Stu", "Stamina"), ("Hal", "Hunger"), ("Lou", "Landing"), ("Jay", "SuperJump"),
                         ("Fin", "Fling"), ("Gus", "GroundedInAir") })
                Assert.True(Hit(who, det), $"{who} {det}\n{lobby}");
            Assert.Equal(1, lobby.Lines.Count(l => l.StartsWith("log| Tom (actor") && l.Contains("[Teleport]"))); // the warp is muted
            // Cat is the clean player here, so no log line may start with Cat at all.
            Assert.DoesNotContain(lobby.Lines, l => l.StartsWith("log| Cat (actor"));

            string config = Path.Combine(lobby.Dir, "BepInEx", "config", "summitwatch.cfg");
            // Overwrites the config the first run left in the same folder, turning calibration
            // mode on and the Noclip detector off, before rerunning the same script.
            File.WriteAllText(config, "[General]\nCalibrationMode = true\n\n[Detector.Noclip]\nEnabled = false\n");
            lobby.Again("j3-moves.txt");
            Assert.False(Hit("Nia", "Noclip"), lobby.ToString());
            Assert.True(Hit("Sam", "Speed"), lobby.ToString());
            // Single() fails unless exactly one calibration file exists in the logs folder.
            string csv = File.ReadAllText(Directory.GetFiles(Path.Combine(lobby.Dir, "BepInEx", "SummitWatch", "logs"), "*_calibration.csv").Single());
            Assert.StartsWith("time,actor,name,gap,x,y,z", csv);
            // By the header, this row is actor 5, Nia, a gap of 0.4 and position 28, 0, 20; the
            // later columns are matched as written.
            Assert.Contains(",5,\"Nia\",0.4,28,0,20,10,0,0,10,1,", csv);
        }

        /// <summary>
        /// Air samples are not grounded and Ground samples are; both leave every other field at its
        /// default.
        /// </summary>
        private static Sample Air(float y, float vy = 0) => new Sample { Y = y, VY = vy };
        private static Sample Ground(float y = 0) => new Sample { Y = y, Grounded = true };

        // Stands on a ledge `from` m up, steps off at t=1 and falls 20 m/s to the ground at t=3.
        private static Func<double, int, Sample> Fall(float from, float injury = 0, bool exempt = false)
            => (t, i) => t < 0.9 ? Ground(from)
                : t < 2.9 ? new Sample { Y = from * (float)(2.9 - t) / 2f, VY = -20, LandingExempt = exempt }
                : new Sample { Grounded = true, Injury = t > 3.3 ? injury : 0 };

        /// <summary>
        /// Steps 5 to 8 are airborne, rising to `peak` at step 7 while vertical speed drops from 8
        /// to -4; every other step stands on the ground. At the default 0.2 s step that spans t=1.0
        /// to 1.6. `own` and `boosted` set OwnJump and JumpExempt on the airborne samples only.
        /// </summary>
        private static Func<double, int, Sample> Jump(float peak, bool own = true, bool boosted = false)
            => (t, i) => i < 5 || i > 8 ? Ground()
                : new Sample { Y = peak * new[] { .4f, .8f, 1f, .85f }[i - 5], VY = new[] { 8f, 4f, .5f, -4f }[i - 5], OwnJump = own, JumpExempt = boosted };

        /// <summary>
        /// The array order differs from the parameters: step moves to fourth place to match the
        /// theory method's signature, which xUnit fills by position.
        /// </summary>
        private static object[] Case(string name, Func<ISampleDetector> make, double seconds, Func<double, int, Sample> at, int hits,
            string reason = "", double step = 0.2)
            => new object[] { name, make, seconds, step, at, hits, reason };

        /// <summary>
        /// The teleport row traces like this: x is 40 from t=1.0, back to 0 from 1.4, and 40 again
        /// from 2.2, three jumps in all. Two hits are expected, the last reporting +1 more, so one
        /// jump is folded into a later hit. The lag rows use a 0.6 s step, so PacketGap is 0.6 on
        /// every update.
        /// </summary>
        public static IEnumerable<object[]> Cases => new[]
        {
            Case("flight: hovers 8 s", () => new FlightDetector(), 8.5, (t, i) => Air(8), 3, "airborne 8 s"),
            Case("flight: launched, then hovers", () => new FlightDetector(), 8.5, (t, i) => Air(8, i == 0 ? 12 : 0), 0),
            Case("flight: falls", () => new FlightDetector(), 8.5, (t, i) => Air(8, -5), 0),
            Case("flight: takes a hold every 3 s", () => new FlightDetector(), 8.5, (t, i) => new Sample { Y = 8, Climbing = i % 15 == 0 }, 0),
            Case("speed: runs 20 m/s", () => new SpeedDetector(), 1.5, (t, i) => new Sample { Grounded = true, VX = 20 }, 1, "ran 20 m/s"),
            Case("speed: runs at the limit", () => new SpeedDetector(), 1.5, (t, i) => new Sample { Grounded = true, VX = 12 }, 0),
            Case("speed: speed-buffed", () => new SpeedDetector(), 1.5, (t, i) => new Sample { Grounded = true, VX = 20, SpeedBuffed = true }, 0),
            Case("speed: in the air", () => new SpeedDetector(), 1.5, (t, i) => new Sample { VX = 20 }, 0),
            Case("teleport: 40 m, back within 1 s, and on again", () => new TeleportDetector(), 2.5,
                (t, i) => new Sample { X = t < 0.9 || (t > 1.3 && t < 2.1) ? 0 : 40 }, 2, "jumped 40 m in one update (+1 more since the last one)"),
            Case("teleport: 40 m after a lag", () => new TeleportDetector(), 2.4, (t, i) => new Sample { X = t < 1 ? 0 : 40 }, 0, step: 0.6),
            Case("teleport: 40 m while warping", () => new TeleportDetector(), 2, (t, i) => new Sample { X = t < 1 ? 0 : 40, Warping = true }, 0),
            Case("noclip: through 2 m of rock", () => new NoclipDetector(), 0.2, (t, i) => new Sample { SolidThickness = i * 2 }, 1, "(2.0 m)"),
            Case("noclip: through 0.5 m", () => new NoclipDetector(), 0.2, (t, i) => new Sample { SolidThickness = i * 0.5f }, 0),
            Case("stamina: sprints 16 s on a full bar", () => new StaminaDetector(), 16,
                (t, i) => new Sample { Grounded = true, Sprinting = true, VX = 8, Stamina = 1 }, 1, "15 s of sprinting"),
            Case("stamina: sprints on extra stamina", () => new StaminaDetector(), 16,
                (t, i) => new Sample { Grounded = true, Sprinting = true, VX = 8, Stamina = 1, ExtraStamina = 0.5f }, 0),
            Case("stamina: sprints as the bar drains", () => new StaminaDetector(), 16,
                (t, i) => new Sample { Grounded = true, Sprinting = true, VX = 8, Stamina = 1 - i * 0.01f }, 0),
            Case("stamina: sprints with a 1.2 s gap", () => new StaminaDetector(), 16,
                (t, i) => new Sample { Grounded = true, Sprinting = true, VX = 8, Stamina = 1, Time = i < 40 ? 0 : 1.2 }, 0),
            Case("hunger: never rises in a run", () => new HungerDetector(), 490, (t, i) => new Sample { InRun = true, Hunger = .1f }, 1, "8 min", 10),
            Case("hunger: paused", () => new HungerDetector(), 490, (t, i) => new Sample { InRun = true, Hunger = .1f, HungerBlocked = true }, 0, "", 10),
            Case("hunger: rises slowly", () => new HungerDetector(), 490, (t, i) => new Sample { InRun = true, Hunger = .1f + i * .001f }, 0, "", 10),
            Case("landing: 40 m unhurt", () => new LandingDetector(), 6, Fall(40), 1, "landed a 40 m fall unhurt"),
            Case("landing: 40 m, hurt", () => new LandingDetector(), 6, Fall(40, .3f), 0),
            Case("landing: 40 m under a parasol", () => new LandingDetector(), 6, Fall(40, 0, true), 0),
            Case("superjump: own jump 7 m", () => new SuperJumpDetector(), 2.5, Jump(7), 1, "jumped 7 m high"),
            Case("superjump: own jump 3 m", () => new SuperJumpDetector(), 2.5, Jump(3), 0),
            Case("superjump: 7 m sent by someone else", () => new SuperJumpDetector(), 2.5, Jump(7, false), 0),
            Case("superjump: 7 m on a booster", () => new SuperJumpDetector(), 2.5, Jump(7, true, true), 0),
            Case("fling: 40 m back and forth", () => new FlingDetector(), 3, (t, i) => new Sample { X = i % 2 * 40 }, 1, "8 times", 0.1),
            Case("fling: 40 m back and forth, lagging", () => new FlingDetector(), 9, (t, i) => new Sample { X = i % 2 * 40 }, 0, "", 0.6),
            Case("fling: 40 m onward each update", () => new FlingDetector(), 3, (t, i) => new Sample { X = i * 40 }, 0, "", 0.1),
            Case("groundedinair: stands 10 m up", () => new GroundedInAirDetector(), 3, (t, i) => new Sample { Grounded = true, FloorBelow = 10 }, 1, "10 m up"),
            Case("groundedinair: stands on a ledge", () => new GroundedInAirDetector(), 3, (t, i) => new Sample { Grounded = true, FloorBelow = 1 }, 0),
            Case("defygravity: hovers", () => new GravityDetector(), 3, (t, i) => Air(8), 1, "floated in the air"),
            Case("defygravity: rises 2 m/s", () => new GravityDetector(), 3, (t, i) => Air(8 + 2 * (float)t), 1, "kept rising"),
            Case("defygravity: sinks 1 m/s", () => new GravityDetector(), 3, (t, i) => Air(8 - (float)t), 1, "sank through the air"),
            Case("defygravity: falls from a jump", () => new GravityDetector(), 3, (t, i) => Air(20 + 8 * (float)t - 4.9f * (float)(t * t)), 0),
            Case("defygravity: hovers on a booster", () => new GravityDetector(), 3, (t, i) => new Sample { Y = 8, JumpExempt = true }, 0),
        };

        [Theory]
        [MemberData(nameof(Cases))]
        public void EachDetectorFiresOnItsCheatAndNotOnItsExcuses(string name, Func<ISampleDetector> make, double seconds, double step,
            Func<double, int, Sample> at, int hits, string reason)
        {
            ISampleDetector d = make();
            var found = new List<Hit>();
            // The small tolerance keeps the final sample at `seconds` when i * step lands a hair
            // above it in floating point.
            for (int i = 0; i * step <= seconds + 1e-9; i++)
            {
                Sample s = at(i * step, i);
                // The Time a row returns is an offset. The stamina gap row returns 1.2 from step
                // 40 on, so the clock jumps by 1.2 s once and stays shifted.
                s.Time += i * step; // a case may add a lag
                // Rows that leave PacketGap at 0 get the step as their gap; the first sample keeps
                // 0.
                if (s.PacketGap == 0 && i > 0) s.PacketGap = (float)step;
                Hit h = d.Observe(s);
                if (h != null) found.Add(h);
            }
            Assert.True(hits == found.Count, $"{name}: {found.Count} hits");
            // Every hit must carry the detector's own Id. Only the last hit's reason is checked,
            // so the teleport row's +1 more belongs to its second hit.
            Assert.All(found, h => Assert.Equal(d.Id, h.Detector));
            if (hits > 0) Assert.Contains(reason, found.Last().Reason);
        }
    }
}
