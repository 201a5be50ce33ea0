/*
 * Writes timestamped text lines, including formatted detection hits, into a session log under the
 * BepInEx root, and writes calibration samples as CSV rows. Init must run first; if it fails or
 * never runs, Line does nothing because the writer is null, and Calibration returns because no
 * directory is set. Close disposes both writers and clears them.
 */
using System.Globalization;
using System.IO;
using BepInEx;
using SummitWatch.Core;

namespace SummitWatch;

// Every hit becomes one line of a per-session text file so ban reports can quote exact timestamps, peers, rule and measured values.
// The calibration CSV is created only when the first calibration sample is written.
internal static class EvidenceLog
{
    /// <summary>
    /// Invariant formatting keeps '.' as the decimal separator, so numbers never add extra commas
    /// to CSV rows.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static StreamWriter _log, _csv;
    private static string _dir, _stamp;
    public static string LogPath { get; private set; } = "";

    public static void Init()
    {
        try
        {
            _dir = Path.Combine(Paths.BepInExRootPath, "SummitWatch", "logs");
            Directory.CreateDirectory(_dir);
            // The file stamp has one-second resolution; the writer opens in append mode, so a
            // second session in the same second appends to the same file.
            _stamp = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", Inv);
            LogPath = Path.Combine(_dir, _stamp + ".txt");
            // AutoFlush writes each line through at once, without an explicit flush.
            _log = new StreamWriter(LogPath, true){ AutoFlush = true };
            Line("Summit Watch 0.1.5 session started");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Evidence log disabled: " + e.Message);
        }
    }

    public static void Line(string text)
    {
        // Write errors are swallowed, so logging never interrupts the caller.
        try { _log?.WriteLine(System.DateTime.Now.ToString("HH:mm:ss", Inv) + "  " + text); }
        catch { }
    }

    public static void Hit(string playerName, int actor, string userId, Hit h)
    {
        string id = string.IsNullOrEmpty(userId) ? "" : ", id " + userId;
        string proof = h.Proof ? ", PROOF" : "";
        // Example line: "Bob (actor 3, id X) [Speed, PROOF] too fast | w=0.75 ..." with the weight
        // at two decimals.
        Line($"{playerName} (actor {actor}{id}) [{h.Detector}{proof}] {h.Reason} | w={h.Weight.ToString("0.00", Inv)} {h.Raw}");
    }

    public static void Calibration(string playerName, int actor, Sample s)
    {
        try
        {
            if (_dir == null) return;
            if (_csv == null)
            {
                _csv = new StreamWriter(Path.Combine(_dir, _stamp + "_calibration.csv"), true){ AutoFlush = true };
                _csv.WriteLine("time,actor,name,gap,x,y,z,vx,vy,vz,hspeed,grounded,climbing,rope,sprinting,stamina,max_stamina,extra_stamina,hunger,injury,down,flight_exempt,landing_exempt,in_run,warping,solid");
            }
            // Double quotes in the name become apostrophes, so the quoted name field stays intact
            // even if it contains commas.
            _csv.WriteLine(string.Join(",", new[]{
                s.Time.ToString("0.000", Inv), actor.ToString(Inv), "\"" + playerName.Replace("\"", "'") + "\"", F(s.PacketGap), F(s.X), F(s.Y), F(s.Z), F(s.VX), F(s.VY), F(s.VZ),
                F(s.HorizontalSpeed), B(s.Grounded), B(s.Climbing), B(s.Rope), B(s.Sprinting), F(s.Stamina), F(s.MaxStamina), F(s.ExtraStamina),
                F(s.Hunger), F(s.Injury), B(s.DownOrCarried), B(s.FlightExempt), B(s.LandingExempt), B(s.InRun), B(s.Warping), F(s.SolidThickness)}));
        }
        catch { }
    }

    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 1.5 gives "1.5", 0.12345 gives "0.123".
    /// </summary>
    private static string F(float v) => v.ToString("0.###", Inv);
    private static string B(bool v) => v ? "1" : "0";

    public static void Close()
    {
        try { _log?.Dispose(); _csv?.Dispose(); } catch { }
        // Because the directory stays set, a Calibration call after Close reopens the same CSV in
        // append mode and writes the header again.
        _log = null; _csv = null;
    }
}
