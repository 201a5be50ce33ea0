using System;

namespace SummitWatch.Core
{
    // One snapshot of a player, in game units.
    public struct Sample
    {
        public double Time;          // seconds
        public float PacketGap;      // seconds since the previous snapshot
        public float X, Y, Z;
        public float VX, VY, VZ;
        public bool Grounded;
        public bool Climbing;
        public bool Rope;
        public bool Sprinting;
        public float Stamina, MaxStamina;
        public float ExtraStamina;
        public float Hunger;
        public float Injury;
        public bool DownOrCarried;
        public bool FlightExempt;
        public bool LandingExempt;
        public bool InRun;
        public bool Warping;         // teleported recently
        public float SolidThickness; // thickest solid collider under the feet
        public bool Hanging;
        public bool HungerBlocked;   // hunger is paused
        public bool StaminaBuffed;
        public bool SpeedBuffed;     // running speed is boosted
        public bool AtCheckpoint;    // current spawn matches a waiting checkpoint
        public bool JumpExempt;      // jump boosters in work
        public bool OwnJump;         // speed boost came from this player's own character jump
        public float FloorBelow;
        /// <summary>
        /// VY is left out so that falling or jumping does not count as running speed. For example,
        /// VX 3 and VZ 4 give 5.
        /// </summary>
        public float HorizontalSpeed => (float)Math.Sqrt(VX * VX + VZ * VZ);
    }

    // Time step between successive moments.
    public static class Clock
    {
        // Seconds since the previous moment; 0 on the first call or when the gap is negative or longer than maxDt.
        public static double Step(ref double last, double now, double maxDt = 0.5)
        {
            // last must start as NaN so that the first call returns 0.
            double prev = last;
            last = now;
            if (double.IsNaN(prev)) return 0;
            double dt = now - prev;
            // The comparisons are negated so that a NaN dt also yields 0. For example, last 10.0
            // and now 10.3 give 0.3, while now 11.0 gives 0.
            return !(dt < 0) && !(dt > maxDt) ? dt : 0;
        }
    }
}
