namespace SummitWatch.Core;

/// <summary>
/// Interprets a player's reported identity. A missing one is unknown, and
/// one that copies an earlier player's is a duplicate. A copied identity
/// is evidence, not proof.
/// </summary>
public static class IdCheck
{
    public static IdVerdict Classify(string userId, bool copiesAnEarlierPlayer)
    {
        // A missing identity comes first: null or empty is Unknown even when it was marked as a
        // copy.
        if (string.IsNullOrEmpty(userId)) return IdVerdict.Unknown;
        return copiesAnEarlierPlayer ? IdVerdict.Duplicate : IdVerdict.Ok;
    }
}
