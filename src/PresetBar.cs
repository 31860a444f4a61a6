/*
 * Builds and runs a preset bar that sits on top of a loadout selector and lets the player pick,
 * save and delete named loadouts for the current aircraft. Ensure creates at most one bar per
 * selector through Build, which clones the game's own dropdown, header and images and wires the
 * controls to the handlers below. RefreshForAircraft reads the aircraft key and fills the dropdown
 * from Plugin.Store. Picking a preset applies it through LoadoutAccess, Save captures the current
 * loadout, and Delete needs two presses. Update times out the status text and the armed Delete,
 * and flushes the store once it has been dirty for 1.5 seconds.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LoadoutPresets
{
    /// <summary>
    /// Preset controls attached above a <see cref="LoadoutSelector"/>: a presets card holding a
    /// dropdown of the aircraft's saved presets, a name card holding the preset name field, and an
    /// actions card with Save and Delete whose header doubles as a short status line.
    ///
    /// Built by copying the game's own parts so it follows the game's look: the selector's
    /// background image and layout padding, the first weapon selector's card image and header,
    /// and that selector's dropdown (or the livery dropdown when there is no weapon selector).
    /// </summary>
    class PresetBar : MonoBehaviour
    {
        /// <summary>
        /// Set after the first hierarchy dump, so at most one dump is logged however many bars are
        /// built.
        /// </summary>
        static bool dumpedHierarchy;
        /// <summary>
        /// Height of the whole bar in UI units; the cards fill it because the bar's layout group
        /// forces child height.
        /// </summary>
        const float CardHeight = 80f;
        /// <summary>
        /// Fallback height for headers and bottom rows when no sample supplies one.
        /// </summary>
        const float RowHeight = 40f;
        /// <summary>
        /// The actions card's resting header text, which Update restores when a status message
        /// expires.
        /// </summary>
        const string ActionsHeader = "Actions";

        /// <summary>
        /// One bar per selector. Ensure rebuilds an entry whose bar Unity reports as destroyed, and
        /// OnDestroy removes the bar's own entry.
        /// </summary>
        static readonly Dictionary<LoadoutSelector, PresetBar> Bars = new Dictionary<LoadoutSelector, PresetBar>();

        // ---- instance / build -------------------------------------------------------------
        LoadoutSelector selector;
        /// <summary>Preset choices.</summary>
        TMP_Dropdown dropdown;
        /// <summary>The preset name.</summary>
        TMP_InputField nameInput;
        UnityEngine.UI.Button deleteButton;
        TMPro.TMP_Text deleteLabel;
        /// <summary>The actions card's header, which shows status messages for a few seconds.</summary>
        TMPro.TMP_Text statusHeader;
        /// <summary>
        /// Deadlines in Time.unscaledTime; zero means no status message is showing and Delete is
        /// not armed.
        /// </summary>
        float statusUntil, deleteArmedUntil;
        /// <summary>
        /// Key of the aircraft shown, from LoadoutAccess.AircraftKey. While it is null, the
        /// dropdown lists no presets and Save does nothing.
        /// </summary>
        string aircraftKey;
        /// <summary>
        /// Preset names in dropdown order, offset by one because option 0 is the hint text: option
        /// i shows shownNames[i - 1].
        /// </summary>
        readonly List<string> shownNames = new List<string>();

        /// <summary>
        /// Returns the existing bar for ls or builds one. A null ls gives null, and a failed build
        /// is logged and returns null without being cached, so the next call tries again.
        /// </summary>
        public static PresetBar Ensure(LoadoutSelector ls) {
            if (ls == null) return null;
            // The bar != null test uses Unity's destroyed-object check, so a bar destroyed with
            // its GameObject is rebuilt rather than returned.
            if (Bars.TryGetValue(ls, out PresetBar bar) && bar != null) return bar;
            if (Plugin.DumpUiHierarchy.Value && !dumpedHierarchy) {
                dumpedHierarchy = true;
                UiDump.Dump(ls);
            }
            try {
                bar = Build(ls);
                if (bar != null) Bars[ls] = bar;
                return bar;
            } catch (Exception ex) {
                Plugin.Log.LogError($"Failed to build preset bar: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Returns null without creating anything when there is no dropdown to copy the style from.
        /// The header sample may be null, in which case NewCard makes plain headers.
        /// </summary>
        static PresetBar Build(LoadoutSelector ls) {
            List<WeaponSelector> selectors = LoadoutAccess.GetSelectors(ls);
            // With weapon selectors present, the first one supplies the dropdown and the header;
            // otherwise the livery dropdown is copied and there is no header sample.
            WeaponSelector firstWeapon = selectors != null && selectors.Count > 0 ? selectors[0] : null;
            TMP_Dropdown styleDropdown = firstWeapon != null
                ? LoadoutAccess.GetSelectorDropdown(firstWeapon)
                : LoadoutAccess.GetLiveryDropdown(ls);
            TMPro.TMP_Text header = firstWeapon != null ? LoadoutAccess.GetSelectorHeader(firstWeapon) : null;
            if (styleDropdown == null) {
                Plugin.Log.LogWarning("No dropdown to copy the style from; preset bar not built.");
                return null;
            }
            var barGo = new GameObject("LoadoutPresetsBar", typeof(RectTransform));
            // Built while inactive, so the components added below get no Awake or OnEnable, and
            // Start waits until everything is wired and SetActive(true) runs at the end.
            barGo.SetActive(false);
            barGo.layer = ls.gameObject.layer;
            barGo.transform.SetParent(ls.transform, false);
            var le = barGo.AddComponent<UnityEngine.UI.LayoutElement>();
            le.ignoreLayout = true; // outside the selector's own layout

            // sits on the selector's top edge: a fixed width centred, or stretched across it
            var barRt = (RectTransform)barGo.transform;
            // Example: BarWidth 600 anchors both x ends at 0.5 with width 600, centred on the
            // selector; BarWidth 0 anchors x from 0 to 1 with no size delta, matching the
            // selector's width. A pivot y of 0 on anchor y 1 puts the bar's bottom on the
            // selector's top edge, then the offsets shift it.
            bool fixedWidth = Plugin.BarWidth.Value > 0f;
            barRt.anchorMin = new Vector2(fixedWidth ? 0.5f : 0f, 1f);
            barRt.anchorMax = new Vector2(fixedWidth ? 0.5f : 1f, 1f);
            barRt.pivot = new Vector2(0.5f, 0f);
            barRt.sizeDelta = new Vector2(fixedWidth ? Plugin.BarWidth.Value : 0f, CardHeight);
            barRt.anchoredPosition = new Vector2(Plugin.BarOffsetX.Value, Plugin.BarOffsetY.Value);

            UnityEngine.UI.Image selectorImage = ls.GetComponent<UnityEngine.UI.Image>();
            if (selectorImage != null) CopyImage(selectorImage, barGo.AddComponent<UnityEngine.UI.Image>());

            UnityEngine.UI.HorizontalLayoutGroup selectorGroup = ls.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>();
            UnityEngine.UI.HorizontalLayoutGroup barGroup = barGo.AddComponent<UnityEngine.UI.HorizontalLayoutGroup>();
            // RectOffset is a reference type, so a new instance is made instead of sharing the
            // selector's padding object.
            barGroup.padding = selectorGroup != null
                ? new RectOffset(selectorGroup.padding.left, selectorGroup.padding.right, selectorGroup.padding.top, selectorGroup.padding.bottom)
                : new RectOffset();
            barGroup.spacing = selectorGroup != null ? selectorGroup.spacing : 4f;
            barGroup.childAlignment = TextAnchor.MiddleLeft;
            barGroup.childControlWidth = true;
            barGroup.childControlHeight = true;
            // Widths come from each card's LayoutElement: presets minimum 260 with flex 2, name
            // minimum 200 with flex 1.5, and actions 330 with no flex. Spare width goes to the
            // first two in a 2 to 1.5 ratio; for example, 70 spare units add 40 and 30.
            barGroup.childForceExpandWidth = false;
            barGroup.childForceExpandHeight = true;

            var bar = barGo.AddComponent<PresetBar>();
            bar.selector = ls;

            // The first weapon selector's own Image styles each card; without one, the cards get
            // no background image.
            UnityEngine.UI.Image cardStyle = firstWeapon != null ? firstWeapon.GetComponent<UnityEngine.UI.Image>() : null;

            // ---- the preset dropdown: a clone of the game's own dropdown
            RectTransform presetsCard = NewCard(barGo.transform, "PresetsCard", cardStyle, header, "Presets", 2f, 260f);
            GameObject dropdownGo = UnityEngine.Object.Instantiate(styleDropdown.gameObject, presetsCard, false);
            dropdownGo.name = "PresetDropdown";
            // Sanitize runs while the clone is still inactive, so copied game scripts never start
            // driving the preset dropdown.
            Sanitize(dropdownGo);
            dropdownGo.AddComponent<ThemeHint>().always = true;
            bar.dropdown = dropdownGo.GetComponent<TMP_Dropdown>();
            WeaponIcons.StripSlots(bar.dropdown);
            bar.dropdown.onValueChanged =
                new TMPro.TMP_Dropdown.DropdownEvent(); // drop the clone's accumulated listeners
            // Options are filled later by RebuildOptions; until RefreshForAircraft runs, the
            // dropdown stays empty.
            bar.dropdown.ClearOptions();
            bar.dropdown.interactable = true;
            // Added after the listener reset, so OnPresetPicked is the dropdown's only listener.
            bar.dropdown.onValueChanged.AddListener(bar.OnPresetPicked);
            // Copying the source dropdown's rect puts the clone where the weapon dropdown sits in
            // its card.
            PlaceBottomRow((RectTransform)dropdownGo.transform, styleDropdown.transform as RectTransform);
            if (bar.dropdown.captionText != null) bar.dropdown.captionText.color = SampleTextColor(styleDropdown);

            // ---- name card
            RectTransform nameCard = NewCard(barGo.transform, "NameCard", cardStyle, header, "Preset name", 1.5f, 200f);
            bar.nameInput = NewInputField(nameCard, styleDropdown);

            // ---- actions card: Save + Delete; its header shows the status messages
            RectTransform actionsCard = NewCard(barGo.transform, "ActionsCard", cardStyle, header, ActionsHeader, 0f, 330f);
            // NewCard names the header "Header" in both of its branches, so this lookup finds it
            // whether it was cloned or created. A null result leaves ShowStatus doing nothing.
            bar.statusHeader = actionsCard.Find("Header")?.GetComponent<TMPro.TMP_Text>();

            RectTransform buttonsRow = NewRect("Buttons", actionsCard);
            PlaceBottomRow(buttonsRow, styleDropdown.transform as RectTransform);
            UnityEngine.UI.HorizontalLayoutGroup buttonsHGroup = buttonsRow.gameObject.AddComponent<UnityEngine.UI.HorizontalLayoutGroup>();
            buttonsHGroup.spacing = 8f;
            buttonsHGroup.padding = new RectOffset(0, 0, 0, 0);
            buttonsHGroup.childControlWidth = true;
            buttonsHGroup.childControlHeight = true;
            // Forced width expansion splits the row evenly between Save and Delete.
            buttonsHGroup.childForceExpandWidth = true;
            buttonsHGroup.childForceExpandHeight = true;

            NewButton(buttonsRow, styleDropdown, "Save", Accent.Positive, bar.OnSave, out _);
            // The Delete label is kept so OnDelete and DisarmDelete can switch it between "Delete"
            // and "Confirm?".
            bar.deleteButton = NewButton(buttonsRow, styleDropdown, "Delete", Accent.Danger, bar.OnDelete, out bar.deleteLabel);

            // Activation runs the deferred Awake and OnEnable of every added component and
            // schedules Start, which hooks up the name field's submit.
            barGo.SetActive(true);
            return bar;
        }

        /// <summary>
        /// Strips what a cloned game prefab must not keep driving: every MonoBehaviour that isn't part
        /// of Unity or TextMeshPro, as well as content-size and aspect-ratio fitters, wired event
        /// triggers, button listeners and toggle listeners outside of dropdowns.
        /// </summary>
        static void Sanitize(GameObject go) {
            // Components are sorted by the assembly that defines them. Anything outside
            // UnityEngine* and Unity.TextMeshPro is destroyed, and the two fitter types go too,
            // since they would resize the clone against the layout the bar sets.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true)) {
                if (mb == null) continue;
                string assembly = mb.GetType().Assembly.GetName().Name;
                bool fromUnity = assembly.StartsWith("UnityEngine") || assembly == "Unity.TextMeshPro";
                if (!fromUnity || mb is UnityEngine.UI.ContentSizeFitter || mb is UnityEngine.UI.AspectRatioFitter) {
                    // DestroyImmediate removes the component at once instead of at frame end, so
                    // later GetComponent calls on the clone no longer find it.
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }
            foreach (EventTrigger et in go.GetComponentsInChildren<EventTrigger>(true)) et.triggers.Clear();
            foreach (UnityEngine.UI.Button b in go.GetComponentsInChildren<UnityEngine.UI.Button>(true)) b.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            foreach (UnityEngine.UI.Toggle tg in go.GetComponentsInChildren<UnityEngine.UI.Toggle>(true)) {
                // GetComponentInParent includes inactive objects here, so a toggle under an
                // inactive part of a dropdown still counts as inside it.
                if (tg.GetComponentInParent<TMP_Dropdown>(true) == null) tg.onValueChanged = new UnityEngine.UI.Toggle.ToggleEvent();
            }
        }

        /// <summary>
        /// Returns the first button whose label contains the text, ignoring case, searching in
        /// hierarchy order and including inactive buttons. A TextMeshPro label is read first, and a
        /// legacy Text only when there is none; a null root or no match gives null. Example: "save"
        /// matches a button labelled "Save Loadout".
        /// </summary>
        static UnityEngine.UI.Button FindButtonByLabel(Transform root, string contains) {
            if (root == null) return null;
            foreach (UnityEngine.UI.Button b in root.GetComponentsInChildren<UnityEngine.UI.Button>(true)) {
                TMPro.TMP_Text tmp = b.GetComponentInChildren<TMPro.TMP_Text>(true);
                string name = tmp != null ? tmp.text : b.GetComponentInChildren<UnityEngine.UI.Text>(true)?.text;
                if (name != null && name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0)
                    return b;
            }
            return null;
        }

        // ---- layout helpers ------------------------------------------------------------

        /// <summary>
        /// A card: the style image, a layout element with the given widths, and a header named
        /// "Header" cloned from <paramref name="headerSample"/> (or a plain centred text).
        /// </summary>
        static RectTransform NewCard(Transform parent, string name, UnityEngine.UI.Image style, TMPro.TMP_Text headerSample, string title, float flex, float minWidth) {
            RectTransform card = NewRect(name, parent);
            if (style != null) CopyImage(style, card.gameObject.AddComponent<UnityEngine.UI.Image>());
            var le = card.gameObject.AddComponent<UnityEngine.UI.LayoutElement>();
            // Minimum and preferred widths are equal, so a card starts at its minimum and grows
            // only through flex.
            le.minWidth = minWidth;
            le.preferredWidth = minWidth;
            le.flexibleWidth = flex;

            TMPro.TMP_Text headerText;
            if (headerSample != null) {
                GameObject headerGo = UnityEngine.Object.Instantiate(headerSample.gameObject, card, false);
                Sanitize(headerGo);
                headerText = headerGo.GetComponent<TMPro.TMP_Text>();
                var src = (RectTransform)headerSample.transform;
                var dst = (RectTransform)headerGo.transform;
                dst.anchorMin = src.anchorMin;
                dst.anchorMax = src.anchorMax;
                dst.pivot = src.pivot;
                dst.anchoredPosition = src.anchoredPosition;
                // A width delta of 0 keeps the header as wide as its copied anchors allow; a
                // source height of 0 falls back to 40.
                dst.sizeDelta = new Vector2(0f, src.rect.height > 0f ? src.rect.height : RowHeight);
            } else {
                // The fallback header is a 40-unit strip pinned to the top of the card across its
                // full width.
                RectTransform headerRt = NewRect("Header", card);
                headerRt.anchorMin = new Vector2(0f, 1f);
                headerRt.anchorMax = new Vector2(1f, 1f);
                headerRt.pivot = new Vector2(0.5f, 1f);
                headerRt.sizeDelta = new Vector2(0f, RowHeight);
                headerText = headerRt.gameObject.AddComponent<TextMeshProUGUI>();
                headerText.alignment = TextAlignmentOptions.Center;
            }
            // Renamed so that the actions card's lookup of "Header" also finds cloned headers.
            headerText.gameObject.name = "Header";
            headerText.text = title;
            headerText.overflowMode = TextOverflowModes.Ellipsis;
            // The header takes no raycasts, so pointer events pass to what lies under it.
            headerText.raycastTarget = false;
            return card;
        }

        /// <summary>Places a row like <paramref name="sample"/>, or along the card's bottom edge.</summary>
        static void PlaceBottomRow(RectTransform rt, RectTransform sample) {
            // Copies all of the sample's rect settings, so the row matches the source dropdown's
            // place in its card.
            if (sample != null) {
                rt.anchorMin = sample.anchorMin;
                rt.anchorMax = sample.anchorMax;
                rt.pivot = sample.pivot;
                rt.anchoredPosition = sample.anchoredPosition;
                rt.sizeDelta = sample.sizeDelta;
                return;
            }
            // Fallback row: 40 units tall, anchored to the bottom and raised 5 units, 4 units
            // narrower than the card, which gives 2 per side because the pivot is centred.
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 5f);
            rt.sizeDelta = new Vector2(-4f, RowHeight);
        }

        /// <summary>
        /// Builds a white Image button marked with a ThemeHint that carries the accent, and calls
        /// onClick when pressed. The label copies font, size and colour from the style dropdown's
        /// caption when it has one.
        /// </summary>
        static UnityEngine.UI.Button NewButton(Transform parent, TMP_Dropdown style, string label, Accent accent, UnityEngine.Events.UnityAction onClick, out TMPro.TMP_Text labelText) {
            RectTransform rt = NewRect(label + "Button", parent);
            GameObject go = rt.gameObject;
            var image = go.AddComponent<UnityEngine.UI.Image>();
            image.color = Color.white;
            var hint = go.AddComponent<ThemeHint>();
            hint.accent = accent;
            hint.always = true;
            var button = go.AddComponent<UnityEngine.UI.Button>();
            button.targetGraphic = image;
            // No navigation, so moving focus with a keyboard or controller skips this button.
            button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            button.onClick.AddListener(onClick);

            var text = NewRect("Label", rt).gameObject.AddComponent<TextMeshProUGUI>();
            TMPro.TMP_Text caption = style.captionText;
            if (caption != null) {
                text.font = caption.font;
                text.fontSize = caption.fontSize;
                text.color = caption.color;
            }
            text.text = label;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            // The label fills the button, inset 6 units on the left and right.
            Stretch((RectTransform)text.transform, 6f, 0f, 6f, 0f);

            var le = go.AddComponent<UnityEngine.UI.LayoutElement>();
            le.minWidth = 120f;
            le.preferredWidth = 150f;
            le.flexibleWidth = 1f;
            // The caller gets the label so it can change the text later.
            labelText = text;
            return button;
        }

        /// <summary>
        /// The preset name field, styled after <paramref name="style"/>: its background image,
        /// colours, transition and caption font, a single line of at most 32 characters.
        /// </summary>
        static TMP_InputField NewInputField(Transform card, TMP_Dropdown style) {
            RectTransform fieldRect = NewRect("PresetName", card);
            // Kept inactive while it is built, so TMP_InputField's OnEnable runs only after its
            // viewport, text and placeholder are assigned below.
            fieldRect.gameObject.SetActive(false);
            PlaceBottomRow(fieldRect, style.transform as RectTransform);

            var background = fieldRect.gameObject.AddComponent<UnityEngine.UI.Image>();
            // Uses the dropdown's target graphic first, then any Image on the dropdown itself.
            UnityEngine.UI.Image styleImage = style.targetGraphic as UnityEngine.UI.Image ?? style.GetComponent<UnityEngine.UI.Image>();
            if (styleImage != null) CopyImage(styleImage, background);
            fieldRect.gameObject.AddComponent<ThemeHint>().always = true;

            TMPro.TMP_Text caption = style.captionText;
            RectTransform area = NewRect("Text Area", fieldRect);

            // Makes a text child of the area: a sanitized clone of the caption, so it shares the
            // caption's font and material, or a bare TextMeshPro text when there is no caption.
            // Either way it is stretched to fill the area.
            TextMeshProUGUI MakeText(string name) {
                TextMeshProUGUI t;
                if (caption != null) {
                    GameObject clone = UnityEngine.Object.Instantiate(caption.gameObject, area, false);
                    Sanitize(clone);
                    clone.name = name;
                    t = clone.GetComponent<TextMeshProUGUI>();
                } else {
                    t = NewRect(name, area).gameObject.AddComponent<TextMeshProUGUI>();
                }
                Stretch((RectTransform)t.transform, 0f, 0f, 0f, 0f);
                t.alignment = TextAlignmentOptions.MidlineLeft;
                t.enableWordWrapping = false;
                t.raycastTarget = false;
                t.text = "";
                return t;
            }

            Stretch(area, Theme.TextInset, 2f, Theme.TextInset, 2f);
            // RectMask2D clips any text that runs past the inset area.
            area.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();

            Color textColor = SampleTextColor(style);
            // The placeholder is created before Text, so Text is the later sibling and draws over
            // it.
            TextMeshProUGUI placeholder = MakeText("Placeholder");
            placeholder.text = "Name this loadout…";
            // Same colour as the typed text at 35% opacity; the selection colour below uses 25%.
            placeholder.color = new Color(textColor.r, textColor.g, textColor.b, 0.35f);
            TextMeshProUGUI text = MakeText("Text");
            text.color = textColor;

            var field = fieldRect.gameObject.AddComponent<TMP_InputField>();
            field.targetGraphic = background;
            field.colors = style.colors;
            field.transition = style.transition;
            field.spriteState = style.spriteState;
            field.textViewport = area;
            field.textComponent = text;
            field.placeholder = placeholder;
            if (caption != null) {
                field.fontAsset = caption.font;
                field.pointSize = caption.fontSize;
            }
            field.characterLimit = 32;
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.customCaretColor = true;
            field.caretColor = textColor;
            field.caretWidth = 2;
            field.selectionColor = new Color(textColor.r, textColor.g, textColor.b, 0.25f);
            field.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };

            fieldRect.gameObject.SetActive(true);
            return field;
        }

        /// <summary>
        /// Uses the caption colour with alpha forced to 1, so a faded caption still gives opaque
        /// text; white when there is no caption.
        /// </summary>
        static Color SampleTextColor(TMP_Dropdown style) {
            Color c = style.captionText != null ? style.captionText.color : Color.white;
            c.a = 1f;
            return c;
        }

        static void CopyImage(UnityEngine.UI.Image src, UnityEngine.UI.Image dst) {
            dst.sprite = src.sprite;
            dst.type = src.type;
            dst.color = src.color;
            dst.material = src.material;
            dst.fillCenter = src.fillCenter;
            dst.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier;
            dst.preserveAspect = src.preserveAspect;
            // Always turned on, whatever the source had, so the copied image catches pointer
            // raycasts.
            dst.raycastTarget = true;
        }

        static RectTransform NewRect(string name, Transform parent) {
            // The new object takes the parent's layer, and SetParent with worldPositionStays false
            // keeps its local values as created.
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Anchors fill the parent and the offsets inset each edge. For example, l=6 and r=6 leave
        /// 6 units on both sides; right and top are stored negated in offsetMax.
        /// </summary>
        static void Stretch(RectTransform rt, float l = 0f, float t = 0f, float r = 0f, float b = 0f) {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(l, b);
            rt.offsetMax = new Vector2(-r, -t);
        }

        // ---- behaviour ------------------------------------------------------------------

        void Start() {
            // Submitting the name field saves, just like pressing the Save button.
            nameInput.onSubmit.AddListener((string _) => OnSave());
        }

        /// <summary>Reloads the preset list for the selector's current aircraft and clears the name.</summary>
        public void RefreshForAircraft() {
            // A null key leads RebuildOptions to an empty list, so only the "No saved presets"
            // hint shows.
            aircraftKey = LoadoutAccess.AircraftKey(selector);
            RebuildOptions(null);
            if (nameInput != null) nameInput.SetTextWithoutNotify("");
        }

        /// <summary>
        /// Option 0 is a hint, "No saved presets" or "Select a preset…", followed by each preset
        /// name. select picks the matching name ignoring case, or the hint when select is null or
        /// not found, without firing OnPresetPicked.
        /// </summary>
        void RebuildOptions(string select) {
            if (dropdown == null) return;
            shownNames.Clear();
            var options = new List<TMP_Dropdown.OptionData>();
            List<PresetData> presets = aircraftKey != null ? Plugin.Store.GetPresets(aircraftKey) : new List<PresetData>();
            options.Add(new TMP_Dropdown.OptionData(presets.Count == 0 ? "No saved presets" : "Select a preset…"));
            foreach (PresetData p in presets) {
                shownNames.Add(p.Name);
                options.Add(new TMP_Dropdown.OptionData(p.Name));
            }
            dropdown.ClearOptions();
            dropdown.AddOptions(options);
            // Example: for names ["Alpha", "Beta"] with select "beta", FindIndex gives 1, so idx 2
            // shows "Beta"; a missing name gives -1 + 1 = 0, the hint.
            int idx = select == null ? 0 : shownNames.FindIndex(n =>
                string.Equals(n, select, StringComparison.OrdinalIgnoreCase)) + 1;
            dropdown.SetValueWithoutNotify(Mathf.Max(0, idx));
            dropdown.RefreshShownValue();
            // Delete's enabled state follows the new selection.
            UpdateButtons();
        }

        /// <summary>The picked preset's name, or null while the first (hint) option is shown.</summary>
        string SelectedName {
            get {
                // A value of 0 (the hint) or one past the end of shownNames gives null.
                if (dropdown == null || dropdown.value <= 0 || dropdown.value > shownNames.Count) return null;
                return shownNames[dropdown.value - 1];
            }
        }

        void OnPresetPicked(int index) {
            string name = SelectedName;
            // Any pick disarms Delete first. Picking the hint stops below once the buttons are
            // updated.
            DisarmDelete();
            UpdateButtons();
            if (name == null || aircraftKey == null) return;
            // Exact-name lookup, since the name came from this store's own list.
            PresetData preset = Plugin.Store.GetPresets(aircraftKey).Find(p => p.Name == name);
            if (preset == null) return;
            try {
                // The returned count of unavailable entries is shown in the status. A thrown
                // exception is logged and reported there instead of escaping.
                int unavailable = LoadoutAccess.Apply(selector, preset);
                // The name field takes the loaded name, so a later Save overwrites this preset.
                nameInput.SetTextWithoutNotify(name);
                ShowStatus(unavailable > 0 ? $"Loaded, {unavailable} unavailable here" : "Loaded");
            } catch (Exception ex) {
                Plugin.Log.LogError($"Applying preset '{name}' failed: {ex}");
                ShowStatus("Load failed (see log)");
            }
        }

        void OnSave() {
            if (aircraftKey == null) return;
            string name = (nameInput.text ?? "").Trim();
            // The typed text is trimmed; when empty, the selected preset's name is used, or a new
            // default name when none is selected. Example: typed "  Strike " saves as "Strike",
            // and the status reads "Updated" if "strike" already existed.
            if (name.Length == 0) name = SelectedName ?? NextDefaultName();
            // Checked before Upsert, so the status can tell a new preset from an overwritten one.
            bool replaced = Plugin.Store.GetPresets(aircraftKey).Exists(p =>
                string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            Plugin.Store.Upsert(aircraftKey, LoadoutAccess.Capture(selector, name));
            // Rebuilds with the saved name selected, so the dropdown shows it without triggering a
            // load.
            RebuildOptions(name);
            nameInput.SetTextWithoutNotify(name);
            ShowStatus(replaced ? "Updated" : "Saved");
        }

        /// <summary>The first "Preset N" not yet used for this aircraft.</summary>
        string NextDefaultName() {
            // Example: with "Preset 1" and "preset 2" stored, candidates 1 and 2 match ignoring
            // case and "Preset 3" is returned. The loop ends because only finitely many names are
            // stored.
            List<PresetData> presets = Plugin.Store.GetPresets(aircraftKey);
            int i = 1;
            while (true) {
                string candidate = $"Preset {i}";
                if (!presets.Exists(p => string.Equals(p.Name, candidate, StringComparison.OrdinalIgnoreCase)))
                    return candidate;
                i++;
            }
        }

        /// <summary>The first press arms Delete for three seconds; a second press deletes.</summary>
        void OnDelete() {
            string name = SelectedName;
            // Does nothing while the hint is selected.
            if (name == null) return;
            // Example: a first press at t=10 arms Delete until 13 and shows "Confirm?". A press at
            // 11.5 deletes; with no second press, Update disarms after 13. Unscaled time keeps the
            // window running while game time is paused or slowed.
            if (Time.unscaledTime > deleteArmedUntil) {
                deleteArmedUntil = Time.unscaledTime + 3f;
                if (deleteLabel != null) deleteLabel.text = "Confirm?";
                return;
            }
            DisarmDelete();
            Plugin.Store.Delete(aircraftKey, name);
            // After deleting, the hint is selected and the name field cleared.
            RebuildOptions(null);
            nameInput.SetTextWithoutNotify("");
            ShowStatus("Deleted");
        }

        void DisarmDelete() {
            deleteArmedUntil = 0f;
            if (deleteLabel != null) deleteLabel.text = "Delete";
        }

        void UpdateButtons() {
            if (deleteButton != null) deleteButton.interactable = SelectedName != null;
        }

        /// <summary>
        /// Replaces the actions header text for 3.5 unscaled seconds, or does nothing when no
        /// header was found.
        /// </summary>
        public void ShowStatus(string msg) {
            if (statusHeader == null) return;
            statusHeader.text = msg;
            statusUntil = Time.unscaledTime + 3.5f;
        }

        void Update() {
            if (statusUntil > 0f && Time.unscaledTime > statusUntil) {
                statusUntil = 0f;
                if (statusHeader != null) statusHeader.text = ActionsHeader;
            }
            if (deleteArmedUntil > 0f && Time.unscaledTime > deleteArmedUntil) DisarmDelete();
            // Flushes the store once it has been dirty for more than 1.5 seconds, so several quick
            // changes share one flush.
            if (Plugin.Store.Dirty && Time.unscaledTime - Plugin.Store.DirtySince > 1.5f) Plugin.Store.FlushIfDirty();
        }

        /// <summary>
        /// Flushes pending changes when the bar is disabled, so they don't wait on Update.
        /// </summary>
        void OnDisable() => Plugin.Store?.FlushIfDirty();
        /// <summary>
        /// Frees the selector's entry, so Ensure builds a fresh bar for it next time.
        /// </summary>
        void OnDestroy() { if (selector != null) Bars.Remove(selector); }
    }
}
