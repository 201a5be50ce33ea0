namespace SummitWatch.Core
{
    /// <summary>Where the score puts someone. Colour and the F5 word are UI, not logic.</summary>
    public enum Band : int
    {
        /// <summary>
        /// Ordered from least to most severe, with underlying values 0 through 4.
        /// </summary>
        Clean,
        Watch,
        Likely,
        VeryLikely,
        Confirmed
    }
}
