using System.Collections.Generic;

namespace SummitWatch.Core;

/// <summary>
/// Everything the airborne rescue shares between the code that watches
/// movement (host or guest) and the code that moves the camera.
/// </summary>
public sealed class FlightLock
{
    private readonly List<double> _flags = new();
    private readonly int _hits;
    private readonly double _window;
    private bool _wasLocked;

    public FlightLock(int hits = 2, double windowSeconds = 600)
    {
        _hits = hits;
        _window = windowSeconds;
    }

    /// <summary>
    /// True only when this flag moves the lock from off to on. With hits 2, the second flag inside
    /// the window returns true; a third does not.
    /// </summary>
    public bool Note(double now)
    {
        _flags.Add(now);
        var nowLocked = Count(now) >= _hits;
        var started = nowLocked && !_wasLocked;
        _wasLocked = nowLocked;
        return started;
    }

    /// <summary>
    /// Adds no flag. It forgets the last state once flags have aged out, so a later Note can report
    /// a fresh start. A confirmed lock holds even with no recent flags.
    /// </summary>
    public bool Locked(double now, bool confirmed)
    {
        var nowLocked = Count(now) >= _hits;
        if (!nowLocked)
            _wasLocked = false;
        return confirmed || nowLocked;
    }

    public void Unlock()
    {
        _flags.Clear();
        _wasLocked = false;
    }

    private int Count(double now)
    {
        _flags.RemoveAll(t => now - t > _window);
        return _flags.Count;
    }

    /// <summary>True when a body that is off its feet should be pulled back down.</summary>
    public static bool ShouldPull(double airborneSeconds, float riseWithoutJump,
        bool walkingOnAir, bool excused)
    {
        if (excused) return false;
        // Being excused overrides everything. Walking on air pulls at once, with no timing.
        return (airborneSeconds > 1.0 || riseWithoutJump >= 0.5f) || walkingOnAir;
    }
}
