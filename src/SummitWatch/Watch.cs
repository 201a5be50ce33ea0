/*
 * Watches the other players in a networked lobby and scores what they do, then protects the local
 * player and the lobby from what it finds. Network samples (OnSample), overheard RPCs (OnRpc),
 * item spawns (OnItemSpawned) and raw Photon events (OnLobbyEvent) all feed PlayerRecords keyed by
 * actor number. Those records pass Hit objects through Commit into each player's score and the
 * evidence log. Update polls room, scene, segment and host changes first, wiping per-room state on
 * a new room, then runs the kick, trust, lag-guard, identity, cheat-tag and UI passes in a fixed
 * order. FixedUpdate separately guards the local ragdoll against flings. Host-only actions check
 * IAmHost, clients contain or hide things on their own screen instead, and the mod's copies talk
 * through a custom raised event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using UnityEngine;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Peak.Network;
using SummitWatch.Core;
using Zorro.Core;

namespace SummitWatch
{
    // The live part: guards the local body in FixedUpdate, scores sampled characters,
    // watches item spawns and overheard RPCs, keeps records, draws the alert.
    internal sealed class Watch : MonoBehaviour
    {
        /// <summary>
        /// Lazily filled by the Bans getter; null means the ban file has not been read yet.
        /// </summary>
        private Blacklist _bans;
        /// <summary>
        /// Last ExtraCheatTags text that was parsed, so the extra tags are parsed again only when
        /// the setting's text changes.
        /// </summary>
        private string _extraTagsText;
        private double _nextTagCheck;
        /// <summary>
        /// Room name seen on the previous Update; TrackRoom compares against it to spot a join,
        /// leave or switch, with null meaning not in a room.
        /// </summary>
        private string _room;
        /// <summary>
        /// Any other player whose center comes within this many metres of ours marks _touchedAt and
        /// _touchedBy in WatchOtherBodies.
        /// </summary>
        private const float TouchRange = 3f;
        /// <summary>
        /// Bodies farther away than this are not checked for impossibly fast movement, even when
        /// one moves fast.
        /// </summary>
        private const float WatchRange = 8f;
        /// <summary>
        /// The local Character that the _prev arrays and the safe-spot history belong to; a new
        /// local body clears both.
        /// </summary>
        private Character _guarded;
        /// <summary>
        /// True when _prevPos, _prevVel and _prevAng hold the previous physics step of the guarded
        /// body, which the impulse undo needs.
        /// </summary>
        private bool _havePrev;
        /// <summary>
        /// Earliest time the next safe spot may be stored; spots are recorded at most every 0.25 s.
        /// </summary>
        private double _nextSafeSpot;
        /// <summary>
        /// Last other player seen within TouchRange. It is not cleared when they walk away, so
        /// readers also check how recent _touchedAt is.
        /// </summary>
        private Character _touchedBy;
        /// <summary>
        /// Local hip position from the previous physics step, used to measure how much solid the
        /// body passed through between steps.
        /// </summary>
        private Vector3 _lastHip;
        private bool _haveHip;
        /// <summary>
        /// Both flood trackers are built on first use from the flood settings and dropped on room
        /// change. Changed thresholds therefore apply from the next room.
        /// </summary>
        private FloodTracker _flood;
        private FloodTracker _requestFlood;
        /// <summary>
        /// Spawn requests have no view id, so each one gets a fresh number here for the request
        /// flood tracker.
        /// </summary>
        private int _requestSeq;
        /// <summary>
        /// Earliest time WorldSourceNear may search the scene again for spawners, backpacks and
        /// statues.
        /// </summary>
        private double _nextWorldScan;
        /// <summary>
        /// Photon internals looked up through reflection the first time HostDelete needs them, then
        /// cached for later calls.
        /// </summary>
        private static MethodInfo _raiseEventInternal;
        private static MethodInfo _removeInstantiatedGo;
        /// <summary>
        /// CheckHostTheft drops a pending thief kick once this time passes without us getting the
        /// host role back.
        /// </summary>
        private double _kickThiefUntil;
        private double _nextIdCheck;
        /// <summary>
        /// Seconds a client must wait between two kick requests.
        /// </summary>
        private const double RequestCooldown = 30;
        private double _nextRejoinCheck;
        private double _nextRosterCheck;
        /// <summary>
        /// Lag guard only considers spawned items within this many metres of the local body.
        /// </summary>
        private const float PileRange = 50f;
        /// <summary>
        /// Built lazily by AllowExplosion and cleared by ResetLagGuard, so a changed rate setting
        /// takes effect after the next reset.
        /// </summary>
        private BurstLimiter _dynamiteLimit, _explosionVfxLimit;
        private double _nextPileCheck;
        /// <summary>
        /// _explosionsNoted counts explosions skipped since the last log line; UpdateLagGuard
        /// reports and zeroes the count at most every 5 s.
        /// </summary>
        private double _nextExplosionNote;
        private int _explosionsNoted;
        /// <summary>
        /// Radius handed to LagReset.Extras when the Clear lag button trims piles.
        /// </summary>
        private const float ResetPileRadius = 10f;
        private static KnownMods _known;
        /// <summary>
        /// A sighting with a cheat chance at or above this percentage gets a toast in NoteMod.
        /// </summary>
        internal const int BadModPercent = 60;
        /// <summary>
        /// RPC names from the Photon server settings' RpcList; NoteNamedRpc treats any name outside
        /// this set as another mod's call.
        /// </summary>
        private HashSet<string> _vanillaRpcs;
        private double _nextScan;
        private double _nextStatus;
        private string _scene;
        private double _nextSceneCheck;
        private double _nextBugScan;
        /// <summary>
        /// Events with this code carry SwMessages between copies of the mod; OnLobbyEvent ignores
        /// other codes except PropertiesChanged.
        /// </summary>
        public const byte LobbyEventCode = 148;
        /// <summary>
        /// How often the host rebroadcasts its role list and lobby rules; setting
        /// _nextTrustBroadcast to 0 forces a send on the next Update.
        /// </summary>
        private const double TrustBroadcastSeconds = 15;
        /// <summary>
        /// Filled only by the OwnTrust getter, which also loads _legacyTrust. Code reading
        /// _legacyTrust must go through OwnTrust first.
        /// </summary>
        private TrustList _ownTrust;
        private List<string> _legacyTrust;
        private double _nextTrustBroadcast;
        /// <summary>
        /// The role this client last announced, so UpdateTrust toasts only when the host's list
        /// changes it.
        /// </summary>
        private SummitWatch.Core.Role _lastMyRole;
        private bool _lobbyHooked;
        /// <summary>
        /// Flag byte from the host's LobbyRules message. KicksBlockedHere and ModKicksNeedApproval
        /// read it only while HostRulesFresh holds.
        /// </summary>
        private byte _rules;
        private double _nextBandCheck;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points here. Static helpers
        /// such as ForgetLagHidden reach the live instance through it.
        /// </summary>
        public static Watch Instance { get; private set; }
        /// <summary>
        /// Unity's time since startup as a double. Every timestamp kept in records and trackers
        /// uses this clock, so differences between them are in seconds.
        /// </summary>
        public static double Now => Time.timeAsDouble;

        void Awake()
        {
            // Hooks the Photon event stream at once, so lobby messages and property changes are
            // received from the first frame on.
            Instance = this;
            HookLobby();
        }

        void OnDestroy()
        {
            // Unsubscribes before clearing Instance, so no event arrives at a destroyed component.
            UnhookLobby();
            if (Instance == this) Instance = null;
        }

        // Blacklist

        private readonly HashSet<int> _banNoted = new HashSet<int>();
        /// <summary>
        /// _banNoted holds actors the blacklist already acted on during this visit and works as a
        /// once-per-visit latch. _banContained holds actors a client contained because of the
        /// blacklist, as opposed to an ignored host kick, so Unban releases only those.
        /// </summary>
        private readonly HashSet<int> _banContained = new HashSet<int>();

        /// <summary>
        /// The ban file sits in the shared config folder; Bans reads it and SaveBans writes it.
        /// </summary>
        private static string BansPath => Path.Combine(Paths.ConfigPath, "summitwatch.bans.txt");

        /// The lobby blacklist: banned platform ids, in their own file under the config dir.
        public Blacklist Bans
        {
            get
            {
                // Cached after the first read.
                if (_bans != null) return _bans;
                // A missing file means an empty list. A read or parse error is logged once and
                // also leaves an empty list, so enforcement keeps running with no entries.
                try
                {
                    _bans = File.Exists(BansPath)
                        ? Blacklist.Parse(File.ReadAllText(BansPath))
                        : new Blacklist();
                }
                catch (Exception e) { Plugin.LogOnce("Blacklist.Load", e); _bans = new Blacklist(); }
                return _bans;
            }
        }

        private void SaveBans()
        {
            // Any write error is logged once and swallowed; the in-memory list keeps the change
            // for this session either way.
            try { File.WriteAllText(BansPath, Bans.Serialize()); }
            catch (Exception e) { Plugin.LogOnce("Blacklist.Save", e); }
        }

        /// True when blacklist enforcement is on and this platform id is banned.
        public bool IsBlacklisted(string userId)
            => SwConfig.BlacklistEnabled.Value && Bans.Contains(userId);

        /// A player is banned by their id, or - once their id has been judged fake, so no
        /// verified id points anywhere - by name alone (case-insensitive exact match).
        private bool IsBlacklisted(Photon.Realtime.Player p)
        {
            // The platform id is checked first. The name fallback below applies only to actors
            // whose id CheckIds judged a duplicate, because a borrowed id points at someone else's
            // ban entry.
            if (IsBlacklisted(p.UserId)) return true;
            if (!SwConfig.BlacklistEnabled.Value || !IsUnverified(p.ActorNumber)) return false;
            // Nicknames are sanitized before comparing, the same way names are sanitized
            // everywhere else. For example, a banned entry named "Bob" matches a fake-id player
            // called "bob" because the comparison ignores case.
            string clean = WarningText.SanitizeName(p.NickName);
            foreach (Blacklist.Entry e in Bans.Entries)
                if (string.Equals(e.Name, clean, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Ban entries store their time as Unix seconds from the system clock, not the game clock
        /// in Now.
        /// </summary>
        private static long UnixNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// Adds a platform id to the lobby blacklist, kicks it the moment it shows up again
        /// (host) or gets that play contained on your own screen (client), and says so.
        public void Ban(PlayerRecord r)
        {
            // Bans are keyed by platform id, so a record with no id cannot be banned and the call
            // does nothing.
            if (string.IsNullOrEmpty(r.UserId)) return;
            ScoreResult s = r.Evaluate(Now);
            // The reason stored is the proof when the score is confirmed, otherwise the current
            // percentage. For example, a record at 72% is saved as "banned by you at 72%".
            string why = s.Confirmed ? "CONFIRMED: " + s.ProofHit.Reason : $"banned by you at {s.Percent}%";
            Bans.Add(r.UserId, r.Name, why, UnixNow);
            SaveBans();
            EvidenceLog.Line($"Blacklist: added {r.Name} ({r.UserId}): {why}");
            if (SwConfig.ToastsEnabled.Value) _toast.Show($"{r.Name} is on your blacklist", Now);
            // Forgetting the latch lets EnforceBlacklist act again for someone already noted
            // earlier in this visit.
            _banNoted.Remove(r.Actor);
            Photon.Realtime.Player pl = PlayerOf(r.Actor);
            // Acts at once only while the player is still in the room; otherwise TrackRoster
            // catches them when they return.
            if (pl != null) EnforceBlacklist(pl, r.Name);
        }

        public void Unban(string userId)
        {
            // Unknown ids are ignored, so nothing is saved or logged for them.
            Blacklist.Entry e = Bans.Get(userId);
            if (e == null) return;
            Bans.Remove(userId);
            SaveBans();
            // They may already be here hidden by the blacklist: put them back on your
            // screen. Anyone the host is actually ignoring stays contained.
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerListOthers)
                if (p.UserId == userId && _banContained.Remove(p.ActorNumber)) Uncontain(p.ActorNumber);
            EvidenceLog.Line($"Blacklist: removed {e.Name} ({userId})");
            if (SwConfig.ToastsEnabled.Value) _toast.Show($"{e.Name} is off your blacklist", Now);
        }

        /// The host kicked somebody who is CONFIRMED here: with the opt-in switch on, their
        /// platform id goes on the lobby blacklist so they can't just rejoin.
        private void MaybeBlacklistKicked(int actor, string userId, string name)
        {
            // Runs only with the opt-in setting, with a real id (DoKick passes null for unverified
            // actors) and when the id is not already listed.
            if (!SwConfig.BlacklistConfirmedKicks.Value || string.IsNullOrEmpty(userId)
                || Bans.Contains(userId)) return;
            if (!Records.TryGetValue(actor, out PlayerRecord r)) return;
            ScoreResult s = r.Evaluate(Now);
            // Only a confirmed score blacklists; a kick of a player who is merely suspected does
            // not.
            if (!s.Confirmed) return;
            Bans.Add(userId, name, "CONFIRMED: " + s.ProofHit.Reason, UnixNow);
            SaveBans();
            EvidenceLog.Line($"Blacklist: added {name} ({userId}) after kicking them while CONFIRMED");
        }

        private void CheckBlacklist(Photon.Realtime.Player p)
        {
            // Called for every other player from TrackRoster four times a second, so the latch
            // check keeps repeat calls cheap.
            if (!IsBlacklisted(p) || _banNoted.Contains(p.ActorNumber)) return;
            // Prefers the record's name and falls back to the sanitized nickname when no record
            // exists yet.
            string name = Records.TryGetValue(p.ActorNumber, out PlayerRecord r)
                ? r.Name : WarningText.SanitizeName(p.NickName);
            EnforceBlacklist(p, name);
        }

        private void EnforceBlacklist(Photon.Realtime.Player p, string name)
        {
            // Add returns false when this actor was already handled, so everything below runs once
            // per visit until the latch is cleared.
            if (!IsBlacklisted(p) || !_banNoted.Add(p.ActorNumber)) return;
            Blacklist.Entry e = Bans.Get(p.UserId);
            // An entry with an empty reason is shown as plain "on your blacklist".
            string why = e != null && e.Reason.Length > 0 ? e.Reason : "on your blacklist";
            // Only a host can kick, and nobody kicks the master client, so the host case and the
            // can't-kick-the-host case are handled apart.
            if (IAmHost && !p.IsMasterClient)
            {
                // && binds tighter than ||, so this reads: a kick is pending, or the player is
                // contained by something other than this blacklist. A player contained only by our
                // own ban is still kicked.
                if (_kicks.IsPending(p.ActorNumber) ||
                    _kicks.IsContained(p.ActorNumber) && !_banContained.Contains(p.ActorNumber))
                    return; // a kick is already running, or an IGNORED-kick containment owns them
                DoKick(p.ActorNumber, "your blacklist", why);
                if (SwConfig.ToastsEnabled.Value) _toast.Show($"{name} is on your blacklist: kicked", Now);
            }
            else if (p.IsMasterClient)
            {
                EvidenceLog.Line($"Blacklist: the host, {name}, is on your blacklist ({why})");
                if (SwConfig.ToastsEnabled.Value) _toast.Show($"the host, {name}, is on your blacklist", Now);
            }
            else
            {
                EvidenceLog.Line($"Blacklist: {name} is in this lobby ({why}); treated as gone on your screen");
                if (SwConfig.ToastsEnabled.Value) _toast.Show($"{name} is on your blacklist: treated as gone on your screen", Now);
                // A player already contained for another reason is left alone, and is not added to
                // _banContained, so Unban won't release them.
                if (!_kicks.IsContained(p.ActorNumber))
                {
                    _kicks.Contain(p.ActorNumber);
                    _banContained.Add(p.ActorNumber); // their own, revocable, here
                }
            }
        }

        /// <summary>
        /// Called from ResetKicks, which runs on every room change.
        /// </summary>
        private void ResetBlacklistVisit()
        {
            _banNoted.Clear();
            _banContained.Clear();
        }

        // Player-property cheat tags: a leftover property key that no other mod in the
        // lobby names works like every cheat menu's tag mechanism (matcher in the core
        // class).

        private readonly Dictionary<int, Dictionary<string, int>> _tagSetters = new Dictionary<int, Dictionary<string, int>>();
        /// <summary>
        /// _tagSetters maps a target actor to each property key and the actor who last set it, read
        /// from raw events. _tagsNoted holds "actor|key" signatures already handled, so each tag is
        /// reported once.
        /// </summary>
        private readonly HashSet<string> _tagsNoted = new HashSet<string>();
        /// <summary>
        /// Parsed from the ExtraCheatTags setting and replaced whenever that text changes.
        /// </summary>
        private Dictionary<string, string> _extraTags = new Dictionary<string, string>();

        /// <summary>
        /// Called from OnRoomChanged, since actor numbers and property setters belong to one room.
        /// </summary>
        private void ResetCheatTags()
        {
            _tagSetters.Clear();
            _tagsNoted.Clear();
        }

        /// Tracks who set which custom property, from raw events (which carry the sender).
        private void OnPropertiesChanged(EventData e)
        {
            // Events without a numeric target or a property table are ignored.
            if (!e.Parameters.TryGetValue(ParameterCode.TargetActorNr, out object t)
                || !(t is int target)) return;
            if (!e.Parameters.TryGetValue(ParameterCode.Properties, out object p)
                || !(p is Hashtable props)) return;
            // The code treats target 0 as a room-wide change and keeps setters for room keys apart
            // from per-player keys.
            if (target == 0)
            {
                // Whole-room change: who set each key is kept for the mods-seen readout.
                foreach (object k in props.Keys)
                    if (k is string s) _roomKeySetters[s] = e.Sender;
                return;
            }
            // Creates the per-target table on the first property change seen for that player.
            if (!_tagSetters.TryGetValue(target, out Dictionary<string, int> setters))
            {
                setters = new Dictionary<string, int>();
                _tagSetters[target] = setters;
            }
            // The last writer of a key wins, so a key set by A and then overwritten by B is
            // credited to B.
            foreach (object k in props.Keys)
                if (k is string s) setters[s] = e.Sender;
        }

        /// Runs the cheat-tag matcher over everyone else's properties, about once a second
        /// (only while in a room, so the leftover keys survive loading screens).
        private void UpdateCheatTags(double now)
        {
            // The timer advances only while in a room, and returns before any work when a second
            // has not passed.
            if (!PhotonNetwork.InRoom || now < _nextTagCheck) return;
            _nextTagCheck = now + 1.0;
            // Room properties are scanned first, even when both tag settings are off, because
            // UpdateRoomMods checks ModsSeen itself.
            UpdateRoomMods();
            if (!SwConfig.CheatMenuTags.Value && !SwConfig.ModsSeen.Value) return;
            // Reference and content comparison of the cached text avoids parsing the extra tags
            // again every second.
            if (_extraTagsText != SwConfig.ExtraCheatTags.Value)
            {
                _extraTagsText = SwConfig.ExtraCheatTags.Value;
                _extraTags = CheatTags.ParseExtra(_extraTagsText);
            }
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerListOthers)
            {
                Hashtable hp = p.CustomProperties;
                // Inactive players and players without properties are skipped.
                if (p.IsInactive || hp == null) continue;
                foreach (object k in hp.Keys)
                    if (k is string key && !CheatTags.IsVanilla(key)) CheckTag(p, key, now);
            }
        }

        private void CheckTag(Photon.Realtime.Player p, string key, double now)
        {
            // The signature joins the holder's actor number and the key. For example, actor 5
            // holding key "xyz" gives "5|xyz".
            string sig = p.ActorNumber + "|" + key;
            // A key that stays on a player is reported once per room, not every second.
            if (_tagsNoted.Contains(sig)) return; // reported once; the leftover never goes away
            string clean = WarningText.SanitizeName(key);
            string who = Records.TryGetValue(p.ActorNumber, out PlayerRecord r)
                ? r.Name : WarningText.SanitizeName(p.NickName);
            // Who set it, per the data's own sender (the holder otherwise).
            int setter = _tagSetters.TryGetValue(p.ActorNumber, out Dictionary<string, int> sd)
                         && sd.TryGetValue(key, out int s) ? s : p.ActorNumber;
            // Taken when tag matching is off or the key matches no known menu. It is noted as
            // handled, then either credited as a mod sighting or logged as harmless.
            if (!SwConfig.CheatMenuTags.Value || !CheatTags.TryMatch(key, _extraTags, out CheatTags.Tag tag))
            {
                _tagsNoted.Add(sig);
                // Not one of our incriminations: on the full setting it belongs in the mods
                // list instead, kept by whoever set it.
                int owner = setter > 0 ? setter : p.ActorNumber;
                // The local player's own keys are not listed as mods. With ModsSeen on and the
                // owner local, nothing is logged at all.
                if (SwConfig.ModsSeen.Value && owner != PhotonNetwork.LocalPlayer.ActorNumber)
                    NotePropertyMod(owner, key);
                else if (!SwConfig.ModsSeen.Value)
                    EvidenceLog.Line($"Player property: {who} carries \"{clean}\" " +
                        "(another mod's or a cheat menu's tag; not evidence)");
                return;
            }
            // A menu tag placed on someone by another actor is logged against the setter and not
            // counted against the holder. A setter of 0 is treated as the holder.
            if (setter != p.ActorNumber && setter != 0)
            {
                _tagsNoted.Add(sig);
                Photon.Realtime.Player owner = PhotonNetwork.CurrentRoom?.GetPlayer(setter);
                EvidenceLog.Line($"Cheat menu tag: {WarningText.SanitizeName(owner?.NickName)} (actor {setter}) put the {tag.Menu} " +
                    $"tag \"{clean}\" on {who}: not counted against {who}");
                return;
            }
            // The signature is not noted here, so the tag is checked again each second until a
            // record exists for the holder.
            if (r == null) return; // owned, but nobody of theirs is here to accuse
            _tagsNoted.Add(sig);
            string reason = CheatTags.Reason(clean, tag);
            // A matched menu tag is committed as a CheatMenu hit with weight 1 on the holder's
            // record.
            Commit(r, new Hit("CheatMenu", 1f, reason,
                $"menu={tag.Menu} key={clean} owner={tag.Owner}", now, true));
            EvidenceLog.Line($"Cheat menu: {r.Name} {reason}");
            if (SwConfig.ToastsEnabled.Value)
                _toast.Show($"{r.Name} is using the {tag.Menu} cheat menu", now);
        }

        // ---------------------------------------------------------------- records

        public readonly Dictionary<int, PlayerRecord> Records = new Dictionary<int, PlayerRecord>();

        /// <summary>
        /// Returns null for local, non-player, view-less or owner-less characters. It also returns
        /// null for any Character that is not the one PlayerHandler registers for that owner, so
        /// stray bodies owned by a player are never scored as them.
        /// </summary>
        public PlayerRecord RecordFor(Character c)
        {
            if (c == null || c.IsLocal || !c.IsPlayerControlled || c.photonView == null ||
                c.photonView.Owner == null)
                return null;

            Photon.Realtime.Player p = c.photonView.Owner;
            // Only count the Character that actually owns this PhotonView as this player's.
            if (PlayerHandler.GetPlayerCharacter(p) != c) return null;

            // A record is created the first time a valid character of that actor is seen. That is
            // the only place records are added.
            if (!Records.TryGetValue(p.ActorNumber, out PlayerRecord r))
            {
                r = new PlayerRecord(p.ActorNumber);
                Records[p.ActorNumber] = r;
                EvidenceLog.Line($"Watching {Context.NameOf(c)} (actor {p.ActorNumber})");
            }
            // A different Character object for the same actor starts a fresh run, so detectors
            // built on the old body's motion start from scratch.
            if (r.Character != c)
            {
                r.Character = c;
                // A new body means a new run.
                r.ResetDetectors();
            }
            // The name is refreshed on every call, so renames show up in later log lines.
            r.Name = Context.NameOf(c);
            // The platform id is the only identity that survives a new lobby, so it gets
            // pulled from legacy name trust the moment it turns up once.
            if (r.UserId != p.UserId)
            {
                r.UserId = p.UserId;
                if (!string.IsNullOrEmpty(r.UserId)) AdoptLegacyTrust(r);
            }
            return r;
        }

        // ---------------------------------------------------------------- samples

        public void OnSample(Character c, CharacterSyncData d)
        {
            // Samples of the local player, non-players and unregistered bodies are dropped here.
            PlayerRecord r = RecordFor(c);
            if (r == null) return;

            double now = Now;
            // The first sample of a record has no previous time, so its gap is 0. Samples at 10.00
            // and 10.12 give a gap of 0.12 s.
            float packetGap = double.IsNaN(r.LastPacketTime) ? 0f : (float)(now - r.LastPacketTime);
            r.LastPacketTime = now;

            Vector3 hip = new Vector3(d.hipLocation.x, d.hipLocation.y, d.hipLocation.z);
            if (PrisonSample(r, hip)) return; // imprisoned: nothing of theirs is scored
            // Measures how much solid lies between the previous and current hip, for detecting
            // someone dragged or flying through rock. It is 0 on a record's first sample.
            float thickness = r.HasLastHip ? Context.SolidThickness(r.LastHip, hip) : 0f;
            bool supported = d.isGrounded || d.isClimbing || d.ropeClimbing || Context.Hanging(c);
            // The float timer counts time spent unsupported with the sampled vertical speed;
            // Float.Seconds is read just below.
            r.Float.Step(packetGap, supported, d.averageVelocity.y, false);

            // Any of three signs marks the player as seen moving fast: a fling-speed velocity (40
            // sideways, 35 up), passing through at least 0.6 of solid, or floating for 2 s or
            // more. A jump past TeleportDistance within a normal packet gap counts too.
            // OnRescueClaim later accepts a rescue claim only when LastFastAt is recent.
            bool mirror = FlingGuard.IsFlingLaunch(
                d.averageVelocity.x, d.averageVelocity.y, d.averageVelocity.z, 40f, 35f) ||
                thickness >= 0.6f ||
                r.Float.Seconds >= 2;
            if (mirror || (r.HasLastHip && packetGap <= 0.5f &&
                           (hip - r.LastHip).magnitude > SwConfig.TeleportDistance.Value))
                r.LastFastAt = now;
            // Schedules a host rescue for a plain player launched at fling speed. It is skipped
            // while they warp, are down or carried, take a vanilla launch, or within 3 s of the
            // previous host rescue. UpdateGround carries out the rescue once it is due.
            if (IAmHost && SwConfig.HostRescue.Value &&
                FlingGuard.IsFlingLaunch(d.averageVelocity.x, d.averageVelocity.y,
                    d.averageVelocity.z, 40f, 35f) &&
                r.Role == SummitWatch.Core.Role.None && !c.warping && !Context.IsDownOrCarried(c) &&
                now - r.HostRescuedAt > 3 &&
                !Context.VanillaLaunch(c))
                r.HostRescue.Flung(now);
            // Computed before LastHip is overwritten on the next line. A jump longer than
            // TeleportDistance that lands within 5 m of a checkpoint flag becomes the sample's
            // AtCheckpoint exemption.
            bool teleported = r.HasLastHip && (hip - r.LastHip).magnitude > SwConfig.TeleportDistance.Value && Context.NearAny<CheckpointFlag>(hip, 5f);
            r.LastHip = hip; r.HasLastHip = true;
            // Touching or standing next to a bouncer opens a 5 s window in which flight, landing
            // and jump checks are exempt.
            if (Context.BouncedRecently(c) || Context.NearBouncer(hip, 3f))
                r.BouncedAt = now;
            bool bounced = now - r.BouncedAt <= 5;
            // Being held by another player exempts flight, landing and jump checks and pauses the
            // flight lock.
            bool grabbed = c.data != null && c.data.grabbingPlayer != null &&
                c.data.grabbingPlayer != c;

            // Only grounded samples get a floor distance; airborne ones report 0. A large value
            // here means the player claims to be grounded high above any floor.
            float floorBelow = d.isGrounded ? FloorBelow(c, hip) : 0f;
            // Candidate ground spots come only from real standing; NoteGroundSpot itself also
            // rejects spots with more than 2 m of air below.
            if (d.isGrounded && !c.warping && !Context.IsDownOrCarried(c))
                NoteGroundSpot(r, hip, floorBelow, now);
            if (IAmHost && IsFlightLocked(r) && !grabbed)
                GuardLocked(r, c, d, hip, floorBelow, now);

            // After MaybeGround warps a flyer, tracks how close they come to the warp spot;
            // UpdateGround reads the result when the check time arrives.
            if (r.GroundCheckAt > 0)
                r.GroundCheckClosest = Mathf.Min(r.GroundCheckClosest, Vector3.Distance(hip, r.GroundCheckSpot));

            CharacterAfflictions afl = c.refs.afflictions;
            SummitWatch.Core.Sample sample = new SummitWatch.Core.Sample
            {
                Time = now,
                PacketGap = packetGap,
                X = hip.x, Y = hip.y, Z = hip.z,
                VX = d.averageVelocity.x, VY = d.averageVelocity.y, VZ = d.averageVelocity.z,
                Grounded = d.isGrounded, Climbing = d.isClimbing, Rope = d.ropeClimbing,
                Sprinting = d.isSprinting, Stamina = d.stammina,
                MaxStamina = c.GetMaxStamina(), ExtraStamina = d.extraStammina,
                Hunger = afl != null ? afl.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger) : 0f,
                Injury = afl != null ? afl.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) : 0f,
                DownOrCarried = Context.IsDownOrCarried(c),
                FlightExempt = bounced || grabbed || Context.FlightExempt(c) || Context.InVoid(),
                LandingExempt = bounced || grabbed || Context.LandingExempt(c),
                InRun = Context.InRun(),
                Warping = c.warping,
                SolidThickness = thickness,
                Hanging = Context.Hanging(c),
                HungerBlocked = Context.HungerBlocked(c),
                StaminaBuffed = Context.StaminaBuffed(c),
                SpeedBuffed = Context.SpeedBuffed(c),
                AtCheckpoint = teleported,
                JumpExempt = bounced || grabbed || Context.JumpExempt(c) || now - r.LastPalJumpAt <= 3,
                OwnJump = now - r.LastOwnJumpAt <= 1,
                FloorBelow = floorBelow,
            };
            // Calibration mode writes every scored sample to the log, which can be large.
            if (SwConfig.CalibrationMode.Value)
                EvidenceLog.Calibration(r.Name, r.Actor, sample);
            // Hits from samples after a gap over 0.5 s are offered to the gate with the gap flag,
            // since the averaged velocity then spans an unknown time.
            bool gap = packetGap > 0.5f; // after a gap, velocity is a blend over unknown time
            foreach (ISampleDetector det in r.Detectors)
            {
                Hit h = det.Observe(sample);
                if (h == null) continue;
                // A Fling hit turns on anti-fling for that body at once, before the gate decides
                // whether to score it.
                if (h.Detector == "Fling") AntiFling(r, now);
                r.Gate.Offer(h, gap);
            }
        }

        public void Commit(PlayerRecord r, Hit h)
        {
            // Off in your list: the detection never reaches a card or an evidence row.
            if (!SwConfig.IsEnabled(h.Detector)) return;
            // A disabled detector's hit is dropped entirely: no score, no log line and no flight
            // reaction.
            r.Score.Add(h);
            EvidenceLog.Hit(r.Name, r.Actor, r.UserId, h);
            // Flight-type hits feed the flight lock and may trigger a host pull-down right away.
            if (h.Detector == "Flight" || h.Detector == "GroundedInAir" ||
                h.Detector == "DefyGravity")
            {
                NoteFlyingFlag(r, Now);
                MaybeGround(r, Now);
            }
        }

        private void Update()
        {
            // Room tracking runs first, so a room change resets all per-room state before anything
            // else reads Records this frame.
            TrackRoom();
            double now = Now;
            foreach (PlayerRecord r in Records.Values)
            {
                // Hits held by the gate are released on their own timing, and voice hits drain
                // here, both through Commit.
                foreach (Hit h in r.Gate.Release(now)) Commit(r, h);
                foreach (Hit h in r.Voice.Drain(now)) Commit(r, h);
            }
            UpdateNetwork(now);
            UpdateShield(now);
            UpdateTrust(now);
            UpdateKick(now);
            UpdateLagGuard(now);
            UpdateGround(now);
            UpdateIdentity(now);
            // Cheat tag errors are logged once and do not stop the later passes in this frame.
            try { UpdateCheatTags(now); }
            catch (Exception e) { Plugin.LogOnce("CheatTags", e); }
            UpdatePrison(now);
            UpdateUi(now);
        }

        /// <summary>
        /// Unity's immediate-mode GUI calls this, possibly several times a frame; drawing only
        /// reads state.
        /// </summary>
        private void OnGUI() => DrawUi();

        private void TrackRoom()
        {
            // A leave makes room null, which counts as a change just like moving to a different
            // room.
            string room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Name : null;
            if (room != _room)
            {
                _room = room;
                // Voice hooks are detached before the records are dropped, so nothing keeps
                // feeding a discarded record.
                foreach (PlayerRecord r in Records.Values) r.Voice.Detach();
                Records.Clear();
                OnRoomChanged();
                if (room != null) EvidenceLog.Line($"Joined lobby {room}");
                // Returns on a change, so the departure pass waits until the next frame.
                return;
            }
            if (room == null) return;
            // Drop records whose player is gone (actor numbers are per-room)
            List<int> gone = null;
            // Departed actors are collected first, because a dictionary cannot be changed while it
            // is being enumerated.
            foreach (int actor in Records.Keys)
                if (PhotonNetwork.CurrentRoom.GetPlayer(actor) == null)
                    (gone ?? (gone = new List<int>())).Add(actor);
            if (gone == null) return;
            foreach (int actor in gone)
            {
                EvidenceLog.Line($"{Records[actor].Name} (actor {actor}) left");
                Records[actor].Voice.Detach();
                Records.Remove(actor);
            }
        }

        /// <summary>
        /// Everything keyed by actor number or view id belongs to one room and is cleared here.
        /// </summary>
        private void OnRoomChanged()
        {
            _spawns.Clear();
            _equipped.Clear();
            _statusSnap.Clear();
            _fakePickups.Clear();
            _recentOutputs.Clear();
            ResetFlood();
            ResetShield();
            ResetKicks();
            ResetLagGuard();
            ResetIdentity();
            ResetCheatTags();
            ResetMods();
            ResetPrison();
            ResetExplosions();
            // The join time starts a 30 s settling window in which host spawns are not attributed
            // to players.
            _roomJoinedAt = Now;
            // Rebuilt each room, so a changed ForceSpam weight applies from the next room.
            _forceSpam = new ForceSpamDetector(5, 2, SwConfig.WeightFor("ForceSpam"));
        }

        // -- network --

        /// Scene loads are detected by polling, so missed events can't leave stale state.
        private void UpdateNetwork(double now)
        {
            // Segment and host changes are polled every frame, because other checks use their
            // timestamps.
            TrackSegment(now);
            TrackMaster(now);
            string scene = _scene;
            // The scene name is read at most every 0.5 s; between reads the cached name is used,
            // so no change is seen.
            if (now >= _nextSceneCheck)
            {
                _nextSceneCheck = now + 0.5;
                scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            }
            if (scene != _scene)
            {
                _scene = scene;
                _sceneChangedAt = now;
                // The catalog scan is delayed 10 s after a scene change. TrackSegment sets the
                // same delay on a segment change.
                _catalogScanDue = now + 10; // let the scene's scripts populate the world first
            }
            if (now >= _catalogScanDue)
            {
                // Infinity holds the scan off until the next scene or segment change sets a new
                // time. The starting value of negative infinity makes the first Update scan at
                // once.
                _catalogScanDue = double.PositiveInfinity;
                ItemCatalog.ScanScene();
            }
            if (now >= _nextScan)
            {
                // Inventories and item outputs are sampled four times a second; errors are logged
                // once and the next scan still runs.
                _nextScan = now + 0.25;
                try { ScanItems(now); } catch (Exception e) { Plugin.LogOnce("ScanItems", e); }
            }
            // Pending spawns are resolved every frame so each one is judged soon after its 1.5 s
            // wait.
            try { ResolveSpawns(now); } catch (Exception e) { Plugin.LogOnce("ResolveSpawns", e); }
            if (now >= _nextStatus)
            {
                // Cold and heat are compared every 10 s, so each comparison covers the gain over
                // that interval.
                _nextStatus = now + 10.0;
                try { CompareStatuses(now); } catch (Exception e) { Plugin.LogOnce("CompareStatuses", e); }
            }
        }

        // -- optional shield --

        /// Restores the colliders once a block runs out or the local body changed.
        private void UpdateShield(double now)
        {
            // Returns before any allocation when nothing is blocked.
            if (_flingBlocks.Count == 0) return;
            _flingScratch.Clear();
            // Expired keys go into a scratch list first, because the loop below removes from the
            // dictionary.
            foreach (KeyValuePair<int, FlingBlock> kv in _flingBlocks)
                if (now >= kv.Value.Until || kv.Value.Me != Character.localCharacter)
                    _flingScratch.Add(kv.Key);
            foreach (int actor in _flingScratch)
            {
                FlingBlock b = _flingBlocks[actor];
                Restore(b);
                _flingBlocks.Remove(actor);
                EvidenceLog.Line($"Anti-fling: {b.Name} can touch you again");
            }
        }

        /// The host broadcasts its role list and lobby rules; clients note their own role.
        private void UpdateTrust(double now)
        {
            // Nothing is sent or announced outside a room.
            if (!PhotonNetwork.InRoom) return;
            if (IAmHost && now >= _nextTrustBroadcast)
            {
                // The host rebroadcasts every 15 s, so late joiners and clients whose copy went
                // stale get the list again.
                _nextTrustBroadcast = now + TrustBroadcastSeconds;
                SendLobby(new SwMessage(SwKind.TrustList, 0, OwnTrust.Serialize(), 0), null);
                // The lobby rules travel as a flag byte in the message's outcome field with empty
                // text.
                SendLobby(new SwMessage(SwKind.LobbyRules, 0, "",
                    LobbyRuleFlags.Make(SwConfig.NoKicking.Value, SwConfig.ApproveModKicks.Value)), null);
            }
            SummitWatch.Core.Role mine = MyRole;
            if (IAmHost)
            {
                // A host reads no role for itself, so the remembered role is reset and a later
                // switch to client compares against None.
                _lastMyRole = SummitWatch.Core.Role.None;
                return;
            }
            // Toasts and logs only when the role from the host's list differs from the last one
            // announced.
            if (mine == _lastMyRole) return;
            if (SwConfig.ToastsEnabled.Value)
                _toast.Show(mine == SummitWatch.Core.Role.None
                    ? "you're no longer trusted in this lobby"
                    : "you're now " + Roles.Label(mine) + " in this lobby", now);
            EvidenceLog.Line("Your role in this lobby: " + Roles.Label(mine));
            _lastMyRole = mine;
        }

        private void UpdateKick(double now)
        {
            // Prompts expire even outside a room, so stale ones do not linger on screen.
            _prompts.Expire(now);
            if (!PhotonNetwork.InRoom) return;
            if (now >= _nextRosterCheck)
            {
                // The roster is checked four times a second for departures, rejoins and
                // blacklisted arrivals.
                _nextRosterCheck = now + 0.25;
                TrackRoster(now);
            }
            if (IAmHost)
            {
                // Ignored yields actors whose kick did not remove them, limited to those still
                // present. Each one is contained and the room is told.
                foreach (int actor in _kicks.Ignored(now, a => PlayerOf(a) != null))
                {
                    string name = Records.TryGetValue(actor, out PlayerRecord ir)
                        ? ir.Name : WarningText.SanitizeName(PlayerOf(actor)?.NickName);
                    Contain(actor, name);
                    SendLobby(new SwMessage(SwKind.KickNotice, actor, "", (byte)KickOutcome.Ignored), null);
                }
                if (now >= _nextRejoinCheck)
                {
                    // Once a second, ids banned by an earlier kick that came back are kicked
                    // again, unless already pending or contained.
                    _nextRejoinCheck = now + 1;
                    foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerListOthers)
                        if (_kicks.IsBanned(p.UserId) && !_kicks.IsPending(p.ActorNumber) && !_kicks.IsContained(p.ActorNumber))
                            DoKick(p.ActorNumber, "Summit Watch", "came back after being kicked");
                    if (SwConfig.AutoKickConfirmed.Value)
                    {
                        // ToList copies the records because DoKick runs inside the loop. Trusted,
                        // pending and contained players are skipped.
                        foreach (PlayerRecord cr in Records.Values.ToList())
                        {
                            if (cr.Trusted || _kicks.IsPending(cr.Actor) || _kicks.IsContained(cr.Actor)) continue;
                            ScoreResult s = cr.Evaluate(now);
                            if (s.Confirmed) DoKick(cr.Actor, "auto-kick", "CONFIRMED: " + s.ProofHit.Reason);
                        }
                    }
                }
            }
            if (SwConfig.ContainIgnoredKicks.Value)
            {
                // Contained players are muted again every frame while containment is on, unless
                // mod-friendly (passive) mode is active.
                foreach (PlayerRecord r in Records.Values)
                    if (_kicks.IsContained(r.Actor) && !SwConfig.Passive && r.Character != null && r.Character.data != null)
                        r.Character.data.isMuted = true;
            }
        }

        /// Switches spawned piles near you off on your own screen, keeping the nearest few.
        private void UpdateLagGuard(double now)
        {
            // Skipped explosions are summarised at most every 5 s, and the count then starts over.
            if (_explosionsNoted > 0 && now >= _nextExplosionNote)
            {
                _nextExplosionNote = now + 5;
                EvidenceLog.Line($"Lag guard: skipped {_explosionsNoted} explosions on your screen (more than {SwConfig.ExplosionsPerSecond.Value} a second)");
                _explosionsNoted = 0;
            }
            if (now < _nextPileCheck) return;
            _nextPileCheck = now + 0.5;
            // Destroyed items compare equal to null in Unity and are pruned before use.
            _spawnedItems.RemoveAll(i => i == null);
            _lagHidden.RemoveWhere(i => i == null);
            Character me = Character.localCharacter;
            // With the guard off, passive mode on or no local body, every item this guard hid is
            // switched back on.
            if (!SwConfig.LagGuardEnabled.Value || SwConfig.Passive || me == null)
            {
                foreach (Item i in _lagHidden) i.gameObject.SetActive(true);
                _lagHidden.Clear();
                return;
            }
            // The per-name lists are reused between checks; they are emptied here, not
            // reallocated.
            foreach (List<Item> list in _pileScratch.Values) list.Clear();
            Vector3 center = me.Center;
            foreach (Item item in _spawnedItems)
            {
                // Candidates are items this guard already hid, plus active items lying on the
                // ground. Held or stored items are left out.
                if (!_lagHidden.Contains(item) && !(item.gameObject.activeSelf && item.itemState == ItemState.Ground)) continue;
                if ((item.transform.position - center).sqrMagnitude > PileRange * PileRange) continue;
                // Items are grouped by object name with the clone suffix removed, so copies of one
                // prefab form one pile.
                string name = item.gameObject.name.Replace("(Clone)", "").Trim();
                if (!_pileScratch.TryGetValue(name, out List<Item> list))
                    _pileScratch[name] = list = new List<Item>();
                list.Add(item);
            }
            int trigger = SwConfig.PileTrigger.Value;
            int keep = SwConfig.PileKeep.Value;
            var distances = new List<float>();
            foreach (KeyValuePair<string, List<Item>> kv in _pileScratch)
            {
                List<Item> list = kv.Value;
                if (list.Count == 0) continue;
                distances.Clear();
                foreach (Item item in list) distances.Add(Vector3.Distance(item.transform.position, center));
                // PileCap decides per item, from the distances, the trigger count and the keep
                // count, which ones to hide.
                bool[] hide = PileCap.Hide(distances, trigger, keep);
                int hidden = 0;
                for (int k = 0; k < list.Count; k++)
                {
                    Item item = list[k];
                    // Hides newly chosen items and shows again any earlier hidden item that is no
                    // longer chosen.
                    if (hide[k] && item.gameObject.activeSelf)
                    {
                        item.gameObject.SetActive(false);
                        _lagHidden.Add(item);
                    }
                    else if (!hide[k] && _lagHidden.Remove(item))
                        item.gameObject.SetActive(true);
                    if (hide[k]) hidden++;
                }
                // Each pile name is logged at most once every 30 s while it stays hidden.
                if (hidden > 0 && (!_pileNoted.TryGetValue(kv.Key, out double noted) || now - noted >= 30))
                {
                    _pileNoted[kv.Key] = now;
                    EvidenceLog.Line($"Lag guard: {list.Count} spawned {WarningText.SanitizeName(kv.Key)} piled up near you: " +
                        $"kept the {keep} nearest, switched {hidden} off on your screen");
                }
            }
        }

        /// Host only: due rescues, and flyers that didn't come down after being pulled.
        private void UpdateGround(double now)
        {
            if (!IAmHost) return;
            foreach (PlayerRecord r in Records.Values)
            {
                // Performs any host rescue that has come due, passing the launch time so the
                // return spot comes from before it.
                if (r.HostRescue.TakeDue(now, r.RescuedAt, out double flungAt))
                    HostRescue(r, flungAt, now);
                // A check time of 0 means no pull-down check is pending.
                if (r.GroundCheckAt <= 0 || now < r.GroundCheckAt) continue;
                r.GroundCheckAt = 0;
                // Ending up within 10 m of the warp spot counts as having come down. Otherwise the
                // warp did not take and the log suggests a kick.
                if (r.Character == null || r.GroundCheckClosest <= 10f) continue;
                EvidenceLog.Line($"Ground flyers: {r.Name} didn't come down (their menu blocks the host's teleport): kick them");
                if (SwConfig.ToastsEnabled.Value)
                    _toast.Show($"{r.Name} blocks being pulled down: kick them", now);
            }
        }

        private void UpdateIdentity(double now)
        {
            if (!PhotonNetwork.InRoom) return;
            // Host theft is checked every frame so a stolen host role can be taken back quickly;
            // ids are checked once a second.
            CheckHostTheft(now);
            if (now < _nextIdCheck) return;
            _nextIdCheck = now + 1;
            try { CheckIds(now); }
            catch (Exception e) { Plugin.LogOnce("CheckIds", e); }
        }

        private void UpdateUi(double now)
        {
            // The panel key cycles the overlay mode every frame, while band checks run twice a
            // second.
            if (SwConfig.PanelPressed()) Mode = OverlayModes.Next(Mode);
            if (now < _nextBandCheck) return;
            _nextBandCheck = now + 0.5;
            foreach (PlayerRecord r in Records.Values)
            {
                ScoreResult s = r.Evaluate(now);
                // Toasts only when an untrusted player's band rises to Likely or above. LastBand
                // is updated every check, so a drop and a new rise toast again.
                if (!r.Trusted && SwConfig.ToastsEnabled.Value && s.Band >= Band.Likely && s.Band > r.LastBand)
                {
                    _toast.Show(s.Confirmed ? r.Name + " CONFIRMED cheating" : $"{r.Name} is {s.Percent}% likely griefing", now);
                    EvidenceLog.Line($"{r.Name} reached {s.Band} ({s.Percent}%)");
                }
                r.LastBand = s.Band;
            }
        }

        private void DrawUi()
        {
            // Closing the panel also closes the config window, so it cannot stay open without its
            // panel.
            if (!PanelOpen && Config.IsOpen) Config.Close();
            if (PanelOpen)
            {
                _panel.Draw(this);
                Profile.Draw(this);
                Config.Draw(this);
            }
            else if (Mode == OverlayMode.Mini)
                _mini.Draw(this, Now);
            DrawPrompts();
            _toast.Draw(Now);
        }

        // -- demotion take-back --

        private static void NoteSpared(PlayerRecord r, int viewId, string itemName, bool intoHands, double time)
        {
            // Only spawns by trusted players are recorded, so a later demotion can take them back.
            if (r != null && r.Trusted) r.Spared.AddItem(viewId, itemName, intoHands, time);
        }

        /// <summary>
        /// Captures every record's role before a trust list is applied, for comparison afterwards.
        /// </summary>
        private Dictionary<int, SummitWatch.Core.Role> RoleSnapshot()
            => Records.Values.ToDictionary(r => r.Actor, r => r.Role);

        private void TakeBackFromDemoted(Dictionary<int, SummitWatch.Core.Role> before, bool sameHost)
        {
            // ToList copies the records because TakeBack runs inside the loop. A record absent
            // from the snapshot is not checked.
            foreach (PlayerRecord r in Records.Values.ToList())
                if (before.TryGetValue(r.Actor, out SummitWatch.Core.Role was) && Demotion.IsDemotion(was, r.Role, sameHost))
                    TakeBack(r);
        }

        /// A demoted player loses what they were allowed to spawn while trusted.
        private void TakeBack(PlayerRecord r)
        {
            // Drain empties the ledger, so a second demotion does not remove the same items again.
            SpawnLedger.Drained spared = r.Spared.Drain();
            if (spared.ViewIds.Count == 0 && spared.HandCounts.Count == 0) return;
            int removed = 0, taken = 0;
            try
            {
                foreach (int viewId in spared.ViewIds)
                {
                    // The host deletes for everyone; a client can only hide on its own screen.
                    Removal how = Remove(viewId, IAmHost, true);
                    if (how == Removal.Deleted || how == Removal.Hidden) removed++;
                }
                // Copies in inventories can only be taken by the host.
                if (IAmHost)
                    foreach (KeyValuePair<string, int> kv in spared.HandCounts)
                        taken += TakeCopies(r, kv.Key, kv.Value);
            }
            catch (Exception e) { Plugin.LogOnce("TakeBack", e); }
            // An exception mid-way is logged once, and the summary still reports the partial
            // counts.
            string where = IAmHost ? "deleted for everyone" : "hidden on your screen";
            string fromHands = taken > 0 ? $", {taken} taken from their inventory" : "";
            EvidenceLog.Line($"{r.Name} demoted: {removed} items they spawned {where}{fromHands}");
            if (SwConfig.ToastsEnabled.Value && removed + taken > 0)
                _toast.Show($"{r.Name} demoted: removed {removed + taken} items they spawned", Now);
        }

        private static int TakeCopies(PlayerRecord r, string itemName, int count)
        {
            // Returns 0 without a body, a player or a positive count.
            Character c = r.Character;
            Player player = c != null ? c.player : null;
            if (player == null || count <= 0) return 0;
            var slots = new List<ItemSlot>();
            // Checks the regular slots, then the overflow slot.
            if (player.itemSlots != null) slots.AddRange(player.itemSlots);
            if (player.tempFullSlot != null) slots.Add(player.tempFullSlot);
            int taken = 0;
            foreach (ItemSlot slot in slots)
            {
                // Stops once count copies are taken. With count 2 and three matching slots, the
                // first two in slot order are emptied.
                if (taken >= count) break;
                if (slot == null || slot.IsEmpty() || slot.GetPrefabName() != itemName) continue;
                CharacterItems items = c.refs != null ? c.refs.items : null;
                // When the matching slot is the selected one and something is in hand, the held
                // object is destroyed for everyone before the slot is emptied.
                if (items != null && items.currentSelectedSlot.IsSome && items.currentSelectedSlot.Value == slot.itemSlotID
                    && c.data != null && c.data.currentItem != null)
                    items.photonView.RPC("DestroyHeldItemRpc", RpcTarget.All);
                player.EmptySlot(Optionable<byte>.Some(slot.itemSlotID), true);
                taken++;
            }
            return taken;
        }

        // -- explosions --

        private readonly StickCounter _sticks = new StickCounter();
        /// <summary>
        /// _sticks counts detonations per dynamite view id, _explosiveFrom maps a dynamite view id
        /// to the actor blamed for its spawn, and the two RateLimiters throttle per-actor log lines
        /// and toasts.
        /// </summary>
        private readonly Dictionary<int, int> _explosiveFrom = new Dictionary<int, int>();
        private readonly RateLimiter _explosionLog = new RateLimiter(1);
        private readonly RateLimiter _explosionToast = new RateLimiter(10);

        /// <summary>
        /// These three RPC names are routed to OnExplosionRpc; the cooking one counts only when its
        /// state argument is the explode state.
        /// </summary>
        private static bool IsExplosionRpc(string method)
            => method == "RPC_Explode" || method == "RocketExplodeRPC"
                || method == "SyncCookingStateRPC";

        /// Explosions: owned dynamite is logged, foreign or repeated ones are scored and
        /// flooded sticks are skipped on your screen.
        private bool OnExplosionRpc(Photon.Realtime.Player sender, PhotonView view, string method, object[] args, double now)
        {
            // The sender may have no record, for example the local player; a name is still shown
            // but nothing is scored.
            PlayerRecord sr = RecordFor(PlayerHandler.GetPlayerCharacter(sender));
            string name = sr != null ? sr.Name : WarningText.SanitizeName(sender.NickName);
            // It counts as the sender's own when they own the view. For an unowned view, it counts
            // when the sender is the host or the view's controller.
            bool own = view.Owner != null
                ? view.Owner.ActorNumber == sender.ActorNumber
                : sender.IsMasterClient || (view.Controller != null && view.Controller.ActorNumber == sender.ActorNumber);
            string evidence;
            Hit hit;
            bool blocked;
            if (method == "RPC_Explode")
            {
                // An explode RPC on anything that is not dynamite is not handled here and is
                // passed through.
                if (view.GetComponent<Dynamite>() == null) return false;
                // Counts detonations of this view id; the second and later ones are blocked on
                // this screen.
                int sticks = _sticks.Note(view.ViewID);
                hit = ExplosionRules.OnDynamite(now, sticks, own, SwConfig.WeightFor("ForeignExplosion"));
                blocked = sticks >= 2;
                evidence = own ? $"dynamite (its fuse ran on {name}'s game)" : "dynamite";
                // On the first detonation of dynamite blamed on a spawn, a named line replaces the
                // generic one and the id is forgotten.
                if (sticks == 1 && _explosiveFrom.TryGetValue(view.ViewID, out int creator) && Records.TryGetValue(creator, out PlayerRecord cr))
                {
                    EvidenceLog.Line($"Explosion: dynamite that {cr.Name} spawned from nowhere went off" +
                        (creator != sender.ActorNumber ? $" (set off by {name})" : "") +
                        $", near {NearestTo(view.transform.position)}");
                    if (SwConfig.ToastsEnabled.Value && _explosionToast.Allow(creator, now)) _toast.Show($"TNT from {cr.Name}", now);
                    _explosiveFrom.Remove(view.ViewID);
                    evidence = null;
                }
            }
            else if (method == "RocketExplodeRPC")
            {
                // A rocket explosion counts only on a character's view; otherwise it is passed
                // through.
                Character target = view.GetComponent<Character>();
                if (target == null) return false;
                hit = ExplosionRules.OnRocket(now, own, Context.NameOf(target));
                // A rocket explosion is blocked exactly when the rules produced a hit for it.
                blocked = hit != null;
                evidence = "a rocket crash on " + Context.NameOf(target);
            }
            else
            {
                // Cooking state changes other than explode are passed through untouched.
                if (args == null || args.Length == 0 || !IsCookingExplode(args[0])) return false;
                var it = view.GetComponent<Item>();
                string item = WarningText.SanitizeName(it != null
                    ? it.gameObject.name.Replace("(Clone)", "") : "item");
                hit = ExplosionRules.OnCooking(now, own, item, SwConfig.WeightFor("ForeignExplosion"));
                // Cooking explosions are logged and scored but never blocked.
                blocked = false;
                evidence = "overcooked " + item;
            }
            // The generic line is rate-limited per sender. Self-detonated owned dynamite omits the
            // "set off by" part.
            if (evidence != null && _explosionLog.Allow(sender.ActorNumber, now))
            {
                EvidenceLog.Line($"Explosion: {evidence}" +
                    (method == "RPC_Explode" && own ? "" : $" set off by {name}") + $", near {NearestTo(view.transform.position)}" +
                    (blocked ? " (skipped on your screen)" : ""));
            }

            // Scored only when the sender has a record.
            if (hit != null && sr != null)
            {
                Commit(sr, hit);
                if (SwConfig.ToastsEnabled.Value && _explosionToast.Allow(sender.ActorNumber, now))
                    _toast.Show($"{name} is setting off explosions", now);
            }
            // True asks the caller to drop the RPC; passive mode never drops.
            return blocked && !SwConfig.Passive;
        }

        private static bool IsCookingExplode(object state)
        {
            // Convert throws on values that are not numeric, which count as not exploding.
            try { return Convert.ToInt32(state) == ExplosionRules.CookingExplodeState; }
            catch { return false; }
        }

        /// Dynamite remembers who brought it in, so its first detonation can be named.
        private void NoteExplosiveSpawn(string itemName, int viewId, int actor)
        {
            // Only dynamite with a real view id is remembered, keyed by view id for its first
            // detonation.
            if (viewId != 0 && itemName.StartsWith("Dynamite", StringComparison.OrdinalIgnoreCase))
                _explosiveFrom[viewId] = actor;
        }

        /// Where something just went off, for the evidence line: the nearest player to
        /// the blast.
        private static string NearestTo(Vector3 pos)
        {
            // Considers every player-controlled character, including the local one.
            Character best = null;
            float nearest = float.MaxValue;
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || !c.IsPlayerControlled) continue;
                float d = Vector3.Distance(c.Center, pos);
                if (d < nearest) { nearest = d; best = c; }
            }
            // Returns "nobody" when no player character exists. Otherwise the result reads like
            // "you (4 m)" or "Alice (12 m)".
            if (best == null) return "nobody";
            return (best.IsLocal ? "you" : Context.NameOf(best)) + $" ({nearest:0} m)";
        }

        private void ResetExplosions()
        {
            // Called on room change, since view ids are per room.
            _sticks.Clear();
            _explosiveFrom.Clear();
        }

        // -- flight lock --

        public bool IsFlightLocked(PlayerRecord r)
            => SwConfig.FlightLockEnabled.Value && r.Role == SummitWatch.Core.Role.None && !r.LockOverride
               && r.FlightLock.Locked(Now, r.Evaluate(Now).Confirmed);

        /// <summary>
        /// Any flight-type hit clears a manual unlock, so UnlockFlight lasts only until the next
        /// such hit.
        /// </summary>
        private void NoteFlyingFlag(PlayerRecord r, double now)
        {
            r.LockOverride = false;
            // Logs only when FlightLock.Note returns true, and only for plain players with the
            // lock enabled.
            if (!r.FlightLock.Note(now) || !SwConfig.FlightLockEnabled.Value || r.Role != SummitWatch.Core.Role.None) return;
            EvidenceLog.Line($"Flight lock: {r.Name} was caught flying again; pulled down on every takeoff from now on");
            if (IAmHost && SwConfig.ToastsEnabled.Value)
                _toast.Show($"{r.Name} is flight-locked: pulled down on every takeoff", now);
        }

        public void UnlockFlight(PlayerRecord r)
        {
            r.FlightLock.Unlock();
            // The override keeps IsFlightLocked false even if FlightLock still reports locked.
            r.LockOverride = true;
            EvidenceLog.Line($"Flight lock: {r.Name} unlocked by you");
        }

        /// <summary>
        /// Runs on the host for each sample of a flight-locked player. It times their air time and
        /// pulls them to an earlier ground spot when FlightLock.ShouldPull agrees.
        /// </summary>
        private void GuardLocked(PlayerRecord r, Character c, CharacterSyncData d, Vector3 hip, float floorBelow, double now)
        {
            // Supported means grounded with at most 2.5 m of air below, climbing, on a rope or
            // hanging. Hovering means grounded with more than 2.5 m below and not climbing.
            bool supported = d.isGrounded && floorBelow <= 2.5f || d.isClimbing || d.ropeClimbing || Context.Hanging(c);
            bool hovering = d.isGrounded && floorBelow > 2.5f && !d.isClimbing && !d.ropeClimbing;
            if (supported)
            {
                // Support resets the air timer and moves the reference height to the current hip.
                r.LockAirSince = double.NaN;
                r.LockStartY = hip.y;
                return;
            }
            if (double.IsNaN(r.LockAirSince)) r.LockAirSince = now;
            // At most one pull per second.
            if (now - r.LockPulledAt < 1) return;
            double airborne = now - r.LockAirSince;
            // The rise is measured from the height at takeoff, except within 1.2 s of the player's
            // own jump or 3 s of a pal jump, and when the start is unknown. For example, takeoff
            // at y 100 and hip at y 106 gives a rise of 6.
            float rise = now - r.LastOwnJumpAt <= 1.2 || now - r.LastPalJumpAt <= 3 || float.IsNaN(r.LockStartY)
                ? 0f : hip.y - r.LockStartY;
            bool excused = c.warping || Context.IsDownOrCarried(c) || now - r.BouncedAt <= 5 ||
                Context.VanillaLaunch(c) || Context.BeingHauled(c);
            if (!FlightLock.ShouldPull(airborne, rise, hovering, excused)) return;
            // No pull without a ground spot recorded before now.
            if (!r.GroundSpots.TryBefore(now, out float x, out float y, out float z)) return;
            r.LockPulledAt = now;
            r.LockAirSince = double.NaN;
            // Muting the gate keeps the warp from being scored as their own movement.
            r.Gate.Mute(now);
            // Warps 0.3 m above the spot so the body does not start inside the floor.
            c.photonView.RPC("WarpPlayerRPC", RpcTarget.All, new Vector3(x, y + 0.3f, z), false);
            r.LockPulls++;
            // The log line repeats at most every 10 s, with the running count.
            if (now - r.LockNotedAt >= 10)
            {
                r.LockNotedAt = now;
                EvidenceLog.Line($"Flight lock: pulled {r.Name} down ({r.LockPulls} so far)");
            }
        }

        // ---------------------------------------------------------------- anti-fling

        private readonly SafeSpots _safeSpots = new SafeSpots(60);
        /// <summary>
        /// _safeSpots keeps recent stable local positions, and _episode marks times of trouble;
        /// while an episode is active no safe spot is recorded, and its start bounds the rescue
        /// lookback. _rescues limits how often rescues may run.
        /// </summary>
        private readonly FlingEpisode _episode = new FlingEpisode(10);
        private readonly RescueLimiter _rescues = new RescueLimiter();
        /// <summary>
        /// Last center seen for each other body, to measure how far each moved in one physics step.
        /// </summary>
        private readonly Dictionary<Character, Vector3> _otherBodies = new Dictionary<Character, Vector3>();
        private readonly List<Character> _bodyScratch = new List<Character>();
        /// <summary>
        /// These arrays are indexed like the ragdoll's part list and hold each part's position,
        /// velocity and angular velocity from the previous physics step.
        /// </summary>
        private Vector3[] _prevPos = new Vector3[0];
        private Vector3[] _prevVel = new Vector3[0];
        private Vector3[] _prevAng = new Vector3[0];
        /// <summary>
        /// Negative infinity keeps every "within n seconds of" window closed until the first real
        /// event.
        /// </summary>
        private double _touchedAt = double.NegativeInfinity;
        private double _rescuedAt = double.NegativeInfinity;
        private double _otherActedAt = double.NegativeInfinity;
        private double _undoNotedAt = double.NegativeInfinity;
        private readonly FloatTimer _float = new FloatTimer();

        /// <summary>
        /// Called from OnRpc when someone else's RPC moves the local body, so puppet rescue sees
        /// recent outside action.
        /// </summary>
        internal void NoteActedOnUs() => _otherActedAt = Now;

        private void FixedUpdate()
        {
            // Physics-step errors are logged once and swallowed, so the next step runs normally.
            try { GuardAgainstFling(Now); }
            catch (Exception e) { Plugin.LogOnce("AntiFling", e); }
        }

        /// Undoes impossible pushes on the local body while someone is touching it, and
        /// sends it back to the last stable spot after a fling or a puppeteered flight.
        private void GuardAgainstFling(double now)
        {
            // Any missing piece, or the feature being off or passive, forgets the previous step so
            // no undo uses stale data after re-enabling.
            Character me = Character.localCharacter;
            if (!SwConfig.AntiFling.Value || SwConfig.Passive || me == null || me.data == null ||
                me.refs == null || me.refs.ragdoll == null)
            {
                _havePrev = false;
                return;
            }
            // A new local body restarts the history, since old positions and safe spots no longer
            // apply.
            if (me != _guarded)
            {
                _guarded = me;
                _havePrev = false;
                _safeSpots.Clear();
                _otherBodies.Clear();
            }
            float dt = Time.fixedDeltaTime;
            Vector3 center = me.Center;
            // Other bodies are checked before the local one, so a touch seen this step already
            // counts below.
            WatchOtherBodies(me, center, dt, now);
            List<Bodypart> parts = me.refs.ragdoll.partList;
            Rigidbody hipRig = me.GetBodypartRig(BodypartType.Hip);
            if (parts == null || parts.Count == 0 || hipRig == null) return;

            bool down = me.data.dead || me.data.fullyPassedOut || me.warping || me.data.isCarried;
            bool vanilla = Context.VanillaLaunch(me);
            bool touched = now - _touchedAt <= 0.5;
            // The undo needs a previous step of the same part count, a body that is not down, no
            // vanilla launch, and a touch within 0.5 s.
            if (_havePrev && !down && !vanilla && touched && _prevPos.Length == parts.Count && SwConfig.ShieldEnabled.Value)
            {
                int hipIndex = parts.FindIndex(p => p != null && p.Rig == hipRig);
                if (hipIndex >= 0)
                {
                    Vector3 before = _prevVel[hipIndex];
                    Vector3 after = hipRig.linearVelocity;
                    // Compares the hip's velocity before and after this step against a threshold
                    // of 40.
                    if (FlingGuard.ImpulseTooBig(before.x, before.y, before.z, after.x, after.y, after.z, 40f))
                    {
                        for (int i = 0; i < parts.Count; i++)
                        {
                            Rigidbody rb = parts[i] != null ? parts[i].Rig : null;
                            if (rb == null || rb.isKinematic) continue;
                            // Every non-kinematic part is put where its previous velocity would
                            // have carried it and given its previous velocities back. For example,
                            // y 10 with velocity -2 over 0.02 s becomes 9.96.
                            rb.position = _prevPos[i] + _prevVel[i] * dt;
                            rb.linearVelocity = _prevVel[i];
                            rb.angularVelocity = _prevAng[i];
                        }
                        _episode.Trouble(now);
                        _otherActedAt = now;
                        NoteUndo(now);
                        // The restored state is remembered, and the return skips this step's
                        // rescue checks.
                        Remember(parts);
                        return;
                    }
                }
            }
            Remember(parts);

            Vector3 vel = hipRig.linearVelocity;
            Vector3 hip = hipRig.position;
            // Thickness is measured only with a previous hip, a body that is not down, and more
            // than 1 s after our own rescue, so the rescue warp itself does not look like passing
            // through rock.
            float thickness = _haveHip && !down && now - _rescuedAt > 1 ? Context.SolidThickness(_lastHip, hip) : 0f;
            _lastHip = hip;
            _haveHip = true;
            bool supported = me.data.isGrounded || me.data.isClimbingAnything || Context.Hanging(me);
            _float.Step(dt, supported, vel.y, down || vanilla || Context.BeingHauled(me));
            // Being held by another player counts as outside action for the puppet check.
            if (me.data.grabbingPlayer != null && me.data.grabbingPlayer != me) _otherActedAt = now;

            // A rescue for a body floated or dragged through solid while others acted on it
            // recently. PuppetRescue weighs float seconds, thickness and time since outside
            // action.
            if (!down && SwConfig.FlingRescue.Value &&
                FlingGuard.PuppetRescue(_float.Seconds, thickness, now - _otherActedAt) && _rescues.Allow(now))
            {
                // Marking trouble at the float's start pushes the episode start back. For example,
                // 4 s of floating at now = 100 marks 96 and 100, so the return spot comes from
                // before the float began.
                _episode.Trouble(now - _float.Seconds);
                _episode.Trouble(now);
                Rescue(me, now, thickness >= 0.6f ? "dragged through solid rock" : "flown around");
                return;
            }
            // Launches count only within 1 s of a touch and outside vanilla launches.
            bool nearOthers = !down && !vanilla && now - _touchedAt <= 1;
            // A lower 15/15 launch speed only marks trouble; the configured speeds below trigger a
            // rescue.
            if (nearOthers && FlingGuard.IsFlingLaunch(vel.x, vel.y, vel.z, 15f, 15f))
                _episode.Trouble(now);
            if (nearOthers && SwConfig.FlingRescue.Value &&
                FlingGuard.IsFlingLaunch(vel.x, vel.y, vel.z, SwConfig.FlingRescueSideways.Value, SwConfig.FlingRescueUpward.Value) &&
                _rescues.Allow(now))
            {
                _episode.Trouble(now);
                Rescue(me, now);
                return;
            }
            // For 2 s after a rescue the game's time since grounding is held at zero, so the body
            // counts as freshly grounded after the warp.
            if (now - _rescuedAt < 2) me.data.sinceGrounded = 0f;
            // Safe spots need at least 1 s grounded, less than 3 m/s, no active episode and a 0.25
            // s spacing.
            if (!down && !_episode.Active(now) && me.data.isGrounded && me.data.groundedFor >= 1f &&
                vel.magnitude < 3f && now >= _nextSafeSpot)
            {
                _nextSafeSpot = now + 0.25;
                _safeSpots.Add(now, center.x, center.y, center.z);
            }
        }

        /// Notes who is touching us, and blocks bodies that move impossibly fast nearby.
        private void WatchOtherBodies(Character me, Vector3 center, float dt, double now)
        {
            // Destroyed characters compare equal to null and are pruned in two passes, because the
            // dictionary cannot change while enumerated.
            _bodyScratch.Clear();
            foreach (KeyValuePair<Character, Vector3> kv in _otherBodies)
                if (kv.Key == null) _bodyScratch.Add(kv.Key);
            foreach (Character c in _bodyScratch) _otherBodies.Remove(c);
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || c == me || !c.IsPlayerControlled) continue;
                Vector3 pos = c.Center;
                // Takes the previous position before overwriting it; a body seen for the first
                // time has no movement to judge.
                bool seen = _otherBodies.TryGetValue(c, out Vector3 last);
                _otherBodies[c] = pos;
                float dist = Vector3.Distance(pos, center);
                // Being within TouchRange counts as touching even without contact.
                if (dist <= TouchRange)
                {
                    _touchedAt = now;
                    _touchedBy = c;
                }
                // Skips first sightings, bodies beyond WatchRange and warping bodies, then asks
                // BodyIsFlinging with the step distance, dt and thresholds of 2 and 30.
                if (!seen || dist > WatchRange || c.warping ||
                    !FlingGuard.BodyIsFlinging(Vector3.Distance(pos, last), dt, 2f, 30f)) continue;
                _episode.Trouble(now);
                _otherActedAt = now;
                // A body without a record, such as one not registered for its owner, still marks
                // trouble but gets no collision block.
                PlayerRecord r = RecordFor(c);
                if (r != null)
                    AntiFling(r, now, r.Name + "'s body moved impossibly fast next to you: it can't touch you now");
            }
        }

        private void Remember(List<Bodypart> parts)
        {
            // The arrays are resized only when the part count changes.
            if (_prevPos.Length != parts.Count)
            {
                _prevPos = new Vector3[parts.Count];
                _prevVel = new Vector3[parts.Count];
                _prevAng = new Vector3[parts.Count];
            }
            for (int i = 0; i < parts.Count; i++)
            {
                // A missing rigidbody leaves its slot holding the older values.
                Rigidbody rb = parts[i] != null ? parts[i].Rig : null;
                if (rb == null) continue;
                _prevPos[i] = rb.position;
                _prevVel[i] = rb.linearVelocity;
                _prevAng[i] = rb.angularVelocity;
            }
            _havePrev = true;
        }

        private void NoteUndo(double now)
        {
            // Log, toast and anti-fling run at most once every 3 s; every undo itself still
            // happens.
            if (now - _undoNotedAt < 3) return;
            _undoNotedAt = now;
            string who = _touchedBy != null ? Context.NameOf(_touchedBy) : "someone";
            EvidenceLog.Line("Anti-fling: undid an impossible push from " + who);
            if (SwConfig.ToastsEnabled.Value) _toast.Show("blocked " + who + " from flinging you", now);
            // RecordFor returns null for a null toucher, so no block is placed when nobody was
            // seen touching.
            PlayerRecord r = RecordFor(_touchedBy);
            if (r != null) AntiFling(r, now);
        }

        private void Rescue(Character me, double now, string how = null)
        {
            string who = _touchedBy != null ? Context.NameOf(_touchedBy) : "someone";
            string what = how != null ? "you were " + how : "flung by " + who;
            // Picks a safe spot from before the episode start within the configured lookback.
            // Without one, only a log line is written.
            if (!FlingGuard.TryRescueSpot(_safeSpots, _episode.Start, SwConfig.FlingRescueLookback.Value,
                    out float x, out float y, out float z))
            {
                EvidenceLog.Line("Anti-fling: " + what + ", but there was no stable spot to return to");
                return;
            }
            // Blame only goes to whoever touched us within the last second.
            PlayerRecord flinger = now - _touchedAt <= 1 ? RecordFor(_touchedBy) : null;
            // Tells other copies of the mod that we were flung, so their detectors mute instead of
            // scoring the warp; actor 0 means no flinger.
            SendLobby(new SwMessage(SwKind.Rescue, flinger != null ? flinger.Actor : 0, "", 0), null);
            me.photonView.RPC("WarpPlayerRPC", RpcTarget.All, new Vector3(x, y + 0.3f, z), false);
            _rescuedAt = now;
            // Forgets the previous step, the hip and the float timer, so the teleport is not taken
            // for a push or a drag through rock.
            _havePrev = false;
            _haveHip = false;
            _float.Reset();
            if (flinger != null) AntiFling(flinger, now);
            EvidenceLog.Line("Anti-fling: " + what + ", teleported you back to the last place you stood");
            if (SwConfig.ToastsEnabled.Value) _toast.Show(what + ": sent you back to the last place you stood", now);
        }

        private void OnRescueClaim(Photon.Realtime.Player sender, SwMessage m)
        {
            if (!Records.TryGetValue(sender.ActorNumber, out PlayerRecord r)) return;
            double now = Now;
            // A claim is accepted only if this copy saw the sender moving fast recently. A
            // rejection is logged once per sender.
            if (!FlingGuard.AcceptRescueClaim(r.LastFastAt, now))
            {
                if (NoteOnce("rescue|" + sender.ActorNumber))
                    EvidenceLog.Line($"Ignored a rescue claim from {r.Name}: they weren't seen being flung");
                return;
            }
            r.RescuedAt = now;
            // Muting their gate keeps their warp back from being scored here.
            r.Gate.Mute(now);
            string by = m.Target != 0 && Records.TryGetValue(m.Target, out PlayerRecord f) ? " by " + f.Name : "";
            EvidenceLog.Line($"{r.Name} was flung{by} and returned to safety");
        }

        // ---------------------------------------------------------------- item floods

        private readonly Dictionary<int, double> _requestFloodUntil = new Dictionary<int, double>();

        private FloodTracker Flood => _flood ?? (_flood = new FloodTracker(SwConfig.FloodThreshold.Value, SwConfig.FloodWindowSeconds.Value));
        private FloodTracker RequestFlood => _requestFlood ?? (_requestFlood = new FloodTracker(SwConfig.FloodThreshold.Value, SwConfig.FloodWindowSeconds.Value));

        private void ResetFlood()
        {
            // Dropped trackers are rebuilt from the settings on next use.
            _flood = null;
            _requestFlood = null;
            _requestFloodUntil.Clear();
        }

        private bool FloodCheck(string source, Item item, string itemName, PlayerRecord blame, string sourceLabel)
        {
            // Returns true only while flooding. The caller then stops judging the spawn.
            if (!SwConfig.FloodEnabled.Value || !SwConfig.IsEnabled("ItemFlood") || item == null || item.photonView == null)
                return false;
            // Spawns blamed on trusted players are never counted toward a flood.
            if (blame != null && blame.Trusted) return false;
            double now = Now;
            // The callback lets the tracker ignore view ids that have already been destroyed.
            FloodResult result = Flood.Add(source, item.photonView.ViewID, itemName, now, id => PhotonView.Find(id) != null);
            if (!result.Flooding) return false;
            int deleted = 0, hidden = 0;
            foreach (int viewId in result.Neutralize)
            {
                // Every view the tracker hands back is host-deleted or hidden, depending on the
                // flood settings.
                Removal how = Remove(viewId, SwConfig.FloodHostDelete.Value, SwConfig.FloodHideForMe.Value);
                if (how == Removal.Deleted) deleted++;
                else if (how == Removal.Hidden) hidden++;
            }
            var ids = new HashSet<int>(result.Neutralize);
            // Removed views are also dropped from pending spawns, so they are not judged later.
            _spawns.RemoveAll(p => ids.Contains(p.ViewId));
            // The toast, log and score hit come once, when the flood starts. After that every 25th
            // total is logged, for example at 25 and 50.
            if (result.JustStarted)
            {
                string what = deleted > 0 ? "removed for everyone" : hidden > 0 ? "hidden on your screen" : "left alone (guard actions off)";
                string top = WarningText.SanitizeName(result.TopItem);
                _toast.Show(sourceLabel + " is flooding " + top + ": " + what, now);
                EvidenceLog.Line($"Item flood from {sourceLabel}: {result.Total} items ({top}) in {SwConfig.FloodWindowSeconds.Value:0} s, {what}");
                if (blame != null)
                    Commit(blame, FloodTracker.Evidence(top, result.Total, SwConfig.FloodWindowSeconds.Value, now, SwConfig.WeightFor("ItemFlood")));
            }
            else if (result.Total % 25 == 0)
                EvidenceLog.Line($"Item flood from {sourceLabel} continues: {result.Total} items so far");
            return true;
        }

        private static Removal Remove(int viewId, bool hostDelete, bool hide)
        {
            try
            {
                // Gone means the view no longer exists; None means nothing was done because of
                // settings, passive mode or an error.
                PhotonView view = PhotonView.Find(viewId);
                if (view == null) return Removal.Gone;
                // Host deletion is tried first when allowed; a failed delete falls back to hiding.
                if (PhotonNetwork.IsMasterClient && hostDelete && HostDelete(view)) return Removal.Deleted;
                if (hide && !SwConfig.Passive)
                {
                    view.gameObject.SetActive(false);
                    // Hidden here means lag guard must not track it, or a later pile pass might
                    // switch it back on.
                    ForgetLagHidden(view.gameObject);
                    return Removal.Hidden;
                }
            }
            catch (Exception e) { Plugin.LogOnce("Flood.Remove", e); }
            return Removal.None;
        }

        /// Deletes a networked object for everyone, also when somebody else owns it.
        private static bool HostDelete(PhotonView view)
        {
            // Only the master client may do this.
            if (!PhotonNetwork.IsMasterClient || view == null) return false;
            // Our own views use the normal destroy.
            if (view.IsMine)
            {
                PhotonNetwork.Destroy(view);
                return true;
            }
            if (_raiseEventInternal == null)
                _raiseEventInternal = AccessTools.Method(typeof(PhotonNetwork), "RaiseEventInternal");
            if (_removeInstantiatedGo == null)
                _removeInstantiatedGo = AccessTools.Method(typeof(PhotonNetwork), "RemoveInstantiatedGO");
            // If either internal method cannot be found, nothing is deleted and the caller falls
            // back to hiding.
            if (_raiseEventInternal == null || _removeInstantiatedGo == null) return false;
            int id = view.ViewID;
            // Runtime-instantiated views are addressed by their instantiation id. First an event
            // flagged to remove from the room cache goes to the creator, so the cached
            // instantiation does not replay for late joiners.
            if (view.isRuntimeInstantiated)
            {
                id = view.InstantiationId;
                var uncache = new RaiseEventOptions
                {
                    CachingOption = EventCaching.RemoveFromRoomCache,
                    TargetActors = new[] { view.CreatorActorNr }
                };
                _raiseEventInternal.Invoke(null, new object[] { (byte)202, new Hashtable { [(byte)7] = id }, uncache, SendOptions.SendReliable });
            }
            // The second event is added to the global room cache only for scene objects, so
            // players joining later also see those removed.
            var destroy = new RaiseEventOptions
            {
                CachingOption = view.isRuntimeInstantiated ? EventCaching.DoNotCache : EventCaching.AddToRoomCacheGlobal
            };
            _raiseEventInternal.Invoke(null, new object[] { (byte)204, new Hashtable { [(byte)0] = id }, destroy, SendOptions.SendReliable });
            // Removes the object locally as well.
            _removeInstantiatedGo.Invoke(null, new object[] { view.gameObject, true });
            return true;
        }

        /// <summary>
        /// True while the sender's request flood window is still open.
        /// </summary>
        private bool RequestFloodActive(Photon.Realtime.Player sender, double now)
            => _requestFloodUntil.TryGetValue(sender.ActorNumber, out double until) && now < until;

        private bool FloodRequest(Photon.Realtime.Player sender, PlayerRecord sr, string itemName)
        {
            // Only the master checks spawn requests, and trusted senders are exempt.
            if (!SwConfig.FloodEnabled.Value || !PhotonNetwork.IsMasterClient || sr.Trusted) return false;
            double now = Now;
            // Every request gets a fresh id and is treated as alive, so each one counts.
            FloodResult result = RequestFlood.Add("req:" + sender.ActorNumber, ++_requestSeq, itemName, now, _ => true);
            if (!result.Flooding) return false;
            // Opens or extends the block window on each request past the threshold.
            _requestFloodUntil[sender.ActorNumber] = now + SwConfig.FloodWindowSeconds.Value;
            if (result.JustStarted)
            {
                string top = WarningText.SanitizeName(result.TopItem);
                _toast.Show(sr.Name + " is flooding spawn requests (" + top + "): blocked", now);
                EvidenceLog.Line($"Spawn request flood from {sr.Name} (actor {sender.ActorNumber}): {result.Total} requests ({top}), blocking");
                Commit(sr, FloodTracker.Evidence(top, result.Total, SwConfig.FloodWindowSeconds.Value, now, SwConfig.WeightFor("ItemFlood")));
            }
            // Whether this request is refused depends on the host-delete flood setting; later
            // requests are still dropped by RequestFloodActive.
            return SwConfig.FloodHostDelete.Value;
        }

        private void CleanUpSpawn(PlayerRecord r, string itemName, int viewId, double spawnTime, Hit why, bool certain)
        {
            // Cleanup needs the setting, a reason, an untrusted player and an enabled detector.
            if (!SwConfig.CleanupEnabled.Value || why == null || r.Trusted || !SwConfig.IsEnabled(why.Detector)) return;
            try
            {
                // Only a certain spawn may be deleted for everyone; an uncertain one is at most
                // hidden.
                Removal how = Remove(viewId, certain, true);
                // An item already picked up is taken from the spawner's inventory instead, host
                // only and with the inventory setting on.
                if (how == Removal.Gone && certain && PhotonNetwork.IsMasterClient && SwConfig.CleanupFromInventory.Value &&
                    TakeFromInventory(r, itemName, spawnTime))
                    how = Removal.Deleted;
                string item = WarningText.SanitizeName(itemName);
                string what = how == Removal.Deleted ? "deleted for everyone"
                    : how == Removal.Hidden ? "hidden on your screen"
                    : how == Removal.Gone ? "already gone" : "left alone";
                EvidenceLog.Line($"Spawn cleanup: {item} from {r.Name} {what} ({why.Detector})");
            }
            catch (Exception e) { Plugin.LogOnce("CleanUpSpawn", e); }
        }

        private static bool TakeFromInventory(PlayerRecord r, string itemName, double spawnTime)
        {
            Character c = r.Character;
            Player player = c != null ? c.player : null;
            if (player == null) return false;
            // The item must have appeared in their inventory between 0.3 s before and 1.5 s after
            // the spawn. For a spawn at 50.0, 49.8 qualifies and 51.6 does not.
            if (!r.InventorySince.TryGetValue(itemName, out double since) || since < spawnTime - 0.3 || since > spawnTime + 1.5)
                return false;
            ItemSlot found = null;
            if (player.itemSlots != null)
            {
                // Takes the first matching regular slot, then falls back to the overflow slot.
                foreach (ItemSlot slot in player.itemSlots)
                {
                    if (slot != null && !slot.IsEmpty() && slot.GetPrefabName() == itemName)
                    {
                        found = slot;
                        break;
                    }
                }
            }
            ItemSlot temp = player.tempFullSlot;
            if (found == null && temp != null && !temp.IsEmpty() && temp.GetPrefabName() == itemName) found = temp;
            if (found == null) return false;
            Item held = c.data != null ? c.data.currentItem : null;
            // If the matching item is in hand in the selected slot, the held object is destroyed
            // for everyone before the slot is emptied.
            if (held != null && held.gameObject.name.Replace("(Clone)", "").Trim() == itemName &&
                c.refs != null && c.refs.items != null && c.refs.items.currentSelectedSlot.IsSome &&
                c.refs.items.currentSelectedSlot.Value == found.itemSlotID)
                c.refs.items.photonView.RPC("DestroyHeldItemRpc", RpcTarget.All);
            player.EmptySlot(Optionable<byte>.Some(found.itemSlotID), true);
            return true;
        }

        /// <summary>
        /// Scene searches for possible item sources, cached and refreshed by WorldSourceNear at
        /// most once a second.
        /// </summary>
        private Spawner[] _spawners = new Spawner[0];
        private SingleItemSpawner[] _singleSpawners = new SingleItemSpawner[0];
        private Backpack[] _backpacks = new Backpack[0];
        private Peak.ScoutStatue[] _statues = new Peak.ScoutStatue[0];

        /// True when something in the world could have produced this item here.
        private bool WorldSourceNear(Vector3 pos, string name, double time)
        {
            double now = Now;
            if (now >= _nextWorldScan)
            {
                _nextWorldScan = now + 1;
                _spawners = FindObjectsByType<Spawner>(FindObjectsSortMode.None);
                _singleSpawners = FindObjectsByType<SingleItemSpawner>(FindObjectsSortMode.None);
                _backpacks = FindObjectsByType<Backpack>(FindObjectsSortMode.None);
                _statues = FindObjectsByType<Peak.ScoutStatue>(FindObjectsSortMode.None);
            }
            // Pool flags from the catalog let a spawner match items by pool as well as by name;
            // unknown items have none.
            uint pools = ItemCatalog.TryGet(name, out ItemCatalog.Entry entry, out bool _) && entry != null ? entry.Pools : 0u;
            // Spawners within 5 m count when they fit the item; single-item spawners within 5 m
            // count when they have no prefab or the same prefab name.
            foreach (Spawner s in _spawners)
                if (s != null && (s.transform.position - pos).sqrMagnitude <= 25f && Context.SpawnerFits(s, name, pools))
                    return true;
            foreach (SingleItemSpawner s in _singleSpawners)
                if (s != null && (s.transform.position - pos).sqrMagnitude <= 25f && (s.prefab == null || s.prefab.name == name))
                    return true;
            // Any backpack within 5 m counts, and any statue within 6 m.
            foreach (Backpack b in _backpacks)
                if (b != null && (b.transform.position - pos).sqrMagnitude <= 25f)
                    return true;
            foreach (Peak.ScoutStatue s in _statues)
                if (s != null && (s.transform.position - pos).sqrMagnitude <= 36f)
                    return true;
            // A fake-item pickup within 2 m and 3 s of the spawn also counts.
            foreach (KeyValuePair<Vector3, double> fp in _fakePickups)
                if ((fp.Key - pos).sqrMagnitude <= 4f && Math.Abs(fp.Value - time) <= 3)
                    return true;
            return OutputNear(name, pos, time);
        }

        /// <summary>
        /// Buckets a position into a 10 m cell, so host spawns without a player nearby add to one
        /// flood per place. (12, -3, 25) gives spot:1:-1:2.
        /// </summary>
        private static string SpotKey(Vector3 p)
            => $"spot:{Mathf.FloorToInt(p.x / 10f)}:{Mathf.FloorToInt(p.y / 10f)}:{Mathf.FloorToInt(p.z / 10f)}";

        // ---------------------------------------------------------------- ground flyers

        private static void NoteGroundSpot(PlayerRecord r, Vector3 hip, float floorBelow, double now)
        {
            // Spots with more than 2 m of air below are skipped, and one is stored at most every
            // 0.5 s.
            if (floorBelow > 2f || now < r.NextGroundSpot) return;
            r.NextGroundSpot = now + 0.5;
            r.GroundSpots.Add(now, hip.x, hip.y, hip.z);
        }

        /// Distance from the hips down to the nearest solid that isn't the player's own body.
        internal static float FloorBelow(Character c, Vector3 hip)
        {
            // Sphere-casts a 0.45 m ball from 0.5 m above the hips down 12.5 m, ignoring triggers.
            // Results go into the shared 16-entry FloorHits buffer, so any extra hits are dropped.
            int n = Physics.SphereCastNonAlloc(hip + Vector3.up * 0.5f, 0.45f, Vector3.down, FloorHits, 12.5f, -1,
                QueryTriggerInteraction.Ignore);
            float best = 99f;
            for (int i = 0; i < n; i++)
            {
                Collider col = FloorHits[i].collider;
                // The player's own colliders are skipped, so their body does not count as floor.
                if (col == null || col.GetComponentInParent<Character>() == c) continue;
                // Subtracts the 0.5 m start offset, clamped at zero. A hit at 1.7 gives 1.2.
                // Nothing hit gives 99.
                float d = Mathf.Max(0f, FloorHits[i].distance - 0.5f);
                if (d < best) best = d;
            }
            return best;
        }

        private void MaybeGround(PlayerRecord r, double now)
        {
            // Host only, with the setting on, for plain players with a body.
            if (!IAmHost || !SwConfig.GroundFlyers.Value || r.Role != SummitWatch.Core.Role.None || r.Character == null) return;
            // At most one pull every 5 s, and none for contained players.
            if (now - r.GroundedAt < 5 || IsContained(r.Actor) || IsJailed(r.Actor)) return;
            if (!r.GroundSpots.TryBefore(now, out float x, out float y, out float z))
            {
                if (NoteOnce("ground|" + r.Actor))
                    EvidenceLog.Line($"Ground flyers: {r.Name} is flying, but we never saw them stand anywhere");
                return;
            }
            Vector3 spot = new Vector3(x, y + 0.3f, z);
            r.GroundedAt = now;
            // UpdateGround checks 2.5 s later whether they came within 10 m of the spot.
            r.GroundCheckAt = now + 2.5;
            r.GroundCheckSpot = spot;
            r.GroundCheckClosest = float.MaxValue;
            // Muted so the warp is not scored as their movement.
            r.Gate.Mute(now);
            r.Character.photonView.RPC("WarpPlayerRPC", RpcTarget.All, spot, false);
            EvidenceLog.Line($"Ground flyers: pulled {r.Name} back to where they last stood");
            // Only the first pull per record toasts; later pulls only log.
            if (SwConfig.ToastsEnabled.Value && r.GroundCount++ == 0)
                _toast.Show($"{r.Name} was flying: pulled back down", now);
        }

        public void SetGroundFlyers(bool on)
        {
            SwConfig.GroundFlyers.Value = on;
            EvidenceLog.Line("Host rule: ground flyers " + (on ? "on" : "off"));
        }

        private void HostRescue(PlayerRecord r, double flungAt, double now)
        {
            if (!SwConfig.HostRescue.Value || r.Character == null || r.Role != SummitWatch.Core.Role.None) return;
            // The spot must be from at least 0.3 s before the launch, so it comes from before they
            // were hit.
            if (!r.GroundSpots.TryBefore(flungAt - 0.3, out float x, out float y, out float z))
            {
                if (NoteOnce("hostrescue|" + r.Actor))
                    EvidenceLog.Line($"Host rescue: {r.Name} was flung, but we never saw them stand anywhere");
                return;
            }
            r.HostRescuedAt = now;
            r.Gate.Mute(now);
            r.Character.photonView.RPC("WarpPlayerRPC", RpcTarget.All, new Vector3(x, y + 0.3f, z), false);
            EvidenceLog.Line($"Host rescue: {r.Name} was flung, pulled them back to where they stood");
            // Only the first host rescue per record toasts.
            if (SwConfig.ToastsEnabled.Value && r.HostRescueCount++ == 0)
                _toast.Show($"{r.Name} was flung: pulled them back", now);
        }

        // ---------------------------------------------------------------- identity

        private readonly HashSet<int> _unverified = new HashSet<int>();
        /// <summary>
        /// _unverified holds actors whose id is a duplicate; their roles count for nothing and the
        /// name blacklist applies. _idVerdicts keeps each actor's latest verdict and _idReported
        /// those already accused. _kickThief is -1 when no host thief is waiting to be kicked.
        /// </summary>
        private readonly Dictionary<int, IdVerdict> _idVerdicts = new Dictionary<int, IdVerdict>();
        private readonly HashSet<int> _idReported = new HashSet<int>();
        private readonly HostWatch _hostWatch = new HostWatch(2);
        private int _kickThief = -1;

        public bool IsUnverified(int actor) => _unverified.Contains(actor);

        /// A player's role in this lobby. Ids judged fake count for nothing.
        public SummitWatch.Core.Role RoleOfPlayer(Photon.Realtime.Player p)
            => p != null && !IsUnverified(p.ActorNumber) ? RoleOfId(p.UserId) : SummitWatch.Core.Role.None;

        /// <summary>
        /// Host-side checks use the host's own list, not the list a client received.
        /// </summary>
        private SummitWatch.Core.Role OwnRoleOfPlayer(Photon.Realtime.Player p)
            => p != null && !IsUnverified(p.ActorNumber) ? OwnTrust.RoleOf(p.UserId) : SummitWatch.Core.Role.None;

        private void ResetIdentity()
        {
            _unverified.Clear();
            _idVerdicts.Clear();
            _idReported.Clear();
            _kickThief = -1;
        }

        private void CheckIds(double now)
        {
            // Without the setting, verdicts and the unverified set stay as they were.
            if (!SwConfig.VerifyIds.Value) return;
            var seen = new HashSet<string>();
            // Our own id is seeded first, so anyone showing it counts as a duplicate.
            if (PhotonNetwork.LocalPlayer != null && !string.IsNullOrEmpty(PhotonNetwork.LocalPlayer.UserId))
                seen.Add(PhotonNetwork.LocalPlayer.UserId);
            // Sorted by actor number, so the earliest joiner keeps the id. If actors 3 and 7 share
            // an id, 7 is the duplicate.
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerListOthers.OrderBy(x => x.ActorNumber))
            {
                if (p.IsInactive) continue;
                bool duplicate = !string.IsNullOrEmpty(p.UserId) && !seen.Add(p.UserId);
                IdVerdict verdict = IdCheck.Classify(p.UserId, duplicate);
                _idVerdicts[p.ActorNumber] = verdict;
                // Verdicts other than Ok and Duplicate leave the unverified set unchanged.
                if (verdict == IdVerdict.Ok) _unverified.Remove(p.ActorNumber);
                else if (verdict == IdVerdict.Duplicate)
                {
                    _unverified.Add(p.ActorNumber);
                    ReportFakeId(p, now);
                }
            }
        }

        private void ReportFakeId(Photon.Realtime.Player p, double now)
        {
            // Each actor is accused once. Without a record it is not marked reported, so the next
            // check retries.
            if (_idReported.Contains(p.ActorNumber) || !Records.TryGetValue(p.ActorNumber, out PlayerRecord r)) return;
            _idReported.Add(p.ActorNumber);
            string id = WarningText.SanitizeName(p.UserId);
            string reason = "is using the same id as someone already here (" + id + "): a borrowed identity";
            Commit(r, new Hit("FakeId", 1f, reason, "verdict=Duplicate id=" + id, now, true));
            EvidenceLog.Line($"Fake ID: {r.Name} {reason}; their trust and roles don't count");
            if (SwConfig.ToastsEnabled.Value) _toast.Show($"{r.Name} has a fake id: roles ignored", now);
            // The host may kick impostors, but never the master client.
            if (IAmHost && SwConfig.KickImpostors.Value && !p.IsMasterClient)
                DoKick(p.ActorNumber, "Summit Watch", "using someone else's id");
        }

        private void NoteMasterChanged(int oldMaster, int newMaster, double now)
        {
            // The first real master after int.MinValue is not a change, and neither is a repeat of
            // the same actor.
            if (oldMaster != int.MinValue && oldMaster != newMaster)
                _hostWatch.MasterChanged(oldMaster, newMaster, now);
        }

        /// The host role moved while the old host was still here: somebody took it.
        private void CheckHostTheft(double now)
        {
            Photon.Realtime.Player local = PhotonNetwork.LocalPlayer;
            // A queued thief is kicked once this client is host again; otherwise the wait ends
            // after 10 s.
            if (_kickThief >= 0)
            {
                if (IAmHost)
                {
                    DoKick(_kickThief, "you", "stole the host");
                    _kickThief = -1;
                }
                else if (now > _kickThiefUntil) _kickThief = -1;
            }
            int master = MasterActor;
            Room room = PhotonNetwork.CurrentRoom;
            // The local player always counts as present; others must be in the room and active.
            bool StillHere(int actor)
            {
                if (local != null && actor == local.ActorNumber) return true;
                Photon.Realtime.Player p = room.GetPlayer(actor);
                return p != null && !p.IsInactive;
            }
            if (room == null) return;
            // HostWatch reports a recent host switch. It is theft only while the old host is still
            // here and the new host still holds the role.
            if (!_hostWatch.Check(now, true, true, out int oldMaster, out int newMaster)) return;
            if (!StillHere(oldMaster) || master != newMaster) return;
            Photon.Realtime.Player old = room.GetPlayer(oldMaster);
            string victim = local != null && oldMaster == local.ActorNumber ? "you" : WarningText.SanitizeName(old?.NickName);
            string thief = Records.TryGetValue(newMaster, out PlayerRecord r)
                ? r.Name : WarningText.SanitizeName(room.GetPlayer(newMaster)?.NickName);
            if (r != null)
                Commit(r, new Hit("HostTheft", 1f, "took the host role while the host (" + victim + ") was still here",
                    $"old_master={oldMaster} new_master={newMaster}", now, true));
            EvidenceLog.Line($"Host theft: {thief} took the host from {victim}");
            if (SwConfig.ToastsEnabled.Value) _toast.Show($"{thief} stole the host from {victim}", now);
            // When we were the one robbed, the take-back setting asks for the role back and may
            // queue the thief's kick.
            if (local != null && oldMaster == local.ActorNumber && SwConfig.TakeBackHost.Value)
            {
                PhotonNetwork.SetMasterClient(local);
                EvidenceLog.Line("Host theft: taking the host back");
                if (SwConfig.KickHostThieves.Value)
                {
                    _kickThief = newMaster;
                    _kickThiefUntil = now + 10;
                }
            }
        }

        // ---------------------------------------------------------------- kicks

        private readonly KickTracker _kicks = new KickTracker(5);
        /// <summary>
        /// _kicks tracks pending kicks, containment and kicked ids. _prompts holds kick prompts.
        /// _incomingRequests limits prompts per requester. _roster maps actor to id so a departed
        /// player's id is still known. _rejoinKickSent lets a client send one rejoin command per
        /// actor.
        /// </summary>
        private readonly PromptQueue _prompts = new PromptQueue();
        private readonly RateLimiter _incomingRequests = new RateLimiter(25);
        private double _lastRequestSent = double.NegativeInfinity;
        /// <summary>
        /// Rebuilt on each room change from the rejoin settings.
        /// </summary>
        private RejoinTracker _rejoins = new RejoinTracker(3, 120);
        private readonly Dictionary<int, string> _roster = new Dictionary<int, string>();
        private readonly HashSet<int> _rejoinKickSent = new HashSet<int>();
        private readonly List<int> _rosterScratch = new List<int>();

        public IReadOnlyList<KickPrompt> KickPrompts => _prompts.Items;

        /// <summary>
        /// Containment only counts while the setting is on, even if the tracker still lists the
        /// actor.
        /// </summary>
        public bool IsContained(int actor) => SwConfig.ContainIgnoredKicks.Value && _kicks.IsContained(actor);

        private void ResetKicks()
        {
            _kicks.Clear();
            _prompts.Clear();
            _kicked.Clear();
            ResetBlacklistVisit();
            _roster.Clear();
            _rejoinKickSent.Clear();
            _rejoins = new RejoinTracker(SwConfig.RejoinLimit.Value, SwConfig.RejoinWindowSeconds.Value);
            // A new room starts with no announced role, so the first role from the host toasts.
            _lastMyRole = SummitWatch.Core.Role.None;
        }

        private static Photon.Realtime.Player PlayerOf(int actor)
            => PhotonNetwork.CurrentRoom == null ? null : PhotonNetwork.CurrentRoom.GetPlayer(actor);

        /// <summary>
        /// Null means the kick is allowed. The checks run in order, so the earliest reason wins. A
        /// host may kick anyone but itself; a client needs a host running the mod, the Bypass role
        /// and an untrusted target.
        /// </summary>
        public string KickBlockedReason(PlayerRecord r)
        {
            Photon.Realtime.Player p = PlayerOf(r.Actor);
            if (p == null) return "they left";
            if (p.IsMasterClient) return "nobody can kick the host";
            if (_kicks.IsPending(r.Actor) || _kicks.IsContained(r.Actor)) return "already kicked";
            if (IAmHost) return null;
            if (!HostHasMod) return "the host doesn't have Summit Watch";
            if (MyRole != SummitWatch.Core.Role.Bypass) return "only the host and shield-bypass players can kick";
            if (!KickRules.CanKickDirect(false, SummitWatch.Core.Role.Bypass, false, RoleOfPlayer(p)))
                return "only the host can kick trusted players";
            return null;
        }

        public string RequestBlockedReason(PlayerRecord r, double now)
        {
            Photon.Realtime.Player p = PlayerOf(r.Actor);
            if (p == null) return "they left";
            if (p.IsMasterClient) return "nobody can kick the host";
            if (_kicks.IsPending(r.Actor) || _kicks.IsContained(r.Actor)) return "already kicked";
            if (!HostHasMod) return "the host doesn't have Summit Watch";
            if (!KickRules.CanRequest(MyRole, false, RoleOfPlayer(p))) return "only the host can kick trusted players";
            // Example: the last request at 100 and now 112 returns "you can ask again in 18 s".
            double wait = RequestCooldown - (now - _lastRequestSent);
            return wait > 0 ? $"you can ask again in {wait:0} s" : null;
        }

        public void Kick(PlayerRecord r)
        {
            if (KickBlockedReason(r) != null) return;
            if (IAmHost)
            {
                // A host kicks directly.
                DoKick(r.Actor, "you", TopReason(r));
                return;
            }
            // A bypass client sends a command to the master only and drops its own prompt.
            SendLobby(new SwMessage(SwKind.KickCommand, r.Actor, "", 0), new[] { MasterActor });
            _prompts.Remove(r.Actor);
            if (ModKicksNeedApproval)
            {
                EvidenceLog.Line($"Kick of {r.Name} sent to the host for approval");
                if (SwConfig.ToastsEnabled.Value) _toast.Show($"kick of {r.Name} sent to the host for approval", Now);
                return;
            }
            EvidenceLog.Line($"Asked the host's Summit Watch to kick {r.Name}");
        }

        public void RequestKick(PlayerRecord r)
        {
            double now = Now;
            if (RequestBlockedReason(r, now) != null) return;
            _lastRequestSent = now;
            // Requests go to the master and to every non-host player with the Bypass role.
            var targets = new List<int> { MasterActor };
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerListOthers)
                if (!p.IsMasterClient && RoleOfPlayer(p) == SummitWatch.Core.Role.Bypass) targets.Add(p.ActorNumber);
            SendLobby(new SwMessage(SwKind.KickRequest, r.Actor, TopReason(r), 0), targets.ToArray());
            EvidenceLog.Line($"Kick request sent for {r.Name}: {TopReason(r)}");
            if (SwConfig.ToastsEnabled.Value)
                _toast.Show($"kick request for {r.Name} sent to the host and moderators", now);
        }

        public void ApprovePrompt(KickPrompt p)
        {
            _prompts.Remove(p.TargetActor);
            if (!Records.TryGetValue(p.TargetActor, out PlayerRecord r)) return;
            // A host approving kicks in the requester's name; otherwise the approval becomes a
            // normal Kick.
            if (IAmHost && KickBlockedReason(r) == null)
            {
                string requester = WarningText.SanitizeName(PlayerOf(p.RequesterActor)?.NickName);
                DoKick(r.Actor, requester + ", approved by you", TopReason(r));
                return;
            }
            Kick(r);
        }

        public void IgnorePrompt(KickPrompt p) => _prompts.Remove(p.TargetActor);

        private string TopReason(PlayerRecord r)
        {
            // Uses the proof when confirmed, else the first detector's latest reason, else "no
            // evidence". An unconfirmed result reads like "63%: <reason>".
            ScoreResult s = r.Evaluate(Now);
            string reason = s.Confirmed ? s.ProofHit.Reason
                : s.Detectors.Count > 0 ? s.Detectors[0].Latest.Reason : "no evidence";
            return s.Confirmed ? "CONFIRMED: " + reason : $"{s.Percent}%: {reason}";
        }

        /// Host side: the game's own removal plus a closed connection, logged with who kicked.
        private void DoKick(int actor, string by, string why)
        {
            // Host only, and neither the local player nor the master is kicked.
            if (!IAmHost) return;
            Photon.Realtime.Player p = PlayerOf(actor);
            if (p == null || p.IsLocal || p.IsMasterClient) return;
            string name = Records.TryGetValue(actor, out PlayerRecord r) ? r.Name : WarningText.SanitizeName(p.NickName);
            // The game's kick and closing the connection are tried separately, so one failing does
            // not stop the other.
            try { PlayerHandler.Kick(actor); }
            catch (Exception e) { Plugin.LogOnce("Kick", e); }
            try { PhotonNetwork.CloseConnection(p); }
            catch (Exception e) { Plugin.LogOnce("CloseConnection", e); }
            // A fake id belongs to someone else, so no id is recorded.
            string id = IsUnverified(actor) ? null : p.UserId; // a fake id is someone else's: record none
            _kicks.Kicked(actor, id, Now);
            NoteKicked(actor, id, name, by);
            MaybeBlacklistKicked(actor, id, name);
            _prompts.Remove(actor);
            EvidenceLog.Line($"Kicked {name} (actor {actor}) by {by}: {why}");
            if (SwConfig.ToastsEnabled.Value) _toast.Show("kicked " + name, Now);
            // Others are told who kicked; "you" is replaced by the host's sanitized nickname.
            SendLobby(new SwMessage(SwKind.KickNotice, actor,
                by == "you" ? WarningText.SanitizeName(PhotonNetwork.LocalPlayer.NickName) : by, (byte)KickOutcome.Kicked), null);
        }

        private void OnKickRequest(Photon.Realtime.Player sender, SwMessage m)
        {
            // Prompts are shown only with the setting and only to someone allowed to approve.
            if (!SwConfig.ShowKickRequests.Value || !KickRules.CanApprove(IAmHost, MyRole)) return;
            Photon.Realtime.Player target = PlayerOf(m.Target);
            string from = WarningText.SanitizeName(sender.NickName);
            // Refuses requests the sender is not allowed to make, logged once per sender.
            if (target == null || !KickRules.CanRequest(RoleOfPlayer(sender), target.IsMasterClient, RoleOfPlayer(target)))
            {
                if (NoteOnce("request|" + sender.ActorNumber))
                    EvidenceLog.Line($"Ignored a kick request from {from}: they may not ask for that");
                return;
            }
            // Requests aimed at us are ignored, and each requester is rate-limited.
            if (target.IsLocal || !_incomingRequests.Allow(sender.ActorNumber, Now)) return;
            string name = Records.TryGetValue(m.Target, out PlayerRecord r) ? r.Name : WarningText.SanitizeName(target.NickName);
            // A duplicate prompt for the same target returns without logging.
            if (!_prompts.Add(new KickPrompt(sender.ActorNumber, m.Target, $"{from} asks to kick {name} ({m.Text})", Now))) return;
            EvidenceLog.Line($"Kick request from {from} for {name}: {m.Text}");
            if (SwConfig.ToastsEnabled.Value)
                _toast.Show($"{from} asks to kick {name} (" + SwConfig.PanelKeyName + " to answer)", Now);
        }

        private void OnKickCommand(Photon.Realtime.Player sender, SwMessage m)
        {
            // Only the host acts on commands, checking the sender's role in its own list.
            if (!IAmHost) return;
            Photon.Realtime.Player target = PlayerOf(m.Target);
            string from = WarningText.SanitizeName(sender.NickName);
            bool allowed = target != null && OwnRoleOfPlayer(sender) == SummitWatch.Core.Role.Bypass &&
                KickRules.CanKickDirect(false, SummitWatch.Core.Role.Bypass, target.IsMasterClient, OwnRoleOfPlayer(target));
            if (!allowed)
            {
                EvidenceLog.Line($"Refused a kick command from {from}: they may not kick that player");
                return;
            }
            string why = Records.TryGetValue(m.Target, out PlayerRecord r) ? TopReason(r) : "requested";
            // With approval required, the command becomes a prompt for the host instead of a kick.
            if (SwConfig.ApproveModKicks.Value)
            {
                string name = r != null ? r.Name : WarningText.SanitizeName(target.NickName);
                if (_prompts.Add(new KickPrompt(sender.ActorNumber, m.Target, $"{from} (shield bypass) wants to kick {name} ({why})", Now)))
                {
                    EvidenceLog.Line($"{from} (shield bypass) asked to kick {name}: waiting for your approval");
                    if (SwConfig.ToastsEnabled.Value)
                        _toast.Show($"{from} wants to kick {name} (" + SwConfig.PanelKeyName + " to answer)", Now);
                }
                return;
            }
            DoKick(m.Target, from, why);
        }

        private void OnKickNotice(Photon.Realtime.Player sender, SwMessage m)
        {
            // Only the master's notices are believed.
            if (!sender.IsMasterClient) return;
            string name = Records.TryGetValue(m.Target, out PlayerRecord r)
                ? r.Name : WarningText.SanitizeName(PlayerOf(m.Target)?.NickName);
            if (m.Outcome == (byte)KickOutcome.Kicked)
            {
                EvidenceLog.Line($"{name} was kicked by {m.Text}");
                if (SwConfig.ToastsEnabled.Value) _toast.Show($"{name} was kicked by {m.Text}", Now);
                _prompts.Remove(m.Target);
                NoteKicked(m.Target, PlayerOf(m.Target)?.UserId, name, m.Text);
                return;
            }
            if (m.Outcome == (byte)KickOutcome.Unkicked)
            {
                OnUnkickedNotice(m);
                return;
            }
            // An ignored kick contains the player here too, once.
            if (m.Outcome == (byte)KickOutcome.Ignored && !_kicks.IsContained(m.Target)) Contain(m.Target, name);
        }

        /// Contains somebody who stayed past a host kick, logged once.
        private void Contain(int actor, string name)
        {
            // Commits an IgnoredKick hit with weight 1 when a record exists.
            _kicks.Contain(actor);
            double now = Now;
            if (Records.TryGetValue(actor, out PlayerRecord r))
                Commit(r, new Hit("IgnoredKick", 1f,
                    "stayed in the lobby after the host kicked them (a cheat menu blocks the kick)",
                    "kick_ignored", now, true));
            string how = SwConfig.ContainIgnoredKicks.Value ? ": Summit Watch is treating them as gone" : "";
            EvidenceLog.Line($"{name} ignored the kick{how}");
            if (SwConfig.ToastsEnabled.Value) _toast.Show($"{name} ignored the kick" + how, now);
        }

        /// Notices left and joined platform ids, kicking whoever has passed the rejoin
        /// threshold and enforcing the blacklist.
        private void TrackRoster(double now)
        {
            // Actors in the roster who are gone are collected first and then processed as
            // departures.
            _rosterScratch.Clear();
            foreach (KeyValuePair<int, string> kv in _roster)
                if (PlayerOf(kv.Key) == null) _rosterScratch.Add(kv.Key);
            foreach (int actor in _rosterScratch)
            {
                string id = _roster[actor];
                _roster.Remove(actor);
                // A departure clears their blacklist latches, so they are enforced again on
                // return.
                _rejoinKickSent.Remove(actor);
                _banNoted.Remove(actor);
                _banContained.Remove(actor);
                // Left returns true when this departure makes the id a rejoin spammer.
                if (_rejoins.Left(id, now))
                    EvidenceLog.Line($"Rejoin spam: platform id {id} joined and left more than {SwConfig.RejoinLimit.Value} times in " +
                        $"{SwConfig.RejoinWindowSeconds.Value:0} s; kicked if they come back");
            }
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerListOthers)
            {
                // The first id seen for an actor is kept; a later change is not recorded.
                if (!_roster.ContainsKey(p.ActorNumber)) _roster[p.ActorNumber] = p.UserId;
                if (_rejoins.IsFlagged(p.UserId)) KickRejoinSpammer(p);
                CheckBlacklist(p);
            }
        }

        private void KickRejoinSpammer(Photon.Realtime.Player p)
        {
            // Only plain players who are not the host, with the auto-kick setting on.
            if (!SwConfig.AutoKickRejoinSpam.Value || p.IsMasterClient || RoleOfPlayer(p) != SummitWatch.Core.Role.None) return;
            if (_kicks.IsPending(p.ActorNumber) || _kicks.IsContained(p.ActorNumber)) return;
            string name = WarningText.SanitizeName(p.NickName);
            string why = $"joined and left more than {SwConfig.RejoinLimit.Value} times in {SwConfig.RejoinWindowSeconds.Value:0} s";
            // The host kicks; a bypass client sends one command per actor.
            if (IAmHost)
            {
                DoKick(p.ActorNumber, "auto-kick", why);
                if (SwConfig.ToastsEnabled.Value) _toast.Show($"{name} kept rejoining: kicked automatically", Now);
            }
            else if (MyRole == SummitWatch.Core.Role.Bypass && HostHasMod && _rejoinKickSent.Add(p.ActorNumber))
            {
                SendLobby(new SwMessage(SwKind.KickCommand, p.ActorNumber, "", 0), new[] { MasterActor });
                EvidenceLog.Line($"Asked the host's Summit Watch to kick {name}: {why}");
            }
        }

        /// The host changed: pending prompts are gone, and the new host broadcasts at once.
        private void OnHostChanged()
        {
            // Prompts and blacklist latches are cleared, since the new host decides again.
            _prompts.Clear();
            _banNoted.Clear();
            if (IAmHost) _nextTrustBroadcast = 0; // the room gets the list at once
        }

        // ---------- lag guard ----------

        private readonly List<Item> _spawnedItems = new List<Item>();
        /// <summary>
        /// _spawnedItems lists items lag guard may hide, capped at 5000. _lagHidden holds those
        /// hidden now. _pileScratch groups items by name. _pileNoted throttles pile log lines per
        /// name.
        /// </summary>
        private readonly HashSet<Item> _lagHidden = new HashSet<Item>();
        private readonly Dictionary<string, List<Item>> _pileScratch = new Dictionary<string, List<Item>>();
        private readonly Dictionary<string, double> _pileNoted = new Dictionary<string, double>();

        /// Every instantiated item this session, minus the host's own scene setup.
        public void NoteSpawnedItem(Item item, Photon.Realtime.Player creator)
        {
            // Stops tracking at 5000 items.
            if (item == null || !SwConfig.LagGuardEnabled.Value || _spawnedItems.Count >= 5000) return;
            double now = Now;
            // Host spawns within 30 s of a scene, room or segment change, or before a local body
            // exists, count as scene setup and are not tracked.
            bool settling = now - _sceneChangedAt <= 30 || now - _roomJoinedAt <= 30 ||
                            now - _lastSegmentChange <= 30;
            if (creator != null && creator.IsMasterClient && (settling || Character.localCharacter == null)) return;
            _spawnedItems.Add(item);
        }

        /// The explosion rate cap, shared by every vanilla VFX entry point.
        public bool AllowExplosion(bool dynamite)
        {
            // Always allowed when the guard is off or passive.
            if (!SwConfig.LagGuardEnabled.Value || SwConfig.Passive) return true;
            // The rate is at least 1; dynamite and other explosion effects have separate buckets.
            int rate = Mathf.Max(1, SwConfig.ExplosionsPerSecond.Value);
            if (_dynamiteLimit == null) _dynamiteLimit = new BurstLimiter(rate);
            if (_explosionVfxLimit == null) _explosionVfxLimit = new BurstLimiter(rate);
            bool ok = (dynamite ? _dynamiteLimit : _explosionVfxLimit).Allow(Now);
            // Skips are counted for the 5 s summary line.
            if (!ok) _explosionsNoted++;
            return ok;
        }

        internal static void ForgetLagHidden(GameObject go)
        {
            var w = Instance;
            var it = go != null ? go.GetComponent<Item>() : null;
            // Needs the live instance and an Item on the object.
            if (w != null && it != null) w._lagHidden.Remove(it);
        }

        private void ResetLagGuard()
        {
            // The explosion limiters are dropped too, so the next explosion rebuilds them with the
            // current rate.
            _spawnedItems.Clear();
            _lagHidden.Clear();
            _pileNoted.Clear();
            _dynamiteLimit = _explosionVfxLimit = null;
        }

        // ---------- clear lag (panel button) ----------

        /// The button: removes piles near you and, as host, every saved RPC a suspect has
        /// queued in the room - the ones that replay when someone joins.
        public void ClearLag()
        {
            // Piles and buffers run in separate try blocks, so one failing does not stop the
            // other.
            int itemsRemoved = 0, objectsRemoved = 0, buffers = 0;
            bool host = IAmHost && PhotonNetwork.InRoom;
            var names = new Dictionary<string, int>();
            try { if (PhotonNetwork.InRoom) ClearPiles(host, names, ref itemsRemoved, ref objectsRemoved); }
            catch (Exception e) { Plugin.LogOnce("ClearLag.Piles", e); }
            try { if (host) buffers = ClearSuspectBuffers(); }
            catch (Exception e) { Plugin.LogOnce("ClearLag.Buffers", e); }
            _spawnedItems.RemoveAll(i => i == null);
            _lagHidden.RemoveWhere(i => i == null);
            // Unused assets are unloaded and a full garbage collection is forced, which can stall
            // a frame.
            Resources.UnloadUnusedAssets();
            GC.Collect();

            string summary = LagReset.Summary(host, itemsRemoved, objectsRemoved, buffers);
            // Lists removed names, most removed first, as in "12x Rope, 3x Flare".
            string detail = string.Join(", ", names.OrderByDescending(kv => kv.Value)
                .Select(kv => $"{kv.Value}x {kv.Key}"));
            EvidenceLog.Line(summary + (detail.Length > 0 ? " (" + detail + ")" : ""));
            _toast.Show(summary, Now);
        }

        private void ClearPiles(bool host, Dictionary<string, int> removedNames, ref int items, ref int objects)
        {
            Character me = Character.localCharacter;
            // Centers on the local body, else the main camera, else the world origin.
            Vector3 center = me != null ? me.Center
                : (Camera.main != null ? Camera.main.transform.position : Vector3.zero);
            var groups = new Dictionary<string, List<PhotonView>>();

            // Snapshot before filtering: the loop below deactivates and destroys.
            var all = new List<PhotonView>();
            // A snapshot, because the loop below deactivates and destroys views.
            foreach (PhotonView v in PhotonNetwork.PhotonViewCollection) all.Add(v);
            foreach (PhotonView v in all)
            {
                if (!Clearable(v, host)) continue;
                string name = v.gameObject.name.Replace("(Clone)", "").Trim();
                if (!groups.TryGetValue(name, out List<PhotonView> list))
                    groups[name] = list = new List<PhotonView>();
                list.Add(v);
            }
            // A pile needs at least 2 items and keeps no fewer than 0.
            int trigger = Mathf.Max(2, SwConfig.PileTrigger.Value);
            int keep = Mathf.Max(0, SwConfig.PileKeep.Value);
            var positions = new List<System.Numerics.Vector3>();
            var inactive = new List<bool>();
            foreach (KeyValuePair<string, List<PhotonView>> kv in groups)
            {
                List<PhotonView> list = kv.Value;
                if (list.Count < trigger) continue;
                positions.Clear();
                inactive.Clear();
                foreach (PhotonView v in list)
                {
                    Vector3 p = v.transform.position;
                    positions.Add(new System.Numerics.Vector3(p.x, p.y, p.z));
                    inactive.Add(!v.gameObject.activeSelf);
                }
                // Extras picks per view which ones to remove, using the center, trigger, keep, the
                // 10 m radius and which are already inactive.
                var extras = LagReset.Extras(
                    positions, new System.Numerics.Vector3(center.x, center.y, center.z),
                    trigger, keep, ResetPileRadius, inactive);
                int here = 0;
                for (int k = 0; k < list.Count; k++)
                {
                    if (!extras[k]) continue;
                    PhotonView v = list[k];
                    bool item = v.GetComponent<Item>() != null;
                    // The host deletes; failing that, or as a client, active views are hidden and
                    // already inactive ones are skipped.
                    if (!host || !HostDelete(v))
                    {
                        if (!v.gameObject.activeSelf) continue;
                        v.gameObject.SetActive(false);
                        ForgetLagHidden(v.gameObject);
                    }
                    here++;
                    if (item) items++; else objects++;
                }
                if (here > 0)
                    removedNames[WarningText.SanitizeName(kv.Key)] = here;
            }
        }

        /// What stays: players and their ghosts, and items somebody is holding or has stored.
        private static bool Clearable(PhotonView view, bool host)
        {
            // Only runtime-instantiated views; clients skip inactive ones because they cannot
            // remove them.
            if (view == null || view.gameObject == null || !view.isRuntimeInstantiated) return false;
            if (!host && !view.gameObject.activeSelf) return false;
            var go = view.gameObject;
            // Players, ghosts and player-controlled characters stay.
            if (go.GetComponent<Player>() != null || go.GetComponent<PlayerGhost>() != null) return false;
            Character ch = go.GetComponent<Character>();
            if (ch != null && ch.IsPlayerControlled) return false;
            Item it = go.GetComponent<Item>();
            // Held or stored items stay; only items on the ground may go.
            if (it != null && it.itemState != ItemState.Ground) return false;
            return true;
        }

        /// Removes the saved room RPCs of every untrusted suspect, so late joiners don't
        /// replay them.
        private int ClearSuspectBuffers()
        {
            int n = 0;
            double now = Now;
            foreach (PlayerRecord r in Records.Values.ToList())
            {
                // Only untrusted players who are confirmed or at least Likely.
                if (r.Trusted) continue;
                ScoreResult s = r.Evaluate(now);
                if (!s.Confirmed && s.Band < Band.Likely) continue;
                Photon.Realtime.Player p = PhotonNetwork.CurrentRoom?.GetPlayer(r.Actor);
                if (p == null || p.IsLocal) continue;
                // Removes that player's buffered RPCs, so players who join later do not receive
                // them.
                PhotonNetwork.RemoveRPCs(p);
                n++;
                EvidenceLog.Line($"Clear lag: removed the saved RPCs of {r.Name} from the room (late joiners won't replay them)");
            }
            return n;
        }

        // -- mods seen (what each player is running) ----------------------

        private readonly Dictionary<int, List<ModSighting>> _modsSeen = new Dictionary<int, List<ModSighting>>();
        /// <summary>
        /// _modsSeen holds at most 50 sightings per actor. _modsNoted dedupes by "actor|signal".
        /// _modToasted allows one mod toast per actor. _roomKeySetters credits room keys to whoever
        /// set them.
        /// </summary>
        private readonly HashSet<string> _modsNoted = new HashSet<string>();
        private readonly HashSet<int> _modToasted = new HashSet<int>();
        private readonly Dictionary<string, int> _roomKeySetters = new Dictionary<string, int>();

        internal static KnownMods Known
        {
            get
            {
                // Parsed once from the embedded resource. A missing resource or an error parses
                // null instead.
                if (_known != null) return _known;
                try
                {
                    using (Stream s = typeof(Watch).Assembly.GetManifestResourceStream("SummitWatch.KnownMods.txt"))
                    using (StreamReader reader = s != null ? new StreamReader(s) : null)
                        _known = KnownMods.Parse(reader != null ? reader.ReadToEnd() : null);
                }
                catch (Exception e)
                {
                    Plugin.LogOnce("KnownMods", e);
                    _known = KnownMods.Parse(null);
                }
                return _known;
            }
        }

        /// <summary>
        /// Actors without sightings get the shared empty list.
        /// </summary>
        public IReadOnlyList<ModSighting> ModsOf(int actor)
            => _modsSeen.TryGetValue(actor, out List<ModSighting> list) ? list : NoMods;

        private void ResetMods()
        {
            _modsSeen.Clear();
            _modsNoted.Clear();
            _modToasted.Clear();
            _roomKeySetters.Clear();
        }

        public void NoteNamedRpc(Photon.Realtime.Player sender, string method)
        {
            if (!SwConfig.ModsSeen.Value || sender == null || string.IsNullOrEmpty(method)) return;
            // The vanilla set is built on first use from the server settings' RPC list.
            if (_vanillaRpcs == null) _vanillaRpcs = new HashSet<string>(PhotonNetwork.PhotonServerSettings.RpcList);
            if (_vanillaRpcs.Contains(method)) return;
            // Names outside the vanilla set are noted even if no known mod matches.
            Known.TryRpc(method, out string[] mods);
            NoteMod(sender.ActorNumber, "network call \"" + WarningText.SanitizeName(method) + "\"", mods);
        }

        private void NotePropertyMod(int actor, string key)
        {
            if (!SwConfig.ModsSeen.Value) return;
            Known.TryProperty(key, out string[] mods);
            NoteMod(actor, "player tag \"" + WarningText.SanitizeName(key) + "\"", mods);
        }

        /// Known room settings are credited to whoever set them (the host otherwise).
        private void UpdateRoomMods()
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (!SwConfig.ModsSeen.Value || room?.CustomProperties == null) return;
            // Only keys the known-mods list recognises are credited.
            foreach (object k in room.CustomProperties.Keys)
            {
                if (!(k is string key) || !Known.TryProperty(key, out string[] mods)) continue;
                int owner;
                // Credited to the recorded setter, or to the master when none was seen.
                if (!_roomKeySetters.TryGetValue(key, out int setter) || setter <= 0)
                    owner = PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;
                else
                    owner = setter;
                if (owner > 0 && owner != PhotonNetwork.LocalPlayer.ActorNumber)
                    NoteMod(owner, "room setting \"" + WarningText.SanitizeName(key) + "\"", mods);
            }
        }

        private void NoteMod(int actor, string signal, string[] mods)
        {
            // The dedupe key is added before the cap, so a signal over the cap is not tried again.
            if (!_modsNoted.Add(actor + "|" + signal)) return;
            if (!_modsSeen.TryGetValue(actor, out List<ModSighting> list))
                _modsSeen[actor] = list = new List<ModSighting>();
            if (list.Count >= 50) return;
            var sighting = new ModSighting { Signal = signal, Mods = mods, Time = Now, Cheat = Known.CheatChance(mods) };
            list.Add(sighting);
            string who = Records.TryGetValue(actor, out PlayerRecord r)
                ? r.Name : WarningText.SanitizeName(PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName);
            EvidenceLog.Line($"Mods seen: {who} runs {sighting.Text}" +
                (SwConfig.ModFloor.Value ? $"; their % can't drop below {sighting.Cheat}% now" : ""));
            // A toast goes out the first time an actor's sighting reaches BadModPercent.
            if (sighting.Cheat >= BadModPercent && SwConfig.ToastsEnabled.Value && _modToasted.Add(actor))
                _toast.Show($"{who} runs {sighting.Name.TrimEnd('?')} ({sighting.Cheat}% likely a cheat)", Now);
        }

        /// <summary>
        /// 0 when no sighting exists.
        /// </summary>
        public int ModCheat(int actor) => WorstMod(actor)?.Cheat ?? 0;

        public ModSighting WorstMod(int actor)
        {
            ModSighting worst = null;
            foreach (ModSighting s in ModsOf(actor))
                if (worst == null || s.Cheat > worst.Cheat) worst = s;
            return worst;
        }

        public List<ModSighting> ModsByCheat(int actor)
        {
            var list = new List<ModSighting>(ModsOf(actor));
            // An insertion sort, most likely cheat first and stable for ties. [20, 80a, 80b, 40]
            // becomes [80a, 80b, 40, 20].
            for (int i = 1; i < list.Count; i++)
                for (int j = i; j > 0 && list[j].Cheat > list[j - 1].Cheat; j--)
                {
                    ModSighting tmp = list[j - 1];
                    list[j - 1] = list[j];
                    list[j] = tmp;
                }
            return list;
        }

        /// One line for a player: what they appear to run, worst first.
        public string ModsLine(int actor)
        {
            List<ModSighting> list = ModsByCheat(actor);
            if (list.Count == 0) return null;
            var names = new List<string>();
            // Short names repeat across signals, so each appears once.
            foreach (ModSighting s in list)
                if (!names.Contains(s.Short)) names.Add(s.Short);
            return string.Join(", ", names);
        }

        // ---------------------------------------------------------------- RPCs

        private ForceSpamDetector _forceSpam = new ForceSpamDetector(5, 2, SwConfig.WeightFor("ForceSpam"));
        /// <summary>
        /// _forceSpam is rebuilt each room. The two RateLimiters throttle push and warp log lines
        /// per sender.
        /// </summary>
        private readonly RateLimiter _incomingPushLog = new RateLimiter(1);
        private readonly RateLimiter _incomingWarpLog = new RateLimiter(1);

        private void LogWarpOnUs(Photon.Realtime.Player sender, string senderName, Character me, object[] args, double now)
        {
            // Needs a Vector3 target; rate-limited per sender.
            if (me == null || args == null || args.Length == 0 || !(args[0] is Vector3 to)) return;
            if (!_incomingWarpLog.Allow(sender.ActorNumber, now)) return;
            Vector3 from = me.Center;
            float distance = Vector3.Distance(from, to);
            float rise = to.y - from.y;
            string who = senderName + (sender.IsMasterClient ? " (host)" : "");
            // The direction is only mentioned past 1 m. From y 100 to y 70 adds ", 30 m down".
            string dir = rise < -1f ? $", {-rise:0} m down" : rise > 1f ? $", {rise:0} m up" : "";
            EvidenceLog.Line($"Teleport on you from {who}: moved {distance:0} m{dir} " +
                "(their game's anti-cheat, a warp item or a teleport tool; your game obeyed it)");
            // Only warps of 3 m or more toast.
            if (SwConfig.ToastsEnabled.Value && distance >= 3f)
                _toast.Show($"{who} teleported you {distance:0} m", now);
        }

        /// An overheard RPC: scored against its sender, and true when the shield drops it.
        public bool OnRpc(Photon.Realtime.Player sender, PhotonView view, string method, object[] args, bool stale = false)
        {
            double now = Now;
            // Equip RPCs record which actor equipped a view id and when; ResolveSpawns uses this
            // within 10 s.
            if (method == "EquipSlotRpc")
            {
                if (args != null && args.Length > 1 && args[1] is int viewId)
                    _equipped[viewId] = new KeyValuePair<int, double>(sender.ActorNumber, now);
                return false;
            }
            // Fake-item pickups record where they happened, so WorldSourceNear can excuse an item
            // appearing there.
            if (method == "RPC_FakeItemPickupSuccess")
            {
                FakeItemManager fakes = FakeItemManager.Instance;
                if (fakes != null && args != null && args.Length != 0 && args[0] is int fakeId &&
                    fakes.TryGetFakeItem(fakeId, out FakeItem fake) && fake != null)
                    _fakePickups.Add(new KeyValuePair<Vector3, double>(fake.transform.position, now));
                return false;
            }
            if (IsExplosionRpc(method)) return OnExplosionRpc(sender, view, method, args, now);
            // Jumps count only on the sender's own view; a true first argument marks a pal jump.
            if (method == "JumpRpc")
            {
                PlayerRecord jr = RecordFor(PlayerHandler.GetPlayerCharacter(sender));
                if (jr != null && view.Owner != null && view.Owner.ActorNumber == sender.ActorNumber)
                {
                    if (args != null && args.Length != 0 && args[0] is bool palJump && palJump) jr.LastPalJumpAt = now;
                    else jr.LastOwnJumpAt = now;
                }
                return false;
            }
            // Kick impacts on the sender's own view open a 1 s window in which their shoves count
            // as kicks.
            if (method == "RPCA_KickImpact")
            {
                PlayerRecord kr = RecordFor(PlayerHandler.GetPlayerCharacter(sender));
                if (kr != null && view.Owner != null && view.Owner.ActorNumber == sender.ActorNumber)
                    kr.LastKickAt = now;
                return false;
            }

            Character target = view.GetComponent<Character>();
            int owner = view.Owner != null ? view.Owner.ActorNumber : -1;
            bool targetIsLocal = target != null && target.IsLocal;
            // Any RPC that moves the local body counts as outside action for the puppet rescue.
            if (targetIsLocal && RpcMethods.MovesTarget(method)) NoteActedOnUs();
            string targetName = target != null ? Context.NameOf(target)
                : view.Owner == null ? "?" : view.Owner.IsLocal ? "you" : WarningText.SanitizeName(view.Owner.NickName);
            // Mutes the target's detectors when someone else moves them, and for every warp or
            // revive, so the motion isn't scored as theirs.
            if (target != null && RpcMethods.MovesTarget(method) &&
                (sender.ActorNumber != owner || method == "WarpPlayerRPC" || method == "RPCA_ReviveAtPosition"))
                RecordFor(target)?.Gate.Mute(now);
            bool warpOrRevive = method == "WarpPlayerRPC" || method == "RPCA_ReviveAtPosition";

            Character senderChar = PlayerHandler.GetPlayerCharacter(sender);
            PlayerRecord sr = RecordFor(senderChar);
            // Senders without a record are still checked by the shield but are not scored.
            if (sr == null)
            {
                var unknown = new RpcFacts
                {
                    Time = now,
                    Method = method,
                    SenderActor = sender.ActorNumber,
                    SenderIsHost = sender.IsMasterClient,
                    TargetOwnerActor = owner,
                    TargetIsCharacter = target != null,
                    TargetName = targetName,
                    SenderOwnsThrownWarpItemOfTarget = method == "WarpPlayerRPC" && target != null &&
                        sender.ActorNumber != owner && Context.OwnsThrownWarpItem(sender, target),
                    SenderHoldingRescueHook = senderChar != null && Context.Holding<RescueHook>(senderChar),
                    TargetHeldByCreature = RpcMethods.Shoves(method) && target != null && Context.HeldByCreature(target),
                    CannibalismPossible = method == "RPCA_Die" && senderChar != null && Context.CannibalismPossible(senderChar, target),
                    SenderImprisoning = warpOrRevive && IsPrisonAction(sender.ActorNumber, target, owner),
                };
                ReadPush(ref unknown, args);
                unknown.SenderItemNearTarget = KnockdownItemNear(in unknown, target, targetIsLocal);
                unknown.TargetDead = target != null && target.data != null &&
                    (target.data.dead || target.data.fullyPassedOut || target.data.passedOut);
                string senderName = WarningText.SanitizeName(sender.NickName);
                // Teleports that got through are logged.
                bool refused = ShieldDrops(senderName, in unknown, targetIsLocal, now);
                if (!refused && targetIsLocal && method == "WarpPlayerRPC")
                    LogWarpOnUs(sender, senderName, target, args, now);
                return refused;
            }

            var facts = new RpcFacts
            {
                Time = now,
                Method = method,
                SenderActor = sender.ActorNumber,
                SenderIsHost = sender.IsMasterClient,
                TargetOwnerActor = owner,
                TargetIsCharacter = target != null,
                TargetName = targetName,
                SenderHoldingRescueHook = Context.Holding<RescueHook>(senderChar),
                SenderUsedWarpItemRecently = now - sr.WarpItemSeenAt <= 10,
                SenderUsedEffigyRecently = now - sr.EffigySeenAt <= 10,
                SenderNearRespawnChest = method == "RPCA_ReviveAtPosition" && Context.NearAny<RespawnChest>(senderChar.Center, 10f),
                RecentSegmentChange = now - _lastSegmentChange <= 10,
                SenderWasHostRecently = sender.ActorNumber == _previousMaster && now - _masterSwitchAt <= 5,
                SenderRescued = now - sr.RescuedAt <= 5,
                CannibalismPossible = method == "RPCA_Die" && Context.CannibalismPossible(senderChar, target),
                TargetHeldByCreature = RpcMethods.Shoves(method) && target != null && Context.HeldByCreature(target),
                SenderNearSkeleton = method == "RPCA_ReviveAtPosition" &&
                    (now - sr.BookSeenAt <= 10 || Context.NearSkeleton(senderChar.Center, 8f)),
                SenderImprisoning = warpOrRevive && IsPrisonAction(sender.ActorNumber, target, owner),
            };
            ReadPush(ref facts, args);
            // A shove within 1 s of the sender's kick impact counts as a kick, with its distance
            // measured.
            facts.IsKick = RpcMethods.Shoves(method) && now - sr.LastKickAt <= 1;
            facts.SenderDistance = facts.IsKick && target != null && senderChar != null
                ? Vector3.Distance(senderChar.Center, target.Center) : 0f;
            facts.KicksBlocked = KicksBlockedHere;
            facts.SenderItemNearTarget = KnockdownItemNear(in facts, target, targetIsLocal);
            facts.TargetDead = target != null && target.data != null &&
                (target.data.dead || target.data.fullyPassedOut || target.data.passedOut);
            // Warp facts: distance from the target, whether it lands near a spawn point, and, for
            // others' warps, whether the sender owns a thrown warp item of the target.
            if (method == "WarpPlayerRPC" && target != null && args != null && args.Length != 0 && args[0] is Vector3 to)
            {
                facts.WarpDistance = Vector3.Distance(target.Center, to);
                facts.TargetNearSpawnPoint = Context.NearSpawnPoint(to, 5f);
                if (sender.ActorNumber != owner)
                    facts.SenderOwnsThrownWarpItemOfTarget = Context.OwnsThrownWarpItem(sender, target);
            }
            bool dropped = ShieldDrops(sr.Name, in facts, targetIsLocal, now);
            if (!dropped && targetIsLocal && method == "WarpPlayerRPC" && sender.ActorNumber != owner)
                LogWarpOnUs(sender, sr.Name, target, args, now);
            // The negated comparisons also log NaN. A force of 250 or a fall of 8 s is logged.
            if (targetIsLocal && RpcMethods.Shoves(method) &&
                (!(facts.ForceMagnitude <= 100f) || !(facts.FallSeconds <= 5f)) &&
                _incomingPushLog.Allow(sender.ActorNumber, now))
                EvidenceLog.Line($"Push on you from {sr.Name}: {method} force={facts.ForceMagnitude:0.0} fall={facts.FallSeconds:0.0}" +
                    (dropped ? " (refused)" : ""));
            // Stale RPCs get only the shield decision, without scoring.
            if (stale) return dropped;

            bool spawnRequest = method == "RPC_SpawnItemInHandMaster" || method == "InstantiateAndGrabRPC";
            // Requests during a flood window are dropped at once.
            if (spawnRequest && RequestFloodActive(sender, now)) return true;
            if (spawnRequest)
            {
                string item = args != null && args.Length != 0 ? args[0] as string : null;
                facts.Detail = WarningText.SanitizeName(item);
                // Checks whether the requested item may appear in hand, or, for grab spawns,
                // whether the player had a source for it or a producing output was nearby.
                facts.SpawnItemAllowed = method == "RPC_SpawnItemInHandMaster"
                    ? Context.SpawnInHandAllowed(item)
                    : Context.GrabSpawnAllowed(sr, senderChar, item, now) || OutputNear(item, senderChar.Center, now);
            }
            // Each rule returns a hit or null, and Emit commits only hits.
            Emit(sr, NetRules.Puppeteer(in facts));
            Emit(sr, NetRules.NeverSent(in facts));
            Emit(sr, NetRules.ImpossibleForce(in facts, SwConfig.WeightFor("HugeForce")));
            Emit(sr, NetRules.SelfWarp(in facts, SwConfig.WeightFor("SelfWarp")));
            Emit(sr, NetRules.ForeignRevive(in facts, SwConfig.WeightFor("ForeignRevive")));
            Emit(sr, NetRules.SpawnInHand(in facts, SwConfig.WeightFor("SpawnRequest")));
            Emit(sr, _forceSpam.Observe(in facts));
            Emit(sr, NetRules.HostOnly(in facts, SwConfig.WeightFor("HostTimer")));
            // Everything but a disallowed spawn request returns the shield decision here.
            if (!spawnRequest || facts.SpawnItemAllowed) return dropped;

            // A trusted player's request is noted so a later demotion can take it back.
            if (PhotonNetwork.IsMasterClient && sr.Trusted) sr.Spared.AddRequest(facts.Detail);
            bool flood = FloodRequest(sender, sr, facts.Detail);
            // The host refuses disallowed requests from untrusted players when the cleanup level
            // says so.
            bool refuse = PhotonNetwork.IsMasterClient && SwConfig.CleanupEnabled.Value && !sr.Trusted &&
                SwConfig.IsEnabled("SpawnRequest") && SpawnCleanup.RefuseRequests(SwConfig.CleanupLevelSetting.Value);
            if (refuse && !flood) EvidenceLog.Line("Refused spawn request from " + sr.Name + ": " + facts.Detail);
            return flood || refuse;
        }

        /// <summary>
        /// Only a fall on us by someone else that is not a kick, with a loose item of theirs within
        /// 6 m.
        /// </summary>
        private static bool KnockdownItemNear(in RpcFacts f, Character target, bool targetIsLocal)
            => targetIsLocal && f.Method == "RPCA_Fall" && !f.IsKick && f.SenderActor != f.TargetOwnerActor &&
               Context.RunsLooseItemNear(f.SenderActor, target.Center, 6f);

        private static void ReadPush(ref RpcFacts f, object[] args)
        {
            if (args == null) return;
            if (f.Method == "RPCA_AddForceToBodyPart" && args.Length > 2)
            {
                // Takes the larger of the two force vectors and keeps NaN. Magnitudes 5 and 12
                // give 12.
                float first = args[1] is Vector3 a ? a.magnitude : 0f;
                float second = args[2] is Vector3 b ? b.magnitude : 0f;
                f.ForceMagnitude = float.IsNaN(first) || float.IsNaN(second) ? float.NaN : Mathf.Max(first, second);
                return;
            }
            if (f.Method == "RPCA_AddForceAtPosition" && args.Length != 0 && args[0] is Vector3 force)
            {
                f.ForceMagnitude = force.magnitude;
                return;
            }
            // A fall carries its duration in seconds.
            if (f.Method == "RPCA_Fall" && args.Length != 0 && args[0] is float seconds)
                f.FallSeconds = seconds;
        }

        // ---------------------------------------------------------------- item spawns

        private readonly List<PendingSpawn> _spawns = new List<PendingSpawn>();
        /// <summary>
        /// _spawns holds spawns waiting 1.5 s to be judged. The segment, master and time fields
        /// track recent changes that excuse spawns. _statusSnap holds each body's last cold and
        /// heat. _recentOutputs lists what held items or bugs can produce, kept 10 s.
        /// </summary>
        private double _lastSegmentChange = double.NegativeInfinity;
        private int _segment = int.MinValue;
        private readonly Dictionary<int, KeyValuePair<int, double>> _equipped = new Dictionary<int, KeyValuePair<int, double>>();
        private readonly List<int> _pruneScratch = new List<int>();
        private int _master = int.MinValue;
        private int _previousMaster = int.MinValue;
        private readonly List<KeyValuePair<Vector3, double>> _fakePickups = new List<KeyValuePair<Vector3, double>>();
        private double _roomJoinedAt = double.NegativeInfinity;
        private double _sceneChangedAt = double.NegativeInfinity;
        private double _catalogScanDue = double.NegativeInfinity;
        private double _masterSwitchAt = double.NegativeInfinity;
        private readonly Dictionary<Character, Vector2> _statusSnap = new Dictionary<Character, Vector2>();
        private readonly List<Output> _recentOutputs = new List<Output>();

        /// A new networked item: attributed to its creator (or, for host spawns, the
        /// player it appeared at) and judged a moment later in ResolveSpawns.
        public void OnItemSpawned(Photon.Realtime.Player creator, Item item, string prefabPath)
        {
            double now = Now;
            // Spawns by contained players are removed at once.
            if (IsContained(creator.ActorNumber))
            {
                Remove(item.photonView.ViewID, IAmHost, true);
                return;
            }
            // For 5 s after a host switch, the previous master's spawns also count as host spawns.
            bool byHost = creator.IsMasterClient || creator.ActorNumber == _previousMaster && now - _masterSwitchAt <= 5;
            Character creatorChar = PlayerHandler.GetPlayerCharacter(creator);
            // Non-host spawns without a record, such as our own, are ignored.
            if (!byHost && RecordFor(creatorChar) == null) return;
            Vector3 pos = item.transform.position;
            if (pos.y < -400f) return;
            // Keeps the last path segment as the item name; a null path becomes empty.
            string name = prefabPath ?? "";
            int slash = name.LastIndexOf('/');
            if (slash >= 0) name = name.Substring(slash + 1);
            bool settling = now - _sceneChangedAt <= 30 || now - _roomJoinedAt <= 30 ||
                            now - _lastSegmentChange <= 30 || now - _masterSwitchAt <= 5;
            bool isMob = item.GetComponent<Mob>() != null;
            // In the lobby scene, or for host spawns before our body exists, only the flood check
            // runs, and not for host spawns or mobs.
            if (Context.InLobbyScene() || byHost && Character.localCharacter == null)
            {
                if (!byHost && !isMob)
                    FloodCheck("actor:" + creator.ActorNumber, item, name, RecordFor(creatorChar), Context.NameOf(creatorChar));
                return;
            }

            int nearestActor = -1;
            float nearestDistance = float.MaxValue;
            bool nearestIsHost = false;
            var candidates = new List<PlayerRecord>();
            if (byHost)
            {
                // Host spawns while settling in are not attributed.
                if (settling) return;
                int bestRank = -1;
                foreach (Character c in Character.AllCharacters)
                {
                    if (c == null || !c.IsPlayerControlled || c.photonView == null || c.photonView.Owner == null) continue;
                    float dist = Vector3.Distance(c.Center, pos);
                    if (dist > 3f) continue;
                    PlayerRecord near = c.IsLocal ? null : RecordFor(c);
                    if (near != null) candidates.Add(near);
                    // A host spawn is credited to a nearby player by rank: within 0.8 m is 2, in
                    // front is 1, else 0, with distance breaking ties. A player 2 m away with the
                    // item in front beats one 1 m away without it.
                    int rank = dist < 0.8f ? 2 : Context.InFrontOf(c, pos) ? 1 : 0;
                    if (rank < bestRank || rank == bestRank && dist >= nearestDistance) continue;
                    bestRank = rank;
                    nearestDistance = dist;
                    nearestActor = c.IsLocal ? -1 : c.photonView.Owner.ActorNumber;
                    nearestIsHost = c.photonView.Owner.IsMasterClient;
                }
                // With no other player credited, or the host nearest, only the spot flood check
                // runs.
                if (nearestActor < 0 || nearestIsHost || nearestDistance > 3f)
                {
                    if (!isMob && !WorldSourceNear(pos, name, now))
                        FloodCheck(SpotKey(pos), item, name, null, nearestIsHost ? "the host" : "a spot near you");
                    return;
                }
            }
            else
                candidates.Add(RecordFor(creatorChar));

            // Outputs and the candidates' inventories excuse the spawn.
            bool excused = OutputNear(name, pos, now);
            foreach (PlayerRecord r in candidates)
                if (HadOrMadeIt(r, name, now)) excused = true;
            // Unexcused spawns without a world source count toward the blamed player's flood; a
            // flood stops judging here.
            if (!excused && !isMob && !WorldSourceNear(pos, name, now))
            {
                int blamed = byHost ? nearestActor : creator.ActorNumber;
                Records.TryGetValue(blamed, out PlayerRecord br);
                if (FloodCheck("actor:" + blamed, item, name, br, br != null ? br.Name : "a player")) return;
            }

            var nearbyOwned = new List<PhotonView>();
            var nearbyAny = new List<PhotonView>();
            bool sameItem = false;
            if (!excused)
            {
                // Looks at items within 6 m: the creator's within 5 m, any within 6 m for host
                // spawns or 2 m otherwise, and the same item within 1 m.
                foreach (Item other in FindObjectsByType<Item>(FindObjectsSortMode.None))
                {
                    if (other == item || other.photonView == null) continue;
                    float sq = (other.transform.position - pos).sqrMagnitude;
                    if (sq > 36f) continue;
                    if (sq <= 25f && other.photonView.Owner != null && other.photonView.Owner.ActorNumber == creator.ActorNumber)
                        nearbyOwned.Add(other.photonView);
                    if (sq <= (byHost ? 36f : 4f)) nearbyAny.Add(other.photonView);
                    if (sq <= 1f && other.gameObject.name.StartsWith(name)) sameItem = true;
                }
                // The same item next to it is excused when a candidate held the clone tool within
                // 10 s.
                if (sameItem)
                    foreach (PlayerRecord r in candidates)
                        if (now - r.CloneToolSeenAt <= 10) excused = true;
            }
            _spawns.Add(new PendingSpawn
            {
                Time = now,
                Actor = creator.ActorNumber,
                CreatorIsHost = byHost,
                ItemName = name,
                Position = pos,
                NearbyOwned = nearbyOwned,
                NearbyAny = nearbyAny,
                SameItemNextToIt = sameItem,
                ViewId = item.photonView != null ? item.photonView.ViewID : 0,
                IsMob = isMob,
                SettlingIn = settling,
                NearestActor = nearestActor,
                NearestDistance = nearestDistance,
                NearestIsHost = nearestIsHost,
                Item = item,
                InFront = Context.InFrontOf(byHost ? FindCharacter(nearestActor) : creatorChar, pos),
                BiomeRank = LootRules.SegmentRank(Context.SegmentName()),
                ExcusedAtSpawn = excused,
            });
        }

        private static bool HadOrMadeIt(PlayerRecord r, string name, double t)
        {
            // Had it means seen in inventory within 3 s and held since before the spawn. Made it
            // means a grab output within 5 s, or a guidebook page within 5 s.
            if (r == null) return false;
            if (r.InventorySeenAt.TryGetValue(name, out double seen) && seen >= t - 3 &&
                r.InventorySince.TryGetValue(name, out double since) && since <= t)
                return true;
            if (r.GrabOutputsSeenAt.TryGetValue(name, out double made) && t - made <= 5) return true;
            return t - r.GuidebookSeenAt <= 5 && name.IndexOf("Guidebook", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool OutputNear(string name, Vector3 pos, double t)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (Output o in _recentOutputs)
                if (o.Name == name && t - o.Time <= 6 && (o.Position - pos).sqrMagnitude <= 16f)
                    return true;
            return false;
        }

        private void Emit(PlayerRecord r, Hit h)
        {
            if (h != null) Commit(r, h);
        }

        private void ResolveSpawns(double now)
        {
            // Fake pickups and equip entries older than 10 s are pruned.
            _fakePickups.RemoveAll(fp => now - fp.Value > 10);
            if (_equipped.Count > 0)
            {
                _pruneScratch.Clear();
                foreach (KeyValuePair<int, KeyValuePair<int, double>> kv in _equipped)
                    if (now - kv.Value.Value > 10) _pruneScratch.Add(kv.Key);
                foreach (int id in _pruneScratch) _equipped.Remove(id);
            }
            // Runs backwards so RemoveAt keeps the indices below valid.
            for (int i = _spawns.Count - 1; i >= 0; i--)
            {
                PendingSpawn s = _spawns[i];
                if (now - s.Time < 1.5) continue;
                _spawns.RemoveAt(i);
                // Host spawns are judged against the credited nearest player.
                int actor = s.CreatorIsHost ? s.NearestActor : s.Actor;
                if (!Records.TryGetValue(actor, out PlayerRecord r)) continue;

                bool equipped = _equipped.TryGetValue(s.ViewId, out KeyValuePair<int, double> eq) && eq.Key == s.Actor;
                bool known = ItemCatalog.TryGet(s.ItemName, out ItemCatalog.Entry entry, out bool produced);
                uint pools = known ? entry.Pools : 0u;
                Character holder = s.Item != null ? s.Item.holderCharacter : null;
                bool inHands = holder != null && holder == r.Character ||
                    r.InventorySince.TryGetValue(s.ItemName, out double since) && since >= s.Time - 0.3 && since <= s.Time + 1.5;
                // A nearby view that has since been destroyed also counts as a possible source.
                bool sourceNearby = equipped || s.ExcusedAtSpawn ||
                    s.NearbyOwned.Exists(v => v == null) || s.NearbyAny.Exists(v => v == null) ||
                    WorldSourceNear(s.Position, s.ItemName, s.Time);
                var facts = new ItemSpawnFacts
                {
                    Time = s.Time,
                    ItemName = WarningText.SanitizeName(s.ItemName),
                    CreatorIsHost = s.CreatorIsHost,
                    Y = s.Position.y,
                    WasInInventory = s.ExcusedAtSpawn,
                    SourceNearby = sourceNearby,
                    HeldByOther = holder != null && holder != r.Character,
                    WasEquipped = equipped,
                    IsMob = s.IsMob,
                    NearestDistance = s.NearestDistance,
                    NearestIsHost = s.NearestIsHost,
                    SettlingIn = s.SettlingIn,
                    InFront = s.InFront,
                    InHands = inHands,
                    CatalogKnown = known,
                    HasNaturalSpawn = pools != 0u,
                    ProducedInGame = known && (entry.Produced || produced),
                    ItemBiomeRank = LootRules.MinBiomeRank(pools),
                    CurrentBiomeRank = s.BiomeRank,
                };
                if (SwConfig.CalibrationMode.Value && known)
                    EvidenceLog.Line($"Item catalog: {facts.ItemName} pools=0x{pools:X} natural={facts.HasNaturalSpawn} produced={facts.ProducedInGame}" +
                        $" item_biome={facts.ItemBiomeRank} run_biome={facts.CurrentBiomeRank} front={facts.InFront} hands={facts.InHands}");
                // Items with a natural spawn weigh as out of biome, others as unnatural.
                Hit impossible = NetRules.ImpossibleItem(in facts, SwConfig.WeightFor(facts.HasNaturalSpawn ? "OutOfBiome" : "UnnaturalItem"));
                Emit(r, impossible);
                Hit spawn = s.CreatorIsHost
                    ? NetRules.HostItemNearPlayer(in facts, SwConfig.WeightFor("ItemSpawn"))
                    : NetRules.ItemFromNothing(in facts, SwConfig.WeightFor("ItemSpawn"));
                if (SwConfig.CalibrationMode.Value)
                    EvidenceLog.Line($"Spawn census: {facts.ItemName} by " + (s.CreatorIsHost ? "host" : "actor " + s.Actor) +
                        $" -> {r.Name} ({s.NearestDistance:0.0} m) inv={facts.WasInInventory} source={facts.SourceNearby}" +
                        $" equip={facts.WasEquipped} mob={facts.IsMob} settling={facts.SettlingIn} => {(spawn != null ? "HIT" : "ok")}");
                Emit(r, spawn);
                // Any hit records the spawn for a later demotion and blames its dynamite.
                if (impossible != null || spawn != null)
                {
                    NoteSpared(r, s.ViewId, s.ItemName, facts.InHands, s.Time);
                    NoteExplosiveSpawn(s.ItemName, s.ViewId, r.Actor);
                }
                CleanupLevel level = SwConfig.CleanupLevelSetting.Value;
                // Prefers the impossible-item hit over the spawn hit for cleanup.
                Hit why = SpawnCleanup.ShouldRemove(level, impossible) ? impossible
                    : SpawnCleanup.ShouldRemove(level, spawn) ? spawn : null;
                if (why != null)
                {
                    // Only non-host spawns with proof, in front or in hands are certain.
                    bool certain = !s.CreatorIsHost && (why.Proof || facts.InFront || facts.InHands);
                    CleanUpSpawn(r, s.ItemName, s.ViewId, s.Time, why, certain);
                }
            }
        }

        /// What items can legitimately produce, and what each watched player is holding.
        private void ScanItems(double now)
        {
            // Outputs older than 10 s are dropped.
            _recentOutputs.RemoveAll(o => now - o.Time > 10);
            foreach (Character c in Character.AllCharacters)
            {
                Item held = c != null && c.data != null ? c.data.currentItem : null;
                Action_ConsumeAndSpawn spawner = held != null ? held.GetComponent<Action_ConsumeAndSpawn>() : null;
                if (spawner != null && spawner.itemToSpawn != null)
                    _recentOutputs.Add(new Output { Name = spawner.itemToSpawn.gameObject.name, Position = c.Center, Time = now });
            }
            // Bug outputs are searched at most once a second.
            if (now >= _nextBugScan)
            {
                _nextBugScan = now + 1;
                foreach (Bugfix bug in FindObjectsByType<Bugfix>(FindObjectsSortMode.None))
                    if (bug != null && bug.bugItem != null)
                        _recentOutputs.Add(new Output { Name = bug.bugItem.gameObject.name, Position = bug.transform.position, Time = now });
            }
            foreach (PlayerRecord r in Records.Values)
            {
                Character c = r.Character;
                if (c == null || c.data == null) continue;
                // Keeps each record's voice hook on its current body.
                r.Voice.Ensure(c);
                Item held = c.data.currentItem;
                if (held != null)
                {
                    // Held tools open excuse windows for warps, revives and clones.
                    if (held.GetComponent<Action_WarpToRandomPlayer>() != null || held.GetComponent<Peak.WarpOnThrow>() != null)
                        r.WarpItemSeenAt = now;
                    if (held.GetComponent<ScoutEffigy>() != null) r.EffigySeenAt = now;
                    if (held.gameObject.CompareTag("BookOfBones")) r.BookSeenAt = now;
                    Action_ConsumeAndSpawn spawner = held.GetComponent<Action_ConsumeAndSpawn>();
                    if (spawner != null && spawner.itemToSpawn != null)
                        r.GrabOutputsSeenAt[spawner.itemToSpawn.gameObject.name] = now;
                    if (held.GetComponent<Action_SpawnGuidebookPage>() != null) r.GuidebookSeenAt = now;
                    if (held.GetComponent<Peak.Action_CloneSelectedItem>() != null) r.CloneToolSeenAt = now;
                }
                Player player = c.player;
                if (player == null) continue;
                if (player.itemSlots != null)
                    foreach (ItemSlot slot in player.itemSlots) Note(r, slot, now);
                Note(r, player.tempFullSlot, now);
                Note(r, player.backpackSlot, now);
                // Backpack contents are read through its data entry.
                BackpackSlot pack = player.backpackSlot;
                if (pack != null && !pack.IsEmpty() && pack.data != null &&
                    pack.data.TryGetDataEntry<BackpackData>(DataEntryKey.BackpackData, out BackpackData bag) && bag.itemSlots != null)
                    foreach (ItemSlot slot in bag.itemSlots) Note(r, slot, now);
            }
        }

        private static void Note(PlayerRecord r, ItemSlot slot, double now)
        {
            if (slot == null || slot.IsEmpty()) return;
            string name = slot.GetPrefabName();
            // InventorySince restarts when the item was unseen for over 0.6 s. Seen at 10.0 and
            // again at 10.25, it keeps its time; seen again at 11, it restarts at 11.
            if (!r.InventorySeenAt.TryGetValue(name, out double seen) || now - seen > 0.6)
                r.InventorySince[name] = now;
            r.InventorySeenAt[name] = now;
        }

        private Character FindCharacter(int actor)
        {
            // Negative actors, meaning none or local, give null.
            if (actor < 0) return null;
            return Records.TryGetValue(actor, out PlayerRecord r) ? r.Character : null;
        }

        /// Cold and heat gained by each player, compared with players standing next to them.
        private void CompareStatuses(double now)
        {
            var gained = new Dictionary<Character, Vector2>();
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || !c.IsPlayerControlled || c.refs == null || c.refs.afflictions == null) continue;
                Vector2 current = new Vector2(
                    c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold),
                    c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot));
                if (_statusSnap.TryGetValue(c, out Vector2 last))
                    gained[c] = new Vector2(Mathf.Max(0f, current.x - last.x), Mathf.Max(0f, current.y - last.y));
                _statusSnap[c] = current;
            }
            var dead = new List<Character>();
            // Destroyed characters are pruned in two passes.
            foreach (Character c in _statusSnap.Keys)
                if (c == null) dead.Add(c);
            foreach (Character c in dead) _statusSnap.Remove(c);
            // Outside a run snapshots still update, but nobody is scored.
            if (!Context.InRun()) return;
            foreach (PlayerRecord r in Records.Values)
            {
                Character c = r.Character;
                // Players down, carried or without a gain reset their peer comparison.
                if (c == null || Context.IsDownOrCarried(c) || !gained.TryGetValue(c, out Vector2 own))
                {
                    r.Peers.Reset();
                    continue;
                }
                var cold = new List<float>();
                var hot = new List<float>();
                foreach (KeyValuePair<Character, Vector2> kv in gained)
                {
                    if (kv.Key == c || Context.IsDownOrCarried(kv.Key)) continue;
                    // Compares against other players within 5 m who are not down.
                    if ((kv.Key.Center - c.Center).sqrMagnitude > 25f) continue;
                    cold.Add(kv.Value.x);
                    hot.Add(kv.Value.y);
                }
                Vector2 level = _statusSnap[c];
                // Protection against cold is judged from the current heat level, and the other way
                // round.
                Emit(r, r.Peers.Observe(now, "Cold", own.x, level.x, cold, Context.ColdProtected(c, level.y)));
                Emit(r, r.Peers.Observe(now, "Hot", own.y, level.y, hot, Context.HeatProtected(c, level.x)));
            }
        }

        private void TrackMaster(double now)
        {
            Photon.Realtime.Player master = PhotonNetwork.MasterClient;
            int actor = master != null ? master.ActorNumber : int.MinValue;
            // Only acts when the master actor changes.
            if (actor == _master) return;
            NoteMasterChanged(_master, actor, now);
            _previousMaster = _master;
            _master = actor;
            _masterSwitchAt = now;
            if (master != null)
                EvidenceLog.Line($"Host is now {WarningText.SanitizeName(master.NickName)} (actor {actor})");
            // Clears prompts and, as host, forces a trust broadcast.
            OnHostChanged();
        }

        private void TrackSegment(double now)
        {
            int segment = int.MinValue;
            try
            {
                MapHandler map = Singleton<MapHandler>.Instance;
                // An exception leaves int.MinValue as the segment.
                if (map != null) segment = (int)map.GetCurrentSegment();
            }
            catch { }
            if (segment == _segment) return;
            _segment = segment;
            _lastSegmentChange = now;
            // A segment change delays the next catalog scan by 10 s.
            _catalogScanDue = now + 10;
        }

        // ---------------------------------------------------------------- prison

        public bool IsJailed(int actor) => false;

        private bool PrisonSample(PlayerRecord r, Vector3 hip) => false;

        private void UpdatePrison(double now)
        {
        }

        private void OnPrisonClaim(Photon.Realtime.Player sender, SwMessage m)
        {
        }

        private bool IsPrisonAction(int sender, Character target, int ownerActor) => false;

        private void ResetPrison()
        {
        }

        // ---------------------------------------------------------------- shield

        private ForceShield _forceShield = new ForceShield(6, 1, 5);
        /// <summary>
        /// _refusalNoted throttles shield lines per "actor|method" key and also holds NoteOnce
        /// keys; ResetShield clears both. _restoredAt limits restores per method to one a second.
        /// _flingBlocks holds collision blocks per actor.
        /// </summary>
        private readonly Dictionary<string, double> _refusalNoted = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _restoredAt = new Dictionary<string, double>();
        private readonly Dictionary<int, FlingBlock> _flingBlocks = new Dictionary<int, FlingBlock>();
        private readonly List<int> _flingScratch = new List<int>();

        private void ResetShield()
        {
            // Restores every blocked collider pair before dropping the blocks.
            _forceShield = new ForceShield(6, 1, 5);
            _refusalNoted.Clear();
            _restoredAt.Clear();
            foreach (FlingBlock b in _flingBlocks.Values) Restore(b);
            _flingBlocks.Clear();
        }

        /// True when the shield refuses this RPC; says so once per sender and method.
        private bool ShieldDrops(string senderName, in RpcFacts f, bool targetIsLocal, double now)
        {
            // The shield is never active when off or passive.
            if (!SwConfig.ShieldEnabled.Value || SwConfig.Passive) return false;
            bool bypass = RoleOfActor(f.SenderActor) == SummitWatch.Core.Role.Bypass;
            // Bypass players skip the force shield and pass their bypass to the RPC rules.
            bool shove = !bypass && _forceShield.Observe(in f, targetIsLocal);
            if (!shove && !NetRules.Shield(in f, targetIsLocal, bypass, SwConfig.RefuseKnockdowns.Value)) return false;
            string key = f.SenderActor + "|" + (shove ? "shove" : f.Method);
            // Each sender and method is logged at most every 5 s.
            if (!_refusalNoted.TryGetValue(key, out double at) || now - at >= 5)
            {
                _refusalNoted[key] = now;
                string what = f.IsKick ? "from kicking you" : shove ? "from flinging you"
                    : Refused(f.Method, targetIsLocal ? "you" : f.TargetName);
                EvidenceLog.Line($"Shield: refused {senderName} {what} ({f.Method})");
                if (SwConfig.ToastsEnabled.Value) _toast.Show($"blocked {senderName} {what}", now);
            }
            // Refusals aimed at us ask others to undo what ran on their screens.
            if (targetIsLocal && SwConfig.ShieldRestore.Value) RestoreOthersView(f.Method, now);
            return true;
        }

        private static string Refused(string method, string target)
        {
            switch (method)
            {
                case "RPCA_Die": return "from killing you";
                case "RPCA_PassOut": return "from knocking you out";
                case "WarpPlayerRPC": return "from teleporting you";
                case "RPC_PetrifyInstantly": return "from turning you to stone";
                case "RPCA_Stick": return "from sticking you in place";
                case "RPCA_ReviveAtPosition": return "from teleporting you (a fake revive)";
                case "RPCEndGame_ForceWin": return "from ending the run (it deletes the save)";
                case "RPCA_Fall": return "from ragdolling you";
                default: return "from flinging you";
            }
        }

        /// A refused RPC still ran on everyone else's screen: tell them to undo it.
        private void RestoreOthersView(string method, double now)
        {
            Character us = Character.localCharacter;
            // Needs a living local body with a view.
            if (us == null || us.photonView == null || us.data == null || us.data.dead) return;
            // At most once a second per method.
            if (_restoredAt.TryGetValue(method, out double at) && now - at < 1.0) return;
            _restoredAt[method] = now;

            if (method == "RPCA_Die" || method == "RPC_PetrifyInstantly")
            {
                // A refused death or petrify is undone by a revive at our current position on the
                // other clients.
                us.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.Others, us.Center, false, -1);
                return;
            }
            if (method == "RPCA_PassOut")
            {
                // Unpass-out is sent only when we are not really passed out here.
                if (!us.data.passedOut) us.photonView.RPC("RPCA_UnPassOut", RpcTarget.Others);
                return;
            }
            if (method == "RPCA_Stick") { us.photonView.RPC("RPCA_Unstick", RpcTarget.Others); return; }
            // Unfall is sent only when we are not falling here.
            if (method == "RPCA_Fall" && us.data.fallSeconds <= 0f)
                us.photonView.RPC("RPCA_UnFall", RpcTarget.Others);
        }

        /// "Can't be flung": the flinger's body stops touching yours for a few seconds.
        private void AntiFling(PlayerRecord r, double now, string toast = null)
        {
            // Only when on and not passive, with both bodies present.
            if (!SwConfig.AntiFling.Value || SwConfig.Passive) return;
            Character me = Character.localCharacter, them = r.Character;
            if (me == null || them == null) return;
            double until = now + SwConfig.AntiFlingSeconds.Value;
            if (_flingBlocks.TryGetValue(r.Actor, out FlingBlock existing))
            {
                // The same pair of bodies only extends the block; a new body restores the old
                // pairs first.
                if (existing.Me == me && existing.Them == them) { existing.Until = until; return; }
                Restore(existing);
            }
            var b = new FlingBlock { Name = r.Name, Me = me, Them = them, Until = until };
            // Includes inactive colliders. Every pair is blocked, so 20 colliders each give 400
            // pairs.
            var mine = me.GetComponentsInChildren<Collider>(true);
            var theirs = them.GetComponentsInChildren<Collider>(true);
            foreach (Collider a in mine)
                foreach (Collider o in theirs)
                    if (a != null && o != null)
                    {
                        Physics.IgnoreCollision(a, o, true);
                        b.Pairs.Add(new KeyValuePair<Collider, Collider>(a, o));
                    }
            _flingBlocks[r.Actor] = b;
            EvidenceLog.Line($"Anti-fling: {r.Name}'s body can't touch you for {SwConfig.AntiFlingSeconds.Value:0} s");
            if (SwConfig.ToastsEnabled.Value)
                _toast.Show(toast ?? r.Name + " is flinging: their body can't touch you now", now);
        }

        private static void Restore(FlingBlock b)
        {
            // Destroyed colliders are skipped and the list is emptied.
            foreach (KeyValuePair<Collider, Collider> p in b.Pairs)
                if (p.Key != null && p.Value != null)
                    Physics.IgnoreCollision(p.Key, p.Value, false);
            b.Pairs.Clear();
        }

        // -- lobby trust (host-advertised roles) --

        private readonly HostTrust _hostTrust = new HostTrust();
        /// <summary>
        /// Who sent the lobby rules and when, so stale or foreign rules are ignored.
        /// </summary>
        private int _rulesFrom = int.MinValue;
        private double _rulesAt = double.NegativeInfinity;

        public static bool IAmHost => PhotonNetwork.IsMasterClient;

        private static int MasterActor
            => PhotonNetwork.MasterClient == null ? int.MinValue : PhotonNetwork.MasterClient.ActorNumber;

        /// <summary>
        /// The host reads its own setting; a client reads the host's flags while they are fresh.
        /// </summary>
        public bool KicksBlockedHere
            => IAmHost ? SwConfig.NoKicking.Value : HostRulesFresh && LobbyRuleFlags.Has(_rules, LobbyRuleFlags.NoKicking);

        public bool ModKicksNeedApproval
            => IAmHost ? SwConfig.ApproveModKicks.Value : HostRulesFresh && LobbyRuleFlags.Has(_rules, LobbyRuleFlags.ApproveModKicks);

        /// <summary>
        /// Fresh means from the current master within the silence limit.
        /// </summary>
        private bool HostRulesFresh => _rulesFrom == MasterActor && Now - _rulesAt <= HostTrust.SilenceSeconds;

        public void SetNoKicking(bool on)
        {
            if (!IAmHost) return;
            SwConfig.NoKicking.Value = on;
            // Forces a broadcast next frame.
            _nextTrustBroadcast = 0;
            EvidenceLog.Line("Host rule: kicking " + (on ? "off" : "on") + " in your lobby");
        }

        /// Your roles, keyed by platform id, plus the old trusted-names setting.
        private TrustList OwnTrust
        {
            get
            {
                // Loaded once; later changes to the settings are not read again.
                if (_ownTrust != null) return _ownTrust;
                _ownTrust = TrustList.Parse(SwConfig.TrustRoles.Value);
                // Keep the raw legacy-name settings around for lobbies that haven't fed
                // us an id yet.
                _legacyTrust = SwConfig.TrustedPlayers.Value.Split(',').Select(s => s.Trim())
                    .Where(s => s.Length > 0).ToList();
                return _ownTrust;
            }
        }

        /// True when the lobby host is running Summit Watch (hosts always).
        public bool HostHasMod => IAmHost || _hostTrust.HostHasMod(MasterActor, Now);

        /// The lobby role for a platform id (a client uses the host's list, a host their own file).
        public SummitWatch.Core.Role RoleOfId(string userId)
            => IAmHost ? OwnTrust.RoleOf(userId) : _hostTrust.RoleOf(userId, MasterActor, Now);

        /// A player's role in this lobby by actor number.
        public SummitWatch.Core.Role RoleOfActor(int actor)
            => RoleOfPlayer(PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(actor) : null);

        /// This client's own role, whoever is hosting (clients only read the host's list).
        public SummitWatch.Core.Role MyRole
            => !IAmHost && PhotonNetwork.LocalPlayer != null
                ? RoleOfId(PhotonNetwork.LocalPlayer.UserId) : SummitWatch.Core.Role.None;

        /// The role this player has in YOUR list (what you'll impose when you host),
        /// even when this lobby's host has none - so mods can be saved ahead of time.
        public SummitWatch.Core.Role SavedRoleOf(string userId) => OwnTrust.RoleOf(userId);

        /// Sets a player's role in your list, keyed by platform id (names are cosmetic).
        /// Hosts impose it at once; anyone else's list applies when THEY host.
        public void SetRole(PlayerRecord r, SummitWatch.Core.Role role)
        {
            // Roles are keyed by id, so a record without one cannot have a role.
            if (string.IsNullOrEmpty(r.UserId)) return;
            SummitWatch.Core.Role before = r.Role;
            OwnTrust.Set(r.UserId, r.Name, role);
            SaveTrust();
            if (IAmHost)
            {
                EvidenceLog.Line($"Role: {r.Name} is now {Roles.Label(role)}");
                // A demotion by the host takes back the player's spared spawns.
                if (Demotion.IsDemotion(before, role, true)) TakeBack(r);
                _nextTrustBroadcast = 0; // everyone updates within a beat
            }
            else
            {
                EvidenceLog.Line($"Saved role: {r.Name} is {Roles.Label(role)} when you host");
                if (SwConfig.ToastsEnabled.Value)
                    _toast.Show($"saved: {r.Name} is {Roles.Label(role)} when you host", Now);
            }
        }

        /// Entries from the old trust setting that have never had an id to key themselves
        /// by move in as Trusted the moment their player turns up in any lobby.
        private void AdoptLegacyTrust(PlayerRecord r)
        {
            TrustList ours = OwnTrust;
            // Adopts a legacy name once, saving and rebroadcasting as host.
            if (_legacyTrust.Count == 0 || !ours.AdoptLegacy(_legacyTrust, r.Name, r.UserId)) return;
            SaveTrust();
            EvidenceLog.Line($"Role: {r.Name} moved from the old trusted-names list (now Trusted by id)");
            if (IAmHost) _nextTrustBroadcast = 0;
        }

        private void SaveTrust()
        {
            // Saves both the role list and the remaining legacy names.
            SwConfig.TrustRoles.Value = OwnTrust.Serialize();
            SwConfig.TrustedPlayers.Value = string.Join(", ", _legacyTrust);
        }

        // -- lobby messages --

        private void HookLobby()
        {
            // Subscribes once; without a client it does nothing.
            if (_lobbyHooked || PhotonNetwork.NetworkingClient == null) return;
            PhotonNetwork.NetworkingClient.EventReceived += OnLobbyEvent;
            _lobbyHooked = true;
        }

        private void UnhookLobby()
        {
            if (!_lobbyHooked || PhotonNetwork.NetworkingClient == null) return;
            PhotonNetwork.NetworkingClient.EventReceived -= OnLobbyEvent;
            _lobbyHooked = false;
        }

        static void SendLobby(SwMessage m, int[] targets)
        {
            // Null targets send to every other player, otherwise to the listed actors, reliably.
            if (!PhotonNetwork.InRoom) return;
            var options = targets == null ? new RaiseEventOptions { Receivers = ReceiverGroup.Others }
                                          : new RaiseEventOptions { TargetActors = targets };
            PhotonNetwork.RaiseEvent(LobbyEventCode, SwMessages.Encode(m), options, SendOptions.SendReliable);
        }

        private void OnLobbyEvent(EventData e)
        {
            // Property changes are routed to tag and mod tracking.
            if (e.Code == EventCode.PropertiesChanged) // cheat-tag and mods-seen tracking
            {
                try { OnPropertiesChanged(e); }
                catch (Exception ex) { Plugin.LogOnce("OnPropertiesChanged", ex); }
                return;
            }
            if (e.Code != LobbyEventCode) return;
            try
            {
                Photon.Realtime.Player sender = PhotonNetwork.CurrentRoom?.GetPlayer(e.Sender);
                SwMessage m = SwMessages.Decode(e.CustomData);
                // Unknown senders, our own messages and undecodable data are dropped.
                if (sender == null || sender.IsLocal || m == null) return;
                OnLobbyMessage(sender, m);
            }
            catch (Exception ex) { Plugin.LogOnce("OnLobbyEvent", ex); }
        }

        private void OnLobbyMessage(Photon.Realtime.Player sender, SwMessage m)
        {
            switch (m.Kind)
            {
                case SwKind.TrustList:
                {
                    // Accepted from the host only.
                    bool hostedBefore = _hostTrust.HostHasMod(MasterActor, Now);
                    Dictionary<int, SummitWatch.Core.Role> before = hostedBefore ? RoleSnapshot() : null;
                    // Accept refuses lists from anyone but the master, logged once per sender.
                    if (!_hostTrust.Accept(sender.ActorNumber, MasterActor, m.Text, Now))
                    {
                        if (NoteOnce("trust|" + sender.ActorNumber))
                            EvidenceLog.Line($"Ignored a trust list from {WarningText.SanitizeName(sender.NickName)}: they aren't the host");
                        break;
                    }
                    if (!hostedBefore) EvidenceLog.Line($"Host's trust list received from {WarningText.SanitizeName(sender.NickName)}");
                    if (before != null) TakeBackFromDemoted(before, true);
                    break;
                }
                case SwKind.KickRequest: OnKickRequest(sender, m); break;
                case SwKind.KickCommand: OnKickCommand(sender, m); break;
                case SwKind.Unkick: OnUnkickCommand(sender, m); break;
                case SwKind.KickNotice: OnKickNotice(sender, m); break;
                case SwKind.Rescue: OnRescueClaim(sender, m); break;
                case SwKind.Prison: OnPrisonClaim(sender, m); break;
                // The host's switches for this lobby
                case SwKind.LobbyRules:
                    // Rules are only taken from the master.
                    if (sender.ActorNumber != MasterActor) break;
                    bool was = KicksBlockedHere;
                    _rules = m.Outcome;
                    _rulesFrom = sender.ActorNumber;
                    _rulesAt = Now;
                    // Toasts only when kicking flips.
                    if (KicksBlockedHere != was)
                    {
                        string word = KicksBlockedHere ? "turned kicking off: kicks on you are refused" : "turned kicking back on";
                        EvidenceLog.Line($"Host rule: the host {word}");
                        if (SwConfig.ToastsEnabled.Value) _toast.Show($"the host {word}", Now);
                    }
                    break;
            }
        }

        private bool NoteOnce(string key)
        {
            // True the first time a key is seen since the last shield reset.
            if (_refusalNoted.ContainsKey(key)) return false;
            _refusalNoted[key] = Now;
            return true;
        }

        // ---------------------------------------------------------------- ui
        //
        // The overlay uses Unity's immediate-mode GUI (drawn from OnGUI).

        public static OverlayMode Mode { get; private set; }
        /// <summary>
        /// Full mode means the panel is open; prompts need it to be answered.
        /// </summary>
        public static bool PanelOpen => Mode == OverlayMode.Full;
        public readonly ProfileWindow Profile = new ProfileWindow();
        public readonly ConfigWindow Config = new ConfigWindow();

        private readonly Panel _panel = new Panel();
        private readonly MiniOverlay _mini = new MiniOverlay();
        private readonly Toast _toast = new Toast();
        /// <summary>
        /// Kicked players this session, newest first, at most 50.
        /// </summary>
        private readonly List<KickedEntry> _kicked = new List<KickedEntry>();

        /// The panel's Mod-friendly switch: from now on Summit Watch will not touch
        /// anyone else's game state - blocks end, hidden items come back and contained
        /// players are unmuted. Watching and the evidence log keep running either way.
        public void SetModFriendly(bool on)
        {
            // Mod-friendly on restores blocks, hidden items and mutes at once.
            SwConfig.ModFriendly.Value = on;
            if (on)
            {
                foreach (FlingBlock b in _flingBlocks.Values) Restore(b);
                _flingBlocks.Clear();
                foreach (Item i in _lagHidden)
                    if (i != null) i.gameObject.SetActive(true);
                _lagHidden.Clear();
                foreach (PlayerRecord r in Records.Values)
                    if (_kicks.IsContained(r.Actor) && r.Character != null && r.Character.data != null)
                        r.Character.data.isMuted = false;
            }
            string what = on ? "Summit Watch won't touch your game (still watching)" : "protection back on";
            EvidenceLog.Line("Mod-friendly: " + what);
            _toast.Show("mod-friendly: " + what, Now);
        }

        // ---------------- kick controls (host/trusted) ----------------

        private void DrawPrompts()
        {
            IReadOnlyList<KickPrompt> list = KickPrompts;
            if (list.Count == 0) return;
            Styles.Ensure();
            float w = 560, top = 90;
            // ToArray because answering removes prompts. Prompts stack 70 px apart, 560 px wide
            // and centred.
            foreach (KickPrompt p in list.ToArray())
            {
                Rect r = new Rect((Screen.width - w) / 2f, top, w, 64);
                GUI.Box(r, "", Styles.Toast);
                GUILayout.BeginArea(new Rect(r.x + 10, r.y + 6, r.width - 20, r.height - 12));
                GUILayout.Label(p.Text + (PanelOpen ? "" : "   (" + SwConfig.PanelKeyName + " to answer)"), Styles.Small);
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                // Buttons are disabled unless the panel is open.
                GUI.enabled = PanelOpen;
                if (GUILayout.Button("Kick", Styles.Button, GUILayout.Width(90))) ApprovePrompt(p);
                if (GUILayout.Button("Ignore", Styles.Button, GUILayout.Width(90))) IgnorePrompt(p);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                GUILayout.EndArea();
                top += 70;
            }
        }

        /// Everyone removed from the lobby this session, newest first.
        public IReadOnlyList<KickedEntry> KickedThisSession => _kicked;

        private void NoteKicked(int actor, string userId, string name, string by)
        {
            // Replaces an earlier entry with the same actor or id.
            _kicked.RemoveAll(e => e.Actor == actor || !string.IsNullOrEmpty(userId) && e.UserId == userId);
            _kicked.Insert(0, new KickedEntry { Actor = actor, UserId = userId, Name = name, By = by, Time = Now });
            if (_kicked.Count > 50) _kicked.RemoveAt(_kicked.Count - 1);
        }

        public KickedEntry KickedEntryFor(PlayerRecord r)
        {
            foreach (KickedEntry e in _kicked)
                if (e.Actor == r.Actor || !string.IsNullOrEmpty(r.UserId) && e.UserId == r.UserId)
                    return e;
            // A placeholder with kicker "?", not stored.
            return new KickedEntry { Actor = r.Actor, UserId = r.UserId, Name = r.Name, By = "?", Time = Now };
        }

        public string UnkickBlockedReason(KickedEntry e)
        {
            // A client needs a host running the mod, Bypass and an untrusted target.
            if (IAmHost) return null;
            if (!HostHasMod) return "the host doesn't have Summit Watch";
            if (MyRole != SummitWatch.Core.Role.Bypass) return "only the host and shield-bypass players can unkick";
            if (!KickRules.CanUnkick(false, SummitWatch.Core.Role.Bypass, RoleOfId(e.UserId)))
                return "only the host can unkick trusted players";
            return null;
        }

        public void Unkick(KickedEntry e)
        {
            if (UnkickBlockedReason(e) != null) return;
            if (IAmHost)
            {
                DoUnkick(e, "you");
                return;
            }
            // A client sends the unkick to the master with the id as text.
            SendLobby(new SwMessage(SwKind.Unkick, e.Actor, e.UserId ?? "", 0), new[] { MasterActor });
            EvidenceLog.Line("Asked the host's Summit Watch to unkick " + e.Name);
        }

        private void DoUnkick(KickedEntry e, string by)
        {
            if (!IAmHost) return;
            // Clears containment, kick ban and rejoin history, then the game's session ban and the
            // blacklist entry.
            Uncontain(e.Actor);
            _kicks.Unkick(e.UserId, e.Actor);
            _rejoins.Forget(e.UserId);
            try
            {
                PlayerHandler handler = PlayerHandler.Instance;
                if (handler != null && !string.IsNullOrEmpty(e.UserId) &&
                    handler.m_playerSessionData.TryGetValue(e.UserId, out PlayerSessionData session))
                    session.IsBanned = false;
            }
            catch (Exception ex) { Plugin.LogOnce("Unkick", ex); }
            _kicked.Remove(e);
            if (!string.IsNullOrEmpty(e.UserId) && Bans.Remove(e.UserId))
            {
                SaveBans();
                EvidenceLog.Line($"Blacklist: removed {e.Name} (unkicked)");
            }
            string who = by == "you" ? WarningText.SanitizeName(PhotonNetwork.LocalPlayer.NickName) : by;
            SendLobby(new SwMessage(SwKind.KickNotice, e.Actor, who, (byte)KickOutcome.Unkicked), null);
            EvidenceLog.Line($"{e.Name} unkicked by {by}: they can rejoin");
            if (SwConfig.ToastsEnabled.Value) _toast.Show($"{e.Name} unkicked: they can rejoin", Now);
        }

        private void OnUnkickCommand(Photon.Realtime.Player sender, SwMessage m)
        {
            if (!IAmHost) return;
            string from = WarningText.SanitizeName(sender.NickName);
            string userId = m.Text;
            // The sender must be Bypass in the host's own list and may not unkick trusted players.
            if (OwnRoleOfPlayer(sender) != SummitWatch.Core.Role.Bypass ||
                !KickRules.CanUnkick(false, SummitWatch.Core.Role.Bypass, OwnTrust.RoleOf(userId)))
            {
                EvidenceLog.Line($"Refused an unkick from {from}: they may not unkick that player");
                return;
            }
            KickedEntry entry = null;
            foreach (KickedEntry e in _kicked)
            {
                if (e.Actor == m.Target || !string.IsNullOrEmpty(userId) && e.UserId == userId)
                {
                    entry = e;
                    break;
                }
            }
            // Unknown players get a stub entry so the unkick still goes through.
            if (entry == null)
                entry = new KickedEntry
                {
                    Actor = m.Target,
                    UserId = userId,
                    Name = WarningText.SanitizeName(PlayerOf(m.Target)?.NickName),
                    By = "?",
                };
            DoUnkick(entry, from);
        }

        private void Uncontain(int actor)
        {
            // Unmutes only when they were actually contained.
            bool contained = _kicks.IsContained(actor);
            _kicks.Unkick(null, actor);
            if (contained && Records.TryGetValue(actor, out PlayerRecord r) && r.Character != null && r.Character.data != null)
                r.Character.data.isMuted = false;
        }

        private void OnUnkickedNotice(SwMessage m)
        {
            KickedEntry entry = null;
            foreach (KickedEntry e in _kicked)
            {
                // Matches by actor only, unlike OnUnkickCommand.
                if (e.Actor == m.Target)
                {
                    entry = e;
                    break;
                }
            }
            string name = entry != null ? entry.Name
                : Records.TryGetValue(m.Target, out PlayerRecord r) ? r.Name
                : WarningText.SanitizeName(PlayerOf(m.Target)?.NickName);
            if (entry != null) _kicked.Remove(entry);
            Uncontain(m.Target);
            EvidenceLog.Line($"{name} was unkicked by {m.Text}");
            if (SwConfig.ToastsEnabled.Value) _toast.Show($"{name} was unkicked by {m.Text}", Now);
        }

        /// <summary>
        /// Shared sphere-cast buffer for FloorBelow; hits past 16 are dropped.
        /// </summary>
        private static readonly RaycastHit[] FloorHits = new RaycastHit[16];
        private static readonly List<ModSighting> NoMods = new List<ModSighting>();

        /// <summary>
        /// A spawn waiting to be judged, with the facts gathered when it appeared.
        /// </summary>
        private sealed class PendingSpawn
        {
            public double Time;
            public int Actor;
            public bool CreatorIsHost;
            public string ItemName;
            public Vector3 Position;
            public List<PhotonView> NearbyOwned;
            public List<PhotonView> NearbyAny;
            public bool SameItemNextToIt;
            public int ViewId;
            public bool IsMob;
            public bool NearestIsHost;
            public bool SettlingIn;
            public Item Item;
            public bool InFront;
            public bool ExcusedAtSpawn;
            public int NearestActor = -1;
            public float NearestDistance = float.MaxValue;
            public int BiomeRank = -1;
        }

        /// <summary>
        /// A blocked body pair and its collider pairs, restored when Until passes.
        /// </summary>
        private sealed class FlingBlock
        {
            public string Name;
            public Character Me;
            public Character Them;
            public double Until;
            public readonly List<KeyValuePair<Collider, Collider>> Pairs = new List<KeyValuePair<Collider, Collider>>();
        }

        /// <summary>
        /// A kicked player, kept for unkick.
        /// </summary>
        internal sealed class KickedEntry
        {
            public int Actor;
            public string UserId;
            public string Name;
            public string By;
            public double Time;
        }

        /// <summary>
        /// Something an item or bug can produce at a place and time.
        /// </summary>
        private struct Output
        {
            public string Name;
            public Vector3 Position;
            public double Time;
        }

        /// <summary>
        /// What Remove did: nothing, already gone, hidden here, or deleted for everyone.
        /// </summary>
        private enum Removal
        {
            None = 0,
            Gone = 1,
            Hidden = 2,
            Deleted = 3,
        }
    }
}
