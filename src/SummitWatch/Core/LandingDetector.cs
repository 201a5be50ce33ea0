namespace SummitWatch.Core
{
    // Detects a long fall followed by a landing without injury.
    public sealed class LandingDetector : ISampleDetector
    {
        /// <summary>
        /// _minFall is in the same units as Sample.Y. _minInjury is the injury rise that counts as
        /// being hurt.
        /// </summary>
        private readonly float _minFall, _minInjury, _weight;
        private readonly double _settle;
        private bool _air, _exempt, _pending;
        private float _peakY, _injuryBefore, _fall;
        private double _landTime;
        private float _lastSupportY = float.NaN;
        public LandingDetector(float minFall = 30f, float minInjury = 0.05f,
            double settleSeconds = 1.5, float weight = 0.4f)
        { _minFall = minFall; _minInjury = minInjury; _settle = settleSeconds; _weight = weight; }
        public string Id { get { return "Landing"; } }

        // Observes one sample and returns a hit when a landing result looks unusual.
        public Hit Observe(Sample s)
        {
            if (s.DownOrCarried)
            {
                // Stored heights and injury values are left as they are. They are always reset
                // when the next airborne stretch starts.
                Reset();
                return null;
            }
            // injury may arrive late, so the check waits for the settle time
            if (_pending)
            {
                // Once injury rises by at least _minInjury over its value before the fall, the
                // candidate is dropped. A hit comes only when the settle time passes without that
                // rise.
                if (s.Injury >= _injuryBefore + _minInjury) _pending = false;
                else if (s.Time - _landTime >= _settle)
                {
                    _pending = false;
                    return new Hit(Id, _weight, string.Format(
                        "landed a {0:0} m fall unhurt", _fall),
                        string.Format("fall={0:0.0}m injury={1:0.00}", _fall, s.Injury), s.Time);
                }
            }
            // climbing, ropes and hanging give support, not a fall
            if (s.Climbing || s.Rope || s.Hanging)
            {
                _air = false;
                _lastSupportY = s.Y;
                return null;
            }
            if (!s.Grounded)
            {
                if (!_air)
                {
                    _air = true;
                    // The peak starts at the last support height, so stepping off a ledge or
                    // letting go of a rope counts the whole drop. After Reset, only airborne
                    // heights count.
                    _peakY = float.IsNaN(_lastSupportY) ? s.Y : System.Math.Max(_lastSupportY, s.Y);
                    _injuryBefore = s.Injury;
                    _exempt = false;
                }
                if (s.Y > _peakY) _peakY = s.Y;
                if (s.LandingExempt) _exempt = true; // exemption is felt mid-air, not at the landing sample
                return null;
            }
            // Standing on the ground also counts as support for the next fall's starting height.
            _lastSupportY = s.Y;
            if (_air)
            {
                _air = false;
                float d = _peakY - s.Y;
                // A landing while another is still pending is ignored, so the earlier fall keeps
                // its time and distance. For example, a peak of 40 and a landing at 5 give d = 35,
                // which meets the default 30.
                if (d >= _minFall && !_exempt && !_pending)
                {
                    _pending = true;
                    _landTime = s.Time;
                    _fall = d;
                }
            }
            return null;
        }

        // Clears the candidate fall and airborne state between observation periods.
        public void Reset()
        {
            _air = false;
            _pending = false;
            _exempt = false;
            _lastSupportY = float.NaN;
        }
    }
}
