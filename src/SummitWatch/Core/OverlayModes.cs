using System.Collections.Generic;
using System.Text;

namespace SummitWatch.Core
{
    /// <summary>
    /// Next sends Full, and any value but Mini and Off, to Off.
    /// </summary>
    public static class OverlayModes
    {
        /// <summary>The cycle a click walks: Mini, then Full, then Off, then
        /// Mini again.</summary>
        public static OverlayMode Next(OverlayMode m)
            => m == OverlayMode.Mini ? OverlayMode.Full
             : m == OverlayMode.Off ? OverlayMode.Mini : OverlayMode.Off;
    }

    /// <summary>
    /// One line in the small box under the timer.
    /// </summary>
    public static class MiniLine
    {
        public static string Name(string name, int max)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Trailing spaces are trimmed before the ellipsis, so the result can be up to max+1
            // characters: "Climber Two" at 8 gives "Climber…". A negative max throws.
            return name.Length <= max ? name : name.Substring(0, max).TrimEnd() + "…";
        }

        /// <summary>The number and the role, each on a room board and an audit
        /// row the same, so it is not written twice.</summary>
        public static string Value(ScoreResult res, Role role, bool ignoredKick, bool flightLocked = false, bool jailed = false)
        {
            // A confirmed result shows no percent at all.
            StringBuilder sb = new StringBuilder(res.Confirmed ? "CONFIRMED" : res.Percent + "%");
            // Trusted and Bypass exclude each other here, and other roles add nothing.
            if (role == Role.Trusted) sb.Append(" · trusted");
            else if (role == Role.Bypass) sb.Append(" · bypass");
            if (ignoredKick) sb.Append(" · ignored kick");
            if (flightLocked) sb.Append(" · flight lock");
            return sb.ToString();
        }

        /// <summary>Modifiers first, the key last, "Alt+F7" - how the bindings read.</summary>
        public static string KeyName(string mainKey, IEnumerable<string> modifiers)
        {
            List<string> parts = new List<string>();
            foreach (string m in modifiers)
            {
                // Left and right variants collapse to one name, and the Contains check keeps it
                // once: LeftControl and RightControl with Alpha7 give "Ctrl+7".
                string s = m.Replace("Left", "").Replace("Right", "");
                if (s == "Control") { s = "Ctrl"; }
                if (!parts.Contains(s)) parts.Add(s);
            }
            // Alpha7 reads as 7 and Keypad7 as Num7. Other names pass unchanged.
            string key = mainKey.StartsWith("Alpha") ? mainKey.Substring(5)
                       : mainKey.StartsWith("Keypad") ? "Num" + mainKey.Substring(6) : mainKey;
            parts.Add(key);
            return string.Join("+", parts);
        }
    }

    /// <summary>
    /// Leaving and rejoining straight away is how a mod tries to get a fresh
    /// score - earlier bad frames may roll off the window. More than a few
    /// leaves inside a couple of minutes gets the player flagged.
    /// </summary>
    public sealed class RejoinTracker
    {
        private readonly int _limit;
        private readonly double _window;
        private readonly Dictionary<string, Queue<double>> _leaves = new Dictionary<string, Queue<double>>();
        private readonly HashSet<string> _flagged = new HashSet<string>();

        public RejoinTracker(int limit = 3, double windowSeconds = 120.0)
        { _limit = limit; _window = windowSeconds; }

        /// <summary>Records a departure at time <paramref name="now"/>; true if
        /// this one is the leave that tips the player onto the list.</summary>
        public bool Left(string id, double now)
        {
            // Once flagged, further leaves are ignored until Forget.
            if (string.IsNullOrEmpty(id) || _flagged.Contains(id)) return false;
            Queue<double> q;
            if (!_leaves.TryGetValue(id, out q)) { q = new Queue<double>(); _leaves[id] = q; }
            q.Enqueue(now);
            while (q.Count > 0 && now - q.Peek() > _window) q.Dequeue();
            // Fires on the leave after the limit. With the defaults that is the fourth inside 120
            // s, and a leave exactly 120 s old still counts.
            if (q.Count <= _limit) return false;
            _flagged.Add(id);
            // The history is dropped on flagging, so after Forget the count starts from zero.
            _leaves.Remove(id);
            return true;
        }

        /// <summary>Drops the player's flag and their recorded leaves.</summary>
        public void Forget(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            _flagged.Remove(id);
            _leaves.Remove(id);
        }

        public bool IsFlagged(string id) => !string.IsNullOrEmpty(id) && _flagged.Contains(id);
        public void Clear() { _leaves.Clear(); _flagged.Clear(); }
    }
}
