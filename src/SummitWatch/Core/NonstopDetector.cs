/*
 * Flags a voice stream that stays active for nearly all of a sliding window. Observe records the
 * first block's time as the window start, queues the times of active blocks and drops those older
 * than the window. Once a full window has passed since the start, it multiplies the active count
 * by the block length and returns a Hit if that covers at least minActive of the window.
 */
using System.Collections.Generic;

namespace SummitWatch.Core
{
    /// <summary>Mic never paused for a long time. Normal talk always pauses.</summary>
    public sealed class NonstopDetector : IVoiceDetector
    {
        private readonly double _window;
        private readonly float _minActive;
        private readonly float _weight;
        private readonly Queue<double> _active = new Queue<double>();
        private double _since = double.NaN;

        public NonstopDetector(double windowSeconds = 30,
                               float minActive = 0.9f,
                               float weight = 0.25f)
        {
            _window = windowSeconds;
            _minActive = minActive;
            _weight = weight;
        }

        public string Id { get { return "Nonstop"; } }

        public Hit Observe(VoiceBlock b)
        {
            if (double.IsNaN(_since)) { _since = b.Time; }
            if (b.Active) { _active.Enqueue(b.Time); }
            while (_active.Count > 0 && _active.Peek() < b.Time - _window) { _active.Dequeue(); }

            if (b.Time - _since < _window - 1e-9) { return null; }
            double active = _active.Count * VoiceAnalysis.BlockSeconds;
            // With the defaults, 0.9 × 30 s means at least 27 s of active blocks are needed.
            if (active < _minActive * _window) { return null; }

            // Clearing the queue and moving the start means a stream that never stops fires at
            // most once per window, not on every block.
            _active.Clear();
            _since = b.Time;
            return new Hit(Id, _weight,
                "mic never paused for " + _window.ToString("0") + " s",
                "active=" + active.ToString("0.0") + "s", b.Time);
        }

        public Hit Tick(double now) { return null; }
    }
}
