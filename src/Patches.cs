/*
 * Harmony patches on the loadout selector. Around AssignAircraft, the prefix notes whether the
 * session already held a customization for the aircraft and raises a flag. The postfix clears the
 * flag, ensures the preset bar, and restores the stored last loadout when none existed. Save, fuel
 * and livery changes record the current loadout as the last one, except while the original
 * AssignAircraft body runs. ShowHardpoints re-insets the dropdowns when theming is on.
 */
using HarmonyLib;
using UnityEngine;

namespace LoadoutPresets
{
    [HarmonyPatch]
    internal static class Patches
    {
        // AssignAircraft is the single funnel for "pick an aircraft / open the
        // loadout screen". __state records whether the loadout already existed
        // (session customization) BEFORE the rebuild.
        static bool assigning;

        [HarmonyPatch(typeof(LoadoutSelector), "AssignAircraft")]
        [HarmonyPrefix]
        static void AssignAircraftPrefix(Aircraft aircraft, out bool __state)
        {
            assigning = true;
            // This runs before the rebuild, and Harmony hands the value to the postfix through
            // __state.
            __state = aircraft != null && LoadoutAccess.SessionHasCustomization(aircraft.definition);
        }

        [HarmonyPatch(typeof(LoadoutSelector), "AssignAircraft")]
        [HarmonyPostfix]
        static void AssignAircraftPostfix(LoadoutSelector __instance, bool __state)
        {
            // The flag is cleared before Apply runs below. The SaveDefaults, fuel and livery calls
            // inside Apply therefore record the restored loadout as the last one again.
            assigning = false;
            try
            {
                PresetBar bar = PresetBar.Ensure(__instance);
                // A restore happens only when the aircraft had no customization in this session
                // and the option is on.
                if (!__state && Plugin.RestoreLastLoadout.Value)
                {
                    PresetData last = Plugin.Store.GetLast(LoadoutAccess.AircraftKey(__instance));
                    if (last != null)
                    {
                        int missing = LoadoutAccess.Apply(__instance, last);
                        // The null-conditional covers Ensure returning null; the restore itself
                        // still takes effect.
                        bar?.ShowStatus(missing > 0 ? $"Restored last loadout ({missing} unavailable)" : "Restored last loadout");
                    }
                }
                bar?.RefreshForAircraft();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"AssignAircraft postfix failed: {e}");
            }
        }

        // Re-applies insets each time the hardpoint list is rebuilt.
        [HarmonyPatch(typeof(LoadoutSelector), "ShowHardpoints")]
        [HarmonyPostfix]
        static void ShowHardpointsPostfix(LoadoutSelector __instance)
        {
            // Insets are applied only while the theme is enabled.
            if (!Theme.Enabled.Value) return;
            try
            {
                foreach (WeaponSelector sel in LoadoutAccess.GetSelectors(__instance))
                {
                    TMPro.TMP_Dropdown dd = LoadoutAccess.GetSelectorDropdown(sel);
                    // PageLayout.InsetInCard only adjusts horizontally stretched controls, so
                    // other dropdowns are left as they are.
                    if (dd != null) PageLayout.InsetInCard((RectTransform)dd.transform);
                }
                TMPro.TMP_Dropdown livery = LoadoutAccess.GetLiveryDropdown(__instance);
                if (livery != null) PageLayout.InsetInCard((RectTransform)livery.transform);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Card padding failed: " + e.Message);
            }
        }

        // ---------------------------------------------------------------
        // Persist the last used loadout
        // ---------------------------------------------------------------
        [HarmonyPatch(typeof(LoadoutSelector), "SaveDefaults")]
        [HarmonyPostfix]
        static void SaveDefaultsPostfix(LoadoutSelector __instance) => RecordLast(__instance);

        [HarmonyPatch(typeof(LoadoutSelector), "ChangeFuelLevel")]
        [HarmonyPostfix]
        static void ChangeFuelPostfix(LoadoutSelector __instance) => RecordLast(__instance);

        [HarmonyPatch(typeof(LoadoutSelector), "SelectLivery")]
        [HarmonyPostfix]
        static void SelectLiveryPostfix(LoadoutSelector __instance) => RecordLast(__instance);

        static void RecordLast(LoadoutSelector ls)
        {
            // Skipped during the AssignAircraft rebuild, so the game's intermediate state does not
            // replace the stored last loadout.
            if (assigning || !Plugin.RestoreLastLoadout.Value) return;
            try
            {
                string key = LoadoutAccess.AircraftKey(ls);
                if (key == null) return;
                // Keyed by AircraftKey. Each call replaces the previous last loadout for that
                // aircraft.
                Plugin.Store.SetLast(key, LoadoutAccess.Capture(ls, "(last)"));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not record last loadout: " + e.Message);
            }
        }
    }
}
