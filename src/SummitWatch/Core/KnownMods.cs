using System;
using System.Collections.Generic;
using System.Linq;

namespace SummitWatch.Core;

/// <summary>
/// Mods whose presence we can detect on a *remote* player directly from
/// outside, without loading that mod here. Each entry records what to look for
/// (an RPC name or a custom-properties key) and the public mod(s) that send it.
///
/// The format is one matcher per line:
///   kind:NAME = MOD | MOD      kind = rpc | prop
///   cheat:NAME = N             how likely that MOD is a cheat, 0 to 100
/// Empty lines and lines starting with # are skipped.
/// </summary>
public sealed class KnownMods
{
    /// <summary>
    /// Ordinal keys, so names match case-sensitively.
    /// </summary>
    private readonly Dictionary<string, string[]> _rpcs = new Dictionary<string, string[]>(StringComparer.Ordinal);
    private readonly Dictionary<string, string[]> _props = new Dictionary<string, string[]>(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _cheat = new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>The cheat chance of a mod with no cheat line of its own.</summary>
    public const int DefaultCheat = 5;

    /// <summary>The cheat chance when no mod on the list matched.</summary>
    public const int UnlistedCheat = 25;

    public int Count => _rpcs.Count + _props.Count;

    public static KnownMods Parse(string text)
    {
        var set = new KnownMods();
        if (string.IsNullOrEmpty(text)) return set;
        // Splits on '\n' only; Trim removes a trailing '\r'.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var colon = line.IndexOf(':');
            // Needs spaces around the equals sign, so "rpc:X=M" is skipped.
            var eq = line.IndexOf(" = ", StringComparison.Ordinal);
            // Also skips a line with no " = " at all, since eq is then -1.
            if (colon < 0 || eq < colon) continue;
            var kind = line.Substring(0, colon).Trim();
            // Only the first colon splits kind from name. "rpc:A:B = M" gives the name "A:B".
            var name = line.Substring(colon + 1, eq - colon - 1).Trim();
            var mods = new List<string>();
            // Empty pieces between bars are dropped, so "A | | B" gives two mods.
            foreach (var m in line.Substring(eq + 3).Split('|')) if (m.Trim().Length > 0) mods.Add(m.Trim());
            if (name.Length == 0 || mods.Count == 0) continue;

            // Keyed by mod name, as in "cheat:GorgeCamera = 50". Only the first piece is read. 150
            // is clamped to 100 and -3 to 0. A non-number is ignored without notice.
            if (kind == "cheat")
            {
                // How likely the mod named before it is a cheat, 0 to 100.
                if (int.TryParse(mods[0], out var n))
                    set._cheat[name] = Math.Max(0, Math.Min(100, n));
            }
            else if (kind == "rpc")
            {
                // A later line for the same name replaces the earlier one. Lines of any other kind
                // are ignored.
                set._rpcs[name] = mods.ToArray();
            }
            else if (kind == "prop")
            {
                set._props[name] = mods.ToArray();
            }
        }
        return set;
    }

    public bool TryRpc(string method, out string[] mods) => TryGet(_rpcs, method, out mods);
    public bool TryProperty(string key, out string[] mods) => TryGet(_props, key, out mods);

    /// <summary>How likely the mod is a cheat, 0 to 100. A mod given nothing is assumed to be <see cref="DefaultCheat"/>.</summary>
    public int CheatChance(string mod)
        => mod != null && _cheat.TryGetValue(mod, out var c) ? c : DefaultCheat;

    /// <summary>
    /// The same reading across every mod on the list that shared the signal.
    /// Averaged rather than added, so a marker shared by several mods does
    /// not count several times over.
    /// </summary>
    public int CheatChance(string[] mods)
    {
        if (mods == null || mods.Length == 0) return UnlistedCheat;
        var sum = 0;
        foreach (var m in mods) sum += CheatChance(m);
        // Mods rated 5 and 50 average 27.5, which rounds away from zero to 28.
        return (int)Math.Round((double)sum / mods.Length, MidpointRounding.AwayFromZero);
    }

    private static bool TryGet(Dictionary<string, string[]> d, string name, out string[] mods)
    {
        mods = null;
        // A null name returns false here; passing null to the dictionary would throw.
        return name != null && d.TryGetValue(name, out mods);
    }

    /// <summary>"GorgeCamera" or "one of GorgeCamera, SummitPlayerList (+3 more)" — never implies a specific mod was confirmed installed.</summary>
    public static string Describe(string[] mods)
    {
        if (mods == null || mods.Length == 0) return "an unknown mod";
        if (mods.Length == 1) return mods[0];
        // At most three names are shown. Five mods give "one of A, B, C (+2 more)".
        var shown = Math.Min(3, mods.Length);
        var head = string.Join(", ", mods, 0, shown);
        return "one of " + head + (mods.Length > shown ? $" (+{mods.Length - shown} more)" : "");
    }
}

/// <summary>
/// Something a remote player was seen sending that looks like a mod: a
/// method name or a property key matched against the list.
/// </summary>
public sealed class ModSighting
{
    public string Signal;   // the RPC name or property key as seen (the raw signal)
    public string[] Mods;   // matched mod(s); null when it matched nothing on the list
    public double Time;
    public int Cheat;       // how likely the mod, or mods, are to be a cheat, 0 to 100

    /// <summary>"GorgeCamera (5% likely a cheat; sent X)".</summary>
    public string Text
        => (Mods == null ? "an unlisted mod" : KnownMods.Describe(Mods))
           + $" ({Cheat}% likely a cheat; sent {Signal})";

    /// <summary>The mod, or the first of the mods it could be, without the percentage.</summary>
    public string Name
    {
        get
        {
            if (Mods == null) return "unlisted mod";
            // Several possible mods show the first with a question mark, so the name never reads
            // as confirmed.
            return Mods.Length == 1 ? Mods[0] : Mods[0] + "?";
        }
    }

    /// <summary>"GorgeCamera 50%".</summary>
    public string Short => $"{Name} {Cheat}%";
}
