/*
 * Builds the settings page for one BepInEx plugin under a Unity RectTransform and returns the
 * height it used. A header shows the plugin's name, GUID, version and assembly file. The body then
 * comes from one of three sources, tried in turn: a mod with registered tabs goes to
 * RegisteredPage, a settings file found by SettingsFile goes to DeclarativePage, and otherwise the
 * plugin's live ConfigFile entries are sorted and given one row each. EntryRow picks a control
 * from the entry's type and optional hints, and the control's handlers store values through Write,
 * WriteNumber or SetSerializedValue; a change to an entry that RestartPolicy does not treat as
 * live shows the restart banner. The shared _syncing flag is raised while code itself refreshes a
 * widget, so the change events that refresh raises do not write the value back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;

namespace DSP_Mod_Settings.Integration
{
    internal static class InstalledModsPage
    {
        /// <summary>
        /// Width of the title and other full-width labels. InfoRow's value column (x 130, width
        /// 630) also ends at this edge.
        /// </summary>
        internal const float PageWidth = 760f;
        private const float TitleHeight = 36f;
        /// <summary>
        /// Vertical step for most rows. InfoRow, the id picker, key capture, number, text and
        /// dropdown rows all advance y by this amount.
        /// </summary>
        internal const float RowHeight = 30f;
        /// <summary>
        /// Taller step, used by slider rows and by checkbox rows.
        /// </summary>
        internal const float SliderRowHeight = 40f;
        /// <summary>
        /// Height of the gap after the "Settings (n)" heading, and also the height given to numeric
        /// and text input fields.
        /// </summary>
        private const float SectionHeight = 28f;
        internal const float LabelWidth = 250f;
        /// <summary>
        /// Left edge of every control. Labels start at x 16 and are LabelWidth wide.
        /// </summary>
        internal const float ControlX = 264f;
        internal const float ControlWidth = 210f;
        internal const float FieldWidth = 96f;
        /// <summary>
        /// Width of free-text fields and of the item-picker button.
        /// </summary>
        internal const float TextFieldWidth = 320f;
        /// <summary>
        /// Cap on the characters Serialized puts in a text field. Longer values are cut to this
        /// length and get "..." appended.
        /// </summary>
        private const int MaxValueChars = 160;

        // While this is true, event handlers ignore value changes: the widgets are being
        // refreshed from the configuration and must not write it back.
        private static bool _syncing;

        /// <summary>
        /// Returns the y just below the last widget, which is the page's content height. It returns
        /// 0 when there is nothing to build, or whatever RegisteredPage.Build or
        /// DeclarativePage.Build returns when one of them takes over.
        /// </summary>
        public static float Build(RectTransform parent, PluginInfo info)
        {
            // The reset runs before the null check, so it also happens on a call that builds
            // nothing.
            RestartPolicy.Reset();

            if (parent == null || info == null || info.Metadata == null)
            {
                return 0f;
            }

            // Running top offset. Each row helper takes it and returns the next free y.
            float y = 0f;
            UiFactory.Label(parent, info.Metadata.Name, 0f, y, PageWidth, 20, true, UiFactory.TextColor);
            y += TitleHeight;

            y = InfoRow(parent, "GUID", info.Metadata.GUID, y);
            y = InfoRow(parent, "Version", info.Metadata.Version != null ? info.Metadata.Version.ToString() : "?", y);
            string location = info.Location;
            y = InfoRow(parent, "Assembly", string.IsNullOrEmpty(location) ? "?" : Path.GetFileName(location), y);
            // Extra 8-unit gap between the header block and the settings below it.
            y += 8f;

            RegistrationRegistry.RegisteredMod registered;
            // A registered mod takes over the page only if it has at least one tab. Registered
            // mods with no tabs fall through to the file and config sources.
            if (RegistrationRegistry.TryGet(info.Metadata.GUID, out registered) && registered.Tabs.Count > 0)
            {
                return RegisteredPage.Build(parent, registered, y);
            }

            string problem;
            // Any problem message is logged whether or not a file was returned. Building then goes
            // on with whatever Find gave back.
            SettingsFile file = SettingsFile.Find(info, out problem);
            if (problem != null)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] " + info.Metadata.GUID + ": " + problem);
            }

            if (file != null)
            {
                return DeclarativePage.Build(parent, info, file, y);
            }

            // Last source: the entries in the live instance's ConfigFile.
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> entries = ReadEntries(info);
            if (entries.Count == 0)
            {
                // ReadEntries returns an empty list when there is no instance, no config, an error
                // while reading, or no entries. Only a missing instance gets its own message;
                // every other case shows the second text.
                string reason = info.Instance == null
                    ? "Settings unavailable: the plugin has no live instance."
                    : "This mod registered no setting in its config file.";
                UiFactory.Label(parent, reason, 0f, y, PageWidth, 16, false, UiFactory.MutedColor);
                return y + RowHeight;
            }

            UiFactory.Label(parent, "Settings (" + entries.Count + ")", 0f, y, PageWidth, 18, true, UiFactory.TextColor);
            y += SectionHeight;

            // Starts as null so the first entry always gets a heading, even an empty section,
            // because string.Equals of "" and null is false.
            string currentSection = null;
            for (int i = 0; i < entries.Count; i++)
            {
                KeyValuePair<ConfigDefinition, ConfigEntryBase> pair = entries[i];
                // A null section is treated like an empty one and headed "(no section)".
                string section = pair.Key.Section ?? string.Empty;
                if (!string.Equals(section, currentSection, StringComparison.Ordinal))
                {
                    currentSection = section;
                    UiFactory.Label(parent, currentSection.Length == 0 ? "(no section)" : currentSection,
                        0f, y, PageWidth, 16, true, UiFactory.TextColor);
                    y += 24f;
                }

                // Each entry row is labelled with its key alone, since its section already appears
                // as a heading above it.
                y = EntryRow(parent, pair.Key.Key, pair.Value, y);
            }

            return y;
        }

        /// <summary>
        /// Copies the non-null entries of the live ConfigFile and sorts them by section, then key.
        /// The list is empty when the plugin has no instance or no Config.
        /// </summary>
        internal static List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> ReadEntries(PluginInfo info)
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> entries =
                new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>();

            ConfigFile config = info.Instance == null ? null : info.Instance.Config;
            if (config == null)
            {
                return entries;
            }

            try
            {
                // Enumerating a ConfigFile yields its definition/entry pairs.
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in config)
                {
                    if (pair.Value != null)
                    {
                        entries.Add(pair);
                    }
                }
            }
            catch (Exception exception)
            {
                DSP_Mod_Settings_Plugin.Log.LogError("[ModSettings] could not read the config of "
                    + info.Metadata.GUID + ": " + exception);
                // Returns the entries read before the failure, unsorted.
                return entries;
            }

            entries.Sort(CompareEntries);
            return entries;
        }

        /// <summary>
        /// Orders pairs case-insensitively, by section and then by key. For example,
        /// ("audio","Volume") sorts before ("General","Enabled"), and within one section "alpha"
        /// sorts before "Beta". A null section sorts before any named one.
        /// </summary>
        private static int CompareEntries(KeyValuePair<ConfigDefinition, ConfigEntryBase> left,
            KeyValuePair<ConfigDefinition, ConfigEntryBase> right)
        {
            int section = string.Compare(left.Key.Section, right.Key.Section, StringComparison.OrdinalIgnoreCase);
            if (section != 0)
            {
                return section;
            }

            return string.Compare(left.Key.Key, right.Key.Key, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Draws one header line: a muted caption 120 wide at x 0, and the value at x 130, 630
        /// wide. A null value is drawn as empty text.
        /// </summary>
        private static float InfoRow(RectTransform parent, string label, string value, float y)
        {
            UiFactory.Label(parent, label, 0f, y, 120f, 15, false, UiFactory.MutedColor);
            UiFactory.Label(parent, value ?? string.Empty, 130f, y, 630f, 15, false, UiFactory.TextColor);
            return y + RowHeight;
        }

        // ------------------------------------------------------------- widgets

        internal static float EntryRow(RectTransform parent, string key, ConfigEntryBase entry, float y,
            EntryHints hints = null)
        {
            // Branches are tried in order, and the first match wins: KeyCode, KeyboardShortcut,
            // bool, id-like keys, numbers (declared range, then hint range, then plain field),
            // options (the entry's own, then hint options), string key hints, and finally free
            // text.
            Type type = entry.SettingType;

            if (type == typeof(KeyCode))
            {
                return CaptureRow(parent, key, entry, y, false);
            }

            if (type == typeof(KeyboardShortcut))
            {
                return CaptureRow(parent, key, entry, y, true);
            }

            if (type == typeof(bool))
            {
                return BoolRow(parent, key, entry, y);
            }

            // This test comes before the range test. A numeric entry whose key looks like an id
            // therefore gets the item picker, even if it declares a range.
            if ((IsNumeric(type) || type == typeof(string)) && UiFactory.LooksLikeId(key))
            {
                return IdRow(parent, key, entry, y);
            }

            if (IsNumeric(type))
            {
                float min;
                float max;
                // A range declared by the entry itself wins over one from hints.
                if (TryGetRange(entry, out min, out max))
                {
                    return RangedRow(parent, key, entry, min, max, y);
                }

                if (hints != null && hints.HasRange)
                {
                    return RangedRow(parent, key, entry, hints.Min, hints.Max, y);
                }

                return NumberRow(parent, key, entry, y);
            }

            // Hint options are strings and are used only when the entry offers no options of its
            // own. Write later converts the chosen string to the setting type.
            List<object> options = GetOptions(entry);
            if (options.Count == 0 && hints != null && hints.Options != null && hints.Options.Length > 0)
            {
                for (int i = 0; i < hints.Options.Length; i++)
                {
                    options.Add(hints.Options[i]);
                }
            }

            if (options.Count > 0)
            {
                return OptionsRow(parent, key, entry, options, y);
            }

            // Key hints apply only to string entries that have no options. Any other hint type
            // falls through to a text row.
            if (type == typeof(string) && hints != null)
            {
                if (string.Equals(hints.Type, "key", StringComparison.OrdinalIgnoreCase))
                {
                    return StringKeyRow(parent, key, entry, y, false);
                }

                if (string.Equals(hints.Type, "keycombination", StringComparison.OrdinalIgnoreCase))
                {
                    return StringKeyRow(parent, key, entry, y, true);
                }
            }
            return TextRow(parent, key, entry, y);
        }

        /// <summary>
        /// Shows each option's ToString in a combo box. Picking an index writes the original option
        /// object, not its text. The preselected index is matched by display text and is -1 when
        /// the current value is not listed. If Dropdown returns null, the row is rebuilt as a
        /// click-to-cycle button.
        /// </summary>
        private static float OptionsRow(Transform parent, string key, ConfigEntryBase entry, List<object> options, float y)
        {
            string[] items = new string[options.Count];
            for (int i = 0; i < options.Count; i++)
            {
                items[i] = ToDisplay(options[i]);
            }

            int current = IndexOf(options, entry.BoxedValue);
            UIComboBox dropdown = UiFactory.Dropdown(parent, ControlX, y, UiFactory.DropdownWidth, RowHeight, items, current,
                delegate (int index) { if (index >= 0 && index < options.Count) Write(entry, options[index]); });

            if (dropdown == null)
            {
                return CycleRow(parent, key, entry, options, y);
            }

            // The label is added only on this path, because CycleRow draws its own.
            UiFactory.Label(parent, key, 16f, y + 5f, LabelWidth, 15, false, UiFactory.MutedColor);
            return y + RowHeight;
        }

        private static float BoolRow(Transform parent, string key, ConfigEntryBase entry, float y)
        {
            UiFactory.Label(parent, key, 16f, y + 7f, LabelWidth, 15, false, UiFactory.MutedColor);
            // A value that is not a boxed bool shows as unchecked.
            bool current = entry.BoxedValue is bool && (bool)entry.BoxedValue;
            UiFactory.CheckBox(parent, ControlX, y, current, delegate(bool value) { Write(entry, value); });
            return y + SliderRowHeight;
        }

        // Picker for an entry that holds an item id, or a list of them.
        private static float IdRow(Transform parent, string key, ConfigEntryBase entry, float y)
        {
            UiFactory.Label(parent, key, 16f, y + 4f, LabelWidth, 15, false, UiFactory.MutedColor);

            // List mode is only for string entries whose key reads as plural or whose value
            // already holds separators. Numeric entries always pick a single id; for example,
            // "Supported" = "2000,2001" is a list.
            bool list = entry.SettingType == typeof(string)
                && (UiFactory.IsPluralId(key) || ValueIsIdList(entry.BoxedValue));
            string caption;
            int id;
            if (list)
            {
                caption = IdListCaption(entry.BoxedValue);
            }
            else if (UiFactory.TryGetItemId(entry.BoxedValue, out id))
            {
                caption = UiFactory.ItemName(id);
            }
            else
            {
                // Fallback caption for a value that TryGetItemId cannot read, such as text that is
                // not an id.
                caption = entry.BoxedValue == null ? "None" : entry.BoxedValue.ToString();
            }

            Button button = UiFactory.Button(parent, caption, ControlX, y + 2f, TextFieldWidth, 26f, null, false);
            // Without a button the row keeps only its label, but still takes its height.
            if (button == null)
            {
                return y + RowHeight;
            }

            // Kept so that the pick callback can rewrite the caption after storing a value.
            Text captionText = button.GetComponentInChildren<Text>();
            button.onClick.AddListener(delegate
            {
                // The seed is read from the stored value at click time, not when the row was
                // built, so reopening the window shows earlier picks. In single mode, an id of 0
                // or below, or one that cannot be read, gives an empty seed.
                int[] seed;
                if (list)
                {
                    seed = ParseIds(entry.BoxedValue);
                }
                else
                {
                    int single;
                    seed = UiFactory.TryGetItemId(entry.BoxedValue, out single) && single > 0
                        ? new int[] { single } : new int[0];
                }

                // In list mode the picked ids are stored comma-joined, and an empty pick stores
                // "". In single mode the first pick is stored, or 0 if nothing was picked; for a
                // string entry, Write converts that int to text.
                ItemListWindow.Open(parent, list, seed, delegate(int[] picked)
                {
                    if (list)
                    {
                        Write(entry, JoinIds(picked));
                        if (captionText != null)
                        {
                            // The caption is rebuilt from the stored value, so it shows what the
                            // entry actually holds.
                            captionText.text = IdListCaption(entry.BoxedValue);
                        }
                    }
                    else
                    {
                        int chosen = picked != null && picked.Length > 0 ? picked[0] : 0;
                        Write(entry, chosen);
                        int readBack;
                        // The caption changes only if the stored value reads back as an item id;
                        // otherwise it keeps its old text.
                        if (UiFactory.TryGetItemId(entry.BoxedValue, out readBack) && captionText != null)
                        {
                            captionText.text = UiFactory.ItemName(readBack);
                        }
                    }
                });
            });

            return y + RowHeight;
        }

        // A string value is treated as an id list when it actually holds one, even if the key
        // name doesn't say plural ("Supported" = "2000,2001").
        private static bool ValueIsIdList(object value)
        {
            // Only ',', ';' and '|' count here. "2000 2001" is not a list unless the key is
            // plural, though SplitIds would split it.
            string text = value as string;
            return !string.IsNullOrEmpty(text) && (text.IndexOf(',') >= 0 || text.IndexOf(';') >= 0
                || text.IndexOf('|') >= 0);
        }

        /// <summary>
        /// Splits on ',', ';', '|' and space and drops empty pieces. For example, "2000, ;2001|"
        /// gives ["2000","2001"]. The Trim removes other whitespace, such as tabs, that the split
        /// keeps.
        /// </summary>
        private static List<string> SplitIds(string text)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return list;
            }

            string[] parts = text.Split(new char[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string piece = parts[i].Trim();
                if (piece.Length > 0)
                {
                    list.Add(piece);
                }
            }
            return list;
        }

        /// <summary>
        /// Caption for a list value, for example "2000,2001" gives "2 id(s): 2000,2001". The count
        /// includes tokens that are not numbers, and a preview over 32 characters is cut and gets
        /// "...". An empty value invites the user to add an item.
        /// </summary>
        private static string IdListCaption(object value)
        {
            string text = value as string;
            if (string.IsNullOrEmpty(text))
            {
                return "Add item...";
            }

            string trimmed = text.Trim();
            if (trimmed.Length > 32)
            {
                trimmed = trimmed.Substring(0, 32) + "...";
            }
            return SplitIds(text).Count + " id(s): " + trimmed;
        }

        /// <summary>
        /// Keeps only tokens that parse as positive ints, in order, duplicates included. For
        /// example, "2000,abc,-5,2001" gives [2000, 2001].
        /// </summary>
        private static int[] ParseIds(object value)
        {
            List<string> parts = SplitIds(value as string);
            List<int> ids = new List<int>();
            for (int i = 0; i < parts.Count; i++)
            {
                int id;
                if (int.TryParse(parts[i], out id) && id > 0)
                {
                    ids.Add(id);
                }
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Joins with commas in invariant culture, whatever separator the value used before. Null
        /// or empty gives "".
        /// </summary>
        private static string JoinIds(int[] ids)
        {
            if (ids == null || ids.Length == 0)
            {
                return string.Empty;
            }

            string[] parts = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                parts[i] = ids[i].ToString(CultureInfo.InvariantCulture);
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// Key capture for KeyCode and KeyboardShortcut entries. Clicking arms a
        /// KeyCaptureBehaviour with a store callback, a caption provider, the combination flag and
        /// the button's text. A single key is written as captured, including KeyCode.None, while
        /// the shortcut path drops None in WriteShortcut.
        /// </summary>
        private static float CaptureRow(Transform parent, string key, ConfigEntryBase entry, float y, bool combination)
        {
            UiFactory.Label(parent, key, 16f, y + 5f, LabelWidth, 15, false, UiFactory.MutedColor);

            Button button = UiFactory.Button(parent, KeyDisplay(entry), ControlX, y + 2f, ControlWidth, 26f, null, false);
            if (button == null)
            {
                return y + RowHeight;
            }

            Text caption = button.GetComponentInChildren<Text>();
            // One capture component per button, added once when the row is built.
            KeyCaptureBehaviour capture = button.gameObject.AddComponent<KeyCaptureBehaviour>();

            button.onClick.AddListener(delegate
            {
                capture.Arm(delegate(KeyCode main, bool ctrl, bool alt, bool shift)
                {
                    if (combination)
                    {
                        WriteShortcut(entry, main, ctrl, alt, shift);
                    }
                    else
                    {
                        Write(entry, main);
                    }
                }, delegate { return KeyDisplay(entry); }, combination, caption);
            });

            return y + RowHeight;
        }

        /// <summary>
        /// Caption for a key value. A null entry, a null value or empty text all show "Not set".
        /// </summary>
        private static string KeyDisplay(ConfigEntryBase entry)
        {
            if (entry == null)
            {
                return "Not set";
            }

            object value = entry.BoxedValue;
            if (value == null)
            {
                return "Not set";
            }

            string text = value.ToString();
            return string.IsNullOrEmpty(text) ? "Not set" : text;
        }

        /// <summary>
        /// Key capture for string entries hinted as "key" or "keycombination". The value is stored
        /// as text: the KeyCode name, or the encoding from KeyCaptureBehaviour.Combination. Unlike
        /// CaptureRow, a captured KeyCode.None is ignored and nothing is written.
        /// </summary>
        private static float StringKeyRow(Transform parent, string key, ConfigEntryBase entry, float y, bool combination)
        {
            UiFactory.Label(parent, key, 16f, y + 5f, LabelWidth, 15, false, UiFactory.MutedColor);

            Button button = UiFactory.Button(parent, KeyDisplay(entry), ControlX, y + 2f, ControlWidth, 26f, null, false);
            if (button == null)
            {
                return y + RowHeight;
            }

            Text caption = button.GetComponentInChildren<Text>();
            KeyCaptureBehaviour capture = button.gameObject.AddComponent<KeyCaptureBehaviour>();

            button.onClick.AddListener(delegate
            {
                capture.Arm(delegate(KeyCode main, bool ctrl, bool alt, bool shift)
                {
                    if (main == KeyCode.None)
                    {
                        return;
                    }

                    string encoded = combination
                        ? KeyCaptureBehaviour.Combination(main, ctrl, alt, shift)
                        : main.ToString();
                    Write(entry, encoded);
                }, delegate { return KeyDisplay(entry); }, combination, caption);
            });

            return y + RowHeight;
        }

        /// <summary>
        /// Maps each held modifier to its left-hand key, in the order ctrl, alt, shift. For
        /// example, Ctrl+Shift+F stores KeyboardShortcut(F, LeftControl, LeftShift). KeyCode.None
        /// stores nothing.
        /// </summary>
        private static void WriteShortcut(ConfigEntryBase entry, KeyCode main, bool ctrl, bool alt, bool shift)
        {
            if (main == KeyCode.None)
            {
                return;
            }

            List<KeyCode> modifiers = new List<KeyCode>();
            if (ctrl) modifiers.Add(KeyCode.LeftControl);
            if (alt) modifiers.Add(KeyCode.LeftAlt);
            if (shift) modifiers.Add(KeyCode.LeftShift);

            Write(entry, new KeyboardShortcut(main, modifiers.ToArray()));
        }

        // A number the mod told us how to use: slider and field stay in step.
        private static float RangedRow(Transform parent, string key, ConfigEntryBase entry,
            float min, float max, float y)
        {
            // A degenerate range is widened so the slider has a span. For example, min 5 and max 5
            // give 5..6, and min 10 and max 2 give 10..11.
            if (max <= min)
            {
                max = min + 1f;
            }

            // The widgets start at the clamped value, but nothing is written until the user
            // changes something.
            float current = ToSingle(entry.BoxedValue);
            float clamped = current < min ? min : (current > max ? max : current);

            UiFactory.Label(parent, key, 16f, y + 9f, LabelWidth, 15, false, UiFactory.MutedColor);

            Slider slider = UiFactory.Slider(parent, "slider", ControlX, y + 9f, ControlWidth, 20f, null);
            slider.wholeNumbers = IsIntegral(entry.SettingType);
            slider.minValue = min;
            slider.maxValue = max;
            // Set before the listeners are attached, so this first value writes nothing.
            slider.value = clamped;

            InputField field = UiFactory.NumericField(parent, "input", ControlX + ControlWidth + 12f, y + 5f,
                FieldWidth, SectionHeight, clamped, null);


            slider.onValueChanged.AddListener(delegate(float raw)
            {
                if (_syncing)
                {
                    return;
                }

                // The field then shows what was actually stored, after clamping and any integer
                // conversion.
                float written = WriteNumber(entry, raw, min, max);
                ShowNumber(field, written);
            });

            // For example, with range 0..10, typing "15" stores 10 and sets both the field and the
            // slider to 10. Text that does not parse is logged, and the field goes back to the
            // stored value.
            field.onEndEdit.AddListener(delegate(string text)
            {
                if (_syncing)
                {
                    return;
                }

                double parsed;
                if (!TryParse(text, out parsed))
                {
                    DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] rejected " + entry.Definition.Key + ": '" + text + "'");
                    ShowNumber(field, ToSingle(entry.BoxedValue));
                    return;
                }

                // A number that shows as the stored value is no edit: the field rounds it, so
                // writing it back would change the stored value.
                if (FormatNumber((float)parsed) == FormatNumber(ToSingle(entry.BoxedValue)))
                {
                    return;
                }

                float written = WriteNumber(entry, (float)parsed, min, max);
                ShowNumber(field, written);
                // ShowSlider raises _syncing, so this update does not make the slider's own
                // listener write a second time.
                ShowSlider(slider, written);
            });

            return y + SliderRowHeight;
        }

        /// <summary>
        /// A bare numeric field for numbers with no range. The infinite bounds make WriteNumber's
        /// clamping do nothing.
        /// </summary>
        private static float NumberRow(Transform parent, string key, ConfigEntryBase entry, float y)
        {
            UiFactory.Label(parent, key, 16f, y + 4f, LabelWidth, 15, false, UiFactory.MutedColor);

            float current = ToSingle(entry.BoxedValue);
            InputField field = UiFactory.NumericField(parent, "input", ControlX, y + 3f, FieldWidth, SectionHeight, current, null);

            field.onEndEdit.AddListener(delegate(string text)
            {
                if (_syncing)
                {
                    return;
                }

                double parsed;
                if (!TryParse(text, out parsed))
                {
                    DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] rejected " + entry.Definition.Key + ": '" + text + "'");
                    ShowNumber(field, ToSingle(entry.BoxedValue));
                    return;
                }

                // A number that shows as the stored value is no edit: the field rounds it, so
                // writing it back would change the stored value.
                if (FormatNumber((float)parsed) == FormatNumber(ToSingle(entry.BoxedValue)))
                {
                    return;
                }

                float written = WriteNumber(entry, (float)parsed, float.NegativeInfinity, float.PositiveInfinity);
                ShowNumber(field, written);
            });

            return y + RowHeight;
        }

        // Click cycles through the acceptable values; used when the combo box could not be built.
        private static float CycleRow(Transform parent, string key, ConfigEntryBase entry, List<object> options, float y)
        {
            UiFactory.Label(parent, key, 16f, y + 5f, LabelWidth, 15, false, UiFactory.MutedColor);

            Button button = UiFactory.Button(parent, ToDisplay(entry.BoxedValue), ControlX, y + 2f, ControlWidth, 26f, null, false);
            if (button == null)
            {
                return y + RowHeight;
            }

            Text caption = button.GetComponentInChildren<Text>();
            // Each click moves the entry to the next option in the list.
            button.onClick.AddListener(delegate { Advance(entry, options, caption); });

            return y + RowHeight;
        }

        private static void Advance(ConfigEntryBase entry, List<object> options, Text caption)
        {
            if (options == null || options.Count == 0)
            {
                return;
            }

            // A value not found in the list gives -1, so the next option is the first one. From
            // the last index, the modulo wraps back to 0; for example, with 3 options, index 2
            // goes to 0.
            int index = IndexOf(options, entry.BoxedValue);
            object next = options[(index + 1) % options.Count];

            if (!Write(entry, next))
            {
                return;
            }

            // The caption changes only after a successful write, and it reads the stored value
            // back.
            if (caption != null)
            {
                caption.text = ToDisplay(entry.BoxedValue);
            }
        }

        private static int IndexOf(List<object> options, object value)
        {
            // Matches by display text, ignoring case, so an option and a value of different types
            // can still match. The first match wins, and -1 means no match.
            string wanted = ToDisplay(value);
            for (int i = 0; i < options.Count; i++)
            {
                if (string.Equals(ToDisplay(options[i]), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Free-text row. The field shows the single-line, possibly cut form from Serialized.
        /// </summary>
        private static float TextRow(Transform parent, string key, ConfigEntryBase entry, float y)
        {
            UiFactory.Label(parent, key, 16f, y + 4f, LabelWidth, 15, false, UiFactory.MutedColor);

            InputField field = UiFactory.TextField(parent, "input", ControlX, y + 3f, TextFieldWidth, SectionHeight,
                Serialized(entry), null);

            field.onEndEdit.AddListener(delegate(string text)
            {
                if (_syncing)
                {
                    return;
                }

                // Text left as shown is no edit: the shown form may be cut or flattened, so writing
                // it back would replace the stored value.
                if (text == Serialized(entry))
                {
                    return;
                }

                // Captured so that, after the write, a real change can be detected for the restart
                // banner.
                object before = entry.BoxedValue;

                // Writing through the serialized form lets BepInEx type-check the text.
                try
                {
                    entry.SetSerializedValue(text ?? string.Empty);
                }
                catch (Exception exception)
                {
                    DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] rejected " + entry.Definition.Key + ": '" + text + "' (" + exception.Message + ")");
                }

                // The field always goes back to the stored serialized form, whether the text was
                // accepted or rejected. _syncing keeps that update from being treated as a user
                // edit.
                _syncing = true;
                try
                {
                    field.text = Serialized(entry);
                }
                finally
                {
                    _syncing = false;
                }

                if (!object.Equals(before, entry.BoxedValue) && !RestartPolicy.IsLive(entry))
                {
                    OptionTabBuilder.ShowRestartBanner();
                }
            });

            return y + RowHeight;
        }

        // ----------------------------------------------------------------- io

        // Clamps the value, writes it, and returns what was really stored, so the caller can
        // show the truth rather than what the user typed.
        private static float WriteNumber(ConfigEntryBase entry, float raw, float min, float max)
        {
            // For example, raw 12.7 with range 0..100 on an int entry: Write converts 12.7 to 13,
            // and 13 is returned.
            float clamped = raw;
            if (clamped < min) clamped = min;
            if (clamped > max) clamped = max;

            Write(entry, clamped);
            return ToSingle(entry.BoxedValue);
        }

        /// <summary>
        /// Converts the value to the entry's setting type with Convert.ChangeType in invariant
        /// culture, unless it is already of that type or is null. It then assigns the value and
        /// reports success. Any failure, in conversion or in assignment, is logged and returns
        /// false, and the restart banner is skipped.
        /// </summary>
        private static bool Write(ConfigEntryBase entry, object value)
        {
            try
            {
                object coerced = value;
                if (coerced != null && !entry.SettingType.IsInstanceOfType(coerced))
                {
                    coerced = Convert.ChangeType(coerced, entry.SettingType, CultureInfo.InvariantCulture);
                }

                object before = entry.BoxedValue;
                entry.BoxedValue = coerced;

                // BoxedValue is read back after the assignment, so the comparison uses what the
                // entry holds. A write that leaves the value unchanged never shows the banner.
                if (!object.Equals(before, entry.BoxedValue) && !RestartPolicy.IsLive(entry))
                {
                    OptionTabBuilder.ShowRestartBanner();
                }

                return true;
            }
            catch (Exception exception)
            {
                DSP_Mod_Settings_Plugin.Log.LogError("[ModSettings] could not write "
                    + entry.Definition.Section + "/" + entry.Definition.Key + ": " + exception);
                return false;
            }
        }

        /// <summary>
        /// Writes text into a field while _syncing is up. The finally block clears the flag even if
        /// the update throws.
        /// </summary>
        internal static void ShowNumber(InputField field, float value)
        {
            if (field == null)
            {
                return;
            }

            _syncing = true;
            try
            {
                field.text = FormatNumber(value);
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// Same guard as ShowNumber, for a slider whose value is being set from code.
        /// </summary>
        private static void ShowSlider(Slider slider, float value)
        {
            if (slider == null)
            {
                return;
            }

            _syncing = true;
            try
            {
                slider.value = value;
            }
            finally
            {
                _syncing = false;
            }
        }

        // The range the mod itself declared for a numeric entry, via AcceptableValueRange<T>.
        private static bool TryGetRange(ConfigEntryBase entry, out float min, out float max)
        {
            min = 0f;
            max = 0f;

            object acceptable = entry.Description == null ? null : entry.Description.AcceptableValues;
            if (acceptable == null)
            {
                return false;
            }

            // Looks up the properties by name, so any type of bound works, and any
            // acceptable-values object with both properties counts as a range. A value that cannot
            // be converted to float gives false.
            PropertyInfo minProperty = acceptable.GetType().GetProperty("MinValue");
            PropertyInfo maxProperty = acceptable.GetType().GetProperty("MaxValue");
            if (minProperty == null || maxProperty == null)
            {
                return false;
            }

            try
            {
                min = ToSingle(minProperty.GetValue(acceptable, null));
                max = ToSingle(maxProperty.GetValue(acceptable, null));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Enum types yield every declared value. Otherwise the options come from an
        /// AcceptableValues property, or from the acceptable-values object itself if it is
        /// enumerable. An object with neither yields none.
        /// </summary>
        private static List<object> GetOptions(ConfigEntryBase entry)
        {
            List<object> options = new List<object>();
            Type type = entry.SettingType;

            if (type.IsEnum)
            {
                foreach (object value in Enum.GetValues(type))
                {
                    options.Add(value);
                }
                return options;
            }

            object acceptable = entry.Description == null ? null : entry.Description.AcceptableValues;
            if (acceptable == null)
            {
                return options;
            }

            PropertyInfo property = acceptable.GetType().GetProperty("AcceptableValues");
            if (property != null)
            {
                IEnumerable list = property.GetValue(acceptable, null) as IEnumerable;
                if (list != null)
                {
                    foreach (object value in list)
                    {
                        options.Add(value);
                    }
                }
                // Returns here even when the property's value is null or not enumerable, which
                // gives an empty list.
                return options;
            }

            IEnumerable enumerableItself = acceptable as IEnumerable;
            if (enumerableItself != null)
            {
                foreach (object value in enumerableItself)
                {
                    options.Add(value);
                }
            }

            return options;
        }

        private static bool IsNumeric(Type type)
        {
            // Covers the eleven numeric type codes; char, bool, string and enums are not counted.
            if (type.IsEnum) return false;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Integer type codes only. Decimal is numeric but not integral, so its slider is not
        /// snapped to whole numbers.
        /// </summary>
        private static bool IsIntegral(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Tries the current culture first, then again with commas replaced by dots in invariant
        /// culture. For example, "1,5" fails under en-US, since thousands separators are not
        /// allowed, and then parses as 1.5. Blank or whitespace text fails.
        /// </summary>
        internal static bool TryParse(string text, out double value)
        {
            value = 0d;
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return false;
            }

            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return true;
            }

            return double.TryParse(trimmed.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Converts in invariant culture. A null value gives 0; text that is not a number throws.
        /// </summary>
        private static float ToSingle(object value)
        {
            return Convert.ToSingle(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Up to three decimals, no trailing zeros, with a dot as the separator. For example, 4
        /// gives "4", 2.5 gives "2.5" and 1/3 gives "0.333".
        /// </summary>
        internal static string FormatNumber(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null shows as "null", so IndexOf can match it against an option that displays as "null".
        /// </summary>
        private static string ToDisplay(object value)
        {
            return value == null ? "null" : value.ToString();
        }

        /// <summary>
        /// Gets the value's text for a single-line field. It falls back to ToString if
        /// serialization throws, turns line breaks into spaces, and cuts anything over
        /// MaxValueChars, so a 200-character value shows 160 characters plus "...".
        /// </summary>
        private static string Serialized(ConfigEntryBase entry)
        {
            string text;
            try
            {
                text = entry.GetSerializedValue();
            }
            catch (Exception)
            {
                object value = entry.BoxedValue;
                text = value == null ? "null" : value.ToString();
            }

            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (text.Length > MaxValueChars)
            {
                text = text.Substring(0, MaxValueChars) + "...";
            }

            return text;
        }

        // Optional hints for an entry: the value type (key, keycombination), the authorized
        // values or a range.
        internal sealed class EntryHints
        {
            /// <summary>
            /// Compared, ignoring case, with "key" and "keycombination"; this only matters for
            /// string entries.
            /// </summary>
            internal string Type;
            /// <summary>
            /// Used only when the entry itself offers no options.
            /// </summary>
            internal string[] Options;
            /// <summary>
            /// Gates Min and Max. A range declared by the entry still wins over these.
            /// </summary>
            internal bool HasRange;
            internal float Min;
            internal float Max;
        }
    }
}
