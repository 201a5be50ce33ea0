using System;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SummitWatch.Core;
using UnityEngine;

namespace SummitWatch.Patches
{
    // Hooks PhotonNetwork.ExecuteRpc, through which incoming RPCs run.
    // Returning false keeps Photon from running the RPC locally.
    [HarmonyPatch]
    static class RpcSpy
    {
        /// <summary>
        /// Keys into the RPC data table; they must match the layout Photon sends.
        /// </summary>
        const byte KeyViewId = 0;
        const byte KeyTimestamp = 2;
        const byte KeyMethodName = 3;
        const byte KeyParams = 4;
        const byte KeyShortcut = 5;

        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(PhotonNetwork), "ExecuteRpc");
        }

        static bool Prefix(Hashtable rpcData, Photon.Realtime.Player sender)
        {
            try
            {
                var watch = Watch.Instance;
                // Local, null and headless RPCs pass through untouched.
                if (watch == null || rpcData == null || sender == null || sender.IsLocal) return true;

                // RPCs from contained players are dropped unless running passively.
                if (watch.IsContained(sender.ActorNumber) && !SwConfig.Passive) return false;

                // Without a view id there is nothing to resolve, so the RPC runs.
                if (!(rpcData[KeyViewId] is int viewId)) return true;

                string method = null;
                // A shortcut is an index into RpcList. Only RPCs sent by name reach NoteNamedRpc.
                if (rpcData[KeyShortcut] is byte shortcut)
                {
                    var names = PhotonNetwork.PhotonServerSettings.RpcList;
                    // An out-of-range shortcut is passed on unchecked.
                    if (shortcut >= names.Count) return true;
                    method = names[shortcut];
                }
                else
                {
                    method = rpcData[KeyMethodName] as string;

                    watch.NoteNamedRpc(sender, method);
                }
                if (method == null || !RpcMethods.IsWatched(method)) return true;

                // An RPC arriving more than 5s late is stale; spawn-in-hand, grab
                // and kick RPCs are never treated as stale.
                bool stale = !(method == "RPC_SpawnItemInHandMaster" || method == "InstantiateAndGrabRPC" || method == "RPC_GetKicked")
                    && rpcData[KeyTimestamp] is int ts
                    && NetRules.IsStale(PhotonNetwork.ServerTimestamp, ts, 5000);
                // Stale RPCs skip the checks unless the method is shielded. Shielded ones reach
                // OnRpc with stale set.
                if (stale && !RpcMethods.Shielded(method)) return true;

                var view = PhotonNetwork.GetPhotonView(viewId);
                // An unknown view passes through.
                if (view == null) return true;

                // OnRpc returning true blocks the RPC.
                return !watch.OnRpc(sender, view, method, rpcData[KeyParams] as object[], stale);
            }
            catch (Exception ex) { Plugin.LogOnce("RpcSpy", ex); }
            // Any exception lets the RPC run.
            return true;
        }
    }

    // Items are created by PhotonNetwork.NetworkInstantiate, so the creator here
    // is the one who spawned it.
    [HarmonyPatch]
    static class SpawnSpy
    {
        const byte KeyPrefab = 0;
        const byte KeyTimestamp = 6;

        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(PhotonNetwork), "NetworkInstantiate",
                new[] { typeof(Hashtable), typeof(Photon.Realtime.Player) });
        }

        /// <summary>
        /// A postfix, so the spawned object already exists in __result.
        /// </summary>
        static void Postfix(Hashtable networkEvent, Photon.Realtime.Player creator, GameObject __result)
        {
            try
            {
                var watch = Watch.Instance;
                if (watch == null || __result == null || creator == null || networkEvent == null) return;

                // A spawn arriving more than 5s late is ignored.
                if (networkEvent[KeyTimestamp] is int stamp
                    && NetRules.IsStale(PhotonNetwork.ServerTimestamp, stamp, 5000))
                    return;

                // Remembered for every creator; only remote spawns are checked.
                var item = __result.GetComponent<Item>();
                // Spawns without an Item component are ignored.
                if (item == null) return;
                // Noted before the local check, so the player's own spawns are remembered too.
                watch.NoteSpawnedItem(item, creator);
                if (creator.IsLocal) return;
                // The prefab name may be null when the key is missing or not a string.
                watch.OnItemSpawned(creator, item, networkEvent[KeyPrefab] as string);
            }
            catch (Exception ex) { Plugin.LogOnce("SpawnSpy", ex); }
        }
    }

    // Passes every received character sync sample to the watch.
    [HarmonyPatch(typeof(CharacterSyncer), "OnDataReceived")]
    static class SyncPatch
    {
        static void Postfix(CharacterSyncer __instance, CharacterSyncData data)
        {
            try
            {
                var watch = Watch.Instance;
                if (watch == null) return;
                // OnSample receives null when the syncer has no Character component.
                watch.OnSample(__instance.GetComponent<Character>(), data);
            }
            catch (Exception ex) { Plugin.LogOnce("SyncPatch", ex); }
        }
    }
}
