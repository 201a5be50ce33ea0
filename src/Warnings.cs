/*
 * Sends warning text about a player to the others in the Photon room under a custom event code,
 * and shows warnings in the game's built-in connection feed. Incoming warnings arrive only after
 * Hook has subscribed OnEvent, and the _hooked flag keeps Hook and Unhook from subscribing or
 * unsubscribing twice. Received text is sanitized, dropped if empty, rate-checked by sender, then
 * shown and logged.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using SummitWatch.Core;
using UnityEngine;

namespace SummitWatch
{
    internal static class Warnings
    {
        /// <summary>
        /// Events with any other code are ignored, so every client must use this same value.
        /// </summary>
        public const byte EventCode = 147;
        private static bool _hooked;
        private static readonly RateLimiter Incoming = new RateLimiter(30);

        public static void Hook()
        {
            if (_hooked) return;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _hooked = true;
        }

        public static void Unhook()
        {
            if (!_hooked) return;
            PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
            _hooked = false;
        }

        // Send: broadcast to the other players in the room and show it locally.
        // Also copied to the clipboard for pasting into chat.
        public static void Send(PlayerRecord r, ScoreResult res)
        {
            string text = WarningText.Compose(r.Name, res);

            GUIUtility.systemCopyBuffer = text;
            if (PhotonNetwork.InRoom)
            {
                // Others leaves out the local client, whose copy is shown by ShowInFeed below
                // instead.
                var opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(EventCode, text, opts, SendOptions.SendReliable);
            }
            ShowInFeed(WarningText.SanitizeName(PhotonNetwork.LocalPlayer != null
                ? PhotonNetwork.LocalPlayer.NickName : null), text);
            EvidenceLog.Line("Warning sent (copied to clipboard): " + text);
        }

        private static void OnEvent(EventData e)
        {
            if (e.Code != EventCode) return;
            try
            {
                // The as cast turns a non-string payload into null before sanitizing.
                string msg = WarningText.Sanitize(e.CustomData as string);
                if (msg.Length == 0) return;
                // Allow receives the sender's actor number, so each player is checked separately.
                if (!Incoming.Allow(e.Sender, Watch.Now)) return;

                // The sender may have left the room, so the name lookup can fall back to
                // SanitizeName(null).
                Photon.Realtime.Player p = PhotonNetwork.CurrentRoom != null
                    ? PhotonNetwork.CurrentRoom.GetPlayer(e.Sender) : null;
                string who = WarningText.SanitizeName(p != null ? p.NickName : null);
                ShowInFeed(who, msg);
                EvidenceLog.Line("Warning received from " + who + " (actor " + e.Sender + "): " + msg);
            }
            catch (System.Exception ex) { Plugin.LogOnce("Warnings.OnEvent", ex); }
        }

        // Built-in multiplayer feed (join/leave messages etc).
        private static void ShowInFeed(string who, string text)
        {
            var feed = UnityEngine.Object.FindAnyObjectByType<PlayerConnectionLog>();
            // When no feed exists, nothing is shown, but callers still write the log line.
            if (feed != null) feed.AddMessage("<color=#FF6B6B>" + who + " warns:</color> " + text);
        }
    }
}
