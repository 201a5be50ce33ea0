namespace SummitWatch.Core
{
    /// <summary>Who controls this player. The enum order is the wire contract.</summary>
    public enum Role : byte
    {
        None = 0,      // may use kick requests, nothing else
        Trusted = 1,   // full command
        /// <summary>
        /// These byte values travel between peers, so new roles belong after the existing ones.
        /// </summary>
        Bypass = 2     // same command, but is never kicked
    }
}
