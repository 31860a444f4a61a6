/*
 * Writes a plain-text snapshot of the scene's UI to ui-dump.txt in the BepInEx root folder.
 * DumpAll writes a header line for each root canvas with its render mode, sorting order and scene,
 * then Walk recurses through that canvas's transforms and appends one indented line per object
 * with its rect geometry, components and shortened text or image details. The whole dump is built
 * in one StringBuilder and written in a single call, replacing any earlier file.
 */
using System.IO;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LoadoutPresets
{
    // Dumps every root Canvas in the scene, its tree, rects, components and text, to a file (debug aid).
    internal static class CanvasDump
    {
        public static void DumpAll()
        {
            var sb = new StringBuilder();
            foreach (var canvas in Object.FindObjectsOfType<Canvas>())
            {
                // Nested canvases are skipped here because Walk reaches them through their root's
                // tree, which would otherwise list them twice.
                if (!canvas.isRootCanvas) continue;
                sb.AppendLine($"##### Canvas '{canvas.name}' mode={canvas.renderMode} order={canvas.sortingOrder} scene={canvas.gameObject.scene.name}");
                Walk(canvas.transform, 0, sb);
            }

            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "ui-dump.txt");
            File.WriteAllText(path, sb.ToString());
            Plugin.Log.LogInfo("UI dump written to " + path);
        }

        private static void Walk(Transform t, int depth, StringBuilder sb)
        {
            // Depth 0 is the canvas itself, so at most ten levels are written, and anything deeper
            // is dropped.
            if (depth > 9) return;
            sb.Append(new string(' ', depth * 2)).Append(t.name);
            if (!t.gameObject.activeSelf) sb.Append(" [off]");

            if (t is RectTransform rt)
                sb.Append($" r={rt.rect.width:F0}x{rt.rect.height:F0} a=({rt.anchorMin.x:F2},{rt.anchorMin.y:F2})-({rt.anchorMax.x:F2},{rt.anchorMax.y:F2}) p=({rt.anchoredPosition.x:F0},{rt.anchoredPosition.y:F0}) pv=({rt.pivot.x:F1},{rt.pivot.y:F1})");

            sb.Append(" {");
            foreach (var c in t.GetComponents<Component>())
            {
                // A null entry is a component whose script is missing. Transform and
                // CanvasRenderer are left out because they carry nothing this dump reports.
                if (c == null || c is Transform || c is CanvasRenderer) continue;
                sb.Append(c.GetType().Name);
                if (c is TMP_Text tmp) sb.Append($"='{Short(tmp.text)}'");
                else if (c is Text txt) sb.Append($"='{Short(txt.text)}'");
                else if (c is Image img) sb.Append($"({(img.sprite != null ? img.sprite.name : "-")},{ColorUtility.ToHtmlStringRGBA(img.color)})");
                sb.Append(' ');
            }

            sb.AppendLine("}");

            // An inactive object below level 2 still gets its own line, but its children are not
            // listed.
            if (!t.gameObject.activeInHierarchy && depth > 2) return;
            int n = 0;
            foreach (Transform child in t)
            {
                // The 41st child is not written. One ellipsis line at the child indent marks that
                // the rest were cut.
                if (n++ >= 40)
                {
                    sb.Append(new string(' ', depth * 2 + 2)).AppendLine("…");
                    break;
                }

                Walk(child, depth + 1, sb);
            }
        }

        private static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Newlines are escaped so that each object stays on one line. Because the cut comes
            // after escaping, each \n counts as two of the 40 characters.
            s = s.Replace("\n", "\\n");
            return s.Length > 40 ? s.Substring(0, 40) + "…" : s;
        }
    }
}
