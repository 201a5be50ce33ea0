/*
 * Answers yes/no questions about a character and its surroundings: whether balloons, jetpacks,
 * buffs, bounces, creatures or run settings account for unusual movement, stamina, status or
 * items. Several predicates share helpers, so FlightExempt, JumpExempt and VanillaLaunch all reach
 * NearTornado or NearCannon. Scene lookups for cannons, tornadoes, creatures, hauling scripts and
 * bouncers are cached in static arrays, each with its own next-scan time, so a query calls
 * FindObjectsByType at most once per interval. Run-setting reads go through RunSetting, which
 * falls back to 1 on failure, so a failed read never looks like a zeroed multiplier.
 */
using System;
using UnityEngine;
using Peak;
using Peak.Afflictions;
using Zorro.Core;
using UnityEngine.SceneManagement;
using SummitWatch.Core;

namespace SummitWatch;

internal static class Context
{
    /// <summary>
    /// Time.time values at which each cached array is rebuilt; they start at zero, so the first
    /// query always scans.
    /// </summary>
    private static float _nextTornadoScan;
    private static float _nextCannonScan;
    private static float _nextCreatureScan;
    private static float _nextHaulScan;
    private static float _nextBouncerScan;

    public static string NameOf(Character c) => WarningText.SanitizeName(c != null ? c.characterName : null);

    /// <summary>
    /// A null character or missing data counts as down, so callers treat an unknown state as not
    /// acting on its own.
    /// </summary>
    public static bool IsDownOrCarried(Character c)
        => c == null || c.data == null || c.data.dead || c.data.fullyPassedOut || c.data.isCarried;

    /// <summary>
    /// Looks for T anywhere in the held item's hierarchy; it returns false when there is no
    /// character, no data or no held item.
    /// </summary>
    public static bool Holding<T>(Character c) where T : Component
    {
        Item item = c != null && c.data != null ? c.data.currentItem : null;
        return item != null && item.GetComponentInChildren<T>() != null;
    }

    /// <summary>
    /// Counts as airborne support when at least one balloon is attached or the parachute is open.
    /// </summary>
    static bool HasBalloons(Character c)
        => c.refs != null && c.refs.balloons != null && (c.refs.balloons.currentBalloonCount > 0 || c.refs.balloons._isParachuteOpen);

    /// <summary>
    /// Only a non-empty backpack slot holding a Jetpack or MassiveJetpack counts.
    /// </summary>
    static bool WearingJetpack(Character c)
    {
        var player = c.player;
        var slot = player != null ? player.backpackSlot : null;
        return slot != null && !slot.IsEmpty() && (slot.backpackType == BackpackSlot.BackpackType.Jetpack || slot.backpackType == BackpackSlot.BackpackType.MassiveJetpack);
    }

    /// <summary>
    /// c must be non-null because c.Center is read directly; the tornado check uses 30 m of
    /// horizontal distance.
    /// </summary>
    public static bool FlightExempt(Character c)
        => HasBalloons(c) || WearingJetpack(c) || Holding<JetpackItem>(c) || Holding<Parasol>(c) || Has(c, Affliction.AfflictionType.CoffeeDrink) || NearTornado(c.Center, 30f);

    /// <summary>
    /// Only a fall damage multiplier that reads exactly 0 exempts; a failed read returns 1 and so
    /// does not exempt.
    /// </summary>
    public static bool LandingExempt(Character c)
        => HasBalloons(c) || Holding<Parasol>(c)
        || Has(c, Affliction.AfflictionType.CoffeeDrink)
        || Invincible(c) || RunSetting(() => Ascents.fallDamageMultiplier) == 0f;

    /// <summary>
    /// Holding a climb handle, vine climbing or any time spent in antigravity counts as hanging.
    /// </summary>
    public static bool Hanging(Character c)
        => c.data != null && (c.data.currentClimbHandle != null || c.data.isVineClimbing || c.data.timeInAntigrav > 0f);

    public static bool HungerBlocked(Character c)
        => Has(c, Affliction.AfflictionType.Cold) || Invincible(c) || IsSkeleton(c) || RunSetting(() => Ascents.hungerRateMultiplier) == 0f;

    public static bool IsSkeleton(Character c) => c.data != null && c.data.isSkeleton;

    /// <summary>
    /// The caller passes the current heat amount; any positive value counts as protection against
    /// cold, as does an active Hot affliction.
    /// </summary>
    public static bool ColdProtected(Character c, float hot)
        => Invincible(c) || IsSkeleton(c) || c.statusesLocked
        || Has(c, Affliction.AfflictionType.Hot) || hot > 0f;

