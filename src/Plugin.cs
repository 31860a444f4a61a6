/*
 * BepInEx entry point. Awake binds the config, builds the theme sprites, loads the preset store
 * from a JSON file in the config folder, applies every Harmony patch in the assembly and starts a
 * hidden persistent Runner. Each frame, Runner flushes the store once it has been dirty for more
 * than 1.5 seconds. About once a second it polls the config file's write time and reloads on
 * change. A changed DumpUiNow then dumps every canvas and exports the icon sheet; any other change
 * refreshes theme and fonts. Static fields share the instance, log and store with the other
 * classes.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LoadoutPresets
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "tordavia.nuclearoption.loadoutpresets";
        public const string Name = "Loadout Presets & UI Overhaul";
        public const string Version = "1.0.0";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static PresetStore Store;

        internal static ConfigEntry<bool> RestoreLastLoadout;
        internal static ConfigEntry<float> BarOffsetY;
        internal static ConfigEntry<float> BarOffsetX;
        internal static ConfigEntry<float> BarWidth;
        internal static ConfigEntry<bool> DumpUiHierarchy;
        internal static ConfigEntry<int> DumpUiNow;

        void Awake()
        {
            Instance = this;
            // Log is set first, because other classes write through Plugin.Log.
            Log = Logger;

            RestoreLastLoadout = Config.Bind("General", "RestoreLastLoadout", true,
                "Remember the last loadout/fuel/livery used for each aircraft across game restarts.");
            BarOffsetX = Config.Bind("Layout", "BarOffsetX", 0f,
                "Horizontal offset (pixels) of the preset bar relative to the loadout panel.");
            BarOffsetY = Config.Bind("Layout", "BarOffsetY", 6f,
                "Vertical offset (pixels) of the preset bar above the loadout panel. Negative moves it down.");
            BarWidth = Config.Bind("Layout", "BarWidth", 0f,
                "Fixed width for the preset bar. 0 = match the loadout panel width.");
            DumpUiHierarchy = Config.Bind("Debug", "DumpUiHierarchy", false,
                "Log the loadout panel UI hierarchy once per session (helps adjust the layout).");

            Theme.BindConfig(Config);
            Fonts.BindConfig(Config);
            WeaponIcons.BindConfig(Config);
            MainMenuLayout.BindConfig(Config);
            DumpUiNow = Config.Bind("Debug", "DumpUiNow", 0,
                "Change this number while the game runs to log the full UI hierarchy of every open canvas.");
            // Sprites are built only after Theme has bound its config, since they depend on it.
            Theme.RebuildSprites();

            Store = new PresetStore(Path.Combine(Paths.ConfigPath, "LoadoutPresets.json"));
            // The store is loaded before PatchAll, so patched methods find Store populated.
            Store.Load();

            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            // A persistent runner object flushes pending preset saves and
            // reloads the config when its file changes.
            GameObject runner = new GameObject("LoadoutPresetsRunner");
            UnityEngine.Object.DontDestroyOnLoad(runner);
            // HideAndDontSave keeps the runner out of the hierarchy and out of scene saves, and
            // DontDestroyOnLoad keeps it across scene loads.
            runner.hideFlags = HideFlags.HideAndDontSave;
            runner.AddComponent<Runner>();

            Log.LogInfo($"{Name} {Version} loaded. Presets file: {Store.FilePath}");
        }

        private class Runner : MonoBehaviour
        {
            float nextCheck;
            DateTime lastWrite;

            void Start()
            {
                // This sets a baseline so the first poll does not reload. If reading fails,
                // lastWrite keeps its default and the first poll reloads.
                try { lastWrite = File.GetLastWriteTimeUtc(Instance.Config.ConfigFilePath); } catch { }
            }

            void Update()
            {
                float now = Time.unscaledTime;
                // A debounce: a store marked dirty at 10.0 is flushed on the first frame after
                // 11.5, so rapid changes share one write.
                if (Plugin.Store.Dirty && now - Plugin.Store.DirtySince > 1.5f) Plugin.Store.FlushIfDirty();
                if (now < nextCheck) return;
                // The file is polled at most once per second of unscaled time, so pausing the game
                // does not stop it.
                nextCheck = now + 1f;
                try
                {
                    DateTime w = File.GetLastWriteTimeUtc(Instance.Config.ConfigFilePath);
                    if (w == lastWrite) return;
                    lastWrite = w;
                    // The old value is read before Reload. Changing only DumpUiNow then triggers a
                    // dump in place of a theme refresh.
                    int prevDump = DumpUiNow.Value;
                    Instance.Config.Reload();
                    if (DumpUiNow.Value != prevDump)
                    {
                        CanvasDump.DumpAll();
                        WeaponIcons.ExportSheet(Path.Combine(Paths.BepInExRootPath, "weapon-icons.png"));
                    }
                    else
                    {
                        Theme.Refresh();
                        Fonts.Refresh();
                        Log.LogInfo("Config reloaded, theme refreshed.");
                    }
                }
                catch (Exception e) { Log.LogWarning("Config reload failed: " + e.Message); }
            }

            void OnApplicationQuit()
            {
                // Flushes any pending save on quit, even when less than 1.5 seconds have passed.
                Plugin.Store?.FlushIfDirty();
            }
        }
    }
}
