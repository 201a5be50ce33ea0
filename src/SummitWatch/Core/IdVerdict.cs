namespace SummitWatch.Core
{
    /// <summary>
    /// Unknown is zero, so a default verdict reads as unreported.
    /// </summary>
    public enum IdVerdict
    {
        Unknown,   // no user id reported
        Ok,
        Duplicate  // the ID is already alive on another object
    }
}