    /// <summary>
    /// Checks run from character-wide immunities to the held item: a glider hold or an open parasol
    /// shields from heat.
    /// </summary>
    public static bool HeatProtected(Character c, float cold)
    {
        if (Invincible(c) || IsSkeleton(c) || c.statusesLocked || cold > 0f) return true;
        if (Has(c, Affliction.AfflictionType.AirconBuff) || c.data != null && c.data.wearingSunscreen) return true;
        Item item = c.data != null ? c.data.currentItem : null;
        if (item == null) return false;
        if (item.gliderHold) return true;
        Parasol parasol = item.GetComponentInChildren<Parasol>();
        return parasol != null && parasol.isOpen;
    }

    /// <summary>
    /// A climb stamina multiplier that reads 0 counts as a buff; a failed read gives 1 and does
    /// not.
    /// </summary>
    public static bool StaminaBuffed(Character c)
        => Has(c, Affliction.AfflictionType.Climbing_Buff) || Has(c, Affliction.AfflictionType.Teleportation)
        || (c.data != null && c.data.timeInAntigrav > 0f)
        || RunSetting(() => Ascents.climbStaminaMultiplier) == 0f;

    public static bool SpeedBuffed(Character c) => Has(c, Affliction.AfflictionType.Speed_Buff);
    public static bool Invincible(Character c) => Has(c, Affliction.AfflictionType.GasImmunity) || Has(c, Affliction.AfflictionType.AlkaKickousBuff);
    public static bool HasSunscreen(Character c) => Has(c, Affliction.AfflictionType.AirconBuff);

    /// <summary>
    /// Time windows: a bounce within the last 3 s, a pal jump under 3 s ago, or any fall time
    /// exempts the jump; a cannon must be within 15 m.
    /// </summary>
    public static bool JumpExempt(Character c)
    {
        if (HasBalloons(c) || Has(c, Affliction.AfflictionType.CoffeeDrink) || Has(c, Affliction.AfflictionType.Sprung) || Has(c, Affliction.AfflictionType.Bugfix)) return true;
        if (c.data != null)
        {
            if (c.data.lastBouncedTime + 3f > Time.time || c.data.sincePalJump < 3f || c.data.fallSeconds > 0f) return true;
        }
        if (WearingJetpack(c) || NearTornado(c.Center, 30f)) return true;
        return NearCannon(c.Center, 15f);
    }

    static ScoutCannon[] _cannons = new ScoutCannon[0];

    /// <summary>
    /// Rescans at most once per second, so a cannon spawned since the last scan is missed for up to
    /// a second; destroyed ones compare equal to null and are skipped. With radius 15, r2 is 225,
    /// so a cannon 14 m away (196) matches.
    /// </summary>
    public static bool NearCannon(Vector3 p, float radius)
    {
        if (Time.time >= _nextCannonScan)
        {
            _nextCannonScan = Time.time + 1f;
            _cannons = UnityEngine.Object.FindObjectsByType<ScoutCannon>(FindObjectsSortMode.None);
        }
        float r2 = radius * radius;
        foreach (var c in _cannons)
        {
            if (c != null && (c.transform.position - p).sqrMagnitude <= r2) return true;
        }
        return false;
    }

    /// <summary>
    /// The bouncer test measures 3 m to the hull's bounds, not to its centre.
    /// </summary>
    public static bool VanillaLaunch(Character c)
        => FlightExempt(c) || NearCannon(c.Center, 15f) || BouncedRecently(c) || NearBouncer(c.Center, 3f) || Has(c, Affliction.AfflictionType.Sprung);

    /// <summary>
    /// Accepts a point 0.5–2.5 m away that lies within 50° of the horizontal look direction; a
    /// target 2 m away at 40° passes, at 60° fails.
    /// </summary>
    public static bool InFrontOf(Character c, Vector3 p)
    {
        if (c == null || c.data == null) return false;
        var to = p - c.Center;
        float distance = to.magnitude;
        if (distance < 0.5f || distance > 2.5f) return false;
        var look = c.data.lookDirection_Flat;
        // The flat look vector can be near zero, so the full look direction is used with its
        // vertical part removed.
        if (look.sqrMagnitude < 0.01f) look = c.data.lookDirection;
        look.y = 0;
        to.y = 0;
        // When the look or the horizontal offset is degenerate, as with a point straight overhead,
        // only distance decides, with a tighter 1.5 m limit.
        if (look.sqrMagnitude < 0.01f || to.sqrMagnitude < 0.01f) return distance <= 1.5f;
        return Vector3.Angle(look, to) <= 50f;
    }

