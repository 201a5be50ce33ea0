using System;
using System.Collections.Generic;
using System.Numerics;

namespace SummitWatch.Core;

/// <summary>
/// Picks the free items and free spawned objects behind a pile-up so the rest
/// can be carried off or, on a client, simply switched off. The caller only
/// offers what it owns and what may move. Pure, so it is tested on its own.
/// </summary>
public static class LagReset
{
    /// <summary>
    /// Which of the given positions lie within <paramref name="radius"/> of a
    /// crowd of at least <paramref name="trigger"/> items, keeping the
    /// <paramref name="keep"/> nearest of any one clump untouched. Positions
    /// are bucketed into cells so the test is not all-pairs.
    /// </summary>
    public static bool[] Extras(
        IList<Vector3> positions, Vector3 me, int trigger, int keep, float radius,
        IList<bool> preferRemove = null)
    {
        int n = positions.Count;
        var remove = new bool[n];
        // Nothing is removed when trigger is below 1 or there are fewer positions than the
        // trigger.
        if (n == 0 || trigger < 1 || n < trigger) return remove;
        // A negative keep acts as 0, which removes every crowded piece.
        keep = Math.Max(0, keep);
        // Cells are radius wide, so any point within radius lies in the same or an adjacent cell.
        // Comparing squared distances avoids roots.
        float r2 = radius * radius;

        // Bucket into cells of the radius, so a neighbour is in one of 27 cells.
        var grid = new Dictionary<(int, int, int), List<int>>();
        for (int i = 0; i < n; i++)
        {
            var k = Cell(positions[i], radius);
            if (!grid.TryGetValue(k, out var b)) grid[k] = b = new List<int>();
            b.Add(i);
        }

        // A piece is in a crowd when enough pieces are within the radius.
        var crowded = new List<int>();
        for (int i = 0; i < n; i++)
        {
            int c = 0;
            foreach (var j in Neighbours(grid, positions[i], radius))
                if (Vector3.DistanceSquared(positions[i], positions[j]) <= r2) c++;
            if (c >= trigger) crowded.Add(i);
        }
        if (crowded.Count == 0) return remove;

        // Those not preferred for removal first, then nearest first, so the
        // kept ones are the ones closest to the player.
        crowded.Sort((a, b) =>
        {
            // When given, preferRemove must have an entry for every position.
            bool ra = preferRemove != null && preferRemove[a];
            bool rb = preferRemove != null && preferRemove[b];
            // Pieces preferred for removal sort last, so they are the last to be kept.
            if (ra != rb) return ra ? 1 : -1;
            return Vector3.DistanceSquared(positions[a], me)
                .CompareTo(Vector3.DistanceSquared(positions[b], me));
        });

        var kept = new List<int>();
        foreach (var i in crowded)
        {
            int near = 0;
            foreach (var j in kept)
                if (Vector3.DistanceSquared(positions[i], positions[j]) <= r2) { near++; if (near >= keep) break; }
            if (near < keep) kept.Add(i);
            else remove[i] = true;
        }
        return remove;
    }

    /// <summary>
    /// Floor rather than truncation, so -0.5 and 0.5 fall in cells -1 and 0 instead of sharing cell
    /// 0.
    /// </summary>
    private static (int, int, int) Cell(Vector3 p, float size)
        => ((int)MathF.Floor(p.X / size), (int)MathF.Floor(p.Y / size), (int)MathF.Floor(p.Z / size));

    private static IEnumerable<int> Neighbours(Dictionary<(int, int, int), List<int>> grid, Vector3 p, float size)
    {
        var (cx, cy, cz) = Cell(p, size);
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        for (int dz = -1; dz <= 1; dz++)
            if (grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var b))
                foreach (var i in b) yield return i;
    }

    /// <summary>One line saying what was done and for whom.</summary>
    public static string Summary(bool host, int items, int objects, int rpcPlayers)
    {
        var parts = new List<string>();
        string verb = host ? "removed for everyone" : "switched off on your screen";
        if (items + objects == 0)
            parts.Add("no piles found");
        else
        {
            var bits = new List<string>();
            if (items > 0) bits.Add(items == 1 ? "1 piled-up item" : $"{items} piled-up items");
            if (objects > 0) bits.Add(objects == 1 ? "1 spawned object" : $"{objects} spawned objects");
            parts.Add(string.Join(" and ", bits) + " " + verb);
        }
        if (rpcPlayers > 0)
            parts.Add($"saved messages of {rpcPlayers} suspected cheater{(rpcPlayers == 1 ? "" : "s")} cleared");
        parts.Add("memory freed");
        return "Cleared lag: " + string.Join("; ", parts);
    }
}
