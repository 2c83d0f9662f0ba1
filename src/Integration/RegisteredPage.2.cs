/*
 * Renders one registered mod's page under a parent. Build resets the shared static state, lays out
 * a wrapping row of tab buttons, then creates a fixed-width area below them and shows the first
 * tab in it. Each tab button captures its index and the mod it was built for. ShowTab clears the
 * area, renders that tab's groups and resizes both the area and the parent. CountRows must wrap
 * exactly like Build's button loop, because its row count places the area below the last row.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DSP_Mod_Settings.Integration
{
    // The per-mod page for REGISTERED mods: their tabs as a row of clickable tab
    // buttons, groups laid out vertically (each group is a column stacked from
    // top to bottom) and one row per registered option.
    internal static class RegisteredPage
    {
        private const float TabHeight = 30f;
        private const float TabGap = 6f;
        private const float TabRowHeight = 36f;
        private const float AreaGap = 6f;
        private const float GroupGap = 18f;
        private const float GroupTitleHeight = 24f;
        private const float MinSurface = 100f;
        private const float MessageRowHeight = 22f;

        // The tab row stays; the area below it is rebuilt per clicked tab.
        private static RectTransform _content;
        /// <summary>
        /// Created only once the tab buttons exist; ShowTab does nothing while it is null, which
        /// also covers a mod with no tabs.
        /// </summary>
        private static RectTransform _area;
        private static RegistrationRegistry.RegisteredMod _mod;
        private static List<RegistrationRegistry.RegisteredTab> _tabs;
        private static Button[] _buttons;
        private static int _active;
        private static float _areaTop;
        private static float _areaHeight;

        public static float Build(RectTransform parent, RegistrationRegistry.RegisteredMod mod, float y)
        {
            // Every field is reset before the null check, so a click on a button from an earlier
            // build finds no area or a different mod, and is ignored.
            _content = parent;
            _area = null;
            _mod = mod;
            _tabs = mod == null ? new List<RegistrationRegistry.RegisteredTab>()
                : new List<RegistrationRegistry.RegisteredTab>(mod.Tabs);
            _buttons = new Button[0];
            _active = -1;
            _areaTop = 0f;
            _areaHeight = 0f;
            if (parent == null)
                return y;

            if (_tabs.Count == 0)
            {
                UiFactory.Label(parent, "This mod registers no tab.", 0f, y, 760f, color: UiFactory.MutedColor);
                return y + TabHeight;
            }

            var rows = CountRows();
            _buttons = new Button[_tabs.Count];

            // The tab buttons wrap across multiple rows like words in a paragraph
            // when they exceed the width limit.
            var left = 0f;
            var row = 0;
            for (var i = 0; i < _tabs.Count; i++)
            {
                var tab = _tabs[i];
                var width = TabWidth(tab.Title);
                // Wrap before a button that would pass 760px, unless it is first on its row, so an
                // over-wide button is still placed. With three 200px titles the lefts are 0, 206
                // and 412; a fourth would end at 818, so it starts row 1 at 0.
                if (left > 0f && left + width > 760f)
                {
                    left = 0f;
                    row++;
                }

                // Copies for the closure, so each button keeps its own index rather than the
                // loop's final value.
                var index = i;
                var owner = mod;
                _buttons[i] = UiFactory.Button(parent, tab.Title, left, y + row * TabRowHeight, width,
                    TabHeight, () => ShowTab(index, owner));
                left += width + TabGap;
            }

            // With y at 0 and one row, the area starts at 0 + 36 + 6 = 42.
            _areaTop = y + rows * TabRowHeight + AreaGap;
            _area = UiFactory.Panel(parent, "tab-groups", 0f, _areaTop, 760f, 0f);
            ShowTab(0, mod);
            // ShowTab(0) has set _areaHeight by now, so the returned bottom includes the first
            // tab's groups.
            return _areaTop + _areaHeight;
        }

        private static void ShowTab(int index, RegistrationRegistry.RegisteredMod owner)
        {
            if (_area == null)
                return;

            // Never render a stale event if another mod's page was built since.
            if (_mod == null || !ReferenceEquals(_mod, owner))
                return;

            if (_tabs == null || index < 0 || index >= _tabs.Count)
                return;

            // Unity destroys objects only at the end of the frame, so children are detached first;
            // that empties childCount and the layout right away.
            for (var i = _area.childCount - 1; i >= 0; i--)
            {
                var child = _area.GetChild(i);
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            var height = RenderGroups(_area, _tabs[index]);
            _areaHeight = height;
            _area.sizeDelta = new Vector2(760f, height);
            _active = index;

            if (_content != null)
            {
                // The parent's height follows the shown tab, with a 100px floor. An area at 42
                // holding 200px of groups gives 42 + 200 + 16 = 258.
                var surface = Mathf.Max(_areaTop + height + OptionTabBuilder.Padding * 2f, MinSurface);
                _content.sizeDelta = new Vector2(0f, surface);
            }

            for (var i = 0; i < _buttons.Length; i++)
            {
                var button = _buttons[i];
                if (button == null)
                    continue;
                var image = button.targetGraphic as Image;
                if (image != null)
                    image.color = i == _active ? UiFactory.ButtonActiveColor : UiFactory.ButtonColor;
            }
        }

        // Each group is one title plus its option rows, stacked top to bottom.
        private static float RenderGroups(RectTransform parent, RegistrationRegistry.RegisteredTab tab)
        {
            var groups = tab == null
                ? new List<RegistrationRegistry.RegisteredGroup>()
                : new List<RegistrationRegistry.RegisteredGroup>(tab.Groups);
            if (groups.Count == 0)
            {
                UiFactory.Label(parent, "This tab has no group.", 0f, 0f, 760f, color: UiFactory.MutedColor);
                return MessageRowHeight;
            }

            // Two groups without options end at 66: the first title runs from 0 to 24, the gap
            // reaches 42 and the second title ends at 66.
            var y = 0f;
            for (var g = 0; g < groups.Count; g++)
            {
                if (g > 0)
                    y += GroupGap;
                var group = groups[g];
                UiFactory.Label(parent, group.Title, 0f, y, 760f, 18, true, UiFactory.TextColor);
                y += GroupTitleHeight;

                var options = new List<RegistrationRegistry.RegisteredOption>(group.Options);
                // TypedRows.Row returns the y below the row it added, so rows stack without this
                // loop knowing their heights.
                for (var i = 0; i < options.Count; i++)
                    y = TypedRows.Row(parent, options[i], y);
            }

            return y;
        }

        /// <summary>
        /// Repeats Build's wrapping rule without creating buttons. It starts at one row because
        /// Build only calls it with at least one tab.
        /// </summary>
        private static int CountRows()
        {
            var rows = 1;
            var left = 0f;
            for (var i = 0; i < _tabs.Count; i++)
            {
                var width = TabWidth(_tabs[i].Title);
                if (left > 0f && left + width > 760f)
                {
                    rows++;
                    left = 0f;
                }

                left += width + TabGap;
            }

            return rows;
        }

        private static float TabWidth(string title)
        {
            var length = title == null ? 0 : title.Length;
            // About 8px per character plus 28px, clamped to 90-200: an empty title gets 90,
            // 'Graphics' gets 92, and 25 characters would need 228 but get 200.
            return Mathf.Clamp(28f + length * 8f, 90f, 200f);
        }
    }
}
