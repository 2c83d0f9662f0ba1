/*
 * Builds the mod-settings options page: a scrollable navigation column on the left, a restart
 * notice and a scrollable content area on the right. Build lays out the page, lists every entry of
 * ModOptionsRegistry.All as a navigation button, and then shows the first mod or a fallback
 * message. Select clears the right-hand content and asks the chosen mod page to fill it. All these
 * methods share the static fields set by Build, so Build must run before any navigation click or
 * banner call has an effect.
 */
namespace DSP_Mod_Settings.Integration
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;

    internal static class OptionTabBuilder
    {
        private const float LeftWidth = 290f;
        private const float Gutter = 18f;
        private const float Top = 8f;
        private const float NavRowHeight = 32f;
        private const float NavRowGap = 4f;
        internal const float Padding = 8f;
        private const float BannerHeight = 26f;

        private const string BannerText =
            "Changes are saved to the .cfg files - restart the game to apply them.";

        private static readonly Color BannerColor = new Color(1f, 0.80f, 0.42f, 1f);

        /// <summary>
        /// Content root of the right-hand scroll view, refilled by each Select; while it is null,
        /// Select does nothing.
        /// </summary>
        private static RectTransform _scrollContent;

        private static Text _banner;

        /// <summary>
        /// Lets Highlight recolour the navigation buttons; it is cleared at each Build so buttons
        /// from an earlier build are not kept.
        /// </summary>
        private static readonly Dictionary<ModOptionsRegistry.ModPage, Button> NavButtons =
            new Dictionary<ModOptionsRegistry.ModPage, Button>();

        private static RectTransform _navPanel;

        public static void Build(RectTransform page)
        {
            if (page == null) return;

            // The game's themed font, taken from the vanilla pages themselves.
            UiFactory.AdoptFontFrom(page);
            if (!UiFactory.IsReady)
            {
                DSP_Mod_Settings_Plugin.Log.LogError(
                    "[ModSettings] options tab: no font available, page left empty");
                return;
            }

            // A page that reports under 100 px of height (for example one not laid out yet) is
            // treated as 900 px high.
            float pageHeight = page.rect.height;
            if (pageHeight < 100f) pageHeight = 900f;
            float pageWidth = page.rect.width;
            // The width must leave at least 200 px beside the 290 px column and 18 px gutter, so
            // under 508 px the page is treated as 1200 px wide.
            if (pageWidth < LeftWidth + Gutter + 200f) pageWidth = 1200f;

            // This returned count, not the size of ModOptionsRegistry.All, decides below between
            // selecting the first mod and showing the empty message.
            int count = ModOptionsRegistry.LoadInstalledMods();

            NavButtons.Clear();
            float navHeight = pageHeight - Top * 2f;
            _navPanel = UiFactory.Panel(page, "modsettings-nav", 0f, Top, LeftWidth, navHeight, true);
            RectTransform navContent;
            UiFactory.ScrollView(_navPanel, "modsettings-nav-scroll", 0f, 0f,
                LeftWidth, navHeight, true, out navContent);

            // With a 1200 px page: 1200 - 290 - 18 - 8 = 884 px for the banner and content, which
            // start at x = 308; the scroll view starts 34 px down, under the 26 px banner row.
            float rightWidth = pageWidth - LeftWidth - Gutter - Padding;
            float bannerLeft = LeftWidth + Gutter;
            float scrollTop = Top + BannerHeight;

            // The restart notice is a page-level element: it starts hidden, and clicking a
            // mod in the navigation hides it again.
            _banner = UiFactory.Label(page, BannerText, bannerLeft, 6f, rightWidth,
                15, false, BannerColor);
            HideRestartBanner();

            UiFactory.ScrollView(page, "modsettings-scroll", bannerLeft, scrollTop,
                rightWidth, pageHeight - scrollTop - Top, out _scrollContent);

            float navY = Padding;
            int shown = 0;
            foreach (ModOptionsRegistry.ModPage mod in ModOptionsRegistry.All)
            {
                ModOptionsRegistry.ModPage captured = mod;
                Button navButton = UiFactory.Button(navContent, mod.Name, Padding, navY,
                    LeftWidth - Padding * 2f, NavRowHeight - NavRowGap, () => Select(captured));
                // A button that comes back null is left out of NavButtons, so Highlight never
                // touches it.
                if (navButton != null) NavButtons[captured] = navButton;
                navY += NavRowHeight + NavRowGap;
                shown++;
            }

            // Three mods give 8 * 2 + 3 * 36 - 4 = 120 px (no gap after the last row); the Max
            // below keeps the content at least as tall as the navigation viewport.
            float navContentHeight = shown > 0
                ? Padding * 2f + shown * (NavRowHeight + NavRowGap) - NavRowGap
                : 0f;
            navContent.sizeDelta = new Vector2(0f, Mathf.Max(navContentHeight, navHeight));

            if (count > 0)
            {
                // The first entry is opened at once so the right side is never blank when mods are
                // present.
                Select(ModOptionsRegistry.All[0]);
            }
            else
            {
                UiFactory.Label(_scrollContent, "No other mod was loaded by BepInEx.",
                    Padding, Padding, rightWidth - Padding * 2f, 16, false,
                    UiFactory.MutedColor);
                // Gives the content a fixed height that fits the single message line.
                _scrollContent.sizeDelta = new Vector2(0f, 60f);
            }
        }

        /// <summary>
        /// Shows the game-themed notice announcing that changed options take effect after a
        /// restart.
        /// </summary>
        internal static void ShowRestartBanner()
        {
            if (_banner == null) return;
            try
            {
                _banner.text = BannerText;
                _banner.gameObject.SetActive(true);
            }
            catch (Exception ex)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning(
                    "[ModSettings] could not show the restart banner: " + ex.Message);
            }
        }

        /// <summary>
        /// Hides the restart notice. It is a short-lived feedback message: once the next
        /// selected mod or tab appears, staying visible would make the notice look permanent.
        /// </summary>
        internal static void HideRestartBanner()
        {
            if (_banner == null) return;
            try
            {
                _banner.gameObject.SetActive(false);
            }
            catch (Exception ex)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning(
                    "[ModSettings] could not hide the restart banner: " + ex.Message);
            }
        }

        private static void Select(ModOptionsRegistry.ModPage mod)
        {
            if (mod == null || _scrollContent == null) return;
            HideRestartBanner();
            // The item-list window must not follow the user to another tab.
            ItemListWindow.Close();
            // Destroy only takes effect at the end of the frame, so each child is detached first;
            // otherwise the old rows would still count as children while the new page is built.
            for (int i = _scrollContent.childCount - 1; i >= 0; i--)
            {
                Transform child = _scrollContent.GetChild(i);
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            Highlight(mod);

            float consumed = 0f;
            // An exception from a mod's page is logged and leaves consumed at 0, so the navigation
            // stays usable and the content gets the 100 px minimum.
            try { consumed = mod.Build(_scrollContent); }
            catch (Exception ex) { DSP_Mod_Settings_Plugin.Log.LogError(ex.ToString()); }
            // A page that consumed 400 px gets 400 + 16 = 416 px; anything under 84 px is raised
            // to 100 px.
            _scrollContent.sizeDelta = new Vector2(0f, Math.Max(consumed + Padding * 2f, 100f));
        }

        private static void Highlight(ModOptionsRegistry.ModPage selected)
        {
            foreach (KeyValuePair<ModOptionsRegistry.ModPage, Button> pair in NavButtons)
            {
                if (pair.Value == null) continue;
                Image img = pair.Value.targetGraphic as Image;
                // Only the selected mod's button gets the active colour; every other button is
                // reset to the normal colour.
                if (img != null) img.color = pair.Key == selected
                    ? UiFactory.ButtonActiveColor
                    : UiFactory.ButtonColor;
            }
        }
    }
}
