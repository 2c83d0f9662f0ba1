using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UI = UnityEngine.UI;

namespace DSP_Mod_Settings.Integration
{
    /// <summary>
    /// All state is static: one adopted theme serves every page built, and each colour falls back
    /// to a fixed value until AdoptTheme has found the game's own.
    /// </summary>
    internal static class UiFactory
    {
        public const float RowHeight = 40f;
        public const float DropdownWidth = 200f;
        public const float DropdownHeight = 30f;
        public const float ToggleRowHeight = 40f;
        public const float HeaderHeight = 40f;

        // Geometry shared by the rows: a fixed label column and sizeable
        // value rows. Changing these moves every setting together, which
        // is the whole point of having them in one place.
        private const float LabelWidth = 300f;
        private const float ControlWidth = 280f;
        private const float ControlHeight = 20f;
        private const float CheckBoxSize = 40f;
        private const float HandleWidth = 40f;

        // The editable box sits beside the slider, and its live reading,
        // when there is one, sits beside that.
        private const float InputGap = 12f;
        private const float InputWidth = 100f;
        private const float InputHeight = 28f;
        /// <summary>
        /// 300 + 280 + 12 + 100 + 12 = 704 from the row's x, just past the input box.
        /// </summary>
        private const float DerivedLabelX = LabelWidth + ControlWidth + InputGap + InputWidth + InputGap;
        private const float DerivedLabelWidth = 160f;

        // Appearance, resolved once from the game (see AdoptTheme).
        private static Sprite _white;
        private static Font _font;

        // The game's heavier face, for values that should read at a
        // glance (the slider's readout).
        private static Font _fontBold;

        // Colours sampled from the game's own option cards, so the page
        // reads as part of the game rather than as a bolted-on panel.
        private static Color? _panelTint;
        private static Color? _buttonTint;
        private static Color? _trackTint;
        private static Color? _fillTint;
        private static Color? _handleTint;
        private static Color? _toggleTint;
        private static Color? _checkTint;

        // The game's own check-box sprites, captured off a UIToggle
        // together with its Image's type and colour, so our check-box
        // looks like the window's own.
        private static UnityEngine.Sprite _toggleOnSprite;
        private static UnityEngine.Sprite _toggleOffSprite;
        private static UnityEngine.UI.Image.Type _toggleImageType;
        private static Color? _toggleImageColor;

        // A hidden clone of the game's own ComboBox, the template for
        // every dropdown.
        private static GameObject _comboBoxTemplate;

        // Typography and scale, adopted from the same controls so every
        // size below tracks whatever the game uses at the player's GUI
        // scale rather than fixing pixel counts of their own.
        private static Color? _labelTint;
        private static Color? _handleTextTint;
        private static Sprite _buttonSprite;
        private static UI.Image.Type _buttonImageType;
        private static Color? _buttonHoverTint;
        private static Color? _buttonPressedTint;
        private static int _buttonTextSize;
        private static int _fontSize;
        private static int _handleTextSize;

        public static Color PanelColor => _panelTint ?? new Color(0.07f, 0.09f, 0.11f, 0.75f);

        public static Color TrackColor => _trackTint ?? new Color(0f, 0f, 0f, 0.43f);

        public static Color FillColor => _fillTint ?? new Color(0f, 0f, 0f, 0.43f);

        public static Color HandleColor => _handleTint ?? new Color(0.13f, 0.18f, 0.21f, 1f);

        public static Color TextColor => _labelTint ?? new Color(1f, 1f, 1f, 0.78f);

        /// <summary>
        /// 72% of the text colour with its alpha kept: the fallback (1, 1, 1, 0.78) gives (0.72,
        /// 0.72, 0.72, 0.78).
        /// </summary>
        public static Color MutedColor => new Color(TextColor.r * 0.72f, TextColor.g * 0.72f, TextColor.b * 0.72f, TextColor.a);

        public static Color HandleTextColor => _handleTextTint ?? new Color(1f, 1f, 1f, 0.62f);

        public static Color ButtonColor => _buttonTint ?? new Color(0.2f, 0.22f, 0.26f, 1f);

        public static Color ButtonActiveColor
        {
            get
            {
                Color c = ButtonColor;
                // 45% brighter, each channel capped at 1, alpha kept: the fallback (0.2, 0.22,
                // 0.26) gives (0.29, 0.319, 0.377).
                return new Color(Math.Min(1f, c.r * 1.45f), Math.Min(1f, c.g * 1.45f), Math.Min(1f, c.b * 1.45f), c.a);
            }
        }

        public static Color ToggleColor => _toggleTint ?? new Color(1f, 1f, 1f, 0.45f);

        public static Color CheckColor => _checkTint ?? new Color(1f, 1f, 1f, 1f);

        /// <summary>
        /// Zero means not adopted; AdoptTheme only stores sizes above zero.
        /// </summary>
        public static int FontSize => _fontSize > 0 ? _fontSize : 18;

        // The handle's readout is adopted the same way as its label:
        // after the first visit it sizes itself within the handle at
        // whatever GUI scale the player runs. The fallback only covers
        // the rare case of a first visit with no game controls found.
        public static int HandleTextSize => _handleTextSize > 0 ? _handleTextSize : 13;

        // False until the game's appearance is known. The page builder
        // waits on this so that the first frame the player sees is
        // already themed.
        public static bool IsReady => White != null && Font != null;

        private static Sprite White
        {
            get
            {
                // Unity's null check also counts a destroyed sprite, which is then rebuilt here.
                if (_white == null)
                {
                    var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                    tex.SetPixel(0, 0, Color.white);
                    // Uploads the pixel; SetPixel alone changes only the CPU copy.
                    tex.Apply();
                    _white = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
                }

                return _white;
            }
        }

