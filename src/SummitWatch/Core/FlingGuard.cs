using System.Collections.Generic;

namespace SummitWatch.Core;

/// <summary>
/// The decisions behind a flung body: did one late move throw it, and
/// where someone else's body can safely be put down.
/// </summary>
public static class FlingGuard
{
    /// <summary>
    /// Horizontal speed uses only x and z. The vertical test is upward only, so a fast fall never
    /// counts as a launch.
    /// </summary>
    public static bool IsFlingLaunch(float vx, float vy, float vz,
        float sideways = 40f, float upward = 35f)
        => System.Math.Sqrt(vx * vx + vz * vz) >= sideways || vy >= upward;

    /// <summary>
    /// Both tests must hold: the change in velocity is larger than max, and the new speed is larger
    /// than the old one.
    /// </summary>
    public static bool ImpulseTooBig(float pvx, float pvy, float pvz,
        float nvx, float nvy, float nvz, float max = 40f)
    {
        var dx = nvx - pvx;
        var dy = nvy - pvy;
        var dz = nvz - pvz;
        // Squared lengths avoid a square root. A change of exactly max is allowed.
        if (dx * dx + dy * dy + dz * dz <= max * max) return false;
        // A value that only ever shrinks is dampening (a lift slowing an
        // object down as it arrives). Those must not be stopped.
        return nvx * nvx + nvy * nvy + nvz * nvz > pvx * pvx + pvy * pvy + pvz * pvz;
    }

    /// <summary>
    /// The body is moving far too fast or too far in one tick while carried.
    /// </summary>
    public static bool BodyIsFlinging(float moved, float dt,
        float maxJump = 2f, float maxSpeed = 30f)
        => dt > 0f && (moved >= maxJump || moved / dt >= maxSpeed);

    /// <summary>True when a just-seen fast-moving carried body can be claimed as a known fling.</summary>
    public static bool AcceptRescueClaim(double lastFastAt, double now)
        => now - lastFastAt <= 5.0;

    /// <summary>The body is stranded in the air, or held inside something solid.</summary>
    public static bool Puppeted(double airborneNotFalling, float solidThickness)
        => airborneNotFalling >= 3.0 || solidThickness >= 0.6f;

    /// <summary>
    /// The whole rule for putting someone you are not party to back down.
    /// </summary>
    public static bool PuppetRescue(double airborneNotFalling, float solidThickness, double sinceOtherActed)
        => sinceOtherActed <= 5.0 && Puppeted(airborneNotFalling, solidThickness);

    /// <summary>
    /// Where a flung body is put down. The latest safe place from before
    /// this episode began, else the first safe place the episode touched.
    /// </summary>
    public static bool TryRescueSpot(SafeSpots spots, double flingStart, double lookback,
        out float x, out float y, out float z)
        => spots.TryBefore(flingStart - lookback, out x, out y, out z)
           || spots.TryEarliestBefore(flingStart, out x, out y, out z);
}

/// <summary>
/// One fling and its tail. A chain of trouble keeps it open until a quiet
/// spell has passed.
/// </summary>
public sealed class FlingEpisode
{
    private readonly double _quiet;
    /// <summary>
    /// Starting at negative infinity keeps Active false until the first Trouble.
    /// </summary>
    private double _last = double.NegativeInfinity;

    /// <summary>When the current episode began.</summary>
    public double Start { get; private set; } = double.NegativeInfinity;

    public FlingEpisode(double quietSeconds = 10)
    {
        _quiet = quietSeconds;
    }

    /// <summary>
    /// With quiet 10, trouble at 0 and 8 is one episode started at 0. Trouble at 19, eleven seconds
    /// after 8, starts a new one.
    /// </summary>
    public bool Active(double now) => now - _last <= _quiet;

    public void Trouble(double now)
    {
        // Start moves only when the episode had lapsed, so chained trouble keeps the first time.
        if (!Active(now)) Start = now;
        _last = now;
    }
}

