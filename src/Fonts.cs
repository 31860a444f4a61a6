/*
 * Replaces menu fonts with one configured TextMeshPro font asset. FontPatches calls Apply for each
 * enabled text component. A TextMeshProUGUI element gets the target font and a matching material
 * directly, and its original font, material and auto-size settings are recorded once in Changed. A
 * legacy Text element instead gets a LegacyTextMirror, which draws a TextMeshProUGUI copy over the
 * hidden original and keeps it in step every frame. Target looks the font up lazily and retries
 * every five seconds until it is found. Refresh undoes every recorded change and mirror, forgets
 * the resolved font and runs SweepAll again.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LoadoutPresets
{
    // Makes every menu element use ONE font (configurable TMP font asset), replacing other TMP fonts and
    // mirroring legacy UI Text into TextMeshPro.
    internal static class Fonts
    {
        internal static ConfigEntry<bool> Enabled;
        private static ConfigEntry<string> FontName;
        private static ConfigEntry<string> KeepFonts;
        /// <summary>
        /// Starts empty and is rebuilt from KeepFonts on every resolution attempt in Target. Apply
        /// reads Target before it consults this set.
        /// </summary>
        private static HashSet<string> keep = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Must run before any Apply or Target call, because those read the entries directly.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Fonts", "UnifyFonts", true, "Use one font for all menu text (never Unity's default fonts).");
            FontName = cfg.Bind("Fonts", "FontAsset", "regular_comfortable SDF", "TextMeshPro font asset to use everywhere (default is the game's Brass Mono). A family name like 'Brass Mono' also works.");
            KeepFonts = cfg.Bind("Fonts", "KeepFonts", "Magzetician Regular SDF", "Comma-separated font assets that are never replaced (HUD/MFD fonts).");
        }

        /// <summary>
        /// Keyed by instance ID and holding each TMP element's state from before its first swap.
        /// Later swaps do not overwrite an entry, so Refresh restores the first-seen font and
        /// material.
        /// </summary>
        private static readonly Dictionary<int, Orig> Changed = new Dictionary<int, Orig>();
        /// <summary>
        /// Maps an element's previous material to the material used with the target font, so
        /// elements that shared a material also share its replacement.
        /// </summary>
        private static readonly Dictionary<Material, Material> MaterialCache = new Dictionary<Material, Material>();
        internal static readonly List<LegacyTextMirror> Mirrors = new List<LegacyTextMirror>();
        private static TMP_FontAsset target;
        private static bool resolved, warned;
        private static float nextAttempt;

        internal static TMP_FontAsset Target
        {
            get
            {
                // Once a font is found, the result stays fixed until Refresh clears resolved.
                // While none is found, a lookup runs at most every five seconds, and calls in
                // between return null, so Apply does nothing during that window.
                if (resolved) return target;
                if (Time.realtimeSinceStartup < nextAttempt) return null;
                nextAttempt = Time.realtimeSinceStartup + 5f;

                // Keep-list: fonts we must never replace, matched by asset name.
                keep = new HashSet<string>(KeepFonts.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
                                           System.StringComparer.OrdinalIgnoreCase);

                string want = FontName.Value.Trim();
                // Objects already in memory are searched first. Assets in Resources folders are
                // loaded only if nothing matches there.
                target = Pick(Resources.FindObjectsOfTypeAll<TMP_FontAsset>(), want)
                      ?? Pick(Resources.LoadAll<TMP_FontAsset>(""), want);

                if (target != null)
                {
                    resolved = true;
                    Plugin.Log.LogInfo($"Menu font: {target.name} ({target.faceInfo.familyName})");
                }
                else if (!warned)
                {
                    // Logged once per resolution cycle, listing the distinct names of the loaded
                    // font assets that FontAsset could be set to.
                    warned = true;
                    Plugin.Log.LogWarning($"Font '{want}' not found. Loaded fonts: " +
                        string.Join(", ", Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Select(f => f.name).Distinct()));
                }
                return target;
            }
        }

        /// <summary>Exact name first, then a prefix match on the face family.</summary>
        private static TMP_FontAsset Pick(IEnumerable<TMP_FontAsset> fonts, string want)
        {
            // For example, 'Brass Mono' matches no asset name exactly but does match any asset
            // whose family name begins with it. When several fonts match, the first in enumeration
            // order wins.
            return fonts.FirstOrDefault(f => f != null && string.Equals(f.name, want, System.StringComparison.OrdinalIgnoreCase))
                ?? fonts.FirstOrDefault(f => f != null && f.faceInfo.familyName != null &&
                                             f.faceInfo.familyName.StartsWith(want, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Text under a world-space root canvas is not menu text unless world-space styling is on.</summary>
        private static bool IsMenuText(Component c)
        {
            // With world-space styling on, every element counts as menu text. Otherwise text
            // counts unless its root canvas renders in world space, and text with no parent canvas
            // counts too.
            if (Theme.StyleWorldSpace.Value) return true;
            var canvas = c.GetComponentInParent<Canvas>();
            return canvas == null || canvas.rootCanvas.renderMode != RenderMode.WorldSpace;
        }

        private static Material MaterialFor(Material old)
        {
            // Requires target to be set. Apply checks Target for null before calling this.
            var atlas = target.material;
            if (old == null) return atlas;
            // A cached material that Unity has since destroyed compares equal to null and is
            // rebuilt.
            if (MaterialCache.TryGetValue(old, out var cached) && cached != null) return cached;

            // If the element carried effects (outline, underlay), copy those onto a clone of the font's
            // material. Plain elements use the font's atlas material as is.
            bool effectful =
                (old.HasProperty(ShaderUtilities.ID_OutlineWidth) && old.GetFloat(ShaderUtilities.ID_OutlineWidth) > 0.001f)
                || old.IsKeywordEnabled("UNDERLAY_ON") || old.IsKeywordEnabled("UNDERLAY_INNER");

            Material mat = atlas;
            if (effectful)
            {
                // The clone is named after both materials and is hidden and never saved with the
                // scene.
                mat = new Material(atlas) { name = atlas.name + " (" + old.name + ")", hideFlags = HideFlags.HideAndDontSave };
                foreach (var p in new[] { "_OutlineWidth", "_OutlineColor", "_OutlineSoftness", "_FaceDilate",
                                          "_UnderlayColor", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness" })
                    if (old.HasProperty(p) && mat.HasProperty(p))
                    {
                        // Names ending in Color are copied as colors and all others as floats. A
                        // property missing on either shader is skipped.
                        if (p.EndsWith("Color")) mat.SetColor(p, old.GetColor(p)); else mat.SetFloat(p, old.GetFloat(p));
                    }
                // Keywords are only ever enabled here, so the clone also keeps every keyword the
                // atlas material already had.
                foreach (var kw in new[] { "OUTLINE_ON", "UNDERLAY_ON", "UNDERLAY_INNER" })
                    if (old.IsKeywordEnabled(kw)) mat.EnableKeyword(kw);
            }

            // For plain elements the cache holds the shared atlas material itself, so no new
            // material is created for them.
            MaterialCache[old] = mat;
            return mat;
        }

        // ------------------------------------------------------------------ TMP → TMP (exact swap)

        public static void Apply(TMP_Text t)
        {
            if (t == null || !Enabled.Value) return;
            if (t is TextMeshPro) return; // world-space
            if (t.GetComponent<LegacyTextMirror.Marker>() != null) return; // ours

            var target = Target;
            // An element already on the target font returns here, so repeated enables of the same
            // element do nothing.
            if (target == null || t.font == target || t.font == null) return;
            if (keep.Contains(t.font.name)) return;
            if (!IsMenuText(t)) return;

            // Leave text alone that our font cannot render.
            if (!string.IsNullOrEmpty(t.text) && !target.HasCharacters(t.text, out uint[] _, true, true))
                return;

            // The character check above covers only the text present at the time of this call.
            int id = t.GetInstanceID();
            if (!Changed.ContainsKey(id))
                Changed[id] = new Orig { tmp = t, font = t.font, mat = t.fontSharedMaterial,
                                         autoSize = t.enableAutoSizing, sizeMin = t.fontSizeMin, sizeMax = t.fontSizeMax };

            // The old material is read before the font is assigned, so MaterialFor maps from the
            // element's own material.
            var oldMat = t.fontSharedMaterial;
            t.font = target;
            t.fontSharedMaterial = MaterialFor(oldMat);
        }

        // ------------------------------------------------------------------ legacy Text → live TMP mirror

        public static void Apply(Text t)
        {
            // Reading Target first means the static field passed to Create below holds the
            // resolved font.
            if (t == null || !Enabled.Value || Target == null || !IsMenuText(t)) return;
            if (t.GetComponent<LegacyTextMirror>() != null) return; // already mirrored
            // Mirrors tracks every mirror that is created, so Refresh can remove them all.
            Mirrors.Add(LegacyTextMirror.Create(t, target));
        }

        // ------------------------------------------------------------------ revert

        public static void Refresh()
        {
            // Restore the original TMP fonts, drop all mirrors, then re-resolve the font and re-apply.
            foreach (var o in Changed.Values)
            {
                // Elements destroyed since their swap compare equal to null and are skipped.
                if (o.tmp == null) continue;
                o.tmp.font = o.font;
                o.tmp.fontSharedMaterial = o.mat;
                o.tmp.enableAutoSizing = o.autoSize;
                o.tmp.fontSizeMin = o.sizeMin;
                o.tmp.fontSizeMax = o.sizeMax;
            }
            Changed.Clear();
            foreach (var m in Mirrors)
                if (m != null) m.Remove();
            Mirrors.Clear();
            MaterialCache.Clear();
            resolved = false; warned = false; nextAttempt = 0f;    // re-resolve (font set changed)
            // Re-applies to all current text, so new settings take effect without waiting for
            // components to be re-enabled.
            SweepAll();
        }

        public static void SweepAll()
        {
            if (!Enabled.Value) return;
            // Only TextMeshProUGUI is swept, matching Apply's skip of world-space TextMeshPro.
            // FindObjectsOfType returns only active objects.
            foreach (var t in Object.FindObjectsOfType<TextMeshProUGUI>()) Apply(t);
            foreach (var t in Object.FindObjectsOfType<Text>()) Apply(t);
        }

        /// <summary>
        /// Snapshot of one TMP element before its first swap. Refresh restores the auto-size fields
        /// together with the font and material.
        /// </summary>
        private class Orig
        {
            public TMP_Text tmp;
            public TMP_FontAsset font;
            public Material mat;
            public bool autoSize;
            public float sizeMin;
            public float sizeMax;
        }
    }

    // ------------------------------------------------------------------

    // Mirrors a legacy UnityEngine.UI.Text into a live TextMeshProUGUI child.
    // The mirror shows; the original goes to alpha 0 but stays enabled, so the game's own logic keeps
    // working against its component exactly as before.
    internal class LegacyTextMirror : MonoBehaviour
    {
        /// <summary>
        /// Tag on the mirror's own GameObject. Fonts.Apply(TMP_Text) checks for it and leaves
        /// mirror text alone.
        /// </summary>
        internal class Marker : MonoBehaviour { }
        private Text src;
        private TextMeshProUGUI dst;
        private string lastText;
        private int lastSize;
        private TextAnchor lastAnchor;

        private float baseSize;          // source size (best-fit max or fontSize) * SizeScale
        private float fitSize;           // applied size: base, shrunk to fit the clip box
        private RectTransform fitRect;   // clip box the text must fit (the enclosing button)
        private Transform group;         // shared size for all mirrors under one button parent
        private bool constrained;        // inside a button or wrapping text
        /// <summary>
        /// -1 never equals a real width, so the first width check always counts as a change.
        /// </summary>
        private float lastWidth = -1f;
        /// <summary>
        /// The base is the source size times 0.9, so 20 becomes 18. Fitting never shrinks below
        /// half of that base.
        /// </summary>
        private const float SizeScale = 0.90f;
        private const float MinScale = 0.5f;

        public static LegacyTextMirror Create(Text src, TMP_FontAsset font)
        {
            // The controller lives on the source's GameObject, which is how Fonts.Apply(Text)
            // detects an existing mirror.
            var m = src.gameObject.AddComponent<LegacyTextMirror>();
            m.src = src;

            var go = new GameObject("TMP Mirror", typeof(RectTransform));
            go.layer = src.gameObject.layer;
            go.AddComponent<Marker>();
            var rt = (RectTransform)go.transform;
            // Parented without keeping its world position and stretched with zero offsets, so the
            // mirror exactly fills the source's rect.
            rt.SetParent(src.transform, false);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;

            // Ignored by layout groups.
            go.AddComponent<LayoutElement>().ignoreLayout = true;

            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.font = font;
            tmp.fontSharedMaterial = font.material;
            tmp.raycastTarget = false;
            // Wrapping follows the source's horizontal overflow. Auto-sizing is off because
            // ComputeFit and ApplySize choose the size instead.
            tmp.richText = src.supportRichText;
            tmp.enableWordWrapping = src.horizontalOverflow == HorizontalWrapMode.Wrap;
            tmp.overflowMode = TextOverflowModes.Overflow;    // never ellipsis-truncate on its own
            tmp.enableAutoSizing = false;
            m.dst = tmp;

            var btn = src.GetComponentInParent<Button>();
            // A button excluded by Theme counts as no button. The text is then fitted to its own
            // rect and joins no group.
            if (btn != null && Theme.IsExcluded(btn)) btn = null;
            m.constrained = btn != null || src.horizontalOverflow == HorizontalWrapMode.Wrap;
            if (btn != null) m.fitRect = (RectTransform)btn.transform;

            // Sizing group = the button's parent: all mirrors there share the smallest fitted size.
            if (btn != null && btn.transform.parent != null)
            {
                m.group = btn.transform.parent;
                List<LegacyTextMirror> ms;
                // Groups is static and keyed by the button's parent, so sibling buttons share one
                // list.
                if (!Groups.TryGetValue(m.group, out ms)) Groups[m.group] = ms = new List<LegacyTextMirror>();
                ms.Add(m);
            }
            // The forced first Sync copies text, size and alignment and computes the fit at once,
            // so the mirror is correct before its first LateUpdate.
            m.Sync(force: true);
            return m;
        }

        private void ComputeFit()
        {
            // The width is stored so that Sync can detect a later resize.
            float w = (fitRect != null ? fitRect : (RectTransform)dst.transform).rect.width;
            lastWidth = w;
            // Unconstrained, wrapping, near-zero-width or empty text keeps the base size.
            if (!constrained || dst.enableWordWrapping || w <= 1f || string.IsNullOrEmpty(dst.text))
            { fitSize = baseSize; return; }
            // Preferred width at the current font size, scaled to the base size.
            float at = dst.fontSize > 0f ? dst.fontSize : baseSize;
            var pref = dst.GetPreferredValues(dst.text, Mathf.Infinity, Mathf.Infinity);
            // Width is measured at the current size and scaled linearly to the base. For example,
            // 100 measured at size 9 with a base of 18 gives a natural width of 200.
            float natural = pref.x * (baseSize / at);
            float avail = w - 2f * Theme.TextInset;     // inset on each side
            // Bring the clip rect's width into the text's own scale.
            if (fitRect != null)
            {
                float cs = dst.transform.lossyScale.x;
                float rs = Mathf.Max(1e-5f, fitRect.lossyScale.x);
                // r is the mirror's horizontal world scale relative to the button's. At r = 2,
                // each text unit spans two button units, so the available width halves.
                float r = cs / rs;
                if (r > 1e-4f) avail = avail / r;
            }
            // Example: base 18, natural width 200, a button 160 wide and an inset of 4 give avail
            // 152, so fitSize = max(9, 18 × 152 / 200) = 13.68. A natural width of 400 would give
            // 6.84, which is clamped to 9.
            fitSize = natural <= avail ? baseSize : Mathf.Max(baseSize * MinScale, baseSize * avail / natural);
        }

        private void ApplySize()
        {
            float s = fitSize;
            List<LegacyTextMirror> ms;
            // Every mirror in the group takes the smallest positive fitSize among its members, so
            // labels across sibling buttons end up the same size. Destroyed members are pruned
            // here.
            if (group != null && Groups.TryGetValue(group, out ms))
            {
                ms.RemoveAll(m => m == null);
                foreach (var m in ms) if (m.fitSize > 0f) s = Mathf.Min(s, m.fitSize);
            }
            // The size is assigned only when it differs, so an unchanged size is not reassigned
            // each frame.
            if (s > 0f && !Mathf.Approximately(dst.fontSize, s)) dst.fontSize = s;
        }

        // ------------------------------------------------------------------

        private void Sync(bool force)
        {
            if (src == null || dst == null) return;
            bool recompute = force;

            if (force || src.text != lastText)
            {
                lastText = src.text;
                dst.text = src.text;
                recompute = true;
            }
            if (force || src.fontSize != lastSize)
            {
                lastSize = src.fontSize;
                // With best fit on, the source's maximum best-fit size is the base, so a maximum
                // of 24 gives 21.6.
                baseSize = (src.resizeTextForBestFit ? src.resizeTextMaxSize : src.fontSize) * SizeScale;
                // Outside the forced call, the size is left to ApplySize, which may shrink it.
                if (force) dst.fontSize = baseSize;
                recompute = true;
            }
            float rw = (fitRect != null ? fitRect : (RectTransform)dst.transform).rect.width;
            // The fit is recomputed on a text or size change and whenever the clip box's width
            // changes.
            if (recompute || !Mathf.Approximately(rw, lastWidth))
                ComputeFit();
            ApplySize();
            if (force || src.alignment != lastAnchor)
            {
                lastAnchor = src.alignment;
                dst.alignment = Map(src.alignment);
            }

            // Color and style are copied on every call, with no change tracking.
            dst.color = src.color;
            dst.fontStyle = (src.fontStyle == FontStyle.Bold || src.fontStyle == FontStyle.BoldAndItalic)
                ? FontStyles.Bold : FontStyles.Normal;
            if (src.fontStyle == FontStyle.Italic || src.fontStyle == FontStyle.BoldAndItalic)
                dst.fontStyle |= FontStyles.Italic;
        }

        private void LateUpdate()
        {
            // The source is gone, so this component removes itself and its mirror.
            if (src == null) { Remove(); return; }
            Sync(force: false);

            // Alpha is zeroed every frame, not once, so the source stays invisible even if its
            // alpha is changed elsewhere.
            src.canvasRenderer.SetAlpha(0f);
            // The mirror is shown only while the source component is enabled and its object is
            // active in the hierarchy.
            bool want = src.enabled && src.gameObject.activeInHierarchy;
            if (dst.gameObject.activeSelf != want) dst.gameObject.SetActive(want);
        }

        public void Remove()
        {
            // Makes the source visible again before the mirror goes away.
            if (src != null) src.canvasRenderer.SetAlpha(1f);
            if (dst != null) Destroy(dst.gameObject);
            // At once, so the re-apply that follows in Fonts.Refresh finds no mirror here and
            // makes a new one.
            DestroyImmediate(this);
        }

        /// <summary>
        /// MiddleCenter, and any value not listed, falls through to Center.
        /// </summary>
        private static TextAlignmentOptions Map(TextAnchor a)
        {
            switch (a)
            {
                case TextAnchor.UpperLeft:   return TextAlignmentOptions.TopLeft;
                case TextAnchor.UpperCenter: return TextAlignmentOptions.Top;
                case TextAnchor.UpperRight:  return TextAlignmentOptions.TopRight;
                case TextAnchor.MiddleLeft:  return TextAlignmentOptions.Left;
                case TextAnchor.MiddleRight: return TextAlignmentOptions.Right;
                case TextAnchor.LowerLeft:   return TextAlignmentOptions.BottomLeft;
                case TextAnchor.LowerCenter: return TextAlignmentOptions.Bottom;
                case TextAnchor.LowerRight:  return TextAlignmentOptions.BottomRight;
                default:                     return TextAlignmentOptions.Center;
            }
        }

        /// <summary>
        /// Lists are never removed from this map, even when empty. Only their destroyed members are
        /// pruned, in ApplySize.
        /// </summary>
        private static readonly Dictionary<Transform, List<LegacyTextMirror>> Groups =
            new Dictionary<Transform, List<LegacyTextMirror>>();
    }
}
