namespace SummitWatch.Core
{
    // Detects a runner with no hunger pressure over a long movement window.
    public sealed class HungerDetector : ISampleDetector
    {
        private readonly float _window, _minRise, _weight;

        // min and start together define the current window. set together or both reset
        private float _min;
        private double _start = double.NaN;

        // Creates a hunger pressure detector with window, minimum rise, and weight settings.
        public HungerDetector(float windowSeconds = 480f, float minRise = 0.005f, float weight = 0.5f)
        { _window = windowSeconds; _minRise = minRise; _weight = weight; }
        public string Id { get { return "Hunger"; } }

        // Observes one sample and returns a hit when hunger never rose during the window.
        public Hit Observe(Sample s)
        {
            // hunger pauses outside a run, while down or carried, or when blocked
            if (!s.InRun || s.DownOrCarried || s.HungerBlocked)
            {
                _start = double.NaN;
                return null;
            }
            // The window restarts whenever hunger climbs more than _minRise above its lowest
            // point. With min 0.300, 0.306 restarts it and 0.304 does not.
            if (double.IsNaN(_start) || s.Hunger > _min + _minRise)
            {
                _start = s.Time;
                _min = s.Hunger;
                return null;
            }
            if (s.Hunger < _min) _min = s.Hunger;
            if (s.Time - _start < _window) return null;
            var result = new Hit(Id, _weight, string.Format(
                "hunger didn't rise for {0:0} min", _window / 60f),
                string.Format("hunger={0:0.000}", s.Hunger), s.Time);
            // Restarting from here makes a lasting case fire once per window, every 8 min with the
            // defaults.
            _start = s.Time;
            _min = s.Hunger;
            return result;
        }

        // Clears the hunger window before a new observation period.
        public void Reset() { _start = double.NaN; }
    }
}
