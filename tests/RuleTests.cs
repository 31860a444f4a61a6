/*
 * Checks the preset store, preset bar, loadout access, weapon icons, theme, fonts and layout rules
 * with xUnit facts run against a scene built by the World helpers. Each fact builds its own store
 * file or canvas. It drives the code through Run scripts, EngineLoop frames or direct calls, then
 * asserts on the widgets and on Plugin.Store. UI facts activate a canvas only after filling it,
 * then read back the styling it received. Several facts turn a pass off and on again, or run it
 * twice, to show it restores values and adds nothing twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static LoadoutPresets.Tests.World;

namespace LoadoutPresets.Tests
{
    // The rules the jobs rest on, part by part.
    public class RuleTests
    {
        /// <summary>
        /// xUnit makes a new instance for every fact, so Start runs before each one. Plugin.Store
        /// is still shared between facts, which is why some begin with ClearPresets.
        /// </summary>
        public RuleTests() => Start();

        /// <summary>
        /// A GUID in N format gives each store its own path. The file does not exist until the
        /// store writes it.
        /// </summary>
        static string TempFile() => Path.Combine(Root, Guid.NewGuid().ToString("N") + ".json");

        [Fact]
        public void PresetStore_UpsertIgnoresCaseKeepsOrderAndDeletes()
        {
            // Upsert matches names without regard to case, so "CAP" replaces the earlier "cap"
            // instead of adding a fourth entry. The list reads back sorted without regard to case:
            // A, b, CAP.
            var store = new PresetStore(TempFile());
            foreach (string name in new[] { "b", "cap", "A", "CAP" }) store.Upsert("jet", new PresetData { Name = name });
            Assert.Equal(new[] { "A", "b", "CAP" }, store.GetPresets("jet").Select(p => p.Name));
            // Upsert writes the file at once; SetLast in the next fact does not.
            Assert.True(File.Exists(store.FilePath));
            // Delete also ignores case. The second call finds nothing left to remove and returns
            // false.
            Assert.True(store.Delete("jet", "a"));
            Assert.False(store.Delete("jet", "a"));
            // A fresh store reading the same path proves the delete reached disk.
            var reloaded = new PresetStore(store.FilePath);
            reloaded.Load();
            Assert.Equal(new[] { "b", "CAP" }, reloaded.GetPresets("jet").Select(p => p.Name));
        }

        [Fact]
        public void PresetStore_LastIsBatchedUntilFlushed()
        {
            var store = new PresetStore(TempFile());
            store.SetLast("jet", new PresetData { Name = "(last)", Fuel = 0.3f });
            // DirtySince is taken at the first unsaved change. A second SetLast a frame later must
            // leave it unchanged, so the timestamp always marks the oldest pending write.
            float since = store.DirtySince;
            EngineLoop.RunFrame();
            store.SetLast("jet", new PresetData { Name = "(last)", Fuel = 0.4f });
            Assert.True(store.Dirty);
            Assert.Equal(since, store.DirtySince);
            // Until a flush, only memory holds the last loadout.
            Assert.False(File.Exists(store.FilePath));
            store.FlushIfDirty();
            Assert.False(store.Dirty);
            var reloaded = new PresetStore(store.FilePath);
            reloaded.Load();
            Assert.Equal(0.4f, reloaded.GetLast("jet").Fuel);
            // GetLast gives null for an aircraft key that was never set, both in memory and after
            // a reload.
            Assert.Null(reloaded.GetLast("other"));
        }

        [Fact]
        public void PresetStore_MissingNullPartialAndBrokenFilesStartEmpty()
        {
            // A path with no file loads as an empty store.
            var missing = new PresetStore(TempFile());
            missing.Load();
            Assert.Empty(missing.GetPresets("jet"));
            // Three bad contents: JSON null, an object with only a Version, and text that is not
            // JSON. All three load as empty, but only the unparseable text is also copied aside to
            // a .bad file next to the original.
            foreach (string content in new[] { "null", "{ \"Version\": 1 }", "not json" })
            {
                string path = TempFile();
                File.WriteAllText(path, content);
                var store = new PresetStore(path);
                store.Load();
                Assert.Empty(store.GetPresets("jet"));
                Assert.Null(store.GetLast("jet"));
                Assert.Equal(content == "not json", File.Exists(path + ".bad"));
            }
        }

        [Fact]
        public void PresetBar_NameIsTypedOrSelectedOrTheFirstFreePresetN()
        {
            // Presets for bison may remain from earlier facts through the shared store, so they
            // are cleared first.
            ClearPresets("bison");
            Loadout("Bison");
            // The typed name "  Alpha " is trimmed before saving, so the stored name is Alpha.
            Run("type PresetName  Alpha ", "click Save", "type PresetName Preset 3", "click Save");
            Assert.Equal(new[] { "Alpha", "Preset 3" }, Plugin.Store.GetPresets("bison").Select(p => p.Name));
            // With Preset 3 selected, an empty name overwrites it.
            Run("type PresetName  ", "click Save");
            Assert.Equal("Updated", Status);
            // Option 0 is the hint entry, so choosing it clears the selection. An empty name then
            // takes the first free Preset N. The first save gets Preset 1, the second gets Preset
            // 2, and neither reaches Preset 3, which already exists.
            Run("choose PresetDropdown 0", "type PresetName ", "click Save", "choose PresetDropdown 0", "type PresetName ", "click Save");
            Assert.Equal(new[] { "Alpha", "Preset 1", "Preset 2", "Preset 3" }, Plugin.Store.GetPresets("bison").Select(p => p.Name));
        }

        [Fact]
        public void PresetBar_DeleteArmingExpiresAndAPickDisarms()
        {
            Loadout("Kestrel");
            // The first click only arms the delete button; nothing is removed yet.
            Run("type PresetName Keep me", "click Save", "click DeleteButton");
            // After 3.2 seconds the arm has lapsed and the label is back to Delete.
            EngineLoop.RunFor(3.2f);
            var label = Find<Button>("DeleteButton").GetComponentInChildren<TMP_Text>();
            Assert.Equal("Delete", label.text);
            // Re-arm, then change the selection twice. Any pick disarms the button, so the final
            // click arms it again and shows Confirm? instead of deleting.
            Run("click DeleteButton", "choose PresetDropdown 0", "choose PresetDropdown Keep me", "click DeleteButton");
            Assert.Equal("Confirm?", label.text);
            Assert.Contains(Plugin.Store.GetPresets("kestrel"), p => p.Name == "Keep me");
        }

        [Fact]
        public void PresetBar_HintOptionLeadsTheList()
        {
            ClearPresets("bison");
            Loadout("Bison");
            // With no presets, the dropdown caption reads "No saved presets".
            Assert.Equal("No saved presets", Caption("PresetDropdown"));
            // After one save, choosing option 0 shows the hint caption. Delete is disabled because
            // no preset is selected, and the list holds the hint plus the one preset.
            Run("type PresetName One", "click Save", "choose PresetDropdown 0");
            Assert.Equal("Select a preset…", Caption("PresetDropdown"));
            Assert.False(Find<Button>("DeleteButton").interactable);
            Assert.Equal(2, Find<TMP_Dropdown>("PresetDropdown").options.Count);
        }

        [Fact]
        public void LoadoutAccess_ApplyByPositionCountsUnavailableClampsFuelAndMatchesLivery()
        {
            // Bison shows four weapon selectors, as the captured values below bear out.
            LoadoutSelector ls = Loadout("Bison");
            string livery = Caption("LiveryDropdown");
            // Weapons apply by position. Slot 0 gets srm_ir and null leaves slot 1 empty.
            // no_such_mount fits nothing in slot 2, so it is the one unavailable entry that Apply
            // returns. Slot 3 has no entry and ends empty. Fuel 3 clamps to 1, and the unmatched
            // livery leaves the current one in place.
            var preset = new PresetData { Fuel = 3f, Livery = "Splinter", Weapons = { "srm_ir", null, "no_such_mount" } };
            Assert.Equal(1, LoadoutAccess.Apply(ls, preset));
            Assert.Equal(new[] { "srm_ir", null, null, null }, LoadoutAccess.GetSelectors(ls).Select(s => s.GetValue()?.jsonKey));
            Assert.Equal(1f, LoadoutAccess.GetFuelSlider(ls).value);
            Assert.Equal(livery, Caption("LiveryDropdown"));

            // Five weapons go onto four slots. The fifth is dropped without counting as
            // unavailable, so Apply returns 0. Fuel -1 clamps to 0, Arctic matches a livery, and
            // Capture gives back exactly the first four weapons.
            preset = new PresetData { Fuel = -1f, Livery = "Arctic", Weapons = { "rocket_pod", "agm_5", "bomb_500", "gun_pod", "srm_ir" } };
            Assert.Equal(0, LoadoutAccess.Apply(ls, preset));
            Assert.Equal("bomb_500", LoadoutAccess.GetSelectors(ls)[2].GetValue().jsonKey);
            Assert.Equal(0f, LoadoutAccess.GetFuelSlider(ls).value);
            Assert.Equal("Arctic", Caption("LiveryDropdown"));
            Assert.Equal(preset.Weapons.Take(4), LoadoutAccess.Capture(ls, "x").Weapons);
        }

        [Fact]
        public void WeaponIcons_ClassifyEachBranch()
        {
            // The object is built inactive, so Unity does not run the added component's Awake. The
            // prefab only has to carry that component type.
            GameObject Prefab<T>() where T : Component
            {
                var go = new GameObject("prefab");
                go.SetActive(false);
                go.AddComponent<T>();
                return go;
            }
            // The optional action sets mount-level flags such as slingloadHook or radar before
            // classification.
            WeaponMount Mount(WeaponInfo info, Action<WeaponMount> set = null)
            {
                var m = ScriptableObject.CreateInstance<WeaponMount>();
                m.info = info;
                set?.Invoke(m);
                return m;
            }
            // Builds a missile for the rows below. Any antiSurface above zero gives AirToGround
            // even with an IR seeker. Otherwise the seeker on the prefab picks Fox2, Fox1 or Fox3,
            // and a plain MissileSeeker falls to Fox3. With no prefab, a minIR of 0.5 still yields
            // Fox2.
            WeaponInfo Missile(GameObject prefab, float air, float surface, float minIR = 0f) => new WeaponInfo
            {
                missile = true, weaponPrefab = prefab,
                effectiveness = new Effectiveness { antiAir = air, antiSurface = surface },
                targetRequirements = new TargetRequirements { minIR = minIR },
            };
            // The rows show precedence. A null mount or a slingload hook gives None, and a mount
            // with no info is a Pod. Nuclear beats gun, energy counts as Gun even with bomb set,
            // and glide bomb beats plain bomb. Troops or a radar mount turn a missile into a Pod.
            // A non-missile with a prefab is Rockets, and empty info is None.
            var cases = new List<(WeaponMount, WeaponIcons.Category)>
            {
                (null, WeaponIcons.Category.None),
                (Mount(null, m => m.slingloadHook = true), WeaponIcons.Category.None),
                (Mount(null), WeaponIcons.Category.Pod),
                (Mount(new WeaponInfo { nuclear = true, gun = true }), WeaponIcons.Category.Nuclear),
                (Mount(new WeaponInfo { energy = true, bomb = true }), WeaponIcons.Category.Gun),
                (Mount(new WeaponInfo { glideBomb = true, bomb = true }), WeaponIcons.Category.GlideBomb),
                (Mount(new WeaponInfo { bomb = true, jammer = true }), WeaponIcons.Category.Bomb),
                (Mount(new WeaponInfo { missile = true, troops = true }), WeaponIcons.Category.Pod),
                (Mount(new WeaponInfo { missile = true }, m => m.radar = true), WeaponIcons.Category.Pod),
                (Mount(new WeaponInfo { weaponPrefab = Prefab<Image>() }), WeaponIcons.Category.Rockets),
                (Mount(new WeaponInfo()), WeaponIcons.Category.None),
                (Mount(Missile(Prefab<IRSeeker>(), 1f, 1f)), WeaponIcons.Category.AirToGround),
                (Mount(Missile(Prefab<IRSeeker>(), 1f, 0f)), WeaponIcons.Category.Fox2),
                (Mount(Missile(Prefab<SARHSeeker>(), 1f, 0f)), WeaponIcons.Category.Fox1),
                (Mount(Missile(Prefab<ARHSeeker>(), 1f, 0f)), WeaponIcons.Category.Fox3),
                (Mount(Missile(null, 1f, 0f, 0.5f)), WeaponIcons.Category.Fox2),
                (Mount(Missile(Prefab<MissileSeeker>(), 1f, 0f)), WeaponIcons.Category.Fox3),
            };
            // Each pair is checked in order, and the first mismatch fails the fact.
            foreach (var (mount, expected) in cases) Assert.Equal(expected, WeaponIcons.Classify(mount));
        }

        [Fact]
        public void Theme_ClassifiesByColourAndHintAndKeepsFieldsNeutral()
        {
            RectTransform canvas = Canvas();
            // The colours are grey, red, orange, green, blue, purple and a near-black red.
            var colours = new[] { new Color(0.5f, 0.5f, 0.5f), new Color(0.9f, 0.1f, 0.1f), new Color(0.9f, 0.6f, 0.1f),
                new Color(0.1f, 0.8f, 0.2f), new Color(0.1f, 0.3f, 0.9f), new Color(0.8f, 0.1f, 0.9f), new Color(0.15f, 0f, 0f) };
            Button[] buttons = colours.Select(c => Button(canvas, c)).ToArray();
            Button hinted = Button(canvas, new Color(0.9f, 0.1f, 0.1f));
            hinted.gameObject.AddComponent<ThemeHint>().accent = Accent.Info;
            canvas.gameObject.SetActive(true);
            // Red, orange, green and blue each map to their own themed value. Purple and the
            // near-black red read back the same value as grey, so being dark or off-palette
            // overrides hue.
            Assert.Equal(new[] { "AFC3C4FF", "E0574FFF", "E8B04BFF", "5BC46AFF", "5FA8E8FF", "AFC3C4FF", "AFC3C4FF" },
                buttons.Select(b => Hex(b.targetGraphic)));
            // An Info hint on a red button gives it the blue button's value, so the hint beats the
            // colour.
            Assert.Equal("5FA8E8FF", Hex(hinted.targetGraphic));

            Loadout("Kestrel");
            var image = (Image)Find<TMP_Dropdown>("LiveryDropdown").targetGraphic;
            // Setting a dropdown's colour to red after styling still reads back the grey value, so
            // fields stay neutral.
            image.color = new Color(0.9f, 0.1f, 0.1f);
            Assert.Equal("AFC3C4FF", Hex(image));
        }

        [Fact]
        public void Theme_GhostsExclusionsAndWorldSpace()
        {
            RectTransform canvas = Canvas();
            Button ghost = Button(canvas, new Color(0.9f, 0.1f, 0.1f));
            // The Text look swaps in the item sprite, makes the normal tint fully transparent and
            // recolours the label instead.
            ghost.gameObject.AddComponent<ThemeHint>().look = ButtonLook.Text;
            Button excluded = Button(canvas, new Color(0.9f, 0.1f, 0.1f));
            // An AircraftSelectionButton component keeps the game's own look, so its sprite stays
            // null.
            excluded.gameObject.AddComponent<AircraftSelectionButton>();
            // Controls on a world-space canvas are left alone unless their hint sets always.
            RectTransform world = Canvas(RenderMode.WorldSpace);
            Button cockpit = Button(world, Color.white);
            Button forced = Button(world, Color.white);
            forced.gameObject.AddComponent<ThemeHint>().always = true;
            canvas.gameObject.SetActive(true);
            world.gameObject.SetActive(true);

            Assert.Equal("NOTheme_Item", ((Image)ghost.targetGraphic).sprite.name);
            Assert.Equal(0f, ghost.colors.normalColor.a);
            Assert.Equal("E67972FF", Hex(ghost.GetComponentInChildren<TMP_Text>()));
            Assert.Null(((Image)excluded.targetGraphic).sprite);
            Assert.Null(((Image)cockpit.targetGraphic).sprite);
            Assert.Equal("NOTheme_Button", ((Image)forced.targetGraphic).sprite.name);
        }

        [Fact]
        public void Theme_RestyleAndRefreshRestoreTheGamesValues()
        {
            RectTransform canvas = Canvas();
            Button b = Button(canvas, new Color(0.1f, 0.8f, 0.2f));
            Button forced = Button(canvas, new Color(0.1f, 0.8f, 0.2f));
            forced.gameObject.AddComponent<ThemeHint>().always = true;
            canvas.gameObject.SetActive(true);
            var image = (Image)b.targetGraphic;

            // With the theme off, Refresh restores the game's null sprite, original colour and
            // default colour block, and removes ButtonExtras. A button whose hint sets always
            // stays themed.
            Theme.Enabled.Value = false;
            Theme.Refresh();
            Assert.Null(image.sprite);
            Assert.Equal(new Color(0.1f, 0.8f, 0.2f), image.color);
            Assert.Equal(ColorBlock.defaultColorBlock.normalColor, b.colors.normalColor);
            Assert.Null(b.GetComponent<ButtonExtras>());
            Assert.Equal("NOTheme_Button", ((Image)forced.targetGraphic).sprite.name);
            // Turning the theme back on restores the themed colour.
            Theme.Enabled.Value = true;
            Theme.Refresh();
            Assert.Equal("5BC46AFF", Hex(image));

            // Restyle picks up a hint added after styling and switches the look. It still leaves a
            // single ButtonExtras, not a second one.
            b.gameObject.AddComponent<ThemeHint>().look = ButtonLook.Text;
            Theme.Restyle(b);
            Assert.Equal("NOTheme_Item", image.sprite.name);
            Assert.Single(b.GetComponents<ButtonExtras>());
            Settle();
        }

        [Fact]
        public void ButtonExtras_ShrinksOverflowingLabelsAndDimsDisabledOnes()
        {
            RectTransform canvas = Canvas();
            // At font size 20, this label overflows a 200 by 40 button.
            Button b = Button(canvas, Color.white, "A label far too long for it");
            ((RectTransform)b.transform).sizeDelta = new Vector2(200f, 40f);
            var label = b.GetComponentInChildren<TMP_Text>(true);
            label.fontSize = 20f;
            canvas.gameObject.SetActive(true);
            // After 0.3 seconds the label has shrunk to 11 and word wrapping is off, so it fits on
            // one line.
            EngineLoop.RunFor(0.3f);
            Assert.Equal(11f, label.fontSize, 3);
            Assert.False(label.enableWordWrapping);

            // A disabled button dims its label to alpha 0.4; enabling it again restores 1.
            b.interactable = false;
            EngineLoop.RunFor(0.3f);
            Assert.Equal(0.4f, label.alpha, 3);
            b.interactable = true;
            EngineLoop.RunFor(0.3f);
            Assert.Equal(1f, label.alpha, 3);
        }

        [Fact]
        public void Fonts_KeepListUnrenderableTextMirrorsAndRefresh()
        {
            RectTransform canvas = Canvas();
            TextMeshProUGUI plain = Text(canvas, "Plain");
            TextMeshProUGUI hud = Text(canvas, "HUD", "Magzetician Regular SDF");
            TextMeshProUGUI star = Text(canvas, "★ Ace");
            var legacy = new GameObject("Legacy", typeof(RectTransform)).AddComponent<Text>();
            legacy.transform.SetParent(canvas, false);
            legacy.text = "Old text";
            canvas.gameObject.SetActive(true);

            // Plain text gets the replacement font and the named HUD font is kept. Text containing
            // ★ falls back to LiberationSans SDF.
            Assert.Equal("regular_comfortable SDF", plain.font.name);
            Assert.Equal("Magzetician Regular SDF", hud.font.name);
            Assert.Equal("LiberationSans SDF", star.font.name);
            // Deactivating and reactivating legacy text must not add a second mirror.
            legacy.gameObject.SetActive(false);
            legacy.gameObject.SetActive(true);
            Assert.Single(legacy.GetComponentsInChildren<LegacyTextMirror.Marker>(true));

            // The mirror copies text changes on the next frame.
            legacy.text = "New text";
            EngineLoop.RunFrame();
            Assert.Equal("New text", legacy.transform.Find("TMP Mirror").GetComponent<TMP_Text>().text);

            // Refresh reapplies the replacement font without duplicating mirrors.
            Fonts.Refresh();
            EngineLoop.RunFrame();
            Assert.Equal("regular_comfortable SDF", plain.font.name);
            Assert.Single(legacy.GetComponentsInChildren<LegacyTextMirror.Marker>(true));
        }

        [Fact]
        public void PageLayout_InsetsOnlyFullWidthControls()
        {
            // Every test rect is 40 high at y 20, with the default centre pivot.
            RectTransform Rect(Vector2 min, Vector2 max)
            {
                var rt = (RectTransform)new GameObject("rt", typeof(RectTransform)).transform;
                rt.anchorMin = min;
                rt.anchorMax = max;
                rt.sizeDelta = new Vector2(0f, 40f);
                rt.anchoredPosition = new Vector2(0f, 20f);
                return rt;
            }
            // Equal x anchors mean a control that is not full width, so it is left unchanged.
            RectTransform narrow = Rect(new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
            PageLayout.InsetInCard(narrow);
            Assert.Equal(new Vector2(0f, 40f), narrow.sizeDelta);

            // A top-anchored full-width rect has offsets (0,0) and (0,40) at first. It is inset 8
            // on each side while its height is kept.
            RectTransform top = Rect(new Vector2(0f, 1f), new Vector2(1f, 1f));
            PageLayout.InsetInCard(top);
            Assert.Equal(new Vector2(8f, 0f), top.offsetMin);
            Assert.Equal(new Vector2(-8f, 40f), top.offsetMax);

            // A bottom-anchored full-width rect loses 16 in width and 4 in height, from 40 to 36.
            // It moves to y 8 with a bottom-centre pivot.
            RectTransform bottom = Rect(new Vector2(0f, 0f), new Vector2(1f, 0f));
            PageLayout.InsetInCard(bottom);
            Assert.Equal(new Vector2(-16f, 36f), bottom.sizeDelta);
            Assert.Equal(new Vector2(0f, 8f), bottom.anchoredPosition);
            Assert.Equal(new Vector2(0.5f, 0f), bottom.pivot);
        }

        [Fact]
        public void MainMenuLayout_GroupsGapsAndAppliesOnce()
        {
            RectTransform canvas = Canvas();
            var menu = canvas.gameObject.AddComponent<MainMenu>();
            // Without a LeftPanel, Apply only logs and changes nothing.
            MainMenuLayout.Apply(menu);
            Assert.Contains("Main menu layout: LeftPanel not found.", Log);

            var panel = new GameObject("LeftPanel", typeof(RectTransform));
            panel.transform.SetParent(canvas, false);
            // The buttons are added out of menu order: Settings, SinglePlayer, Exit.
            foreach (string name in new[] { "SettingsButton", "SinglePlayerButton", "ExitButton" })
                Button(panel.transform, new Color(0.5f, 0.5f, 0.5f), name).name = name;
            canvas.gameObject.SetActive(true);
            // Applying twice must still leave a single DcsMenu.
            MainMenuLayout.Apply(menu);
            MainMenuLayout.Apply(menu);
            Assert.Single(panel.transform.Cast<Transform>(), t => t.name == "DcsMenu");
            var items = panel.transform.Find("DcsMenu").Cast<Transform>().ToArray();
            // SinglePlayer is moved first, with a Gap before Settings and another before Exit.
            Assert.Equal("SinglePlayerButton,Gap,SettingsButton,Gap,ExitButton", string.Join(",", items.Select(t => t.name)));
            // The two gaps differ: 26 before Settings and 52 before Exit.
            Assert.Equal(new[] { 26f, 52f }, items.Where(t => t.name == "Gap").Select(t => t.GetComponent<LayoutElement>().minHeight));
            // The last item, Exit, gets a Neutral accent hint, which overrides colour-based
            // styling.
            Assert.Equal(Accent.Neutral, items.Last().GetComponent<ThemeHint>().accent);
        }
    }
}
