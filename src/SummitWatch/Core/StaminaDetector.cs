namespace SummitWatch.Core
{
    // Detects a runner keeping high stamina through a long exertion window.
    public sealed class StaminaDetector : ISampleDetector
    {
        private readonly float _window, _minDrop, _weight;
        private float _startStamina;
        private double _start = double.NaN, _last = double.NaN;

        // Creates a sprint-stamina detector with window, drop, and weight settings.
        public StaminaDetector(float windowSeconds = 15f, float minDrop = 0.05f, float weight = 0.5f)
        { _window = windowSeconds; _minDrop = minDrop; _weight = weight; }
        public string Id { get { return "Stamina"; } }

        // Observes one sample and returns a hit after the stamina drain window.
        public Hit Observe(Sample s)
        {
            // Treat long sample gaps as a new tracking window to avoid false positives after pauses.
            bool gap = !double.IsNaN(_last) && s.Time - _last > 1;
            _last = s.Time;
            // exertion: sustained sprinting, or climbing/sliding, which all drain stamina
            bool exercising = !s.DownOrCarried && (
                (s.Sprinting && s.Grounded && s.HorizontalSpeed > 2f) || s.Climbing || s.Rope);
            // Extra stamina or a buff can legitimately keep stamina up, so such samples never
            // build a window.
            bool fullBasis = !(s.ExtraStamina > 0.001f) && !s.StaminaBuffed;
            if (!exercising || !fullBasis || gap)
            {
                _start = double.NaN;
                return null;
            }
            // The window restarts whenever stamina falls more than _minDrop below its starting
            // value. With a start of 0.8 and a drop of 0.05, 0.74 restarts the window and 0.76
            // keeps it running.
            if (double.IsNaN(_start) || s.Stamina < _startStamina - _minDrop)
            {
                _start = s.Time;
                _startStamina = s.Stamina;
                return null;
            }
            if (s.Time - _start < _window) return null;
            var result = new Hit(Id, _weight, string.Format(
                "stamina never dropped during {0:0} s of sprinting or climbing",
                _window), string.Format("start={0:0.00} end={1:0.00} max={2:0.00}",
                _startStamina, s.Stamina, s.MaxStamina), s.Time);
            // A new window starts at the hit, so stamina held steadily gives one hit per window
            // length.
            _start = s.Time;
            _startStamina = s.Stamina;
            return result;
        }

        // Clears the stamina window before a new observation period.
        public void Reset() { _start = double.NaN; _last = double.NaN; }
    }
}
