using System;
using System.Collections.Generic;

namespace SummitWatch.Core
{
    /// <summary>The same clip played again with nothing talking.</summary>
    public sealed class ReplayDetector : IVoiceDetector
    {
        private const int Points = 64;
        /// <summary>
        /// A gap between blocks longer than this, or this much quiet inside a run, ends the clip.
        /// </summary>
        private const double SilenceGap = 0.3;

        private readonly double _minSeconds;
        private readonly double _maxSeconds;
        private readonly float _minCorr;
        private readonly float _lengthTolerance;
        private readonly float _weight;
        private readonly int _historySize;

        private readonly List<float> _run = new List<float>();
        private readonly List<Print> _history = new List<Print>();
        private double _lastBlock = double.NaN;
        /// <summary>
        /// Counts the trailing inactive blocks in _run so Close can trim them off.
        /// </summary>
        private int _quiet;

        public ReplayDetector(double minSeconds = 1.5,
                              double maxSeconds = 10,
                              float minCorr = 0.95f,
                              float lengthTolerance = 0.05f,
                              int historySize = 20,
                              float weight = 0.5f)
        {
            _minSeconds = minSeconds;
            _maxSeconds = maxSeconds;
            _minCorr = minCorr;
            _lengthTolerance = lengthTolerance;
            _historySize = historySize;
            _weight = weight;
        }

        public string Id { get { return "Replay"; } }

        /// <summary>
        /// Blocks arrive once per 20 ms frame. A silence long enough to end a
        /// run is normal speech and is not a signal on its own.
        /// </summary>
        public Hit Observe(VoiceBlock b)
        {
            Hit hit = null;

            // Blocks stopped arriving. The old run must close at its last block before this block
            // can start a new one.
            if (_run.Count > 0 && b.Time - _lastBlock > SilenceGap) { hit = Close(_lastBlock); }
            _lastBlock = b.Time;

            if (b.Active)
            {
                _run.Add(b.Db);
                _quiet = 0;
            }
            else if (_run.Count > 0)
            {
                // Quiet blocks are kept provisionally. If speech resumes before the gap fills,
                // they stay in the clip and _quiet resets.
                _run.Add(b.Db);
                _quiet += 1;
                if (_quiet * VoiceAnalysis.BlockSeconds >= SilenceGap)
                {
                    // If this close finds nothing, any hit already produced above is kept.
                    hit = Close(b.Time) ?? hit;
                }
            }
            return hit;
        }

        /// <summary>Called when blocks stop coming, so a clip that ends cannot wait forever.</summary>
        public Hit Tick(double now)
        {
            // Applies the same gap rule as Observe, so a run that simply stops still closes.
            if (_run.Count == 0 || now - _lastBlock <= SilenceGap) { return null; }
            return Close(now);
        }

        private Hit Close(double time)
        {
            // Only the speech counts. The silence gap before it closed does not.
            int speech = _run.Count - _quiet;
            // Drops the trailing quiet blocks, which are always the last _quiet entries.
            List<float> samples = _run.GetRange(0, Math.Max(0, speech));
            _run.Clear();
            _quiet = 0;

            double seconds = samples.Count * VoiceAnalysis.BlockSeconds;
            // At the defaults, runs under 1.5 s or over 10 s are neither matched nor remembered.
            if (seconds < _minSeconds || seconds > _maxSeconds) { return null; }

            float[] shape = Shape(samples);
            if (shape == null) { return null; } // hum, no edges

            foreach (Print p in _history)
            {
                // Lengths must agree within 5% of the longer one. For example, 4.0 s matches 3.8 s
                // or 4.2 s.
                if (Math.Abs(p.Seconds - seconds) > _lengthTolerance * Math.Max(p.Seconds, seconds)) { continue; }
                float corr = Correlation(p.Shape, shape);
                if (corr < _minCorr) { continue; }

                // Only the first matching print counts. A matched clip is not added to history
                // again.
                p.Plays += 1;
                return new Hit(Id, _weight,
                    "played the same " + seconds.ToString("0.0") + " s clip again (" + p.Plays + "x)",
                    "corr=" + corr.ToString("0.000") + " seconds=" + seconds.ToString("0.00"), time);
            }

            _history.Add(new Print { Shape = shape, Seconds = seconds, Plays = 1 });
            // The oldest print goes first, so at the defaults history holds at most 20 prints.
            if (_history.Count > _historySize) { _history.RemoveAt(0); }
            return null;
        }

        /// <summary>
        /// Level over time, resampled to a fixed length and scaled by its own
        /// spread, so two plays of the same clip compare directly.
        /// Returns null when there is no envelope to speak of.
        /// </summary>
        private static float[] Shape(List<float> values)
        {
            float[] shape = new float[Points];
            for (int i = 0; i < Points; i += 1)
            {
                // Linear interpolation onto 64 points. With 100 blocks, point 63 lands exactly on
                // block 99.
                double pos = i * (values.Count - 1) / (double)(Points - 1);
                int lo = (int)pos;
                int hi = Math.Min(lo + 1, values.Count - 1);
                shape[i] = (float)(values[lo] + (values[hi] - values[lo]) * (pos - lo));
            }

            double mean = 0;
            foreach (float v in shape) { mean += v; }
            mean /= Points;

            double sq = 0;
            foreach (float v in shape) { sq += (v - mean) * (v - mean); }
            // This is the population standard deviation, dividing by Points rather than Points -
            // 1.
            double sd = Math.Sqrt(sq / Points);
            // A spread under 1 dB means the level barely moves.
            if (sd < 1.0) { return null; } // flat, no syllables

            // Converts to z-scores, so a loudness offset between two plays of the clip cancels
            // out.
            for (int i = 0; i < Points; i += 1) { shape[i] = (float)((shape[i] - mean) / sd); }
            return shape;
        }

        private static float Correlation(float[] a, float[] b)
        {
            // Both shapes are z-scored with the population deviation, so the mean product is the
            // Pearson correlation, from -1 to 1.
            double sum = 0;
            for (int i = 0; i < Points; i += 1) { sum += a[i] * b[i]; }
            return (float)(sum / Points);
        }

        private sealed class Print
        {
            public float[] Shape;
            public double Seconds;
            public int Plays;
        }
    }
}
