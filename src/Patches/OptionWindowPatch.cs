/*
 * Adds an extra tab to the game's Options window the first time the window opens. It clones the
 * last tab button and the lowest-numbered content page, empties the page clone, and appends both
 * to the window's tab arrays through reflection. The open postfix attempts this once per session
 * and keeps the window, page and tab index in static fields. The new button's click calls
 * SetTabIndex with that index, and the SetTabIndex postfix then shows or hides the page.
 * OptionTabBuilder fills the page before it is hidden.
 */
using System;
using DSP_Mod_Settings.Integration;
using DSP_Mod_Settings.Utils;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSP_Mod_Settings.Patches
{
    /// <summary>
    /// Mods are configured from inside the game, on a dedicated tab of the Options window. The
    /// tab is built from the window's own pages and tweener and registered in the same arrays
    /// the game uses for its tabs.
    /// </summary>
    [HarmonyPatch(typeof(UIOptionWindow))]
    internal static class OptionWindowPatch
    {
        /// <summary>
        /// Each scene path has a fallback without the Top Windows prefix, and FindObject tries them
        /// in that order.
        /// </summary>
        private const string TabLinePath = "Top Windows/Option Window/tab-line";
        private const string TabLineFallbackPath = "Option Window/tab-line";
        private const string DetailsPath = "Top Windows/Option Window/details";
        private const string DetailsFallbackPath = "Option Window/details";
        private const string PageName = "content-modsettings";
        private const string TabName = "tab-button-modsettings";
        private const string TabCaption = "Installed Mods";

        /// <summary>
        /// Set before injection starts, so a skipped, failed or throwing attempt is not retried on
        /// later opens.
        /// </summary>
        private static bool _attempted;
        /// <summary>
        /// Stays -1 until injection reaches the array step, and SelectTab does nothing while it is
        /// negative.
        /// </summary>
        private static int _tabIndex = -1;
        private static UIOptionWindow _window;
        private static RectTransform _page;
        private static CanvasGroup _pageGroup;

        [HarmonyPostfix, HarmonyPatch("SetTabIndex")]
        public static void Postfix_SetTabIndex(int index, bool immediate, UIOptionWindow __instance)
        {
            // Before injection, or when it was skipped, there is no page to toggle.
            if (_page == null) return;
            var selected = index == _tabIndex;
            if (_page.gameObject.activeSelf != selected) _page.gameObject.SetActive(selected);
            // Selecting this tab also restores the page's alpha, raycasts and size through
            // ForceVisible.
            if (selected) ForceVisible();
        }

        [HarmonyPostfix, HarmonyPatch("_OnOpen")]
        public static void Postfix_OnOpen(UIOptionWindow __instance)
        {
            // Later opens return here because _attempted is already set.
            if (__instance == null || _attempted) return;
            try
            {
                _attempted = true;
                _window = __instance;
                // If a page with this name already exists under details, it is not added a second
                // time.
                if (GameObject.Find(DetailsPath + "/" + PageName) != null
                    || GameObject.Find(DetailsFallbackPath + "/" + PageName) != null)
                    return;
                Inject(__instance);
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so it does not propagate out of the
                // game's _OnOpen.
                DSP_Mod_Settings_Plugin.Log.LogError(e.ToString());
            }
        }

        // --------------------------------------------------------------------- //

        private static void Inject(UIOptionWindow window)
        {
            var tabLine = FindTabLine();
            // An empty tab-line gives no button to clone.
            if (tabLine == null || tabLine.childCount == 0)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] options tab: tab-line not found, skipping");
                return;
            }
            var details = FindObject(DetailsPath, DetailsFallbackPath);
            if (details == null)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] options tab: details container not found, skipping");
                return;
            }
            var contentParent = details.transform;

            var lastButton = tabLine.GetChild(tabLine.childCount - 1);
            // The clone is placed under tab-line and shifted 160 units right of the last button.
            // It keeps that button's Localizer and click listeners, which are removed below.
            var newButton = UnityEngine.Object.Instantiate(lastButton, tabLine, false) as RectTransform;
            if (newButton == null)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] options tab: could not clone the tab button, skipping");
                return;
            }
            newButton.name = TabName;
            newButton.anchoredPosition = new Vector2(newButton.anchoredPosition.x + 160f, newButton.anchoredPosition.y);

            var localizer = newButton.GetComponent("Localizer");
            if (localizer != null) UnityEngine.Object.Destroy(localizer);

            var text = newButton.GetComponentInChildren<Text>();
            if (text != null) text.text = TabCaption;

            var button = newButton.GetComponent<Button>();
            if (button == null)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] options tab: cloned button has no Button component, skipping");
                // From here on, each failure destroys the cloned button so no inert tab stays on
                // the tab line.
                UnityEngine.Object.Destroy(newButton.gameObject);
                return;
            }
            button.onClick.RemoveAllListeners();

            var vanillaPage = VanillaPage(contentParent);
            if (vanillaPage == null)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] options tab: no content page to clone, skipping");
                UnityEngine.Object.Destroy(newButton.gameObject);
                return;
            }
            var page = UnityEngine.Object.Instantiate(vanillaPage, contentParent, false) as RectTransform;
            if (page == null)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] options tab: could not clone the content page, skipping");
                UnityEngine.Object.Destroy(newButton.gameObject);
                return;
            }

            // Looked up before the emptying loop so the loop can spare it. It stays hidden, but
            // its UIButton is still appended to revertButtons.
            var revertButton = page.Find("revert-button");
            page.gameObject.name = PageName;
            page.gameObject.SetActive(true);
            page.SetAsLastSibling();

            UiFactory.AdoptTheme(page);
            UiProbe.Dump(page, "cloned page (vanilla rows)", 10);
            UiProbe.Dump(tabLine, "tab-line", 3);

            // Empty the clone, keeping only the revert button.
            for (var i = page.childCount - 1; i >= 0; i--)
            {
                var child = page.GetChild(i);
                if (child == revertButton) continue;
                // Detaching first removes the child from childCount at once, because Destroy only
                // takes effect at the end of the frame. Without it, Build and the logged child
                // count would still see the old rows.
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            if (revertButton != null) revertButton.gameObject.SetActive(false);

            // The new index equals the old tabButtons length. For example, 5 existing tabs give
            // index 5, which is the slot each AppendArrayField call fills.
            var index = window.tabButtons.Length;
            _tabIndex = index;
            // A null value is skipped by AppendArrayField, which leaves that array unchanged.
            AppendArrayField(window, "tabTweeners", page.GetComponent("Tweener"));
            AppendArrayField(window, "tabButtons", newButton.GetComponent<UIButton>());
            AppendArrayField(window, "tabTexts", text);
            if (revertButton != null) AppendArrayField(window, "revertButtons", revertButton.GetComponent<UIButton>());

            button.onClick.AddListener(SelectTab);

            OptionTabBuilder.Build(page);

            _page = page;
            // Hidden until the tab is selected; the SetTabIndex postfix shows it.
            page.gameObject.SetActive(false);
            DSP_Mod_Settings_Plugin.Log.LogInfo(
                "[ModSettings] options tab injected at index " + index + " (active=" + page.gameObject.activeSelf
                + " children=" + page.childCount + " size=" + page.rect.width.ToString("0") + "x" + page.rect.height.ToString("0") + ")");
        }

        private static Transform FindTabLine()
        {
            // Tries the full path, then the shorter fallback.
            var tabLine = FindObject(TabLinePath, TabLineFallbackPath);
            return tabLine == null ? null : tabLine.transform;
        }

        private static GameObject FindObject(params string[] paths)
        {
            // The first path that resolves wins. GameObject.Find only returns active objects.
            for (var i = 0; i < paths.Length; i++)
            {
                var go = GameObject.Find(paths[i]);
                if (go != null) return go;
            }
            return null;
        }

        // The lowest-numbered content-N page serves as the template.
        private static Transform VanillaPage(Transform details)
        {
            Transform best = null;
            var bestNumber = int.MaxValue;
            for (var i = 0; i < details.childCount; i++)
            {
                var child = details.GetChild(i);
                var number = ContentPageNumber(child.name);
                // Names that are not content-N, or whose N is zero or less, are ignored. For
                // example, content-3 and content-1 yield content-1.
                if (number <= 0) continue;
                if (number < bestNumber)
                {
                    bestNumber = number;
                    best = child;
                }
            }
            return best;
        }

        // "content-2" -> 2, anything else -> 0.
        private static int ContentPageNumber(string name)
        {
            // int.TryParse also accepts a leading sign, so a name like content--1 gives -1, which
            // VanillaPage skips.
            if (name == null || !name.StartsWith("content-", StringComparison.Ordinal)) return 0;
            int number;
            return int.TryParse(name.Substring("content-".Length), out number) ? number : 0;
        }

        /// <summary>
        /// Activates the page and makes it the last sibling so it draws over the other pages. It
        /// then makes the page opaque and interactive through a CanvasGroup that is created on
        /// first use and cached in _pageGroup.
        /// </summary>
        private static void ForceVisible()
        {
            if (_page == null) return;
            _page.gameObject.SetActive(true);
            _page.SetAsLastSibling();
            if (_pageGroup == null)
            {
                _pageGroup = _page.gameObject.GetComponent<CanvasGroup>();
                if (_pageGroup == null) _pageGroup = _page.gameObject.AddComponent<CanvasGroup>();
            }
            _pageGroup.alpha = 1f;
            _pageGroup.blocksRaycasts = true;
            _pageGroup.interactable = true;
            // If the page has collapsed, stretch it to fill its parent.
            if (_page.rect.width < 10f || _page.rect.height < 10f)
            {
                // Anchors at 0 and 1 with zero offsets make the rect match its parent's.
                _page.anchorMin = Vector2.zero;
                _page.anchorMax = Vector2.one;
                _page.offsetMin = Vector2.zero;
                _page.offsetMax = Vector2.zero;
            }
        }

        /// <summary>
        /// Click handler for the added button. It invokes SetTabIndex(int, bool) by reflection with
        /// immediate set to false, so the patched method and the postfix above both run.
        /// </summary>
        private static void SelectTab()
        {
            if (_window == null || _tabIndex < 0) return;
            DSP_Mod_Settings_Plugin.Log.LogInfo("[ModSettings] options tab: select requested for index " + _tabIndex);
            try
            {
                var method = AccessTools.Method(typeof(UIOptionWindow), "SetTabIndex", new[] { typeof(int), typeof(bool) });
                if (method != null) method.Invoke(_window, new object[] { _tabIndex, false });
                else DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] options tab: SetTabIndex not found; page forced visible only");
            }
            catch (Exception e)
            {
                DSP_Mod_Settings_Plugin.Log.LogError(e.ToString());
            }
        }

        /// <summary>
        /// The element type comes from the current array. For example, a 4-element UIButton array
        /// becomes a 5-element one with value at index 4. The value must be assignable to that
        /// element type, or SetValue throws.
        /// </summary>
        private static void AppendArrayField(object target, string fieldName, object value)
        {
            if (value == null) return;
            // Replaces the window's array with a copy that has the value appended.
            var field = AccessTools.Field(typeof(UIOptionWindow), fieldName);
            if (field == null) return;
            var current = (Array)field.GetValue(target);
            var type = current.GetType().GetElementType();
            var next = Array.CreateInstance(type, current.Length + 1);
            Array.Copy(current, next, current.Length);
            next.SetValue(value, current.Length);
            field.SetValue(target, next);
        }
    }
}
