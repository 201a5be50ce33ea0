using System.Collections.Generic;

namespace SummitWatch.Core;

/// <summary>
/// Caps how many of something are carried out in one second, across everything.
/// The pile cap trims each dense cluster; this is the ceiling that holds
/// whatever the clustering missed. Pure, so it is tested on its own.
/// </summary>
public sealed class BurstLimiter
{
    private readonly int _perSecond;
    private readonly Queue<double> _recent = new();

    public BurstLimiter(int perSecond)
    {
        _perSecond = perSecond;
    }

    public int Skipped { get; private set; }

    /// <summary>
    /// Sliding one-second window. With perSecond 3, calls at 0.0, 0.2 and 0.4 fill it, so 0.9 is
    /// refused. At 1.0 the first entry is exactly a second old and drops off, so that call is
    /// allowed. Refused calls are only counted, never queued. A perSecond of zero or less refuses
    /// every call.
    /// </summary>
    public bool Allow(double now)
    {
        while (_recent.Count > 0 && now - _recent.Peek() >= 1.0)
            _recent.Dequeue();
        if (_recent.Count >= _perSecond) { Skipped++; return false; }
        _recent.Enqueue(now);
        return true;
    }
}
