namespace SummitWatch.Core
{
    // Pure policy for spawn-phase enforcement. The mod part destroys or
    // refuses; this decides which signals count and how strong they must be
    public static class SpawnCleanup
    {
        // Proof-tier impossible items always go; other impossible, unnatural
        // and out-of-biome items go from Strong up, spawn hits only at Everything.
        public static bool ShouldRemove(CleanupLevel level, Hit hit)
        {
            // A null hit never removes anything.
            if (hit == null) return false;
            switch (hit.Detector)
            {
                case "ImpossibleItem":
                    if (!hit.Proof) return level >= CleanupLevel.Strong;
                    return true;
                case "UnnaturalItem":
                case "OutOfBiome":
                    return level >= CleanupLevel.Strong;
                case "ItemSpawn":
                    return level >= CleanupLevel.Everything;
                default:
                    // Unknown detector names never remove an item, so a new detector needs its own
                    // case here before it counts.
                    return false;
            }
        }

        // True when spawn requests should be refused outright.
        public static bool RefuseRequests(CleanupLevel level)
        {
            // Uses the same Strong threshold as unnatural items in ShouldRemove, so refusing and
            // removing start together.
            return level >= CleanupLevel.Strong;
        }
    }
}
