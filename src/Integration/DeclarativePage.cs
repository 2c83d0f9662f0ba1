/*
 * Turns a parsed declaration file into a tabbed settings page under a parent RectTransform,
 * editing the plugin's live config entries. Build resets the shared static state, matches each
 * declared option to a config entry by section and key, logs and skips lines it cannot bind, then
 * files every entry left over under General by section. It lays the tab buttons out in a wrapping
 * strip and creates one empty group area below them; ShowTab refills only that area whenever a
 * button is clicked. The generation counter ties every button callback to the build that created
 * it. DropdownCleanup is a component that destroys a dropdown group which has been moved out from
 * under it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DSP_Mod_Settings.Integration
{
    /// <summary>
    /// Everything a page.cfg declares, rendered with the same entry rows as InstalledModsPage.
    ///   Tabs   — every `tab` is one button in the tab strip, rows wrap onto more strip rows as needed.
    ///   Groups — `group` names subdivide a tab; each group is drawn under its title, one after another.
    ///   Order  — the `General` tab is moved first; every other tab, its groups and their options keep
    ///            the order written in page.cfg.
    /// Every `entry` binds a live ConfigEntry, and an option that is not applied while the game runs
    /// carries a `requires restart` hint beside its row.
    /// Config entries the page.cfg does not mention are shown under the General tab, grouped by section.
    /// An option that declares no tab is placed in the tab named General.
    /// </summary>
    internal static class DeclarativePage
    {
        private const float TabHeight = 30f;
        private const float TabGap = 6f;
        /// <summary>
        /// One strip row is 36 units tall, so a strip of two rows puts the group area 72 plus the
        /// gap below the strip's top.
        /// </summary>
        private const float TabRowHeight = TabHeight + TabGap;
        private const float AreaGap = TabGap;
        private const float GroupGap = 18f;
        private const float GroupTitleHeight = 24f;
        private const float MinSurface = 100f;
        /// <summary>
        /// The hint starts at x 628, so 628 + 132 ends it exactly at the 760-wide page edge.
        /// </summary>
        private const float RestartHintWidth = 132f;
        private const string GeneralTab = "General";
        /// <summary>
        /// Title used for options that declare no group; unlisted entries use their section
        /// instead.
        /// </summary>
        private const string DefaultGroup = "Settings";

        private static RectTransform _content;
        private static RectTransform _area;
        private static List<RowTab> _tabs;
        private static Button[] _buttons;
        /// <summary>
        /// Stays -1 until the first ShowTab, so no button is highlighted before a tab is drawn.
        /// </summary>
        private static int _active;
        // Each build takes a fresh number and the tab buttons' callbacks check theirs, so a callback from
        // an earlier build never writes into the objects that rebuild destroyed.
        private static int _generation;
        /// <summary>
        /// Build returns _areaTop + _areaHeight, which is the bottom of the whole page.
        /// </summary>
        private static float _areaTop;
        private static float _areaHeight;

        /// <summary>
        /// Returns the y just below what it drew; with a null argument it draws nothing and returns
        /// y unchanged.
        /// </summary>
        internal static float Build(RectTransform parent, PluginInfo info, SettingsFile file, float y)
        {
            // The reset and the generation bump come before the null checks, so even a build that
            // draws nothing stops earlier buttons from writing into the new state.
            _content = parent;
            _area = null;
            _tabs = new List<RowTab>();
            _buttons = new Button[0];
            _active = -1;
            _areaTop = 0;
            _areaHeight = 0;
            _generation++;

            if (parent == null || info == null || file == null) return y;

            var config = info.Instance == null ? null : info.Instance.Config;
            if (config == null)
            {
                // Silence here is indistinguishable from a mod that declares no setting, so say which it is.
                UiFactory.Label(parent, info.Instance == null
                    ? "Settings unavailable: the plugin has no live instance."
                    : "This mod has no BepInEx config file.", 0, y, InstalledModsPage.PageWidth, 16, false, UiFactory.MutedColor);
                // A single-line message advances y by one tab height.
                return y + TabHeight;
            }

            var entries = InstalledModsPage.ReadEntries(info);
            // Shared by both loops: declared options claim their entries first, so the second loop
            // skips them, and a second declaration of the same entry is refused here.
            var bound = new HashSet<ConfigEntryBase>();
            for (int i = 0; i < file.Options.Count; i++)
            {
                var option = file.Options[i];
                // Section and key match ignoring case, and the first matching entry wins.
                var entry = FindEntry(entries, option.Section, option.Key);
                if (entry == null)
                {
                    DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] " + info.Metadata.GUID + ": "
                        + file.Source + ":" + option.Line + ": no config entry \""
                        + option.Section + "/" + option.Key + "\", line ignored");
                    continue;
                }
                if (!bound.Add(entry))
                {
                    DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] " + info.Metadata.GUID + ": "
                        + file.Source + ":" + option.Line + ": entry \""
                        + option.Section + "/" + option.Key + "\" declared twice, line ignored");
                    continue;
                }
                var row = new RowOption();
                row.Entry = entry;
                row.Label = option.Name;
                row.Live = option.Live;
                row.Hints = BuildHints(option);
                Add(row, option.Tab, option.Group);
                // Declared options pass their own Live flag; unlisted entries below pass false.
                RestartPolicy.Mark(entry, option.Live);
            }
            // Rows the cfg file never mentions still show under the General tab, grouped by section: the
            // file subsets the entries, it never hides one.
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i].Value;
                // Null entries are skipped.
                if (entry == null || !bound.Add(entry)) continue;
                var row = new RowOption();
                row.Entry = entry;
                row.Label = entries[i].Key.Key;
                // Unlisted entries are not Live, so each one carries the restart hint.
                row.Live = false;
                var section = entries[i].Key.Section;
                // An entry with an empty section is grouped under "Other".
                Add(row, GeneralTab, string.IsNullOrEmpty(section) ? "Other" : section);
                RestartPolicy.Mark(entry, false);
            }
            // Runs after both loops, so General moves to the front even when only unlisted entries
            // created it.
            MoveGeneralFirst();

            if (_tabs.Count == 0)
            {
                UiFactory.Label(parent, "This mod declares no setting.", 0, y, InstalledModsPage.PageWidth, 16, false, UiFactory.MutedColor);
                return y + TabHeight;
            }

            // CountRows applies the same wrap rule as the loop below, so the area starts just
            // under the last strip row. With every tab 90 wide, seven fit on a row: the eighth
            // would end at 672 + 90 = 762 > 760.
            int rows = CountRows();
            _buttons = new Button[_tabs.Count];
            float x = 0;
            int line = 0;
            for (int i = 0; i < _tabs.Count; i++)
            {
                var tab = _tabs[i];
                float width = TabWidth(tab.Title);
                // The x > 0 test keeps the first button of each row from wrapping onto a row of
                // its own.
                if (x > 0 && x + width > InstalledModsPage.PageWidth)
                {
                    x = 0;
                    line++;
                }
                // Per-iteration copies so each delegate keeps its own index and generation rather
                // than the loop variable.
                int index = i;
                int generation = _generation;
                var button = UiFactory.Button(parent, tab.Title, x, y + line * TabRowHeight, width, TabHeight,
                    delegate { ShowTab(index, generation); }, false);
                _buttons[i] = button;
                x += width + TabGap;
            }
            _areaTop = y + rows * TabRowHeight + AreaGap;
            // Created with height 0; ShowTab sets its real size.
            _area = UiFactory.Panel(parent, "declarative-groups", 0, _areaTop, InstalledModsPage.PageWidth, 0, false);
            // Draws the first tab and fills _areaHeight, which the return value below depends on.
            ShowTab(0, _generation);
            return _areaTop + _areaHeight;
        }

        /// <summary>
        /// A range is set only when both bounds are given; a lone Min or Max is dropped.
        /// </summary>
        private static InstalledModsPage.EntryHints BuildHints(SettingsFile.Option option)
        {
            var hints = new InstalledModsPage.EntryHints();
            hints.Type = option.Type;
            hints.Options = option.Options;
            if (option.Min.HasValue && option.Max.HasValue)
            {
                hints.HasRange = true;
                hints.Min = option.Min.Value;
                hints.Max = option.Max.Value;
            }
            return hints;
        }

        /// <summary>The mod's config entry for a section and key, or null when it declares none.</summary>
        private static ConfigEntryBase FindEntry(
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> entries, string section, string key)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (string.Equals(entries[i].Key.Section, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(entries[i].Key.Key, key, StringComparison.OrdinalIgnoreCase)) return entries[i].Value;
            }
            return null;
        }

        /// <summary>
        /// Tabs and groups match ignoring case, and the first spelling seen becomes the title; an
        /// empty tab or group falls back to General or Settings.
        /// </summary>
        private static void Add(RowOption row, string tabTitle, string groupTitle)
        {
            if (string.IsNullOrEmpty(tabTitle)) tabTitle = GeneralTab;
            if (string.IsNullOrEmpty(groupTitle)) groupTitle = DefaultGroup;
            RowTab tab = null;
            for (int i = 0; i < _tabs.Count; i++)
            {
                if (!string.Equals(_tabs[i].Title, tabTitle, StringComparison.OrdinalIgnoreCase)) continue;
                tab = _tabs[i];
                break;
            }
            if (tab == null)
            {
                tab = new RowTab();
                tab.Title = tabTitle;
                _tabs.Add(tab);
            }
            RowGroup group = null;
            for (int i = 0; i < tab.Groups.Count; i++)
            {
                if (!string.Equals(tab.Groups[i].Title, groupTitle, StringComparison.OrdinalIgnoreCase)) continue;
                group = tab.Groups[i];
                break;
            }
            if (group == null)
            {
                group = new RowGroup();
                group.Title = groupTitle;
                tab.Groups.Add(group);
            }
            group.Options.Add(row);
        }

        /// <summary>
        /// Add merges tab titles ignoring case, so at most one General exists; when it is already
        /// first, the loop never reaches it and nothing moves.
        /// </summary>
        private static void MoveGeneralFirst()
        {
            for (int i = 1; i < _tabs.Count; i++)
            {
                if (!string.Equals(_tabs[i].Title, GeneralTab, StringComparison.OrdinalIgnoreCase)) continue;
                var tab = _tabs[i];
                _tabs.RemoveAt(i);
                _tabs.Insert(0, tab);
                return;
            }
        }

        private static void ShowTab(int index, int generation)
        {
            // A stale generation or a page not yet built makes a click do nothing.
            if (_area == null || generation != _generation) return;
            if (_tabs == null || index < 0 || index >= _tabs.Count) return;
            // Rebuilds only one page's rows; the tab strip above it is never touched.
            for (int i = _area.childCount - 1; i >= 0; i--)
            {
                var child = _area.GetChild(i);
                // Destroy takes effect only at the end of the frame, so detaching first keeps the
                // dying rows out of the area while the new ones are added.
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            float height = RenderTab(_area, _tabs[index]);
            _areaHeight = height;
            _area.sizeDelta = new Vector2(InstalledModsPage.PageWidth, height);
            _active = index;
            if (_content != null)
            {
                // For example, with _areaTop 42 and a 300-unit tab, the content becomes 358 tall,
                // and never less than 100.
                float required = Mathf.Max(_areaTop + height + 16f, MinSurface);
                _content.sizeDelta = new Vector2(0, required);
            }
            for (int i = 0; i < _buttons.Length; i++)
            {
                var button = _buttons[i];
                if (button == null) continue;
                var image = button.targetGraphic as Image;
                // Only the active tab's button gets the active colour; every other button is reset
                // to the plain one.
                if (image != null) image.color = i == _active ? UiFactory.ButtonActiveColor : UiFactory.ButtonColor;
            }
        }

        /// <summary>
        /// Y runs from 0 at the area's top: each group adds an 18-unit gap (except the first), a
        /// 24-unit title and its rows; the final y is the tab's height.
        /// </summary>
        private static float RenderTab(RectTransform parent, RowTab tab)
        {
            float y = 0;
            for (int g = 0; g < tab.Groups.Count; g++)
            {
                if (g > 0) y += GroupGap;
                var group = tab.Groups[g];
                UiFactory.Label(parent, group.Title, 0, y, InstalledModsPage.PageWidth, 18, true, UiFactory.TextColor);
                y += GroupTitleHeight;
                var options = group.Options;
                for (int i = 0; i < options.Count; i++)
                {
                    var option = options[i];
                    float top = y;
                    // EntryRow returns the y below the row it drew, so y - top is that row's
                    // height.
                    y = InstalledModsPage.EntryRow(parent, option.Label, option.Entry, y, option.Hints);
                    if (!option.Live) RestartHint(parent, top, y - top);
                }
            }
            return y;
        }

        private static void RestartHint(Transform parent, float top, float rowHeight)
        {
            // Rows taller than one tab height get the hint 12 units down, others 7.
            float hintTop = rowHeight > TabHeight ? top + 12 : top + 7;
            UiFactory.Label(parent, "requires restart", 628, hintTop, RestartHintWidth, 13, false, UiFactory.MutedColor);
        }

        /// <summary>
        /// One bound entry with the label and hints it is drawn with.
        /// </summary>
        private sealed class RowOption
        {
            internal ConfigEntryBase Entry;
            internal string Label;
            internal bool Live;
            internal InstalledModsPage.EntryHints Hints;
        }

        private sealed class RowGroup
        {
            internal string Title;
            internal readonly List<RowOption> Options = new List<RowOption>();
        }

        private sealed class RowTab
        {
            internal string Title;
            internal readonly List<RowGroup> Groups = new List<RowGroup>();
        }

        /// <summary>
        /// Always at least one row, even for a single tab.
        /// </summary>
        private static int CountRows()
        {
            int rows = 1;
            float x = 0;
            for (int i = 0; i < _tabs.Count; i++)
            {
                float width = TabWidth(_tabs[i].Title);
                if (x > 0 && x + width > InstalledModsPage.PageWidth)
                {
                    rows++;
                    x = 0;
                }
                x += width + TabGap;
            }
            return rows;
        }

        /// <summary>
        /// Eight pixels per character plus 28 of padding, clamped: "General" gives 84, raised to
        /// 90; a 25-character title gives 228, cut to 200.
        /// </summary>
        private static float TabWidth(string title)
        {
            int chars = title == null ? 0 : title.Length;
            return Mathf.Clamp(28f + chars * 8f, 90f, 200f);
        }
    }
}
