using System;
using DSP_Mod_Settings.Integration;
using static DSP_Mod_Settings.Integration.RegistrationRegistry;

namespace DSP_Mod_Settings
{
    /// <summary>
    /// The ModSettings public integration API, reached from a dependent mod by
    /// doing <c>using DSP_Mod_Settings;</c> and calling
    /// <c>ModSettingsApi.RegisterTab(...)</c>.
    /// </summary>
    public static class ModSettingsApi
    {
        // ---------------------------------------------------------------
        // Settings tab API
        // ---------------------------------------------------------------

        /// <summary>
        /// Registers a tab for the mod identified by <paramref name="modGuid"/>,
        /// placed by <paramref name="order"/>.
        /// <para>
        /// <paramref name="title"/> is the caption on the tab's button. An empty
        /// mod GUID or title is logged as a warning and the call returns an
        /// inert handle. Groups and options are registered through the
        /// returned handle.
        /// </para>
        /// </summary>
        public static TabHandle RegisterTab(string modGuid, string title, int order = 0)
        {
            // IsNullOrEmpty also catches null, so a null GUID or title takes this branch and gets
            // an inert handle instead of an exception.
            if (string.IsNullOrEmpty(modGuid) || string.IsNullOrEmpty(title))
            {
                Warn("RegisterTab needs a non-empty mod GUID and title; call ignored.");
                // An inert handle has a null Target. Group on it returns another inert handle and
                // every option call ends in Store's early return, so a caller's chained calls run
                // without null checks and register nothing.
                return new TabHandle(null);
            }
            return new TabHandle(GetOrCreateTab(modGuid, title, order));
        }

        internal static void Warn(string message)
        {
            // Log is only assigned in the plugin's Awake, so a warning raised before then is
            // dropped without output.
            if (DSP_Mod_Settings_Plugin.Log != null)
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] " + message);
        }

