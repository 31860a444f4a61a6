/*
 * Acceptance tests that drive the game's main menu and loadout screen through helpers statically
 * imported from World, then check the built UI objects, the status line, the log and the files the
 * plugin writes under the test root. Each test opens the screen it needs and runs text commands
 * such as "click Save" or "choose WeaponDropdown2 Empty" through Run. It then reads results back
 * with Find, Caption, Status and Hex. Tests that switch a config value off set it back to true
 * before Settle and the assertion. Several values tie across tests: the bar offset of 6 comes from
 * BarOffsetY, and 5BC46AFF recurs in the reload test.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static LoadoutPresets.Tests.World;

namespace LoadoutPresets.Tests
{
    // One test a job of ../shared/JOBS.md, through the example host and the game's screens.
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new JobTests for every Fact, so Start runs before each test rather than
        /// once for the class.
        /// </summary>
        public JobTests() => Start();

        [Fact]
        public void Job01_StartBindsConfigLoadsPresetsPatchesAndLogs()
        {
            string cfg = File.ReadAllText(ConfigFile);
            // Every section header and key must appear in the config file. DumpUiNow is matched
            // only up to its equals sign, so any value passes, which matters because Job13 writes
            // a new one.
            foreach (string entry in new[] { "[General]", "RestoreLastLoadout = true", "BarOffsetY = 6", "[Theme]", "ButtonStyle = Boxed",
                         "[Fonts]", "FontAsset = regular_comfortable SDF", "[Loadout]", "WeaponIcons = true", "[MainMenu]", "DcsLayout = true", "DumpUiNow = " })
                Assert.Contains(entry, cfg);
            Assert.Contains(Resources.FindObjectsOfTypeAll<Sprite>(), s => s.name == "NOTheme_Button");
            // Harmony.GetPatchInfo gives null for a method with no patches, so a non-null result
            // proves LoadoutSelector.AssignAircraft has been patched.
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(LoadoutSelector), "AssignAircraft")));
            Assert.Contains("Loadout Presets & UI Overhaul 1.0.0 loaded. Presets file: " + PresetsFile, Log);
            Assert.NotNull(GameObject.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "LoadoutPresetsRunner"));
        }

        [Fact]
        public void Job02_MainMenuBecomesARightHandPanel()
        {
            Game.OpenMainMenu();
            EngineLoop.RunFrame();
            // An anchorMin x of 1 ties the panel's left anchor to its parent's right edge, and a
            // sizeDelta x of 470 sets its width from there. The logo must also be reparented into
            // the panel.
            var panel = Find<RectTransform>("LeftPanel");
            Assert.Equal(new Vector2(1f, 0f), panel.anchorMin);
            Assert.Equal(new Vector2(470f, 0f), panel.sizeDelta);
            Assert.Equal(panel, Find<RectTransform>("NewLogo").parent);
            // Enumerating a Transform yields its direct children in sibling order, so the joined
            // names give the menu order, with Gap spacers between the groups.
            string order = string.Join(",", panel.Find("DcsMenu").Cast<Transform>().Select(t => t.name));
            Assert.Equal("SinglePlayerButton,MultiplayerButton,Gap,MissionEditorButton,WorkshopButton,Gap,"
                + "EncyclopediaButton,SettingsButton,Gap,ExitButton", order);

            // With the layout switched off the menu is reopened, and LeftPanel must then have no
            // DcsMenu child. Transform.Find gives null for a missing child.
            MainMenuLayout.Enabled.Value = false;
            Game.OpenMainMenu();
            EngineLoop.RunFrame();
            MainMenuLayout.Enabled.Value = true;
            Settle();
            Assert.Null(Find<RectTransform>("LeftPanel").Find("DcsMenu"));
        }

        [Fact]
        public void Job03_ThemeRestylesControlsAndRemapsLaterColours()
        {
            Loadout("Kestrel");
            var fly = Find<Image>("FlyButton");
            Assert.Equal("NOTheme_Button", fly.sprite.name);
            // The themed Fly button shows the positive colour. Writing a red colour afterwards
            // reads back as a different value, so later colour writes are remapped rather than
            // stored as given.
            Assert.Equal("5BC46AFF", Hex(fly));
            fly.color = new Color(0.9f, 0.1f, 0.1f);
            Assert.Equal("E0574FFF", Hex(fly));

            var livery = Find<TMP_Dropdown>("LiveryDropdown");
            Assert.Equal("NOTheme_Field", ((Image)livery.targetGraphic).sprite.name);
            Assert.Equal("NOTheme_Panel", livery.template.GetComponent<Image>().sprite.name);
            Assert.Equal("NOTheme_Item", livery.template.Find("Viewport/Content/Item/Item Background").GetComponent<Image>().sprite.name);
            var name = Find<TMP_InputField>("PresetName");
            // The preset name field uses its own caret colour and a caret 2 units wide.
            Assert.True(name.customCaretColor);
            Assert.Equal(2, name.caretWidth);

            // The disabled Delete button's label is dimmed.
            EngineLoop.RunFor(0.3f);
            Assert.False(Find<Button>("DeleteButton").interactable);
            // After 0.3 seconds of engine time, the label alpha of the disabled Delete button must
            // be 0.4, compared to three decimal places.
            Assert.Equal(0.4f, Find<Button>("DeleteButton").GetComponentInChildren<TMP_Text>().alpha, 3);

            Game.OpenMainMenu();
            EngineLoop.RunFrame();
            var single = Find<Button>("SinglePlayerButton");
            Assert.Equal("NOTheme_Item", ((Image)single.targetGraphic).sprite.name);
            // Main menu buttons take the item sprite with a fully transparent normal tint.
            Assert.Equal(0f, single.colors.normalColor.a);
        }

        [Fact]
        public void Job04_TextsUseOneFont()
        {
            Game.OpenMainMenu();
            EngineLoop.RunFrame();
            Assert.Equal("regular_comfortable SDF", Find<Button>("SinglePlayerButton").GetComponentInChildren<TMP_Text>().font.name);
            // The legacy Text NewsPanel gets a TextMeshProUGUI child named TMP Mirror, which
            // repeats its text in the configured font. The original's renderer alpha is 0, so only
            // the mirror shows.
            var mirror = Find<Text>("NewsPanel").transform.Find("TMP Mirror").GetComponent<TextMeshProUGUI>();
            Assert.Equal("Version 0.1 (stand-in build)", mirror.text);
            Assert.Equal("regular_comfortable SDF", mirror.font.name);
            Assert.Equal(0f, Find<Text>("NewsPanel").canvasRenderer.GetAlpha());

            Loadout("Kestrel");
            // HardpointName on the fuel card keeps a different font from the configured one.
            Assert.Equal("Magzetician Regular SDF", Find<RectTransform>("FuelCard").Find("HardpointName").GetComponent<TMP_Text>().font.name);
            RectTransform canvas = Canvas();
            // A text built later, whose string holds an accented letter, ends up in LiberationSans
            // SDF once its canvas is switched on, not in the configured font.
            TextMeshProUGUI accented = Text(canvas, "Désert");
            canvas.gameObject.SetActive(true);
            Assert.Equal("LiberationSans SDF", accented.font.name);
        }

        [Fact]
        public void Job05_WeaponIconsBesideOptionsAndInTheCaption()
        {
            Loadout("Kestrel");
            var tips = Find<TMP_Dropdown>("WeaponDropdown1");
            // Options are compared in order. The first option of each weapon dropdown has no
            // image, so image?.name yields null there.
            Assert.Equal(new[] { null, "NOIcon_Fox2", "NOIcon_Fox2" }, tips.options.Select(o => o.image?.name));
            Assert.Equal(new[] { null, "NOIcon_Gun", "NOIcon_Pod", "NOIcon_Pod", "NOIcon_Pod" },
                Find<TMP_Dropdown>("WeaponDropdown4").options.Select(o => o.image?.name));
            Assert.Equal("NOIcon_Fox2", tips.captionImage.sprite.name);
            // With an icon shown, the caption text starts 56 units in. Choosing Empty hides the
            // icon and moves the text back to 14.
            Assert.Equal(56f, tips.captionText.rectTransform.offsetMin.x);

            Run("choose WeaponDropdown1 Empty");
            Assert.False(tips.captionImage.enabled);
            Assert.Equal(14f, tips.captionText.rectTransform.offsetMin.x);
            Run("choose WeaponDropdown2 2x Rocket Pod 19");
            Assert.Equal("NOIcon_Rockets", Find<TMP_Dropdown>("WeaponDropdown2").captionImage.sprite.name);
        }

        [Fact]
        public void Job06_PresetBarSitsAboveTheLoadoutPanel()
        {
            LoadoutSelector ls = Loadout("Bison");
            var bar = (RectTransform)ls.transform.Find("LoadoutPresetsBar");
            // Anchors at y 1 across the full width put the bar on the selector's top edge. Its
            // height is 80 and it is raised 6, which is the BarOffsetY value checked in Job01.
            Assert.Equal(new Vector2(0f, 1f), bar.anchorMin);
            Assert.Equal(new Vector2(1f, 1f), bar.anchorMax);
            Assert.Equal(new Vector2(0f, 80f), bar.sizeDelta);
            Assert.Equal(new Vector2(0f, 6f), bar.anchoredPosition);
            Assert.NotNull(bar.Find("PresetsCard/PresetDropdown").GetComponent<TMP_Dropdown>());
            Assert.NotNull(bar.Find("NameCard/PresetName").GetComponent<TMP_InputField>());
            Assert.NotNull(bar.Find("ActionsCard/Buttons/SaveButton").GetComponent<Button>());
            Assert.NotNull(bar.Find("ActionsCard/Buttons/DeleteButton").GetComponent<Button>());
            Assert.Equal("Actions", Status);
        }

        [Fact]
        public void Job07_SaveAPreset()
        {
            ClearPresets("kestrel");
            Loadout("Kestrel");
            // Saving a new name reports Saved and selects it. Saving the same name in another case
            // through Enter reports Updated instead.
            Run("type PresetName Strike", "click Save");
            Assert.Equal("Saved", Status);
            Assert.Equal("Strike", Caption("PresetDropdown"));
            Run("type PresetName strike", "enter PresetName");
            Assert.Equal("Updated", Status);
            // Single throws unless exactly one preset exists, so the two saves must share one
            // entry, which now carries the lower-case name and srm_ir as its first weapon.
            var saved = JObject.Parse(File.ReadAllText(PresetsFile))["Presets"]["kestrel"];
            Assert.Equal("strike", (string)saved.Single()["Name"]);
            Assert.Equal("srm_ir", (string)saved.Single()["Weapons"][0]);
        }

        [Fact]
        public void Job08_LoadAPreset()
        {
            LoadoutSelector ls = Loadout("Kestrel");
            // The loadout is saved as Long range and every part is then changed. The preset
            // dropdown is set to 0 and then to the saved name to load it back.
            Run("choose WeaponDropdown2 2x LRM-3 ARH", "slide FuelSlider 0.8", "choose LiveryDropdown Splinter",
                "type PresetName Long range", "click Save",
                "choose WeaponDropdown2 Empty", "slide FuelSlider 0.2", "choose LiveryDropdown Grey",
                "choose PresetDropdown 0", "choose PresetDropdown Long range");
            Assert.Equal("Loaded", Status);
            Assert.Equal("2x LRM-3 ARH", Caption("WeaponDropdown2"));
            Assert.Equal(0.8f, LoadoutAccess.GetFuelSlider(ls).value);
            Assert.Equal("Splinter", Caption("LiveryDropdown"));

            // Weapons are stored by slot index, so nuke_t1 at index 2 lands in WeaponDropdown3.
            // One of the four ids does not fit the Bison and is counted in the status.
            Plugin.Store.Upsert("bison", new PresetData { Name = "From Kestrel", Fuel = 1f, Weapons = { "srm_ir", "lrm_arh", "nuke_t1", "ecm_pod" } });
            Loadout("Bison");
            Run("choose PresetDropdown From Kestrel");
            Assert.Equal("Loaded, 1 unavailable here", Status);
            Assert.Equal("1x Tactical Nuke", Caption("WeaponDropdown3"));
        }

        [Fact]
        public void Job09_DeleteAPresetWithConfirmation()
        {
            Loadout("Kestrel");
            // The first Delete click only relabels the button Confirm? and keeps the preset. The
            // second click deletes it and leaves Delete non-interactable.
            Run("type PresetName Doomed", "click Save", "click DeleteButton");
            Assert.Equal("Confirm?", Find<Button>("DeleteButton").GetComponentInChildren<TMP_Text>().text);
            Assert.Contains(Plugin.Store.GetPresets("kestrel"), p => p.Name == "Doomed");
            Run("click DeleteButton");
            Assert.Equal("Deleted", Status);
            Assert.DoesNotContain(Plugin.Store.GetPresets("kestrel"), p => p.Name == "Doomed");
            Assert.False(Find<Button>("DeleteButton").interactable);
        }

        [Fact]
        public void Job10_LastLoadoutRestoredOnTheNextStart()
        {
            Loadout("Bison");
            Run("choose WeaponDropdown4 ECM Pod", "slide FuelSlider 0.7", "choose LiveryDropdown Arctic");
            // Quitting must write the current loadout under Last. Weapons index 3 holds the weapon
            // chosen in WeaponDropdown4.
            Application.Quit();
            var last = JObject.Parse(File.ReadAllText(PresetsFile))["Last"]["bison"];
            Assert.Equal("ecm_pod", (string)last["Weapons"][3]);

            // A new game start: the session remembers nothing.
            GameManager.aircraftCustomization.Clear();
            Loadout("Bison");
            Assert.Equal("Restored last loadout", Status);
            Assert.Equal("ECM Pod", Caption("WeaponDropdown4"));
            Assert.Equal("Arctic", Caption("LiveryDropdown"));

            // With restore switched off, the Bison starts with its default slot 4 weapon instead
            // of the ECM Pod.
            GameManager.aircraftCustomization.Clear();
            Plugin.RestoreLastLoadout.Value = false;
            Loadout("Bison");
            Plugin.RestoreLastLoadout.Value = true;
            Settle();
            Assert.Equal("Gun Pod 30mm", Caption("WeaponDropdown4"));
        }

        [Fact]
        public void Job11_CardDropdownsAreInset()
        {
            Loadout("Kestrel");
            foreach (string name in new[] { "WeaponDropdown1", "LiveryDropdown" })
            {
                var rt = Find<RectTransform>(name);
                // Both card dropdowns are 16 units narrower than their anchor span, 36 tall and
                // raised 8.
                Assert.Equal(new Vector2(-16f, 36f), rt.sizeDelta);
                Assert.Equal(new Vector2(0f, 8f), rt.anchoredPosition);
            }
        }

        [Fact]
        public void Job12_EditedConfigIsReloaded()
        {
            Loadout("Kestrel");
            // EditConfig changes one key, and the Fly button colour follows at once while the
            // reload is logged. A six digit value reads back with an FF alpha.
            EditConfig("ColorPositive", "#3366FF");
            Assert.Equal("3366FFFF", Hex(Find<Image>("FlyButton")));
            Assert.Contains("Config reloaded, theme refreshed.", Log);
            // Setting the colour back to the Job03 value restores 5BC46AFF.
            EditConfig("ColorPositive", "#5BC46A");
            Assert.Equal("5BC46AFF", Hex(Find<Image>("FlyButton")));
        }

        [Fact]
        public void Job13_UiDumpAndIconSheet()
        {
            Loadout("Kestrel");
            // Writing DumpUiNow one higher than its current value triggers both the UI dump and
            // the icon sheet export.
            EditConfig("DumpUiNow", (Plugin.DumpUiNow.Value + 1).ToString());
            string dump = File.ReadAllText(Path.Combine(Root, "ui-dump.txt"));
            Assert.Contains("##### Canvas 'AircraftSelectionCanvas' mode=ScreenSpaceOverlay order=0 scene=AircraftSelection", dump);
            Assert.Contains("LoadoutPresetsBar", dump);
            byte[] png = File.ReadAllBytes(Path.Combine(Root, "weapon-icons.png"));
            // A PNG file starts with byte 0x89 followed by the letters PNG.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            // Bytes 16 to 19 hold the IHDR width as a big-endian integer, after the 8 byte
            // signature and the chunk's length and type. The sheet must therefore be 10 * 108 + 12
            // = 1092 pixels wide.
            Assert.Equal(10 * 108 + 12, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
        }

        [Fact]
        public void Job14_HierarchyLoggedOnTheFirstBarBuild()
        {
            Loadout("Kestrel");
            // Carriage returns are stripped so the two-line match holds whether the log ends lines
            // with CRLF or LF.
            Assert.Contains("=== LoadoutPresets UI dump: parent chain ===\n  LoadoutSelector rect=1880x140", Log.Replace("\r", ""));
            Assert.Contains("=== Buttons under AircraftSelectionMenu ===", Log);
            // Each button line gives the rect size, the component names in braces and the label.
            Assert.Contains("FlyButton rect=260x40 {Image Button ButtonExtras } label='Fly'", Log);
        }

        [Fact]
        public void Job15_BrokenPresetsFileIsKeptAsBad()
        {
            // The unreadable presets file is kept unchanged beside the original with a .bad
            // suffix, and the log names the file it failed to read.
            Assert.Equal("{ \"Presets\": [ broken", File.ReadAllText(PresetsFile + ".bad"));
            Assert.Contains("Failed to read " + PresetsFile + ", starting empty", Log);
        }
    }
}
