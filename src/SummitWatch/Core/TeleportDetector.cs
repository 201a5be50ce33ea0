namespace SummitWatch.Core;

/// <summary>
/// A jump far beyond what is possible in one update, while not warping,
/// down, carried or at a checkpoint, and with no large packet gap.
/// Further jumps within a second of a report are only counted and named
/// in the next one.
/// </summary>
public sealed class TeleportDetector : ISampleDetector
{
    private readonly float _minDistance;
    private readonly float _maxGap;
    private readonly float _weight;
    private bool _has;
    private float _x, _y, _z;
    // Kept after a suppressed jump, so the next report can say how many
    // were left out since the last one.
    private int _unreported;
    private double _lastHit = double.NegativeInfinity;

    public TeleportDetector(float minDistance = 25f, float maxGap = 0.5f, float weight = 0.35f)
    {
        _minDistance = minDistance;
        _maxGap = maxGap;
        _weight = weight;
    }

    public string Id => "Teleport";

    public Hit Observe(Sample s)
    {
        // Store the previous position before any return: an early return must
        // not leave the next comparison anchored on the last accepted one.
        bool had = _has;
        // The delta is taken from the previous sample even if that sample was excused. The first
        // sample has nothing to compare against.
        float dx = s.X - _x, dy = s.Y - _y, dz = s.Z - _z;
        _x = s.X; _y = s.Y; _z = s.Z; _has = true;
        // A gap larger than maxGap excuses the jump, since a long silence can hide ordinary
        // movement.
        if (!had || s.Warping || s.DownOrCarried || s.AtCheckpoint
            || s.PacketGap > _maxGap) return null;

        float d = (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // A jump of exactly minDistance does not count.
        if (d <= _minDistance) return null;

        // Within a second of the last report, only count it.
        if (s.Time - _lastHit < 1.0) { _unreported++; return null; }

        string more = _unreported > 0 ? $" (+{_unreported} more since the last one)" : "";
        string unreported = _unreported > 0 ? $" unreported={_unreported}" : "";
        string evidence = $"distance={d:0.0}m gap={s.PacketGap:0.00}s{unreported}";
        // Suppression runs from the last report, not the last jump. Jumps at 0, 0.5 and 0.9 give
        // one report and two counted. A jump at 1.2 then reports "+2 more".
        _lastHit = s.Time;
        _unreported = 0;
        return new Hit(Id, _weight, $"jumped {d:0} m in one update{more}", evidence, s.Time);
    }

    public void Reset()
    {
        // Forgetting the position keeps the next sample from being compared with one from before
        // the reset.
        _has = false;
        _unreported = 0;
        _lastHit = double.NegativeInfinity;
    }
}
