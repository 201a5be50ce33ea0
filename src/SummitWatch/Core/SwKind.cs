namespace SummitWatch.Core
{
    /// <summary>Every Summit Watch message. The external set is public and never changes.</summary>
    public enum SwKind : byte
    {
        /// <summary>
        /// Numbering starts at 1, so a zero byte never names a valid kind.
        /// </summary>
        TrustList = 1,
        KickRequest = 2,
        KickCommand = 3,
        KickNotice = 4,
        Rescue = 5,
        LobbyRules = 6,
        Unkick = 7,
        Prison = 8
    }
}
