using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LoadoutPresets
{
    // Every time a text component is enabled, swap in our font. The first TMP enable also sweeps all
    // text components that already exist.
    [HarmonyPatch]
    internal static class FontPatches
    {
        /// <summary>
        /// The initial sweep runs at most once per session.
        /// </summary>
        private static bool swept;

        [HarmonyPatch(typeof(TextMeshProUGUI), "OnEnable")]
        [HarmonyPostfix]
        private static void TmpOnEnable(TextMeshProUGUI __instance)
        {
            // Errors are logged and swallowed so the game's own OnEnable is never interrupted.
            try
            {
                // The flag is set before sweeping because creating mirrors enables new
                // TextMeshProUGUI, which re-enters this postfix.
                if (!swept) { swept = true; Fonts.SweepAll(); }   // menu already open when we loaded
                Fonts.Apply(__instance);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Font swap failed on " + __instance?.name + ": " + e.Message); }
        }

        [HarmonyPatch(typeof(Text), "OnEnable")]
        [HarmonyPostfix]
        private static void TextOnEnable(Text __instance)
        {
            try { Fonts.Apply(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Font swap failed on " + __instance?.name + ": " + e.Message); }
        }
    }
}