        internal static TabHandle Inert() { return new TabHandle(null); }
    }

    /// <summary>A registered tab, returned by <see cref="ModSettingsApi.RegisterTab"/>.
    /// Anything rejected (such as an empty group title) is logged and does
    /// nothing.
    /// </summary>
    public sealed class TabHandle
    {
        internal readonly RegisteredTab Target;

        internal TabHandle(RegisteredTab target) { Target = target; }

        /// <summary>The tab caption passed to RegisterTab (empty for an inert
        /// handle, i.e. one not bound to a tab).
        /// </summary>
        public string Title { get { return Target == null ? string.Empty : Target.Title; } }

        /// <summary>
        /// A group inside the tab, placed by <paramref name="order"/>.
        /// Returns an inert handle when this tab handle is inert or the title
        /// is empty.
        /// </summary>
        public GroupHandle Group(string title, int order = 0)
        {
            // No warning here; the rejection was already logged when the inert handle was created,
            // so each failure is reported once.
            if (Target == null)
                return new GroupHandle(null);
            if (string.IsNullOrEmpty(title))
            {
                ModSettingsApi.Warn("Group needs a non-empty title; call ignored.");
                return new GroupHandle(null);
            }
            return new GroupHandle(GetOrCreateGroup(Target, title, order));
        }
    }

    /// <summary>A group inside a tab, returned by <see cref="TabHandle.Group"/>. A
    /// misregistration (no label, no accessors) is rejected with a warning,
    /// otherwise the option is stored.
    /// </summary>
    public sealed class GroupHandle
    {
        internal readonly RegisteredGroup Target;

        internal GroupHandle(RegisteredGroup target) { Target = target; }

        /// <summary>The group heading passed to Group (empty for an inert
        /// handle).
        /// </summary>
        public string Title { get { return Target == null ? string.Empty : Target.Title; } }

        /// <summary>
        /// An integer field. <paramref name="get"/> and <paramref name="set"/>
        /// are plain delegates reading and writing the consuming mod's own
        /// value. The bool-less overload assumes the setting only takes effect
        /// after the game restarts; pass <paramref name="requiresRestart"/>
        /// explicitly to override.
        /// </summary>
        public GroupHandle Int(string label, Func<int> get, Action<int> set)
        {
            // Without the flag, options default to requiring a restart.
            return Int(label, get, set, true);
        }

        /// <summary>
        /// Overload of <see cref="Int(string,Func{int},Action{int})"/> with an explicit restart flag.
        /// </summary>
        public GroupHandle Int(string label, Func<int> get, Action<int> set, bool requiresRestart)
        {
            if (!Valid(label, get != null, set != null, "Int"))
                return this;
            var opt = NewOption(OptionKind.Int, label, requiresRestart);
            // Whole is set only by the two integer kinds, never by Float or FloatRange.
            opt.Whole = true;
            opt.GetNumber = () => get();
            // Rounds half away from zero, so 2.5 becomes 3 and -2.5 becomes -3 rather than the
            // default banker's 2 and -2. The value arrives through the same float path as Float,
            // so integers past 16,777,216 cannot all be represented exactly.
            opt.SetNumber = value => set((int)Math.Round(value, MidpointRounding.AwayFromZero));
            Store(opt);
            return this;
        }

        /// <summary>
        /// A float field, otherwise as in the Int overload.
        /// </summary>
        public GroupHandle Float(string label, Func<float> get, Action<float> set)
        {
            return Float(label, get, set, true);
        }

        /// <summary>
        /// Overload of <see cref="Float(string,Func{float},Action{float})"/> with an explicit restart flag.
        /// </summary>
        public GroupHandle Float(string label, Func<float> get, Action<float> set, bool requiresRestart)
        {
            if (!Valid(label, get != null, set != null, "Float"))
                return this;
            var opt = NewOption(OptionKind.Float, label, requiresRestart);
            opt.GetNumber = () => get();
            opt.SetNumber = value => set(value);
            Store(opt);
            return this;
        }

        /// <summary>
        /// An integer field with an inclusive range. A reversed range is
        /// swapped; an empty one is widened to a single step.
        /// </summary>
        public GroupHandle IntRange(string label, Func<int> get, Action<int> set, int min, int max)
        {
            return IntRange(label, get, set, min, max, true);
        }

        /// <summary>
        /// Overload of <see cref="IntRange(string,Func{int},Action{int},int,int)"/> with an explicit restart flag.
        /// </summary>
        public GroupHandle IntRange(string label, Func<int> get, Action<int> set,
            int min, int max, bool requiresRestart)
        {
            if (!Valid(label, get != null, set != null, "IntRange"))
                return this;
            // Example: (10, 2) becomes (2, 10), and (5, 5) becomes (5, 6), so the range always
            // holds at least two whole values.
            NormaliseRange(ref min, ref max);
            var opt = NewOption(OptionKind.IntRange, label, requiresRestart);
            opt.Whole = true;
            // Only the range kinds overwrite Min and Max; every other kind keeps the infinite
            // bounds set by NewOption.
            opt.Min = min;
            opt.Max = max;
            opt.GetNumber = () => get();
            opt.SetNumber = value => set((int)Math.Round(value, MidpointRounding.AwayFromZero));
            Store(opt);
            return this;
        }

        /// <summary>
        /// A float field with an inclusive range, otherwise as in the IntRange
        /// overload.
        /// </summary>
        public GroupHandle FloatRange(string label, Func<float> get, Action<float> set, float min, float max)
        {
            return FloatRange(label, get, set, min, max, true);
        }

        /// <summary>
        /// Overload of
        /// <see cref="FloatRange(string,Func{float},Action{float},float,float)"/> with an explicit restart flag.
        /// </summary>
        public GroupHandle FloatRange(string label, Func<float> get, Action<float> set,
            float min, float max, bool requiresRestart)
        {
            if (!Valid(label, get != null, set != null, "FloatRange"))
                return this;
            if (max < min)
            {
                float tmp = min;
                min = max;
                max = tmp;
            }
            // A zero-width range gets one unit of width: (3, 3) becomes (3, 4). Bounds that are
            // NaN compare false here and pass through unchanged.
            if (max <= min) max = min + 1f;
            var opt = NewOption(OptionKind.FloatRange, label, requiresRestart);
            opt.Min = min;
            opt.Max = max;
            opt.GetNumber = () => get();
            opt.SetNumber = value => set(value);
            Store(opt);
            return this;
        }

        /// <summary>
        /// A text field. <paramref name="get"/> and <paramref name="set"/>
        /// are plain delegates reading and writing the consuming mod's own
        /// value as a string. The bool-less overload assumes the setting only
        /// takes effect after the game restarts; pass
        /// <paramref name="requiresRestart"/> explicitly to override.
        /// </summary>
        public GroupHandle Text(string label, Func<string> get, Action<string> set)
        {
            return Text(label, get, set, true);
        }

        /// <summary>
        /// Overload of
        /// <see cref="Text(string,Func{string},Action{string})"/> with an explicit restart flag.
        /// </summary>
        public GroupHandle Text(string label, Func<string> get, Action<string> set, bool requiresRestart)
        {
            if (!Valid(label, get != null, set != null, "Text"))
                return this;
            var opt = NewOption(OptionKind.Text, label, requiresRestart);
            opt.GetText = () => get();
            opt.SetText = value => set(value);
            Store(opt);
            return this;
        }

        /// <summary>
        /// A selection field over a fixed list of options, copied at
        /// registration. <paramref name="get"/> and <paramref name="set"/> are
        /// plain delegates reading and writing the consuming mod's own chosen
        /// option, as a string, which should be one of <paramref name="options"/>.
        /// The bool-less overload assumes the setting only takes effect after the
        /// game restarts; pass <paramref name="requiresRestart"/> explicitly to
        /// override.
        /// </summary>
        public GroupHandle Selection(string label, Func<string> get, Action<string> set, string[] options)
        {
            return Selection(label, get, set, options, true);
        }

        /// <summary>
        /// Overload of
        /// <see cref="Selection(string,Func{string},Action{string},string[])"/> with an explicit restart flag.
        /// </summary>
        public GroupHandle Selection(string label, Func<string> get, Action<string> set,
            string[] options, bool requiresRestart)
        {
            // When options is null but label and accessors are valid, Valid stays silent, so the
            // second warning is the only report. When both checks fail, both warnings are logged.
            if (!Valid(label, get != null, set != null, "Selection") || options == null)
            {
                if (options == null)
                    ModSettingsApi.Warn("Selection('" + label + "') ignored: an options array is required.");
                return this;
            }
            // A copy, so later edits to the caller's array do not change the list. Strings are
            // immutable, so a shallow copy is enough. An empty array is accepted, and entries are
            // not checked for null.
            var optionsCopy = new string[options.Length];
            Array.Copy(options, optionsCopy, options.Length);
            var opt = NewOption(OptionKind.Selection, label, requiresRestart);
            opt.Options = optionsCopy;
            // The current value is not checked against Options here; get may return a string
            // outside the list.
            opt.GetText = () => get();
            opt.SetText = value => set(value);
            Store(opt);
            return this;
        }

        /// <summary>
        /// A single-key binding field. <paramref name="get"/> and
        /// <paramref name="set"/> are plain delegates reading and writing the
        /// consuming mod's own chosen key, as a string. Use
        /// <see cref="KeyCombination(string,Func{string},Action{string})"/> instead when the binding
        /// is a modifier combination. The bool-less overload assumes the setting
        /// only takes effect after the game restarts; pass
        /// <paramref name="requiresRestart"/> explicitly to override.
        /// </summary>
        public GroupHandle Key(string label, Func<string> get, Action<string> set)
        {
            return Key(label, get, set, true);
        }

        /// <summary>
        /// Overload of <see cref="Key(string,Func{string},Action{string})"/> with an explicit restart flag.
        /// </summary>
        public GroupHandle Key(string label, Func<string> get, Action<string> set, bool requiresRestart)
        {
            // Key and KeyCombination differ only in the Kind stored; validation and accessors are
            // shared through TextLike.
            return TextLike(OptionKind.Key, label, get, set, requiresRestart);
        }

        /// <summary>
        /// A key-combination binding field. <paramref name="get"/> and
        /// <paramref name="set"/> read and write the consuming mod's own chosen
        /// combination, as a string. The bool-less overload assumes the setting
        /// only takes effect after the game restarts; pass
        /// <paramref name="requiresRestart"/> explicitly to override.
        /// </summary>
        public GroupHandle KeyCombination(string label, Func<string> get, Action<string> set)
        {
            return KeyCombination(label, get, set, true);
        }

        /// <summary>
        /// Overload of
        /// <see cref="KeyCombination(string,Func{string},Action{string})"/> with an explicit
        /// restart flag.
        /// </summary>
        public GroupHandle KeyCombination(string label, Func<string> get, Action<string> set,
            bool requiresRestart)
        {
            return TextLike(OptionKind.KeyCombination, label, get, set, requiresRestart);
        }

        private GroupHandle TextLike(OptionKind kind, string label, Func<string> get,
            Action<string> set, bool requiresRestart)
        {
            // kind.ToString() gives "Key" or "KeyCombination", so the warning names the public
            // method the caller used.
            if (!Valid(label, get != null, set != null, kind.ToString()))
                return this;
            var opt = NewOption(kind, label, requiresRestart);
            opt.GetText = () => get();
            opt.SetText = value => set(value);
            Store(opt);
            return this;
        }

        private RegisteredOption NewOption(OptionKind kind, string label, bool requiresRestart)
        {
            // Infinite bounds mean unbounded. The range kinds replace them after NormaliseRange or
            // the swap.
            return new RegisteredOption
            {
                Kind = kind,
                Label = label,
                RequiresRestart = requiresRestart,
                Min = float.NegativeInfinity,
                Max = float.PositiveInfinity
            };
        }

        private void Store(RegisteredOption option)
        {
            // On an inert group the option has already passed validation and been built, then is
            // dropped here without a warning.
            if (Target == null) return;
            SetOption(Target, option);
        }

        private static bool Valid(string label, bool hasGet, bool hasSet, string kind)
        {
            // A null label is printed as "?" so the warning still shows which kind was rejected.
            if (string.IsNullOrEmpty(label) || !hasGet || !hasSet)
            {
                ModSettingsApi.Warn(kind + "('" + (label ?? "?") +
                    "') ignored: a label and both get/set are required.");
                return false;
            }
            return true;
        }

        private static void NormaliseRange(ref int min, ref int max)
        {
            if (max < min)
            {
                int tmp = min;
                min = max;
                max = tmp;
            }
            if (max <= min) max = min + 1;
        }
    }
}
