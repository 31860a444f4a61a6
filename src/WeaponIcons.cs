/*
 * Gives each loadout dropdown option an icon for its weapon type. Classify maps a WeaponMount to a
 * Category from its weapon info and missile seeker and caches the result, and SpriteFor lazily
 * paints one 96x48 sprite per category from signed distance functions. Harmony postfixes on
 * WeaponSelector.PopulateOptions and DropdownChanged call Decorate, which adds caption and item
 * image slots and then assigns each option's sprite through reflection on the selector's option
 * list. CaptionIconSync keeps the caption text clear of the caption icon, and StripSlots reverses
 * the slot changes.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LoadoutPresets
{
    // Adds a weapon-type icon beside each loadout option: Fox 1/2/3, A2G missile, rockets, bomb, glide bomb, nuclear, gun, pod.
    internal static class WeaponIcons
    {
        /// <summary>
        /// Decorate reads this without a null check, so BindConfig must have run before the first
        /// decoration; an exception there is caught and logged by the postfix.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Sprite size in pixels; Draw and ExportSheet index pixel arrays as y * W + x, and every
        /// shape coordinate below lives in this space with y = 0 at the bottom row.
        /// </summary>
        private const int W = 96, H = 48;

        /// <summary>
        /// AccessTools.Field yields null if the private list is absent, and Decorate then returns
        /// without touching the dropdown.
        /// </summary>
        private static readonly FieldInfo OptionsField = AccessTools.Field(typeof(WeaponSelector), "dropdownOptions");

        public static void BindConfig(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Loadout", "WeaponIcons", true,
                "Show weapon-type icons (Fox 1/2/3, A2G missile, bomb, glide bomb, nuclear, gun) in the loadout dropdowns.");
        }

        // ---- classification ----

        public enum Category { None, Fox1, Fox2, Fox3, AirToGround, Rockets, Bomb, GlideBomb, Nuclear, Gun, Pod }

        /// <summary>
        /// One classification per mount instance, computed on first request and reused, so later
        /// changes to a mount's info are not reflected.
        /// </summary>
        private static readonly Dictionary<WeaponMount, Category> Cache = new Dictionary<WeaponMount, Category>();
        /// <summary>
        /// One sprite per category, drawn on first use; Unity's null check also treats a destroyed
        /// sprite as missing, so it gets redrawn.
        /// </summary>
        private static readonly Dictionary<Category, Sprite> Sprites = new Dictionary<Category, Sprite>();

        public static Category Classify(WeaponMount mount)
        {
            if (mount == null) return Category.None;
            if (Cache.TryGetValue(mount, out Category cat)) return cat;
            cat = ClassifyUncached(mount);
            Cache[mount] = cat;
            return cat;
        }

        private static Category ClassifyUncached(WeaponMount mount)
        {
            var info = mount.info;
            if (info == null)   // mounts without weapon info count as pods unless they are hooks
                return mount.tailHook || mount.slingloadHook ? Category.None : Category.Pod;
            // Tests run in priority order: a weapon flagged both nuclear and bomb is Nuclear, and
            // glideBomb is checked before bomb so a weapon carrying both flags gets the glide
            // icon.
            if (info.nuclear) return Category.Nuclear;
            if (info.gun || info.energy) return Category.Gun;
            if (info.glideBomb) return Category.GlideBomb;
            if (info.bomb) return Category.Bomb;
            if (info.jammer || info.cargo || info.troops || mount.radar || mount.countermeasure || mount.Cargo || mount.Troops)
                return Category.Pod;
            // Anything left that is not a missile but has a weapon prefab is drawn as rockets;
            // without a prefab it gets no icon.
            if (!info.missile)
                return info.weaponPrefab != null ? Category.Rockets : Category.None;

            // Missiles rated at least as strong against surface targets as against air count as air-to-ground.
            var seeker = info.weaponPrefab != null ? info.weaponPrefab.GetComponentInChildren<MissileSeeker>(true) : null;
            // A tie goes to surface: antiAir 0.5 and antiSurface 0.5 gives AirToGround, while 0.9
            // against 0.2 falls through to the seeker checks. The seeker search includes inactive
            // children.
            if (info.effectiveness.antiAir <= info.effectiveness.antiSurface) return Category.AirToGround;

            if (seeker is IRSeeker) return Category.Fox2;
            if (seeker is SARHSeeker) return Category.Fox1;
            if (seeker is ARHSeeker) return Category.Fox3;
            // With no seeker or an unrecognised one, a positive minIR requirement yields Fox2 and
            // everything else defaults to Fox3.
            return info.targetRequirements.minIR > 0f ? Category.Fox2 : Category.Fox3;
        }

        public static Sprite SpriteFor(WeaponMount mount)
        {
            var cat = Classify(mount);
            if (cat == Category.None) return null;
            // Drawn on first request; Draw returns null only for None, which was filtered out
            // above.
            if (!Sprites.TryGetValue(cat, out Sprite sp) || sp == null)
                Sprites[cat] = sp = Draw(cat);
            return sp;
        }

        // Writes every icon side by side into one PNG for checking the artwork.
        public static void ExportSheet(string path)
        {
            var cats = (Category[])System.Enum.GetValues(typeof(Category));
            // n skips the None entry. With eleven categories, n = 10, pad = 12 and stride = 108,
            // giving a 1092 x 72 sheet with a 12px border.
            int n = cats.Length - 1, pad = H / 4, stride = W + pad;
            var tex = new Texture2D(stride * n + pad, H + pad * 2, TextureFormat.RGBA32, false);
            var fill = new Color32[tex.width * tex.height];
            for (int i = 0; i < fill.Length; i++) fill[i] = new Color32(16, 22, 28, 255);
            tex.SetPixels32(fill);
            int x0 = pad;
            foreach (var cat in cats)
            {
                if (cat == Category.None) continue;
                if (!Sprites.TryGetValue(cat, out Sprite sp) || sp == null) Sprites[cat] = sp = Draw(cat);
                var px = sp.texture.GetPixels();
                for (int yy = 0; yy < H; yy++)
                    for (int xx = 0; xx < W; xx++)
                    {
                        var s = px[yy * W + xx];
                        var bg = tex.GetPixel(x0 + xx, pad + yy);
                        // Alpha-blends the icon over the background: a pixel with alpha 0.5 ends
                        // halfway between the two colours.
                        tex.SetPixel(x0 + xx, pad + yy, Color.Lerp(bg, new Color(s.r, s.g, s.b, 1f), s.a));
                    }
                x0 += stride;
            }
            tex.Apply();
            System.IO.File.WriteAllBytes(path, tex.EncodeToPNG());
            Plugin.Log.LogInfo($"Icon sheet ({string.Join(", ", System.Array.ConvertAll(cats, k => k.ToString()), 1, n)}) written to {path}");
        }

        // ---- dropdown decoration ----

        // Sets each option's icon, adding the icon slots to the dropdown first.
        internal static void Decorate(WeaponSelector selector)
        {
            if (!Enabled.Value) return;
            var dd = LoadoutAccess.GetSelectorDropdown(selector);
            // Both the dropdown and the selector's option list are required; either missing ends
            // decoration silently.
            if (dd == null || !(OptionsField?.GetValue(selector) is System.Collections.IList opts)) return;
            // EnsureSlots only creates what is absent, so calling Decorate after every populate or
            // change does not stack duplicate images.
            EnsureSlots(dd);

            int n = Mathf.Min(opts.Count, dd.options.Count);
            for (int i = 0; i < n; i++)
            {
                var item = opts[i];
                // The Item2 field is looked up from the first non-null item's runtime type and
                // then reused for every item and every selector, which assumes all options share
                // that type.
                if (item2 == null) item2 = item?.GetType().GetField("Item2");
                var mount = item2?.GetValue(item) as WeaponMount;
                dd.options[i].image = SpriteFor(mount);   // null on None rows
            }
            // RefreshShownValue copies the selected option's image into captionImage, so the
            // caption shows the new icon at once.
            dd.RefreshShownValue();   // refreshes the caption icon
        }

        private static FieldInfo item2;

        // Adds the caption and item icon images the dropdown lacks and moves the text past them.
        private static void EnsureSlots(TMP_Dropdown dd)
        {
            if (dd.captionImage == null && dd.captionText != null)
            {
                // Placed at TextInset, where the caption text began; CaptionIconSync then pushes
                // the text right.
                var img = NewIcon("Caption Icon", dd.transform, Theme.TextInset);   // left edge of the captionText rect
                dd.captionImage = img;
                dd.gameObject.AddComponent<CaptionIconSync>().Init(dd);
            }
            if (dd.itemImage == null && dd.itemText != null)
            {
                // The item image goes on the template row holding itemText, so each cloned option
                // row gets its own copy.
                var row = dd.itemText.transform.parent;
                float itemX = 28f;   // inside the item's 30px left inset
                var img = NewIcon("Item Icon", row, itemX);
                dd.itemImage = img;
                // push the item text past the icon
                var rt = dd.itemText.rectTransform;
                // With itemX 28, IconW 34 and an 8px gap, the item text now starts 70px from the
                // row's left edge.
                rt.offsetMin = new Vector2(itemX + IconW + 8f, rt.offsetMin.y);
            }
        }

        // Removes the icon slots and restores the text insets.
        internal static void StripSlots(TMP_Dropdown dd)
        {
            // Destroys whichever images are assigned to captionImage and itemImage, not only ones
            // EnsureSlots made; DestroyImmediate removes them within this call.
            var sync = dd.GetComponent<CaptionIconSync>();
            if (sync != null) Object.DestroyImmediate(sync);
            if (dd.captionImage != null) { Object.DestroyImmediate(dd.captionImage.gameObject); dd.captionImage = null; }
            if (dd.itemImage != null) { Object.DestroyImmediate(dd.itemImage.gameObject); dd.itemImage = null; }
            if (dd.captionText != null) { var rt = dd.captionText.rectTransform; rt.offsetMin = new Vector2(Theme.TextInset, rt.offsetMin.y); }
            // Resets the item text to 30, the left inset it had before EnsureSlots moved it to 70.
            if (dd.itemText != null) { var rt = dd.itemText.rectTransform; rt.offsetMin = new Vector2(30f, rt.offsetMin.y); }   // original text inset
        }

        internal const float IconW = 34f, IconH = 17f;   // slot matches the sprite aspect

        private static Image NewIcon(string name, Transform parent, float x)
        {
            // Anchored middle-left at x.
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            // Anchor and pivot at middle-left make x the distance from the parent's left edge to
            // the icon's left edge, vertically centred.
            rt.anchoredPosition = new Vector2(x, 0f);
            rt.sizeDelta = new Vector2(IconW, IconH);
            // kept out of layout groups
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            var img = go.AddComponent<Image>();
            img.preserveAspect = true;
            // Not a raycast target, so clicks fall through to the dropdown; white leaves the
            // sprite's own colour unchanged.
            img.raycastTarget = false;
            img.color = Color.white;
            return img;
        }

        // ---- sprite rendering (96x48) ----
        // Painted as signed distance functions with about one pixel of anti-aliasing.

        private static Color Hex(string h) => ColorUtility.TryParseHtmlString(h, out Color c) ? c : Color.white;

        /// <summary>
        /// Hex falls back to white if a string fails to parse; shape coverage is carried only in
        /// alpha.
        /// </summary>
        private static readonly Color Fox1Col = Hex("#A5ADF8"), Fox2Col = Hex("#F28C4B"), Fox3Col = Hex("#4FC3F7"),
            A2GCol = Hex("#7BD389"), RocketCol = Hex("#6FD3C1"),
            PodCol = Hex("#9FB3C8"),   // cool steel
            BombCol = Hex("#D9C27A"),   // warm brass
            GlideCol = Hex("#E3A35A"),   // brass, brighter and warmer
            NukeCol = Hex("#F5D90A"),   // deep gold
            GunCol = Hex("#B4C2C8");    // cool steel

        /// <summary>
        /// Picks a distance function and colour per category, then samples it once per pixel; None
        /// returns null.
        /// </summary>
        private static Sprite Draw(Category cat)
        {
            System.Func<Vector2, float> sdf;
            Color col;
            switch (cat)
            {
                case Category.Fox1:
                    // The Fox variants share one missile and differ only in the digit beside it
                    // and the colour; Min unions the two shapes.
                    sdf = p => Mathf.Min(Missile(p, 0f), Digit(p, 1)); col = Fox1Col; break;
                case Category.Fox2:
                    sdf = p => Mathf.Min(Missile(p, 0f), Digit(p, 2)); col = Fox2Col; break;
                case Category.Fox3:
                    sdf = p => Mathf.Min(Missile(p, 0f), Digit(p, 3)); col = Fox3Col; break;
                case Category.AirToGround:   // missile angled down toward a ground line
                    // The sample point is shifted by (10, 4) and turned 22 degrees about (40, 26)
                    // before Missile is evaluated, which tilts the whole missile; a 1.8px-radius
                    // line along y = 5 forms the ground.
                    sdf = p => Mathf.Min(Missile(Rotate(p - new Vector2(10f, 4f), new Vector2(40f, 26f), 22f), 0f),
                                         Seg(p, new Vector2(8f, 5f), new Vector2(88f, 5f), 1.8f));
                    col = A2GCol; break;
                case Category.Rockets:
                    sdf = Rockets; col = RocketCol; break;
                case Category.Pod:
                    sdf = Pod; col = PodCol; break;
                case Category.Bomb:
                    sdf = Bomb; col = BombCol; break;
                case Category.GlideBomb:
                    sdf = GlideBomb; col = GlideCol; break;
                case Category.Nuclear:
                    sdf = Trefoil; col = NukeCol; break;
                case Category.Gun:
                    sdf = Gun; col = GunCol; break;
                default:
                    return null;
            }
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = "NOIcon_" + cat };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // HideAndDontSave keeps the generated texture out of the hierarchy and scene saves and
            // stops unused-asset unloading from destroying it.
            tex.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float d = sdf(new Vector2(x + 0.5f, y + 0.5f));   // negative inside
                    // Coverage ramps across one pixel: d = -0.5 gives alpha 1, d = 0 gives 0.5 and
                    // d = 0.5 or more gives 0.
                    float a = Mathf.Clamp01(0.5f - d);   // ~1px AA
                    px[y * W + x] = new Color(col.r, col.g, col.b, a);
                }
            tex.SetPixels32(px);
            // No mipmaps, and the texture stays readable, which ExportSheet needs for GetPixels.
            tex.Apply(false, false);
            var sp = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f);
            sp.name = tex.name;
            sp.hideFlags = HideFlags.HideAndDontSave;
            return sp;
        }

        private static Vector2 Rotate(Vector2 p, Vector2 c, float deg)
        {
            // Turns the point by -deg about c; sampling a shape at the turned point draws the
            // shape turned by +deg.
            float r = -deg * Mathf.Deg2Rad, cs = Mathf.Cos(r), sn = Mathf.Sin(r);
            var q = p - c;
            return new Vector2(q.x * cs - q.y * sn, q.x * sn + q.y * cs) + c;
        }

        private static float Seg(Vector2 p, Vector2 a, Vector2 b, float r)
        {
            var pa = p - a; var ba = b - a;
            // Capsule distance with h the clamped projection of p onto ab. For the missile body
            // (16,24)-(60,24) with radius 4.2, p = (50, 30) gives h = 0.773, closest point (50,
            // 24) and distance 6 - 4.2 = 1.8, outside.
            float h = Mathf.Clamp01(Vector2.Dot(pa, ba) / Vector2.Dot(ba, ba));
            return (pa - ba * h).magnitude - r;
        }

        private static float Circle(Vector2 p, Vector2 c, float r) => (p - c).magnitude - r;

        private static float Tri(Vector2 p, Vector2 p0, Vector2 p1, Vector2 p2)
        {
            var e0 = p1 - p0; var e1 = p2 - p1; var e2 = p0 - p2;
            var v0 = p - p0; var v1 = p - p1; var v2 = p - p2;
            var pq0 = v0 - e0 * Mathf.Clamp01(Vector2.Dot(v0, e0) / Vector2.Dot(e0, e0));
            var pq1 = v1 - e1 * Mathf.Clamp01(Vector2.Dot(v1, e1) / Vector2.Dot(e1, e1));
            var pq2 = v2 - e2 * Mathf.Clamp01(Vector2.Dot(v2, e2) / Vector2.Dot(e2, e2));
            // s corrects for winding so callers may list vertices in either order; the y
            // components are signed edge-side tests whose minimum decides inside (negative result)
            // or outside.
            float s = Mathf.Sign(e0.x * e2.y - e0.y * e2.x);
            var d = Vector2.Min(Vector2.Min(new Vector2(pq0.sqrMagnitude, s * (v0.x * e0.y - v0.y * e0.x)),
                                            new Vector2(pq1.sqrMagnitude, s * (v1.x * e1.y - v1.y * e1.x))),
                                new Vector2(pq2.sqrMagnitude, s * (v2.x * e2.y - v2.y * e2.x)));
            return -Mathf.Sqrt(d.x) * Mathf.Sign(d.y);
        }

        // Missile pointing right: body, nose, tail fins and mid fins.
        private static float Missile(Vector2 p, float a)
        {
            float body = Seg(p, new Vector2(16f, 24f), new Vector2(60f, 24f), 4.2f);
            float nose = Tri(p, new Vector2(59f, 28.2f), new Vector2(59f, 19.8f), new Vector2(72f, 24f));
            float tailFinTop = Tri(p, new Vector2(14f, 24f), new Vector2(26f, 24f), new Vector2(9f, 24f + 13f));
            float tailFinBottom = Tri(p, new Vector2(14f, 24f), new Vector2(26f, 24f), new Vector2(9f, 24f - 13f));
            float midFinTop = Tri(p, new Vector2(38f, 24f), new Vector2(48f, 24f), new Vector2(40f, 24f + 8f));
            float midFinBottom = Tri(p, new Vector2(38f, 24f), new Vector2(48f, 24f), new Vector2(40f, 24f - 8f));
            return Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(body, nose), tailFinTop), tailFinBottom), midFinTop), midFinBottom);
        }

        // Stroked digit n at the right edge.
        private static float Digit(Vector2 p, int n)
        {
            // Stroke endpoints on a two-column, three-row grid at x 80 to 90 and y 11 to 37, right
            // of the missile nose at x 72.
            var tl = new Vector2(80f, 37f); var tr = new Vector2(90f, 37f);
            var ml = new Vector2(80f, 24f); var mr = new Vector2(90f, 24f);
            var bl = new Vector2(80f, 11f); var br = new Vector2(90f, 11f);
            float d = float.MaxValue;
            System.Action<Vector2, Vector2> stroke = (a, b) => { d = Mathf.Min(d, Seg(p, a, b, 2.3f)); };
            switch (n)
            {
                case 1: stroke(tr, mr); stroke(mr, br); break;
                case 2: stroke(tl, tr); stroke(tr, mr); stroke(mr, ml); stroke(ml, bl); stroke(bl, br); break;
                default: stroke(tl, tr); stroke(tr, mr); stroke(mr, ml); stroke(mr, br); stroke(bl, br); break;   // 3
            }
            return d;
        }

        private static float Bomb(Vector2 p)
        {
            float body = Seg(p, new Vector2(34f, 24f), new Vector2(64f, 24f), 9f);
            float nose = Tri(p, new Vector2(36f, 24f + 7f), new Vector2(36f, 24f - 7f), new Vector2(22f, 24f));
            float vt = Tri(p, new Vector2(18f, 24f), new Vector2(30f, 24f), new Vector2(15f, 24f + 15f));
            float vb = Tri(p, new Vector2(18f, 24f), new Vector2(30f, 24f), new Vector2(15f, 24f - 15f));
            float spine = Seg(p, new Vector2(15f, 9f), new Vector2(15f, 39f), 2f);   // tail fin spine behind V
            return Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(body, nose), vt), vb), spine);
        }

        // GLIDE-BOMB: thin elongated wings, tail, inboard pylon stub.
        private static float GlideBomb(Vector2 p)
        {
            float body = Seg(p, new Vector2(30f, 24f), new Vector2(66f, 24f), 6.5f);
            float wings = Seg(p, new Vector2(50f, 4f), new Vector2(46f, 44f), 2.4f);
            float vt = Tri(p, new Vector2(20f, 24f), new Vector2(32f, 24f), new Vector2(16f, 24f + 12f));
            float vb = Tri(p, new Vector2(20f, 24f), new Vector2(32f, 24f), new Vector2(16f, 24f - 12f));
            float pylon = Seg(p, new Vector2(24f, 24f), new Vector2(32f, 24f), 4f);
            return Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(body, wings), vt), vb), pylon);
        }

        // TREFOIL: hub with three 60deg blades around it.
        private static float Trefoil(Vector2 p)
        {
            var c = new Vector2(48f, 24f);
            var q = p - c;
            float r = q.magnitude;
            float ang = Mathf.Atan2(q.y, q.x) * Mathf.Rad2Deg;
            float d = float.MaxValue;
            foreach (float center in new[] { 90f, 210f, 330f })
            {
                // da is how many degrees p lies outside the 60-degree wedge around this blade's
                // centre angle, negative when inside.
                float da = Mathf.Abs(Mathf.DeltaAngle(ang, center)) - 30f;   // outside the 60deg pie
                // Multiplying by the radius turns the angular excess into roughly a distance; the
                // floor of 1 keeps it from collapsing to zero at the centre.
                float arc = da * Mathf.Deg2Rad * Mathf.Max(r, 1f);
                // Intersects the annulus from radius 7 to 21 with the wedge. At angle 90 and r =
                // 14, da = -30, arc = -7.33 and both radial terms are -7, so d = -7, inside the
                // blade.
                float pie = Mathf.Max(Mathf.Max(r - 21f, 7f - r), arc);
                d = Mathf.Min(d, pie);
            }
            d = Mathf.Min(d, Circle(p, c, 4.2f));   // hub
            return d;
        }

        // ROCKETS: three stacked rockets with nose cones and tail fins.
        private static float Rockets(Vector2 p)
        {
            float d = float.MaxValue;
            foreach (var row in new[] { (11f, 30f), (24f, 38f), (37f, 30f) })
            {
                float y = row.Item1, x = row.Item2;
                d = Mathf.Min(d, Seg(p, new Vector2(x, y), new Vector2(x + 28f, y), 3f));
                d = Mathf.Min(d, Tri(p, new Vector2(x + 28f, y + 3f), new Vector2(x + 28f, y - 3f), new Vector2(x + 37f, y)));
                d = Mathf.Min(d, Tri(p, new Vector2(x - 2f, y), new Vector2(x + 7f, y), new Vector2(x - 5f, y + 6f)));
                d = Mathf.Min(d, Tri(p, new Vector2(x - 2f, y), new Vector2(x + 7f, y), new Vector2(x - 5f, y - 6f)));
            }
            return d;
        }

        // POD: fuselage outline with a crossing cargo bar.
        private static float Pod(Vector2 p)
        {
            // Max with the negated inner capsule subtracts it, hollowing a 1.6px-radius slot along
            // the centre of the 9px-radius fuselage; the bar at y = 34 is unioned in before the
            // cut.
            return Mathf.Max(Mathf.Min(Seg(p, new Vector2(28f, 22f), new Vector2(68f, 22f), 9f),
                                       Seg(p, new Vector2(42f, 34f), new Vector2(54f, 34f), 2.5f)),
                             -Seg(p, new Vector2(30f, 22f), new Vector2(66f, 22f), 1.6f));   // inner cut-out
        }

        // GUN: two barrels, each a rounded bar with a muzzle tip.
        private static float Gun(Vector2 p)
        {
            float d = float.MaxValue;
            foreach (float by in new[] { 15f, 33f })
            {
                d = Mathf.Min(d, Seg(p, new Vector2(30f, by), new Vector2(54f, by), 4.5f));
                d = Mathf.Min(d, Tri(p, new Vector2(54f, by + 4.5f), new Vector2(54f, by - 4.5f), new Vector2(66f, by)));
            }
            return d;
        }
    }

    // Shifts the caption text right while a caption icon is shown.
    internal class CaptionIconSync : MonoBehaviour
    {
        private TMP_Dropdown dd;
        /// <summary>
        /// -1 matches neither 0 nor 1, so the first LateUpdate always writes the offset.
        /// </summary>
        private int lastState = -1;

        /// <summary>
        /// Runs LateUpdate at once so the offset is set before the first frame.
        /// </summary>
        public void Init(TMP_Dropdown d) { dd = d; LateUpdate(); }

        private void LateUpdate()
        {
            if (dd == null || dd.captionText == null) return;
            // On rows without an icon, RefreshShownValue leaves the caption image disabled or
            // without a sprite, and the text slides back.
            bool has = dd.captionImage != null && dd.captionImage.enabled && dd.captionImage.sprite != null;
            int state = has ? 1 : 0;
            if (state == lastState) return;
            lastState = state;
            var rt = dd.captionText.rectTransform;
            // With an icon the caption text starts at TextInset + 34 + 8.
            float offX = has ? Theme.TextInset + WeaponIcons.IconW + 8f : Theme.TextInset;   // text starts after the icon when one exists
            rt.offsetMin = new Vector2(offX, rt.offsetMin.y);
        }
    }

    [HarmonyPatch]
    internal static class WeaponIconPatches
    {
        [HarmonyPatch(typeof(WeaponSelector), "PopulateOptions")]
        [HarmonyPostfix]
        private static void PopulateOptionsPostfix(WeaponSelector __instance)
        {
            // A failure is logged and swallowed so the game's PopulateOptions still completes
            // normally for its caller.
            try { WeaponIcons.Decorate(__instance); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Weapon icons failed: {e.Message}"); }
        }

        [HarmonyPatch(typeof(WeaponSelector), "DropdownChanged")]
        [HarmonyPostfix]
        private static void DropdownChangedPostfix(WeaponSelector __instance)
        {
            try { WeaponIcons.Decorate(__instance); } catch { }   // keep the caption icon synced after a selection change
        }
    }
}
