/*
 * Keeps the tree of tabs, groups and options registered per mod GUID and hands it back for page
 * rendering. Tabs and groups are looked up by title and options by label, ignoring case, so a
 * repeat registration returns or replaces the existing entry instead of adding a duplicate. One
 * counter numbers every new tab, group and option. Each list is re-sorted after an insert: tabs
 * and groups by Order then that number, options by the number alone. Every public entry point
 * catches exceptions and logs a warning, returning null or false, so a faulty registration does
 * not throw into the caller.
 */
using System;
using System.Collections.Generic;

namespace DSP_Mod_Settings.Integration
{
    // Stores the tabs, groups and options other mods registered, keyed by the
    // registering mod's GUID.
    internal static class RegistrationRegistry
    {
        /// <summary>
        /// GUIDs match case-sensitively here, while titles and labels inside a mod match ignoring
        /// case.
        /// </summary>
        private static readonly Dictionary<string, RegisteredMod> Mods =
            new Dictionary<string, RegisteredMod>(StringComparer.Ordinal);

        /// <summary>
        /// Shared by tabs, groups and options and never reset, so it only records which came first;
        /// its values are unique across all three kinds.
        /// </summary>
        private static int _sequence;

        // Groups under a tab are laid out vertically.
        public static RegisteredTab GetOrCreateTab(string guid, string title, int order)
        {
            // An empty GUID or title returns null before any mod record is created.
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(title))
                return null;
            try
            {
                RegisteredMod mod;
                if (!Mods.TryGetValue(guid, out mod))
                {
                    mod = new RegisteredMod { Guid = guid };
                    Mods[guid] = mod;
                }

                // A repeat title returns the existing tab unchanged; the order passed this time is
                // ignored.
                var existing = mod.Find(title);
                if (existing != null)
                    return existing;

                var tab = new RegisteredTab { Title = title, Order = order, Sequence = _sequence++ };
                mod.Tabs.Add(tab);
                // List.Sort is not stable, so Sequence breaks ties. Two tabs at order 0 stay in
                // registration order, and a later tab at order -1 goes before both.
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
            if (tab == null || string.IsNullOrEmpty(title))
                return null;
            try
            {
                // Same rule as for tabs: a matching title returns the earlier group with its
                // original order.
                var existing = tab.Find(title);
                if (existing != null)
                    return existing;

                var group = new RegisteredGroup { Title = title, Order = order, Sequence = _sequence++ };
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

        // One option per label: a later registration with the same label replaces
        // the earlier one in place and keeps its position.
        public static void SetOption(RegisteredGroup group, RegisteredOption option)
        {
            if (group == null || option == null || string.IsNullOrEmpty(option.Label))
                return;
            try
            {
                // Matching is by label ignoring case, so 'Speed' replaces an earlier 'speed'.
                var existing = group.Find(option.Label);
                if (existing != null)
                {
                    // Taking over the old Sequence keeps the slot when a later insert re-sorts the
                    // list.
                    option.Sequence = existing.Sequence;
                    var at = group.Options.IndexOf(existing);
                    if (at >= 0)
                        group.Options[at] = option;
                    return;
                }

                option.Sequence = _sequence++;
                group.Options.Add(option);
                // Options sort by Sequence only, which keeps them in the order their labels first
                // arrived.
                group.Options.Sort(CompareOptions);
            }
            catch (Exception ex)
            {
                Warn("could not register option '" + option.Label + "': " + ex.Message);
            }
        }

        // The tabs registered under one GUID, when there are any.
        public static bool TryGet(string guid, out RegisteredMod mod)
        {
            mod = null;
            if (string.IsNullOrEmpty(guid))
                return false;
            try
            {
                RegisteredMod found;
                // A mod with an empty tab list reports false, the same as an unknown GUID.
                if (!Mods.TryGetValue(guid, out found) || found.Tabs.Count == 0)
                    return false;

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
        /// Ascending Order wins first: a tab with Order 2 sorts before one with Order 5, whichever
        /// registered earlier.
        /// </summary>
        private static int CompareTabs(RegisteredTab a, RegisteredTab b)
        {
            var compared = a.Order.CompareTo(b.Order);
            return compared != 0 ? compared : a.Sequence.CompareTo(b.Sequence);
        }

        private static int CompareGroups(RegisteredGroup a, RegisteredGroup b)
        {
            var compared = a.Order.CompareTo(b.Order);
            return compared != 0 ? compared : a.Sequence.CompareTo(b.Sequence);
        }

        private static int CompareOptions(RegisteredOption a, RegisteredOption b)
        {
            return a.Sequence.CompareTo(b.Sequence);
        }

        private static void Warn(string message)
        {
            // With no log available, the warning is simply dropped.
            if (DSP_Mod_Settings_Plugin.Log != null)
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] " + message);
        }

        // The style and value source an option was registered with.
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

        // One registered option: a callback family for the style plus the mod's
        // option list for the Selection style; ranges keep their bounds.
        // A missing getter or setter simply leaves that direction unsupported.
        internal sealed class RegisteredOption
        {
            public OptionKind Kind;
            public string Label;
            public int Sequence;
            public bool RequiresRestart;

            public Func<float> GetNumber;
            public Action<float> SetNumber;
            /// <summary>
            /// Infinite by default, so an option that sets no bounds has none.
            /// </summary>
            public float Min = float.NegativeInfinity;
            public float Max = float.PositiveInfinity;
            public bool Whole;

            public Func<string> GetText;
            public Action<string> SetText;

            public string[] Options;

            /// <summary>
            /// Reads through a local copy of the delegate, so the null check and the call see the
            /// same getter. A throwing getter is logged and reported as false, with value left at
            /// 0.
            /// </summary>
            public bool TryReadNumber(out float value)
            {
                value = 0f;
                var get = GetNumber;
                if (get == null)
                    return false;
                try
                {
                    value = get();
                    return true;
                }
                catch (Exception ex)
                {
                    Warn("could not read '" + Label + "': " + ex.Message);
                    return false;
                }
            }

            /// <summary>
            /// Same pattern as TryReadNumber; on failure value stays null.
            /// </summary>
            public bool TryReadText(out string value)
            {
                value = null;
                var get = GetText;
                if (get == null)
                    return false;
                try
                {
                    value = get();
                    return true;
                }
                catch (Exception ex)
                {
                    Warn("could not read '" + Label + "': " + ex.Message);
                    return false;
                }
            }

            /// <summary>
            /// Returns false both when no setter is registered and when it throws, so only the log
            /// tells the two cases apart.
            /// </summary>
            public bool TryWriteNumber(float value)
            {
                var set = SetNumber;
                if (set == null)
                    return false;
                try
                {
                    set(value);
                    return true;
                }
                catch (Exception ex)
                {
                    Warn("could not write '" + Label + "': " + ex.Message);
                    return false;
                }
            }

            /// <summary>
            /// Text counterpart of TryWriteNumber, with the same false-on-missing-or-throwing rule.
            /// </summary>
            public bool TryWriteText(string value)
            {
                var set = SetText;
                if (set == null)
                    return false;
                try
                {
                    set(value);
                    return true;
                }
                catch (Exception ex)
                {
                    Warn("could not write '" + Label + "': " + ex.Message);
                    return false;
                }
            }
        }

        // One group: its own ordered list of options.
        internal sealed class RegisteredGroup
        {
            public string Title;
            public int Order;
            public int Sequence;
            public readonly List<RegisteredOption> Options = new List<RegisteredOption>();

            /// <summary>
            /// Linear scan ignoring case; returns the first match, or null when none matches.
            /// </summary>
            public RegisteredOption Find(string label)
            {
                for (var i = 0; i < Options.Count; i++)
                    if (string.Equals(Options[i].Label, label, StringComparison.OrdinalIgnoreCase))
                        return Options[i];

                return null;
            }
        }

        // One tab: its own ordered list of groups.
        internal sealed class RegisteredTab
        {
            public string Title;
            public int Order;
            public int Sequence;
            public readonly List<RegisteredGroup> Groups = new List<RegisteredGroup>();

            public RegisteredGroup Find(string title)
            {
                for (var i = 0; i < Groups.Count; i++)
                    if (string.Equals(Groups[i].Title, title, StringComparison.OrdinalIgnoreCase))
                        return Groups[i];

                return null;
            }
        }

        // One registering mod: its GUID and the tabs built under it.
        internal sealed class RegisteredMod
        {
            public string Guid;
            public readonly List<RegisteredTab> Tabs = new List<RegisteredTab>();

            public RegisteredTab Find(string title)
            {
                for (var i = 0; i < Tabs.Count; i++)
                    if (string.Equals(Tabs[i].Title, title, StringComparison.OrdinalIgnoreCase))
                        return Tabs[i];

                return null;
            }
        }
    }
}
