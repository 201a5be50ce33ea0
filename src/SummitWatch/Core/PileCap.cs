using System.Collections.Generic;

namespace SummitWatch.Core;

/// <summary>
/// Limits how many free items may sit visible in one area. Anything over
/// the limit is marked to be hidden.
/// </summary>
public static class PileCap
{
    /// <summary>
    /// distances[i] is the distance from item i to the player.
    /// Returns one flag per input, true for the ones to hide.
    /// Hides nothing when the whole pile is below the trigger, so ordinary
    /// play is never touched.
    /// </summary>
    public static bool[] Hide(IList<float> distances, int trigger, int keep)
    {
        var hide = new bool[distances.Count];
        // The trigger counts the whole list given. The caller decides what belongs to one area.
        if (distances.Count < trigger) return hide;

        var order = new int[distances.Count];
        for (int i = 0; i < order.Length; i++) order[i] = i;
        // Nearest first, so the kept items are those closest to the player. Ties between equal
        // distances have no set order.
        System.Array.Sort(order, (a, b) => distances[a].CompareTo(distances[b]));
        // A keep at or above the count hides nothing.
        for (int i = keep; i < order.Length; i++) hide[order[i]] = true;
        return hide;
    }
}
