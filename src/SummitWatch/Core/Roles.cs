/*
 * Holds the moderation rules and bookkeeping around kicks: role labels, permission checks for
 * kicking, requesting, approving and undoing, a trust table with its text format, a host-liveness
 * gate on that table, a small queue of kick prompts, a tracker for kicked players and room rule
 * bit flags. HostTrust.Accept parses a payload into a TrustList, and its RoleOf yields roles only
 * while the same host keeps sending. KickTracker follows a kick from its grace period into
 * containment until the player leaves or is unkicked.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SummitWatch.Core
{
    public static class Roles
    {
        /// <summary>
        /// Any value other than Bypass or Trusted, None included, is labelled "Not trusted".
        /// </summary>
        public static string Label(Role r)
        {
            return r == Role.Bypass ? "Shield bypass" : (r == Role.Trusted ? "Trusted" : "Not trusted");
        }
    }
    public static class KickRules
    {
        public static bool CanKickDirect(bool actorIsHost, Role actorRole, bool targetIsHost, Role targetRole)
        {
            // The host is never a target, and this check runs first, so it wins over actorIsHost;
            // after that a host actor may kick anyone, while a Bypass actor may kick only players
            // with no role.
            if (targetIsHost) return false;
            if (actorIsHost) return true;
            return actorRole == Role.Bypass && targetRole == Role.None;
        }
        public static bool CanRequest(Role actorRole, bool targetIsHost, Role targetRole)
        {
            // Only Trusted actors may request, and only against non-host players without a role;
            // host and Bypass actors always get false here.
            return actorRole == Role.Trusted && !targetIsHost && targetRole == Role.None;
        }
        public static bool CanApprove(bool isHost, Role role) { return isHost || role == Role.Bypass; }
        public static bool CanUnkick(bool actorIsHost, Role actorRole, Role targetRole)
        {
            // Unlike a direct kick there is no host-target check: the host can undo any kick, and
            // a Bypass actor only kicks of players with no role.
            return actorIsHost || (actorRole == Role.Bypass && targetRole == Role.None);
        }
    }

    // Host-published trusted-mod table: roles by stable id, display names kept
    // for notices. Serialized entries joined with ';' and
    // 'id|role|name'. Ids and names are character-whitelisted so the payload
    // can never corrupt the separators.
    public sealed class TrustList
    {
        public const int MaxEntries = 200;
        private const int MaxIdLength = 64;
        private const int MaxNameLength = 32;
        public sealed class Entry
        {
            public string Id;
            public string Name;
            public Role Role;
        }
        private readonly List<Entry> _entries = new List<Entry>();
        public int Count { get { return _entries.Count; } }
        public IReadOnlyList<Entry> Entries { get { return _entries; } }
        public Role RoleOf(string id)
        {
            Entry e = Find(id);
            return e == null ? Role.None : e.Role;
        }
        public string NameOf(string id)
        {
            Entry e = Find(id);
            return e == null ? null : e.Name;
        }

        // role None or an invalid role removes the entry.
        public void Set(string id, string name, Role role)
        {
            // An invalid id is ignored outright, so it can neither add an entry nor remove one.
            if (!ValidId(id)) return;
            Entry e = Find(id);
            // Enum.IsDefined also catches numbers cast into Role that have no named member, and
            // treats them like None.
            if (role == Role.None || !Enum.IsDefined(typeof(Role), role))
            {
                if (e != null) _entries.Remove(e);
                return;
            }
            if (e == null)
            {
                // New ids are silently dropped once 200 entries are held, while updates and
                // removals of existing ids still go through.
                if (_entries.Count >= MaxEntries) return;
                e = new Entry { Id = id };
                _entries.Add(e);
            }
            // An existing entry gets both name and role replaced, so a later Set for the same id
            // wins, and the stored name is always the cleaned one.
            e.Name = CleanName(name);
            e.Role = role;
        }
        public string Serialize()
        {
            var sb = new StringBuilder();
            foreach (Entry e in _entries)
            {
                if (sb.Length > 0) sb.Append(';');
                // Each entry is written as id|n|name, where n is the role's integer value; ValidId
                // and CleanName keep ';' and '|' out of ids and names, so Parse can split without
                // escaping.
                sb.Append(e.Id).Append('|').Append((int)e.Role).Append('|').Append(e.Name);
            }
            return sb.ToString();
        }

        // Malformed entries drop cleanly, others survive.
        public static TrustList Parse(string text)
        {
            var list = new TrustList();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (string raw in text.Split(';'))
            {
                string[] parts = raw.Split('|');
                int role;
                // An entry needs exactly three parts and a numeric role; only the Trusted and
                // Bypass numbers pass, so a None entry in the text cannot delete anything.
                if (parts.Length != 3 || !int.TryParse(parts[1], out role)) continue;
                if (role != (int)Role.Trusted && role != (int)Role.Bypass) continue;
                // Set applies the id check, the cap and name cleaning, so for a repeated id the
                // last occurrence wins.
                list.Set(parts[0], parts[2], (Role)role);
            }
            return list;
        }

        // legacy migration: a legacy whitelist name claims the given id while
        // that id holds no entry. Converted names leave the caller's legacy list.
        public bool AdoptLegacy(IList<string> legacyNames, string name, string id)
        {
            // Refuses when the id already holds any entry, so an existing role is never
            // overwritten or lowered to Trusted.
            if (legacyNames == null || name == null || !ValidId(id) || Find(id) != null) return false;
            for (int i = 0; i < legacyNames.Count; i++)
            {
                // Names match ignoring case; only the first match leaves the caller's list, and
                // the id is added as Trusted under that name.
                if (!string.Equals(legacyNames[i], name, StringComparison.OrdinalIgnoreCase)) continue;
                legacyNames.RemoveAt(i);
                Set(id, name, Role.Trusted);
                return true;
            }
            return false;
        }
        private Entry Find(string id)
        {
            if (id == null) return null;
            foreach (Entry e in _entries)
                if (e.Id == id) return e;
            return null;
        }
        private static bool ValidId(string id)
        {
            // Accepts 1 to 64 characters from ASCII letters and digits plus '-', '_', ':' and '.';
            // "ab-1:x" passes, while an id with a space, '|' or ';' fails.
            if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength) return false;
            foreach (char c in id)
            {
                // non-ASCII lookalikes stay out of the list
                if ((char.IsLetterOrDigit(c) && c < 128) || c == '-' || c == '_' || c == ':' || c == '.')
                    continue;
                return false;
            }
            return true;
        }
        private static string CleanName(string name)
        {
            var sb = new StringBuilder();
            bool pendingSpace = false;
            string raw = name ?? "";
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == ';' || c == '|' || c == '<' || c == '>' || c == '\\'
                    || char.IsControl(c) || char.IsWhiteSpace(c))
                {
                    // A run of dropped characters becomes one space, but only between kept
                    // characters, so leading and trailing runs vanish; e.g. "  Bob;|x " becomes
                    // "Bob x".
                    pendingSpace = sb.Length > 0;
                    continue;
                }
                if (pendingSpace) sb.Append(' ');
                pendingSpace = false;
                sb.Append(c);
                // A space is only added right before a kept character, so the result never ends in
                // a space; input with nothing kept becomes "Unknown scout".
                if (sb.Length >= MaxNameLength) break;
            }
            return sb.Length > 0 ? sb.ToString() : "Unknown scout";
        }
    }

    // Host-side trusted list. Cached entries only count while the host shows
    // life, otherwise a stored list could outlive its mod forever.
    public sealed class HostTrust
    {
        public const double SilenceSeconds = 45;
        private TrustList _list = new TrustList();
        private int _from = int.MinValue;
        private double _at = double.NegativeInfinity;
        public bool Accept(int senderActor, int masterActor, string payload, double now)
        {
            // Only the current master actor's payload is taken, and each one replaces the whole
            // list, so an empty payload clears every role.
            if (senderActor != masterActor) return false;
            _list = TrustList.Parse(payload);
            _from = senderActor;
            _at = now;
            return true;
        }
        public bool HostHasMod(int masterActor, double now)
        {
            // Sender and freshness must both match: a list accepted at t=100 still counts at t=145
            // and lapses after that. When the master actor changes, the old list stops counting at
            // once, and the initial negative-infinity time keeps this false until the first
            // Accept.
            return _from == masterActor && now - _at <= SilenceSeconds;
        }
        // roles count only while the current host has sent a list recently
        public Role RoleOf(string id, int masterActor, double now)
        {
            return HostHasMod(masterActor, now) ? _list.RoleOf(id) : Role.None;
        }

        // disconnect clears the confirmation state so a reconnect must re-prove it
        public void Clear()
        {
            _list = new TrustList();
            _from = int.MinValue;
            _at = double.NegativeInfinity;
        }
    }

    public sealed class KickPrompt
    {
        public readonly int RequesterActor;
        public readonly int TargetActor;
        public readonly string Text;
        public readonly double Time;
        public KickPrompt(int requesterActor, int targetActor, string text, double time)
        {
            RequesterActor = requesterActor;
            TargetActor = targetActor;
            Text = text;
            Time = time;
        }
    }
    public sealed class PromptQueue
    {
        public const int Max = 3;
        public const double Lifetime = 60;
        private readonly List<KickPrompt> _items = new List<KickPrompt>();
        public IReadOnlyList<KickPrompt> Items { get { return _items; } }
        public bool Add(KickPrompt p)
        {
            // At most 3 prompts and at most one per target; a second request for the same target
            // is refused with false rather than replacing the first.
            if (_items.Count >= Max || _items.Exists(x => x.TargetActor == p.TargetActor)) return false;
            _items.Add(p);
            return true;
        }
        /// <summary>
        /// Removes only prompts strictly older than 60 seconds; one exactly 60 seconds old survives
        /// this call.
        /// </summary>
        public void Expire(double now) { _items.RemoveAll(p => now - p.Time > Lifetime); }
        public void Remove(int targetActor) { _items.RemoveAll(p => p.TargetActor == targetActor); }
        public void Clear() { _items.Clear(); }
    }

    // Tracks kicked players: a grace period, then ignore-based containment,
    // plus a rejoin list by user id. Official server membership is not altered.
    public sealed class KickTracker
    {
        private readonly double _grace;
        private readonly Dictionary<int, double> _pending = new Dictionary<int, double>();
        private readonly HashSet<string> _banned = new HashSet<string>();
        private readonly HashSet<int> _contained = new HashSet<int>();
        public KickTracker(double graceSeconds = 5) { _grace = graceSeconds; }

        // userId goes on the rejoin-ignore list; null or empty skips it.
        // A repeat keeps the first kick time.
        public void Kicked(int actor, string userId, double now)
        {
            // Only the first kick time is kept, so repeat kicks do not extend the grace period,
            // but the user id is still added.
            if (!_pending.ContainsKey(actor)) _pending[actor] = now;
            if (!string.IsNullOrEmpty(userId)) _banned.Add(userId);
        }

        // Old targets still here after the grace period need containment.
        public List<int> Ignored(double now, Func<int, bool> stillHere)
        {
            // Due actors are collected first and moved afterwards, because removing from _pending
            // while enumerating it would throw. An actor kicked at t=10 with a 5 second grace is
            // due from t=15. An actor past grace that stillHere rejects stays pending until Left.
            var due = new List<int>();
            foreach (var kv in _pending)
                if (now - kv.Value >= _grace && stillHere(kv.Key)) due.Add(kv.Key);
            foreach (int a in due)
            {
                _pending.Remove(a);
                _contained.Add(a);
            }
            return due;
        }
        public void Left(int actor)
        {
            // Clears the actor's pending and containment state but keeps its user id, so IsBanned
            // still reports it afterwards.
            _pending.Remove(actor);
            _contained.Remove(actor);
        }

        // containment is established immediately
        public void Contain(int actor) { _contained.Add(actor); }

        // explicit removal: containment, pending grace and the rejoin entry all go
        public void Unkick(string userId, int actor)
        {
            if (!string.IsNullOrEmpty(userId)) _banned.Remove(userId);
            _pending.Remove(actor);
            _contained.Remove(actor);
        }
        public bool IsContained(int actor) { return _contained.Contains(actor); }
        public bool IsPending(int actor) { return _pending.ContainsKey(actor); }
        public bool IsBanned(string userId) { return !string.IsNullOrEmpty(userId) && _banned.Contains(userId); }
        public void Clear()
        {
            _pending.Clear();
            _banned.Clear();
            _contained.Clear();
        }
    }

    // room rule flags
    public static class LobbyRuleFlags
    {
        public const byte NoKicking = 1;
        public const byte ApproveModKicks = 2;
        public static byte Make(bool noKicking, bool approveModKicks)
        {
            // Combines the two bits, e.g. both true gives 3 and only approveModKicks gives 2.
            return (byte)((noKicking ? NoKicking : 0) | (approveModKicks ? ApproveModKicks : 0));
        }

        // true when the room policy flag is present.
        public static bool Has(byte rules, byte flag) { return (rules & flag) != 0; }
    }
}
