/*
 * Renders the page of a mod that registered its options through RegistrationRegistry: a row of tab
 * buttons that wraps, with the selected tab's groups and option rows underneath. Build resets
 * every static field, measures the tab bar with CountRows, creates the buttons and an empty area
 * panel, then shows tab 0. ShowTab clears the area, fills it through RenderGroups, and resizes
 * both the area and the outer content. Because the state is static, only the page built last
 * responds; each button click carries its mod so that a click from an older page is ignored.
 */
namespace DSP_Mod_Settings.Integration
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;

    internal static class RegisteredPage
    {
        private const float TabHeight = 30f;
        private const float TabGap = 6f;
        private const float TabRowHeight = TabHeight + TabGap;

        private const float AreaGap = 6f;
        private const float GroupGap = 18f;
        private const float GroupTitleHeight = 24f;
        private const float MinSurface = 100f;
        private const float MessageRowHeight = 22f;

        private static RectTransform _content;

        private static RectTransform _area;

        /// <summary>
        /// The mod whose page was built last; ShowTab compares click owners against it.
        /// </summary>
        private static RegistrationRegistry.RegisteredMod _mod;
        private static List<RegistrationRegistry.RegisteredTab> _tabs;
        private static Button[] _buttons;

        /// <summary>
        /// Index of the tab on display, -1 until ShowTab succeeds; used to colour the tab buttons.
        /// </summary>
        private static int _active;
        private static float _areaTop;
        private static float _areaHeight;

        public static float Build(RectTransform parent, RegistrationRegistry.RegisteredMod mod,
            float y)
        {
            _content = parent;
            _area = null;
            _mod = mod;
            // A copy of the tab list, so the indexes captured by the buttons still match after
            // later registrations change mod.Tabs.
            _tabs = mod == null
                ? new List<RegistrationRegistry.RegisteredTab>()
                : new List<RegistrationRegistry.RegisteredTab>(mod.Tabs);
            _buttons = new Button[0];
            _active = -1;
            _areaTop = 0f;
            _areaHeight = 0f;

            // The reset above still runs for a null parent, so an older page's clicks are already
            // disabled when y is returned unchanged.
            if (parent == null) return y;

            if (_tabs.Count == 0)
            {
                UiFactory.Label(parent, "This mod registers no tab.", 0f, y, InstalledModsPage.PageWidth, 16, false,
                    UiFactory.MutedColor);
                // Reserves one tab-height (30 px) for the message line.
                return y + TabHeight;
            }

            // The tab bar wraps onto further rows when the buttons do not fit in the
            // 760 px page.
            int rows = CountRows();
            _buttons = new Button[_tabs.Count];
            float x = 0f;
            int row = 0;
            for (int i = 0; i < _tabs.Count; i++)
            {
                RegistrationRegistry.RegisteredTab tab = _tabs[i];
                float width = TabWidth(tab.Title);
                // The x > 0 test keeps a button wider than the row at the start of the current row
                // instead of leaving an empty row before it.
                if (x > 0f && x + width > InstalledModsPage.PageWidth)
                {
                    x = 0f;
                    row++;
                }
                int index = i;
                // The mod is captured with its tab. If the user meanwhile moves to another
                // mod through the navigation, the click does nothing.
                RegistrationRegistry.RegisteredMod owner = mod;
                Button tabButton = UiFactory.Button(parent, tab.Title, x, y + row * TabRowHeight,
                    width, TabHeight, () => ShowTab(index, owner));
                _buttons[i] = tabButton;
                x += width + TabGap;
            }

            // Created after the row so that it comes later in the hierarchy.
            _areaTop = y + rows * TabRowHeight + AreaGap;
            // Created with zero height; ShowTab sets its real size once the groups are rendered.
            _area = UiFactory.Panel(parent, "tab-groups", 0f, _areaTop, InstalledModsPage.PageWidth, 0f);
            ShowTab(0, mod);
            // _areaHeight was set by ShowTab(0, mod) just above, so the value returned is the
            // bottom of the first tab's content.
            return _areaTop + _areaHeight;
        }

        // ------------------------------------------------------------------
        // Tabs

        private static void ShowTab(int index, RegistrationRegistry.RegisteredMod owner)
        {
            if (_area == null) return;
            // A page can be rebuilt while a click of the previous page is still pending.
            // If the captured mod is no longer the current one, the click is obsolete.
            if (_mod == null || _mod != owner) return;
            if (_tabs == null || index < 0 || index >= _tabs.Count) return;

            // Old rows are detached before being destroyed, because Destroy is deferred and they
            // would otherwise remain children while the new tab is rendered.
            for (int i = _area.childCount - 1; i >= 0; i--)
            {
                Transform child = _area.GetChild(i);
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            float height = RenderGroups(_area, _tabs[index]);
            _areaHeight = height;
            _area.sizeDelta = new Vector2(InstalledModsPage.PageWidth, height);
            _active = index;

            if (_content != null)
            {
                // The 16 px of padding and the 100 px floor match OptionTabBuilder.Select; for
                // example, with _areaTop 42 and groups 300 px tall, the content is 358 px.
                float required = Mathf.Max(_areaTop + height + OptionTabBuilder.Padding * 2f, MinSurface);
                _content.sizeDelta = new Vector2(0f, required);
            }

            // Button i gets the active colour only when it is the tab just shown.
            for (int i = 0; i < _buttons.Length; i++)
            {
                Button button = _buttons[i];
                if (button == null) continue;
                Image img = button.targetGraphic as Image;
                if (img != null) img.color = i == _active
                    ? UiFactory.ButtonActiveColor
                    : UiFactory.ButtonColor;
            }
        }

        private static float RenderGroups(RectTransform parent,
            RegistrationRegistry.RegisteredTab tab)
        {
            // A copy of the group list, iterated by index while rows are added.
            List<RegistrationRegistry.RegisteredGroup> groups = tab == null
                ? new List<RegistrationRegistry.RegisteredGroup>()
                : new List<RegistrationRegistry.RegisteredGroup>(tab.Groups);

            if (groups.Count == 0)
            {
                UiFactory.Label(parent, "This tab has no group.", 0f, 0f, InstalledModsPage.PageWidth, 16, false,
                    UiFactory.MutedColor);
                return MessageRowHeight;
            }

            float y = 0f;
            for (int gi = 0; gi < groups.Count; gi++)
            {
                // The 18 px gap goes only between groups, never above the first one.
                if (gi > 0) y += GroupGap;
                RegistrationRegistry.RegisteredGroup group = groups[gi];
                UiFactory.Label(parent, group.Title, 0f, y, InstalledModsPage.PageWidth, 18, true, UiFactory.TextColor);
                y += GroupTitleHeight;

                List<RegistrationRegistry.RegisteredOption> options =
                    new List<RegistrationRegistry.RegisteredOption>(group.Options);
                for (int oi = 0; oi < options.Count; oi++)
                {
                    // Each row begins at the y that the previous one returned, so the final y is
                    // the total height of the tab.
                    y = TypedRows.Row(parent, options[oi], y);
                }
            }
            return y;
        }

        // Returns how many rows the tab bar needs for the buttons it contains.
        private static int CountRows()
        {
            // Repeats the wrapping rule of Build's button loop; if the two diverge, the area panel
            // overlaps the tab buttons or leaves a gap. Four 200 px tabs reach x = 618 before the
            // fourth, and 818 > 760 starts a second row.
            int rows = 1;
            float x = 0f;
            for (int i = 0; i < _tabs.Count; i++)
            {
                float width = TabWidth(_tabs[i].Title);
                if (x > 0f && x + width > InstalledModsPage.PageWidth)
                {
                    rows++;
                    x = 0f;
                }
                x += width + TabGap;
            }
            return rows;
        }

        private static float TabWidth(string title)
        {
            int chars = title == null ? 0 : title.Length;
            // Seven characters give 28 + 56 = 84, raised to 90 px; thirty characters give 268,
            // capped at 200 px.
            return Mathf.Clamp(28f + chars * 8f, 90f, 200f);
        }
    }
}
