/*
 * Records, for each configuration entry, whether it was declared as applying live. Entries are
 * keyed by object reference; any entry that was never marked counts as not live.
 */
namespace DSP_Mod_Settings.Integration
{
    using System.Collections.Generic;
    using BepInEx.Configuration;

    /// <summary>
    /// Remembers which configuration entries are declared as applying live.
    /// </summary>
    internal static class RestartPolicy
    {
        private static readonly Dictionary<ConfigEntryBase, bool> Live =
            new Dictionary<ConfigEntryBase, bool>();

        /// <summary>
        /// Clears the runtime-only policy records. Persisted .cfg values remain untouched.
        /// </summary>
        internal static void Reset()
        {
            Live.Clear();
        }

        internal static void Mark(ConfigEntryBase entry, bool live)
        {
            // A later Mark overwrites the earlier value; a null entry is ignored.
            if (entry != null) Live[entry] = live;
        }

        internal static bool IsLive(ConfigEntryBase entry)
        {
            bool live;
            // A null entry, an unmarked entry or one marked false all return false.
            return entry != null && Live.TryGetValue(entry, out live) && live;
        }
    }
}
