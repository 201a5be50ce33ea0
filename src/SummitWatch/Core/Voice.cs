using System;
using System.Collections.Generic;

namespace SummitWatch.Core
{
    // One 20 ms analysis block of a remote voice stream, with loudness and
    // the share of clipped samples kept apart.
    public struct VoiceBlock
    {
        public const float ActiveDb = -45f;
        public double Time;          // seconds, arrival time of the first frame
        public float Db;             // 20 * log10(rms), -120 for silence
        public float ClipFraction;   // 0..1 share of samples at full scale
        public bool Active { get { return Db > ActiveDb; } }
    }

    // Block math for voice frames.
    public static class VoiceAnalysis
    {
        public const double BlockSeconds = 0.02; // 50 blocks per second
        private const float ClipLevel = 0.98f;

        // Splits an interleaved PCM frame into fixed-time blocks.
        public static List<VoiceBlock> ToBlocks(float[] samples, int channels,
            int sampleRate, double startTime)
        {
            var list = new List<VoiceBlock>();
            if (samples == null || channels <= 0 || sampleRate <= 0) return list;
            // Trailing samples that do not fill a whole frame across all channels are ignored.
            int frames = samples.Length / channels;
            // At 48000 Hz this gives 960 frames per block. The Max keeps very low rates from
            // reaching zero.
            int perBlock = Math.Max(1, (int)Math.Round(sampleRate * BlockSeconds));
            int frame = 0, blockIndex = 0;
            while (frame < frames)
            {
                int end = Math.Min(frames, frame + perBlock);
                // For example, with 960 frames per block, a 400-frame tail is dropped. A 500-frame
                // tail is kept and averaged over its own 500 frames.
                if (end - frame < perBlock / 2) break; // ignore a short tail
                double acc = 0;
                int clipped = 0;
                for (int f = frame; f < end; f++)
                {
                    float mono = 0;
                    bool clip = false;
                    for (int c = 0; c < channels; c++)
                    {
                        float v = samples[f * channels + c];
                        mono += v;
                        // A frame counts as clipped if any channel reaches 0.98, even when the
                        // channels cancel out in the mono mix.
                        if (v >= ClipLevel || v <= -ClipLevel) clip = true;
                    }
                    mono /= channels;
                    acc += mono * mono;
                    if (clip) ++clipped;
                }
                int n = end - frame;
                list.Add(new VoiceBlock
                {
                    Time = startTime + blockIndex * BlockSeconds,
                    Db = ToDb((float)Math.Sqrt(acc / n)),
                    ClipFraction = (float)clipped / n,
                });
                frame += perBlock;
                ++blockIndex;
            }
            return list;
        }

        // RMS to dBFS, exact zero floors instead of negative infinity.
        public static float ToDb(float rms)
        {
            // An RMS of 0.5 gives about -6.02 dB.
            return rms <= 1e-6f ? -120f : 20f * (float)Math.Log10(rms);
        }
    }

    // Sustained clipping or near full-scale loudness over a window: one
    // overload click does not count. Can repeat once it rebuilds.
    public sealed class EarrapeDetector : IVoiceDetector
    {
        private readonly int _minBlocks;
        private readonly float _minSeconds;
        private readonly float _weight;
        private readonly double _window;
        private readonly Queue<double> _loud = new Queue<double>(); // times of loud blocks

        // Loud time needed, window length and weight per burst.
        public EarrapeDetector(float minLoudSeconds = 2f, double windowSeconds = 3,
            float weight = 0.3f)
        {
            _minSeconds = minLoudSeconds;
            // With the defaults, 2 s / 0.02 gives 100 loud blocks, which must fall within a 3 s
            // window of about 150 blocks.
            _minBlocks = (int)Math.Round(minLoudSeconds / VoiceAnalysis.BlockSeconds);
            _window = windowSeconds;
            _weight = weight;
        }
        public string Id { get { return "Earrape"; } }

        // Observes one voice block and returns a hit when loud clipping persists
        public Hit Observe(VoiceBlock b)
        {
            // A block is loud if at least 2% of its frames clip, or if it is within 3 dB of full
            // scale.
            if (b.ClipFraction >= 0.02f || b.Db >= -3f)
                _loud.Enqueue(b.Time);
            // Eviction relies on block times arriving in non-decreasing order.
            while (_loud.Count > 0 && b.Time - _loud.Peek() > _window)
                _loud.Dequeue();
            if (_loud.Count < _minBlocks) return null;
            // Clearing the queue means the next hit needs a fresh set of loud blocks, not just one
            // more.
            _loud.Clear(); // one loud burst counts once, then has to rebuild
            return new Hit(Id, _weight, string.Format(
                "blasted clipping-loud audio for {0:0} s", _minSeconds),
                string.Format("db={0:0.0} clip={1:0.00}", b.Db, b.ClipFraction), b.Time);
        }

        // Burst detector: nothing to do on ticks.
        public Hit Tick(double now) { return null; }
    }
}
