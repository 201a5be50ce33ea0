/*
 * Flags audio that is active for most of a window but whose loudness barely changes. Observe keeps
 * every block from the last window and waits until a full window has passed since its start. It
 * then checks that there was enough active time, sorts the levels, and takes the spread between
 * the 90th and 10th percentiles as depth. A depth below maxDepth returns a Hit and starts a new
 * window.
 */
using System.Collections.Generic;

namespace SummitWatch.Core
{
    /// <summary>Audio for a while with no up and down, not even background noise.</summary>
    public sealed class NotSpeechDetector : IVoiceDetector
    {
        private readonly double _window;
        private readonly float _minActive;
        private readonly float _maxDepth;
        private readonly float _weight;
        private readonly Queue<VoiceBlock> _blocks = new Queue<VoiceBlock>();
        private double _since = double.NaN;

        public NotSpeechDetector(double windowSeconds = 8,
                                 float minActive = 0.8f,
                                 float maxDepthDb = 10f,
                                 float weight = 0.3f)
        {
            _window = windowSeconds;
            _minActive = minActive;
            _maxDepth = maxDepthDb;
            _weight = weight;
        }

        public string Id { get { return "NotSpeech"; } }

        public Hit Observe(VoiceBlock b)
        {
            if (double.IsNaN(_since)) { _since = b.Time; }
            _blocks.Enqueue(b);
            while (_blocks.Count > 0 && _blocks.Peek().Time < b.Time - _window) { _blocks.Dequeue(); }

            if (b.Time - _since < _window - 1e-9) { return null; }

            List<float> db = new List<float>(_blocks.Count);
            int active = 0;
            foreach (VoiceBlock v in _blocks)
            {
                db.Add(v.Db);
                if (v.Active) { active++; }
            }
            // With the defaults, 0.8 × 8 s means at least 6.4 s of active blocks.
            if (active * VoiceAnalysis.BlockSeconds < _minActive * _window) { return null; }

            // Depth is the spread between loud and quiet.
            db.Sort();
            // With 400 blocks, high is db[359] (400 × 0.9 − 1) and low is db[40] (400 × 0.1).
            float high = db[(int)(db.Count * 0.9) - 1];
            float low = db[(int)(db.Count * 0.1)];
            float depth = high - low;
            if (depth >= _maxDepth) { return null; }

            // Clearing the blocks and moving the start means a steady sound fires at most once per
            // window.
            _blocks.Clear();
            _since = b.Time;
            return new Hit(Id, _weight,
                _window.ToString("0") + " s of audio with no speech rhythm",
                "depth=" + depth.ToString("0.0") + "dB", b.Time);
        }

        public Hit Tick(double now) { return null; }
    }
}
