/*
 * Shared fixture for the tests: it prepares a throwaway BepInEx folder under the temp path, starts
 * the example host on it once, and captures console output. Its helpers run commands and frames,
 * find controls by name, reset presets, edit the config file and build small test screens whose
 * controls the theme hooks see when enabled.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in keeps static state and Harmony patches the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoadoutPresets.Tests
{
    // The host, started once for the whole run the way the example starts it: a broken presets file
    // (job 15) and the hierarchy log switched on (job 14) are waiting for Plugin.Awake.
    public static class World
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "loadoutpresets-tests-" + Environment.ProcessId);
        static readonly StringBuilder log = new StringBuilder();
        /// <summary>
        /// Guards Start so the folder is wiped and the host booted only once per run, however many
        /// tests call it.
        /// </summary>
        static bool started;

        public static string ConfigFile => Path.Combine(Root, "config", Plugin.Guid + ".cfg");
        public static string PresetsFile => Path.Combine(Root, "config", "LoadoutPresets.json");
        public static string Log => log.ToString();

        public static void Start()
        {
            if (started) return;
            started = true;
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            File.WriteAllText(PresetsFile, "{ \"Presets\": [ broken");
            File.WriteAllText(ConfigFile, "[Debug]\nDumpUiHierarchy = true\n");
            // Plug-in log lines and host output land in Log from here on; Console.Error, where the
            // host writes its error lines, is not captured.
            Console.SetOut(TextWriter.Synchronized(new StringWriter(log)));
            Example.Host.Start(Root);
        }

        public static void Run(params string[] commands)
        {
            // The command text is the assertion message, so a failing step names itself.
            foreach (string c in commands) Assert.True(Example.Host.Run(c), c);
        }

        /// <summary>
        /// Last throws when nothing of that type has the name, failing the test at once.
        /// </summary>
        public static T Find<T>(string name) where T : Component =>
            Object.FindObjectsOfType<T>().Last(c => c.name == name);

        public static LoadoutSelector Loadout(string aircraft)
        {
            Game.OpenAircraftSelection();
            // This frame lets pending Start calls run before the aircraft button is clicked.
            EngineLoop.RunFrame();
            Run("click " + aircraft);
            return Find<LoadoutSelector>("LoadoutSelector");
        }

        public static void ClearPresets(string key)
        {
            // The presets are copied first so each Delete happens outside the walk over the
            // store's result.
            foreach (PresetData p in Plugin.Store.GetPresets(key).ToArray()) Plugin.Store.Delete(key, p.Name);
        }

        public static string Status => Find<PresetBar>("LoadoutPresetsBar").transform.Find("ActionsCard/Header").GetComponent<TMP_Text>().text;
        public static string Caption(string dropdown) => Find<TMP_Dropdown>(dropdown).captionText.text;
        public static string Hex(Graphic g) => ColorUtility.ToHtmlStringRGBA(g.color);

        // A setting changed in code is saved to the file; this lets the runner take the reload in
        // before the next test.
        public static void Settle() => EngineLoop.RunFor(1.1f);

        public static void EditConfig(string key, string value)
        {
            string[] lines = File.ReadAllLines(ConfigFile);
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].StartsWith(key + " =")) lines[i] = key + " = " + value;
            // Only lines starting with the key and " =" change; a missing key leaves the file as
            // it was. At 0.05 s per frame, the 1.5 s wait is about 30 frames.
            File.WriteAllLines(ConfigFile, lines);
            EngineLoop.RunFor(1.5f);
        }

        // A test screen, inactive until Show, like a scene coming up.
        public static RectTransform Canvas(RenderMode mode = RenderMode.ScreenSpaceOverlay)
        {
            var go = new GameObject("TestCanvas", typeof(RectTransform));
            // Deactivated before anything is added, so no Selectable under it is enabled, and
            // themed, until the canvas is shown.
            go.SetActive(false);
            go.AddComponent<Canvas>().renderMode = mode;
            return (RectTransform)go.transform;
        }

        public static TextMeshProUGUI Text(Transform parent, string text, string font = "LiberationSans SDF")
        {
            var t = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            t.transform.SetParent(parent, false);
            t.font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().First(f => f.name == font);
            t.text = text;
            return t;
        }

        public static Button Button(Transform parent, Color color, string label = "Go")
        {
            var go = new GameObject("Button", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            // The colour passes through the Graphic colour setter hook, so Hex may read back a
            // remapped value.
            img.color = color;
            var b = go.AddComponent<Button>();
            b.targetGraphic = img;
            // The child label lets the host's click command find the button by its text.
            Text(go.transform, label);
            return b;
        }
    }
}
