/*
 * Draws a draggable IMGUI window for the one actor in Actor, or nothing while Actor is -1, and
 * closes itself when that actor's record disappears from Watch.Records. Each frame it reads the
 * per-frame cached score, then lays out the header, id row, action buttons, role and kick
 * controls, mod sightings, per-detector evidence and a virtualised hit list. Actions go back to
 * Watch methods; the window only keeps scroll position and the two-click confirmation state for
 * Ban and Kick. Which controls appear depends on whether the local player hosts and on the local
 * role.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SummitWatch.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace SummitWatch;

/// <summary>
/// The profile window: everything about one player -- score breakdown, detector
/// rows, live status, and the full hit log in a scrollable list.
///
/// Vertical scroll uses a fixed-height <c>BeginScrollView</c> with spacer lines.
/// </summary>
internal sealed class ProfileWindow
{
    private const float LineHeight = 22f;
    private const float ListHeight = 300f;

    /// <summary>
    /// Starts 700 px in from the right screen edge and 80 px down; GUILayout.Window writes back any
    /// drag, so the position persists between opens.
    /// </summary>
    private Rect _rect = new(Screen.width - 700f, 80f, 660f, 720f);
    /// <summary>
    /// -1 means closed; Draw returns at once.
    /// </summary>
    public int Actor { get; private set; } = -1;
    private Vector2 _scroll;
    /// <summary>
    /// Two-click confirmation: the armed actor plus a deadline; only one actor can be armed per
    /// action at a time.
    /// </summary>
    private int _confirmKick = -1;
    private int _confirmBan = -1;
    private double _confirmBanUntil;
    private double _confirmKickUntil;

    public void Open(int actor)
    {
        // Scroll resets only when switching to a different player, so reopening the same profile
        // keeps its place.
        if (Actor != actor)
        {
            _scroll = Vector2.zero;
        }
        Actor = actor;
    }

    public void Close() => Actor = -1;

    public void Draw(Watch w)
    {
        if (Actor < 0)
        {
            return;
        }
        // The record was removed, for example when the player left, so the window closes rather
        // than showing stale data.
        if (!w.Records.TryGetValue(Actor, out PlayerRecord r))
        {
            Close();
            return;
        }
        Styles.Ensure();
        // A fixed window id keeps IMGUI's window identity stable across frames; the lambda
        // captures r from this frame.
        _rect = GUILayout.Window(1398231122, _rect, _ =>
        {
            DrawWindow(w, r);
        }, "Profile: " + r.Name, Styles.Window);
    }

    private void DrawWindow(Watch w, PlayerRecord r)
    {
        double now = Watch.Now;
        ScoreResult result = r.Evaluate(now);

        GUILayout.BeginHorizontal();
        // Saved so every coloured label below can restore the default content colour.
        Color before = GUI.contentColor;
        GUI.contentColor = Styles.BandColor(result.Band);
        GUILayout.Label(result.Confirmed
            ? "CONFIRMED cheating"
            : $"{result.Percent}%  {BandLabel(result.Band)}", Styles.Big);
        GUI.contentColor = before;
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("X", Styles.Button, GUILayout.Width(32f)))
        {
            Close();
        }
        GUILayout.EndHorizontal();
        if (result.NeedsCorroboration)
        {
            GUILayout.Label("Held at 59%: only one kind of evidence so far. A second, independent " +
                            "signal is needed to reach Likely.", Styles.Small);
        }
        if (result.ModFloor > 0)
        {
            GUILayout.Label($"Can't drop below {result.ModFloor}% while they run {result.FloorMod} " +
                            "(it doesn't fade like evidence).", Styles.Small);
        }

        GUILayout.BeginHorizontal();
        string userId = string.IsNullOrEmpty(r.UserId) ? "unknown" : r.UserId;
        GUILayout.Label("Id: " + userId, Styles.Label);
        if (!string.IsNullOrEmpty(r.UserId) && GUILayout.Button("Copy ID", Styles.Button, GUILayout.Width(80f)))
        {
            GUIUtility.systemCopyBuffer = r.UserId;
        }
        GUILayout.Label("Actor " + r.Actor, Styles.Label, GUILayout.Width(90f));
        // With no current room, photon is null and the HOST tag is skipped.
        Photon.Realtime.Player? photon = PhotonNetwork.CurrentRoom?.GetPlayer(r.Actor);
        if (photon is { IsMasterClient: true })
        {
            GUI.contentColor = Styles.BandColor(Band.Watch);
            GUILayout.Label("HOST", Styles.Header, GUILayout.Width(50f));
            GUI.contentColor = before;
        }
        GUILayout.EndHorizontal();

        GUILayout.Label($"{LiveStatus(r)}   ·   watching {Duration(now - r.WatchingSince)}   ·   " +
                        $"{r.Score.Hits.Count} offenses", Styles.Small);

        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        // Warning is only offered from the Watch band upward and for players whose role is None.
        GUI.enabled = result.Band >= Band.Watch && !r.Trusted;
        if (GUILayout.Button("Warn lobby", Styles.Button, GUILayout.Width(110f)))
        {
            Warnings.Send(r, result);
        }
        GUI.enabled = true;
        // Character is compared with != so Unity's destroyed-object check applies before data is
        // read.
        CharacterData? data = r.Character != null ? r.Character.data : null;
        if (data != null)
        {
            if (GUILayout.Button(data.isMuted ? "Unmute" : "Mute", Styles.Button, GUILayout.Width(80f)))
            {
                data.isMuted = !data.isMuted;
            }
        }
        if (GUILayout.Button("Copy report", Styles.Button, GUILayout.Width(110f)))
        {
            GUIUtility.systemCopyBuffer = ReportText.Build(
                r.Name, r.UserId, r.Actor, result, r.Score.Hits, Clock);
            EvidenceLog.Line($"Report copied for {r.Name} (actor {r.Actor})");
        }
        // Ban controls need a known id and the blacklist option; an already banned id shows Unban
        // instead.
        if (!string.IsNullOrEmpty(r.UserId) && SwConfig.BlacklistEnabled.Value)
        {
            if (w.Bans.Contains(r.UserId))
            {
                if (GUILayout.Button("Unban", Styles.Button, GUILayout.Width(80f)))
                {
                    w.Unban(r.UserId);
                }
            }
            else
            {
                // E.g. a first click at now 10 arms until 13: a second click at 12 bans, but after
                // 13 the button reads Ban again and the next click only re-arms.
                bool confirming = _confirmBan == r.Actor && now <= _confirmBanUntil;
                if (GUILayout.Button(confirming ? "Click again" : "Ban", Styles.Button, GUILayout.Width(100f)))
                {
                    if (confirming)
                    {
                        _confirmBan = -1;
                        w.Ban(r);
                    }
                    else
                    {
                        _confirmBan = r.Actor;
                        _confirmBanUntil = now + 3.0;
                    }
                }
            }
        }
        GUILayout.EndHorizontal();

        DrawRoleAndKick(w, r, now);
        // Only the host sees and can remove a flight lock.
        if (Watch.IAmHost && w.IsFlightLocked(r))
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Flight lock: pulled down on every takeoff (caught flying repeatedly).", Styles.Small);
            if (GUILayout.Button("Unlock", Styles.Button, GUILayout.Width(90f)))
            {
                w.UnlockFlight(r);
            }
            GUILayout.EndHorizontal();
        }

        // The header takes the first sighting as the worst, relying on the order ModsByCheat
        // returns.
        var sightings = w.ModsByCheat(r.Actor);
        if (sightings.Count > 0)
        {
            GUILayout.Space(6f);
            GUILayout.Label($"Mods seen ({sightings.Count}, worst {sightings[0].Cheat}% likely a cheat; from what their game sends)", Styles.Header);
            foreach (ModSighting mod in sightings)
            {
                GUILayout.Label("    " + mod.Text, Styles.Small);
            }
        }

        GUILayout.Space(8f);
        GUILayout.Label("Evidence by detector", Styles.Header);
        if (result.Confirmed)
        {
            // When confirmed, the proof hit gets its own row at full strength above the
            // per-detector rows.
            Panel.DetectorLine("Proof", DetectorIds.DisplayName(result.ProofHit!.Detector), 1f,
                Styles.BandColor(Band.Confirmed), 1,
                result.ProofHit.Reason);
        }
        foreach (DetectorScore d in result.Detectors)
        {
            string reliability = DetectorIds.Reliability(d.Detector);
            Panel.DetectorLine(reliability, DetectorIds.DisplayName(d.Detector), d.Score,
                Styles.ReliabilityColor(reliability), d.Count, d.Latest.Reason);
        }
        // The placeholder only shows when there is neither a proof row nor any detector row.
        if (!result.Confirmed && result.Detectors.Count == 0)
        {
            GUILayout.Label("      No current evidence.", Styles.Small);
        }

        GUILayout.Space(8f);
        // Hits are stored oldest first; the list below indexes from the end to show newest first.
        IReadOnlyList<Hit> hits = r.Score.Hits;
        GUILayout.Label($"All offenses ({hits.Count}, newest first)", Styles.Header);
        _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(ListHeight));
        if (hits.Count == 0)
        {
            GUILayout.Label("None.", Styles.Small);
        }
        else
        {
            // Only rows near the viewport are drawn and spacers stand in for the rest. E.g. 50
            // hits and scroll.y 110: first = 5, visible = min(45, 13 + 2) = 15, a 110 px spacer
            // above, rows 5 to 19, then (50 - 5 - 15) * 22 = 660 px below, so the total height
            // matches 50 rows. The clamp keeps visible at least 1.
            int first = Mathf.Clamp((int)(_scroll.y / LineHeight), 0, hits.Count - 1);
            int visible = Mathf.Min(hits.Count - first, (int)(ListHeight / LineHeight) + 2);
            GUILayout.Space(first * LineHeight);
            for (int i = first; i < first + visible; i++)
            {
                Hit h = hits[hits.Count - 1 - i];
                string reliability = DetectorIds.Reliability(h.Detector);
                // Each row is fixed to LineHeight so the spacer arithmetic lines up with the rows
                // drawn.
                GUILayout.BeginHorizontal(GUILayout.Height(LineHeight));
                GUILayout.Label($"{Clock(h.Time)} · {Ago(now - h.Time)}", Styles.SmallNoWrap, GUILayout.Width(150f));
                GUI.contentColor = Styles.ReliabilityColor(reliability);
                GUILayout.Label(reliability, Styles.SmallNoWrap, GUILayout.Width(56f));
                GUI.contentColor = before;
                GUILayout.Label($"{DetectorIds.DisplayName(h.Detector)}{(h.Proof ? " (PROOF)" : "")}: {h.Reason}", Styles.SmallNoWrap);
                GUILayout.EndHorizontal();
            }
            GUILayout.Space((hits.Count - first - visible) * LineHeight);
        }
        GUILayout.EndScrollView();

        // Called last so the controls drawn earlier get clicks before the rest of the window acts
        // as a drag handle.
        GUI.DragWindow();
    }

    private void DrawRoleAndKick(Watch w, PlayerRecord r, double now)
    {
        GUILayout.Space(4f);
        // Non-hosts can store a role for this id that only matters once they host.
        if (!Watch.IAmHost)
        {
            // Non-hosts can bank a pick for when they are.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Saved for when you host:", Styles.Label, GUILayout.Width(190f));
            RolePicker(w, r, w.SavedRoleOf(r.UserId));
            GUILayout.EndHorizontal();
        }

        GUILayout.BeginHorizontal();
        if (Watch.IAmHost)
        {
            GUILayout.Label("Role:", Styles.Label, GUILayout.Width(44f));
            RolePicker(w, r, r.Role);
        }
        else
        {
            // Without the mod on the host, roles are not applied in this room, so the text says so
            // instead of showing one.
            string value = w.HostHasMod
                ? Roles.Label(r.Role) + " (set by the host)"
                : "Not trusted (the host doesn't have Summit Watch)";
            GUILayout.Label("Role here: " + value, Styles.Label);
        }
        GUILayout.FlexibleSpace();
        // The host and the Bypass role get direct kick and unkick; Trusted can only request one,
        // and other roles see nothing here.
        if (Watch.IAmHost || w.MyRole == Role.Bypass)
        {
            if (w.IsContained(r.Actor))
            {
                Watch.KickedEntry? entry = w.KickedEntryFor(r);
                string? blocked = w.UnkickBlockedReason(entry);
                // A non-null reason disables the button and is shown on its own line under the
                // row.
                GUI.enabled = blocked == null;
                if (GUILayout.Button("Unkick", Styles.Button, GUILayout.Width(150f)))
                {
                    w.Unkick(entry!);
                }
                GUI.enabled = true;
                // Each branch closes the row opened before the host check before adding the reason
                // label, so the label falls below the buttons; the final else closes it too.
                GUILayout.EndHorizontal();
                if (blocked != null)
                {
                    GUILayout.Label("Unkick: " + blocked, Styles.Small);
                }
            }
            else
            {
                string? blocked = w.KickBlockedReason(r);
                // Same two-click pattern as Ban: the first click arms for 3 seconds and a second
                // click in time kicks.
                bool confirming = _confirmKick == r.Actor && now <= _confirmKickUntil;
                GUI.enabled = blocked == null;
                if (GUILayout.Button(confirming ? "Click again to kick" : "Kick",
                        Styles.Button, GUILayout.Width(150f)))
                {
                    if (confirming)
                    {
                        _confirmKick = -1;
                        w.Kick(r);
                    }
                    else
                    {
                        _confirmKick = r.Actor;
                        _confirmKickUntil = now + 3.0;
                    }
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                if (blocked != null)
                {
                    GUILayout.Label("Kick: " + blocked, Styles.Small);
                }
            }
        }
        else if (w.MyRole == Role.Trusted)
        {
            string? blocked = w.RequestBlockedReason(r, now);
            GUI.enabled = blocked == null;
            if (GUILayout.Button("Request kick", Styles.Button, GUILayout.Width(150f)))
            {
                w.RequestKick(r);
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (blocked != null)
            {
                GUILayout.Label("Request kick: " + blocked, Styles.Small);
            }
        }
        else
        {
            GUILayout.EndHorizontal();
        }
    }

    /// <summary>Role buttons; the current one is marked and disabled.</summary>
    private static void RolePicker(Watch w, PlayerRecord r, Role current)
    {
        // Roles are keyed by user id, so no buttons are shown until one is known.
        if (string.IsNullOrEmpty(r.UserId))
        {
            GUILayout.Label("no id yet", Styles.Small, GUILayout.Width(260f));
            return;
        }
        foreach (Role role in new[] { Role.None, Role.Trusted, Role.Bypass })
        {
            // The current role's button is disabled and prefixed with "> ".
            GUI.enabled = current != role;
            string label = (current == role ? "> " : "") + Roles.Label(role);
            if (GUILayout.Button(label, Styles.Button, GUILayout.Width(118f)))
            {
                w.SetRole(r, role);
            }
        }
        GUI.enabled = true;
    }

    private static string LiveStatus(PlayerRecord r)
    {
        Character? c = r.Character;
        if (c == null || c.data == null)
        {
            return "No scout right now";
        }
        // Dead takes precedence; either passed-out flag shows "Passed out".
        string state = c.data.dead ? "Dead"
            : c.data.fullyPassedOut || c.data.passedOut ? "Passed out" : "Alive";
        string near = Character.localCharacter != null
            ? $"{Vector3.Distance(Character.localCharacter.Center, c.Center):0} m away"
            : "distance unknown";
        Item? held = c.data.currentItem;
        string hands = held != null
            ? "holding " + WarningText.SanitizeName(held.gameObject.name.Replace("(Clone)", ""))
            : "empty hands";
        return $"{state}   ·   {near}   ·   {hands}";
    }

    /// <summary>
    /// Turns a Watch.Now-based time into wall-clock time by offsetting the current local time, e.g.
    /// a hit 30 s before now shows as 30 s earlier; the invariant culture fixes the format.
    /// </summary>
    private static string Clock(double hitTime)
    {
        DateTime at = DateTime.Now;
        at = at.AddSeconds(hitTime - Watch.Now);
        return at.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>Seconds into a short string. Under a minute we keep seconds.</summary>
    private static string Ago(double seconds) =>
        seconds < 60 ? $"{seconds:0}s ago"
        : seconds < 3600 ? $"{seconds / 60:0}m ago"
        : $"{seconds / 3600:0.0}h ago";

    /// <summary>How long someone has been being watched, at the same resolution as Ago.</summary>
    private static string Duration(double seconds) =>
        seconds < 60 ? $"{seconds:0}s"
        : seconds < 3600 ? $"{seconds / 60:0}m"
        : $"{seconds / 3600:0.0}h";

    /// <summary>
    /// Any band not listed, including None and Confirmed, gets the default label; the header shows
    /// its own text when confirmed.
    /// </summary>
    private static string BandLabel(Band b) => b switch
    {
        Band.Watch => "Watch",
        Band.Likely => "Likely",
        Band.VeryLikely => "Very likely",
        _ => "Clean"
    };
}
