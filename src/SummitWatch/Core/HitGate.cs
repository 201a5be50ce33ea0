using System.Collections.Generic;

namespace SummitWatch.Core;

/// <summary>
/// Holds hits briefly before they count, and drops those that fall in a
/// muted span around a given moment.
/// </summary>
public sealed class HitGate
{
    private readonly List<Hit> _pending = new();
    private readonly List<double> _mutes = new();
    private readonly double _hold;
    private readonly double _muteBefore;
    private readonly double _muteAfter;

    public HitGate(double holdSeconds = 1.5, double muteBefore = 1.5, double muteAfter = 10)
    {
        _hold = holdSeconds;
        _muteBefore = muteBefore;
        _muteAfter = muteAfter;
    }

    public void Mute(double time) => _mutes.Add(time);

    public bool IsMuted(double t)
    {
        foreach (var m in _mutes)
            if (t >= m - _muteBefore && t <= m + _muteAfter) return true;
        return false;
    }

    /// <summary>
    /// Records a hit and answers nothing yet. A lagging sample is a
    /// smaller observation, so its weight is halved rather than dropped.
    /// </summary>
    public void Offer(Hit hit, bool lagging)
    {
        if (lagging) hit.Weight *= 0.5f;
        _pending.Add(hit);
    }

    /// <summary>Removes and returns the hits old enough to count, dropping those in a muted span.</summary>
    public List<Hit> Release(double now)
    {
        var release = new List<Hit>();
        var keep = new List<Hit>();
        foreach (var h in _pending)
        {
            // Hits still inside the hold stay pending even if they are muted. A mute that arrives
            // during the hold can therefore still drop them.
            if (now - h.Time < _hold) { keep.Add(h); continue; }
            if (IsMuted(h.Time)) continue;
            release.Add(h);
        }
        _pending.Clear();
        _pending.AddRange(keep);
        // A mute is forgotten only once its span ends before the earliest time a still-held hit
        // can have.
        _mutes.RemoveAll(m => m + _muteAfter < now - _hold);
        return release;
    }

    public void Clear()
    {
        _pending.Clear();
        _mutes.Clear();
    }
}
