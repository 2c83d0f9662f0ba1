/*
 * Builds the Unity UI controls of a mod settings page and dresses them in the game's own
 * options-window look. AdoptTheme samples fonts, colors, button and toggle sprites and a combo-box
 * template from the live page into static fields; the builders then read those fields through
 * properties that fall back to fixed defaults, so AdoptTheme (or at least AdoptFontFrom) should
 * run before controls are built. Every element is placed by Rect with a top-left anchor and y
 * measured downward from the parent's top. Dropdown returns null until a combo-box template has
 * been cloned, and CheckBox draws its own mark when no toggle sprites were found. A separate group
 * of helpers spots id-like field names, converts values to item ids and formats item names for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;
using UnityEngine.Events;

namespace DSP_Mod_Settings.Integration
{
    // Builds the settings page by reusing the live game theme: colors are sampled from the
    // vanilla Options window and the Toggle / Slider prefabs living inside it, so the page
    // follows the player's font and palette.
    internal static class UiFactory
    {
        public const float RowHeight = 40f;
        public const float DropdownWidth = 200f;
        public const float DropdownHeight = 30f;
        public const float ToggleRowHeight = 40f;
        public const float HeaderHeight = 40f;
        /// <summary>
        /// When a scroll view has a scrollbar, the viewport gives up ScrollbarWidth + ScrollbarGap
        /// = 12 on its right; the bar fills the last 8, which leaves a 4-wide gap.
        /// </summary>
        public const float ScrollbarWidth = 8f;
        public const float ScrollbarGap = 4f;
        /// <summary>
        /// Slider row geometry: a 300-wide label column, then the 280-wide slider, a 12 gap and a
        /// 100-wide input. The input therefore starts 592 past the row's x and ends at 692, and the
        /// derived label at 704 sits another 12 to its right.
        /// </summary>
        private const float LabelWidth = 300f;
        private const float ControlWidth = 280f;
        private const float ControlHeight = 20f;
        private const float CheckBoxSize = 40f;
        private const float HandleWidth = 40f;
        private const float InputGap = 12f;
        private const float InputWidth = 100f;
        private const float InputHeight = 28f;
        private const float DerivedLabelX = 704f;
        private const float DerivedLabelWidth = 160f;

        // Theme, adopted from vanilla when available and fixed otherwise.
        private static Sprite _white;
        /// <summary>
        /// Null until AdoptTheme or AdoptFontFrom fills it. Both adopt methods
        /// only set it while it is still null, so the first font found is kept for the rest of the
        /// session.
        /// </summary>
        private static Font _font;
        /// <summary>
        /// Taken from the slider handle's text; BoldFont falls back to the regular font while this
        /// is null.
        /// </summary>
        private static Font _fontBold;
        /// <summary>
        /// Null means the tint was never adopted, and the matching public property then returns its
        /// fixed default. AdoptTheme never clears these, so a value found on an earlier call
        /// survives a later page that lacks the source.
        /// </summary>
        private static Color? _panelTint;
        private static Color? _buttonTint;
        private static Color? _trackTint;
        private static Color? _fillTint;
        private static Color? _handleTint;
        private static Color? _toggleTint;
        private static Color? _checkTint;
        // On/off sprites taken from a live vanilla UIToggle, so the page's toggles match the game's.
        private static Sprite _toggleOnSprite;
        private static Sprite _toggleOffSprite;
        private static Image.Type _toggleImageType;
        private static Color? _toggleImageColor;
        // Hidden prefab cloned to stamp out dropdown instances (see AdoptDropdownTemplate).
        private static GameObject _comboBoxTemplate;
        private static Color? _labelTint;
        private static Color? _handleTextTint;
        private static Sprite _buttonSprite;
        private static Image.Type _buttonImageType;
        private static Color? _buttonHoverTint;
        private static Color? _buttonPressedTint;
        /// <summary>
        /// Zero means not adopted. FontSize and HandleTextSize treat any non-positive value as
        /// unset and return 18 and 13; Button falls back to FontSize.
        /// </summary>
        private static int _buttonTextSize;
        private static int _fontSize;
        private static int _handleTextSize;

        public static Color PanelColor { get { return _panelTint ?? new Color(0.07f, 0.09f, 0.11f, 0.75f); } }
        public static Color TrackColor { get { return _trackTint ?? new Color(0f, 0f, 0f, 0.43f); } }
        public static Color FillColor { get { return _fillTint ?? new Color(0f, 0f, 0f, 0.43f); } }
        public static Color HandleColor { get { return _handleTint ?? new Color(0.13f, 0.18f, 0.21f, 1f); } }
        public static Color TextColor { get { return _labelTint ?? new Color(1f, 1f, 1f, 0.78f); } }
        /// <summary>
        /// Keeps alpha and scales each RGB channel to 72%; the default white text (1, 1, 1, 0.78)
        /// becomes (0.72, 0.72, 0.72, 0.78).
        /// </summary>
        public static Color MutedColor { get { Color c = TextColor; return new Color(c.r * 0.72f, c.g * 0.72f, c.b * 0.72f, c.a); } }
        public static Color HandleTextColor { get { return _handleTextTint ?? new Color(1f, 1f, 1f, 0.62f); } }
        public static Color ButtonColor { get { return _buttonTint ?? new Color(0.20f, 0.22f, 0.26f, 1f); } }
        /// <summary>
        /// Brightens each channel by 1.45 and caps it at 1. The default button color (0.20, 0.22,
        /// 0.26) becomes about (0.29, 0.319, 0.377).
        /// </summary>
        public static Color ButtonActiveColor { get { Color c = ButtonColor; return new Color(Math.Min(1f, c.r * 1.45f), Math.Min(1f, c.g * 1.45f), Math.Min(1f, c.b * 1.45f), c.a); } }
        public static Color ToggleColor { get { return _toggleTint ?? new Color(1f, 1f, 1f, 0.45f); } }
        public static Color CheckColor { get { return _checkTint ?? new Color(1f, 1f, 1f, 1f); } }
        public static int FontSize { get { return _fontSize > 0 ? _fontSize : 18; } }
        public static int HandleTextSize { get { return _handleTextSize > 0 ? _handleTextSize : 13; } }
        /// <summary>
        /// Reading this forces the lazy creation of the white sprite and, when no font was adopted,
        /// a builtin font load. It stays false only if no font could be found at all.
        /// </summary>
        public static bool IsReady { get { return White != null && Font != null; } }

        /// <summary>
        /// One 1x1 white sprite shared by every flat shape; ApplySprite tints it through
        /// Image.color. The null check uses Unity's overloaded equality, so a destroyed sprite is
        /// created again on the next read.
        /// </summary>
        private static Sprite White
        {
            get
            {
                if (_white == null)
                {
                    Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                    tex.SetPixel(0, 0, Color.white);
                    tex.Apply();
                    _white = Sprite.Create(tex, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
                }
                return _white;
            }
        }

        /// <summary>
        /// Falls back to a builtin font only while none was adopted; the fallback is not kept, so
        /// a later AdoptTheme still takes the game's font. It can still return null when
        /// LoadBuiltinFont finds nothing, and IsReady then reports false.
        /// </summary>
        private static Font Font
        {
            get
            {
                return _font != null ? _font : LoadBuiltinFont();
            }
        }

        private static Font BoldFont { get { return _fontBold != null ? _fontBold : Font; } }

        // Takes colors and text style from the live game page. Any missing source falls back
        // to the fixed defaults above.
        public static void AdoptTheme(RectTransform page)
        {
            if (page == null)
            {
                return;
            }
            // The page comes first in the roots, so FindIn prefers a component on the page itself
            // over one elsewhere in the options window.
            Transform[] roots = BuildRoots(page);
            Text label = FindIn<Text>(roots);
            if (label != null)
            {
                if (_font == null)
                {
                    _font = label.font;
                }
                // The label color and size are overwritten on every call that finds a label,
                // unlike the font, which is kept once set.
                _labelTint = label.color;
                if (label.fontSize > 0)
                {
                    _fontSize = label.fontSize;
                }
            }

            Slider slider = FindIn<Slider>(roots);
            if (slider != null)
            {
                // GetComponentInChildren checks the slider's own object before its children. The
                // track tint is therefore the first Image found from the slider downward.
                Adopt(slider.GetComponentInChildren<Image>(true), ref _trackTint);
                if (slider.fillRect != null)
                {
                    Adopt(slider.fillRect.GetComponentInChildren<Image>(true), ref _fillTint);
                }
                if (slider.handleRect != null)
                {
                    Adopt(slider.handleRect.GetComponentInChildren<Image>(true), ref _handleTint);
                    Text handleText = slider.handleRect.GetComponentInChildren<Text>(true);
                    if (handleText != null)
                    {
                        _handleTextTint = handleText.color;
                        // Assigned even when the handle text has no font; BoldFont then falls back
                        // to the regular font.
                        _fontBold = handleText.font;
                        if (handleText.fontSize > 0)
                        {
                            _handleTextSize = handleText.fontSize;
                        }
                    }
                }
            }

            Toggle toggle = FindIn<Toggle>(roots);
            if (toggle != null)
            {
                Adopt(toggle.targetGraphic as Image, ref _toggleTint);
                Adopt(toggle.graphic as Image, ref _checkTint);
            }
            // Toggle sprites are reset and searched again on every call, while the dropdown
            // template is cloned only once.
            AdoptToggleSprites(roots);
            AdoptDropdownTemplate(roots);

            GameObject tabSource = FindObject("Top Windows/Option Window/tab-line", "Option Window/tab-line");
            // The apply or revert button style is tried first. The tab line's image is used only
            // when that yields no button tint at all, including none kept from an earlier call.
            if (!AdoptButtonStyle(FindWindow(page)) && tabSource != null)
            {
                Adopt(tabSource.GetComponentInChildren<Image>(true), ref _buttonTint);
            }

            // The panel behind the page takes the tint of the options window's details area.
            GameObject panelSource = FindObject("Top Windows/Option Window/details", "Option Window/details");
            if (panelSource != null)
            {
                Adopt(panelSource.GetComponent<Image>(), ref _panelTint);
                // GetComponentInChildren checks the object itself first. This second call
                // therefore only changes the tint when the details object has no Image of its own
                // but a descendant has one.
                Adopt(panelSource.GetComponentInChildren<Image>(true), ref _panelTint);
            }
            // Because the panel tint persists across calls, this fallback runs only when no call
            // so far has found a details image.
            if (!_panelTint.HasValue)
            {
                // Fall back to the options window's own image.
                GameObject window = FindObject("Top Windows/Option Window", "Option Window");
                if (window != null)
                {
                    Adopt(window.GetComponent<Image>(), ref _panelTint);
                }
            }
        }

        /// <summary>
        /// A font-only version of AdoptTheme that searches just the page and its children. It does
        /// nothing once any font is set.
        /// </summary>
        public static void AdoptFontFrom(RectTransform page)
        {
            if (_font != null || page == null)
            {
                return;
            }
            Text label = page.GetComponentInChildren<Text>(true);
            if (label != null)
            {
                _font = label.font;
            }
        }

        /// <summary>
        /// Looks for the window among the page's ancestors first, including inactive ones, and only
        /// then by scene path.
        /// </summary>
        private static UIOptionWindow FindWindow(RectTransform page)
        {
            UIOptionWindow window = page == null ? null : page.GetComponentInParent<UIOptionWindow>(true);
            if (window != null)
            {
                return window;
            }
            GameObject source = FindObject("Top Windows/Option Window", "Option Window");
            return source == null ? null : source.GetComponent<UIOptionWindow>();
        }

        /// <summary>
        /// Takes the sprite, image type and colors from the apply button, or from the revert-all
        /// button when there is no apply button. It uses the first transition whose target is an
        /// Image. It returns whether a button tint is known, which can also be a tint left over
        /// from an earlier call.
        /// </summary>
        private static bool AdoptButtonStyle(UIOptionWindow window)
        {
            if (window == null)
            {
                return false;
            }
            UIButton source = window.applyButton != null ? window.applyButton : window.revertAllButton;
            if (source == null)
            {
                return false;
            }
            UIButton.Transition[] transitions = source.transitions;
            if (transitions != null)
            {
                for (int i = 0; i < transitions.Length; i++)
                {
                    UIButton.Transition slot = transitions[i];
                    if (slot == null)
                    {
                        continue;
                    }
                    Image target = slot.target as Image;
                    if (target == null)
                    {
                        continue;
                    }
                    // A transition's normal color that is practically transparent (alpha 0.001 or
                    // less) is ignored in favour of the target image's own color.
                    _buttonTint = slot.normalColor.a > 0.001f ? slot.normalColor : target.color;
                    _buttonSprite = target.sprite;
                    _buttonImageType = target.type;
                    // Hover and pressed colors are kept only when visible and are never cleared. A
                    // source without them leaves any earlier values in place, or null so that
                    // Ratio uses its fallback.
                    if (slot.mouseoverColor.a > 0.001f)
                    {
                        _buttonHoverTint = slot.mouseoverColor;
                    }
                    if (slot.pressedColor.a > 0.001f)
                    {
                        _buttonPressedTint = slot.pressedColor;
                    }
                    break;
                }
            }
            // Runs when no transition target supplied a sprite, either because there was no Image
            // target or because that image had no sprite.
            if (_buttonSprite == null)
            {
                Image own = source.GetComponentInChildren<Image>(true);
                if (own != null)
                {
                    _buttonSprite = own.sprite;
                    _buttonImageType = own.type;
                    if (!_buttonTint.HasValue)
                    {
                        _buttonTint = own.color;
                    }
                }
            }
            Text text = source.GetComponentInChildren<Text>(true);
            if (text != null && text.fontSize > 0)
            {
                _buttonTextSize = text.fontSize;
            }
            return _buttonTint.HasValue;
        }

        // Takes the on/off sprites, image type and color of the first vanilla UIToggle that has
        // both sprites. Without a sprite pair, CheckBox falls back to its drawn mark.
        private static void AdoptToggleSprites(Transform[] roots)
        {
            // Clearing first lets a page without any sprite pair send CheckBox back to its drawn
            // mark, unless the global fallback below finds a pair.
            _toggleOnSprite = null;
            _toggleOffSprite = null;
            _toggleImageColor = null;
            _toggleImageType = Image.Type.Simple;
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == null)
                {
                    continue;
                }
                if (TakeSprites(roots[i].GetComponentsInChildren<UIToggle>(true)))
                {
                    return;
                }
            }
            // Fall back to every loaded UIToggle.
            TakeSprites(Resources.FindObjectsOfTypeAll<UIToggle>());
        }

        private static bool TakeSprites(UIToggle[] samples)
        {
            for (int i = 0; i < samples.Length; i++)
            {
                UIToggle sample = samples[i];
                if (sample == null || sample.onSprite == null || sample.offSprite == null)
                {
                    continue;
                }
                _toggleOnSprite = sample.onSprite;
                _toggleOffSprite = sample.offSprite;
                Image image = sample.image != null ? sample.image : sample.GetComponent<Image>();
                if (image != null)
                {
                    _toggleImageType = image.type;
                    // A sample color whose alpha is 0.5 or lower is replaced by opaque white, so
                    // faint or hidden sample images still give visible on and off sprites.
                    _toggleImageColor = image.color.a > 0.5f ? image.color : Color.white;
                }
                else
                {
                    _toggleImageColor = Color.white;
                }
                return true;
            }
            return false;
        }

        // Clones a vanilla UIComboBox once into a hidden, inactive template that Dropdown
        // instantiates.
        private static void AdoptDropdownTemplate(Transform[] roots)
        {
            // Only one template is ever cloned. While it exists, later AdoptTheme calls keep it
            // even if the page changes. If it is destroyed, Unity's equality makes it compare as
            // null and the next call clones again.
            if (_comboBoxTemplate != null)
            {
                return;
            }
            // Prefer the top-most combo box on the page, then on the other roots, then any
            // loaded one.
            UIComboBox source = TopmostCombo(roots.Length != 0 ? roots[0] : null);
            if (source == null)
            {
                source = TopmostCombo(roots);
            }
            if (source == null)
            {
                UIComboBox[] all = Resources.FindObjectsOfTypeAll<UIComboBox>();
                // Takes the first non-null combo box in whatever order Unity returns them; no
                // position is compared here.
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
                // Instantiate copies the source's active state, so the clone is switched off right
                // away and stays hidden as a template. Parenting with worldPositionStays false
                // keeps its local layout values.
                GameObject clone = UnityEngine.Object.Instantiate(source.gameObject);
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
                    // With no overlay canvas, the template is kept alive across scene loads
                    // instead of belonging to a canvas.
                    UnityEngine.Object.DontDestroyOnLoad(clone);
                }
                _comboBoxTemplate = clone;
            }
            catch (System.Exception ex)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] could not clone the vanilla ComboBox: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the combo box with the highest world-space y. Because the comparison is strict,
        /// the earliest of several at equal height wins; with y values 120, 340 and 340, the first
        /// at 340 is chosen.
        /// </summary>
        private static UIComboBox TopmostCombo(Transform root)
        {
            if (root == null)
            {
                return null;
            }
            UIComboBox best = null;
            float bestY = float.MinValue;
            UIComboBox[] all = root.GetComponentsInChildren<UIComboBox>(true);
            for (int i = 0; i < all.Length; i++)
            {
                UIComboBox candidate = all[i];
                if (candidate == null)
                {
                    continue;
                }
                float y = candidate.transform.position.y;
                if (best == null || y > bestY)
                {
                    best = candidate;
                    bestY = y;
                }
            }
            return best;
        }

        /// <summary>
        /// Unlike the single-root version, it compares heights across every root, so a higher combo
        /// box in a later root beats one in an earlier root.
        /// </summary>
        private static UIComboBox TopmostCombo(Transform[] roots)
        {
            UIComboBox best = null;
            float bestY = float.MinValue;
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == null)
                {
                    continue;
                }
                UIComboBox[] all = roots[i].GetComponentsInChildren<UIComboBox>(true);
                for (int j = 0; j < all.Length; j++)
                {
                    UIComboBox candidate = all[j];
                    if (candidate == null)
                    {
                        continue;
                    }
                    float y = candidate.transform.position.y;
                    if (best == null || y > bestY)
                    {
                        best = candidate;
                        bestY = y;
                    }
                }
            }
            return best;
        }

        // A native option-style dropdown cloned from the adopted UIComboBox template and
        // parented to the given transform. Returns null when no template is available or the
        // clone fails.
        public static UIComboBox Dropdown(Transform parent, float x, float y, float width, float height, string[] options, int selectedIndex, UnityAction<int> onChanged)
        {
            // An empty or missing options array also yields null, so callers get no dropdown for
            // zero choices.
            if (parent == null || options == null || options.Length == 0 || _comboBoxTemplate == null)
            {
                return null;
            }
            GameObject instance;
            try
            {
                // The template is inactive, so the new instance starts inactive too. All setup up
                // to SetActive(true) happens before it appears.
                instance = UnityEngine.Object.Instantiate(_comboBoxTemplate, parent, false);
            }
            catch (System.Exception ex)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] could not create a dropdown: " + ex.Message);
                return null;
            }
            instance.name = "dropdown";
            RectTransform rt = instance.GetComponent<RectTransform>();
            if (rt != null)
            {
                // Uses the same top-left anchoring and downward y as Rect, so dropdowns line up
                // with the other controls.
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(width, height);
                rt.localScale = Vector3.one;
                rt.localRotation = Quaternion.identity;
            }
            UIComboBox combo = instance.GetComponent<UIComboBox>();
            if (combo == null)
            {
                UnityEngine.Object.Destroy(instance);
                return null;
            }
            combo.autoWidth = false;
            combo.allowInputText = false;
            // The DropdownCleanup component is added and given the combo's dropdownGroup while the
            // instance is still inactive.
            DropdownCleanup cleanup = instance.AddComponent<DropdownCleanup>();
            cleanup.Group = combo.dropdownGroup;
            instance.SetActive(true);
            // An identity translator keeps the entries' text untouched.
            combo.SetTranslator(IdentityText);
            // Lay the list out relative to the host's canvas when there is one.
            Canvas hostCanvas = parent.GetComponentInParent<Canvas>();
            RectTransform target = hostCanvas != null ? hostCanvas.transform as RectTransform : null;
            if (target != null)
            {
                combo.stayOnTop = UIComboBox.EStayOnTop.Bottom;
                combo.targetTransform = target;
            }
            else
            {
                combo.stayOnTop = UIComboBox.EStayOnTop.None;
            }
            // Removes any entries carried over from the cloned vanilla combo box before the given
            // options are added.
            combo.ClearEntries();
            for (int i = 0; i < options.Length; i++)
            {
                combo.AddEntry(new UIComboBox.EntryData(options[i]));
            }
            // The selection is set before the change handler is attached, so the initial index
            // does not call onChanged.
            combo.selectedIndex = selectedIndex;
            if (onChanged != null)
            {
                // The wrapper adapts the UnityAction to the combo box's own event delegate.
                combo.onSelectedIndexChange += delegate(int index) { onChanged(index); };
            }
            return combo;
        }

        private static string IdentityText(string text)
        {
            return text;
        }

        // --- item ids -----------------------------------------------------------------

        // True when a field name contains a bounded "id" token: standalone ("ItemId",
        // "itemid"), plural ("ItemIds"), or a camelCase word segment. Substrings inside a
        // longer word ("Identity", "Liquid") are rejected.
        internal static bool LooksLikeId(string name)
        {
            bool plural;
            return FindId(name, out plural);
        }

        // True for a plural id name ("ItemIds", "itemIds").
        internal static bool IsPluralId(string name)
        {
            bool plural;
            return FindId(name, out plural) && plural;
        }

        // Shared segmenter: true when the name contains a bounded "id" token (optionally
        // plural), with plural reporting the plural form.
        private static bool FindId(string name, out bool plural)
        {
            // Splits the name into segments and tests each one with IsIdToken. A segment ends at
            // any non-letter-or-digit, which is skipped, or at an uppercase letter that follows a
            // lowercase letter or digit. "ItemIds" splits into "Item" and "Ids" and matches as
            // plural. "item_id2" splits into "item" and "id2" and matches. "Id2Name" matches on
            // "Id2". An all-lowercase name forms one segment, so "itemid" does not match while
            // "ids" does.
            plural = false;
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            int segStart = 0;
            for (int i = 0; i <= name.Length; i++)
            {
                bool end = i == name.Length;
                bool separator = !end && !char.IsLetterOrDigit(name[i]);
                // An uppercase letter after another uppercase letter is not a boundary. "ItemID"
                // therefore ends with the segment "ID", which matches, while "IDCard" stays one
                // segment and does not match.
                bool boundary = !end && i > segStart && char.IsUpper(name[i]) &&
                    (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1]));
                if (!end && !separator && !boundary)
                {
                    continue;
                }
                // Checking at every boundary means the first id-like segment wins and decides the
                // plural flag.
                if (i > segStart)
                {
                    bool isPlural;
                    if (IsIdToken(name, segStart, i, out isPlural))
                    {
                        plural = isPlural;
                        return true;
                    }
                }
                if (end)
                {
                    break;
                }
                // A separator is skipped, while an uppercase boundary letter begins the next
                // segment.
                segStart = separator ? i + 1 : i;
            }
            return false;
        }

        // True when name[start..end) is "id" or "ids" (case-insensitive), optionally followed
        // by digits.
        private static bool IsIdToken(string name, int start, int end, out bool plural)
        {
            // Needs at least two characters starting with "id" in any case, then an optional "s",
            // then only digits up to end. "ids3" matches as plural, "Id" matches, and "idx" and
            // "is" fail.
            plural = false;
            if (end - start < 2)
            {
                return false;
            }
            if (char.ToLowerInvariant(name[start]) != 'i' || char.ToLowerInvariant(name[start + 1]) != 'd')
            {
                return false;
            }
            int pos = start + 2;
            if (pos < end && char.ToLowerInvariant(name[pos]) == 's')
            {
                plural = true;
                pos++;
            }
            while (pos < end && char.IsDigit(name[pos]))
            {
                pos++;
            }
            return pos == end;
        }

        // Converts a value to an item id with the invariant culture; false when it is null or
        // not convertible.
        internal static bool TryGetItemId(object value, out int id)
        {
            // id stays 0 whenever false is returned, because a throwing conversion never reaches
            // the assignment.
            id = 0;
            if (value == null)
            {
                return false;
            }
            try
            {
                // Strings are parsed with the invariant culture. Floating values round to the
                // nearest integer with ties to even, so 2.5 gives 2 and 3.5 gives 4. Out-of-range
                // or non-convertible values throw and end in the false branch.
                id = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // An item value for display: "None" for non-positive ids, the item's name with its id
        // for a known item, and the raw id otherwise.
        internal static string ItemName(int id)
        {
            // Zero and negative ids both display as "None".
            if (id <= 0)
            {
                return "None";
            }
            // Any exception from the item lookup is swallowed, and the bare id text is shown
            // instead.
            try
            {
                if (LDB.items != null)
                {
                    var item = LDB.items.Select(id);
                    if (item != null)
                    {
                        // The id is appended in invariant digits, so id 1001 of a known item shows
                        // as its name followed by " (1001)".
                        return item.name + " (" + id.ToString(CultureInfo.InvariantCulture) + ")";
                    }
                }
            }
            catch (Exception)
            {
            }
            return id.ToString(CultureInfo.InvariantCulture);
        }

        // --- composition --------------------------------------------------------------

        public static RectTransform Panel(Transform parent, string name, float x, float y, float width, float height, bool background = false)
        {
            // The background image never takes raycasts, so a panel never blocks clicks on what
            // lies behind or inside it.
            RectTransform rt = Rect(parent, name, x, y, width, height);
            if (background)
            {
                Image image = rt.gameObject.AddComponent<Image>();
                ApplySprite(image, PanelColor);
                image.raycastTarget = false;
            }
            return rt;
        }

        // A decorative icon. It never takes raycasts, so it cannot steal clicks from the
        // window body. Hidden when no sprite was given.
        public static Image Icon(Transform parent, string name, float x, float y, float size, Sprite sprite)
        {
            RectTransform rt = Rect(parent, name, x, y, size, size);
            Image image = rt.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Simple;
            image.preserveAspect = true;
            image.raycastTarget = false;
            if (sprite == null)
            {
                image.enabled = false;
            }
            return image;
        }

        public static Text Label(Transform parent, string text, float x, float y, float width, int size = 0, bool bold = false, Color? color = null)
        {
            // A size of 0 or less means the theme's FontSize. The rect is 12 taller than the font,
            // so an 18-point label gets a 30-high box.
            int fontSize = size > 0 ? size : FontSize;
            RectTransform rt = Rect(parent, "label", x, y, width, fontSize + InputGap);
            Text label = rt.gameObject.AddComponent<Text>();
            label.font = bold ? BoldFont : Font;
            label.fontSize = fontSize;
            label.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            label.color = color ?? TextColor;
            label.text = text;
            label.alignment = TextAnchor.MiddleLeft;
            // Overflow in both directions keeps long text from being clipped or wrapped by the
            // fixed width; the text spills past the rect instead.
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            // Labels never take raycasts, so they cannot swallow clicks meant for controls
            // underneath.
            label.raycastTarget = false;
            return label;
        }

        // Label, slider whose handle shows the value, a numeric input to its right and a
        // label for a derived value.
        public static Slider SliderRow(Transform parent, string label, float x, float y, float rowWidth,
            float min, float max, float value, UnityAction<float> onChanged,
            out Text valueText, out InputField input, out Text derivedText)
        {
            // The label is 10 narrower than its 300 column so that it stops short of the slider.
            Label(parent, label, x, y, LabelWidth - 10f);

            Slider slider = Slider(parent, "slider", x + LabelWidth, y + 10f, ControlWidth, ControlHeight, null);
            // min and max are set before value, so the Slider clamps the starting value into the
            // new range.
            slider.minValue = min;
            slider.maxValue = max;
            slider.value = value;
            // The listener is added after the starting value, so building the row does not call
            // onChanged.
            if (onChanged != null)
            {
                slider.onValueChanged.AddListener(onChanged);
            }

            // The handle text, input and derived label only receive their starting contents here;
            // the slider's only listener is onChanged.
            valueText = HandleText(slider.handleRect, value);
            input = NumericField(parent, "input", x + LabelWidth + ControlWidth + InputGap, y + 6f, InputWidth, InputHeight, value, null);

            // The derived label uses a font two points smaller and starts empty.
            derivedText = Label(parent, string.Empty, x + DerivedLabelX, y + 10f, DerivedLabelWidth, FontSize - 2);
            return slider;
        }

        public static InputField NumericField(Transform parent, string name, float x, float y, float width, float height, float value, UnityAction<string> onEndEdit)
        {
            // The value is shown with FormatValue, so 2 becomes "2.0" and 0.12345 becomes "0.123",
            // using the current culture's decimal mark.
            return TextField(parent, name, x, y, width, height, FormatValue(value), onEndEdit);
        }

        public static InputField TextField(Transform parent, string name, float x, float y, float width, float height, string value, UnityAction<string> onEndEdit = null)
        {
            RectTransform rt = Rect(parent, name, x, y, width, height);
            Image bg = rt.gameObject.AddComponent<Image>();
            // The dark background takes raycasts so that clicks anywhere in the box reach the
            // input field.
            ApplySprite(bg, new Color(0f, 0f, 0f, 0.43f));
            bg.raycastTarget = true;

            // Two text children are made: "Text" becomes the field's text component, and "Overlay"
            // is handed to AttachOverlay.
            Text input = FieldText(rt, "Text");
            Text dim = FieldText(rt, "Overlay");
            ModInputField field = rt.gameObject.AddComponent<ModInputField>();
            field.textComponent = input;
            field.contentType = InputField.ContentType.Standard;
            field.lineType = InputField.LineType.SingleLine;
            // A character limit of 0 leaves the length unlimited for Unity's InputField.
            field.characterLimit = 0;
            field.customCaretColor = true;
            field.caretColor = TextColor;
            // A null value shows as an empty field.
            field.text = value ?? string.Empty;
            field.AttachOverlay(dim);
            if (onEndEdit != null)
            {
                field.onEndEdit.AddListener(onEndEdit);
            }
            return field;
        }

        private static Text FieldText(Transform root, string name)
        {
            RectTransform rt = Rect(root, name, 0f, 0f, 0f, 0f);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // The text is stretched to the field and inset 8 on each side.
            rt.offsetMin = new Vector2(8f, 0f);
            rt.offsetMax = new Vector2(-8f, 0f);
            Text label = rt.gameObject.AddComponent<Text>();
            label.font = Font;
            label.fontSize = FontSize - 2;
            label.color = TextColor;
            label.alignment = TextAnchor.MiddleLeft;
            // Rich text is off, so anything typed that looks like a markup tag is shown as plain
            // text.
            label.supportRichText = false;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }

        private static Text HandleText(RectTransform handle, float value)
        {
            if (handle == null)
            {
                return null;
            }
            // The starting size is immediately replaced by stretch anchors with zero offsets, so
            // the text always covers the whole handle.
            RectTransform rt = Rect(handle, "value", 0f, 0f, HandleWidth, ControlHeight);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            Text label = rt.gameObject.AddComponent<Text>();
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

        // A horizontal slider with a square handle. Children are added before the Slider
        // component so their references can be assigned right away.
        public static Slider Slider(Transform parent, string name, float x, float y, float width, float height, UnityAction<float> onChanged)
        {
            RectTransform root = Rect(parent, name, x, y, width, height);

            // The track and fill span the middle half of the control's height, 10 high for the
            // usual 20-high slider.
            RectTransform background = Rect(root, "Background", 0f, 0f, 0f, 0f);
            background.anchorMin = new Vector2(0f, 0.25f);
            background.anchorMax = new Vector2(1f, 0.75f);
            background.pivot = new Vector2(0.5f, 0.5f);
            background.anchoredPosition = Vector2.zero;
            background.sizeDelta = Vector2.zero;
            Image bgImage = background.gameObject.AddComponent<Image>();
            ApplySprite(bgImage, TrackColor);
            bgImage.raycastTarget = true;

            RectTransform fillArea = Rect(root, "Fill Area", 0f, 0f, 0f, 0f);
            fillArea.anchorMin = new Vector2(0f, 0.25f);
            fillArea.anchorMax = new Vector2(1f, 0.75f);
            fillArea.pivot = new Vector2(0.5f, 0.5f);
            // With stretch anchors, the -20 size delta and the -5 shift make the fill area run
            // from 5 to W-15. For a 280-wide slider that is 5 to 265.
            fillArea.anchoredPosition = new Vector2(-5f, 0f);
            fillArea.sizeDelta = new Vector2(-(HandleWidth / 2f), 0f);
            RectTransform fill = Rect(fillArea, "Fill", 0f, 0f, HandleWidth / 4f, 0f);
            fill.anchorMin = new Vector2(0f, 0f);
            fill.anchorMax = new Vector2(0.5f, 1f);
            fill.pivot = new Vector2(0.5f, 0.5f);
            fill.anchoredPosition = Vector2.zero;
            fill.sizeDelta = new Vector2(HandleWidth / 4f, 0f);
            Image fillImage = fill.gameObject.AddComponent<Image>();
            ApplySprite(fillImage, FillColor);
            fillImage.raycastTarget = true;

            // The slide area is 40 narrower than the control, so the handle's center travels from
            // 20 to W-20. The 40-wide handle then exactly reaches both ends, 0 and 280 for a
            // 280-wide slider.
            RectTransform slideArea = Rect(root, "Handle Slide Area", 0f, 0f, 0f, 0f);
            slideArea.anchorMin = Vector2.zero;
            slideArea.anchorMax = Vector2.one;
            slideArea.pivot = new Vector2(0.5f, 0.5f);
            slideArea.anchoredPosition = Vector2.zero;
            slideArea.sizeDelta = new Vector2(-HandleWidth, 0f);
            RectTransform handle = Rect(slideArea, "Handle", 0f, 0f, HandleWidth, 0f);
            handle.anchorMin = new Vector2(0.5f, 0f);
            handle.anchorMax = new Vector2(0.5f, 1f);
            handle.pivot = new Vector2(0.5f, 0.5f);
            handle.anchoredPosition = Vector2.zero;
            handle.sizeDelta = new Vector2(HandleWidth, 0f);
            Image handleImage = handle.gameObject.AddComponent<Image>();
            ApplySprite(handleImage, HandleColor);
            handleImage.raycastTarget = true;

            // The Slider rewrites the fill and handle anchors from its value, so the 0.5 anchors
            // above are only starting values.
            Slider slider = root.gameObject.AddComponent<Slider>();
            slider.fillRect = fill;
            slider.handleRect = handle;
            slider.targetGraphic = handleImage;
            slider.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            slider.transition = Selectable.Transition.None;
            // wholeNumbers is false, so the slider reports fractional values.
            slider.wholeNumbers = false;
            return slider;
        }

        // A label followed by a checkbox.
        public static Toggle ToggleRow(Transform parent, string label, float x, float y, float rowWidth, bool value, UnityAction<bool> onChanged)
        {
            // The label is dropped 7 below the checkbox's top.
            Label(parent, label, x, y + 7f, LabelWidth - 10f);
            return CheckBox(parent, x + LabelWidth, y, value, onChanged);
        }

        // A checkbox that swaps between the adopted vanilla on/off toggle sprites, or a drawn
        // box with a checkmark when no sprites were adopted.
        public static Toggle CheckBox(Transform parent, float x, float y, bool value, UnityAction<bool> onChanged)
        {
            // The whole 40x40 square is the click target in both looks.
            RectTransform rt = Rect(parent, "CheckBox", x, y, CheckBoxSize, CheckBoxSize);
            Image box = rt.gameObject.AddComponent<Image>();
            box.raycastTarget = true;

            Toggle toggle = rt.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = box;
            toggle.transition = Selectable.Transition.None;

            Sprite on = _toggleOnSprite;
            Sprite off = _toggleOffSprite;
            if (on != null && off != null)
            {
                box.sprite = value ? on : off;
                box.type = _toggleImageType;
                box.color = _toggleImageColor ?? Color.white;
                box.preserveAspect = false;
                // No graphic is assigned, so Toggle fades nothing. The look comes only from the
                // sprite swap in the listener below.
                toggle.graphic = null;
                toggle.onValueChanged.AddListener(delegate(bool isOn)
                {
                    box.sprite = isOn ? on : off;
                });
            }
            else
            {
                // Fallback drawing when the game's sprites could not be adopted.
                ApplySprite(box, new Color(1f, 1f, 1f, 0f));
                // The drawn box is 24 square at (8, 8), centred in the 40 square, and its
                // 14-square checkmark at (5, 5) is centred in the box. The outer image is fully
                // transparent but still catches clicks.
                RectTransform mark = Rect(rt, "box", 8f, 8f, 24f, 24f);
                Image markImage = mark.gameObject.AddComponent<Image>();
                ApplySprite(markImage, ToggleColor);
                markImage.raycastTarget = false;
                RectTransform check = Rect(mark, "Checkmark", 5f, 5f, 14f, 14f);
                Image glyph = check.gameObject.AddComponent<Image>();
                ApplySprite(glyph, CheckColor);
                glyph.raycastTarget = false;
                // Assigned as the toggle's graphic, so Toggle itself shows or hides the checkmark
                // with the state.
                toggle.graphic = glyph;
            }

            // The sprite listener is registered before this assignment and onChanged after it. Any
            // change event raised here reaches the sprite swap but never the caller.
            toggle.isOn = value;
            if (onChanged != null)
            {
                toggle.onValueChanged.AddListener(onChanged);
            }
            return toggle;
        }

        // A transparent button that only receives clicks.
        public static Button InvisibleButton(Transform parent, string name, float x, float y, float width, float height, UnityAction onClick)
        {
            RectTransform rt = Rect(parent, name, x, y, width, height);
            Image img = rt.gameObject.AddComponent<Image>();
            // Alpha 0 hides the image, but it stays a raycast target and so still catches clicks.
            ApplySprite(img, new Color(1f, 1f, 1f, 0f));
            img.raycastTarget = true;
            Button button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = img;
            button.transition = Selectable.Transition.None;
            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }
            return button;
        }

        // A labelled button. It uses the adopted vanilla button sprite when available and a
        // flat color otherwise; hover and pressed tints follow the adopted colors.
        public static Button Button(Transform parent, string label, float x, float y, float width, float height, UnityAction onClick, bool active = false)
        {
            RectTransform rt = Rect(parent, "button", x, y, width, height);
            Image img = rt.gameObject.AddComponent<Image>();
            if (_buttonSprite != null)
            {
                img.sprite = _buttonSprite;
                img.type = _buttonImageType;
                // An active button uses the 1.45x brighter tint. Without an adopted sprite, the
                // same tint goes onto the flat white sprite.
                img.color = active ? ButtonActiveColor : ButtonColor;
            }
            else
            {
                ApplySprite(img, active ? ButtonActiveColor : ButtonColor);
            }
            Button button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = img;
            button.transition = Selectable.Transition.ColorTint;
            ColorBlock blocks = button.colors;
            // ColorBlock colors multiply the image's own color, so white leaves the resting color
            // unchanged and the hover and pressed entries act as ratios from Ratio.
            blocks.normalColor = Color.white;
            blocks.highlightedColor = Ratio(_buttonHoverTint, ButtonColor, 1.12f);
            blocks.pressedColor = Ratio(_buttonPressedTint, ButtonColor, 0.82f);
            button.colors = blocks;
            // The button's caption.
            int buttonSize = _buttonTextSize > 0 ? _buttonTextSize : FontSize;
            Label(rt, label, 8f, 0f, width - 16f, buttonSize, false, Color.white);
            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }
            return button;
        }

        // Converts a target color into the tint that turns the base color into it
        // (render = base x tint). The fallback applies when no target color is known.
        private static Color Ratio(Color? target, Color baseColor, float fallback)
        {
            // A missing or practically transparent target gives a uniform fallback ratio, 1.12 for
            // hover and 0.82 for pressed.
            if (!target.HasValue || target.Value.a <= 0.001f)
            {
                return new Color(fallback, fallback, fallback, 1f);
            }
            Color t = target.Value;
            // Each channel is target over base, clamped to 0..1, so a tint can only darken. Base
            // (0.20, 0.22, 0.26) with target (0.16, 0.18, 0.20) gives about (0.8, 0.818, 0.769). A
            // channel whose base is 0.001 or less uses the fallback to avoid dividing by zero.
            return new Color(
                baseColor.r > 0.001f ? Mathf.Clamp01(t.r / baseColor.r) : fallback,
                baseColor.g > 0.001f ? Mathf.Clamp01(t.g / baseColor.g) : fallback,
                baseColor.b > 0.001f ? Mathf.Clamp01(t.b / baseColor.b) : fallback,
                1f);
        }

        // A vertical scroller without a scrollbar: masked viewport plus content.
        public static ScrollRect ScrollView(Transform parent, string name, float x, float y, float width, float height, out RectTransform content)
        {
            return BuildScrollView(parent, name, x, y, width, height, false, out content);
        }

        // A vertical scroller, optionally with a thin scrollbar on its right edge.
        public static ScrollRect ScrollView(Transform parent, string name, float x, float y, float width, float height, bool scrollbar, out RectTransform content)
        {
            return BuildScrollView(parent, name, x, y, width, height, scrollbar, out content);
        }

        private static ScrollRect BuildScrollView(Transform parent, string name, float x, float y, float width, float height, bool scrollbar, out RectTransform content)
        {
            RectTransform rt = Rect(parent, name, x, y, width, height);
            RectTransform viewport = Rect(rt, "viewport", 0f, 0f, width, height);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.pivot = new Vector2(0f, 1f);
            viewport.offsetMin = Vector2.zero;
            viewport.offsetMax = Vector2.zero;
            // RectMask2D clips the content to the viewport's rectangle.
            viewport.gameObject.AddComponent<RectMask2D>();
            if (scrollbar)
            {
                // Gap between content and the scrollbar.
                viewport.offsetMax = new Vector2(-(ScrollbarWidth + ScrollbarGap), 0f);
            }

            // A near-transparent image so the viewport receives raycasts.
            Image mask = viewport.gameObject.AddComponent<Image>();
            mask.sprite = White;
            mask.color = new Color(0f, 0f, 0f, 0.001f);
            mask.raycastTarget = true;

            // The content is anchored to the top and stretched across the width, and starts
            // exactly as tall as the view. Nothing here resizes it, and the ScrollRect only
            // scrolls once its height is made larger than the viewport's.
            content = Rect(viewport, "content", 0f, 0f, width, height);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, height);

            ScrollRect scroll = rt.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement with no inertia stops the content exactly at its ends. Each wheel
            // step moves it by DropdownHeight, which is 30.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = DropdownHeight;
            scroll.inertia = false;

            if (scrollbar)
            {
                // The bar sits in the rightmost 8 of the view, beside the narrowed viewport.
                // AutoHide hides it while the content fits.
                Scrollbar bar = ScrollBar(rt, "scrollbar", width - ScrollbarWidth, 0f, ScrollbarWidth, height);
                scroll.verticalScrollbar = bar;
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }
            return scroll;
        }

        // Vertical scrollbar with a standard track and a drag handle.
        private static Scrollbar ScrollBar(Transform parent, string name, float x, float y, float width, float height)
        {
            RectTransform rt = Rect(parent, name, x, y, width, height);

            RectTransform background = Rect(rt, "Background", 0f, 0f, 0f, 0f);
            background.anchorMin = Vector2.zero;
            background.anchorMax = Vector2.one;
            background.pivot = new Vector2(0.5f, 0.5f);
            background.anchoredPosition = Vector2.zero;
            background.sizeDelta = Vector2.zero;
            Image bgImage = background.gameObject.AddComponent<Image>();
            ApplySprite(bgImage, TrackColor);
            bgImage.raycastTarget = true;

            RectTransform slideArea = Rect(rt, "Handle Slide Area", 0f, 0f, 0f, 0f);
            slideArea.anchorMin = Vector2.zero;
            slideArea.anchorMax = Vector2.one;
            slideArea.pivot = new Vector2(0.5f, 0.5f);
            slideArea.anchoredPosition = Vector2.zero;
            slideArea.sizeDelta = Vector2.zero;
            // The handle starts stretched over the whole slide area; the Scrollbar rewrites its
            // anchors from size and value.
            RectTransform handle = Rect(slideArea, "Handle", 0f, 0f, 0f, 0f);
            handle.anchorMin = new Vector2(0f, 0f);
            handle.anchorMax = new Vector2(1f, 1f);
            handle.pivot = new Vector2(0.5f, 0.5f);
            handle.anchoredPosition = Vector2.zero;
            handle.sizeDelta = Vector2.zero;
            Image handleImage = handle.gameObject.AddComponent<Image>();
            ApplySprite(handleImage, ButtonColor);
            handleImage.raycastTarget = true;

            Scrollbar bar = rt.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle;
            bar.targetGraphic = handleImage;
            // Bottom-to-top matches the ScrollRect's vertical position, where 1 means the top. No
            // step count means continuous movement.
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.transition = Selectable.Transition.None;
            bar.numberOfSteps = 0;
            return bar;
        }

        public static Image SolidImage(Transform parent, string name, float x, float y, float width, float height, Color color)
        {
            RectTransform rt = Rect(parent, name, x, y, width, height);
            Image image = rt.gameObject.AddComponent<Image>();
            ApplySprite(image, color);
            image.raycastTarget = false;
            return image;
        }

        // --- theme adoption -----------------------------------------------------------

        private static Transform[] BuildRoots(RectTransform page)
        {
            List<Transform> roots = new List<Transform>();
            roots.Add(page);
            // GameObject.Find only returns active objects, so these roots exist only while the
            // options window is active. A path that resolves to the page itself is skipped so it
            // is not listed twice.
            string[] paths =
            {
                "Top Windows/Option Window/details",
                "Option Window/details",
                "Top Windows/Option Window",
                "Option Window"
            };
            for (int i = 0; i < paths.Length; i++)
            {
                GameObject source = FindObject(paths[i]);
                if (source != null && source.transform != page)
                {
                    roots.Add(source.transform);
                }
            }
            return roots.ToArray();
        }

        /// <summary>
        /// Tries the paths in order and returns the first object found, or null when none is
        /// active.
        /// </summary>
        private static GameObject FindObject(params string[] paths)
        {
            for (int i = 0; i < paths.Length; i++)
            {
                GameObject found = GameObject.Find(paths[i]);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Includes inactive children and returns the first match in root order.
        /// </summary>
        private static T FindIn<T>(Transform[] roots) where T : Component
        {
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == null)
                {
                    continue;
                }
                T component = roots[i].GetComponentInChildren<T>(true);
                if (component != null)
                {
                    return component;
                }
            }
            return null;
        }

        /// <summary>
        /// A missing source leaves the previous tint untouched rather than clearing it.
        /// </summary>
        private static void Adopt(Image source, ref Color? tint)
        {
            if (source == null)
            {
                return;
            }
            tint = source.color;
        }

        /// <summary>
        /// Resets the image to the simple white sprite, so the color alone decides how the shape
        /// looks.
        /// </summary>
        private static void ApplySprite(Image image, Color color)
        {
            image.sprite = White;
            image.type = Image.Type.Simple;
            image.color = color;
        }

        /// <summary>
        /// Every element hangs from its parent's top-left corner, and y grows downward. (10, 40)
        /// becomes anchoredPosition (10, -40), 40 below the parent's top. SetParent with false
        /// keeps these local values instead of the object's world position.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name, float x, float y, float width, float height)
        {
            GameObject go = new GameObject(name);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(width, height);
            return rt;
        }

        private static string FormatValue(float value)
        {
            // Keeps one to three decimals in the current culture, so 5 shows as "5.0" and 1.23456
            // as "1.235". Item ids use the invariant culture instead.
            return value.ToString("0.0##", CultureInfo.CurrentCulture);
        }

        // Fallback only — real visuals come from the vanilla theme.
        private static Font LoadBuiltinFont()
        {
            // The names are tried in order. A name Unity does not know either throws, which is
            // caught, or returns null, and null is returned when neither loads.
            string[] names = { "LegacyRuntime.ttf", "Arial.ttf" };
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    Font font = Resources.GetBuiltinResource<Font>(names[i]);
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
