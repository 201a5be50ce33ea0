using System;
using System.Collections.Generic;

namespace SummitWatch.Core
{
    /// <summary>
    /// Movement mods move you with a transform or rigidbody rather than actually
    /// moving your character, so a mod that spins the body back and forth reads
    /// as the whole run stretching and snapping back.
    /// </summary>
    public sealed class FlingDetector : ISampleDetector
    {
        /// <summary>
        /// Sets the rules for a jump and a reversal. A reversal is a jump over _minDistance whose
        /// direction is more than 90 degrees from the previous such jump; _reversals of them within
        /// _window seconds give a hit, and then _cooldown seconds pass with none counted.
        /// </summary>
        private readonly float _minDistance;   // how far a position jump must go to count
        private readonly float _maxGap;        // largest time gap the decision covers
        private readonly float _weight;
        private readonly int _reversals;
        private readonly double _window;
        private readonly double _cooldown;
        private bool _has;
        private bool _hasDir;
        private float _x, _y, _z, _dx, _dy, _dz;
        private readonly Queue<double> _times = new Queue<double>();
        /// <summary>
        /// Negative infinity means the very first qualifying reversal is never inside a cooldown.
        /// </summary>
        private double _quietUntil = double.NegativeInfinity;

        public FlingDetector(float minDistance = 25f, float maxGap = 0.5f, int reversals = 8,
                             double windowSeconds = 2.0, double cooldownSeconds = 10.0, float weight = 0.6f)
        {
            _minDistance = minDistance; _maxGap = maxGap; _reversals = reversals;
            _window = windowSeconds; _cooldown = cooldownSeconds; _weight = weight;
        }

        public string Id { get { return "Fling"; } }

        public Hit Observe(Sample s)
        {
            // The position is stored even when the sample is then discarded, so the next sample
            // always measures from here. After construction or Reset the delta is against stale
            // values, and the !had check throws it away.
            bool had = _has;
            float vx = s.X - _x, vy = s.Y - _y, vz = s.Z - _z;
            _x = s.X; _y = s.Y; _z = s.Z; _has = true;

            // A jump is a position change in the instant. If it happens between
            // two samples quite far apart, those two samples stop describing a
            // continuous run, so the direction is forgotten rather than compared.
            if (!had || s.Warping || s.DownOrCarried || s.AtCheckpoint || s.PacketGap > _maxGap)
            { _hasDir = false; return null; }

            float dist = (float)Math.Sqrt(vx * vx + vy * vy + vz * vz);
            // Moves at or under the threshold leave the remembered direction alone, so small steps
            // between two big jumps don't break the comparison.
            if (dist <= _minDistance) return null;
            // A negative dot product means more than 90 degrees apart. Previous (30,0,0) and now
            // (-30,0,0) give -900, a reversal; now (0,30,0) gives 0, not one.
            bool reversed = _hasDir && (vx * _dx + vy * _dy + vz * _dz) < 0f;
            // The direction is updated during the cooldown too, so the first reversal after it
            // compares against the latest jump.
            _dx = vx; _dy = vy; _dz = vz; _hasDir = true;
            if (!reversed || s.Time < _quietUntil) return null;

            // The queue holds only counted reversals, trimmed to those within _window of the
            // current one, so Peek is the oldest still in range.
            _times.Enqueue(s.Time);
            while (_times.Count > 0 && s.Time - _times.Peek() > _window) _times.Dequeue();
            if (_times.Count >= _reversals)
            {
                // With the defaults, 8 reversals at t=10.0 to t=11.4 give span 1.4 s and n 8.
                double span = s.Time - _times.Peek();
                int n = _times.Count;
                _times.Clear();                          // or it re-fires on every later move
                // Reversals before this time are not enqueued at all.
                _quietUntil = s.Time + _cooldown;
                return new Hit(Id, _weight,
                    string.Format("jittered back and forth {0:0} m, {1} times in {2:0.0} s (fling cheat)",
                                  dist, n, span),
                    string.Format("distance={0:0.0}m reversals={1} span={2:0.00}s gap={3:0.00}s",
                                  dist, n, span, s.PacketGap),
                    s.Time);
            }
            return null;
        }

        /// <summary>
        /// The old position fields are left as they are. _has being false makes the next sample
        /// only re-seed them.
        /// </summary>
        public void Reset() { _has = false; _hasDir = false; _times.Clear(); _quietUntil = double.NegativeInfinity; }
    }

    /// <summary>
    /// Flags a body the game reports as standing while the floor is more than _minFloor below, held
    /// for _seconds of unbroken samples.
    /// </summary>
    public sealed class GroundedInAirDetector : ISampleDetector
    {
        private readonly float _minFloor;
        private readonly float _weight;
        private readonly double _seconds;
        private readonly double _cooldown;
        /// <summary>
        /// NaN means no standing streak is running.
        /// </summary>
        private double _since = double.NaN;
        private double _quietUntil = double.NegativeInfinity;

