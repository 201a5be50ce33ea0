/*
 * Flags a body that keeps moving horizontally faster than the limit for at least the minimum time
 * while grounded and not down, carried or speed-buffed. Each Observe call adds the sample's time
 * step to a running total, and any sample that does not qualify sets it back to zero.
 */
namespace SummitWatch.Core;

/// <summary>
/// Sustained horizontal movement above the on-foot speed limit, on the
/// ground, while not down, carried or speed-buffed.
/// </summary>
public sealed class SpeedDetector : ISampleDetector
{
    private readonly float _maxSpeed;
    private readonly float _minSeconds;
    private readonly float _weight;
    private double _over;
    private double _last = double.NaN;

    public SpeedDetector(float maxSpeed = 12f, float minSeconds = 1f, float weight = 0.3f)
    {
        _maxSpeed = maxSpeed;
        _minSeconds = minSeconds;
        _weight = weight;
    }

    public string Id => "Speed";

    public Hit Observe(Sample s)
    {
        double dt = Clock.Step(ref _last, s.Time, 0.5);
        if (!s.Grounded || s.DownOrCarried || s.SpeedBuffed)
        {
            _over = 0;
            return null;
        }
        var speed = s.HorizontalSpeed;
        if (speed <= _maxSpeed)
        {
            _over = 0;
            return null;
        }
        _over += dt;
        if (_over < _minSeconds) return null;
        // Zeroing after a hit makes sustained speed report once per minSeconds. With the default 1
        // s, if each step adds 0.25 s, every fourth fast sample reports.
        _over = 0;
        return new Hit(Id, _weight, $"ran {speed:0} m/s on the ground",
            $"speed={speed:0.0} limit={_maxSpeed:0.0}", s.Time);
    }

    public void Reset()
    {
        _last = double.NaN;
        _over = 0;
    }
}