/// <summary>
/// How long a body has been off its feet without falling.
/// </summary>
public sealed class FloatTimer
{
    public double Seconds { get; private set; }

    public void Step(float dt, bool supported, float vy, bool excused)
    {
        // Any of these wipes the whole count rather than pausing it. A fall faster than vy -1
        // means the body is not floating.
        if (supported || excused || vy < -1f) { Seconds = 0; return; }
        Seconds += dt;
    }

    public void Reset() => Seconds = 0;
}

/// <summary>
/// Where tracked bodies have stood recently.
/// </summary>
public sealed class SafeSpots
{
    private readonly List<(double Time, float X, float Y, float Z)> _spots = new();
    private readonly double _keep;

    public SafeSpots(double keepSeconds = 20)
    {
        _keep = keepSeconds;
    }

    public void Add(double t, float x, float y, float z)
    {
        _spots.Add((t, x, y, z));
        // Pruning is relative to the newest time added. Both lookups rely on spots being added in
        // time order.
        _spots.RemoveAll(s => s.Time < t - _keep);
    }

    /// <summary>
    /// The latest spot at or before the given time.
    /// </summary>
    public bool TryBefore(double t, out float x, out float y, out float z)
    {
        // Scans newest first; the first spot not later than t wins.
        for (int i = _spots.Count - 1; i >= 0; i--)
        {
            if (_spots[i].Time > t) continue;
            var s = _spots[i];
            x = s.X; y = s.Y; z = s.Z;
            return true;
        }
        x = y = z = 0;
        return false;
    }

    public bool TryEarliestBefore(double t, out float x, out float y, out float z)
    {
        foreach (var s in _spots)
        {
            // Returns the oldest stored spot if it is earlier than t. If even the oldest is at or
            // after t, there is nothing to return.
            if (s.Time >= t) break;
            x = s.X; y = s.Y; z = s.Z;
            return true;
        }
        x = y = z = 0;
        return false;
    }

    public void Clear() => _spots.Clear();
}

/// <summary>
/// A detection that should be given a moment before it is acted on:
/// a second fling in that time means the first was just a launch pad and
/// the answer waiting is better than an answer now.
/// </summary>
public sealed class PendingRescue
{
    private readonly double _delay;
    private double _due;
    private double _flungAt = double.NaN;

    public PendingRescue(double delay = 0.6)
    {
        _delay = delay;
    }

    /// <summary>Keeps the earliest, and its own time, not the latest.</summary>
    public void Flung(double now)
    {
        // Later flings while one is waiting are ignored, so the delay runs from the first fling
        // and is never extended.
        if (!double.IsNaN(_flungAt)) return;
        _flungAt = now;
        _due = now + _delay;
    }

    public bool TakeDue(double now, double selfRescuedAt, out double flungAt)
    {
        flungAt = _flungAt;
        // flungAt is set even when false is returned. Before the due time, the pending fling is
        // kept.
        if (double.IsNaN(_flungAt) || now < _due) return false;
        // Once due, the fling is consumed whatever the answer, so it is judged only once.
        _flungAt = double.NaN;
        // Declines when the body rescued itself from half a second before the fling onwards. For a
        // fling at 10.0, a self-rescue at 9.6 declines and one at 9.4 proceeds.
        return selfRescuedAt < flungAt - 0.5;
    }
}

/// <summary>
/// The guard against a hostile away player triggering the host's fling rescue.
/// </summary>
public sealed class RescueLimiter
{
    private readonly Queue<double> _recent = new();
    private double _last = double.NegativeInfinity;

    /// <summary>At most three in 30 seconds, and at least 3 seconds apart.</summary>
    public bool Allow(double now)
    {
        while (_recent.Count > 0 && now - _recent.Peek() >= 30) _recent.Dequeue();
        // Refused attempts are not recorded, so they neither restart the three-second spacing nor
        // fill the 30-second window.
        if (now - _last < 3 || _recent.Count >= 3) return false;
        _last = now;
        _recent.Enqueue(now);
        return true;
    }
}