        public GroundedInAirDetector(float minFloor = 2.5f, double seconds = 1.0, double cooldownSeconds = 10.0, float weight = 0.6f)
        { _minFloor = minFloor; _seconds = seconds; _cooldown = cooldownSeconds; _weight = weight; }

        public string Id { get { return "GroundedInAir"; } }

        public Hit Observe(Sample s)
        {
            bool standing = s.Grounded && !s.Climbing && !s.Rope && !s.Hanging
                            && !s.DownOrCarried && !s.Warping && s.PacketGap <= 0.5f
                            && s.FloorBelow > _minFloor;
            if (!standing) { _since = double.NaN; return null; }
            if (double.IsNaN(_since)) _since = s.Time;
            // The cooldown does not restart the streak. With the defaults, a streak from t=0 fires
            // at 1.0 and, if still unbroken, again at 11.0 with held=11.0.
            if (s.Time - _since < _seconds || s.Time < _quietUntil) return null;
            _quietUntil = s.Time + _cooldown;
            return new Hit(Id, _weight,
                string.Format("walked or stood in mid-air: their game says they're on the ground, {0:0} m up", s.FloorBelow),
                string.Format("floor_below={0:0.0}m held={1:0.0}s", s.FloorBelow, s.Time - _since),
                s.Time);
        }

        public void Reset() { _since = double.NaN; _quietUntil = double.NegativeInfinity; }
    }

    /// <summary>
    /// Long enough in the air, a body that keeps rising, hovers, or sinks
    /// slower than a fall would is not being pulled down by gravity.
    /// </summary>
    public sealed class GravityDetector : ISampleDetector
    {
        private readonly double _minAir, _step, _hold, _cooldown;
        private readonly float _minDecel, _maxSink;
        private readonly float _weight;
        /// <summary>
        /// (time, Y) pairs of the current airborne stretch, trimmed to the last 3 s. That stays
        /// longer than the 2 * _step lookback needs with the default step of 0.6.
        /// </summary>
        private readonly List<KeyValuePair<double, float>> _air = new List<KeyValuePair<double, float>>();
        private double _airStart = double.NaN;
        private double _defySince = double.NaN;
        private double _quietUntil = double.NegativeInfinity;

        public GravityDetector(double minAir = 1.5, double step = 0.6, float minDecel = 0.5f,
                               float maxSink = 2.0f, double hold = 0.6, double cooldownSeconds = 5.0,
                               float weight = 0.5f)
        {
            _minAir = minAir; _step = step; _minDecel = minDecel; _maxSink = maxSink;
            _hold = hold; _cooldown = cooldownSeconds; _weight = weight;
        }

        public string Id { get { return "DefyGravity"; } }

        public Hit Observe(Sample s)
        {
            // The rise over the last step has to slow down against the one before
            // it by at least the least a fall takes across a step.
            if (s.Grounded || s.Climbing || s.Rope || s.Hanging || s.DownOrCarried
                || s.Warping || s.FlightExempt || s.JumpExempt || s.AtCheckpoint
                || !(s.PacketGap <= 0.5f))
            { Reset(); return null; }
            // Reset also clears the cooldown, so any landing or excluded state re-enables the
            // check at once. A NaN packet gap fails the <= test and resets too.
            if (double.IsNaN(_airStart)) _airStart = s.Time;
            _air.Add(new KeyValuePair<double, float>(s.Time, s.Y));
            while (_air.Count > 0 && _air[0].Key < s.Time - 3.0) _air.RemoveAt(0);
            // Airtime counts from the first airborne sample, not from the trimmed list.
            double airFor = s.Time - _airStart;
            if (airFor < _minAir) { _defySince = double.NaN; return null; }

            float y1 = s.Y, y2 = YAt(s.Time - _step), y3 = YAt(s.Time - 2 * _step);
            float rise1 = y2 - y3, rise2 = y1 - y2;
            // Defaults: rise1 1.0 and rise2 0.8 give -0.2 > -0.5, defying. A real fall of rise1
            // 0.5 and rise2 -1.3 gives -1.8, not defying. Sinking 2 m or more per step also counts
            // as falling.
            bool defying = rise2 > -_maxSink && rise2 - rise1 > -_minDecel;
            if (!defying) { _defySince = double.NaN; return null; }
            if (double.IsNaN(_defySince)) _defySince = s.Time;
            if (s.Time - _defySince < _hold || s.Time < _quietUntil) return null;

            _quietUntil = s.Time + _cooldown;
            // Rise per step turned into m/s: 0.9 m over 0.6 s is 1.5 m/s.
            float vy = rise2 / (float)_step;
            string what = rise2 > 0.3f ? string.Format("kept rising in the air ({0:0.0} m/s up, {1:0} s off the ground)", vy, airFor)
                : rise2 > -0.3f        ? string.Format("floated in the air without falling ({0:0} s off the ground)", airFor)
                                       : string.Format("sank through the air at a steady {0:0.0} m/s instead of falling", -vy);
            return new Hit(Id, _weight, what,
                string.Format("rise1={0:0.00}m rise2={1:0.00}m step={2:0.0}s in_air={3:0.0}s", rise1, rise2, _step, airFor),
                s.Time);
        }