        private static Font Font
        {
            get
            {
                // Not stored, so a later AdoptTheme still takes the game's font; the fallback is
                // loaded again on every read until then.
                return _font != null ? _font : LoadBuiltinFont();
            }
        }

        // Bolder when the game's own face has one; otherwise emboldening
        // is still possible on a Text component.
        private static Font BoldFont => _fontBold != null ? _fontBold : Font;

        // From the controls around the page: the label font and size, the
        // colours of panels, sliders and toggles, the check-box sprites,
        // the dropdown template and the option window's button style.
        public static void AdoptTheme(RectTransform page)
        {
            if (page == null)
            {
                return;
            }

            // Search the page first, then the option window.
            var roots = BuildRoots(page);

            var labelSample = FindIn<UI.Text>(roots);
            if (labelSample != null)
            {
                // A font already held, from AdoptFontFrom, is kept.
                if (_font == null)
                {
                    _font = labelSample.font;
                }

                // Unlike the font, tint and sizes are replaced on every visit.
                _labelTint = labelSample.color;
                // Carry the game's size, so two labels of the same role
                // are the same size regardless of GUI scale.
                if (labelSample.fontSize > 0)
                {
                    _fontSize = labelSample.fontSize;
                }
            }

            var slider = FindIn<Slider>(roots);
            if (slider != null)
            {
                // The first Image at or under the slider, inactive included, is taken as the
                // track.
                Adopt(slider.GetComponentInChildren<Image>(true), ref _trackTint);
                if (slider.fillRect != null)
                {
                    Adopt(slider.fillRect.GetComponentInChildren<Image>(true), ref _fillTint);
                }

                if (slider.handleRect != null)
                {
                    Adopt(slider.handleRect.GetComponentInChildren<Image>(true), ref _handleTint);

                    var handleText = slider.handleRect.GetComponentInChildren<UI.Text>(true);
                    if (handleText != null)
                    {
                        _handleTextTint = handleText.color;
                        _fontBold = handleText.font;
                        if (handleText.fontSize > 0)
                        {
                            _handleTextSize = handleText.fontSize;
                        }
                    }
                }
            }

            var toggle = FindIn<Toggle>(roots);
            if (toggle != null)
            {
                // Only the colours are taken here.
                Adopt(toggle.targetGraphic as Image, ref _toggleTint);
                Adopt(toggle.graphic as Image, ref _checkTint);
            }

            AdoptToggleSprites(roots);

            // The topmost ComboBox found becomes the template for every
            // dropdown.
            AdoptDropdownTemplate(roots);

            // Button style: the option window's own button (sprite, type,
            // tints); failing that, the tint of the tab line.
            var optionTab = FindObject("Top Windows/Option Window/tab-line", "Option Window/tab-line");
            // Returns true also when a tint from an earlier visit is still held. A false result
            // means neither Apply nor Revert All was reachable, or neither gave a tint.
            if (!AdoptButtonStyle(FindWindow(page)))
            {
                if (optionTab != null)
                {
                    Adopt(optionTab.GetComponentInChildren<Image>(true), ref _buttonTint);
                }
            }

            // The body: the closest game analogue is the option page body.
            var detail = FindObject("Top Windows/Option Window/details", "Option Window/details");
            if (detail != null)
            {
                // GetComponentInChildren checks the object itself first, so when details has an
                // Image, both calls read that same one.
                Adopt(detail.GetComponent<Image>(), ref _panelTint);
                Adopt(detail.GetComponentInChildren<Image>(true), ref _panelTint);
            }

            // Failing that, the window itself gives the panel tint.
            if (!_panelTint.HasValue)
            {
                var window = FindObject("Top Windows/Option Window", "Option Window");
                if (window != null)
                {
                    Adopt(window.GetComponent<Image>(), ref _panelTint);
                }
            }

            DSP_Mod_Settings_Plugin.Log.LogInfo("[ModSettings] options theme: font=" + (_font != null)
                + " bold=" + (_fontBold != null)
                + " panel=" + _panelTint.HasValue
                + " button=" + _buttonTint.HasValue
                + " buttonSprite=" + (_buttonSprite != null ? _buttonSprite.name : "none")
                + " buttonType=" + _buttonImageType
                + " track=" + _trackTint.HasValue 
                + " fill=" + _fillTint.HasValue 
                + " handle=" + _handleTint.HasValue
                + " handleText=" + _handleTextTint.HasValue
                + " toggle=" + _toggleTint.HasValue
                + " toggleSprites=" + (_toggleOnSprite != null && _toggleOffSprite != null)
                + " labelSize=" + FontSize
                + " handleSize=" + HandleTextSize);
        }

        // Takes only the font, from any label on the page, while none is
        // known yet.
        public static void AdoptFontFrom(RectTransform page)
        {
            if (_font != null || page == null)
            {
                return;
            }

            // Any label on the page works.
            var sample = page.GetComponentInChildren<UI.Text>(true);
            if (sample != null)
            {
                _font = sample.font;
            }
        }

        private static UIOptionWindow FindWindow(RectTransform page)
        {
            var self = page == null ? null : page.GetComponentInParent<UIOptionWindow>(true);
            if (self != null)
            {
                return self;
            }

            var go = FindObject("Top Windows/Option Window", "Option Window");
            return go == null ? null : go.GetComponent<UIOptionWindow>();
        }

