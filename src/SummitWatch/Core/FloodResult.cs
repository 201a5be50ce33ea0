using System.Collections.Generic;

namespace SummitWatch.Core
{
    /// <summary>
    /// This is a value type, but Neutralize is a reference, so every copy shares one list.
    /// </summary>
    public struct FloodResult
    {
        public bool Flooding;
        public bool JustStarted;
        public List<int> Neutralize; // item instance ids worth the host's attention, capped
        public int Total;            // NEW item spawns seen this window
        public string TopItem;       // the most common name, if there is one
    }
}
