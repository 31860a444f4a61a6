/*
 * Restyles a Selectable in TryApply. It filters out unwanted controls, picks an accent, snapshots
 * the original image and tint state into an Entry, and indexes that Entry by the instance IDs of
 * the selectable, its image and its label. Style then swaps in shared greyscale sprites that the
 * accent colour tints. The applying flag marks the theme's own writes, so the Remap hooks, which
 * receive colour writes made to themed graphics, ignore them. Restore puts a snapshot back, and
 * Restyle and Refresh build on it to reapply. BindConfig must run first and RebuildSprites before
 * any styling, since both config values and sprites are read throughout.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LoadoutPresets
{
    // Re-styles every Selectable in the game (buttons, input fields, dropdowns) with one
    // flat colour system: a translucent accent fill with a coloured border, tinted by the
    // control's own colour so red still reads as red. A shared 9-slice sprite supplies the
    // rounded corners and border; each selectable keeps its own tint colour.
    //
    // The colour is decided at apply time (from the control's authored colour), so it works
    // everywhere regardless of what scene a control sits in. Anything can force or override
    // a look with a ThemeHint component or set its colour through the theme config.
    internal static class Theme
    {
        /// <summary>
        /// TryApply only produces Button or Field. Item is assigned only to dropdown list rows, in
        /// ThemeDropdownTemplate and Refresh.
        /// </summary>
        enum Kind { Button, Field, Item }

        /// <summary>
        /// Holds everything Style overwrites (sprite, image type, colour, pixels-per-unit
        /// multiplier, ColorBlock, transition, label colour), so Restore can put it back. It also
        /// keeps the classification that later remaps read and update.
        /// </summary>
        sealed class Entry
        {
            public Selectable sel;
            public Kind kind;
            public Accent accent;
            public bool forced;
            public Image img;
            public Sprite sprite;
            public Image.Type type;
            public Color color;
            public float ppum;
            public ColorBlock colors;
            public Selectable.Transition transition;
            public TMP_Text label;
            public Color labelColor;
            public bool ghost;
        }

        /// <summary>
        /// Keyed by instance ID. An entry here means the selectable is already themed, and TryApply
        /// skips it. Entries for destroyed objects stay until Refresh drops them.
        /// </summary>
        static readonly Dictionary<int, Entry> Entries = new Dictionary<int, Entry>();
        /// <summary>
        /// Lets RemapImageColor find the Entry from the graphic being recoloured, and lets
        /// ThemeDropdownTemplate skip a frame image that is already themed.
        /// </summary>
        static readonly Dictionary<int, Entry> ByImage = new Dictionary<int, Entry>();
        static readonly Dictionary<int, Entry> ByLabel = new Dictionary<int, Entry>();

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> StyleWorldSpace;
        private static ConfigEntry<int> CornerRadius;
        private static ConfigEntry<int> BorderWidth;
        private static ConfigEntry<float> Scale;
        private static ConfigEntry<float> ButtonFill, ButtonFillAlpha;
        private static ConfigEntry<float> FieldFill, FieldFillAlpha, FieldBorderAlpha;
        private static ConfigEntry<float> FadeDuration;
        internal static ConfigEntry<bool> PressedEffect;
        private static ConfigEntry<string> NeutralHex, PositiveHex, DangerHex, InfoHex, WarningHex, TextHex;
        private static ConfigEntry<string> ButtonStyle;
        private static ConfigEntry<float> HoverAlpha;

        static Sprite buttonSprite, fieldSprite, panelSprite, itemSprite;
        /// <summary>
        /// True while the theme itself writes properties. TryApply and both Remap hooks return
        /// early while it is set, so the theme's own writes are not reclassified.
        /// </summary>
        static bool applying;

        /// <summary>
        /// Any value other than "Boxed", compared without case, counts as text style.
        /// </summary>
        static bool TextButtons =>
            !string.Equals(ButtonStyle.Value, "Boxed", System.StringComparison.OrdinalIgnoreCase);

        internal const float TextInset = 14f;
        private const float ArrowSize = 13f;
        private const float ItemHeight = 30f;

        /// <summary>
        /// Compared against the component's simple type name, without namespace.
        /// </summary>
        static readonly string[] ExcludedComponents = { "AircraftSelectionButton" };

        // Dropdowns and inputs whose layout has already been adjusted; each is polished only once.
        static readonly HashSet<int> Polished = new HashSet<int>();

        /// <summary>
        /// Must run before every other member, since they all read these entries' Value.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Theme", "Enabled", true,
                "Restyle all buttons, input fields and dropdowns in the game.");
            StyleWorldSpace = cfg.Bind("Theme", "StyleCockpitScreens", false,
                "Also restyle world-space (cockpit/MFD) controls.");

            ButtonStyle = cfg.Bind("Theme", "ButtonStyle", "Boxed",
                new ConfigDescription("Style for buttons outside the main menu. Boxed = filled buttons " +
                "with a border. Text = no background (just the label, soft highlight on hover). The " +
                "main menu items are always text-style.",
                new AcceptableValueList<string>("Text", "Boxed")));
            HoverAlpha = cfg.Bind("Theme", "TextButtonHoverAlpha", 0.14f,
                "Strength of the hover highlight behind text-style buttons (0-1).");
            PressedEffect = cfg.Bind("Theme", "PressedEffect", false,
                "Darken buttons while held / keep them tinted after a click. Off = only the hover highlight.");
            CornerRadius = cfg.Bind("Theme", "CornerRadius", 12,
                new ConfigDescription("Corner radius in sprite pixels.", new AcceptableValueRange<int>(0, 24)));
            BorderWidth = cfg.Bind("Theme", "BorderWidth", 3,
                new ConfigDescription("Border thickness in sprite pixels.", new AcceptableValueRange<int>(0, 8)));
            Scale = cfg.Bind("Theme", "SpriteScale", 2f,
                "Sprite pixels per UI unit (higher = thinner border / smaller radius).");
            ButtonFill = cfg.Bind("Theme", "ButtonFillBrightness", 0.30f,
                "Button fill brightness relative to its accent colour (0-1).");
            ButtonFillAlpha = cfg.Bind("Theme", "ButtonFillAlpha", 0.92f, "Button fill opacity.");
            FieldFill = cfg.Bind("Theme", "FieldFillBrightness", 0.10f, "Input/dropdown fill brightness (0-1).");
            FieldFillAlpha = cfg.Bind("Theme", "FieldFillAlpha", 0.88f, "Input/dropdown fill opacity.");
            FieldBorderAlpha = cfg.Bind("Theme", "FieldBorderAlpha", 0.55f, "Input/dropdown border opacity.");
            FadeDuration = cfg.Bind("Theme", "FadeDuration", 0.08f, "Hover/press transition time in seconds.");

            // These strings are parsed by Hex each time a colour is needed, so edits apply on the
            // next style pass. Unparsable values fall back to the built-in colours in AccentColor.
            NeutralHex = cfg.Bind("Theme", "ColorNeutral", "#AFC3C4", "Accent for neutral/grey controls.");
            PositiveHex = cfg.Bind("Theme", "ColorPositive", "#5BC46A", "Accent for green controls (fly, buy, confirm...).");
            DangerHex = cfg.Bind("Theme", "ColorDanger", "#E0574F", "Accent for red controls (back, delete...).");
            InfoHex = cfg.Bind("Theme", "ColorInfo", "#5FA8E8", "Accent for blue controls.");
            WarningHex = cfg.Bind("Theme", "ColorWarning", "#E8B04B", "Accent for yellow/orange controls.");
            TextHex = cfg.Bind("Theme", "ColorText", "#E4F1EC", "Text colour used when a label would be unreadable.");
        }

        // ---------------- Sprites ----------------

        public static void RebuildSprites()
        {
            // All four sprites are greyscale, so the Image colour tints them. The button sprite
            // has a fully white, opaque border over a fill at ButtonFill brightness. The item
            // sprite is solid white with no border and half the corner radius, never below 2
            // (radius 12 gives 6, radius 0 gives 2).
            int radius = CornerRadius.Value;
            int border = BorderWidth.Value;
            buttonSprite = MakeSprite("NOTheme_Button", radius, border,
                ButtonFill.Value, ButtonFillAlpha.Value, 1f, 1f, 0.1f);
            fieldSprite = MakeSprite("NOTheme_Field", radius, border,
                FieldFill.Value, FieldFillAlpha.Value, 0.85f, FieldBorderAlpha.Value, 0.03f);
            panelSprite = MakeSprite("NOTheme_Panel", radius, border,
                FieldFill.Value * 0.8f, 0.97f, 0.85f, FieldBorderAlpha.Value, 0f);
            // Flat selection highlight for dropdown rows: no border.
            itemSprite = MakeSprite("NOTheme_Item", Mathf.Max(2, radius / 2), 0,
                1f, 1f, 1f, 1f, 0f);
        }

        // Builds a 9-slice rounded-rect sprite. One shared instance is reused by every
        // themed control, so there is no per-instance material/sprite allocation.
        private static Sprite MakeSprite(string name, int radius, int border,
            float fillV, float fillA, float borderV, float borderA, float gradient)
        {
            // The texture only needs two corners plus a small middle. With radius 12 and border 3
            // it is (15 * 2 + 8) = 38 pixels; smaller settings are raised to 32.
            int size = Mathf.Max(32, (radius + border) * 2 + 8);
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = name, wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave
            };
            var pixels = new Color32[size * size];
            float center = size / 2f;
            // mid is the half-width of the straight middle part. With size 38 and radius 12:
            // centre 19, mid 7.
            float mid = center - radius;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    float dx = Mathf.Abs(px - center) - mid;
                    float dy = Mathf.Abs(py - center) - mid;
                    // Signed distance from the pixel centre to the rounded rectangle's edge:
                    // negative inside, zero on the edge, positive outside.
                    float dist = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude
                               + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                    // Alpha coverage with a one-pixel soft edge: 1 at dist -0.5 or less, 0 at 0.5
                    // or more.
                    float outer = Mathf.Clamp01(0.5f - dist);
                    // Weight of the border colour. With border 3: dist -2 gives 1, dist -3 gives
                    // 0.5, dist -4 gives 0, so the border fades into the fill over one pixel.
                    float inner = border > 0 ? Mathf.Clamp01(border + 0.5f + dist) : 0f;
                    // Texture row 0 is the bottom, so grad runs 0 at the bottom to 1 at the top.
                    // With fill 0.30 and gradient 0.1, brightness runs from 0.27 at the bottom to
                    // 0.33 at the top.
                    float grad = (float)y / (size - 1);
                    float v = Mathf.Lerp(Mathf.Clamp01(fillV * (1f + gradient * (grad - 0.5f) * 2f)),
                        borderV, inner);
                    float a = Mathf.Lerp(fillA, borderA, inner) * outer;
                    pixels[y * size + x] = new Color(v, v, v, a);
                }
            }
            tex.SetPixels32(pixels);
            // No mipmaps. The second argument drops the CPU-side pixel copy once it is uploaded.
            tex.Apply(false, true);
            // The 9-slice border covers the corner radius, the border and one soft-edge pixel, so
            // corners and borders keep their size while the middle stretches.
            float slice = radius + border + 1;
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.FullRect, new Vector4(slice, slice, slice, slice));
            sprite.name = name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        // ---------------- Colour classification ----------------

        static Color Hex(ConfigEntry<string> e, Color fallback)
        {
            Color c;
            return ColorUtility.TryParseHtmlString(e.Value, out c) ? c : fallback;
        }

        static Color AccentColor(Accent a)
        {
            switch (a)
            {
                case Accent.Positive: return Hex(PositiveHex, new Color(0.36f, 0.77f, 0.42f));
                case Accent.Danger: return Hex(DangerHex, new Color(0.88f, 0.34f, 0.31f));
                case Accent.Info: return Hex(InfoHex, new Color(0.37f, 0.66f, 0.91f));
                case Accent.Warning: return Hex(WarningHex, new Color(0.91f, 0.69f, 0.29f));
                default: return Hex(NeutralHex, new Color(0.69f, 0.76f, 0.77f));
            }
        }

        /// <summary>
        /// Hue, saturation and value all run from 0 to 1. Greys and dark colours are Neutral.
        /// Otherwise hue picks the bucket: orange (1, 0.5, 0) has hue about 0.083 and gives
        /// Warning. A blue such as (0.2, 0.4, 0.9) has hue about 0.62 and gives Info. Hues between
        /// 0.75 and 0.92 fall back to Neutral.
        /// </summary>
        private static Accent Classify(Color c)
        {
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            if (s < 0.28f || v < 0.2f) return Accent.Neutral;
            if (h < 0.05f || h > 0.92f) return Accent.Danger;
            if (h < 0.16f) return Accent.Warning;
            if (h < 0.47f) return Accent.Positive;
            if (h < 0.75f) return Accent.Info;
            return Accent.Neutral;
        }

        /// <summary>
        /// Rec. 709 luminance weights; alpha is ignored. White gives 1, and (0.2, 0.2, 0.2) gives
        /// 0.2.
        /// </summary>
        private static float Luma(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

        // ---------------- Styling ----------------

        public static void TryApply(Selectable s)
        {
            if (s == null || applying) return;
            // Already themed controls are left alone. Restyle removes the entry first to force a
            // new pass.
            if (Entries.ContainsKey(s.GetInstanceID())) return;

            var hint = s.GetComponent<ThemeHint>();
            // A hint with always set bypasses the Enabled switch, the world-space check, the
            // exclusion list and the label-or-panel test.
            bool forced = hint != null && hint.always;
            if (!Enabled.Value && !forced) return;

            Kind kind;
            // Only buttons, input fields and dropdowns are themed here; toggles, sliders and other
            // selectables return.
            if (s is Button) kind = Kind.Button;
            else if (s is TMP_InputField || s is InputField || s is TMP_Dropdown || s is Dropdown) kind = Kind.Field;
            else return;

            // Skip in world space unless forced, and skip very transparent images.
            if (!forced && !StyleWorldSpace.Value)
            {
                var canvas = s.GetComponentInParent<Canvas>();
                // Checks the root canvas, so controls on nested canvases under a world-space root
                // are skipped as well.
                if (canvas != null && canvas.rootCanvas.renderMode == RenderMode.WorldSpace) return;
            }
            var img = s.targetGraphic as Image;
            if (img == null || img.color.a < 0.05f) return;
            if (!forced && IsExcluded(s)) return;

            var label = (kind == Kind.Button) ? FindLabel(s) : null;
            bool hasLabel = label != null && !string.IsNullOrWhiteSpace(label.text);
            // Fields never look for a label, so an unforced field is themed only when its image
            // passes LooksLikePanel.
            if (!forced && !hasLabel && !LooksLikePanel(img)) return;

            var color = img.color;
            // With a colour-tint transition, what the player sees is the image colour times the
            // normal tint. A white image with normal tint (0.9, 0.2, 0.2) samples as red and
            // classifies as Danger.
            if (s.transition == Selectable.Transition.ColorTint) color *= s.colors.normalColor;

            // Writing the theme's own fill colour back into `img.color` runs through the
            // patch on Graphic.set_color, which reclassifies and undoes exactly what
            // Style() did — so button colours must be sampled before registering.
            var accent = hint != null && hint.accent != Accent.Auto ? hint.accent
                       : kind == Kind.Field ? Accent.Neutral : Classify(color);
            // The snapshot is taken before Style changes anything, so it holds the game's own
            // look.
            var entry = Capture(s, img, kind, accent, forced);

            entry.label = label;
            // The game's label colour is kept so ReadableLabel and Restore always start from it,
            // not from a colour the theme wrote.
            if (entry.label != null) entry.labelColor = entry.label.color;
            Register(entry);
            Style(entry);

            // Dropdown popups are themed together with their owner, because their rows never reach
            // TryApply themselves.
            if (s is TMP_Dropdown dd)
            {
                PolishDropdown(dd);
                if (dd.template != null) ThemeDropdownTemplate(dd.template, forced);
            }
            if (s is Dropdown legacyDd && legacyDd.template != null)
                ThemeDropdownTemplate(legacyDd.template, forced);

            if (s is TMP_InputField input)
            {
                // StyleInput runs on every pass, including after Restyle, while PolishInput is
                // limited to once per field by Polished.
                StyleInput(input);
                PolishInput(input);
            }
        }

        // Controls carrying one of the listed components (by type name) keep their own look.
        internal static bool IsExcluded(Selectable s)
        {
            foreach (var mb in s.GetComponents<MonoBehaviour>())
            {
                // GetComponents can yield null entries for components whose script is missing, so
                // those are skipped.
                if (mb == null) continue;
                string typeName = mb.GetType().Name;
                foreach (var excluded in ExcludedComponents)
                    if (typeName == excluded) return true;
            }
            return false;
        }

        /// <summary>
        /// True when the rect spans its parent's full width, so offsetMin.x and offsetMax.x act as
        /// left and right insets. Other anchorings are left untouched.
        /// </summary>
        private static bool Stretched(RectTransform rt)
            => rt != null && Mathf.Approximately(rt.anchorMin.x, 0f) && Mathf.Approximately(rt.anchorMax.x, 1f);

        // Adjusts the stock TMP_Dropdown layout: a small arrow pushed to the right, the
        // caption inset from both edges, taller popup rows with a small checkmark slot,
        // single-line text at a fixed size and a padded popup viewport.
        private static void PolishDropdown(TMP_Dropdown dd)
        {
            if (!Polished.Add(dd.GetInstanceID())) return;

            var arrow = dd.transform.Find("Arrow") as RectTransform;
            // Only an arrow anchored to the dropdown's right edge is moved.
            bool rightArrow = arrow != null && Mathf.Approximately(arrow.anchorMin.x, 1f)
                && Mathf.Approximately(arrow.anchorMax.x, 1f);
            if (rightArrow)
            {
                arrow.sizeDelta = new Vector2(ArrowSize, ArrowSize);
                // With a centred pivot this is -(14 + 6.5) = -20.5, which puts the arrow's right
                // edge 14 units in from the dropdown's edge.
                arrow.anchoredPosition = new Vector2(-(TextInset + ArrowSize * (1f - arrow.pivot.x)), 0f);
                var arrowImg = arrow.GetComponent<Image>();
                if (arrowImg != null)
                {
                    arrowImg.preserveAspect = true;
                    var ac = arrowImg.color;
                    arrowImg.color = new Color(ac.r, ac.g, ac.b, ac.a * 0.85f);
                }
            }

            var captionRt = dd.captionText != null ? dd.captionText.rectTransform : null;
            if (Stretched(captionRt))
            {
                captionRt.offsetMin = new Vector2(TextInset, captionRt.offsetMin.y);
                // Leaves room for the arrow plus a TextInset gap: -(14 + 13 + 14) = -41.
                captionRt.offsetMax = new Vector2(rightArrow ? -(TextInset + ArrowSize + TextInset) : -TextInset,
                    captionRt.offsetMax.y);
                // Resets any vertical shift of the caption so it sits centred between its anchors.
                captionRt.anchoredPosition = new Vector2(captionRt.anchoredPosition.x, 0f);
                dd.captionText.overflowMode = TextOverflowModes.Ellipsis;
                dd.captionText.alignment = TextAlignmentOptions.MidlineLeft;
            }

            var itemRt = dd.itemText != null ? dd.itemText.rectTransform : null;
            var row = itemRt != null ? itemRt.parent as RectTransform : null;
            if (row != null)
            {
                // Rows shorter than ItemHeight grow to it; a 20-unit row becomes 30, and taller
                // rows keep their height.
                row.sizeDelta = new Vector2(row.sizeDelta.x, Mathf.Max(row.rect.height, ItemHeight));
            }
            var check = row != null ? row.Find("Item Checkmark") as RectTransform : null;
            // The checkmark is moved only when it is anchored to the row's left edge. It becomes
            // 12 by 12, placed at the text inset.
            if (check != null && Mathf.Approximately(check.anchorMin.x, 0f)
                && Mathf.Approximately(check.anchorMax.x, 0f))
            {
                check.sizeDelta = new Vector2(12f, 12f);
                check.anchoredPosition = new Vector2(TextInset, 0f);
            }
            if (Stretched(itemRt))
            {
                // Item text starts 30 units from the left, past the checkmark at 14, and stops
                // TextInset short of the right edge.
                itemRt.offsetMin = new Vector2(ItemHeight, 0f);
                itemRt.offsetMax = new Vector2(-TextInset, 0f);
                dd.itemText.alignment = TextAlignmentOptions.MidlineLeft;
                dd.itemText.overflowMode = TextOverflowModes.Ellipsis;
            }

            // Fix the caption and item text at the caption's size (item text capped at 18).
            float rowSize = dd.captionText != null ? (dd.captionText.enableAutoSizing
                    ? dd.captionText.fontSizeMax : dd.captionText.fontSize)
                : (dd.itemText != null ? dd.itemText.fontSize : 0f);
            // A size of 0 means nothing usable was found, so the text settings are left as they
            // are.
            if (dd.itemText != null && rowSize > 0f)
            {
                dd.itemText.enableAutoSizing = false;
                dd.itemText.enableWordWrapping = false;
                dd.itemText.fontSize = Mathf.Min(rowSize, 18f);
            }
            if (dd.captionText != null && rowSize > 0f)
            {
                dd.captionText.enableAutoSizing = false;
                dd.captionText.enableWordWrapping = false;
                dd.captionText.fontSize = rowSize;
            }

            var viewport = dd.template != null ? dd.template.Find("Viewport") as RectTransform : null;
            if (viewport != null && Stretched(viewport))
            {
                // Gives the popup list 4 units of padding at the bottom and top.
                viewport.offsetMin = new Vector2(viewport.offsetMin.x, 4f);
                viewport.offsetMax = new Vector2(viewport.offsetMax.x, -4f);
            }
        }

        private static void PolishInput(TMP_InputField input)
        {
            if (!Polished.Add(input.GetInstanceID())) return;
            // Keep at least the text inset on both sides of the viewport.
            var vp = input.textViewport;
            if (Stretched(vp))
            {
                // Max and Min keep any larger existing padding. A left offset of 10 becomes 14,
                // one of 20 stays 20, and a right offset of -5 becomes -14.
                vp.offsetMin = new Vector2(Mathf.Max(vp.offsetMin.x, TextInset), vp.offsetMin.y);
                vp.offsetMax = new Vector2(Mathf.Min(vp.offsetMax.x, -TextInset), vp.offsetMax.y);
            }
        }

        // Unlabelled controls are only touched when their image looks like a panel
        // (no sprite, a theme sprite, a sliced/tiled or bordered sprite, or a telling name).
        private static bool LooksLikePanel(Image img)
        {
            var s = img.sprite;
            if (s == null) return true;
            // Theme sprites pass, so an image styled earlier by the theme is still accepted.
            if (s.name.StartsWith("NOTheme_")) return true;
            if (img.type == Image.Type.Sliced || img.type == Image.Type.Tiled) return true;
            if (s.border.sqrMagnitude > 0.01f) return true;
            string n = s.name.ToLowerInvariant();
            return n.Contains("uisprite") || n.Contains("background") || n.Contains("inputfield")
                || n.Contains("button") || n.Contains("panel");
        }

        private static TMP_Text FindLabel(Selectable s)
        {
            TMP_Text fallback = null;
            // Searches inactive children too and skips text carrying LegacyTextMirror.Marker. It
            // returns the first text whose own GameObject is active and not blank. Otherwise it
            // returns the first candidate even if hidden or empty, or null when there is none.
            foreach (var t in s.GetComponentsInChildren<TMP_Text>(true))
            {
                if (t.GetComponent<LegacyTextMirror.Marker>() != null) continue;
                if (fallback == null) fallback = t;
                if (t.gameObject.activeSelf && !string.IsNullOrWhiteSpace(t.text)) return t;
            }
            return fallback;
        }

        private static Entry Capture(Selectable s, Image img, Kind kind, Accent accent, bool forced)
        {
            return new Entry
            {
                sel = s, kind = kind, accent = accent, forced = forced,
                img = img, sprite = img.sprite, type = img.type, color = img.color,
                ppum = img.pixelsPerUnitMultiplier,
                colors = s.colors, transition = s.transition,
            };
        }

        private static void Register(Entry e)
        {
            // Adding the same selectable, image or label again overwrites the earlier mapping.
            Entries[e.sel.GetInstanceID()] = e;
            ByImage[e.img.GetInstanceID()] = e;
            if (e.label != null) ByLabel[e.label.GetInstanceID()] = e;
        }

        private static void Style(Entry e)
        {
            applying = true;
            try
            {
                var img = e.img;
                var hint = e.sel.GetComponent<ThemeHint>();
                var look = hint != null ? hint.look : ButtonLook.Auto;
                // A button is drawn as ghost when its hint asks for Text, or when the hint is Auto
                // and the global style is text. Scrollbars and non-buttons never are.
                bool ghost = look == ButtonLook.Text || (look == ButtonLook.Auto && TextButtons);
                e.ghost = ghost && e.kind == Kind.Button && !(e.sel is Scrollbar);

                // Ghost buttons and list rows share the borderless item sprite; boxed buttons and
                // fields get their own sprites.
                img.sprite = e.ghost ? itemSprite
                    : e.kind == Kind.Button ? buttonSprite : e.kind == Kind.Field ? fieldSprite : itemSprite;
                img.type = Image.Type.Sliced;
                img.fillCenter = true;
                // Config values below 0.25 are raised to 0.25.
                img.pixelsPerUnitMultiplier = Mathf.Max(0.25f, Scale.Value);
                // The accent goes into the Image colour to tint the greyscale sprite. Rows stay
                // white because their visible colour comes entirely from the ColorBlock.
                img.color = e.kind == Kind.Item ? Color.white : AccentColor(e.accent);

                var cb = new ColorBlock { colorMultiplier = 1f, fadeDuration = Mathf.Max(0f, FadeDuration.Value) };
                // ColorTint multiplies the image colour by these. With accent fill and hover alpha
                // 0.14, a ghost button is invisible at rest and shows the accent at 14% opacity on
                // hover. Pressed reaches 0.252 when PressedEffect is on.
                if (e.ghost)
                {
                    float a = Mathf.Clamp01(HoverAlpha.Value);
                    cb.normalColor = new Color(1f, 1f, 1f, 0f);
                    cb.highlightedColor = new Color(1f, 1f, 1f, a);
                    cb.pressedColor = PressedEffect.Value ? new Color(1f, 1f, 1f, Mathf.Clamp01(a * 1.8f)) : cb.highlightedColor;
                    cb.selectedColor = cb.normalColor;
                    cb.disabledColor = new Color(1f, 1f, 1f, 0f);
                }
                else if (e.kind == Kind.Item)
                {
                    // A white row image times the neutral accent shows that colour at 22% opacity
                    // on hover and none at rest.
                    var n = AccentColor(Accent.Neutral);
                    cb.normalColor = new Color(n.r, n.g, n.b, 0f);
                    cb.highlightedColor = new Color(n.r, n.g, n.b, 0.22f);
                    cb.pressedColor = PressedEffect.Value ? new Color(n.r, n.g, n.b, 0.32f) : cb.highlightedColor;
                    cb.selectedColor = PressedEffect.Value ? new Color(n.r, n.g, n.b, 0.12f) : cb.normalColor;
                    cb.disabledColor = new Color(n.r, n.g, n.b, 0f);
                }
                else
                {
                    // Boxed controls rest at 80% of the accent's brightness and light to the full
                    // accent on hover. Disabled ones drop to half brightness at 45% opacity.
                    cb.normalColor = new Color(0.80f, 0.80f, 0.80f, 1f);
                    cb.highlightedColor = Color.white;
                    cb.pressedColor = PressedEffect.Value ? new Color(0.62f, 0.62f, 0.62f, 1f) : cb.highlightedColor;
                    // TMP input fields stay lightened while selected, that is while being edited,
                    // even with PressedEffect off.
                    bool inputHover = e.kind == Kind.Field && e.sel is TMP_InputField;
                    cb.selectedColor = inputHover || PressedEffect.Value ? new Color(0.92f, 0.92f, 0.92f, 1f) : cb.normalColor;
                    cb.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.45f);
                }
                e.sel.colors = cb;
                // The transition is forced to ColorTint, since the ColorBlock above only applies
                // under it.
                e.sel.transition = Selectable.Transition.ColorTint;

                // The GetComponent check keeps a second ButtonExtras from being added when a
                // component is already present.
                if (e.kind == Kind.Button && !(e.sel is Scrollbar)
                    && e.sel.GetComponent<ButtonExtras>() == null)
                {
                    e.sel.gameObject.AddComponent<ButtonExtras>().Init(e.sel, e.label);
                }

                if (e.label != null) e.label.color = ReadableLabel(e, e.labelColor);
            }
            finally { applying = false; }
        }

        /// <summary>
        /// Keeps a label readable against its themed background and preserves the wanted alpha.
        /// Non-ghost labels with luma of at least 0.45 are returned unchanged. A darker label on a
        /// neutral control takes the configured text colour. On an accent control it takes the
        /// accent blended 55% toward white, so an accent of (0.36, 0.77, 0.42) gives about (0.71,
        /// 0.90, 0.74).
        /// </summary>
        private static Color ReadableLabel(Entry e, Color wanted)
        {
            // Ghost buttons sit on the page surface: a mid-tone accent text wins contrast
            // and still reads as coloured.
            if (e.ghost && e.accent != Accent.Neutral)
            {
                var lit = Color.Lerp(AccentColor(e.accent), Color.white, 0.2f);
                lit.a = wanted.a;
                return lit;
            }
            if (Luma(wanted) >= 0.45f) return wanted;
            var light = Hex(TextHex, new Color(0.90f, 0.95f, 0.93f));
            var ac = AccentColor(e.accent);
            var lifted = e.accent == Accent.Neutral ? light : Color.Lerp(ac, Color.white, 0.55f);
            lifted.a = wanted.a;
            return lifted;
        }

        // Gives the popup frame the panel sprite, styles list rows as neutral items and
        // scrollbar handles as neutral buttons.
        private static void ThemeDropdownTemplate(RectTransform template, bool forced)
        {
            var frame = template.GetComponent<Image>();
            // A frame image that is already a themed control's image is left to that control's
            // Entry.
            if (frame != null && !ByImage.ContainsKey(frame.GetInstanceID()))
            {
                frame.sprite = panelSprite;
                frame.type = Image.Type.Sliced;
                frame.pixelsPerUnitMultiplier = Mathf.Max(0.25f, Scale.Value);
                frame.color = AccentColor(Accent.Neutral);
            }
            foreach (var toggle in template.GetComponentsInChildren<Toggle>(true))
            {
                // Rows are registered, so later Refresh calls can find them and restyle them
                // directly.
                if (Entries.ContainsKey(toggle.GetInstanceID())) continue;
                var img = toggle.targetGraphic as Image;
                if (img == null) continue;
                var row = Capture(toggle, img, Kind.Item, Accent.Neutral, forced);
                Register(row);
                Style(row);
            }
            foreach (var sb in template.GetComponentsInChildren<Scrollbar>(true))
            {
                var img = sb.targetGraphic as Image;
                if (img != null && !Entries.ContainsKey(sb.GetInstanceID()))
                {
                    // The scrollbar handle is styled as a neutral button. Style keeps scrollbars
                    // out of ghost mode and gives them no ButtonExtras.
                    var knob = Capture(sb, img, Kind.Button, Accent.Neutral, forced);
                    Register(knob);
                    Style(knob);
                }
                // The scrollbar's own image is the track: keep it a dim groove.
                var trackImg = sb.GetComponent<Image>();
                if (trackImg != null)
                {
                    trackImg.sprite = itemSprite;
                    trackImg.type = Image.Type.Sliced;
                    trackImg.color = new Color(0f, 0f, 0f, 0.25f);
                }
            }
        }

        private static void StyleInput(TMP_InputField input)
        {
            // The caret takes the text colour at full opacity, or the configured text colour
            // (white if unparsable) when there is no text component.
            var textColor = input.textComponent != null ? input.textComponent.color : Hex(TextHex, Color.white);
            input.customCaretColor = true;
            input.caretColor = new Color(textColor.r, textColor.g, textColor.b, 1f);
            input.caretWidth = Mathf.Max(input.caretWidth, 2);
            // Selected text is highlighted in the Info accent at 35% opacity.
            input.selectionColor = new Color(AccentColor(Accent.Info).r, AccentColor(Accent.Info).g,
                AccentColor(Accent.Info).b, 0.35f);
        }

        private static void Restore(Entry e)
        {
            applying = true;
            try
            {
                // Only the image and label maps are cleared here. The Entries record is removed by
                // the caller, Restyle or Refresh.
                ByImage.Remove(e.img.GetInstanceID());
                if (e.label != null) ByLabel.Remove(e.label.GetInstanceID());
                e.img.sprite = e.sprite;
                e.img.type = e.type;
                e.img.color = e.color;
                e.img.pixelsPerUnitMultiplier = e.ppum;
                e.sel.colors = e.colors;
                e.sel.transition = e.transition;
                var extras = e.sel.GetComponent<ButtonExtras>();
                if (extras != null)
                {
                    extras.RestoreLabel();
                    // DestroyImmediate removes the component at once. A TryApply later in the same
                    // frame then finds no ButtonExtras and adds a fresh one; a deferred Destroy
                    // would still be present and make Style skip it.
                    GameObject.DestroyImmediate(extras);
                }
                if (e.label != null) e.label.color = e.labelColor;
            }
            finally { applying = false; }
        }

        public static void Restyle(Selectable s)
        {
            if (s == null) return;
            Entry old;
            // A selectable without an entry goes straight to TryApply.
            if (Entries.TryGetValue(s.GetInstanceID(), out old))
            {
                Restore(old);
                Entries.Remove(s.GetInstanceID());
            }
            TryApply(s);
        }

        // Full rebuild: restore everything, re-capture the live controls, style again.
        // Cheap enough to run when settings change.
        public static void Refresh()
        {
            // Sprites are rebuilt first, so the restyling below picks up new radius, border, fill
            // and scale settings.
            RebuildSprites();

            // Restore every live entry so original sprites/colors come back, then start fresh.
            var all = new List<Entry>();
            // Entries whose selectable or image has been destroyed fail the Unity null check and
            // are dropped for good.
            foreach (var e in Entries.Values)
                if (e.sel != null && e.img != null) all.Add(e);

            foreach (var e in all) Restore(e);
            Entries.Clear();
            ByImage.Clear();
            ByLabel.Clear();

            foreach (var e in all)
            {
                // With the theme disabled, only hint-forced controls are restyled; the rest keep
                // the look Restore gave back.
                if (!Enabled.Value && !e.forced) continue;
                // List rows are not picked up by TryApply, so re-style them directly.
                if (e.kind == Kind.Item)
                {
                    // The row is captured again after Restore, so its snapshot holds the original
                    // state, not the theme's.
                    var row = Capture(e.sel, e.img, Kind.Item, Accent.Neutral, e.forced);
                    Register(row);
                    Style(row);
                    continue;
                }
                TryApply(e.sel);
            }

            // Catches selectables not themed before. Already registered ones return at TryApply's
            // Entries check.
            if (Enabled.Value)
                foreach (var sel in Selectable.allSelectablesArray)
                    TryApply(sel);
        }

        // ---------------- Remaps driven by the patches ----------------

        // A themed control that a script recolours through Graphic.set_color gets the
        // theme's accent colour for the new colour instead, keeping the requested alpha.
        internal static void RemapImageColor(Graphic g, ref Color value)
        {
            if (applying || ByImage.Count == 0) return;
            Entry e;
            // List rows are left alone, since their image colour must stay white for the row tint
            // to work.
            if (!ByImage.TryGetValue(g.GetInstanceID(), out e) || e.kind == Kind.Item) return;
            // Near-transparent writes pass through untouched, so a script can still hide a themed
            // control.
            if (value.a < 0.05f) return;

            // Fields always stay neutral; buttons are reclassified from the requested colour. A
            // write of (0.9, 0.2, 0.2, 0.5) becomes the Danger accent at alpha 0.5.
            var accent = e.kind == Kind.Field ? Accent.Neutral : Classify(value);
            var c = AccentColor(accent);
            c.a = Mathf.Clamp01(value.a);
            value = c;

            // Ghost buttons have no visible fill, so the new accent is carried by the label.
            if (e.ghost && e.accent != accent && e.sel.GetComponent<ThemeHint>() == null)
            {
                e.accent = accent;
                if (e.label != null)
                {
                    applying = true;
                    // This write runs under applying, so RemapLabelColor does not process the
                    // already readable colour a second time. It starts from the game's label
                    // colour, as Style does, not from the old accent's, and keeps the present alpha.
                    var wanted = new Color(e.labelColor.r, e.labelColor.g, e.labelColor.b, e.label.color.a);
                    try { e.label.color = ReadableLabel(e, wanted); }
                    finally { applying = false; }
                }
            }
        }

        internal static void RemapLabelColor(TMP_Text t, ref Color value)
        {
            if (applying || ByLabel.Count == 0) return;
            Entry e;
            if (!ByLabel.TryGetValue(t.GetInstanceID(), out e)) return;
            // Every colour the game writes to a themed label is passed through ReadableLabel, so
            // later dark colours stay readable.
            value = ReadableLabel(e, value);
        }
    }
}
