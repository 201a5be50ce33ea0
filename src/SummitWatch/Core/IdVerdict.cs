namespace SummitWatch.Core
{
    public enum IdVerdict
    {
        Unknown,   // needs a fresh in-game reference fingerprint
        Ok,
        Duplicate  // the ID is already alive on another object
    }
}
