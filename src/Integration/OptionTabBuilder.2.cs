using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DSP_Mod_Settings.Integration
{
    // Builds the top-level "Modded Game Options" tab as ONE page that hosts every
    // registered mod: a fixed vertical nav column on the left,
    // one button per mod, and the selected mod's settings page on the right.
    internal static class OptionTabBuilder
    {
        // Nav column (the left rail) and the scroll area to its right.
        private const float LeftWidth = 290f;
        private const float Gutter = 18f;
        private const float Top = 8f;
        private const float NavRowHeight = 32f;
        private const float NavRowGap = 4f;
        internal const float Padding = 8f;

        // Every edit here is saved to the .cfg - the game only re-reads them on start.
        private const float BannerHeight = 26f;
        private const string BannerText = "Changes are saved to the .cfg files - restart the game to apply them.";
        private static readonly Color BannerColor = new Color(1f, 0.80f, 0.42f, 1f);

        // Clicking a nav button rebuilds the right scroll page with that mod's rows.
        private static RectTransform _scrollContent;
        private static RectTransform _navPanel;
        private static readonly Dictionary<ModOptionsRegistry.ModPage, Button> NavButtons =
            new Dictionary<ModOptionsRegistry.ModPage, Button>();

        /// <summary>
        /// Lays out the nav column, banner and scroll area, then fills the scroll area with the
        /// first mod's page. Does nothing for a null page, and leaves the page empty when no font
        /// can be adopted.
        /// </summary>
        public static void Build(RectTransform page)
        {
            if (page == null)
                return;

            UiFactory.AdoptFontFrom(page);
            if (!UiFactory.IsReady)
            {
                DSP_Mod_Settings_Plugin.Log.LogError(
                    "[ModSettings] options tab: no font available, page left empty");
                return;
            }

            var height = page.rect.height;
            if (height < 100f) height = 900f; // SettingsUI child before its first layout pass
            var width = page.rect.width;
            // Same fallback for a width that has not been laid out yet. With 1200 the scroll page
            // is 1200 - 290 - 18 - 8 = 884px wide.
            if (width < 508f) width = 1200f;

            var count = ModOptionsRegistry.LoadInstalledMods();
            // Buttons from an earlier build are forgotten, so Highlight only touches this build's
            // buttons.
            NavButtons.Clear();

            // Left: a vertical nav column (not wrapping rows).
            _navPanel = UiFactory.Panel(page, "modsettings-nav", 0f, Top, LeftWidth, height - Top * 2f, true);

            // Right: banner + vertical scroll page for the selected mod.
            var pageWidth = width - LeftWidth - Gutter - Padding;
            var bodyTop = Top + BannerHeight;
            UiFactory.Label(page, BannerText, LeftWidth + Gutter, Top - 2f, pageWidth, 15,
                false, BannerColor);
            UiFactory.ScrollView(page, "modsettings-scroll", LeftWidth + Gutter, bodyTop, pageWidth,
                height - bodyTop - Padding, out _scrollContent);

            var navY = Padding;
            foreach (var mod in ModOptionsRegistry.All)
            {
                // Each button's click closure captures its own page.
                var pageDef = mod;
                var button = UiFactory.Button(_navPanel, pageDef.Name,
                    Padding, navY, LeftWidth - Padding * 2f, NavRowHeight - NavRowGap,
                    () => Select(pageDef));
                // A page whose button could not be created still takes its slot in the column but
                // is never highlighted.
                if (button != null)
                    NavButtons[pageDef] = button;
                // Rows are 36px apart and buttons are 28px tall. The third mod's button sits at y
                // = 8 + 2 * 36 = 80.
                navY += NavRowHeight + NavRowGap;
            }

            DSP_Mod_Settings_Plugin.Log.LogInfo($"[ModSettings] options tab: {count} mod page(s), " +
                                                $"nav {LeftWidth:0}px, scroll {pageWidth:0}x{height - Top * 2f:0}px");

            if (count > 0)
                Select(ModOptionsRegistry.All[0]);
            else
            {
                UiFactory.Label(_scrollContent, "No other mod was loaded by BepInEx.", Padding, Padding, pageWidth - Padding * 2f, 16, color: UiFactory.MutedColor);
                // Fixed height for the single message line.
                _scrollContent.sizeDelta = new Vector2(0f, 60f);
            }
        }

        /// <summary>
        /// Swaps the scroll area to one mod. It clears the old rows, highlights the mod's button,
        /// builds its rows and sizes the content to fit.
        /// </summary>
        private static void Select(ModOptionsRegistry.ModPage mod)
        {
            if (mod == null || _scrollContent == null)
                return;

            ItemListWindow.Close(); // a remembered list wouldn't belong to this mod
            // Destroy only takes effect at the end of the frame, so each row is detached first.
            // Without that, the old rows would still be children while the new page is built.
            // Walking backwards keeps the indexes valid as children leave.
            for (var i = _scrollContent.childCount - 1; i >= 0; i--)
            {
                var child = _scrollContent.GetChild(i);
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            Highlight(mod);

            float used = 0f;
            try
            {
                // A page that throws is logged, its partial rows stay, and used remains 0.
                used = mod.Build(_scrollContent);
            }
            catch (Exception ex)
            {
                DSP_Mod_Settings_Plugin.Log.LogError(ex.ToString());
            }

            // Content height is the page height plus padding at both ends, never below 100. Used
            // 400 gives 416, and used 0 gives 100.
            _scrollContent.sizeDelta = new Vector2(0f, Math.Max(used + Padding * 2f, 100f));
            DSP_Mod_Settings_Plugin.Log.LogInfo($"[ModSettings] options tab: page '{mod.Name}' used " +
                                                $"{used:0}px (scroll content {_scrollContent.sizeDelta.y:0}px)");
        }

        private static void Highlight(ModOptionsRegistry.ModPage selected)
        {
            foreach (var pair in NavButtons)
            {
                // Destroyed Unity buttons compare equal to null.
                if (pair.Value == null)
                    continue;
                var image = pair.Value.targetGraphic as Image;
                if (image != null)
                    image.color = ReferenceEquals(pair.Key, selected)
                        ? UiFactory.ButtonActiveColor
                        : UiFactory.ButtonColor;
            }
        }
    }
}