        /// <summary>
        /// Returns Y of the last sample at or before t, or the oldest sample when all are later.
        /// Observe always adds a sample first, so the 0f fallback is not reached from there.
        /// </summary>
        private float YAt(double t)
        {
            float y = _air.Count > 0 ? _air[0].Value : 0f;
            foreach (KeyValuePair<double, float> r in _air)
            {
                if (r.Key > t) break;
                y = r.Value;
            }
            return y;
        }

        public void Reset() { _air.Clear(); _airStart = double.NaN; _defySince = double.NaN; _quietUntil = double.NegativeInfinity; }
    }

    public sealed class NoclipDetector : ISampleDetector
    {
        private readonly float _minThickness;
        private readonly float _weight;

        public NoclipDetector(float minThickness = 0.6f, float weight = 0.3f)
        { _minThickness = minThickness; _weight = weight; }

        public string Id { get { return "Noclip"; } }

        public Hit Observe(Sample s)
        {
            // Stateless with no cooldown, so it fires on every sample that qualifies.
            if (s.Warping || s.DownOrCarried || s.SolidThickness < _minThickness) return null;
            return new Hit(Id, _weight,
                string.Format("moved through solid terrain ({0:0.0} m)", s.SolidThickness),
                string.Format("solid={0:0.00}m", s.SolidThickness), s.Time);
        }

        public void Reset() { }
    }

    /// <summary>
    /// Most jump cheats here don't set velocity directly - they get the game to
    /// run the real jump, so every place that can happen in the game is
    /// exempted and nothing else is flagged. A jump someone else's game sent is
    /// worth nothing, and that arrives as JumpRpc from anyone to anyone.
    /// </summary>
    public sealed class SuperJumpDetector : ISampleDetector
    {
        private readonly float _minRise;
        private readonly float _weight;
        private bool _air;
        private bool _done;
        private bool _exempt;
        private bool _ownJump;
        private float _takeoffY;
        private float _peakY;
        /// <summary>
        /// NaN means no ground contact since the last break, so a takeoff has no height to measure
        /// from.
        /// </summary>
        private float _lastGroundY = float.NaN;

        public SuperJumpDetector(float minRise = 4.0f, float weight = 0.25f)
        { _minRise = minRise; _weight = weight; }

        public string Id { get { return "SuperJump"; } }

        public Hit Observe(Sample s)
        {
            // Breaks forget the ground height, so a flight starting right after one is skipped
            // through _done.
            if (s.DownOrCarried || s.Warping || s.AtCheckpoint || s.PacketGap > 0.5f)
            { _air = false; _lastGroundY = float.NaN; return null; }
            if (s.Climbing || s.Rope || s.Hanging) { _air = false; _lastGroundY = float.NaN; return null; }
            // Refreshed on every grounded sample, so the takeoff height is the last grounded Y.
            if (s.Grounded) { _air = false; _lastGroundY = s.Y; return null; }
            if (!_air)
            {
                _air = true; _takeoffY = _lastGroundY; _peakY = s.Y;
                _exempt = false; _ownJump = false;
                _done = float.IsNaN(_lastGroundY);   // no ground earlier in this stream still to take off from
            }
            if (s.Y > _peakY) _peakY = s.Y;
            // Both flags latch for the whole flight once any sample shows them.
            if (s.JumpExempt) _exempt = true;
            if (s.OwnJump) _ownJump = true;
            // Judged once per flight, at the first sample falling after the peak. _done stops
            // later samples of the same flight.
            if (_done || _exempt || s.VY >= 0f) return null;
            // Their own game jumping is on them; somebody else's game sending
            // the jump is someone else's doing.
            if (!_ownJump) { _done = true; return null; }
            _done = true;
            // Takeoff at Y 10 and peak at 15 give a rise of 5, which reaches the default 4 and
            // fires.
            float rise = _peakY - _takeoffY;
            if (rise < _minRise) return null;
            return new Hit(Id, _weight,
                string.Format("jumped {0:0} m high from flat ground", rise),
                string.Format("rise={0:0.0}m", rise), s.Time);
        }

        /// <summary>
        /// _done, _exempt and _ownJump are left as they are, because the next takeoff sets them
        /// again.
        /// </summary>
        public void Reset() { _air = false; _lastGroundY = float.NaN; }
    }
}
