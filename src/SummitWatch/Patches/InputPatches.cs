/*
 * While Watch.PanelOpen is true, these postfixes override the game's results after its own code
 * runs: each frame the cursor is unlocked and shown, camera movement is refused, and input is
 * refused for the local character only; other characters keep the game's answer.
 */
using HarmonyLib;
using UnityEngine;

namespace SummitWatch.Patches
{
    // The game re-locks the cursor from Update, so the Postfix must run after.
    [HarmonyPatch(typeof(CursorHandler), "Update")]
    static class CursorHandlerPatch
    {
        static void Postfix()
        {
            if (!Watch.PanelOpen)
                return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    [HarmonyPatch(typeof(CharacterMovement), "CanMoveCamera")]
    static class CanMoveCameraPatch
    {
        static void Postfix(ref bool __result)
        {
            if (Watch.PanelOpen) __result = false;
        }
    }

    [HarmonyPatch(typeof(Character), "CanDoInput")]
    static class CanDoInputPatch
    {
        static void Postfix(Character __instance, ref bool __result)
        {
            if (Watch.PanelOpen && __instance.IsLocal) __result = false;
        }
    }
}
