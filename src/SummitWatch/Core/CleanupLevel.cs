namespace SummitWatch.Core
{
    /// <summary>What rescue is allowed to undo. It never undoes a verdict or a kick.</summary>
    public enum CleanupLevel
    {
        /// <summary>
        /// Each level widens the one before, ordered from narrowest to widest.
        /// </summary>
        Proof,    // only what the evidence names
        Strong,   // also the spawns from the exact burst that produced it
        Everything // the player's whole session, except items still in their hands or pack
    }
}
