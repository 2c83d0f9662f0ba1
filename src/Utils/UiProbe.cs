/*
 * Writes a text dump of a Unity UI hierarchy to the plugin log, one line per node. Dump clears a
 * shared line buffer and adds a blank line and a header. Walk then visits the tree depth-first in
 * child order, building each node's line from its RectTransform geometry and from any Image, Text,
 * Slider, Toggle, Button, mask, CanvasGroup or ScrollRect it carries. Lines are collected during
 * the walk and logged only after it finishes. F and C format numbers and colours with up to two
 * decimals in the invariant culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UI = UnityEngine.UI;

namespace DSP_Mod_Settings.Utils
{
    /// <summary>
    /// Measurement tool: logs the layout, graphic, text and control
    /// properties of every node in a UI hierarchy, one line per node.
    /// </summary>
    internal static class UiProbe
    {
        /// <summary>
        /// Reused across calls. Dump clears it first, and the last dump's lines remain in it until
        /// the next call.
        /// </summary>
        private static readonly List<string> Lines = new List<string>();

        // =====================================================================
        // Dump
        // =====================================================================
        public static void Dump(Transform root, string label, int maxDepth = 10)
        {
            // A null root produces no output, not even the header.
            if (root == null) return;
            Lines.Clear();
            Lines.Add(string.Empty);
            Lines.Add("==== UI PROBE: " + label + " ====");
            // The root is depth 0. With the default maxDepth of 10, nodes down to depth 10 are
            // listed.
            Walk(root, 0, maxDepth);
            // Uses the plugin Log directly, so the plugin's Awake must already have set it.
            for (int i = 0; i < Lines.Count; i++) DSP_Mod_Settings_Plugin.Log.LogInfo(Lines[i]);
        }

        // =====================================================================
        // Walk
        // =====================================================================
        private static void Walk(Transform node, int depth, int maxDepth)
        {
            var sb = new StringBuilder(256);
            // Indents two spaces per level, so a node at depth 3 gets six spaces before its
            // bracketed name.
            sb.Append(new string(' ', depth * 2)).Append('[').Append(node.name).Append(']');

            // Plain Transform nodes skip the geometry part, but the component checks below still
            // run for them.
            var rt = node as RectTransform;
            if (rt != null)
            {
                // Appends anchoredPosition, sizeDelta, anchorMin-anchorMax and pivot, for example
                // " R pos=(0,-12.5) size=(100,30) anchor=(0,1)-(0,1) pivot=(0.5,0.5)".
                sb.Append(" R pos=(").Append(F(rt.anchoredPosition.x)).Append(',')
                  .Append(F(rt.anchoredPosition.y)).Append(')')
                  .Append(" size=(").Append(F(rt.sizeDelta.x)).Append(',')
                  .Append(F(rt.sizeDelta.y)).Append(')')
                  .Append(" anchor=(").Append(F(rt.anchorMin.x)).Append(',')
                  .Append(F(rt.anchorMin.y)).Append(")-(")
                  .Append(F(rt.anchorMax.x)).Append(',')
                  .Append(F(rt.anchorMax.y)).Append(')')
                  .Append(" pivot=(").Append(F(rt.pivot.x)).Append(',')
                  .Append(F(rt.pivot.y)).Append(')');
            }

            var img = node.GetComponent<UI.Image>();
            if (img != null)
                sb.Append(" Image sprite=").Append(img.sprite != null ? img.sprite.name : "null")
                  .Append(" type=").Append(img.type)
                  .Append(" color=").Append(C(img.color))
                  .Append(" raycast=").Append(img.raycastTarget);

            var txt = node.GetComponent<UI.Text>();
            // Text longer than 40 characters is cut to its first 40. Null text appends nothing
            // between the quotes.
            if (txt != null)
                sb.Append(" Text=\"").Append(txt.text != null && txt.text.Length > 40
                        ? txt.text.Substring(0, 40)
                        : txt.text).Append("\"")
                  .Append(" size=").Append(txt.fontSize)
                  .Append(" color=").Append(C(txt.color))
                  .Append(" style=").Append(txt.fontStyle)
                  .Append(" align=").Append(txt.alignment)
                  .Append(" font=").Append(txt.font != null ? txt.font.name : "null");

            // For sliders, toggles and buttons, referenced objects are logged by name, or as
            // "null" when unassigned.
            var slider = node.GetComponent<UI.Slider>();
            if (slider != null)
                sb.Append(" Slider min=").Append(F(slider.minValue))
                  .Append(" max=").Append(F(slider.maxValue))
                  .Append(" value=").Append(F(slider.value))
                  .Append(" dir=").Append(slider.direction)
                  .Append(" fill=").Append(slider.fillRect != null ? slider.fillRect.name : "null")
                  .Append(" handle=").Append(slider.handleRect != null ? slider.handleRect.name : "null")
                  .Append(" target=").Append(slider.targetGraphic != null ? slider.targetGraphic.name : "null");

            var toggle = node.GetComponent<UI.Toggle>();
            if (toggle != null)
                sb.Append(" Toggle on=").Append(toggle.isOn)
                  .Append(" target=").Append(toggle.targetGraphic != null ? toggle.targetGraphic.name : "null")
                  .Append(" graphic=").Append(toggle.graphic != null ? toggle.graphic.name : "null");

            var button = node.GetComponent<UI.Button>();
            if (button != null)
                sb.Append(" Button target=").Append(button.targetGraphic != null ? button.targetGraphic.name : "null")
                  .Append(" transition=").Append(button.transition);

            if (node.GetComponent<UI.RectMask2D>() != null) sb.Append(" RectMask2D");
            if (node.GetComponent<UI.Mask>() != null) sb.Append(" Mask");
            // The CanvasGroup is fetched twice: once to test whether it is present and once to
            // read its alpha.
            if (node.GetComponent<CanvasGroup>() != null) sb.Append(" CanvasGroup(alpha=")
                .Append(F(node.GetComponent<CanvasGroup>().alpha)).Append(')');
            if (node.GetComponent<UI.ScrollRect>() != null) sb.Append(" ScrollRect");

            // A node's line is added before its children's lines, so the output is in pre-order.
            Lines.Add(sb.ToString());

            // Children of a node at maxDepth are not visited, so a maxDepth of 0 lists only the
            // root.
            if (depth >= maxDepth) return;
            for (int i = 0; i < node.childCount; i++)
                Walk(node.GetChild(i), depth + 1, maxDepth);
        }

        // =====================================================================
        // Format helpers
        // =====================================================================
        private static string F(float value)
        {
            // "0.##" keeps up to two decimals and drops trailing zeros: 1.5f gives "1.5", 2f gives
            // "2" and 0.126f gives "0.13". The invariant culture keeps "." as the decimal
            // separator, so commas in the output only separate values.
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string C(Color color)
        {
            // Prints channels in r,g,b,a order, so opaque white appears as "(1,1,1,1)".
            return "(" + F(color.r) + "," + F(color.g) + "," + F(color.b) + "," + F(color.a) + ")";
        }
    }
}
