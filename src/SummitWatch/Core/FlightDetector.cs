namespace SummitWatch.Core;

/// <summary>
/// Staying off the ground without falling. Being grounded, climbing, on a
/// rope, hanging, down or carried, or exempt clears it, and a fast upward
/// launch starts a grace window in which airborne time is not counted.
/// Reports once per further second airborne.
/// </summary>
public sealed class FlightDetector : ISampleDetector
{
    private readonly float _minSeconds;
    private readonly float _weight;
    private double _airborne;
    private int _reported;
    private double _last = double.NaN;
    private const float LaunchSpeed = 10f;
    private const double LaunchSeconds = 5.0;
    private double _launchedUntil = double.NegativeInfinity;

    public FlightDetector(float minSeconds = 6f, float weight = 0.15f)
    {
        _minSeconds = minSeconds;
        _weight = weight;
    }

    public string Id => "Flight";

    public Hit Observe(Sample s)
    {
        double dt = Clock.Step(ref _last, s.Time, 0.5);
        if (s.Grounded || s.Climbing || s.Rope || s.Hanging
            || s.DownOrCarried || s.FlightExempt)
        {
            // Any support clears both the airborne time and the report count, so a new flight
            // reports from its first second again.
            _airborne = 0;
            _reported = 0;
            return null;
        }
        // Each fast upward sample pushes the grace window five seconds past itself, so repeated
        // launches keep extending it.
        if (s.VY > LaunchSpeed) _launchedUntil = s.Time + LaunchSeconds;
        // Falling faster than vy -1 pauses the count without clearing it. Time inside the grace
        // window is skipped too.
        if (s.VY >= -1f && s.Time > _launchedUntil) _airborne += dt;
        if (_airborne < _minSeconds) return null;
        // One report per whole second beyond the minimum. With minSeconds 6, airborne 6.0 gives 1
        // and 7.3 gives 2.
        int seconds = (int)System.Math.Floor(_airborne - _minSeconds) + 1;
        if (seconds <= _reported) return null;
        _reported = seconds;
        return new Hit(Id, _weight,
            $"airborne {System.Math.Floor(_airborne):0} s without falling",
            $"airborne={_airborne:0.0}s vy={s.VY:0.0}", s.Time);
    }

    public void Reset()
    {
        _last = double.NaN;
        _airborne = 0;
        _reported = 0;
        _launchedUntil = double.NegativeInfinity;
    }
}
