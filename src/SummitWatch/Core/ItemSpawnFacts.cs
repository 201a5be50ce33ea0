/*
 * A plain value record for one item spawn: its time and name, who created it, its height, what is
 * nearby, who holds it, and catalog and biome rank facts.
 */
namespace SummitWatch.Core
{
    public struct ItemSpawnFacts
    {
        public double Time;
        public string ItemName;

        public bool CreatorIsHost;
        public float Y;
        public bool WasInInventory;
        public bool SourceNearby;
        public bool WasEquipped;
        public bool IsMob;
        public float NearestDistance;
        public bool NearestIsHost;

        public bool SettlingIn;
        public bool InFront;
        public bool InHands;
        public bool HeldByOther;

        public bool CatalogKnown;
        public bool HasNaturalSpawn;
        public bool ProducedInGame;
        public int ItemBiomeRank;
        public int CurrentBiomeRank;
    }
}
