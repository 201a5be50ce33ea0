using System.Collections.Generic;

namespace SummitWatch.Core;

/// <summary>
/// What has happened since the last report, so a report says what happened
/// rather than what the area looks like: spawned view ids, spawn requests,
/// and how often each name put things in their hands.
/// </summary>
public sealed class SpawnLedger
{
    /// <summary>
    /// Spawned ids and requests are capped separately, so Count can reach twice Max.
    /// </summary>
    public const int Max = 1000;

    private readonly List<int> _viewIds = new();
    private readonly HashSet<int> _seen = new();
    private readonly Dictionary<string, int> _hands = new();
    /// <summary>Spawn requests made, one per carry by the name in callbackData.</summary>
    private int _requests;

    /// <summary>Everything that has happened and not yet been said.</summary>
    public int Count => _viewIds.Count + _requests;

    public void AddItem(int viewId, string name, bool intoHands, double time)
    {
        // Past the cap an item is dropped entirely, including its hand count.
        if (_viewIds.Count >= Max) return;
        // A duplicate is dropped before its hand is counted, so one object counts once.
        if (!_seen.Add(viewId)) return;             // a second Instantiate for the same thing
        _viewIds.Add(viewId);
        if (intoHands) AddHand(name);
    }

    public void AddRequest(string name)
    {
        // A request without a name is not counted at all.
        if (string.IsNullOrEmpty(name) || _requests >= Max) return;
        _requests++;
        AddHand(name);
    }

    private void AddHand(string name)
    {
        if (string.IsNullOrEmpty(name)) return;
        _hands.TryGetValue(name, out var n);
        _hands[name] = n + 1;
    }

    /// <summary>Takes what has accrued and empties the ledger for the next count.</summary>
    public Drained Drain()
    {
        var d = new Drained();
        // Copied out before clearing, so the returned lists survive the reset.
        d.ViewIds.AddRange(_viewIds);
        foreach (var kv in _hands) d.HandCounts[kv.Key] = kv.Value;
        _viewIds.Clear();
        // Clearing the seen set lets the same view id be reported again in a later report.
        _seen.Clear();
        _hands.Clear();
        _requests = 0;
        return d;
    }

    public sealed class Drained
    {
        public readonly List<int> ViewIds = new();
        /// <summary>Events per holder name, immediate requests and transfers both.</summary>
        public readonly Dictionary<string, int> HandCounts = new();
    }
}
