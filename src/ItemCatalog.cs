using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Peak;
using Zorro.Core;
using SummitWatch.Core;

namespace SummitWatch;

// Item metadata snapshotted from ItemDatabase the first time it is looked up.
internal static class ItemCatalog
{
    // Item names that objects in the current scene can produce; filled by ScanScene.
    private static readonly HashSet<string> SceneProduced = new();
    /// <summary>
    /// Build is retried on every lookup until the database has items.
    /// </summary>
    private static Dictionary<string, Entry> _items; // null until built from ItemDatabase

    internal sealed class Entry
    {
        public uint Pools;
        public bool Produced;
    }

    public static bool TryGet(string name, out Entry entry, out bool producedInScene)
    {
        entry = null;
        // Scene membership is answered even when the catalog cannot be built.
        producedInScene = SceneProduced.Contains(name);
        if (_items == null) Build();
        return _items != null && _items.TryGetValue(name, out entry);
    }

    private static void Build()
    {
        try
        {
            var db = SingletonAsset<ItemDatabase>.Instance;
            if (db == null || db.itemLookup == null || db.itemLookup.Count == 0) return;
            var built = new Dictionary<string, Entry>();
            foreach (var item in db.itemLookup.Values)
            {
                if (item == null) continue;
                var loot = item.GetComponent<LootData>();
                // Entries are keyed by GameObject name, so with duplicate names the last item
                // wins. Pools is 0 without LootData.
                built[item.gameObject.name] = new Entry{ Pools = loot != null ? (uint)loot.spawnLocations : 0 };
            }
            // Items referenced anywhere in another item's hierarchy count as produced by using that item.
            foreach (var item in db.itemLookup.Values)
            {
                if (item == null) continue;
                var outputs = new HashSet<string>();
                foreach (var c in item.GetComponentsInChildren<MonoBehaviour>(true)) Collect(c, outputs, 0);
                // An item that references itself does not mark itself as produced.
                outputs.Remove(item.gameObject.name);
                foreach (var o in outputs)
                    if (built.TryGetValue(o, out var entry)) entry.Produced = true;
            }
            _items = built;
            Plugin.Log.LogInfo($"Item catalog: {built.Count} items");
        }
        catch (System.Exception e) { Plugin.LogOnce("ItemCatalog.Build", e); }
    }

    // Collects the names of items that spawners and other objects in the scene can produce.
    public static void ScanScene()
    {
        try
        {
            // The set is cleared first so items from a previous scene do not linger.
            SceneProduced.Clear();
            foreach (var t in new[] { typeof(Spawner), typeof(SingleItemSpawner), typeof(Breakable), typeof(CloudFungus), typeof(SpawnList) })
                foreach (var o in Object.FindObjectsByType(t, FindObjectsSortMode.None)) Collect(o, SceneProduced, 0);
            // Inactive FakeItem objects are included as well.
            foreach (var o in Object.FindObjectsByType<FakeItem>(FindObjectsInactive.Include, FindObjectsSortMode.None)) Collect(o, SceneProduced, 0);
            // FindObjectsOfTypeAll also finds loaded assets that are not part of the scene.
            foreach (var t in new[] { typeof(Bugfix), typeof(ScoutStatue), typeof(GuidebookPageCollection) })
                foreach (var o in Resources.FindObjectsOfTypeAll(t)) Collect(o, SceneProduced, 0);
        }
        catch (System.Exception e) { Plugin.LogOnce("ItemCatalog.ScanScene", e); }
    }

    // Walks instance fields up the MonoBehaviour hierarchy; primitives, enums and strings cannot reference items.
    private static void Collect(object o, HashSet<string> into, int depth)
    {
        // Depth is capped at 3 to bound the walk and stop reference cycles.
        if (o == null || depth > 3) return;
        foreach (var f in Fields(o.GetType()))
        {
            object value;
            try { value = f.GetValue(o); } catch { continue; }
            AddRef(value, into, depth);
        }
    }

    private static void AddRef(object v, HashSet<string> into, int depth)
    {
        if (v == null) return;
        // The second null check uses Unity's overloaded comparison, which catches destroyed
        // objects that still pass the type test.
        if (v is Item item) { if (item != null) into.Add(item.gameObject.name); return; }
        if (v is GameObject go) { if (go != null && go.GetComponent<Item>() != null) into.Add(go.name); return; }
        // Other Unity objects are not followed.
        if (v is Object) return;
        if (v is string) return;
        // Each level of collection nesting costs one level of depth.
        if (v is System.Collections.IEnumerable many)
        {
            if (depth <= 3)
                try { foreach (var e in many) AddRef(e, into, depth + 1); } catch { }
            return;
        }
        // Plain class instances are walked; value-typed fields were already filtered out in
        // Fields.
        if (v.GetType().IsClass) Collect(v, into, depth + 1);
    }

    private static readonly Dictionary<System.Type, FieldInfo[]> FieldCache = new();

    private static FieldInfo[] Fields(System.Type t)
    {
        if (FieldCache.TryGetValue(t, out var all)) return all;
        var list = new List<FieldInfo>();
        // The walk stops at MonoBehaviour, so only fields declared on derived types are read.
        for (var tt = t; tt != null && tt != typeof(MonoBehaviour) && tt != typeof(object); tt = tt.BaseType)
            foreach (var f in tt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var ft = f.FieldType;
                // Structs are skipped as well, so item references held inside value types are
                // never found.
                if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string) || ft.IsPointer || ft.IsValueType) continue;
                list.Add(f);
            }
        var result = list.ToArray();
        // Results are cached per type for the rest of the session.
        FieldCache[t] = result;
        return result;
    }
}
