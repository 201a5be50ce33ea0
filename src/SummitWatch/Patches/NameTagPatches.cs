/*
 * Replaces two game methods for player name tags; each is switched by its own SwConfig flag and
 * falls back to the game's code when off or when it throws. NametagInitPatch marks every slot busy
 * if it is null or already bound, lets NameSlots.Pick choose one, and appends a clone of slot 0
 * when the result is negative. It then binds and blanks the slot, reports the index through the
 * callback, and starts a coroutine that writes the name once it is known. GhostNametagPatch
 * positions a dead character's tag above their active ghost through the same name UI.
 */
using System;
using System.Collections;
using HarmonyLib;
using SummitWatch.Core;
using TMPro;
using UnityEngine;

namespace SummitWatch.Patches
{
    // Claims a free name slot for each player (growing the pool if needed) and
    // hands its index to the GUIManager callback, so each tag stays bound to
    // the right player.
    [HarmonyPatch(typeof(UIPlayerNames), "Init")]
    static class NametagInitPatch
    {
        static bool Prefix(UIPlayerNames __instance, CharacterInteractible characterInteractable, Action<int> callback)
        {
            // Read outside the try block; when it is off, the game's Init runs unchanged.
            if (!SwConfig.FixNametags.Value)
                return true;
            try
            {
                var slots = __instance.playerNameText;
                // Slot 0 is needed as the prototype for Grow, so without it the game's own Init is
                // used instead.
                if (slots == null || slots.Length == 0 || slots[0] == null || characterInteractable == null)
                    return true;

                // Null slots count as busy so that one is never picked and then dereferenced.
                var busy = new bool[slots.Length];
                for (int i = 0; i < slots.Length; i++)
                    busy[i] = slots[i] == null || slots[i].characterInteractable != null;

                int idx = NameSlots.Pick(busy);
                if (idx < 0)
                {
                    // The clone is appended at the old length, so idx points to it; storing the
                    // grown array keeps the larger pool for later calls.
                    idx = slots.Length;
                    __instance.playerNameText = slots = Grow(slots);
                }

                var name = slots[idx];
                name.characterInteractable = characterInteractable;
                // A reused slot is cleared and hidden so it shows no earlier player's name before
                // FillName runs.
                name.text.text = "";
                name.group.alpha = 0f;
                name.gameObject.SetActive(false);

                // Fetched only when not yet set, so repeated Init calls do not look it up again.
                if (__instance.localCannibalismSetting == null)
                    __instance.localCannibalismSetting = GameHandler.Instance.SettingsHandler.GetSetting<CannibalismSetting>();

                if (callback != null)
                    callback(idx);

                // Returning false skips the game's Init, so binding and the callback happen only
                // here.
                __instance.StartCoroutine(FillName(name, characterInteractable));
                return false;
            }
            catch (Exception ex) { Plugin.LogOnce("NametagInit", ex); return true; }
        }

        static PlayerName[] Grow(PlayerName[] slots)
        {
            // The clone copies slot 0's state, so it is unbound and its host star hidden before
            // use.
            var proto = slots[0];
            var go = UnityEngine.Object.Instantiate(proto.gameObject, proto.transform.parent);
            var clone = go.GetComponent<PlayerName>();
            clone.characterInteractable = null;
            clone.hostStar.SetActive(false);

            var grown = new PlayerName[slots.Length + 1];
            Array.Copy(slots, grown, slots.Length);
            grown[slots.Length] = clone;
            return grown;
        }

        // Waits until the owner has a name, then writes it into the slot, as long
        // as the slot still belongs to that owner.
        static IEnumerator FillName(PlayerName name, CharacterInteractible owner)
        {
            // Polls once per frame and stops when the owner or slot is destroyed, when the slot is
            // rebound to another player, or when a non-blank name has been written.
            while (owner != null && name != null && name.characterInteractable == owner)
            {
                var got = owner.GetName();
                if (!string.IsNullOrWhiteSpace(got))
                {
                    name.text.text = got;
                    yield break;
                }
                yield return null;
            }
        }
    }

    // Places a dead player's tag above their ghost instead of their body.
    [HarmonyPatch(typeof(IsLookedAt), "Update")]
    static class GhostNametagPatch
    {
        const float AboveGhost = 0.7f;

        static bool Prefix(IsLookedAt __instance)
        {
            try
            {
                if (!SwConfig.GhostNametags.Value) return true;

                var character = __instance.characterInteractible != null
                    ? __instance.characterInteractible.character : null;
                // Living characters keep the game's placement over the body.
                if (character == null || character.data == null || !character.data.dead)
                    return true;

                var ghost = character.Ghost;
                if (ghost == null || !ghost.gameObject.activeInHierarchy
                    || MainCamera.instance == null) return true;

                var cam = MainCamera.instance.transform;
                var anchor = ghost.transform.position + Vector3.up * AboveGhost;

                // Visible when close enough and within the view angle, which widens
                // as the distance shrinks.
                float dist = (anchor - cam.position).magnitude;
                float angle = Vector3.Angle(cam.forward, anchor - cam.position);
                // The allowed angle widens as the viewer nears; with visibleDistance 10, distance
                // 4, visibleAngle 20 and angleDistRatio 30, a tag within 20 + 6/10 × 30 = 38
                // degrees is shown.
                bool lit = dist < __instance.visibleDistance
                           && angle < __instance.visibleAngle + (__instance.visibleDistance - dist)
                                     / __instance.visibleDistance * __instance.angleDistRatio;

                // Returning false afterwards stops the game's Update from moving the tag back to
                // the body.
                GUIManager.instance.playerNames.UpdateName(__instance.index, anchor,
                    lit, __instance.mouth.amplitudeIndex);
                return false;
            }
            catch (Exception ex) { Plugin.LogOnce("GhostNametag", ex); return true; }
        }
    }
}