        private static bool AdoptButtonStyle(UIOptionWindow window)
        {
            if (window == null)
            {
                return false;
            }

            // The window's wiring knows its own buttons; Apply is the
            // plainest of them.
            var button = window.applyButton != null ? window.applyButton : window.revertAllButton;
            if (button == null)
            {
                return false;
            }

            var transitions = button.transitions;
            if (transitions != null)
            {
                // The first transition aimed at an Image supplies everything; the rest are
                // ignored.
                for (int i = 0; i < transitions.Length; i++)
                {
                    var t = transitions[i];
                    if (t == null)
                    {
                        continue;
                    }

                    var target = t.target as Image;
                    if (target == null)
                    {
                        continue;
                    }

                    // An alpha of 0.001 or less counts as unset, and the image's own colour is
                    // used.
                    _buttonTint = t.normalColor.a > 0.001f ? t.normalColor : target.color;
                    _buttonSprite = target.sprite;
                    _buttonImageType = target.type;
                    // Transparent hover or pressed colours keep whatever an earlier visit stored.
                    if (t.mouseoverColor.a > 0.001f)
                    {
                        _buttonHoverTint = t.mouseoverColor;
                    }
                    if (t.pressedColor.a > 0.001f)
                    {
                        _buttonPressedTint = t.pressedColor;
                    }

                    break;
                }
            }

            // Transitions without an Image, or none at all: still take the
            // sprite and type from whatever the button draws itself.
            if (_buttonSprite == null)
            {
                var self = button.GetComponentInChildren<Image>(true);
                if (self != null)
                {
                    _buttonSprite = self.sprite;
                    _buttonImageType = self.type;
                    if (!_buttonTint.HasValue)
                    {
                        _buttonTint = self.color;
                    }
                }
            }

            var label = button.GetComponentInChildren<UI.Text>(true);
            if (label != null && label.fontSize > 0)
            {
                _buttonTextSize = label.fontSize;
            }

            return _buttonTint.HasValue;
        }

        private static void AdoptToggleSprites(Transform[] roots)
        {
            // Cleared first, so each visit starts over. A visit that finds no pair leaves later
            // check boxes on the flat look.
            _toggleOnSprite = null;
            _toggleOffSprite = null;
            _toggleImageColor = null;
            _toggleImageType = UI.Image.Type.Simple;

            // The roots first; a toggle counts only with both of its
            // sprites set.
            int seen = 0;
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == null)
                {
                    continue;
                }

                var toggles = roots[i].GetComponentsInChildren<UIToggle>(true);
                // Counts every toggle searched, with or without sprites, for the log only.
                seen += toggles.Length;
                if (TakeSprites(toggles))
                {
                    LogSprites(seen);
                    return;
                }
            }

