namespace SummitWatch.Core;

/// <summary>
/// Tells a host whose badge was taken apart from one who is only leaving.
/// OnPlayerLeftRoom and OnMasterClientSwitched arrive close together, so
/// a couple of seconds are allowed to pass before judging.
/// </summary>
public sealed class HostWatch
{
    private readonly double _grace;
    private int _old = int.MinValue;
    private int _new = int.MinValue;
    private double _at = double.NaN;

    public HostWatch(double graceSeconds = 2)
    {
        _grace = graceSeconds;
    }

    public void MasterChanged(int oldMaster, int newMaster, double now)
    {
        _old = oldMaster;
        _new = newMaster;
        _at = now;
    }

    /// <summary>
    /// True, once the grace has passed, when the old host is still here and
    /// the new one still holds the badge.
    /// </summary>
    public bool Check(double now, bool oldStillHere, bool newStillMaster,
        out int victim, out int thief)
    {
        victim = _old;
        thief = _new;
        // Returns false and keeps waiting during the grace period. victim and thief are filled
        // even then.
        if (double.IsNaN(_at) || now - _at < _grace) return false;
        // Consumed on the first check after the grace, whatever the answer. A newer MasterChanged
        // before that replaces the unjudged one.
        _at = double.NaN;
        return oldStillHere && newStillMaster;
    }
}
