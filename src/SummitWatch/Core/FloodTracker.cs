using System.Collections.Generic;

namespace SummitWatch.Core;

/// <summary>
/// Notices when one cause (one member, or the free host) has placed a large
/// number of items in a short time, and names the items to neutralize.
/// Thresholds are values we picked, not official limits.
/// </summary>
public sealed class FloodTracker
{
    private sealed class Entry
    {
        public int Id;
        public string Name;
        public double Time;
    }

    private sealed class Source
    {
        public bool Flooding;
        public int Total;
        public readonly List<Entry> Recent = new();
        public double LastArrival = double.NegativeInfinity;
        public readonly Dictionary<string, int> Names = new();
    }

    private readonly Dictionary<string, Source> _sources = new();
    private readonly int _threshold;
    private readonly double _window;

    public FloodTracker(int threshold = 12, double windowSeconds = 15)
    {
        // A threshold below 2 is raised to 2, so a single item can never start a flood.
        _threshold = threshold < 2 ? 2 : threshold;
        _window = windowSeconds;
    }

    /// <summary>
    /// `isAlive` says whether an item still exists, so items that are gone
    /// no longer count towards the recent burst.
    /// </summary>
    public FloodResult Add(string source, int itemId, string itemName, double time,
        System.Func<int, bool> isAlive)
    {
        if (!_sources.TryGetValue(source, out var s))
        {
            s = new Source();
            _sources[source] = s;
        }

        // Stale or vanished items are pruned before judging, so only live items inside the window
        // count. isAlive is called for every stored entry on each Add.
        s.Recent.RemoveAll(e => time - e.Time > _window || !isAlive(e.Id));
        // LastArrival still holds the previous arrival here. It must be updated only after this
        // check.
        if (s.Flooding && time - s.LastArrival > _window)
        {
            // No new item has arrived for a full window, so this burst is
            // over and the next one should be judged from scratch.
            s.Flooding = false;
            s.Total = 0;
            s.Names.Clear();
        }
        s.LastArrival = time;
        s.Recent.Add(new Entry { Id = itemId, Name = itemName, Time = time });

        var result = new FloodResult { Neutralize = new List<int>() };
        // Once flooding, every new item from this source is neutralized, whatever the count, until
        // a full window passes with no arrival.
        if (s.Flooding)
        {
            s.Total++;
            Count(s, itemName);
            result.Neutralize.Add(itemId);
        }
        else if (s.Recent.Count >= _threshold)
        {
            s.Flooding = true;
            result.JustStarted = true;
            // The item that starts the flood is neutralized together with the whole recent burst
            // it completed, and all of them are counted.
            foreach (var e in s.Recent)
            {
                result.Neutralize.Add(e.Id);
                Count(s, e.Name);
            }
            // Total is the number of items neutralized in this burst, not every item this source
            // has placed.
            s.Total = s.Recent.Count;
        }

        result.Flooding = s.Flooding;
        result.Total = s.Total;
        result.TopItem = Top(s);
        return result;
    }

    public static Hit Evidence(string item, int count, double windowSeconds,
        double time, float weight)
    {
        return new Hit("ItemFlood", weight,
            $"flooded the area with {count} {item} in {windowSeconds:0} s",
            $"item={item} count={count}", time, false);
    }

    public void Clear() => _sources.Clear();

    private static void Count(Source s, string name)
    {
        s.Names[name] = s.Names.TryGetValue(name, out var c) ? c + 1 : 1;
    }

    private static string Top(Source s)
    {
        string best = null;
        var bestCount = 0;
        // A tie goes to whichever name the dictionary yields first. The result is null when
        // nothing has been counted.
        foreach (var kv in s.Names)
            if (kv.Value > bestCount) { bestCount = kv.Value; best = kv.Key; }
        return best;
    }
}