            // Nothing around the page: search every loaded UIToggle.
            var all = UnityEngine.Resources.FindObjectsOfTypeAll<UIToggle>();
            seen += all.Length;
            TakeSprites(all);
            LogSprites(seen);
        }

        private static bool TakeSprites(UIToggle[] samples)
        {
            for (int i = 0; i < samples.Length; i++)
            {
                var sample = samples[i];
                if (sample == null || sample.onSprite == null || sample.offSprite == null)
                {
                    continue;
                }

                _toggleOnSprite = sample.onSprite;
                _toggleOffSprite = sample.offSprite;

                var img = sample.image != null ? sample.image : sample.GetComponent<Image>();

                if (img != null)
                {
                    _toggleImageType = img.type;
                    // An alpha of 0.5 or less gives white instead, so the sprites draw at full
                    // strength.
                    _toggleImageColor = img.color.a > 0.5f ? img.color : Color.white;
                }
                else
                {
                    _toggleImageColor = Color.white;
                }

                return true;
            }

            return false;
        }

        private static void LogSprites(int found)
        {
            DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] checkbox sprites: " + found + " UIToggle(s) seen, adopted="
                + (_toggleOnSprite != null) 
                + (_toggleOnSprite != null ? " (" + _toggleOnSprite.name + " / " + _toggleOffSprite.name + ")" : string.Empty));
        }

        private static void AdoptDropdownTemplate(Transform[] roots)
        {
            // Built once. Unity's null check also counts a destroyed clone as null, so a lost
            // template is cloned again on the next visit.
            if (_comboBoxTemplate != null)
            {
                return;
            }

            // BuildRoots always puts the page first, so a ComboBox on the page itself wins. After
            // that comes the highest across all roots, then any loaded one at all, possibly
            // inactive or not in a scene.
            UI.Youthcat.UIComboBox source = TopmostCombo(roots.Length > 0 ? roots[0] : null);

            if (source == null)
            {
                source = TopmostCombo(roots);
            }

            if (source == null)
            {
                UI.Youthcat.UIComboBox[] all = Resources.FindObjectsOfTypeAll<UI.Youthcat.UIComboBox>();
                for (int i = 0; i < all.Length && source == null; i++)
                {
                    if (all[i] != null)
                    {
                        source = all[i];
                    }
                }
            }

            if (source == null)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] no ComboBox on the vanilla page; selections fall back to a cycle button");

                return;
            }

            try
            {
                // Dropdowns copy the clone, not the source, so they never instantiate the game's
                // live control. The clone is inactive, so it neither shows nor updates.
                var clone = UnityEngine.Object.Instantiate(source.gameObject);
                clone.name = "modsettings-combo-template";
                clone.SetActive(false);

                Transform canvas = UIRoot.instance != null && UIRoot.instance.overlayCanvas != null 
                    ? UIRoot.instance.overlayCanvas.transform 
                    : null;

                if (canvas != null)
                {
                    clone.transform.SetParent(canvas, false);
                }
                else
                {
                    // Used only without the overlay canvas; the fresh clone is a root object,
                    // which DontDestroyOnLoad requires.
                    UnityEngine.Object.DontDestroyOnLoad(clone);
                }

                _comboBoxTemplate = clone;

                var labels = source.mainLabel != null ? source.mainLabel.text : "?";
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] dropdown template: '" + labels + "' (topmost ComboBox) cloned");
            }
            catch (Exception e)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] could not clone the vanilla ComboBox: " + e.Message);
            }
        }

        private static UI.Youthcat.UIComboBox TopmostCombo(Transform root)
        {
            if (root == null)
            {
                return null;
            }

            UI.Youthcat.UIComboBox best = null;
            float bestY = float.MinValue;
            UI.Youthcat.UIComboBox[] combos = root.GetComponentsInChildren<UI.Youthcat.UIComboBox>(true);
            for (int i = 0; i < combos.Length; i++)
            {
                UI.Youthcat.UIComboBox c = combos[i];
                if (c == null)
                {
                    continue;
                }

                // World y, so ComboBoxes under different parents compare fairly; larger is higher
                // on screen.
                float y = c.transform.position.y;
                if (best == null || y > bestY)
                {
                    best = c;
                    bestY = y;
                }
            }

            return best;
        }

        private static UI.Youthcat.UIComboBox TopmostCombo(Transform[] roots)
        {
            UI.Youthcat.UIComboBox best = null;
            float bestY = float.MinValue;
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == null)
                {
                    continue;
                }

                UI.Youthcat.UIComboBox[] combos = roots[i].GetComponentsInChildren<UI.Youthcat.UIComboBox>(true);
                for (int j = 0; j < combos.Length; j++)
                {
                    UI.Youthcat.UIComboBox c = combos[j];
                    if (c == null)
                    {
                        continue;
                    }

                    float y = c.transform.position.y;
                    if (best == null || y > bestY)
                    {
                        best = c;
                        bestY = y;
                    }
                }
            }

            return best;
        }

        // A dropdown cloned from the game's ComboBox template; null when
        // there is no template or nothing to choose from.
        public static UI.Youthcat.UIComboBox Dropdown(Transform parent, float x, float y, float width, float height,
            string[] options, int selectedIndex, UnityAction<int> onChanged)
        {
            if (parent == null || options == null || options.Length == 0 || _comboBoxTemplate == null)
            {
                return null;
            }

            GameObject go;
            try
            {
                go = UnityEngine.Object.Instantiate(_comboBoxTemplate, parent, false);
            }
            catch (Exception e)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] could not create a dropdown: " + e.Message);
                return null;
            }

            go.name = "dropdown";

            var rect = go.GetComponent<UnityEngine.RectTransform>();
            if (rect != null)
            {
                // The template brings the game control's own anchors and size. These are reset to
                // the top-left, y-down scheme Rect uses, so x and y mean the same here as for
                // every other row.
                rect.anchorMin = new UnityEngine.Vector2(0f, 1f);
                rect.anchorMax = new UnityEngine.Vector2(0f, 1f);
                rect.pivot = new UnityEngine.Vector2(0f, 1f);
                rect.anchoredPosition = new UnityEngine.Vector2(x, -y);
                rect.sizeDelta = new UnityEngine.Vector2(width, height);
                rect.localScale = UnityEngine.Vector3.one;
                rect.localRotation = Quaternion.identity;
            }

            var combo = go.GetComponent<UI.Youthcat.UIComboBox>();
            if (combo == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }

            combo.autoWidth = false;
            combo.allowInputText = false;

            // Added and given its group while the clone is still inactive, because it comes from
            // the inactive template. Its Awake and OnEnable therefore run at SetActive(true) with
            // Group already set.
            var cleanup = go.AddComponent<DropdownCleanup>();
            cleanup.Group = combo.dropdownGroup;
            go.SetActive(true);

            combo.SetTranslator(IdentityText);

            // With a canvas above, the list opens in Overlay mode on that canvas; without one it
            // stays where it is.
            Canvas canvas = parent.GetComponentInParent<UnityEngine.Canvas>();
            UnityEngine.RectTransform canvasRect = canvas == null ? null : canvas.transform as UnityEngine.RectTransform;
            if (canvasRect != null)
            {
                combo.stayOnTop = UI.Youthcat.UIComboBox.EStayOnTop.Overlay;
                combo.targetTransform = canvasRect;
            }
            else
            {
                combo.stayOnTop = UI.Youthcat.UIComboBox.EStayOnTop.None;
            }

            // Drops the entries the clone carried over from the game's own ComboBox.
            combo.ClearEntries();
            for (int i = 0; i < options.Length; i++)
            {
                combo.AddEntry(new UI.Youthcat.UIComboBox.EntryData(options[i]));
            }

            // Set after the entries exist and before our listener is attached, so the starting
            // index is not reported through onChanged. The index is not checked against options.
            combo.selectedIndex = selectedIndex;
            if (onChanged != null)
            {
                combo.onSelectedIndexChange += index => onChanged(index);
            }

            return combo;
        }
        
        private static string IdentityText(string text)
        {
            return text;
        }

        // True for "ID", "ids", "Id2", "itemId" — and not for "Width",
        // "Identity" or "Artisan".
        internal static bool LooksLikeId(string name)
        {
            bool plural;
            return FindId(name, out plural);
        }

        // True only for the plural form ("ids", "itemIds").
        internal static bool IsPluralId(string name)
        {
            bool plural;
            return FindId(name, out plural) && plural;
        }

        private static bool FindId(string name, out bool plural)
        {
            plural = false;
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // The id as its own word: words split at anything that is not
            // a letter or digit, and at a capital that follows a lower-case
            // letter or a digit.
            int start = 0;
            // Runs to Length inclusive so the last word is also tested. "itemIds" splits at the
            // capital into "item" and "Ids". "maxID" splits before 'I' but not before 'D', which
            // follows a capital. "Id2Count" splits after the digit. "Width" stays one word, so it
            // never matches.
            for (int i = 0; i <= name.Length; i++)
            {
                bool end = i == name.Length;
                bool separate = !end && !char.IsLetterOrDigit(name[i]);
                bool edge = !end && i > start && char.IsUpper(name[i])
                    && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1]));
                if (!end && !separate && !edge)
                {
                    continue;
                }

                bool tokenPlural;
                if (i > start && IsIdToken(name, start, i, out tokenPlural))
                {
                    plural = tokenPlural;
                    return true;
                }

                if (end)
                {
                    break;
                }

                // A separator is dropped from the next word; a capital starts it.
                start = separate ? i + 1 : i;
            }

            return false;
        }

        private static bool IsIdToken(string name, int start, int end, out bool plural)
        {
            plural = false;

            // A word shorter than two letters cannot hold "id".
            if (end - start < 2)
            {
                return false;
            }

            if (char.ToLowerInvariant(name[start]) != 'i'
                || char.ToLowerInvariant(name[start + 1]) != 'd')
            {
                return false;
            }

            int p = start + 2;
            // Only one 's' counts, and digits may follow it, so "Ids2" is plural.
            if (p < end && char.ToLowerInvariant(name[p]) == 's')
            {
                plural = true;
                p++;
            }

            // Trailing digits, as in "Id2".
            while (p < end && char.IsDigit(name[p]))
            {
                p++;
            }

            // The whole word must be used up: "Identity" stops at 'e' and fails, "Idss" stops at
            // the second 's'.
            return p == end;
        }

        // Reads a value as an item number.
        internal static bool TryGetItemId(object value, out int id)
        {
            id = 0;
            if (value == null)
            {
                return false;
            }

            try
            {
                // Numbers are rounded to the nearest integer, with halves to even (2.5 gives 2,
                // 3.5 gives 4). Strings are parsed with invariant culture, and true gives 1.
                // Overflow, bad text or an unconvertible type gives false with id 0.
                id = System.Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The game's own name for an item ("Iron Ore", "Small Sail"), so
        // the box shows what is picked rather than a bare number. Id 0
        // and below mean "none", hence their own label.
        internal static string ItemName(int id)
        {
            if (id <= 0)
            {
                return "None";
            }

            try
            {
                if (LDB.items != null)
                {
                    // Item data can be absent or not loaded yet; any failure here just yields the
                    // bare number below.
                    var proto = LDB.items.Select(id);
                    if (proto != null)
                    {
                        // Shown as the item's name followed by its number in parentheses.
                        return proto.name + " (" + id.ToString(CultureInfo.InvariantCulture) + ")";
                    }
                }
            }
            catch (Exception)
            {
            }

            return id.ToString(CultureInfo.InvariantCulture);
        }

        // A plain rect, with the panel colour behind it on request.
        public static RectTransform Panel(Transform parent, string name, float x, float y, float width, float height,
            bool background = false)
        {
            var rt = Rect(parent, name, x, y, width, height);
            if (background)
            {
                var image = rt.gameObject.AddComponent<UI.Image>();
                ApplySprite(image, PanelColor);
                // Clicks pass through the panel to rows drawn above it.
                image.raycastTarget = false;
            }

            return rt;
        }

        // An unlabelled image above a page. A null sprite keeps the
        // space without drawing a missing-sprite placeholder.
        public static UI.Image Icon(Transform parent, string name, float x, float y, float size, Sprite sprite)
        {
            var rt = Rect(parent, name, x, y, size, size);
            var image = rt.gameObject.AddComponent<UI.Image>();
            image.sprite = sprite;
            image.type = UI.Image.Type.Simple;
            image.preserveAspect = true;
            image.raycastTarget = false;
            if (sprite == null)
            {
                image.enabled = false;
            }

            return image;
        }

        // A size of 0 means "same as the rest of the page": the game's
        // own label size once a control exists, a fixed fallback before.
        public static UI.Text Label(Transform parent, string text, float x, float y, float width, int size = 0,
            bool bold = false, Color? color = null)
        {
            int scaled = size > 0 ? size : FontSize;

            // 12 above the font size: 30 high at the fallback 18. Overflow on both axes means the
            // width never clips or wraps the text.
            var rt = Rect(parent, "label", x, y, width, scaled + 12f);

            var label = rt.gameObject.AddComponent<UI.Text>();
            label.font = bold ? BoldFont : Font;
            label.fontSize = scaled;
            label.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            label.color = color ?? TextColor;
            label.text = text;
            label.alignment = TextAnchor.MiddleLeft;

            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.raycastTarget = false;
            return label;
        }

        // A labelled slider with its value on the handle, an editable box
        // beside it and an empty label for a derived reading.
        public static UI.Slider SliderRow(Transform parent, string label, float x, float y, float rowWidth,
            float min, float max, float value, UnityAction<float> onChanged,
            out UI.Text valueText, out UI.InputField input, out UI.Text derivedText)
        {
            // Label 290 wide, slider at +300 and 10 down, input at +592 and 6 down, derived
            // reading at +704. All share one 40-high row.
            Label(parent, label, x, y, LabelWidth - 10f, FontSize, false, null);

            var slider = Slider(parent, "slider", x + LabelWidth, y + 10f, ControlWidth, ControlHeight, null);
            slider.minValue = min;
            slider.maxValue = max;
            slider.value = value;
            if (onChanged != null)
            {
                slider.onValueChanged.AddListener(onChanged);
            }

            // Null only without a handle, which Slider always creates.
            valueText = HandleText(slider.handleRect, value);

            input = NumericField(parent, "input", x + LabelWidth + ControlWidth + InputGap, y + 6f,
                InputWidth, InputHeight, value, null);

            // Empty text on an unused label is simply nothing on screen.
            derivedText = Label(parent, string.Empty, x + DerivedLabelX, y + 10f, DerivedLabelWidth,
                FontSize - 2, false, null);

            return slider;
        }

        // A box showing the value as text, with an optional listener for
        // the end of an edit.
        public static UI.InputField NumericField(Transform parent, string name, float x, float y,
            float width, float height, float value, UnityAction<string> onEndEdit)
        {
            return TextField(parent, name, x, y, width, height, FormatValue(value), onEndEdit);
        }

        // A single-line box for a value whose meaning is not a number —
        // "2 3 1" — or for a plain name.
        public static UI.InputField TextField(Transform parent, string name, float x, float y,
            float width, float height, string value, UnityAction<string> onEndEdit = null)
        {
            var rt = Rect(parent, name, x, y, width, height);

            // A dark, game-toned box. The Graphic under an InputField IS
            // its raycast surface in UGUI, so it must take clicks.
            var box = rt.gameObject.AddComponent<UI.Image>();
            ApplySprite(box, new Color(0f, 0f, 0f, 0.43f));
            box.raycastTarget = true;

            // Stretched over the box with 8 pixels of padding left and right.
            var textRt = Rect(rt, "Text", 0f, 0f, 0f, 0f);
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(8f, 0f);
            textRt.offsetMax = new Vector2(-8f, 0f);

            var text = textRt.gameObject.AddComponent<UI.Text>();
            // The page's own face.
            text.font = Font;
            text.fontSize = FontSize - 2;
            text.color = TextColor;
            text.alignment = TextAnchor.MiddleLeft;
            // Typed angle brackets show as typed.
            text.supportRichText = false;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            var field = rt.gameObject.AddComponent<UI.InputField>();
            field.textComponent = text;
            field.contentType = UI.InputField.ContentType.Standard;
            field.lineType = UI.InputField.LineType.SingleLine;
            // 0 means no length limit.
            field.characterLimit = 0;
            field.customCaretColor = true;
            field.caretColor = TextColor;

            field.text = value ?? string.Empty;
            if (onEndEdit != null)
            {
                field.onEndEdit.AddListener(onEndEdit);
            }

            return field;
        }

        private static UI.Text HandleText(RectTransform handle, float value)
        {
            if (handle == null)
            {
                return null;
            }

            // The value rides on the handle; it takes no clicks, so the
            // slider below gets them.
            var rt = Rect(handle, "value", 0f, 0f, HandleWidth, ControlHeight);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var label = rt.gameObject.AddComponent<UI.Text>();
            // BoldFont: the vanilla page's readout is drawn heavier
            // than its body text.
            label.font = BoldFont;
            label.fontSize = HandleTextSize;
            label.color = HandleTextColor;
            label.alignment = TextAnchor.MiddleCenter;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.raycastTarget = false;
            label.text = FormatValue(value);
            return label;
        }

        // A hand-built slider in the game's colours.
        public static UI.Slider Slider(Transform parent, string name, float x, float y, float width, float height,
            UnityAction<float> onChanged)
        {
            var rt = Rect(parent, name, x, y, width, height);

            var background = Rect(rt, "Background", 0f, 0f, 0f, 0f);
            // The track fills the middle half of the height: 10 of the row's 20.
            background.anchorMin = new Vector2(0f, 0.25f);
            background.anchorMax = new Vector2(1f, 0.75f);
            background.pivot = new Vector2(0.5f, 0.5f);
            background.anchoredPosition = Vector2.zero;
            background.sizeDelta = Vector2.zero;

            var backImage = background.gameObject.AddComponent<UI.Image>();
            ApplySprite(backImage, TrackColor);
            backImage.raycastTarget = true;

            var fillArea = Rect(rt, "Fill Area", 0f, 0f, 0f, 0f);
            fillArea.anchorMin = new Vector2(0f, 0.25f);
            fillArea.anchorMax = new Vector2(1f, 0.75f);
            fillArea.pivot = new Vector2(0.5f, 0.5f);
            // With sizeDelta -20 and a shift of -5, the fill area is inset 15 on the left and 5 on
            // the right inside the track.
            fillArea.anchoredPosition = new Vector2(-5f, 0f);
            fillArea.sizeDelta = new Vector2(-20f, 0f);

            // The Slider rewrites the fill's right anchor from the value; 0.5 is only a start.
            var fill = Rect(fillArea, "Fill", 0f, 0f, HandleWidth / 4f, 0f);
            fill.anchorMin = new Vector2(0f, 0f);
            fill.anchorMax = new Vector2(0.5f, 1f);
            fill.pivot = new Vector2(0.5f, 0.5f);
            fill.anchoredPosition = Vector2.zero;
            fill.sizeDelta = new Vector2(HandleWidth / 4f, 0f);

            var fillImage = fill.gameObject.AddComponent<UI.Image>();
            ApplySprite(fillImage, FillColor);
            fillImage.raycastTarget = true;

            var handleArea = Rect(rt, "Handle Slide Area", 0f, 0f, 0f, 0f);
            handleArea.anchorMin = Vector2.zero;
            handleArea.anchorMax = Vector2.one;
            handleArea.pivot = new Vector2(0.5f, 0.5f);
            handleArea.anchoredPosition = Vector2.zero;
            // Insets the handle's travel by half a handle (20) on each side, so the 40-wide handle
            // stays inside the slider at min and max.
            handleArea.sizeDelta = new Vector2(-HandleWidth, 0f);

            var handle = Rect(handleArea, "Handle", 0f, 0f, HandleWidth, 0f);
            handle.anchorMin = new Vector2(0.5f, 0f);
            handle.anchorMax = new Vector2(0.5f, 1f);
            handle.pivot = new Vector2(0.5f, 0.5f);
            handle.anchoredPosition = Vector2.zero;
            handle.sizeDelta = new Vector2(HandleWidth, 0f);

            var handleImage = handle.gameObject.AddComponent<UI.Image>();
            ApplySprite(handleImage, HandleColor);
            handleImage.raycastTarget = true;

            var slider = rt.gameObject.AddComponent<UI.Slider>();
            slider.fillRect = fill;
            slider.handleRect = handle;
            slider.targetGraphic = handleImage;
            slider.direction = UI.Slider.Direction.LeftToRight;
            // No transition, so the adopted colours stay put on hover and press.
            slider.transition = Selectable.Transition.None;
            slider.wholeNumbers = false;
            // Fractional values; any rounding is left to the caller.
            return slider;
        }

        public static UI.Toggle ToggleRow(Transform parent, string label, float x, float y, float rowWidth, bool value,
            UnityAction<bool> onChanged)
        {
            // 7 down centres the 30-high label in the 40-high row.
            Label(parent, label, x, y + 7f, LabelWidth - 10f, FontSize, false, null);

            return CheckBox(parent, x + LabelWidth, y, value, onChanged);
        }

        // A check box on its own, for places a row layout does not fit.
        // With the game's sprites adopted (see AdoptTheme) it draws like
        // the window's own; otherwise a flat stand-in.
        public static UI.Toggle CheckBox(Transform parent, float x, float y, bool value,
            UnityAction<bool> onChanged)
        {
            var rt = Rect(parent, "CheckBox", x, y, CheckBoxSize, CheckBoxSize);

            var backImage = rt.gameObject.AddComponent<UI.Image>();
            backImage.raycastTarget = true;

            var toggle = rt.gameObject.AddComponent<UI.Toggle>();
            toggle.targetGraphic = backImage;
            toggle.transition = Selectable.Transition.None;

            // Copied into locals so the listener keeps the pair adopted when this box was built. A
            // later AdoptTheme clears the statics first and may leave them null.
            var onSprite = _toggleOnSprite;
            var offSprite = _toggleOffSprite;

            if (onSprite != null && offSprite != null)
            {
                // The game's on/off sprites swap with the state, as a
                // UIToggle does.
                backImage.sprite = value ? onSprite : offSprite;
                backImage.type = _toggleImageType;
                backImage.color = _toggleImageColor ?? Color.white;
                backImage.preserveAspect = false;

                // The sprite shows the state, so no check graphic.
                toggle.graphic = null;

                toggle.onValueChanged.AddListener(isOn =>
                {
                    backImage.sprite = isOn ? onSprite : offSprite;
                });
            }
            else
            {
                // Transparent, yet still a raycast target, so the whole 40 by 40 area takes
                // clicks.
                ApplySprite(backImage, new Color(1f, 1f, 1f, 0f));

                // 24 centred in 40 (8 on each side); the 14-pixel check is centred in it (5 on
                // each side).
                var box = Rect(rt, "box", 8f, 8f, 24f, 24f);
                var boxImage = box.gameObject.AddComponent<UI.Image>();
                ApplySprite(boxImage, ToggleColor);
                boxImage.raycastTarget = false;

                var check = Rect(box, "Checkmark", 5f, 5f, 14f, 14f);
                var checkImage = check.gameObject.AddComponent<UI.Image>();
                ApplySprite(checkImage, CheckColor);
                checkImage.raycastTarget = false;

                toggle.graphic = checkImage;
            }

            // Set before onChanged is attached, so the caller hears only the player's changes,
            // while the sprite swap above already follows this first value.
            toggle.isOn = value;

            if (onChanged != null)
            {
                toggle.onValueChanged.AddListener(onChanged);
            }

            return toggle;
        }

        // UI.Image but never drawn: the hit target behind hand-drawn value
        // rows (the number a setting shows, the cycle face of an
        // enumeration), which need to be clickable without looking like
        // buttons.
        public static UI.Button InvisibleButton(Transform parent, string name, float x, float y, float width,
            float height, UnityAction onClick)
        {
            var rt = Rect(parent, name, x, y, width, height);

            var image = rt.gameObject.AddComponent<UI.Image>();
            // Alpha 0 still receives raycasts, so the rect is clickable while drawing nothing.
            ApplySprite(image, new Color(1f, 1f, 1f, 0f));
            image.raycastTarget = true;

            var button = rt.gameObject.AddComponent<UI.Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.None;
            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }

            return button;
        }

        // A button in the option window's style when that was adopted,
        // flat otherwise; hover and pressed tints come from the adopted
        // transitions or from standard ratios.
        public static UI.Button Button(Transform parent, string label, float x, float y, float width, float height,
            UnityAction onClick, bool active = false)
        {
            var rt = Rect(parent, "button", x, y, width, height);

            // active draws the brighter tone of a selected button.
            var image = rt.gameObject.AddComponent<UI.Image>();
            if (_buttonSprite != null)
            {
                image.sprite = _buttonSprite;
                image.type = _buttonImageType;
                image.color = active ? ButtonActiveColor : ButtonColor;
            }
            else
            {
                ApplySprite(image, active ? ButtonActiveColor : ButtonColor);
            }

            var button = rt.gameObject.AddComponent<UI.Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.ColorTint;
            var colors = button.colors;
            // White means no change in the normal state, so the image keeps its own tint (plain or
            // active), and only hover and press alter it.
            colors.normalColor = Color.white;
            colors.highlightedColor = Ratio(_buttonHoverTint, ButtonColor, 1.12f);
            colors.pressedColor = Ratio(_buttonPressedTint, ButtonColor, 0.82f);
            button.colors = colors;

            int size = _buttonTextSize > 0 ? _buttonTextSize : FontSize;
            // Inset 8 on each side. ColorTint touches only the image, so the text stays white in
            // every state.
            Label(rt, label, 8f, 0f, width - 16f, size, false, Color.white);

            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }

            return button;
        }

        // Tint ratios specified against button colours; a tint being tinted again by the adopted
        // ColorTint transition would double-darken the hover.
        private static Color Ratio(Color? target, Color baseColor, float fallback)
        {
            if (!target.HasValue || target.Value.a <= 0.001f)
            {
                return new Color(fallback, fallback, fallback, 1f);
            }

            Color t = target.Value;
            return new Color(
                baseColor.r > 0.001f ? Mathf.Clamp01(t.r / baseColor.r) : fallback,
                baseColor.g > 0.001f ? Mathf.Clamp01(t.g / baseColor.g) : fallback,
                baseColor.b > 0.001f ? Mathf.Clamp01(t.b / baseColor.b) : fallback,
                1f);
        }

        public static UI.ScrollRect ScrollView(Transform parent, string name, float x, float y, float width, float height,
            out RectTransform content)
        {
            var rt = Rect(parent, name, x, y, width, height);

            var viewport = Rect(rt, "viewport", 0f, 0f, width, height);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.pivot = new Vector2(0f, 1f);
            viewport.offsetMin = Vector2.zero;
            viewport.offsetMax = Vector2.zero;
            // Clips the rows to the viewport while they scroll.
            viewport.gameObject.AddComponent<UI.RectMask2D>();

            var viewportImage = viewport.gameObject.AddComponent<UI.Image>();
            viewportImage.sprite = White;
            viewportImage.color = new Color(0f, 0f, 0f, 0.001f);
            viewportImage.raycastTarget = true; // Needed for scroll wheel events.

            content = Rect(viewport, "content", 0f, 0f, width, height);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Anchored to the top and stretched across, so width follows the viewport. The
            // starting height equals the viewport, and the caller grows it as rows are added.
            content.sizeDelta = new Vector2(0f, height);

            var scroll = rt.gameObject.AddComponent<UI.ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // No elastic overscroll past either end.
            scroll.movementType = UI.ScrollRect.MovementType.Clamped;
            // One wheel step moves 30 units.
            scroll.scrollSensitivity = DropdownHeight;
            scroll.inertia = false;
            return scroll;
        }

        // A flat coloured rect that takes no clicks.
        public static UI.Image SolidImage(Transform parent, string name, float x, float y, float width, float height,
            Color color)
        {
            var rt = Rect(parent, name, x, y, width, height);
            var image = rt.gameObject.AddComponent<UI.Image>();
            ApplySprite(image, color);
            image.raycastTarget = false;
            return image;
        }

        // The page, then the option window's details and the window
        // itself.
        private static Transform[] BuildRoots(RectTransform page)
        {
            var list = new List<Transform> { page };

            var paths = new[]
            {
                "Top Windows/Option Window/details",
                "Option Window/details",
                "Top Windows/Option Window",
                "Option Window"
            };
            for (int i = 0; i < paths.Length; i++)
            {
                var go = FindObject(paths[i]);
                // Skips a path that resolves to the page, so the page is not searched twice.
                if (go != null && go.transform != page)
                {
                    list.Add(go.transform);
                }
            }

            return list.ToArray();
        }

        // The first of the paths that names an active object.
        private static GameObject FindObject(params string[] paths)
        {
            for (int i = 0; i < paths.Length; i++)
            {
                // Finds only active objects, by hierarchy path. Both the full path and the shorter
                // one are tried, and the first hit wins.
                var go = GameObject.Find(paths[i]);
                if (go != null)
                {
                    return go;
                }
            }

            return null;
        }

        private static T FindIn<T>(Transform[] roots) where T : Component
        {
            // Roots are searched in order, and the first with a match wins, so the page's own
            // controls take precedence.
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == null)
                {
                    continue;
                }

                var found = roots[i].GetComponentInChildren<T>(true);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        // Takes the image's colour; a missing image leaves the tint as it
        // was.
        private static void Adopt(Image source, ref Color? tint)
        {
            if (source == null)
            {
                return;
            }

            tint = source.color;
        }

        // One colour through the tiny white sprite, drawn as a simple
        // quad.
        private static void ApplySprite(UI.Image image, Color color)
        {
            image.sprite = White;
            image.type = UI.Image.Type.Simple;
            image.color = color;
        }

        // Top-left origin: a page's children start there, so value rows
        // are laid out with y growing downwards and x/width plain page
        // coordinates.
        private static RectTransform Rect(Transform parent, string name, float x, float y, float width,
            float height)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            // worldPositionStays false keeps the local values below as given.
            rt.SetParent(parent, false);

            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(width, height);
            return rt;
        }

        // At least one decimal, at most three: 32.0, 0.9, 1.25.
        private static string FormatValue(float value)
        {
            // Uses the player's culture, so 1.25 shows as "1,25" where the decimal mark is a
            // comma, and text read back from these boxes comes in that form. Extra places round:
            // 1.2345 gives "1.235".
            return value.ToString("0.0##", CultureInfo.CurrentCulture);
        }

        // Unity's built-in font, the fallback until the game's own is
        // known.
        private static Font LoadBuiltinFont()
        {
            // Whichever built-in name this Unity has. A missing one throws, is skipped, and leaves
            // null when neither exists.
            var candidates = new[] { "LegacyRuntime.ttf", "Arial.ttf" };
            for (int i = 0; i < candidates.Length; i++)
            {
                try
                {
                    var font = Resources.GetBuiltinResource<Font>(candidates[i]);
                    if (font != null)
                    {
                        return font;
                    }
                }
                catch (Exception)
                {
                }
            }

            return null;
        }
    }
}
