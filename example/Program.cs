// The example host: does the game's part for the plug-in. It points BepInEx at a folder, starts the
// game, loads the plug-in through BepInEx's loader, opens the main menu, then passes the player's
// typed commands on, running one frame after each.
using System;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    public static class Host
    {
        public static bool Quitting { get; private set; }

        public static void Start(string bepInExFolder)
        {
            Paths.SetRoot(bepInExFolder);
            Game.Boot();
            Application.quitting += () => Quitting = true;
            Chainloader.LoadPlugins(Assembly.Load("LoadoutPresets"));
            Game.OpenMainMenu();
            EngineLoop.RunFrame();
        }

        // One command, then one frame. False (with one error line) when its name matches nothing.
        public static bool Run(string line)
        {
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            string rest = words.Length > 1 ? words[1] : "";
            string[] parts = rest.Split(' ', 2);
            string arg = parts.Length > 1 ? parts[1] : "";
            bool ok = true;
            switch (words[0])
            {
                case "click": ok = Click(rest); break;
                case "type": ok = Find<TMP_InputField>(parts[0], f => f.text = arg); break;
                case "enter": ok = Find<TMP_InputField>(parts[0], f => f.onSubmit.Invoke(f.text)); break;
                case "choose": ok = Find<TMP_Dropdown>(parts[0], d => Choose(d, arg)); break;
                case "slide": ok = Find<Slider>(parts[0], s => s.value = float.Parse(arg, CultureInfo.InvariantCulture)); break;
                case "wait": EngineLoop.RunFor(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "quit": Application.Quit(); return true;
                default: return Error("unknown command '" + words[0] + "'");
            }
            EngineLoop.RunFrame();
            return ok;
        }

        // A button is named by its object's name or its label; one that isn't interactable ignores the click.
        static bool Click(string name)
        {
            foreach (Button b in Object.FindObjectsOfType<Button>())
            {
                TMP_Text label = b.GetComponentInChildren<TMP_Text>();
                if (b.name != name && (label == null || label.text != name)) continue;
                if (b.IsActive() && b.IsInteractable()) b.onClick.Invoke();
                return true;
            }
            return Error("no button '" + name + "'");
        }

        static bool Find<T>(string name, Action<T> use) where T : Selectable
        {
            foreach (T control in Object.FindObjectsOfType<T>())
            {
                if (control.name != name) continue;
                if (control.IsInteractable()) use(control);
                return true;
            }
            return Error("no " + typeof(T).Name + " '" + name + "'");
        }

        // The option by its text, or else by its index.
        static void Choose(TMP_Dropdown dropdown, string option)
        {
            int i = dropdown.options.FindIndex(o => o.text == option);
            if (i < 0 && !int.TryParse(option, out i)) Error("no option '" + option + "' in " + dropdown.name);
            else dropdown.value = i;
        }

        static bool Error(string message)
        {
            Console.Error.WriteLine("error: " + message);
            return false;
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            Host.Start(args.Length > 0 ? args[0] : "BepInEx");
            string line;
            while (!Host.Quitting && (line = Console.ReadLine()) != null) Host.Run(line);
            if (!Host.Quitting) Application.Quit();
        }
    }
}