    /// <summary>
    /// Each configured source sets listed; any name or pool match returns true at once, and pools
    /// is a bitmask compared against the spawner's pool bits.
    /// </summary>
    internal static bool SpawnerFits(Spawner s, string itemName, uint pools)
    {
        bool listed = false;
        if (s.spawnedObjectPrefab != null)
        {
            listed = true;
            if (s.spawnedObjectPrefab.name == itemName) return true;
        }
        if (s.spawns != null && s.spawns.items != null)
        {
            listed = true;
            foreach (var e in s.spawns.items) if (e != null && e.prefab != null && e.prefab.name == itemName) return true;
        }
        if (s.fallbackSpawn != null)
        {
            listed = true;
            if (s.fallbackSpawn.name == itemName) return true;
        }
        if (s.spawnPool != SpawnPool.None)
        {
            listed = true;
            if ((pools & (uint)s.spawnPool) != 0) return true;
            // With the Chaos_Items setting on, this extra bit in pools matches any spawner that
            // has a pool.
            if (ChaosItems() && (pools & 0x08000000u) != 0) return true;
        }
        if (s.heightBasedSpawnPools != null) foreach (var e in s.heightBasedSpawnPools) if (e != null && e.spawnPool != SpawnPool.None) { listed = true; if ((pools & (uint)e.spawnPool) != 0) return true; }
        // LootTable mode accepts any item name.
        if (s.spawnMode == Spawner.SpawnMode.LootTable) return true;
        // A spawner with no source at all cannot rule the item out, so it fits.
        return !listed;
    }

    /// <summary>
    /// The setting counts as on only when it reads 1; any exception reads as off.
    /// </summary>
    static bool ChaosItems()
    {
        try { return RunSettings.GetValue(RunSettings.SETTINGTYPE.Chaos_Items, false) == 1; }
        catch { return false; }
    }

    // MapHandler does not exist in lobby scenes; guard it separately from Character.localCharacter.
    public static string SegmentName()
    {
        try
        {
            var handler = MapHandler.Instance;
            return handler != null ? handler.GetCurrentSegment().ToString() : null;
        }
        catch { return null; }
    }

    public static bool InVoid()
    {
        try
        {
            var handler = MapHandler.Instance;
            return handler != null && handler.GetCurrentSegment() == Segment.Void;
        }
        catch { return false; }
    }

    /// <summary>
    /// Allowed when this item was recorded as a grab output, or a guidebook was seen, within 5 s;
    /// with a grab seen at 100.0, now 104.5 passes and 105.1 fails.
    /// </summary>
    public static bool GrabSpawnAllowed(PlayerRecord r, Character requester, string itemName, double now)
    {
        if (string.IsNullOrEmpty(itemName)) return false;
        if (r.GrabOutputsSeenAt.TryGetValue(itemName, out double seen) && now - seen <= 5.0) return true;
        if (now - r.GuidebookSeenAt <= 5.0) return true;
        return false;
    }

    public static bool InLobbyScene()
    {
        string name = SceneManager.GetActiveScene().name;
        return name == "Airport" || name == "Title";
    }

