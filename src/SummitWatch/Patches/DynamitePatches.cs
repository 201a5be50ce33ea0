using System;
using HarmonyLib;

namespace SummitWatch.Patches
{
    // Blocks dynamite blasts the watch does not allow. A blocked stick is still
    // marked as exploded and switched off, so it cannot be triggered again.
    [HarmonyPatch(typeof(Dynamite), "RPC_Explode")]
    static class DynamiteExplodePatch
    {
        static bool Prefix(Dynamite __instance)
        {
            try
            {
                var watch = Watch.Instance;
                // With no watch, or an allowed blast, the game's own code runs.
                if (watch == null || watch.AllowExplosion(dynamite: true))
                    return true;

                // Do the stick's bookkeeping and free the object.
                __instance._hasExploded = true;
                __instance.gameObject.SetActive(false);
                // False skips the game's RPC_Explode, so no blast happens.
                return false;
            }
            catch (Exception ex) { Plugin.LogOnce("DynamiteExplodePatch", ex); return true; }
        }
    }

    // ExplosionEffect.Start plays the explosion effect. Blocked explosions get
    // their effect disabled instead.
    [HarmonyPatch(typeof(ExplosionEffect), "Start")]
    static class ExplosionVfxPatch
    {
        static bool Prefix(ExplosionEffect __instance)
        {
            try
            {
                var watch = Watch.Instance;
                if (watch == null || watch.AllowExplosion(dynamite: false))
                    return true;

                // The effect component is switched off and its Start is skipped.
                __instance.enabled = false;
                return false;
            }
            catch (Exception ex) { Plugin.LogOnce("ExplosionVfxPatch", ex); return true; }
        }
    }
}
