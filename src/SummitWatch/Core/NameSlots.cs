/*
 * Picks the lowest free slot: the first false index, or -1 when none is.
 */
namespace SummitWatch.Core
{
    public static class NameSlots
    {
        public static int Pick(bool[] taken)
        {
            for (int i = 0; i < taken.Length; i++) if (!taken[i]) return i;
            return -1;      // all taken
        }
    }
}
