/*
 * Throttles by key: Allow returns true at most once per interval for each key.
 */
using System.Collections.Generic;

namespace SummitWatch.Core
{
    /// <summary>Keeps a bad RPC or message from being flooded onto every screen.</summary>
    public sealed class RateLimiter
    {
        private readonly double _interval;
        private readonly Dictionary<int, double> _last = new Dictionary<int, double>();

        public RateLimiter(double intervalSeconds)
        {
            _interval = intervalSeconds;
        }

        public bool Allow(int key, double now)
        {
            double last;
            // A refused call does not update the stored time, so with a 5 s interval, calls at 0,
            // 3 and 5 return true, false and true.
            if (_last.TryGetValue(key, out last) && now - last < _interval) { return false; }
            _last[key] = now;
            return true;
        }
    }
}
