/*
 * Draws two IMGUI views of the player records that Watch keeps. The first is a small box pinned to
 * a screen corner, listing the top-scored players. The second is a draggable window with one row
 * per player, host controls, trusted players, kicked players and the blacklist. Both evaluate each
 * record at the current time and sort confirmed players first, then by percent, so the two views
 * show the same order. The overlay caches its lines and rebuilds them at most twice a second,
 * while the window rebuilds its rows on every GUI event. Most buttons forward their action to
 * Watch or its sub-objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ExitGames.Client.Photon;
using Unity.Mathematics;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using TMPro;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;
using SummitWatch.Core;

namespace SummitWatch
{
    /// <summary>Non-interactive, text only, capped.</summary>
    internal sealed class MiniOverlay
    {
        /// <summary>
        /// Width is the fixed box width; LineHeight is the height of each text row; Pad is both the
        /// inner margin and half the gap kept from the screen edge.
        /// </summary>
        private const float Width = 300f, LineHeight = 20f, Pad = 8f;
        private struct Line { public string Name, Value; public Color Color; }
        private readonly List<Line> _lines = new List<Line>();
        /// <summary>
        /// Number of records left out by the line cap, drawn as a final "+N more" row.
        /// </summary>
        private int _more;
        /// <summary>
        /// Time after which the next Draw rebuilds the lines; it starts at zero, so the first Draw
        /// always refreshes.
        /// </summary>
        private double _nextRefresh;
        /// <summary>
        /// Starts at -1, a value Clamp01 can never return, so the first opacity read never counts
        /// as unchanged.
        /// </summary>
        private float _opacity = -1f;
        private GUIStyle _name, _value, _back;

        public void Draw(Watch w, double now)
        {
            // Throttles Refresh to once every 0.5 s; between refreshes the cached lines are
            // redrawn each frame, so scores can lag by up to half a second.
            if (now >= _nextRefresh) { _nextRefresh = now + 0.5; Refresh(w, now); }
            EnsureStyles();

            // Counts at least one row so the "No other scouts" placeholder has room, plus one for
            // the "+N more" row. Example: 3 lines and 2 hidden gives rows 4 and height 16 + 20 * 5
            // = 116.
            int rows = Mathf.Max(1, _lines.Count) + (_more > 0 ? 1 : 0);
            float height = 16f + LineHeight * (rows + 1);   // header + rows
            // Left corners sit 16 px from the left edge; every other value goes to the right edge.
            // For example, on a 1920-wide screen x = 1920 - 300 - 16 = 1604.
            float x = (SwConfig.OverlayCornerSetting.Value) switch
            {
                OverlayCorner.TopLeft => 2f * Pad,
                OverlayCorner.BottomLeft => 2f * Pad,
                _ => Screen.width - Width - 2f * Pad,
            };
            // Top corners sit 16 px from the top; every other value, including the bottom corners,
            // places the box so its bottom is 16 px above the screen edge.
            float y = (SwConfig.OverlayCornerSetting.Value) switch
            {
                OverlayCorner.TopLeft => 2f * Pad,
                OverlayCorner.TopRight => 2f * Pad,
                _ => Screen.height - height - 2f * Pad,
            };

            GUI.Box(new Rect(x, y, Width, height), GUIContent.none, _back);
            float row = y + Pad;
            // The caller's content colour is saved here and restored at the end of Draw, so the
            // per-line tints do not leak into other GUI drawing.
            var prev = GUI.contentColor;
            GUI.contentColor = Color.white;
            GUI.Label(new Rect(x + Pad, row, Width - 2f * Pad, LineHeight), "Summit Watch" + (SwConfig.Passive ? "  · mod-friendly" : "") + "  (" + SwConfig.PanelKeyName + ")", _value);
            row += LineHeight;

            // The placeholder does not advance row; this is harmless because an empty _lines
            // always means _more is 0, so nothing is drawn after it.
            if (_lines.Count == 0)
            {
                GUI.contentColor = Styles.BandColor(Band.Clean);
                GUI.Label(new Rect(x + Pad, row, Width - 2f * Pad, LineHeight), "No other scouts yet", _name);
            }
            foreach (var line in _lines)
            {
                GUI.contentColor = line.Color;
                // The value label starts at x + 135 and is right-aligned within the remaining
                // width, so short values sit against the right edge beside the clipped name.
                GUI.Label(new Rect(x + Pad, row, 165f, LineHeight), line.Name, _name);
                GUI.Label(new Rect(x + 135f, row, Width - Pad - 135f, LineHeight), line.Value, _value);
                row += LineHeight;
            }
            if (_more > 0)
            {
                GUI.contentColor = Styles.BandColor(Band.Clean);
                GUI.Label(new Rect(x + Pad, row, Width - 2f * Pad, LineHeight), $"+{_more} more", _name);
            }
            GUI.contentColor = prev;
        }

        private void Refresh(Watch w, double now)
        {
            _lines.Clear();
            // Evaluate runs once per record and its result is kept alongside the record, so
            // sorting and building lines reuse the same score.
            var rows = w.Records.Values.Select(r => new { r, res = r.Evaluate(now) })
                .OrderByDescending(x => x.res.Confirmed).ThenByDescending(x => x.res.Percent).ToList();
            // The cap is at least 1, so a zero or negative config value still shows the top
            // player.
            int cap = Mathf.Max(1, SwConfig.OverlayMaxLines.Value);

            foreach (var x in rows.Take(cap))
            {
                _lines.Add(new Line
                {
                    Name = MiniLine.Name(x.r.Name, 18),
                    Value = MiniLine.Value(x.res, x.r.Role, w.IsContained(x.r.Actor), w.IsFlightLocked(x.r), w.IsJailed(x.r.Actor)),
                    Color = x.r.Trusted && !x.res.Confirmed ? new Color(0.55f, 0.85f, 1f) : Styles.BandColor(x.res.Band),
                });
            }
            // Example: 12 records with a cap of 8 leave _more = 4.
            _more = rows.Count - _lines.Count;
        }

        private void EnsureStyles()
        {
            Styles.Ensure();
            float opacity = Mathf.Clamp01(SwConfig.OverlayOpacity.Value);
            // Styles are rebuilt only on first use or when the clamped opacity really changes, so
            // no new texture is allocated every frame.
            if (_back != null && Mathf.Approximately(opacity, _opacity)) return;
            _opacity = opacity;
            // The previous 1x1 background texture is destroyed before it is replaced, so opacity
            // changes do not pile up textures.
            if (_back != null) UnityEngine.Object.Destroy(_back.normal.background);
            var tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, new Color(0.06f, 0.07f, 0.10f, opacity));
            tex.Apply();
            _back = new GUIStyle(GUI.skin.box) { normal = { background = tex } };
            _name = new GUIStyle(Styles.Label) { fontSize = 14, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip };
            // Copies the bold clipped name style and only changes the alignment, so values match
            // names in size and weight.
            _value = new GUIStyle(_name) { alignment = TextAnchor.UpperRight };
        }
    }

    internal sealed class Panel
    {
        /// <summary>
        /// Starting position and size of the window; GUILayout.Window returns the moved rect, which
        /// is stored back so dragging persists between frames.
        /// </summary>
        private Rect _rect = new Rect(40, 80, 720, 520);
        private Vector2 _scroll;
        private bool _showBans;
        /// <summary>
        /// Deadline of the two-click confirmation for "Clear lag"; zero means it is not armed.
        /// </summary>
        private double _confirmClearUntil;

        public void Draw(Watch w)
        {
            Styles.Ensure();
            // The window id is a fixed constant, so IMGUI can track this window's focus and
            // dragging from frame to frame.
            _rect = GUILayout.Window(1398227284, _rect, _ => DrawWindow(w), "Summit Watch  (" + SwConfig.PanelKeyName + " to close)", Styles.Window);
        }

        private void DrawWindow(Watch w)
        {
            double now = Watch.Now;
            var rows = w.Records.Values.Select(r => new { r, res = r.Evaluate(now) })
                .OrderByDescending(x => x.res.Confirmed).ThenByDescending(x => x.res.Percent).ToList();

            GUILayout.BeginHorizontal();
            GUILayout.Label(HostLine(w), Styles.Small);
            GUILayout.FlexibleSpace();
            // The first click arms a 3-second window and relabels the button; a second click
            // inside it calls ClearLag and disarms. Once the 3 seconds pass, the label reverts by
            // itself.
            if (PhotonNetwork.InRoom && GUILayout.Button(now <= _confirmClearUntil ? "Click again" : "Clear lag", Styles.Button, GUILayout.Width(100)))
            {
                if (now <= _confirmClearUntil) { _confirmClearUntil = 0; w.ClearLag(); }
                else _confirmClearUntil = now + 3;
            }
            if (GUILayout.Button(w.Config.IsOpen ? "Config: open" : "Config", Styles.Button, GUILayout.Width(110))) w.Config.Toggle();
            bool modFriendly = SwConfig.Passive;
            if (GUILayout.Button(modFriendly ? "Mod-friendly: ON" : "Mod-friendly: off", Styles.Button, GUILayout.Width(150)))
                w.SetModFriendly(!modFriendly);
            // Kicking and grounding toggles appear only for the host in a room; other players see
            // a label when Watch reports that kicks are blocked.
            if (Watch.IAmHost && PhotonNetwork.InRoom)
            {
                bool nk = SwConfig.NoKicking.Value;
                if (GUILayout.Button(nk ? "Kicking: OFF" : "Kicking: on", Styles.Button, GUILayout.Width(120))) w.SetNoKicking(!nk);
                bool gf = SwConfig.GroundFlyers.Value;
                if (GUILayout.Button(gf ? "Ground flyers: on" : "Ground flyers: OFF", Styles.Button, GUILayout.Width(150))) w.SetGroundFlyers(!gf);
            }
            else if (w.KicksBlockedHere)
            {
                GUILayout.Label("Host rule: no kicking", Styles.Small);
            }
            GUILayout.EndHorizontal();

            _scroll = GUILayout.BeginScrollView(_scroll);
            if (rows.Count == 0)
                GUILayout.Label("No other scouts in this lobby yet.", Styles.Label);
            else
                GUILayout.Label("Click a name for their profile.", Styles.Small);
            // Trusted players are skipped here and listed later in a compact section that shows
            // their role instead of a score.
            var trusted = new List<PlayerRecord>();
            foreach (var x in rows)
            {
                if (x.r.Trusted) { trusted.Add(x.r); continue; }
                DrawRow(w, x.r, x.res, now);
            }

            if (trusted.Count > 0)
            {
                GUILayout.Space(10);
                GUILayout.Label("Trusted by the host (still logged)", Styles.Header);
                foreach (var r in trusted)
                {
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(r.Name, Styles.Label, GUILayout.Width(200)))
                        if (w.Profile.Actor == r.Actor) w.Profile.Close(); else w.Profile.Open(r.Actor);
                    GUILayout.Label(Roles.Label(r.Role), Styles.Small);
                    GUILayout.EndHorizontal();
                }
            }

            // The kicked list is shown only to the host or to a player whose role is Bypass.
            if (Watch.IAmHost || w.MyRole == Role.Bypass)
            {
                if (w.KickedThisSession.Count > 0)
                {
                    GUILayout.Space(10);
                    GUILayout.Label("Kicked this session", Styles.Header);
                    // Iterates over a copy, so an Unkick that changes the list during the loop
                    // cannot break the enumeration.
                    foreach (var k in w.KickedThisSession.ToArray())
                    {
                        GUILayout.BeginHorizontal();
                        GUILayout.Label(k.Name, Styles.Label, GUILayout.Width(200));
                        GUILayout.Label("by " + k.By + ", " + Ago(now - k.Time), Styles.Small, GUILayout.Width(220));
                        string block = w.UnkickBlockedReason(k);
                        // The button is greyed out whenever Watch gives a reason, and GUI.enabled
                        // is reset right after so later controls stay clickable.
                        GUI.enabled = block == null;
                        if (GUILayout.Button("Unkick", Styles.Button, GUILayout.Width(80))) w.Unkick(k);
                        GUI.enabled = true;
                        GUILayout.EndHorizontal();
                        // The reason, on its own line, so a disabled button is never a mystery.
                        if (block != null) GUILayout.Label("    " + block, Styles.Small);
                    }
                    GUILayout.Label("Unkicking lets them back in; they have to rejoin themselves.", Styles.Small);
                }
            }

            // Hidden entirely while the blacklist feature is off.
            var entries = w.Bans.Entries;
            // The section is drawn only when the blacklist feature is on and has at least one
            // entry; the header button folds and unfolds the list.
            if (SwConfig.BlacklistEnabled.Value && entries.Count > 0)
            {
                GUILayout.Space(10);
                if (GUILayout.Button((_showBans ? "v " : "> ") + $"Your blacklist ({entries.Count})", Styles.Header))
                    _showBans = !_showBans;
                if (_showBans)
                {
                    // The unban is deferred until after the loop, so entries is not changed while
                    // it is being indexed; only the last clicked id in a frame is used.
                    string toRemove = null;
                    for (int i = entries.Count - 1; i >= 0; i--)   // newest first
                    {
                        var e = entries[i];
                        GUILayout.BeginHorizontal();
                        GUILayout.Label(e.Name, Styles.Label, GUILayout.Width(200));
                        // Since holds Unix seconds, shown here as a local date followed by the
                        // reason.
                        GUILayout.Label(System.DateTimeOffset.FromUnixTimeSeconds(e.Since).LocalDateTime.ToString("yyyy-MM-dd") + "  " + e.Reason, Styles.Small, GUILayout.Width(320));
                        if (GUILayout.Button("Unban", Styles.Button, GUILayout.Width(80))) toRemove = e.Id;
                        GUILayout.EndHorizontal();
                    }
                    if (toRemove != null) w.Unban(toRemove);
                }
            }
            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            bool pathShown = SwConfig.ShowLogPath.Value;
            GUILayout.Label(pathShown ? "Evidence log: " + EvidenceLog.LogPath : "Evidence log: path hidden", Styles.Small);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(pathShown ? "Hide path" : "Show path", Styles.Button, GUILayout.Width(100)))
                SwConfig.ShowLogPath.Value = !pathShown;
            GUILayout.EndHorizontal();
            // Called last so the buttons above get their clicks first; with no rect, the whole
            // window acts as the drag handle.
            GUI.DragWindow();
        }

        private void DrawRow(Watch w, PlayerRecord r, ScoreResult res, double now)
        {
            bool selected = w.Profile.Actor == r.Actor;
            // Clean rows tint the name itself, big and obvious, instead of a label you skim past.
            Color before = GUI.contentColor;

            GUILayout.BeginHorizontal();
            // Only Clean rows tint the name; rows in any other band keep a white name and colour
            // the score label instead.
            GUI.contentColor = res.Band == Band.Clean ? Styles.BandColor(Band.Clean) : Color.white;
            if (GUILayout.Button((selected ? "> " : "") + r.Name, Styles.Label, GUILayout.Width(200)))
                if (selected) w.Profile.Close(); else w.Profile.Open(r.Actor);
            GUI.contentColor = Styles.BandColor(res.Band);
            GUILayout.Label(res.Confirmed ? "CONFIRMED" : $"{res.Percent}%  {BandLabel(res.Band)}", Styles.Header, GUILayout.Width(160));
            GUI.contentColor = before;

            // Relies on the Band enum order, so Warn is enabled for Watch and every band ranked
            // above it.
            GUI.enabled = res.Band >= Band.Watch;
            if (GUILayout.Button("Warn lobby", Styles.Button, GUILayout.Width(100))) Warnings.Send(r, res);
            GUI.enabled = true;

            // Muting flips the flag on the character's data directly; the button is hidden while
            // the player has no character.
            var cd = r.Character != null ? r.Character.data : null;
            if (cd != null && GUILayout.Button(cd.isMuted ? "Unmute" : "Mute", Styles.Button, GUILayout.Width(75)))
                cd.isMuted = !cd.isMuted;
            // Only one status tag is shown, in this order of priority: ignored kick, prison, fake
            // ID, blacklisted, flight lock.
            if (w.IsContained(r.Actor))
            {
                GUI.contentColor = Styles.BandColor(Band.Confirmed);
                GUILayout.Label("IGNORED KICK", Styles.Header, GUILayout.Width(120));
                GUI.contentColor = before;
            }
            else if (w.IsJailed(r.Actor))
            {
                GUI.contentColor = Styles.BandColor(Band.Confirmed);
                GUILayout.Label("IN PRISON", Styles.Header, GUILayout.Width(120));
                GUI.contentColor = before;
            }
            else if (w.IsUnverified(r.Actor))
            {
                GUI.contentColor = Styles.BandColor(Band.Confirmed);
                GUILayout.Label("FAKE ID", Styles.Header, GUILayout.Width(120));
                GUI.contentColor = before;
            }
            else if (SwConfig.BlacklistEnabled.Value && w.Bans.Contains(r.UserId))
            {
                GUI.contentColor = Styles.BandColor(Band.Confirmed);
                GUILayout.Label("BLACKLISTED", Styles.Header, GUILayout.Width(120));
                GUI.contentColor = before;
            }
            else if (w.IsFlightLocked(r))
            {
                GUI.contentColor = Styles.BandColor(Band.VeryLikely);
                GUILayout.Label("FLIGHT LOCK", Styles.Header, GUILayout.Width(120));
                GUI.contentColor = before;
            }
            GUILayout.EndHorizontal();

            // Adds the indented summary line only when Summary returns text.
            string summary = Summary(res);
            if (summary.Length > 0) GUILayout.Label("    " + summary, Styles.Small);
            string mods = w.ModsLine(r.Actor);
            if (mods != null)
            {
                Color c1 = GUI.contentColor;
                // A mod cheat value of 60 or more tints the mods line in the Likely colour.
                if (w.ModCheat(r.Actor) >= 60) GUI.contentColor = Styles.BandColor(Band.Likely);
                // When a mod floor applies, the label states the lowest percent the mods hold this
                // player at.
                GUILayout.Label("    " + (res.ModFloor > 0 ? $"Mods (keeps them at {res.ModFloor}%+): " : "Mods: ") + mods, Styles.Small);
                GUI.contentColor = c1;
            }
            GUILayout.Space(6);
        }

        private static string HostLine(Watch w)
        {
            // Picks one of four texts: not in a lobby, you are the host, host has the mod (with
            // your role), or host lacks it.
            if (!PhotonNetwork.InRoom) return "Not in a lobby.";
            if (Watch.IAmHost) return "You're the host: you set who is trusted (in a player's profile) and can kick.";
            var m = PhotonNetwork.MasterClient;
            string host = WarningText.SanitizeName(m?.NickName);
            // The host's nickname is sanitized before display, as it comes from another client.
            return w.HostHasMod ? $"Host: {host} (Summit Watch).  Your role: {Roles.Label(w.MyRole)}." : $"Host: {host}, no Summit Watch: nobody is trusted and kicking is off.";
        }

        /// <summary>One detector row in the player profile.</summary>
        internal static void DetectorLine(string reliability, string name, float score, Color color, int count, string reason)
        {
            // The row is indented 24 px under its player. A score of 0.734 shows as " 73%", and a
            // count of 3 appends "  x3".
            GUILayout.BeginHorizontal();
            GUILayout.Space(24);
            Color before = GUI.contentColor;
            GUI.contentColor = Styles.ReliabilityColor(reliability);
            GUILayout.Label(reliability, Styles.Small, GUILayout.Width(60));
            GUI.contentColor = before;
            GUILayout.Label(name, Styles.Label, GUILayout.Width(170));
            Styles.Bar(score, color, 110);
            GUILayout.Label($" {score * 100f:0}%" + (count > 1 ? $"  x{count}" : ""), Styles.Small, GUILayout.Width(80));
            GUILayout.Label(reason, Styles.Small);
            GUILayout.EndHorizontal();
        }

        private static string Summary(ScoreResult res)
        {
            // A confirmed result lists the proof reason plus its top detector; otherwise the top
            // two detectors are listed. Each gets a count suffix such as "(3x)" when it fired more
            // than once. The result is empty when there is no proof and no detectors.
            var bits = new List<string>();
            if (res.Confirmed) bits.Add(res.ProofHit.Reason);
            foreach (var d in res.Detectors.Take(res.Confirmed ? 1 : 2))
                bits.Add(d.Latest.Reason + (d.Count > 1 ? $" ({d.Count}x)" : ""));
            return string.Join("; ", bits);
        }

        /// <summary>
        /// Under a minute shows seconds (45.2 gives "45s ago"); beyond that it shows minutes (130
        /// gives "2m ago").
        /// </summary>
        private static string Ago(double seconds) => seconds < 60 ? $"{seconds:0}s ago" : $"{seconds / 60:0}m ago";

        /// <summary>
        /// Any band other than the three named ones, including Clean, maps to "Clean".
        /// </summary>
        private static string BandLabel(Band b) => b switch
        {
            Band.Watch => "Watch", Band.Likely => "Likely", Band.VeryLikely => "Very likely", _ => "Clean",
        };
    }
}
