/*
 * Holds the tabs, groups and options that mods register at runtime, keyed by mod GUID.
 * GetOrCreateTab, GetOrCreateGroup and SetOption build a tree (mod, tab, group, option) in which
 * titles and labels are matched without regard to case. Tabs and groups are sorted by their
 * explicit order, with ties broken by a sequence number that one counter shares across every kind
 * of element; options are sorted by that sequence alone. Each option reads and writes its value
 * through delegates held by the registering mod. Exceptions from the API and from the delegates
 * are logged as warnings and reported as null or false instead of being thrown.
 */
namespace DSP_Mod_Settings.Integration
{
    using System;
    using System.Collections.Generic;

    internal static class RegistrationRegistry
    {
        /// <summary>
        /// GUIDs are compared ordinally, so GUIDs that differ only in case are separate mods,
        /// unlike tab, group and option titles.
        /// </summary>
        private static readonly Dictionary<string, RegisteredMod> Mods =
            new Dictionary<string, RegisteredMod>(StringComparer.Ordinal);

        // Insertion order, used when two elements share the same explicit order.
        private static int _sequence;

        // ------------------------------------------------------------------
        // Model

        internal sealed class RegisteredMod
        {
            public string Guid;
            public readonly List<RegisteredTab> Tabs = new List<RegisteredTab>();

            /// <summary>
            /// Returns the first tab whose title matches regardless of case, or null; the lookups
            /// on groups and options below work the same way.
            /// </summary>
            public RegisteredTab Find(string title)
            {
                for (int i = 0; i < Tabs.Count; i++)
                {
                    if (string.Equals(Tabs[i].Title, title, StringComparison.OrdinalIgnoreCase))
                        return Tabs[i];
                }
                return null;
            }
        }

        internal sealed class RegisteredTab
        {
            public string Title;
            /// <summary>
            /// Order is the caller's sort key; Sequence comes from the shared counter and breaks
            /// ties in registration order.
            /// </summary>
            public int Order;
            public int Sequence;
            public readonly List<RegisteredGroup> Groups = new List<RegisteredGroup>();

            public RegisteredGroup Find(string title)
            {
                for (int i = 0; i < Groups.Count; i++)
                {
                    if (string.Equals(Groups[i].Title, title, StringComparison.OrdinalIgnoreCase))
                        return Groups[i];
                }
                return null;
            }
        }

        internal sealed class RegisteredGroup
        {
            public string Title;
            public int Order;
            public int Sequence;
            public readonly List<RegisteredOption> Options = new List<RegisteredOption>();

            public RegisteredOption Find(string label)
            {
                for (int i = 0; i < Options.Count; i++)
                {
                    if (string.Equals(Options[i].Label, label, StringComparison.OrdinalIgnoreCase))
                        return Options[i];
                }
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Registration

        internal enum OptionKind
        {
            Int,
            Float,
            IntRange,
            FloatRange,
            Text,
            Selection,
            Key,
            KeyCombination
        }

        // Values are read and written through delegates rather than through a BepInEx
        // entry.
        internal sealed class RegisteredOption
        {
            public OptionKind Kind;
            public string Label;
            public int Sequence;
            public bool RequiresRestart;

            /// <summary>
            /// The number accessors serve the numeric kinds; Min and Max default to unbounded, and
            /// Whole is a flag stored for whoever renders the row.
            /// </summary>
            public Func<float> GetNumber;
            public Action<float> SetNumber;
            public bool Whole;
            public float Min = float.NegativeInfinity;
            public float Max = float.PositiveInfinity;

            public Func<string> GetText;
            public Action<string> SetText;

            /// <summary>
            /// A list of choices stored with the option; nothing in this class reads it.
            /// </summary>
            public string[] Options;

            /// <summary>
            /// Each of the four Try methods returns false when its delegate is missing or throws,
            /// so the caller cannot tell a missing accessor from a failed one; on failure value is
            /// 0 or null.
            /// </summary>
            public bool TryReadNumber(out float value)
            {
                value = 0f;
                // The delegate is copied to a local, so a reassignment between the null check and
                // the call cannot make the call hit null.
                var get = GetNumber;
                if (get == null) return false;
                try { value = get(); return true; }
                catch (Exception ex)
                {
                    Warn("could not read '" + Label + "': " + ex.Message);
                    return false;
                }
            }

            public bool TryReadText(out string value)
            {
                value = null;
                var get = GetText;
                if (get == null) return false;
                try { value = get(); return true; }
                catch (Exception ex)
                {
                    Warn("could not read '" + Label + "': " + ex.Message);
                    return false;
                }
            }

            public bool TryWriteNumber(float value)
            {
                var set = SetNumber;
                if (set == null) return false;
                try { set(value); return true; }
                catch (Exception ex)
                {
                    Warn("could not write '" + Label + "': " + ex.Message);
                    return false;
                }
            }

            public bool TryWriteText(string value)
            {
                var set = SetText;
                if (set == null) return false;
                try { set(value); return true; }
                catch (Exception ex)
                {
                    Warn("could not write '" + Label + "': " + ex.Message);
                    return false;
                }
            }
        }

        // ------------------------------------------------------------------
        // API

        public static RegisteredTab GetOrCreateTab(string guid, string title, int order)
        {
            // A null or empty GUID or title registers nothing and returns null.
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(title)) return null;
            try
            {
                RegisteredMod mod;
                if (!Mods.TryGetValue(guid, out mod))
                {
                    mod = new RegisteredMod();
                    mod.Guid = guid;
                    Mods[guid] = mod;
                }

                // When a tab with this title already exists, it is returned with its original
                // Order; the order passed in is ignored.
                RegisteredTab existing = mod.Find(title);
                if (existing != null) return existing;

                RegisteredTab tab = new RegisteredTab();
                tab.Title = title;
                tab.Order = order;
                tab.Sequence = _sequence++;
                mod.Tabs.Add(tab);
                // Tabs registered as A (order 0), B (order -1), then C (order 0) sort to B, A, C:
                // by order first, then by sequence.
                mod.Tabs.Sort(CompareTabs);
                return tab;
            }
            catch (Exception ex)
            {
                Warn("could not register tab '" + title + "': " + ex.Message);
                return null;
            }
        }

