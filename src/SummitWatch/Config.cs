/*
 * Loads every Summit Watch setting from a BepInEx config file into static entries and serves them
 * to the rest of the mod. Init must run first, because it binds each entry and fills the
 * per-detector table. PanelKeyName and PanelPressed read PanelShortcut without a null check, while
 * Passive tolerates a missing entry. Each detector gets an on/off switch, a weight and a cap in
 * its own "Detector.<id>" section. These are read through IsEnabled, WeightFor and CapFor, which
 * fall back to fixed values for ids that were never registered. PanelPressed turns the shortcut
 * entry into a per-frame key test.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using SummitWatch.Core;
using UnityEngine;

namespace SummitWatch
{
    /// <summary>
    /// The three bound entries for one detector, created together by AddDetector and looked up by
    /// detector id.
    /// </summary>
    internal sealed class DetectorConfig
    {
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<float> Weight, Cap;
    }

    /// <summary>Config entries, so detector weights can be tuned without recompiling.</summary>
    internal static class SwConfig
    {
        public static ConfigEntry<KeyboardShortcut> PanelShortcut;
        public static ConfigEntry<OverlayCorner> OverlayCornerSetting;
        public static ConfigEntry<float> OverlayOpacity;
        public static ConfigEntry<int> OverlayMaxLines;
        public static ConfigEntry<bool> ToastsEnabled;
        public static ConfigEntry<float> HalfLifeSeconds;
        public static ConfigEntry<bool> CalibrationMode;
        public static ConfigEntry<string> TrustedPlayers;
        public static ConfigEntry<bool> ShowLogPath, ModFriendly;

        public static ConfigEntry<float> FlightSeconds, SpeedLimit, TeleportDistance, NoclipThickness,
            StaminaWindow, HungerWindow, LandingFall, SuperJumpRise;

        public static ConfigEntry<bool> FloodEnabled;
        public static ConfigEntry<int> FloodThreshold;
        public static ConfigEntry<float> FloodWindowSeconds;
        public static ConfigEntry<bool> FloodHostDelete, FloodHideForMe;
        public static ConfigEntry<bool> CleanupEnabled;
        public static ConfigEntry<CleanupLevel> CleanupLevelSetting;
        public static ConfigEntry<bool> CleanupFromInventory;
        public static ConfigEntry<string> TrustRoles;
        public static ConfigEntry<bool> AutoKickConfirmed, ShowKickRequests, ContainIgnoredKicks;
        public static ConfigEntry<bool> PrisonEnabled;
        public static ConfigEntry<int> PrisonMinPercent;
        public static ConfigEntry<string> PrisonCell;
        public static ConfigEntry<bool> PrisonScoutmaster;
        public static ConfigEntry<bool> FixNametags, GhostNametags, AutoKickRejoinSpam, NoKicking, ApproveModKicks, BlacklistEnabled,
            VerifyIds, CheatMenuTags, ModsSeen, ModFloor;
        public static ConfigEntry<string> ExtraCheatTags;
        public static ConfigEntry<bool> KickImpostors, TakeBackHost, KickHostThieves, BlacklistConfirmedKicks, GroundFlyers, HostRescue,
            FlightLockEnabled;
        public static ConfigEntry<int> FlightLockFlags;
        public static ConfigEntry<float> FlightLockMinutes;
        public static ConfigEntry<int> RejoinLimit;
        public static ConfigEntry<float> RejoinWindowSeconds;
        public static ConfigEntry<bool> LagGuardEnabled;
        public static ConfigEntry<int> PileTrigger, PileKeep, ExplosionsPerSecond;
        public static ConfigEntry<bool> ShieldEnabled, ShieldRestore, RefuseKnockdowns, AntiFling;
        public static ConfigEntry<float> AntiFlingSeconds;
        public static ConfigEntry<bool> FlingRescue;
        public static ConfigEntry<float> FlingRescueSideways, FlingRescueUpward, FlingRescueLookback;

        /// <summary>
        /// Filled only by AddDetector during Init. It uses the default string comparer, so lookups
        /// must spell an id exactly as it was registered. Registration assigns through the indexer
        /// rather than calling Add, so registering the same id again replaces the old triple
        /// instead of throwing.
        /// </summary>
        private static readonly Dictionary<string, DetectorConfig> Detectors = new();

        /// <summary>
        /// The null check lets callers ask before Init has run. In that case the answer is false,
        /// meaning nothing is paused.
        /// </summary>
        public static bool Passive => ModFriendly != null && ModFriendly.Value;

        /// <summary>
        /// Binds every entry. Bind returns an entry whose Value comes from the file when the
        /// section and key already exist there, and from the given default otherwise. Renaming a
        /// section or key therefore makes users lose their saved value, and that setting goes back
        /// to its default. Every getter in this class assumes Init has already run.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // Stored first so the File property is set before any entry is created.
            File = cfg;
            // The default shortcut is Ctrl+0. The promise that either Ctrl key works is kept by
            // Held, which treats left and right modifiers as one.
            PanelShortcut = cfg.Bind("General", "PanelShortcut", new KeyboardShortcut(KeyCode.Alpha0, KeyCode.LeftControl),
                "Cycles Summit Watch: off -> mini overlay (names and %, game stays playable) -> full panel -> off. Either Ctrl key works.");
            OverlayCornerSetting = cfg.Bind("Overlay", "Corner", OverlayCorner.TopLeft,
                "Where the mini overlay sits.");
            OverlayOpacity = cfg.Bind("Overlay", "Opacity", 0.75f, "Mini overlay background opacity, 0-1.");
            OverlayMaxLines = cfg.Bind("Overlay", "MaxLines", 12, "Most scouts listed in the mini overlay (highest % first).");
            ToastsEnabled = cfg.Bind("General", "ToastsEnabled", true, "Private corner alert when someone reaches Likely or Confirmed.");
            HalfLifeSeconds = cfg.Bind("General", "HalfLifeSeconds", 180f, "Evidence counts half as much after this many seconds.");
            ModFriendly = cfg.Bind("General", "ModFriendly", false,
                "Pause everything Summit Watch does to your own game (shield, anti-fling, lag guard, hiding items, blocking players who ignored a kick) " +
                "so it can't clash with your other mods. Detection, the %, warnings and host actions keep working. Panel button.");
            ShowLogPath = cfg.Bind("General", "ShowLogPath", false,
                "Show the evidence log's folder at the bottom of the panel. Off by default: the path can include your Windows username.");
            CalibrationMode = cfg.Bind("General", "CalibrationMode", false,
                "Write every received movement update to a CSV next to the evidence log, for tuning thresholds.");
            // Default is an empty string. The value stays a plain string here, and nothing in this
            // class parses it.
            TrustedPlayers = cfg.Bind("General", "TrustedPlayers", "",
                "Old name-only trust list. Each name here becomes Trusted (by id, in [Trust] Players) the first time that player is in your lobby.");
            // Held as one raw string in the id|role|name;... form that the description gives.
            // Binding does not check that format, so a malformed value is stored as typed.
            TrustRoles = cfg.Bind("Trust", "Players", "",
                "Your roles for when you host, as id|role|name;... (role 1 = Trusted, 2 = Shield bypass). Set them in a player's profile while hosting. " +
                "Everyone with Summit Watch in your lobby uses this list; in someone else's lobby, theirs applies.");
            AutoKickConfirmed = cfg.Bind("Kick", "AutoKickConfirmed", false,
                "When you host: kick anyone (not trusted) the moment they're CONFIRMED cheating.");
            ShowKickRequests = cfg.Bind("Kick", "ShowKickRequests", true,
                "When you're host or shield bypass: show trusted players' kick requests with Kick / Ignore.");
            HostRescue = cfg.Bind("Shield", "HostRescue", true,
                "When you host: any (not trusted) player flung at an impossible speed is pulled back to where they last stood, " +
                "even if they don't have Summit Watch. Skipped when their own Summit Watch already rescued them.");
            FlightLockEnabled = cfg.Bind("Kick", "FlightLock", true,
                "When you host: a not-trusted player caught flying FlightLockFlags times within FlightLockMinutes (or CONFIRMED) is pulled down on every takeoff, " +
                "no more detection needed. Ends after FlightLockMinutes with no new flying flags, or with Unlock in their profile.");
            FlightLockFlags = cfg.Bind("Kick", "FlightLockFlags", 2,
                "Flying flags (Flight, Defying gravity, Walking on air) that lock someone.");
            FlightLockMinutes = cfg.Bind("Kick", "FlightLockMinutes", 10f,
                "Window for the flags, and how long a lock lasts without new ones.");
            GroundFlyers = cfg.Bind("Kick", "GroundFlyers", true,
                "When you host: a not-trusted player caught flying (hovering, or walking on air) is teleported back to where they last stood. Toggle it in the panel.");
            FixNametags = cfg.Bind("General", "FixNametags", true,
                "Correct nametags over every player, however big the lobby (PEAK runs out of nametags and shows the wrong ones).");
            GhostNametags = cfg.Bind("General", "GhostNametags", true,
                "Show a dead player's nametag over their ghost while they spectate.");
            VerifyIds = cfg.Bind("General", "VerifyIds", true,
                "Catch borrowed ids: a player using the id of someone already here (PEAK doesn't verify ids, so they can be copied). " +
                "They get Fake ID proof and no trust role counts for them. Works across crossplay platforms.");
            CheatMenuTags = cfg.Bind("General", "CheatMenuTags", true,
                "Spot cheat menus that tag their users so they can find each other (Atlas, Cherry): a player whose own game carries the tag gets Cheat menu proof. Other unknown player tags are written to the evidence log.");
            ModsSeen = cfg.Bind("General", "ModsSeen", true,
                "Name the mods other players run when their game gives them away on the network (calls to methods PEAK doesn't have, player tags, room settings), " +
                "from a list of known Thunderstore mods. Shown in the panel and profile, each with how likely it is a cheat. " +
                "Mods that only change things on their own screen can't be seen.");
            // The dependency on ModsSeen stated in the description is not enforced here, so both
            // switches can be set independently.
            ModFloor = cfg.Bind("General", "ModFloor", true,
                "A player's % can't drop below how likely their worst mod is a cheat (Cube-X 90%: always at least 90%), for the whole lobby: it doesn't fade like evidence. Never makes anyone CONFIRMED. Needs ModsSeen.");
            ExtraCheatTags = cfg.Bind("General", "ExtraCheatTags", "",
                "More cheat-menu tags to treat as proof, as Key=Menu, comma-separated (e.g. found as \"Player property: X carries ...\" in the evidence log). Only add a key you know a cheat menu sets: other mods tag players too.");
            KickImpostors = cfg.Bind("Kick", "KickImpostors", true,
                "When you host: kick anyone using an id that someone already here has (impersonation).");
            TakeBackHost = cfg.Bind("Kick", "TakeBackHost", true,
                "If someone takes the host role from you while you're still here, take it back.");
            KickHostThieves = cfg.Bind("Kick", "KickHostThieves", true,
                "After taking the host back, kick the player who stole it.");
            BlacklistEnabled = cfg.Bind("Blacklist", "Enabled", true,
                "Your saved blacklist (BepInEx/config/summitwatch.bans.txt). As host, blacklisted players are kicked when they join; elsewhere you're warned and they're treated as gone on your screen.");
            BlacklistConfirmedKicks = cfg.Bind("Blacklist", "AddConfirmedKicks", true,
                "When you host and kick someone who is CONFIRMED cheating, put them on your blacklist automatically.");
            ApproveModKicks = cfg.Bind("Kick", "ApproveModKicks", true,
                "When you host: a shield-bypass player's kick becomes a Kick / Ignore prompt for you instead of happening at once, " +
                "so a moderator gone rogue can't kick anyone without your click.");
            NoKicking = cfg.Bind("Kick", "NoKicking", false,
                "When you host: Summit Watch players in your lobby refuse in-game kicks from everyone but you and your shield-bypass players " +
                "(players without Summit Watch can still be kicked). Toggle it in the panel.");
            AutoKickRejoinSpam = cfg.Bind("Kick", "AutoKickRejoinSpam", true,
                "Someone (not trusted) who joins and leaves more than RejoinLimit times within RejoinWindowSeconds is kicked the next time they join. " +
                "Done by the host's game; shield-bypass players' Summit Watch asks the host's.");
            // Together with RejoinWindowSeconds this defines the spam rule. With the defaults of 3
            // and 120, a fourth join/leave inside two minutes is over the limit.
            RejoinLimit = cfg.Bind("Kick", "RejoinLimit", 3, "Join/leaves allowed inside the window; one more and they're kicked when they come back.");
            RejoinWindowSeconds = cfg.Bind("Kick", "RejoinWindowSeconds", 120f, "Time window for RejoinLimit, in seconds.");
            ContainIgnoredKicks = cfg.Bind("Kick", "ContainIgnoredKicks", true,
                "A player who ignores a kick (cheat menu) is treated as gone: muted, their commands ignored, their new items removed.");

            // SuperJumpRise joins this Thresholds section later in Init. A section is identified
            // by its name, so binding it further down does not create a second section.
            FlightSeconds = cfg.Bind("Thresholds", "FlightSeconds", 6f, "Seconds airborne without falling before Flight counts.");
            SpeedLimit = cfg.Bind("Thresholds", "SpeedLimit", 12f, "Grounded horizontal speed (m/s) above which Speed counts. Tune from calibration data.");
            TeleportDistance = cfg.Bind("Thresholds", "TeleportDistance", 25f, "Metres moved between two updates that counts as a teleport.");
            NoclipThickness = cfg.Bind("Thresholds", "NoclipThickness", 0.6f, "Metres of solid terrain a move must pass through to count as noclip.");
            StaminaWindow = cfg.Bind("Thresholds", "StaminaWindow", 15f, "Seconds of sprinting or climbing with no stamina drop before Endless stamina counts.");
            HungerWindow = cfg.Bind("Thresholds", "HungerWindow", 480f, "Seconds in a run with no hunger rise before No hunger counts.");
            LandingFall = cfg.Bind("Thresholds", "LandingFall", 30f, "Fall height (m) that should always hurt.");
            FloodEnabled = cfg.Bind("FloodGuard", "Enabled", true, "Remove mass-spawned items (one source dumping a pile) before the lobby crashes.");
            // Works with FloodWindowSeconds. With the defaults, 12 unexplained items from one
            // source within 15 seconds count as a flood.
            FloodThreshold = cfg.Bind("FloodGuard", "Threshold", 12, "Unexplained items from one source, still in the world, that count as a flood.");
            FloodWindowSeconds = cfg.Bind("FloodGuard", "WindowSeconds", 15f, "Time window for the threshold.");
            FloodHostDelete = cfg.Bind("FloodGuard", "HostDelete", true, "When you're host: delete flood items for everyone and drop that player's further spawn requests.");
            FloodHideForMe = cfg.Bind("FloodGuard", "HideForMe", true, "When you're not host: switch flood items off on your screen only (no model, physics or sound).");
            CleanupEnabled = cfg.Bind("SpawnCleanup", "Enabled", true,
                "Delete items Summit Watch judges as illegally spawned. Host: gone for everyone. Otherwise: gone from your screen.");
            // The enum default is Everything, the broadest of the three levels listed in the
            // description.
            CleanupLevelSetting = cfg.Bind("SpawnCleanup", "Level", CleanupLevel.Everything,
                "Everything: any item flagged as spawned. Strong: only items that never appear naturally / later-biome items, and (as host) refuse unexplained spawn requests. Proof: only CONFIRMED impossible items. Floods are always removed.");
            CleanupFromInventory = cfg.Bind("SpawnCleanup", "FromInventory", true,
                "When you're host: also take an illegally spawned item out of the cheater's inventory/hands.");
            SuperJumpRise = cfg.Bind("Thresholds", "SuperJumpRise", 4f, "Height (m) a jump from flat ground must rise to count as a super jump. Tune from calibration data.");

            // Detector on/off, weight and cap (weight = strength of one hit, cap = most it can add alone)
            AddDetector(cfg, "Puppeteer", 1.0f, 1.0f);
            // Example: this call creates the section "Detector.ForceSpam" with Enabled=true,
            // Weight=0.5 and Cap=0.9. The weight is the strength of one hit and the cap is the
            // most this detector adds on its own. Detectors whose weight and cap are both 1.0 are
            // the ones the descriptions treat as proof.
            AddDetector(cfg, "ForceSpam", 0.5f, 0.9f);
            AddDetector(cfg, "ForeignRevive", 0.4f, 0.7f);
            AddDetector(cfg, "SelfWarp", 0.5f, 0.85f);
            AddDetector(cfg, "ItemSpawn", 0.35f, 0.8f);
            AddDetector(cfg, "Flight", 0.15f, 0.85f);
            AddDetector(cfg, "Noclip", 0.3f, 0.8f);
            AddDetector(cfg, "Stamina", 0.5f, 0.8f);
            AddDetector(cfg, "Teleport", 0.35f, 0.75f);
            AddDetector(cfg, "Hunger", 0.5f, 0.7f);
            AddDetector(cfg, "Speed", 0.3f, 0.6f);
            AddDetector(cfg, "Landing", 0.4f, 0.6f);
            AddDetector(cfg, "Replay", 0.5f, 0.85f);
            AddDetector(cfg, "Earrape", 0.3f, 0.6f);
            AddDetector(cfg, "NotSpeech", 0.3f, 0.6f);
            AddDetector(cfg, "Nonstop", 0.25f, 0.5f);
            AddDetector(cfg, "HostKick", 1.0f, 1.0f);
            AddDetector(cfg, "HostTimer", 0.6f, 0.9f);
            // ColdHeat is the only detector registered with enabledByDefault set to false. It
            // stays off until the user turns it on in the file.
            AddDetector(cfg, "ColdHeat", 0.4f, 0.7f, false);
            AddDetector(cfg, "SuperJump", 0.25f, 0.5f);
            AddDetector(cfg, "SpawnRequest", 0.6f, 0.9f);
            AddDetector(cfg, "ImpossibleItem", 1.0f, 1.0f);
            AddDetector(cfg, "OutOfBiome", 0.6f, 0.85f);
            AddDetector(cfg, "UnnaturalItem", 0.6f, 0.85f);
            AddDetector(cfg, "ItemFlood", 0.7f, 0.9f);
            AddDetector(cfg, "ForceWin", 1.0f, 1.0f);
            AddDetector(cfg, "Fling", 0.6f, 0.85f);
            AddDetector(cfg, "IgnoredKick", 1.0f, 1.0f);
            AddDetector(cfg, "HugeForce", 0.7f, 0.9f);
            AddDetector(cfg, "GroundedInAir", 0.6f, 0.85f);
            AddDetector(cfg, "DefyGravity", 0.5f, 0.85f);
            AddDetector(cfg, "FakeId", 0.6f, 0.9f);
            AddDetector(cfg, "HostTheft", 1.0f, 1.0f);
            AddDetector(cfg, "Explosion", 1.0f, 1.0f);
            AddDetector(cfg, "ForeignExplosion", 0.6f, 0.9f);
            AddDetector(cfg, "CheatMenu", 1.0f, 1.0f);

            LagGuardEnabled = cfg.Bind("LagGuard", "Enabled", true,
                "Keep your game smooth when the flood guard doesn't catch a pile: spawned piles keep only their nearest items active and explosions are capped per second. Your screen only.");
            // The trigger applies per item type within 50 m. PileKeep should be at most
            // PileTrigger, because a capped pile keeps only that many of its nearest items active.
            PileTrigger = cfg.Bind("LagGuard", "PileTrigger", 15, "Spawned items of one type within 50 m of you before the pile cap kicks in.");
            PileKeep = cfg.Bind("LagGuard", "PileKeep", 10, "How many of a capped pile (the nearest) stay active on your screen.");
            // An integer per-second budget. With the default of 3, explosions beyond the third in
            // the same second are skipped on the local screen.
            ExplosionsPerSecond = cfg.Bind("LagGuard", "ExplosionsPerSecond", 3, "Most explosions your game plays per second; the rest of a burst is skipped on your screen.");

            ShieldEnabled = cfg.Bind("Shield", "Enabled", true,
                "Your game refuses kill, knock-out, teleport, petrify and stick commands aimed at your scout from other players' games (anyone but you and the host), ragdolls with nothing to cause them, bursts of shoves, and the force-win command the game never sends.");
            ShieldRestore = cfg.Bind("Shield", "FixOthersView", true,
                "After refusing a kill, knock-out, stick or ragdoll, tell the other games you're fine (the message your own game sends after a revive, wake-up, unstick or getting up).");
            RefuseKnockdowns = cfg.Bind("Shield", "RefuseKnockdowns", true,
                "Refuse being ragdolled from another player's game unless it's a real kick or a thrown/breaking item of theirs hit you. Creatures, traps, hooks and explosions still knock you down (your own game does those).");
            AntiFling = cfg.Bind("Shield", "AntiFling", true,
                "When a player's body is flinging (jittering back and forth tens of metres), it stops colliding with yours.");
            AntiFlingSeconds = cfg.Bind("Shield", "AntiFlingSeconds", 30f, "How long after the last fling their body stays unable to touch yours.");
            FlingRescue = cfg.Bind("Shield", "FlingRescue", true,
                "Last resort: if you're flung anyway (right after another player touched you), teleport back to where you last stood safely.");
            FlingRescueSideways = cfg.Bind("Shield", "FlingRescueSideways", 40f, "Sideways speed (m/s) that counts as being flung. Falling never counts.");
            FlingRescueUpward = cfg.Bind("Shield", "FlingRescueUpward", 35f, "Upward speed (m/s) that counts as being flung.");
            // A float that defaults to 0. Zero means the last safe spot before the fling began,
            // and a positive value looks further back in seconds.
            FlingRescueLookback = cfg.Bind("Shield", "FlingRescueLookback", 0f,
                "Where a rescue sends you: 0 = the last place you stood before the fling began; e.g. 5 = where you stood 5 s before it.");
        }

        /// <summary>
        /// Binds three entries under one section and stores them in Detectors under the same id.
        /// The Weight and Cap descriptions say 0-1, but no acceptable-value range is attached, so
        /// out-of-range numbers from the file pass through unclamped.
        /// </summary>
        private static void AddDetector(ConfigFile cfg, string id, float defaultWeight, float defaultCap, bool enabledByDefault = true)
        {
            // For example, id "Flight" gives the section "Detector.Flight".
            var section = "Detector." + id;
            Detectors[id] = new DetectorConfig
            {
                Enabled = cfg.Bind(section, "Enabled", enabledByDefault, DetectorIds.DisplayName(id) + " detector on/off."),
                Weight = cfg.Bind(section, "Weight", defaultWeight, "Strength of one hit, 0-1. (Puppeteer is proof and ignores this.)"),
                Cap = cfg.Bind(section, "Cap", defaultCap, "Most this detector alone can contribute, 0-1."),
            };
        }

        /// <summary>
        /// Null until Init assigns it, and it cannot be set from outside this class.
        /// </summary>
        public static ConfigFile File { get; private set; }

        /// <summary>Key name for the menus.</summary>
        public static string PanelKeyName
        {
            // Turns the shortcut's main key and each modifier into enum names and passes them to
            // MiniLine.KeyName. For the default shortcut, the inputs are "Alpha0" and
            // "LeftControl".
            get
            {
                var s = PanelShortcut.Value;
                return MiniLine.KeyName(s.MainKey.ToString(), s.Modifiers.Select(m => m.ToString()));
            }
        }

        /// <summary>
        /// Returns true only during the frame in which the main key goes down while every listed
        /// modifier is held. This relies on Input.GetKeyDown, which is true for a single frame, so
        /// the method has to be polled every frame to catch a press. Extra keys held beyond the
        /// listed modifiers do not block the result.
        /// </summary>
        public static bool PanelPressed()
        {
            var s = PanelShortcut.Value;
            // A main key of None makes the shortcut unusable, so it never fires.
            if (s.MainKey == KeyCode.None || !Input.GetKeyDown(s.MainKey)) return false;
            // With an empty modifier list the loop does nothing, and the main key alone triggers
            // the shortcut.
            foreach (var mod in s.Modifiers)
            {
                if (!Held(mod)) return false;
            }
            return true;
        }

        /// <summary>
        /// Folds left and right variants of Ctrl, Shift and Alt together, so a shortcut saved with
        /// LeftControl also accepts RightControl. Any other modifier key must be held exactly as
        /// named.
        /// </summary>
        private static bool Held(KeyCode k) => k switch
        {
            KeyCode.LeftControl or KeyCode.RightControl => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl),
            KeyCode.LeftShift or KeyCode.RightShift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
            KeyCode.LeftAlt or KeyCode.RightAlt => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt),
            _ => Input.GetKey(k),
        };

        /// <summary>
        /// Unknown ids report disabled, so a detector that was never registered cannot fire.
        /// </summary>
        public static bool IsEnabled(string id) => Detectors.TryGetValue(id, out var d) && d.Enabled.Value;
        /// <summary>
        /// Falls back to 0.3 for unregistered ids. For example, WeightFor("Flight") returns 0.15
        /// with defaults, while a misspelled id returns 0.3.
        /// </summary>
        public static float WeightFor(string id) => Detectors.TryGetValue(id, out var d) ? d.Weight.Value : 0.3f;
        /// <summary>
        /// Falls back to 0.5 for unregistered ids, so a misspelled id still gets a bounded
        /// contribution.
        /// </summary>
        public static float CapFor(string id) => Detectors.TryGetValue(id, out var d) ? d.Cap.Value : 0.5f;
    }
}
