/*
 * Rearranges the game's main menu when it starts. The existing LeftPanel moves to the right edge
 * at full height, gets a darker background and a thin left accent, and its container background is
 * hidden. The logo and the name field are placed near the top. The existing menu buttons are
 * reparented into a new bottom-anchored vertical list, so their click handlers stay attached. The
 * order comes from a fixed table of object names, and names not found are skipped. The added
 * "DcsMenu" child marks the panel as done. BindConfig must run before Apply, because Apply reads
 * the config entries.
 */
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LoadoutPresets
{
    // Restyles the main menu to the DCS look: panel on the right, menu items at
    // the bottom right. Reuses the game's own buttons, so their click handlers
    // and all transition logic stay untouched; we just rebase layout + colors.
    internal static class MainMenuLayout
    {
        /// <summary>
        /// Internal, unlike the other two entries; Apply checks it before doing anything.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        static ConfigEntry<float> PanelWidth;
        static ConfigEntry<float> ItemFontSize;

        /// <summary>
        /// Used as both minimum and preferred height for every adopted item, so every row has this
        /// height.
        /// </summary>
        const float ItemHeight = 42f;
        const float GroupGap = 26f;     // extra space between button groups
        const float SidePad = 44f;
        const float BottomPad = 40f;

        public static void BindConfig(ConfigFile cfg)
        {
            Enabled = cfg.Bind("MainMenu", "DcsLayout", true,
                "Main menu laid out like DCS: right-side panel with grouped items at the bottom right.");
            // PanelWidth drives the panel width and, after subtracting both SidePad margins, the
            // logo and name-field widths.
            PanelWidth = cfg.Bind("MainMenu", "PanelWidth", 470f, "Width of the right-side menu panel (UI units, canvas is 1080 tall).");
            ItemFontSize = cfg.Bind("MainMenu", "ItemFontSize", 21f, "Font size of the menu items.");
        }

        // Menu item order, grouped like DCS's main menu.
        static readonly string[][] Groups =
        {
            new[] { "SinglePlayerButton", "MultiplayerButton" },
            new[] { "MissionEditorButton", "WorkshopButton" },
            new[] { "EncyclopediaButton", "SettingsButton" },
        };

        public static void Apply(MainMenu menu)
        {
            if (!Enabled.Value || menu == null) return;

            Transform canvasRoot = menu.transform;
            RectTransform panel = canvasRoot.Find("LeftPanel") as RectTransform;
            if (panel == null)
            {
                Plugin.Log.LogWarning("Main menu layout: LeftPanel not found.");
                return;
            }
            // The "DcsMenu" child is created further down, so a second call on the same menu
            // returns here and nothing is moved twice.
            if (panel.Find("DcsMenu") != null) return; // already applied

            float w = PanelWidth.Value;

            // ---- Panel: right edge, full height, dark glass -------------
            panel.anchorMin = new Vector2(1f, 0f);
            // Both anchors sit at x=1 with pivot x=1, and sizeDelta is (w, 0). The panel is
            // therefore exactly w wide, stretched over the full parent height, and flush with the
            // right edge.
            panel.anchorMax = new Vector2(1f, 1f);
            panel.pivot = new Vector2(1f, 0.5f);
            panel.sizeDelta = new Vector2(w, 0f);
            panel.anchoredPosition = Vector2.zero;

            Image panelImg = panel.GetComponent<Image>();
            if (panelImg != null)
            {
                // Clearing the sprite leaves the colour alone to fill the panel.
                panelImg.sprite = null;
                panelImg.color = new Color(0.035f, 0.055f, 0.07f, 0.8f);
            }

            // 2px vertical accent on the panel's left edge.
            RectTransform edge = NewRect("Edge", panel);
            edge.anchorMin = new Vector2(0f, 0f);
            edge.anchorMax = new Vector2(0f, 1f);
            edge.pivot = new Vector2(0f, 0.5f);
            edge.sizeDelta = new Vector2(2f, 0f);
            edge.anchoredPosition = Vector2.zero;
            Image edgeImg = edge.gameObject.AddComponent<Image>();
            edgeImg.color = new Color(1f, 1f, 1f, 0.07f);
            // The accent does not take raycasts, so it never blocks clicks on the controls beneath
            // it.
            edgeImg.raycastTarget = false;

            // Hide the original "Container" background.
            Transform container = panel.Find("Container");
            if (container != null)
            {
                Image bg = container.GetComponent<Image>();
                if (bg != null) bg.enabled = false;
            }

            // ---- Logo: centered near the top of the panel, no box ---------
            RectTransform logo = canvasRoot.Find("NewLogo") as RectTransform;
            if (logo != null)
            {
                // SetParent with worldPositionStays false keeps the logo's local values, and the
                // anchors below then overwrite them.
                logo.SetParent(panel, false);
                // With the default width of 470, the logo is (470 − 88) × 0.92 ≈ 351 wide and a
                // quarter of that, ≈ 88, tall.
                float logoW = (w - 2f * SidePad) * 0.92f;
                logo.anchorMin = logo.anchorMax = new Vector2(0.5f, 1f);
                logo.pivot = new Vector2(0.5f, 1f);
                logo.sizeDelta = new Vector2(logoW, logoW * 0.25f);
                logo.anchoredPosition = new Vector2(0f, -40f);
                Image logoImg = logo.GetComponent<Image>();
                if (logoImg != null)
                {
                    logoImg.preserveAspect = true;
                    logoImg.color = new Color(1f, 1f, 1f, 0.92f);
                }
            }

            // ---- Player name input: top of panel, under the logo ----------
            RectTransform nameInput = panel.Find("playerNameInput") as RectTransform;
            if (nameInput != null)
            {
                nameInput.anchorMin = nameInput.anchorMax = new Vector2(0f, 1f);
                nameInput.pivot = new Vector2(0f, 1f);
                nameInput.sizeDelta = new Vector2(w - 2f * SidePad, 44f);
                nameInput.anchoredPosition = new Vector2(SidePad,
                    logo != null ? -(40f + (w - 2f * SidePad) * 0.25f + 28f) : -40f);
                TMP_Text t = nameInput.GetComponent<TMP_InputField>()?.textComponent;
                if (t != null)
                {
                    t.alignment = TextAlignmentOptions.MidlineLeft;
                    t.enableAutoSizing = false;
                    t.fontSize = ItemFontSize.Value;
                }
                TMP_Text ph = nameInput.GetComponent<TMP_InputField>()?.placeholder as TMP_Text;
                if (ph != null)
                {
                    ph.alignment = TextAlignmentOptions.MidlineLeft;
                    ph.enableAutoSizing = false;
                    ph.fontSize = ItemFontSize.Value;
                }
            }

            // ---- Menu list in the bottom-right corner ----------------------
            RectTransform list = NewRect("DcsMenu", panel);
            list.anchorMin = new Vector2(0f, 0f);
            list.anchorMax = new Vector2(1f, 0f);
            list.pivot = new Vector2(0.5f, 0f);
            list.anchoredPosition = new Vector2(0f, BottomPad);
            // The list starts at zero height, anchored along the bottom with a bottom pivot. The
            // ContentSizeFitter then grows it upward from BottomPad as items are added.
            list.sizeDelta = new Vector2(0f, 0f);
            VerticalLayoutGroup vlg = list.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.LowerLeft;
            vlg.spacing = 0f;
            vlg.padding = new RectOffset(16, 16, 0, 0);
            // The layout group sizes its children: width stretches to the list, and height comes
            // from each child's LayoutElement.
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            list.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // A spacer goes before the first found button of each group except the first group
            // that contributes any button. For example, if neither single- nor multiplayer button
            // exists, the second group gets no leading gap.
            bool first = true;
            foreach (string[] group in Groups)
            {
                bool groupAdded = false;
                foreach (string name in group)
                {
                    // FindDeep searches the whole panel subtree, including the new list, and
                    // returns the first depth-first match.
                    Transform btn = FindDeep(panel, name);
                    if (btn == null) continue;
                    if (!first && !groupAdded) Spacer(list, GroupGap);
                    AdoptItem(btn, list);
                    groupAdded = true;
                }
                if (groupAdded) first = false;
            }

            // Exit sits apart at the very bottom, separated by its own gap.
            Transform exit = FindDeep(panel, "ExitButton");
            if (exit != null)
            {
                Spacer(list, 52f);
                // The accent is set before AdoptItem, so Theme.Restyle inside it already sees the
                // Neutral accent.
                ThemeHint hint = exit.gameObject.GetComponent<ThemeHint>() ?? exit.gameObject.AddComponent<ThemeHint>();
                hint.accent = Accent.Neutral;
                AdoptItem(exit, list);
            }

            // Version/news line: keep it visible at the bottom-left.
            Transform news = canvasRoot.Find("NewsPanel") ?? canvasRoot.parent?.Find("NewsPanel");
            RectTransform nr = news as RectTransform;
            if (nr != null) nr.anchoredPosition = new Vector2(16f, 16f);

            Plugin.Log.LogInfo("Main menu: DCS layout applied.");
        }

        // A menu item: full-width row with a left-aligned label, flush
        // against its group. Theme styles it (Text look) once it's in the list.
        static void AdoptItem(Transform button, RectTransform list)
        {
            button.SetParent(list, false);

            // An existing LayoutElement is reused, and ignoreLayout is forced off so the layout
            // group places the button.
            LayoutElement le = button.GetComponent<LayoutElement>() ?? button.gameObject.AddComponent<LayoutElement>();
            le.ignoreLayout = false;
            le.minHeight = ItemHeight;
            le.preferredHeight = ItemHeight;
            le.flexibleHeight = 0f;

            // Stretch the label over the whole item.
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                RectTransform rt = label.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.pivot = new Vector2(0f, 0.5f);
                // Stretched with a 28 inset on the left and 12 on the right, vertically centred.
                rt.offsetMin = new Vector2(28f, 0f);
                rt.offsetMax = new Vector2(-12f, 0f);
                label.alignment = TextAlignmentOptions.MidlineLeft;
                label.enableAutoSizing = false;
                label.enableWordWrapping = false;
                label.fontSize = ItemFontSize.Value;
                label.characterSpacing = 2f;
            }

            ThemeHint mark = button.GetComponent<ThemeHint>() ?? button.gameObject.AddComponent<ThemeHint>();
            // The hint must be set before Restyle, which styles the button as a plain text item.
            // ButtonExtras, if present, is rebased afterwards against the new layout.
            mark.look = ButtonLook.Text;
            Theme.Restyle(button.GetComponent<Selectable>());
            button.GetComponent<ButtonExtras>()?.Rebase();
        }

        static void Spacer(RectTransform list, float h)
        {
            RectTransform gap = NewRect("Gap", list);
            // A spacer has no graphic; only its LayoutElement height affects the list.
            LayoutElement le = gap.gameObject.AddComponent<LayoutElement>();
            le.minHeight = h;
            le.preferredHeight = h;
        }

        static Transform FindDeep(Transform t, string name)
        {
            // A pre-order depth-first search that checks the node itself first and returns null
            // when no node in the subtree has the name.
            if (t.name == name) return t;
            foreach (Transform c in t)
            {
                Transform found = FindDeep(c, name);
                if (found != null) return found;
            }
            return null;
        }

        static RectTransform NewRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // The new object takes the parent's layer so it renders and receives input like its
            // siblings. SetParent with false keeps its local position at zero.
            go.layer = parent.gameObject.layer;
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }
    }
}
