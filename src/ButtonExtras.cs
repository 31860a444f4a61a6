using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace LoadoutPresets
{
    // Shrinks labels that overflow their buttons and dims labels of disabled buttons, checked every 0.25s.
    internal class ButtonExtras : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate needs both the selectable and the label; with either null it does nothing.
        /// </summary>
        private Selectable sel;
        private TMP_Text label;
        private float baseSize;
        private float next;
        private bool dimmed;
        private const float SidePadding = 14f;

        public void Init(Selectable s, TMP_Text l)
        {
            sel = s;
            label = l;
            if (label == null) return;
            baseSize = label.enableAutoSizing ? label.fontSizeMax : label.fontSize;
            // Single-line auto-sized labels get a fixed base size; LateUpdate shrinks them when needed.
            if (label.enableAutoSizing && !label.enableWordWrapping)
            {
                // LateUpdate skips labels that still auto-size, so only these converted
                // single-line labels are ever fitted here.
                label.enableAutoSizing = false;
                label.fontSize = baseSize;
            }
        }

        private void OnDisable() => next = 0f;   // re-fit as soon as the button is enabled again

        // Undoes the disabled-state dimming.
        public void RestoreLabel()
        {
            if (label != null && dimmed) label.alpha = baseAlpha;
            dimmed = false;
        }

        // Call after reapplying a label's base size so later fitting starts from the new base.
        public void Rebase()
        {
            if (label == null) return;
            baseSize = label.enableAutoSizing ? label.fontSizeMax : label.fontSize;
            next = 0f;   // re-fit now, not after the cadence
        }

        private void LateUpdate()
        {
            // Unscaled time keeps the 0.25s cadence running while the game's time scale is zero.
            if (label == null || sel == null || Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;

            // Dim labels of disabled buttons.
            bool off = !sel.IsInteractable();
            if (off != dimmed)
            {
                // The alpha at the moment of dimming is kept so re-enabling restores it; 1 becomes
                // 0.4.
                if (off) { baseAlpha = label.alpha; label.alpha = baseAlpha * 0.4f; }
                else label.alpha = baseAlpha;
                dimmed = off;
            }

            if (label.enableAutoSizing || baseSize <= 0f || string.IsNullOrEmpty(label.text)
                || label.text.IndexOf('\n') >= 0) return;   // multi-line labels are left alone

            float width = ((RectTransform)transform).rect.width - SidePadding * 2f;
            if (width <= 1f) return;

            // Preferred width scaled back to the base size.
            float cur = label.fontSize > 0f ? label.fontSize : baseSize;
            // The width is measured at the current size and scaled to base: 150 measured at size
            // 15 with base 20 gives need 200.
            float need = label.GetPreferredValues(label.text, float.PositiveInfinity, float.PositiveInfinity).x * (baseSize / cur);
            // Width 172 and need 200 give 20 * 172 / 200 = 17.2; the floor is 55% of base, here
            // 11.
            float want = need > width ? Mathf.Max(baseSize * 0.55f, baseSize * width / need) : baseSize;
            // The tolerance avoids rewriting the size, and rebuilding the text, on every check.
            if (Mathf.Abs(want - label.fontSize) > 0.05f) label.fontSize = want;

            // A shrunk label stays on one line.
            if (want < baseSize && label.enableWordWrapping) label.enableWordWrapping = false;
        }

        private float baseAlpha = 1f;
    }
}
