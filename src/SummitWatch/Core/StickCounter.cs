using System.Collections.Generic;

namespace SummitWatch.Core
{
    // Counts how often each dynamite stick, by view id, was set off.
    public sealed class StickCounter
    {
        readonly Dictionary<int, int> _counts = new Dictionary<int, int>();

        // Records one more ignition of the stick with this view id; returns how many.
        public int Note(int viewId)
        {
            int n;
            // A missing id leaves n at 0, so the first call returns 1.
            _counts.TryGetValue(viewId, out n);
            _counts[viewId] = n + 1;
            return n + 1;
        }

        /// <summary>
        /// Counts only grow until cleared; after Clear, any id starts again at 1.
        /// </summary>
        public void Clear() { _counts.Clear(); }
    }
}
