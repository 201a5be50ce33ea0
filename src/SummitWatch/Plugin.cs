/*
 * BepInEx entry point: Awake stores the logger, initialises config, the evidence log and the
 * warning hooks, registering their teardown on Application.quitting, then applies every Harmony
 * patch in the assembly. Finally it creates a hidden GameObject that survives scene loads and
 * hosts the Watch component. LogOnce is the shared sink for swallowed exceptions and keeps repeats
 * out of the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SummitWatch.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Debug = UnityEngine.Debug;

namespace SummitWatch;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "summitwatch";
    public const string Name = "Summit Watch";
    public const string Version = "0.1.5";

    internal static ManualLogSource Log = null!;

    private Harmony? _harmony;

    private void Awake()
    {
        // Assigned first so that the initialisers called after it can already log.
        Log = Logger;
        SwConfig.Init(Config);
        EvidenceLog.Init();
        Application.quitting += EvidenceLog.Close;

        Warnings.Hook();
        Application.quitting += Warnings.Unhook;

        _harmony = new Harmony(Guid);
        _harmony.PatchAll();

        GameObject go = new("SummitWatch");
        // HideAndDontSave keeps the object out of the hierarchy and scene saves; DontDestroyOnLoad
        // keeps Watch alive across scene changes.
        go.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<Watch>();

        Log.LogInfo($"{Name} v{Version} loaded. Evidence log: {EvidenceLog.LogPath}");
    }

    /// <summary>
    /// Record a swallowed exception. Once per site+type, so a bad reflection member logs
    /// once instead of every frame.
    /// </summary>
    internal static void LogOnce(string where, Exception e)
    {
        // The key joins site and exception type, e.g. "Scan:NullReferenceException"; HashSet.Add
        // returns false for a key already present, so only the first occurrence is written. The
        // set is never cleared.
        if (Logged.Add(where + ":" + e.GetType().Name))
        {
            Log?.LogWarning(where + ": " + e);
        }
    }

    private static readonly HashSet<string> Logged = new();
}
