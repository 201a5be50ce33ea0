using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using Photon.Voice.Unity;
using SummitWatch.Core;

namespace SummitWatch
{
    // Taps each remote player's decoded voice (float frames) via the
    // RemoteVoiceLink event, queues the frames (network thread), and analyzes
    // them on the Unity thread during Tick. Feeds the voice detectors
    // (Replay, Earrape, NotSpeech, Nonstop).
    internal sealed class VoiceTap
    {
        private readonly List<IVoiceDetector> _detectors = new List<IVoiceDetector>
        {
            new ReplayDetector(1.5, 10d, 0.95f, 0.05f, 20, SwConfig.WeightFor("Replay")),
            new EarrapeDetector(2f, 3d, SwConfig.WeightFor("Earrape")),
            new NotSpeechDetector(8d, 0.8f, 10f, SwConfig.WeightFor("NotSpeech")),
            new NonstopDetector(30d, 0.9f, SwConfig.WeightFor("Nonstop")),
        };

        private RemoteVoiceLink _link;
        private int _channels, _rate;
        private readonly ConcurrentQueue<KeyValuePair<float[], long>> _frames =
            new ConcurrentQueue<KeyValuePair<float[], long>>();
        private const int MaxQueued = 500; // bounds memory if Unity stalls

        // Attach to this character's voice if newly present.
        public void Ensure(Character c)
        {
            Speaker s = c != null ? c.GetComponentInChildren<Speaker>() : null;
            RemoteVoiceLink link = s != null ? s.RemoteVoice : null;
            // Ensure can run repeatedly; an unchanged link returns here, so the handler is never
            // subscribed twice.
            if (link == _link) return;

            // Unsubscribes the previous voice and drops its queued frames, which would otherwise
            // be split with the new voice's channel count and rate.
            Detach();
            if (link == null) return;

            _link = link;
            // Channels and rate are read once at attach; every queued frame is split with these
            // values.
            _channels = link.VoiceInfo.Channels;
            _rate = link.VoiceInfo.SamplingRate;
            link.FloatFrameDecoded += OnFrame;
        }

        public void Detach()
        {
            if (_link != null) _link.FloatFrameDecoded -= OnFrame;
            _link = null;
            while (_frames.TryDequeue(out _)) { }
        }

        private void OnFrame(FrameOut<float> f)
        {
            // Exceptions are swallowed here so they never reach the thread that decodes voice.
            try
            {
                // When the queue is full, new frames are dropped and older ones stay.
                if (f == null || f.Buf == null || _frames.Count >= MaxQueued) return;
                // Copy: Buf may be a pooled/async buffer we must not retain.
                _frames.Enqueue(new KeyValuePair<float[], long>(
                    (float[])f.Buf.Clone(), Stopwatch.GetTimestamp()));
            }
            catch { }
        }

        // Unity thread: analyze queued frames, return hits from voice detectors.
        public List<Hit> Drain(double now)
        {
            List<Hit> hits = new List<Hit>();
            long nowTicks = Stopwatch.GetTimestamp();
            KeyValuePair<float[], long> kv;
            while (_frames.TryDequeue(out kv))
            {
                // Back-dates the frame by its time in the queue. For example, a frame queued 0.2 s
                // before draining at now = 100 gets blocks starting at 99.8.
                double ageSec = (nowTicks - kv.Value) / (double)Stopwatch.Frequency;
                double frameBlockNow = now - ageSec;
                foreach (VoiceBlock b in VoiceAnalysis.ToBlocks(kv.Key, _channels, _rate, frameBlockNow))
                    foreach (IVoiceDetector d in _detectors) Add(hits, d.Observe(b));
            }
            // Tick runs on every drain, even when no frames arrived.
            foreach (IVoiceDetector d in _detectors) Add(hits, d.Tick(now));
            return hits;
        }

        /// <summary>
        /// A null result means the detector had no hit.
        /// </summary>
        private static void Add(List<Hit> hits, Hit h) { if (h != null) hits.Add(h); }
    }
}
