/*
 * Harmony patches route UI events into Theme: a postfix after each Selectable.OnEnable asks Theme
 * to restyle the control, and prefixes on the Graphic and TMP_Text colour setters let Theme
 * rewrite the colour before it is stored.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LoadoutPresets
{
    // Hooks that let Theme restyle selectables and remap graphic and text colours.
    [HarmonyPatch]
    internal static class ThemePatches
    {
        [HarmonyPatch(typeof(Selectable), "OnEnable")]
        [HarmonyPostfix]
        private static void SelectableOnEnable(Selectable __instance)
        {
            // Theme errors are logged and swallowed so they never escape into the enabling
            // control's OnEnable.
            try { Theme.TryApply(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning($"Theme failed on {__instance?.name}: {e.Message}"); }
        }

        [HarmonyPatch(typeof(Graphic), "color", MethodType.Setter)]
        [HarmonyPrefix]
        private static void GraphicColor(Graphic __instance, ref Color value) => Theme.RemapImageColor(__instance, ref value);

        [HarmonyPatch(typeof(TMP_Text), "color", MethodType.Setter)]
        [HarmonyPrefix]
        private static void TmpColor(TMP_Text __instance, ref Color value) => Theme.RemapLabelColor(__instance, ref value);
    }

    public enum Accent { Auto, Neutral, Positive, Danger, Info, Warning }
    public enum ButtonLook { Auto, Text, Boxed }
}
