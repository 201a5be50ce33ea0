/*
 * Holds everything watched about one actor: a set of sample detectors built from config at
 * construction, a decaying score, timestamps of recent events and item sightings, and ground,
 * rescue and flight-lock bookkeeping. The role is looked up through the shared Watch instance on
 * each read, so it follows changes to the shared list without being stored here. Evaluate caches
 * the score for the current Unity frame and can raise it to a floor taken from the worst mod seen.
 * ResetDetectors clears detector state and the last hip sample so the next packet starts a fresh
 * comparison.
 */
using System.Collections.Generic;
using SummitWatch.Core;
using UnityEngine;

namespace SummitWatch;

/// <summary>
/// Everything tracked about one player: detectors, score, timers and what they were seen holding.
/// </summary>
internal sealed class PlayerRecord
{
    public readonly int Actor;
    /// <summary>
    /// Starts null despite the annotation; readers such as the profile window test it with
    /// IsNullOrEmpty before use.
    /// </summary>
    public string UserId = null!;
    public Character Character = null!;
    public readonly List<ISampleDetector> Detectors;
    public Vector3 LastHip;
    /// <summary>
    /// Guards LastHip; ResetDetectors clears it so a stale position is not compared against the
    /// next sample.
    /// </summary>
    public bool HasLastHip;
    public double NextGroundSpot;
    public double GroundCheckAt;
    public Vector3 GroundCheckSpot;
    public int GroundCount;
    public int HostRescueCount;
    public bool LockOverride;
    public int LockPulls;
    public Band LastBand;
    /// <summary>
    /// Cached result for the frame stored in _evalFrame; null forces the first Evaluate call to
    /// compute.
    /// </summary>
    private ScoreResult? _eval;

    public string Name = "Unknown scout";
    public readonly PlayerScore Score = new();
    public readonly HitGate Gate = new(1.5, 1.5, 10d);
    public readonly VoiceTap Voice = new();
    public readonly StatusPeerDetector Peers = new(SwConfig.WeightFor("ColdHeat"));
    public readonly SpawnLedger Spared = new();
    /// <summary>
    /// NaN marks "no packet yet"; every comparison with NaN is false, so time-difference checks do
    /// nothing until a real time is stored.
    /// </summary>
    public double LastPacketTime = double.NaN;
    /// <summary>
    /// Negative infinity makes now minus this value infinite, so any "seen within N seconds" test
    /// fails until a first sighting is recorded.
    /// </summary>
    public double WarpItemSeenAt = double.NegativeInfinity;
    public double EffigySeenAt = double.NegativeInfinity;
    public double BookSeenAt = double.NegativeInfinity;
    public double LastOwnJumpAt = double.NegativeInfinity;
    public double LastPalJumpAt = double.NegativeInfinity;
    public double LastKickAt = double.NegativeInfinity;
    public double BouncedAt = double.NegativeInfinity;
    public double LastFastAt = double.NegativeInfinity;
    public readonly SafeSpots GroundSpots = new(60d);
    public double GroundedAt = double.NegativeInfinity;
    public float GroundCheckClosest = float.MaxValue;
    public readonly PendingRescue HostRescue = new(0.6);
    public double HostRescuedAt = double.NegativeInfinity;
    /// <summary>
    /// The config gives minutes and the lock takes seconds, e.g. 5 minutes becomes 300.
    /// </summary>
    public readonly FlightLock FlightLock = new(SwConfig.FlightLockFlags.Value, SwConfig.FlightLockMinutes.Value * 60d);
    public double LockAirSince = double.NaN;
    public double LockPulledAt = double.NegativeInfinity;
    public double LockNotedAt = double.NegativeInfinity;
    public float LockStartY = float.NaN;
    public readonly FloatTimer Float = new();
    public double RescuedAt = double.NegativeInfinity;
    public double GuidebookSeenAt = double.NegativeInfinity;
    public double CloneToolSeenAt = double.NegativeInfinity;
    public readonly Dictionary<string, double> GrabOutputsSeenAt = new();
    public readonly Dictionary<string, double> InventorySeenAt = new();
    public readonly Dictionary<string, double> InventorySince = new();
    /// <summary>
    /// Captured once at construction; the profile window shows now minus this as the watching time.
    /// </summary>
    public readonly double WatchingSince = Watch.Now;
    private int _evalFrame = -1;

