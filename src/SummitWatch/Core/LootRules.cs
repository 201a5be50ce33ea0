namespace SummitWatch.Core;

/// <summary>
/// Ranks loot pools and map segments from the easiest biome upwards.
/// </summary>
public static class LootRules
{
    const uint BeachFlag = 525384u;
    const uint TropicsFlag = 76548528u;
    const uint AlpineFlag = 23073280u;
    const uint CalderaFlag = 8192u;

    /// <summary>No pools=-1, Beach=0 … Caldera=3.</summary>
    public static int MinBiomeRank(uint pools)
    {
        if (pools == 0) return -1;
        // A pool in any of these bits, or a Beach bit, ranks as Beach. When pools span biomes, the
        // lowest rank wins.
        if ((pools & 4194811911u) != 0 || (pools & BeachFlag) != 0) return 0;
        if ((pools & TropicsFlag) != 0) return 1;
        if ((pools & AlpineFlag) != 0) return 2;
        // Any nonzero set that matched none of the bits above falls through to 3.
        return 3;
    }

    /// <summary>Unknown=-1, Beach=0 … Peak=5.</summary>
    public static int SegmentRank(string segment) => segment switch
    {
        "Beach" => 0, "Tropics" => 1, "Alpine" => 2,
        "Caldera" => 3, "TheKiln" => 4, "Peak" => 5,
        _ => -1
    };
}