        public static RegisteredGroup GetOrCreateGroup(RegisteredTab tab, string title, int order)
        {
            // Like GetOrCreateTab, a matching group keeps its first Order and is returned as it
            // is.
            if (tab == null || string.IsNullOrEmpty(title)) return null;
            try
            {
                RegisteredGroup existing = tab.Find(title);
                if (existing != null) return existing;

                RegisteredGroup group = new RegisteredGroup();
                group.Title = title;
                group.Order = order;
                group.Sequence = _sequence++;
                tab.Groups.Add(group);
                tab.Groups.Sort(CompareGroups);
                return group;
            }
            catch (Exception ex)
            {
                Warn("could not register group '" + title + "': " + ex.Message);
                return null;
            }
        }

        // Registering the same label twice replaces the existing element, keeping its
        // position.
        public static void SetOption(RegisteredGroup group, RegisteredOption option)
        {
            // Options without a label are dropped quietly, because the label is their identity
            // within the group.
            if (group == null || option == null || string.IsNullOrEmpty(option.Label)) return;
            try
            {
                RegisteredOption existing = group.Find(option.Label);
                if (existing != null)
                {
                    // The replacement takes over the old sequence number, so it keeps its place
                    // and no re-sort is needed.
                    option.Sequence = existing.Sequence;
                    int index = group.Options.IndexOf(existing);
                    if (index >= 0) group.Options[index] = option;
                    return;
                }
                // A new option gets the next sequence number, so the sort leaves it after every
                // option registered earlier.
                option.Sequence = _sequence++;
                group.Options.Add(option);
                group.Options.Sort(CompareOptions);
            }
            catch (Exception ex)
            {
                Warn("could not register option '" + option.Label + "': " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Guards

        public static bool TryGet(string guid, out RegisteredMod mod)
        {
            mod = null;
            if (string.IsNullOrEmpty(guid)) return false;
            try
            {
                RegisteredMod found;
                // A mod entry with no tabs counts as not registered, so callers are never given an
                // empty page.
                if (!Mods.TryGetValue(guid, out found) || found.Tabs.Count == 0) return false;
                mod = found;
                return true;
            }
            catch (Exception ex)
            {
                Warn("could not read the registrations of '" + guid + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Ascending Order; equal orders fall back to registration sequence, so the sort result is
        /// deterministic. CompareGroups works the same way.
        /// </summary>
        private static int CompareTabs(RegisteredTab a, RegisteredTab b)
        {
            int byOrder = a.Order.CompareTo(b.Order);
            return byOrder != 0 ? byOrder : a.Sequence.CompareTo(b.Sequence);
        }

        private static int CompareGroups(RegisteredGroup a, RegisteredGroup b)
        {
            int byOrder = a.Order.CompareTo(b.Order);
            return byOrder != 0 ? byOrder : a.Sequence.CompareTo(b.Sequence);
        }

        private static int CompareOptions(RegisteredOption a, RegisteredOption b)
        {
            // In registration order: fields created together are displayed together.
            return a.Sequence.CompareTo(b.Sequence);
        }

        private static void Warn(string message)
        {
            // Warnings are skipped while the plugin logger is still null.
            if (DSP_Mod_Settings_Plugin.Log != null)
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] " + message);
        }
    }
}
