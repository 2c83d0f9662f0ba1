/*
 * Builds a settings page for one BepInEx plugin inside a parent RectTransform, stacking rows top
 * to bottom with a running y offset that each row helper takes and returns advanced. Build writes
 * a title and identity rows, then hands off to RegisteredPage when the registry holds tabs for the
 * plugin's GUID. Otherwise it snapshots the plugin's live ConfigFile, sorts it by section then
 * key, and emits a section header plus one row per entry, with EntryRow choosing the control from
 * the entry's SettingType and key. Every control writes back through Write, which converts the
 * value to the setting type before assigning BoxedValue. The static _syncing flag is shared by all
 * rows, so listeners ignore text and slider changes the code makes itself.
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
    /// <summary>
    /// Page body for a mod with no registered tabs: identity rows plus one auto generated row per
    /// config entry, dispatched on the stored type.
    /// </summary>
    internal static class InstalledModsPage
    {
        internal const float PageWidth = 760f;
        private const float TitleHeight = 36f;
        internal const float RowHeight = 30f;
        internal const float SliderRowHeight = 40f;
        private const float SectionHeight = 28f;
        internal const float LabelWidth = 250f;
        internal const float ControlX = 264f;
        internal const float ControlWidth = 210f;
        internal const float FieldWidth = 96f;
        internal const float TextFieldWidth = 320f;
        /// <summary>
        /// Cap on the characters Serialized keeps before appending "...", so a shown value is at
        /// most 163 characters long.
        /// </summary>
        private const int MaxValueChars = 160;

        /// <summary>
        /// True only while this class assigns a field's text or a slider's value itself. The
        /// onEndEdit and onValueChanged listeners return early while it is set, so a refresh is
        /// never written back as a user edit. Every set is paired with a reset in a finally block,
        /// so a throwing assignment cannot leave it stuck on.
        /// </summary>
        private static bool _syncing;

        /// <summary>
        /// Populates <paramref name="parent"/> and returns its height. An empty result is still a
        /// valid page, so a mod is never refused merely because there is nothing to show.
        /// </summary>
        public static float Build(RectTransform parent, PluginInfo info)
        {
            // Missing input yields a page of height zero rather than an exception.
            if (parent == null || info == null || info.Metadata == null)
            {
                return 0f;
            }

            // y is the top offset of the next free row. Each helper draws at y and returns the
            // offset below what it drew.
            float y = 0f;
            UiFactory.Label(parent, info.Metadata.Name, 0f, y, PageWidth, 20,
                true, UiFactory.TextColor);
            // Worked layout: the title sits at 0 and the identity rows at 36, 66 and 96, and the 8
            // unit gap then gives 134 for whatever follows.
            y += TitleHeight;

            y = InfoRow(parent, "GUID", info.Metadata.GUID, y);
            y = InfoRow(parent, "Version",
                info.Metadata.Version != null ? info.Metadata.Version.ToString() : "?", y);
            // An empty or null location shows as "?"; otherwise only the file name is shown, not
            // the full path.
            string location = info.Location;
            y = InfoRow(parent, "Assembly",
                string.IsNullOrEmpty(location) ? "?" : Path.GetFileName(location), y);
            y += 8f;

            RegistrationRegistry.RegisteredMod registered;
            // Registered tabs take precedence over the generated page, which continues below the
            // identity rows. A mod registered with zero tabs falls through to the generated rows.
            if (RegistrationRegistry.TryGet(info.Metadata.GUID, out registered) && registered.Tabs.Count > 0)
            {
                return RegisteredPage.Build(parent, registered, y);
            }

            // An empty list means either no live instance or config, or a config with nothing
            // readable.
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> entries = ReadEntries(info);
            if (entries.Count == 0)
            {
                string reason = info.Instance == null
                    ? "Settings unavailable: the plugin has no live instance."
                    : "This mod registered no setting in its config file.";
                UiFactory.Label(parent, reason, 0f, y, PageWidth, 16, false, UiFactory.MutedColor);
                // One row height is reserved for the message so the caller's layout still
                // advances.
                return y + RowHeight;
            }

            UiFactory.Label(parent, "Settings (" + entries.Count + ")", 0f, y, PageWidth, 18,
                true, UiFactory.TextColor);
            y += SectionHeight;
            // Starting from null means the first entry always gets a header, even when its section
            // is the empty string, because the empty string does not equal null.
            string section = null;
            for (int i = 0; i < entries.Count; i++)
            {
                KeyValuePair<ConfigDefinition, ConfigEntryBase> pair = entries[i];
                string current = pair.Key.Section ?? string.Empty;
                // Headers change on an exact match, while sorting ignores case, so sections
                // differing only in case end up adjacent but still get separate headers.
                if (!string.Equals(current, section, StringComparison.Ordinal))
                {
                    section = current;
                    UiFactory.Label(parent, section.Length == 0 ? "(no section)" : section, 0f, y,
                        PageWidth, 16, true, UiFactory.TextColor);
                    // Section headers take a fixed 24 units instead of a full row height.
                    y += 24f;
                }

                y = EntryRow(parent, pair.Key.Key, pair.Value, y);
            }

            return y;
        }

        // ------------------------------------------------------------ snapshot

        private static List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> ReadEntries(PluginInfo info)
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> result =
                new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>();
            // A plugin without an instance has no config to enumerate, so an empty list is
            // returned.
            ConfigFile config = info.Instance == null ? null : info.Instance.Config;
            if (config == null)
            {
                return result;
            }

            // A failure while reading is logged and the entries read so far are shown unsorted.
            try
            {
                // ConfigFile enumerates as definition and entry pairs, which is the element type
                // collected here.
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in config)
                {
                    // Orphaned definitions carry no entry to render or to write back.
                    if (pair.Value != null)
                    {
                        result.Add(pair);
                    }
                }
            }
            catch (Exception ex)
            {
                DSP_Mod_Settings_Plugin.Log.LogError("[ModSettings] could not read the config of "
                    + info.Metadata.GUID + ": " + ex);
                return result;
            }

            // Sorting groups each section's entries together, which the header logic in Build
            // depends on to print each section once.
            result.Sort(CompareEntries);
            return result;
        }

        private static int CompareEntries(KeyValuePair<ConfigDefinition, ConfigEntryBase> a,
            KeyValuePair<ConfigDefinition, ConfigEntryBase> b)
        {
            // OrdinalIgnoreCase ordering; a null section sorts before any non-null one. Ties on
            // section fall through to the key.
            int bySection = string.Compare(a.Key.Section, b.Key.Section, StringComparison.OrdinalIgnoreCase);
            if (bySection != 0)
            {
                return bySection;
            }

            return string.Compare(a.Key.Key, b.Key.Key, StringComparison.OrdinalIgnoreCase);
        }

        // ------------------------------------------------------------ rows

        private static float InfoRow(RectTransform parent, string label, string value, float y)
        {
            // The label column is 120 wide at x 0, and the value starts at 130 and spans 630, so
            // the row fills exactly the 760 unit page width.
            UiFactory.Label(parent, label, 0f, y, 120f, 15, false, UiFactory.MutedColor);
            UiFactory.Label(parent, value ?? string.Empty, 130f, y, 630f, 15,
                false, UiFactory.TextColor);
            return y + RowHeight;
        }

        private static float EntryRow(RectTransform parent, string key, ConfigEntryBase entry, float y)
        {
            // The checks run in a fixed order and the first match wins. Reordering them changes
            // which control an entry gets, for example an id-named number would otherwise get a
            // slider.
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

            // An entry whose key looks like a game item id gets the item picker instead of a free
            // text box, so nobody has to memorise or look up an id.
            if ((IsNumeric(type) || type == typeof(string)) && UiFactory.LooksLikeId(key))
            {
                return IdRow(parent, key, entry, y);
            }

            // Numeric types are handled before option lists.
            if (IsNumeric(type))
            {
                float min;
                float max;
                // A numeric entry whose acceptable values are a list rather than a range has no
                // MinValue or MaxValue, so it gets a plain number box.
                if (TryGetRange(entry, out min, out max))
                {
                    return RangedRow(parent, key, entry, min, max, y);
                }

                return NumberRow(parent, key, entry, y);
            }

            // Anything not matched so far, strings included, gets a dropdown if it exposes options
            // and a free text field otherwise.
            List<object> options = GetOptions(entry);
            if (options.Count > 0)
            {
                return OptionsRow(parent, key, entry, options, y);
            }

            return TextRow(parent, key, entry, y);
        }

        // ------------------------------------------------------------ controls

        /// <summary>
        /// A bounded, enumerable value is one dropdown: open it, click the option. Falls back to
        /// stepping through the options when the dropdown cannot be created.
        /// </summary>
        private static float OptionsRow(Transform parent, string key, ConfigEntryBase entry,
            List<object> options, float y)
        {
            // Captions use ToDisplay, so a null option appears as "null" and matches a null stored
            // value in IndexOf.
            string[] captions = new string[options.Count];
            for (int i = 0; i < options.Count; i++)
            {
                captions[i] = ToDisplay(options[i]);
            }

            // The current value is located by display text, so -1 is passed on when the stored
            // value is not among the options.
            int current = IndexOf(options, entry.BoxedValue);
            UIComboBox box = UiFactory.Dropdown(parent, ControlX, y, UiFactory.DropdownWidth, RowHeight, captions,
                current, delegate (int index)
                {
                    // Only indexes inside the captured options list are written; anything else
                    // from the callback is ignored.
                    if (index >= 0 && index < options.Count)
                    {
                        Write(entry, options[index]);
                    }
                });
            if (box == null)
            {
                // The fallback draws its own label, which is why this label is created only after
                // the dropdown exists: otherwise the key would appear twice.
                return CycleRow(parent, key, entry, options, y);
            }

            UiFactory.Label(parent, key, 16f, y + 5f, LabelWidth, 15, false, UiFactory.MutedColor);
            return y + RowHeight;
        }
        private static float BoolRow(Transform parent, string key, ConfigEntryBase entry, float y)
        {
            UiFactory.Label(parent, key, 16f, y + 7f, LabelWidth, 15, false, UiFactory.MutedColor);

            // A null or non-bool boxed value starts unchecked.
            bool initial = entry.BoxedValue is bool && (bool)entry.BoxedValue;
            UiFactory.CheckBox(parent, ControlX, y, initial, delegate (bool value)
            {
                Write(entry, value);
            });

            // The checkbox row reserves ten units more than a standard row.
            return y + RowHeight + 10f;
        }

        /// <summary>
        /// A setting named as an item id is filled in through the item picker window.
        /// </summary>
        private static float IdRow(Transform parent, string key, ConfigEntryBase entry, float y)
        {
            UiFactory.Label(parent, key, 16f, y + 4f, LabelWidth, 15, false, UiFactory.MutedColor);

            // A plural id, or a string already holding an id list, is edited as a list.
            bool list = entry.SettingType == typeof(string)
                && (UiFactory.IsPluralId(key) || ValueIsIdList(entry.BoxedValue));
            string initial;
            int itemId;
            if (list)
            {
                initial = IdListCaption(entry.BoxedValue);
            }
            else if (UiFactory.TryGetItemId(entry.BoxedValue, out itemId))
            {
                initial = UiFactory.ItemName(itemId);
            }
            else
            {
                // A value that does not yield an item id is shown raw, with "None" for null.
                initial = entry.BoxedValue == null ? "None" : entry.BoxedValue.ToString();
            }

            Button open = UiFactory.Button(parent, initial, ControlX, y + 2f, TextFieldWidth, 26f);
            if (open == null)
            {
                // Without a button the row keeps only its label and height, with nothing to click.
                return y + RowHeight;
            }

            // The caption is looked up once and reused by the pick callback to relabel the button;
            // it may be null, and each update checks for that.
            Text caption = open.GetComponentInChildren<Text>();
            open.onClick.AddListener(delegate ()
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] id field clicked: " + key
                    + (list ? " (list)" : string.Empty));
                // The selection is re-read from the entry at click time, not at build time, so a
                // change made since the row was built is what the picker opens with.
                int[] current;
                if (list)
                {
                    current = ParseIds(entry.BoxedValue);
                }
                else
                {
                    int one;
                    // Only a positive single id preselects anything; zero or an unreadable value
                    // opens with an empty selection.
                    current = UiFactory.TryGetItemId(entry.BoxedValue, out one) && one > 0
                        ? new[] { one } : new int[0];
                }

                ItemListWindow.Open(parent, list, current, delegate (int[] picked)
                {
                    if (list)
                    {
                        // Picked ids are stored as one comma separated string; an empty pick
                        // writes the empty string, and the caption then reads "Add item...".
                        Write(entry, JoinIds(picked));
                        if (caption != null)
                        {
                            caption.text = IdListCaption(entry.BoxedValue);
                        }
                    }
                    else
                    {
                        // An empty pick in single mode writes 0. Write converts the int to the
                        // entry's own type, and the caption is refreshed only if the stored result
                        // still reads as an item id.
                        int value = picked != null && picked.Length > 0 ? picked[0] : 0;
                        Write(entry, value);
                        int written;
                        if (UiFactory.TryGetItemId(entry.BoxedValue, out written) && caption != null)
                        {
                            caption.text = UiFactory.ItemName(written);
                        }
                    }
                });
            });

            return y + RowHeight;
        }

        /// <summary>
        /// True when a string value is in an item id list form: any of , ; or | inside it.
        /// </summary>
        private static bool ValueIsIdList(object value)
        {
            string text = value as string;
            // A space is not treated as a list marker here, although SplitIds does split on it, so
            // "101 102" is not detected as a list by its value alone.
            return !string.IsNullOrEmpty(text) &&
                (text.IndexOf(',') >= 0 || text.IndexOf(';') >= 0 || text.IndexOf('|') >= 0);
        }

        /// <summary>Ids in the order written, separators simply discarded, blanks omitted.</summary>
        private static List<string> SplitIds(string text)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }

            // Example: "1001, 1002;;1003|" gives ["1001", "1002", "1003"]; empty pieces from
            // doubled or trailing separators are dropped by the split, and the trim handles other
            // whitespace.
            string[] parts = text.Split(new[] { ',', ';', '|', ' ' },
                StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                if (part.Length > 0)
                {
                    result.Add(part);
                }
            }

            return result;
        }

        private static string IdListCaption(object value)
        {
            string text = value as string;
            if (string.IsNullOrEmpty(text))
            {
                return "Add item...";
            }

            // Example: "1001,1002,1003" gives "3 id(s): 1001,1002,1003". Text longer than 32
            // characters is cut for display, but the count still comes from the full string.
            string shown = text.Trim();
            if (shown.Length > 32)
            {
                shown = shown.Substring(0, 32) + "...";
            }

            return SplitIds(text).Count + " id(s): " + shown;
        }

        private static int[] ParseIds(object value)
        {
            List<string> pieces = SplitIds(value as string);
            List<int> ids = new List<int>();
            for (int i = 0; i < pieces.Count; i++)
            {
                int number;
                // Pieces that are not integers, or are zero or negative, are dropped silently:
                // "5,abc,-2,7" gives [5, 7].
                if (int.TryParse(pieces[i], out number) && number > 0)
                {
                    ids.Add(number);
                }
            }

            return ids.ToArray();
        }

        /// <summary>One comma separated line.</summary>
        private static string JoinIds(int[] ids)
        {
            // Null and empty both yield the empty string, which IdListCaption shows as "Add
            // item...".
            if (ids == null || ids.Length == 0)
            {
                return string.Empty;
            }

            string[] pieces = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                // Invariant formatting keeps the stored text plain digits that ParseIds reads back
                // regardless of the player's culture.
                pieces[i] = ids[i].ToString(CultureInfo.InvariantCulture);
            }

            return string.Join(",", pieces);
        }
        /// <summary>
        /// A plain KeyCode takes one press; a KeyboardShortcut takes a press with Ctrl/Alt/Shift held.
        /// </summary>
        private static float CaptureRow(Transform parent, string key, ConfigEntryBase entry, float y,
            bool combination)
        {
            UiFactory.Label(parent, key, 16f, y + 5f, LabelWidth, 15, false, UiFactory.MutedColor);
            Button button = UiFactory.Button(parent, KeyDisplay(entry), ControlX, y + 2f, ControlWidth, 26f);
            if (button == null)
            {
                return y + RowHeight;
            }

            Text caption = button.GetComponentInChildren<Text>();
            // One capture component is attached per row and re-armed on every click. Arm receives
            // the write callback, a delegate that re-reads the binding through KeyDisplay, the
            // combination flag and the button caption.
            KeyCaptureBehaviour capture = button.gameObject.AddComponent<KeyCaptureBehaviour>();
            button.onClick.AddListener(delegate ()
            {
                capture.Arm(delegate (KeyCode main, bool ctrl, bool alt, bool shift)
                {
                    // A shortcut entry gets the held modifiers folded in by WriteShortcut; a plain
                    // KeyCode entry stores only the main key and ignores the modifier flags.
                    if (combination)
                    {
                        WriteShortcut(entry, main, ctrl, alt, shift);
                    }
                    else
                    {
                        Write(entry, main);
                    }
                }, delegate ()
                {
                    return KeyDisplay(entry);
                }, combination, caption);
            });
            return y + RowHeight;
        }

        /// <summary>
        /// Read-only view of the binding itself, not of the capture button's label. A missing or
        /// empty binding displays as Not set.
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

            // The value's own ToString supplies the text for both KeyCode and KeyboardShortcut
            // values.
            string text = value.ToString();
            return string.IsNullOrEmpty(text) ? "Not set" : text;
        }

        private static void WriteShortcut(ConfigEntryBase entry, KeyCode main, bool ctrl, bool alt,
            bool shift)
        {
            // A capture that yields KeyCode.None writes nothing, so the previous binding stays.
            if (main == KeyCode.None)
            {
                return;
            }

            // Modifiers are always recorded as the left-side keys, in Ctrl, Alt, Shift order:
            // Ctrl+Shift+F becomes KeyboardShortcut(F, LeftControl, LeftShift).
            List<KeyCode> modifiers = new List<KeyCode>();
            if (ctrl)
            {
                modifiers.Add(KeyCode.LeftControl);
            }

            if (alt)
            {
                modifiers.Add(KeyCode.LeftAlt);
            }

            if (shift)
            {
                modifiers.Add(KeyCode.LeftShift);
            }

            Write(entry, new KeyboardShortcut(main, modifiers.ToArray()));
        }

        private static float RangedRow(Transform parent, string key, ConfigEntryBase entry, float min,
            float max, float y)
        {
            // A degenerate range is widened so the slider has travel: min 5 and max 5 become 5 to
            // 6, and max 3 with min 5 becomes 5 to 6 as well.
            if (max <= min)
            {
                max = min + 1f;
            }

            float current = ToSingle(entry.BoxedValue);
            // Clamping here only affects what is shown. A stored 150 with range 0 to 100 displays
            // 100 while the entry still holds 150 until the user moves or edits.
            float clamped = current < min ? min : (current > max ? max : current);

            UiFactory.Label(parent, key, 16f, y + 9f, LabelWidth, 15, false, UiFactory.MutedColor);
            Slider slider = UiFactory.Slider(parent, "slider", ControlX, y + 9f, ControlWidth, 20f);
            // Integer setting types make the slider snap to whole numbers.
            slider.wholeNumbers = IsIntegral(entry.SettingType);
            slider.minValue = min;
            slider.maxValue = max;
            // The initial value is set before any listener is attached, so building the row writes
            // nothing to the config.
            slider.value = clamped;

            // The numeric field sits right of the slider at 264 + 210 + 12 = 486.
            InputField field = UiFactory.NumericField(parent, "input", ControlX + ControlWidth + 12f,
                y + 5f, FieldWidth, SectionHeight, clamped);
            slider.onValueChanged.AddListener(delegate (float raw)
            {
                if (_syncing)
                {
                    return;
                }

                // The field shows the value read back after the write, which can differ from the
                // raw slider position once it is converted to the entry's type.
                float written = WriteNumber(entry, raw, min, max);
                ShowNumber(field, written);
            });
            field.onEndEdit.AddListener(delegate (string text)
            {
                if (_syncing)
                {
                    return;
                }

                double parsed;
                // Unparsable text is logged and the field is reset to the stored value.
                if (!TryParse(text, out parsed))
                {
                    DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] rejected " + entry.Definition.Key
                        + ": '" + text + "'");
                    ShowNumber(field, ToSingle(entry.BoxedValue));
                    return;
                }

                // A number that shows as the stored value is no edit: the field rounds it, so
                // writing it back would change the stored value.
                if (FormatNumber((float)parsed) == FormatNumber(ToSingle(entry.BoxedValue)))
                {
                    return;
                }

                // A typed value is clamped to the slider range like a slider move, then both
                // controls are refreshed; ShowSlider's guard stops the slider listener from
                // writing a second time.
                float written = WriteNumber(entry, (float)parsed, min, max);
                ShowNumber(field, written);
                ShowSlider(slider, written);
            });
            return y + SliderRowHeight;
        }

        private static float NumberRow(Transform parent, string key, ConfigEntryBase entry, float y)
        {
            UiFactory.Label(parent, key, 16f, y + 4f, LabelWidth, 15, false, UiFactory.MutedColor);
            float current = ToSingle(entry.BoxedValue);
            InputField field = UiFactory.NumericField(parent, "input", ControlX, y + 3f, FieldWidth,
                SectionHeight, current);
            field.onEndEdit.AddListener(delegate (string text)
            {
                if (_syncing)
                {
                    return;
                }

                double parsed;
                if (!TryParse(text, out parsed))
                {
                    DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] rejected " + entry.Definition.Key
                        + ": '" + text + "'");
                    ShowNumber(field, ToSingle(entry.BoxedValue));
                    return;
                }

                // A number that shows as the stored value is no edit: the field rounds it, so
                // writing it back would change the stored value.
                if (FormatNumber((float)parsed) == FormatNumber(ToSingle(entry.BoxedValue)))
                {
                    return;
                }

                // Infinite bounds make WriteNumber's clamp a pass-through. A value the setting
                // type cannot hold, such as 300 for a byte entry, fails in Write, and the field
                // then shows the unchanged stored value.
                float written = WriteNumber(entry, (float)parsed, float.NegativeInfinity,
                    float.PositiveInfinity);
                ShowNumber(field, written);
            });
            return y + RowHeight;
        }

        /// <summary>Fallback if the dropdown does not initialise: steps through the options.</summary>
        private static float CycleRow(Transform parent, string key, ConfigEntryBase entry,
            List<object> options, float y)
        {
            UiFactory.Label(parent, key, 16f, y + 5f, LabelWidth, 15, false, UiFactory.MutedColor);

            Button button = UiFactory.Button(parent, ToDisplay(entry.BoxedValue), ControlX, y + 2f, ControlWidth, 26f);
            if (button == null)
            {
                return y + RowHeight;
            }

            Text caption = button.GetComponentInChildren<Text>();
            button.onClick.AddListener(delegate ()
            {
                // Each click moves the entry one option forward through Advance.
                Advance(entry, options, caption);
            });

            return y + RowHeight;
        }

        private static void Advance(ConfigEntryBase entry, List<object> options, Text caption)
        {
            if (options == null || options.Count == 0)
            {
                return;
            }

            int index = IndexOf(options, entry.BoxedValue);
            // Wraps around: with three options and the value at index 2 the next is index 0. An
            // unmatched value gives -1, and (-1 + 1) % count selects the first option.
            object next = options[(index + 1) % options.Count];

            // The caption only tracks a write that actually happened.
            if (!Write(entry, next))
            {
                return;
            }

            if (caption != null)
            {
                caption.text = ToDisplay(entry.BoxedValue);
            }
        }

        private static int IndexOf(List<object> options, object value)
        {
            // Matching is by display text ignoring case, so two options that differ only in case
            // always resolve to the first of them.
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
        /// Free text entry, written back through the entry's own serializer.
        /// </summary>
        private static float TextRow(Transform parent, string key, ConfigEntryBase entry, float y)
        {
            UiFactory.Label(parent, key, 16f, y + 4f, LabelWidth, 15, false, UiFactory.MutedColor);
            // The field starts from the flattened, possibly truncated form produced by Serialized,
            // not the raw stored text.
            InputField field = UiFactory.TextField(parent, "input", ControlX, y + 3f, TextFieldWidth,
                SectionHeight, Serialized(entry));
            field.onEndEdit.AddListener(delegate (string text)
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

                try
                {
                    // Parsing is left to the entry's own serializer; a null text is passed as the
                    // empty string.
                    entry.SetSerializedValue(text ?? string.Empty);
                }
                catch (Exception ex)
                {
                    // A rejected value is only logged; the refresh below then replaces the typed
                    // text with the stored value.
                    DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] rejected "
                        + entry.Definition.Key + ": '" + text + "' (" + ex.Message + ")");
                }

                // Show the value as serialized after the round trip rather than the raw keystrokes.
                _syncing = true;
                try
                {
                    field.text = Serialized(entry);
                }
                finally
                {
                    _syncing = false;
                }
            });
            return y + RowHeight;
        }

        // ------------------------------------------------------------ value writing

        /// <summary>Writes a number clamped to its range and returns the value read back.</summary>
        private static float WriteNumber(ConfigEntryBase entry, float raw, float min, float max)
        {
            // Example: raw 120 with bounds 0 to 100 writes 100.
            float clamped = raw;
            if (clamped < min)
            {
                clamped = min;
            }

            if (clamped > max)
            {
                clamped = max;
            }

            Write(entry, clamped);
            // The returned value is read back from the entry, so an int entry given 3.7 returns 4
            // after conversion, and a failed write returns the old value.
            return ToSingle(entry.BoxedValue);
        }

        /// <summary>
        /// Write a typed value to the live config; if it throws, the previous value stays.
        /// Returns whether the value was applied.
        /// </summary>
        private static bool Write(ConfigEntryBase entry, object value)
        {
            try
            {
                // Conversion happens only when the value is not already of the setting type, using
                // invariant culture; a float 3 for an int entry becomes the int 3, and null is
                // assigned unconverted.
                if (value != null && !entry.SettingType.IsInstanceOfType(value))
                {
                    value = Convert.ChangeType(value, entry.SettingType, CultureInfo.InvariantCulture);
                }

                // Any exception thrown while assigning is caught below like a conversion failure,
                // and the method reports false.
                entry.BoxedValue = value;
                return true;
            }
            catch (Exception ex)
            {
                DSP_Mod_Settings_Plugin.Log.LogError("[ModSettings] could not write "
                    + entry.Definition.Section + "/" + entry.Definition.Key + ": " + ex);
                return false;
            }
        }

        // ------------------------------------------------------------ shared display

        internal static void ShowNumber(InputField field, float value)
        {
            if (field == null)
            {
                return;
            }

            // The flag keeps listeners tied to this field from treating the assignment as a user
            // edit; the method is internal, so callers outside this class get the same guard.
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

        private static void ShowSlider(Slider slider, float value)
        {
            if (slider == null)
            {
                return;
            }

            // Assigning Slider.value fires onValueChanged immediately, and the flag makes the
            // slider listener in RangedRow return without writing.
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

        // ------------------------------------------------------------ reflection over acceptable values

        /// <summary>Generic AcceptableValueRange MinValue/MaxValue, read by name, no type argument needed.</summary>
        private static bool TryGetRange(ConfigEntryBase entry, out float min, out float max)
        {
            min = 0f;
            max = 0f;
            // Acceptable values come from the entry's description; without a description or
            // acceptable values there is no range.
            object acceptable = entry.Description == null ? null : entry.Description.AcceptableValues;
            if (acceptable == null)
            {
                return false;
            }

            // Looking up MinValue and MaxValue by name covers every closed form of
            // AcceptableValueRange without naming its type argument; any other acceptable-values
            // type lacks them and returns false.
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
                // A bound that cannot convert to float counts as no range, and both outputs keep
                // their zero defaults.
                return false;
            }
        }

        private static List<object> GetOptions(ConfigEntryBase entry)
        {
            List<object> options = new List<object>();

            // An enum offers all of its values.
            if (entry.SettingType.IsEnum)
            {
                foreach (object constant in Enum.GetValues(entry.SettingType))
                {
                    options.Add(constant);
                }

                return options;
            }

            object acceptable = entry.Description == null ? null : entry.Description.AcceptableValues;
            if (acceptable == null)
            {
                return options;
            }

            // This is the property AcceptableValueList exposes; when it exists its contents are
            // the whole answer, even if it holds null.
            PropertyInfo property = acceptable.GetType().GetProperty("AcceptableValues");
            if (property != null)
            {
                IEnumerable values = property.GetValue(acceptable, null) as IEnumerable;
                if (values != null)
                {
                    foreach (object value in values)
                    {
                        options.Add(value);
                    }
                }

                return options;
            }

            // Last resort: an acceptable-values object that is itself enumerable supplies its own
            // items.
            IEnumerable direct = acceptable as IEnumerable;
            if (direct == null)
            {
                return options;
            }

            foreach (object value in direct)
            {
                options.Add(value);
            }

            return options;
        }

        // ------------------------------------------------------------ formatting helpers

        private static bool IsNumeric(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsIntegral(Type type)
        {
            // Integer type codes make RangedRow's slider use whole numbers.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Field or config file invariant "0.5"; the user's decimal comma is accepted.</summary>
        internal static bool TryParse(string text, out double value)
        {
            value = 0;
            // Whitespace is trimmed and blank text is rejected, so clearing a field never writes
            // zero.
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return false;
            }

            // The current culture is tried first, then commas become dots for an invariant parse.
            // Under a dot-decimal culture "0,5" fails the first attempt and parses as 0.5 on the
            // second; under a comma-decimal culture "0.5" also parses as 0.5 on the second
            // attempt.
            return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(trimmed.Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value);
        }

        private static float ToSingle(object value)
        {
            // Strings are read with invariant culture, and a null object converts to 0.
            return Convert.ToSingle(value, CultureInfo.InvariantCulture);
        }

        /// <summary>0.123456 shows as 0.123.</summary>
        internal static string FormatNumber(float value)
        {
            // At most three decimals, no group separators, invariant dot: 2.5 gives "2.5",
            // 1234.5678 gives "1234.568" and 0.0004 gives "0".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string ToDisplay(object value)
        {
            // The text "null" for a null value keeps captions and option matching non-empty.
            return value == null ? "null" : value.ToString();
        }

        private static string Serialized(ConfigEntryBase entry)
        {
            string text;
            try
            {
                // If the serializer throws, the boxed value's ToString is shown instead, or
                // "null".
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

            // Multi line entries must fit a one line field.
            text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Example: a 200 character value is cut to 160 characters followed by "...". TextRow
            // compares typed text against this same form, so leaving a cut value untouched writes
            // nothing.
            if (text.Length > MaxValueChars)
            {
                text = text.Substring(0, MaxValueChars) + "...";
            }

            return text;
        }
    }
}
