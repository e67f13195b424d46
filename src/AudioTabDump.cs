/*
 * Produces a text snapshot of the settings panel's Audio tab for inspecting its layout. Write
 * locates the tab through AudioTab.Find, then records the tab's chain of parents, its parent's
 * children and its own subtree, and saves the result under the BepInEx root. Find scans scene text
 * components for a substring and returns their hierarchy paths. Both listings format each
 * transform through Line, which reuses the static Corners buffer on every call.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoundPropagation
{
    /// <summary>
    /// Writes out the ancestors and siblings of the Audio tab plus the layout data of the
    /// tab's existing controls, and finds text components by their text.
    /// </summary>
    internal static class AudioTabDump
    {
        public static string Write()
        {
            var tab = AudioTab.Find();
            // Before the panel has built the voice toggle, this returns an error string rather
            // than throwing.
            if (!tab)
                return "error: the Audio tab is not loaded yet";

            var sb = new StringBuilder();

            sb.AppendLine("# ancestors");
            // The loop starts at the tab itself, so the tab is the first line and the scene root
            // is the last.
            for (var t = tab; t; t = t.parent)
                sb.AppendLine(Line(t, 0));

            sb.AppendLine("# the tab's parent's children (other tabs?)");
            if (tab.parent)
                for (var i = 0; i < tab.parent.childCount; i++)
                    sb.AppendLine(Line(tab.parent.GetChild(i), 1));

            sb.AppendLine("# the tab");
            Walk(tab, 0, sb);

            var path = Path.Combine(Paths.BepInExRootPath, "soundpropagation-audiotab.txt");
            // Each call overwrites the previous file.
            File.WriteAllText(path, sb.ToString());
            return "ok " + path;
        }

        public static string Find(string what)
        {
            var sb = new StringBuilder();
            var found = 0;
            foreach (var tmp in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                if (!tmp)
                    continue;
                // skip prefabs and other assets that are not in any scene
                if (!tmp.gameObject.scene.IsValid())
                    continue;
                // Text is compared ordinally and ignores case; an empty search string matches
                // every non-null text, because IndexOf then returns 0.
                if (tmp.text == null || tmp.text.IndexOf(what, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                var path = tmp.transform.name;
                for (var t = tmp.transform.parent; t; t = t.parent)
                    path = t.name + "/" + path;
                sb.Append(" || " + (tmp.gameObject.activeInHierarchy ? "+" : "-") + " " + path);
                found++;
            }
            // The count comes first, then each hit as " || ", a sign and a path, for example "ok 1
            // || + Canvas/Panel/Label"; with no hits the result is just "ok 0".
            return $"ok {found}" + sb;
        }

        /// <summary>
        /// Depth-first and parent before children: with the tab at depth 0, nodes down to depth 4
        /// are listed, but their children are not.
        /// </summary>
        static void Walk(Transform t, int depth, StringBuilder sb)
        {
            sb.AppendLine(Line(t, depth));

            // deep enough to say what each label sits on without drowning in it
            if (depth >= 4)
                return;
            for (var i = 0; i < t.childCount; i++)
                Walk(t.GetChild(i), depth + 1, sb);
        }

        static string Line(Transform t, int depth)
        {
            var sb = new StringBuilder(new string(' ', depth * 2));
            // "~" marks an object that is active itself but hidden by an inactive ancestor.
            sb.Append(t.gameObject.activeInHierarchy ? "+ " : t.gameObject.activeSelf ? "~ " : "- ");
            sb.Append(t.name);
            sb.Append($"  local ({t.localPosition.x:0},{t.localPosition.y:0}) scale {t.localScale.x:0.##}");

            if (t is RectTransform rt)
            {
                // Corners come back bottom-left, top-left, top-right, bottom-right, so indices 0
                // and 2 are the opposite corners printed as the screen rectangle.
                rt.GetWorldCorners(Corners);
                sb.Append($" size {rt.rect.width:0}x{rt.rect.height:0}" +
                          $" anchors ({rt.anchorMin.x:0.##},{rt.anchorMin.y:0.##})-({rt.anchorMax.x:0.##},{rt.anchorMax.y:0.##})" +
                          $" pivot ({rt.pivot.x:0.##},{rt.pivot.y:0.##})" +
                          $" screen ({Corners[0].x:0},{Corners[0].y:0})-({Corners[2].x:0},{Corners[2].y:0})");
            }

            sb.Append(" {");
            foreach (var c in t.GetComponents<Component>())
                if (c && !(c is Transform) && !(c is CanvasRenderer))
                    sb.Append(c.GetType().Name + " ");
            sb.Append("}");

            if (t.GetComponent<TMP_Text>() is TMP_Text tmp)
                sb.Append($" \"{tmp.text.Replace("\n", "\\n")}\" size {tmp.fontSize:0.#}{(tmp.enableAutoSizing ? " auto" : "")} font {(tmp.font ? tmp.font.name : "-")}");

            if (t.GetComponent<Image>() is Image img)
                sb.Append($" img {(img.sprite ? img.sprite.name : "-")} color {img.color}");

            return sb.ToString();
        }

        static readonly Vector3[] Corners = new Vector3[4];
    }
}
