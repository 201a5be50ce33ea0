using System;
using System.Collections.Generic;

namespace SummitWatch.Core
{
    // Detects a player's status bar refusing to move while nearby scouts
    // visibly suffer the same weather.
    public sealed class StatusPeerDetector
    {
        private const float PeerRise = 0.02f;       // "visibly suffering" per status bar
        private const float TargetMaxRise = 0.001f; // target must not move at all
        private const int MinPeers = 2;
        private const int WindowsNeeded = 6;
        private readonly float _weight;
        private readonly Dictionary<string, int> _streak = new Dictionary<string, int>();

        // Creates the status and nearby-peer detector with the configured per-event weight cap.
        public StatusPeerDetector(float weight = 0.4f) { _weight = weight; }

        // Returns one hit when the target's watched status stops rising while at
        // least two nearby players' same status rises, sustained over 6 windows.
        public Hit Observe(double time, string status, float targetRise,
            float targetValue, IList<float> peerRises, bool exempt)
        {
            int peers = 0;
            // Only peers whose bar rose by at least PeerRise in this window count. Peers whose bar
            // moved less are ignored.
            foreach (float r in peerRises) if (r >= PeerRise) ++peers;
            // the target's own bar must sit at zero and not move
            if (!exempt && peers >= MinPeers && targetRise <= TargetMaxRise
                && targetValue <= 0.0001f)
            {
                int streak;
                // Streaks are kept per status, so Hot and Cold windows build up separately.
                int n = (_streak.TryGetValue(status, out streak) ? streak : 0) + 1;
                if (n >= WindowsNeeded)
                {
                    // After a hit, another needs six more qualifying windows.
                    _streak[status] = 0;
                    // Any status other than "Hot" is reported as freezing.
                    string verb = status == "Hot" ? "overheating" : "freezing";
                    return new Hit("ColdHeat", _weight, string.Format(
                        "{0} never rose while {1} scouts nearby were {2}",
                        status.ToLowerInvariant(), peers, verb), string.Format(
                        "status={0} target_rise={1:0.000} rising_peers={2}",
                        status, targetRise, peers), time);
                }
                _streak[status] = n;
                return null;
            }
            // Any window that fails, including an exempt one, restarts the count, so the six
            // windows must be consecutive.
            _streak[status] = 0;
            return null;
        }

        // Clears all status streaks.
        public void Reset() { _streak.Clear(); }
    }
}
