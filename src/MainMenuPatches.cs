/*
 * A Harmony postfix on the main menu's Start applies the layout and logs any exception instead of
 * letting it escape.
 */
using HarmonyLib;

namespace LoadoutPresets
{
    [HarmonyPatch]
    internal static class MainMenuPatches
    {
        [HarmonyPatch(typeof(MainMenu), "Start")]
        [HarmonyPostfix]
        static void StartPostfix(MainMenu __instance)
        {
            try
            {
                MainMenuLayout.Apply(__instance);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Main menu layout failed: {e}");
            }
        }
    }
}
