/*
 * Draws the rows of options that mods register through ModSettingsApi, with the same controls and
 * sizes as the config-entry rows of InstalledModsPage: a number field, a slider with a field for a
 * range, a text field, a dropdown for a selection and a key box for keys. Values are read and
 * written only through the option's Try methods, and a value that really changed on an option that
 * requires a restart shows the restart banner.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;

namespace DSP_Mod_Settings.Integration
{
    internal static class TypedRows
    {
        private const float FieldHeight = 28f;
        /// <summary>
        /// The caption shown on a key button when the option holds no text.
        /// </summary>
        private const string Empty = "—";

        /// <summary>
        /// One flag shared by all rows. It is set while a row writes one of its own controls, so
        /// that control's listener ignores the echo and does not write the value again.
        /// </summary>
        private static bool _syncing;

        /// <summary>Draws one option at y and returns the y below it.</summary>
        internal static float Row(RectTransform parent, RegistrationRegistry.RegisteredOption option, float y)
        {
            // A null parent or option draws nothing and leaves y as it was.
            if (parent == null || option == null) return y;
            switch (option.Kind)
            {
                case RegistrationRegistry.OptionKind.IntRange:
                case RegistrationRegistry.OptionKind.FloatRange:
                    return RangeRow(parent, option, y);
                case RegistrationRegistry.OptionKind.Text:
                    return TextRow(parent, option, y);
                case RegistrationRegistry.OptionKind.Selection:
                    return SelectionRow(parent, option, y);
                case RegistrationRegistry.OptionKind.Key:
                    return KeyRow(parent, option, y, false);
                case RegistrationRegistry.OptionKind.KeyCombination:
                    return KeyRow(parent, option, y, true);
                // Any kind not named above, including plain Int and Float, gets a number field.
                default:
                    return NumberRow(parent, option, y);
            }
        }

        /// <summary>Shows the restart banner when a value changed on an option that needs a restart.</summary>
        internal static void RestartSignal(RegistrationRegistry.RegisteredOption option, bool changed)
        {
            // When changed is false no banner appears, even for an option that needs a restart.
            if (changed && option != null && option.RequiresRestart) OptionTabBuilder.ShowRestartBanner();
        }

        private static float NumberRow(Transform parent, RegistrationRegistry.RegisteredOption option, float y)
        {
            Label(parent, option, y + 4f);
            InputField field = UiFactory.NumericField(parent, "input", InstalledModsPage.ControlX, y + 3f,
                InstalledModsPage.FieldWidth, FieldHeight, Read(option), null);
            field.onEndEdit.AddListener(delegate(string text)
            {
                float parsed;
                // Parse returns false both for text that is not a number and for a number that
                // shows the same as the current value, so neither one writes.
                if (_syncing || !Parse(option, field, text, out parsed)) return;
                // The field shows what Write returns, which is the value read back after clamping,
                // not the text that was typed.
                InstalledModsPage.ShowNumber(field, Write(option, parsed));
            });
            return y + InstalledModsPage.RowHeight;
        }

        private static float RangeRow(Transform parent, RegistrationRegistry.RegisteredOption option, float y)
        {
            Label(parent, option, y + 9f);
            // The value is clamped only for display: for a range of 1 to 10 a stored 12 shows as
            // 10, but nothing is written until the slider or the field changes.
            float current = Mathf.Clamp(Read(option), option.Min, option.Max);
            Slider slider = UiFactory.Slider(parent, "slider", InstalledModsPage.ControlX, y + 9f,
                InstalledModsPage.ControlWidth, 20f, null);
            // Whole makes the slider snap to integers, so an IntRange row only produces whole
            // values.
            slider.wholeNumbers = option.Whole;
            slider.minValue = option.Min;
            slider.maxValue = option.Max;
            slider.value = current;
            InputField field = UiFactory.NumericField(parent, "input",
                InstalledModsPage.ControlX + InstalledModsPage.ControlWidth + 12f, y + 5f,
                InstalledModsPage.FieldWidth, FieldHeight, current, null);

            // Dragging writes every value the slider passes through, and the field follows each
            // value as it is read back.
            slider.onValueChanged.AddListener(delegate(float raw)
            {
                if (_syncing) return;
                InstalledModsPage.ShowNumber(field, Write(option, raw));
            });
            field.onEndEdit.AddListener(delegate(string text)
            {
                float parsed;
                if (_syncing || !Parse(option, field, text, out parsed)) return;
                float written = Write(option, parsed);
                InstalledModsPage.ShowNumber(field, written);
                // Setting slider.value fires onValueChanged. The flag stops that listener from
                // writing the same value a second time.
                _syncing = true;
                try { slider.value = written; }
                finally { _syncing = false; }
            });
            return y + InstalledModsPage.SliderRowHeight;
        }

        private static float TextRow(Transform parent, RegistrationRegistry.RegisteredOption option, float y)
        {
            Label(parent, option, y + 4f);
            InputField field = UiFactory.TextField(parent, "input", InstalledModsPage.ControlX, y + 3f,
                InstalledModsPage.TextFieldWidth, FieldHeight, ReadText(option), null);
            field.onEndEdit.AddListener(delegate(string text)
            {
                if (_syncing) return;
                // The result of TryWriteText is not used. The option is read before and after the
                // write, and the field is reset to the value read after, so text that was rejected
                // or changed shows what the option really holds.
                string before = ReadText(option);
                option.TryWriteText(text ?? string.Empty);
                string after = ReadText(option);
                _syncing = true;
                try { field.text = after; }
                finally { _syncing = false; }
                RestartSignal(option, !string.Equals(before, after, StringComparison.Ordinal));
            });
            return y + InstalledModsPage.RowHeight;
        }

        private static float SelectionRow(Transform parent, RegistrationRegistry.RegisteredOption option, float y)
        {
            // Null options count as an empty list.
            string[] items = option.Options ?? new string[0];
            // The index is -1 when the current text is null or not among the items.
            int current = Array.IndexOf(items, ReadText(option));
            UIComboBox dropdown = UiFactory.Dropdown(parent, InstalledModsPage.ControlX, y, UiFactory.DropdownWidth,
                InstalledModsPage.RowHeight, items, current, delegate(int index)
                {
                    if (index >= 0 && index < items.Length) WriteText(option, items[index]);
                });
            // The fallback cycles through the items. With Slow and Fast and the current value
            // Fast, (1 + 1) % 2 gives 0, which is Slow. When the current value is not in the list,
            // -1 + 1 gives the first item.
            if (dropdown == null && items.Length > 0)
            {
                // Without a combo-box template the button steps through the options.
                Button button = UiFactory.Button(parent, ReadText(option), InstalledModsPage.ControlX, y + 2f,
                    InstalledModsPage.ControlWidth, 26f, null, false);
                Text caption = button.GetComponentInChildren<Text>();
                button.onClick.AddListener(delegate
                {
                    int index = Array.IndexOf(items, ReadText(option));
                    WriteText(option, items[(index + 1) % items.Length]);
                    if (caption != null) caption.text = ReadText(option);
                });
            }
            Label(parent, option, y + 5f);
            return y + InstalledModsPage.RowHeight;
        }

        private static float KeyRow(Transform parent, RegistrationRegistry.RegisteredOption option, float y, bool combination)
        {
            Label(parent, option, y + 5f);
            string current = ReadText(option);
            Button button = UiFactory.Button(parent, string.IsNullOrEmpty(current) ? Empty : current,
                InstalledModsPage.ControlX, y + 2f, InstalledModsPage.ControlWidth, 26f, null, false);
            Text caption = button.GetComponentInChildren<Text>();
            // Each key button gets its own capture component. A click arms it with the option, the
            // kind of key, and the caption to update.
            KeyCaptureBehaviour capture = button.gameObject.AddComponent<KeyCaptureBehaviour>();
            button.onClick.AddListener(delegate { capture.Arm(option, combination, caption); });
            return y + InstalledModsPage.RowHeight;
        }

        private static void Label(Transform parent, RegistrationRegistry.RegisteredOption option, float y)
        {
            UiFactory.Label(parent, option.Label, 16f, y, InstalledModsPage.LabelWidth, 15, false, UiFactory.MutedColor);
        }

        /// <summary>
        /// Text that is no number is logged, and the field goes back to the option's value. A number
        /// that shows as the option's value is no edit: the field rounds it, so it is not written.
        /// </summary>
        private static bool Parse(RegistrationRegistry.RegisteredOption option, InputField field, string text, out float value)
        {
            double parsed;
            bool ok = InstalledModsPage.TryParse(text, out parsed);
            value = (float)parsed;
            // A value that parsed is still handed back even when the method returns false, but
            // callers use it only on true.
            if (ok) return InstalledModsPage.FormatNumber(value) != InstalledModsPage.FormatNumber(Read(option));
            DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] rejected " + option.Label + ": '" + text + "'");
            InstalledModsPage.ShowNumber(field, Read(option));
            return false;
        }

        private static float Read(RegistrationRegistry.RegisteredOption option)
        {
            float value;
            // A failed read shows as 0.
            return option.TryReadNumber(out value) ? value : 0f;
        }

        private static string ReadText(RegistrationRegistry.RegisteredOption option)
        {
            string value;
            // A failed read gives null, which KeyRow shows as the Empty caption and SelectionRow
            // treats as no match.
            return option.TryReadText(out value) ? value : null;
        }

        /// <summary>Clamps to the option's range, rounds whole numbers, and returns the value read back.</summary>
        private static float Write(RegistrationRegistry.RegisteredOption option, float raw)
        {
            // For example, with Min 1, Max 10 and Whole set, a raw 12 becomes 10 and 2.5 becomes
            // 3, because midpoints round away from zero.
            float value = Mathf.Clamp(raw, option.Min, option.Max);
            if (option.Whole) value = (float)Math.Round(value, MidpointRounding.AwayFromZero);
            float before = Read(option);
            // A failed write returns the old value, so the controls go back to it and no banner
            // shows.
            if (option.TryWriteNumber(value))
            {
                float after = Read(option);
                // The comparison uses values read back, so a write that the option itself adjusts
                // still counts as a change only if what it holds differs.
                RestartSignal(option, before != after);
                return after;
            }
            return before;
        }

        private static void WriteText(RegistrationRegistry.RegisteredOption option, string value)
        {
            string before = ReadText(option);
            // The banner can only show after a write that succeeded and left different text than
            // before.
            if (option.TryWriteText(value)) RestartSignal(option, !string.Equals(before, ReadText(option), StringComparison.Ordinal));
        }
    }
}