    /// <summary>
    /// Scans the scene on every call; the hip bone's position is used when present, otherwise the
    /// root transform.
    /// </summary>
    public static bool NearSkeleton(Vector3 p, float radius)
    {
        foreach (var s in UnityEngine.Object.FindObjectsByType<Skelleton>(FindObjectsSortMode.None))
        {
            if (s == null) continue;
            if (((s.hip != null ? s.hip.position : s.transform.position) - p).sqrMagnitude <= radius * radius) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false when the character has no afflictions component.
    /// </summary>
    static bool Has(Character c, Affliction.AfflictionType type)
    {
        var ca = c.refs != null ? c.refs.afflictions : null;
        return ca != null && ca.HasAfflictionType(type, out _);
    }

    /// <summary>
    /// 1 is the neutral multiplier, so callers that compare against 0 see no exemption when the
    /// read throws.
    /// </summary>
    static float RunSetting(Func<float> read)
    {
        try { return read(); } catch { return 1f; }
    }

    /// <summary>
    /// 36 is 6 m squared; the victim must allow cannibalism and be passed out, either partly or
    /// fully.
    /// </summary>
    public static bool CannibalismPossible(Character eater, Character victim)
        => eater != null && victim != null && victim.data != null && victim.data.cannibalismPermitted
        && (victim.data.passedOut || victim.data.fullyPassedOut)
        && (eater.Center - victim.Center).sqrMagnitude <= 36f;

    /// <summary>
    /// The fly trap and frog caches are refreshed by HeldByCreature, the spider and hook caches by
    /// BeingHauled, each on its own one-second timer.
    /// </summary>
    static VenusFlyTrap[] _flyTraps = new VenusFlyTrap[0];
    static FrogTongue[] _frogs = new FrogTongue[0];
    static Spider[] _spiders = new Spider[0];
    static RescueHook[] _hooks = new RescueHook[0];

    public static bool BeingHauled(Character c)
    {
        // Kinematic is checked every event; nearby activation of additional scripts is rare enough to rescan once per second.
        if (c.data != null && c.data.isKinecmatic) return true;
        if (HeldByCreature(c)) return true;
        if (Time.time >= _nextHaulScan)
        {
            _nextHaulScan = Time.time + 1f;
            _spiders = UnityEngine.Object.FindObjectsByType<Spider>(FindObjectsSortMode.None);
            _hooks = UnityEngine.Object.FindObjectsByType<RescueHook>(FindObjectsSortMode.None);
        }
        // Any spider targeting the character counts; a rescue hook counts only while it is
        // pulling.
        foreach (var s in _spiders) if (s != null && s.targetPlayer == c) return true;
        foreach (var h in _hooks) if (h != null && h.isPulling && h.targetPlayer == c) return true;
        return false;
    }



    // Item.photonView can briefly read as another owner while ownership migrates; requiring a controlled item's
    // position to be near its sender ties each item to its own sender (the owner field is sender-declared anyway).
    public static bool RunsLooseItemNear(int actor, Vector3 at, float radius)
    {
        // Walks Item.ALL_ITEMS on each call and counts only ground items whose current controller
        // has this actor number.
        float r2 = radius * radius;
        foreach (var item in Item.ALL_ITEMS)
        {
            if (item == null || item.itemState != ItemState.Ground || item.photonView == null) continue;
            var controller = item.photonView.Controller;
            if (controller == null || controller.ActorNumber != actor) continue;
            if ((item.transform.position - at).sqrMagnitude <= r2) return true;
        }
        return false;
    }

    // VFT/frog tongue targets are exclusively held (afflicted with CharacterAfflictions.STATUSTYPE.Pulled == 14).
    public static bool HeldByCreature(Character target)
    {
        // An active Pulled status settles the answer before any cached scan is consulted.
        if (target.refs != null && target.refs.afflictions != null && target.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Pulled) > 0f) return true;
        if (Time.time >= _nextCreatureScan)
        {
            _nextCreatureScan = Time.time + 1f;
            _flyTraps = UnityEngine.Object.FindObjectsByType<VenusFlyTrap>(FindObjectsSortMode.None);
            _frogs = UnityEngine.Object.FindObjectsByType<FrogTongue>(FindObjectsSortMode.None);
        }
        foreach (var t in _flyTraps) if (t != null && t._targetPlayer == target) return true;
        foreach (var f in _frogs) if (f != null && f._targetCharacter == target) return true;
        return false;
    }

    /// <summary>
    /// Needs a local character and a scene other than the two lobby scenes.
    /// </summary>
    public static bool InRun()
    {
        if (Character.localCharacter == null) return false;
        string scene = SceneManager.GetActiveScene().name;
        return scene != "Airport" && scene != "Title";
    }

    /// <summary>
    /// Colliders of CollisionModifiers that apply knockback and prevent fall damage, refreshed by
    /// NearBouncer.
    /// </summary>
    private static Collider[] _bouncers = new Collider[0];

    public static bool NearBouncer(Vector3 p, float radius)
    {
        // Hull colliders are re-collected once every two seconds instead of on every jump by every peer.
        if (Time.time >= _nextBouncerScan)
        {
            _nextBouncerScan = Time.time + 2f;
            var list = new System.Collections.Generic.List<Collider>();
            foreach (var modifier in UnityEngine.Object.FindObjectsByType<CollisionModifier>(FindObjectsSortMode.None))
            {
                if (modifier == null || modifier.knockback <= 0f || !modifier.preventFallDamageIfKnockback) continue;
                var hull = modifier.GetComponent<Collider>();
                if (hull != null) list.Add(hull);
            }
            _bouncers = list.ToArray();
        }
        foreach (var hull in _bouncers)
        {
            // Distance is measured to the closest point on the collider's world bounding box, so a
            // point inside the box counts at distance zero.
            if (hull != null && (hull.bounds.ClosestPoint(p) - p).sqrMagnitude <= radius * radius) return true;
        }
        return false;
    }

    /// <summary>
    /// A 0.5 s window, much shorter than the 3 s bounce window in JumpExempt.
    /// </summary>
    public static bool BouncedRecently(Character c)
        => c.data != null && c.data.lastBouncedTime + 0.5f > Time.time;

    static Tornado[] _tornadoes = new Tornado[0];

    /// <summary>
    /// Height is ignored: both offsets are flattened, so a tornado 25 m away horizontally matches a
    /// 30 m radius at any altitude.
    /// </summary>
    static bool NearTornado(Vector3 p, float radius)
    {
        if (Time.time >= _nextTornadoScan)
        {
            _nextTornadoScan = Time.time + 1f;
            _tornadoes = UnityEngine.Object.FindObjectsByType<Tornado>(FindObjectsSortMode.None);
        }
        foreach (var t in _tornadoes)
        {
            if (t == null) continue;
            var d = t.transform.position - p;
            d.y = 0;
            if (d.sqrMagnitude <= radius * radius) return true;
        }
        return false;
    }

    /// <summary>
    /// No caching; every call scans the scene for T.
    /// </summary>
    public static bool NearAny<T>(Vector3 p, float radius) where T : Component
    {
        float r2 = radius * radius;
        foreach (var o in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
        {
            if (o != null && (o.transform.position - p).sqrMagnitude <= r2) return true;
        }
        return false;
    }

    public static bool NearSpawnPoint(Vector3 p, float radius)
    {
        foreach (var s in SpawnPoint.allSpawnPoints)
            if (s != null && (s.transform.position - p).sqrMagnitude <= radius * radius) return true;
        return false;
    }

    // A thrown warp item warps its owner on landing; the warp itself moves the thrower, which must not read as teleporting.
    public static bool OwnsThrownWarpItem(Photon.Realtime.Player sender, Character target)
    {
        // Scans on every call; both the item owner's actor number and the character that last
        // threw it must match.
        foreach (var warp in UnityEngine.Object.FindObjectsByType<WarpOnThrow>(FindObjectsSortMode.None))
        {
            var item = warp != null ? warp.GetComponent<Item>() : null;
            if (item == null || item.photonView == null || item.photonView.Owner == null) continue;
            if (item.photonView.Owner.ActorNumber == sender.ActorNumber && item.lastThrownCharacter == target) return true;
        }
        return false;
    }

    // An item may appear in a player's hand through the grapple run setting or a SpawnItemInHand in the scene.
    public static bool SpawnInHandAllowed(string itemName)
    {
        if (string.IsNullOrEmpty(itemName)) return false;
        // The grapple-mode item is always allowed, without scanning the scene.
        if (itemName == RunSettings.GRAPPLE_MODE_ITEM) return true;
        foreach (var s in UnityEngine.Object.FindObjectsByType<SpawnItemInHand>(FindObjectsSortMode.None))
        {
            if (s != null && s.item != null && s.item.gameObject.name == itemName) return true;
        }
        return false;
    }

    // Measure the solid span across a primitive item's clearance: inward raycasts from both ends of the claimed hull, and
    // only against map geometry so other players/creatures standing in the gap can't close it. Returns 0 when no segment is
    // blocked.
    public static float SolidThickness(Vector3 a, Vector3 b)
    {
        var d = b - a;
        float len = d.magnitude;
        // Spans under 0.3 m or over 25 m are not measured.
        if (len < 0.3f || len > 25f) return 0f;
        var dir = d / len;
        int mask = HelperFunctions.terrainMapMask;
        // Both rays must hit; a miss from either end means open space and returns 0.
        if (!Physics.Raycast(a, dir, out var h1, len, mask, QueryTriggerInteraction.Ignore)) return 0f;
        if (!Physics.Raycast(b, -dir, out var h2, len, mask, QueryTriggerInteraction.Ignore)) return 0f;
        // Example: for a 10 m span where the ray from a hits at 4 m and the one from b hits at 3
        // m, the solid gap is 10 - 4 - 3 = 3 m.
        float gap = len - h1.distance - h2.distance;
        return gap > 0f ? gap : 0f;
    }
}
