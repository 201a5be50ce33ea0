using System.Collections.Generic;
using System.Text;

namespace SummitWatch.Core
{
    // Players kept out permanently, keyed by their user id.
    public sealed class Blacklist
    {
        public sealed class Entry
        {
            public string Id;      // UserId; never empty
            public string Name;    // last known nickname, for the menu only
            public string Reason;  // why they were added
            public long Since;     // unix seconds, 0 if unknown
        }

        public const int Max = 1000;
        const int MaxIdLength = 64;
        const int MaxNameLength = 32;
        const int MaxReasonLength = 200;

        /// <summary>
        /// Insertion order is kept and Serialize writes entries in that order. Lookups are linear
        /// scans, and Max bounds their cost.
        /// </summary>
        readonly List<Entry> _entries = new List<Entry>();

        public IReadOnlyList<Entry> Entries { get { return _entries; } }

        public bool Contains(string id)
        {
            return Get(id) != null;
        }

        public Entry Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var e in _entries)
                if (e.Id == id) return e;
            return null;
        }

        // Updates the entry in place when the id is already listed; never grows past Max.
        public void Add(string id, string name, string reason, long since)
        {
            // Invalid ids are dropped without notice. No valid id can hold a tab or newline, so
            // each serialized line stays one entry.
            if (!ValidId(id)) return;
            var entry = Get(id);
            if (entry == null)
            {
                // At Max only new ids are refused; ids already listed still update below.
                if (_entries.Count >= Max) return;
                entry = new Entry { Id = id };
                _entries.Add(entry);
            }
            // Clean removes tabs and line breaks, which keeps the format Serialize writes intact.
            entry.Name = Clean(name, MaxNameLength, "Unknown scout");
            entry.Reason = Clean(reason, MaxReasonLength, "");
            entry.Since = since;
        }

        public bool Remove(string id)
        {
            var entry = Get(id);
            return entry != null && _entries.Remove(entry);
        }

        // One entry per line, tab-separated: id, since, name, reason.
        // Names and reasons are pre-cleaned to single-line plain text, so no escaping needed.
        public string Serialize()
        {
            var sb = new StringBuilder();
            foreach (var e in _entries)
                sb.Append(e.Id).Append('\t').Append(e.Since).Append('\t')
                  .Append(e.Name).Append('\t').Append(e.Reason).Append('\n');
            return sb.ToString();
        }

        public static Blacklist Parse(string text)
        {
            var list = new Blacklist();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                var f = line.Split('\t');
                // Skips blank lines, including the empty piece after the final newline, and lines
                // with fewer than four fields.
                if (f.Length < 4) continue;
                long since;
                if (!long.TryParse(f[1], out since)) continue;
                // Add re-validates the id and re-cleans the text. A repeated id later in the text
                // overwrites the earlier one.
                list.Add(f[0], f[2], f[3], since);
            }
            return list;
        }

        // Ids are ASCII letters, digits and separators; anything else is a damaged entry.
        static bool ValidId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength) return false;
            foreach (char c in id)
            {
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                    || c == '-' || c == '_' || c == ':' || c == '.')
                    continue;
                return false;
            }
            return true;
        }

        static string Clean(string s, int max, string fallback)
        {
            var sb = new StringBuilder();
            bool pendingSpace = false;
            foreach (char c in s ?? "")
            {
                if (char.IsControl(c) || char.IsWhiteSpace(c))
                {
                    // Runs of whitespace or control characters collapse to one space. Leading ones
                    // are dropped, and trailing ones never get written: "  a\t\nb  " -> "a b".
                    pendingSpace = sb.Length > 0;
                    continue;
                }
                if (pendingSpace) sb.Append(' ');
                pendingSpace = false;
                sb.Append(c);
                // Stops once the length reaches max; inserted spaces count toward it.
                if (sb.Length >= max) break;
            }
            // Null or all-blank input yields the fallback, for example "Unknown scout" for names.
            return sb.Length > 0 ? sb.ToString() : fallback;
        }
    }
}