    public PlayerRecord(int actor)
    {
        Actor = actor;
        // Thresholds are read from config only here, so a changed setting reaches players whose
        // record is created afterwards, not existing records.
        Detectors = new List<ISampleDetector>
        {
            new FlightDetector(SwConfig.FlightSeconds.Value, SwConfig.WeightFor("Flight")),
            new SpeedDetector(SwConfig.SpeedLimit.Value, 1f, SwConfig.WeightFor("Speed")),
            new TeleportDetector(SwConfig.TeleportDistance.Value, 0.5f, SwConfig.WeightFor("Teleport")),
            new NoclipDetector(SwConfig.NoclipThickness.Value, SwConfig.WeightFor("Noclip")),
            new StaminaDetector(SwConfig.StaminaWindow.Value, 0.05f, SwConfig.WeightFor("Stamina")),
            new HungerDetector(SwConfig.HungerWindow.Value, 0.005f, SwConfig.WeightFor("Hunger")),
            new LandingDetector(SwConfig.LandingFall.Value, 0.05f, 1.5, SwConfig.WeightFor("Landing")),
            new SuperJumpDetector(SwConfig.SuperJumpRise.Value, SwConfig.WeightFor("SuperJump")),
            new FlingDetector(SwConfig.TeleportDistance.Value, 0.5f, 8, 2d, 10d, SwConfig.WeightFor("Fling")),
            new GroundedInAirDetector(2.5f, 1d, 10d, SwConfig.WeightFor("GroundedInAir")),
            new GravityDetector(1.5, 0.6, 0.5f, 2f, 0.6, 5d, SwConfig.WeightFor("DefyGravity"))
        };
    }

    /// <summary>Role from the shared list; unverified players count as None.</summary>
    public Role Role
    {
        get
        {
            // With no Watch instance, or while the actor is unverified, the UserId lookup is
            // skipped and the role is None.
            if (Watch.Instance == null || Watch.Instance.IsUnverified(Actor))
            {
                return Role.None;
            }
            return Watch.Instance.RoleOfId(UserId);
        }
    }

    /// <summary>
    /// True for every role except None, including Bypass.
    /// </summary>
    public bool Trusted => Role != Role.None;

    public void ResetDetectors()
    {
        foreach (ISampleDetector detector in Detectors)
        {
            detector.Reset();
        }
        HasLastHip = false;
        LastPacketTime = double.NaN;
    }

    /// <summary>Score result, computed at most once per frame.</summary>
    public ScoreResult Evaluate(double now)
    {
        // Time.frameCount is the cache key: several callers in one frame share one result, and the
        // next frame recomputes.
        int frame = Time.frameCount;
        if (_eval == null || frame != _evalFrame)
        {
            _eval = Score.Evaluate(now, SwConfig.HalfLifeSeconds.Value, SwConfig.CapFor);
            // WorstMod is only asked when the ModFloor option is on; otherwise worst stays null
            // and no floor is applied.
            ModSighting? worst = SwConfig.ModFloor.Value ? Watch.Instance?.WorstMod(Actor) : null;
            if (worst != null)
            {
                // Trailing question marks are stripped from the mod name before it is used as the
                // floor label, e.g. "Name??" becomes "Name".
                Scoring.ApplyFloor(_eval, worst.Cheat, worst.Name.TrimEnd('?'));
            }
            _evalFrame = frame;
        }
        return _eval;
    }
}
