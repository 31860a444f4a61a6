using UnityEngine;

namespace LoadoutPresets
{
    // Keeps widgets inset from the edges of the loadout card.
    //
    // Full-width controls get 8px of padding off each side edge. Full-width
    // controls anchored to the bottom of the card get a fixed height and an
    // 8px gap off the bottom and side edges instead.
    internal static class PageLayout
    {
        // Padding kept off the card edges.
        public const float CardPadding = 8f;
        public const float ControlHeight = 36f;

        // Only full-width (horizontally stretched) controls are adjusted.
        public static void InsetInCard(RectTransform rt)
        {
            if (rt == null) return;

            // The anchors are floats, so they're compared approximately.
            bool fullWidth = Mathf.Approximately(rt.anchorMin.x, 0f) && Mathf.Approximately(rt.anchorMax.x, 1f);
            bool bottomAnchored = Mathf.Approximately(rt.anchorMin.y, 0f) && Mathf.Approximately(rt.anchorMax.y, 0f);

            if (!fullWidth) return;

            // Only the horizontal offsets change; the vertical placement is kept.
            if (!bottomAnchored)
            {
                rt.offsetMin = new Vector2(CardPadding, rt.offsetMin.y);
                rt.offsetMax = new Vector2(-CardPadding, rt.offsetMax.y);
                return;
            }

            // Bottom-anchored widget: fixed height with an 8px gap off the
            // bottom and side edges.
            rt.pivot = new Vector2(0.5f, 0f);
            // With stretched x anchors, -16 means card width minus 8 per side. The y anchors are
            // equal, so the height is exactly 36.
            rt.sizeDelta = new Vector2(-2f * CardPadding, ControlHeight);
            rt.anchoredPosition = new Vector2(0f, CardPadding);
        }
    }
}
