/*
 * Writes one info log entry describing the loadout selector's UI: every transform from the
 * selector up to the root, then every button, inactive ones included, under the enclosing aircraft
 * selection menu, along with its label text. Each line gives the object's name, an inactive mark,
 * its rect size and its component type names.
 */
using System.Text;
using TMPro;
using UnityEngine;

namespace LoadoutPresets
{
    /// <summary>
    /// Logs the loadout selector's parent chain and every button under the aircraft selection menu,
    /// with each object's size and components, to help locate the game's UI parts.
    /// </summary>
    static class UiDump {
        public static void Dump(LoadoutSelector ls) {
            var sb = new StringBuilder();
            sb.AppendLine("=== LoadoutPresets UI dump: parent chain ===");
            // Walks parent links from the selector to the root.
            for (Transform t = ls.transform; t != null; t = t.parent) {
                sb.AppendLine("  " + Describe(t));
            }
            AircraftSelectionMenu menu = ls.GetComponentInParent<AircraftSelectionMenu>();
            if (menu != null) {
                sb.AppendLine("=== Buttons under AircraftSelectionMenu ===");
                foreach (UnityEngine.UI.Button b in menu.GetComponentsInChildren<UnityEngine.UI.Button>(true)) {
                    TMP_Text label = b.GetComponentInChildren<TMP_Text>(true);
                    sb.AppendLine("  " + Describe(b.transform) + " label='" + (label != null ? label.text : null) + "'");
                }
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        static string Describe(Transform t) {
            var sb = new StringBuilder(t.name);
            if (!t.gameObject.activeSelf) sb.Append(" [inactive]");
            if (t is RectTransform rt) {
                // The rect size is rounded to whole units, for example rect=260x80.
                sb.Append($" rect={rt.rect.width:F0}x{rt.rect.height:F0}");
            }
            sb.Append(" {");
            foreach (Component c in t.GetComponents<Component>()) {
                // Transforms are left out, and null entries, which Unity returns for components
                // whose script is missing, are skipped.
                if (!(c is Transform) && c != null) sb.Append(c.GetType().Name).Append(' ');
            }
            sb.Append('}');
            return sb.ToString();
        }
    }
}
