/*
 * Keeps the list of option pages, each a name plus a builder that fills a RectTransform and
 * returns a float. LoadInstalledMods rebuilds the list from BepInEx's loaded-plugin table, sorted
 * by name, and Register appends extra pages after it. Because the reload clears the list first,
 * pages registered before a reload are lost.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace DSP_Mod_Settings.Integration
{
    internal static class ModOptionsRegistry
    {
        internal sealed class ModPage
        {
            public string Name;
            public Func<RectTransform, float> Build;
        }

        private static readonly List<ModPage> Pages = new List<ModPage>();

        public static IReadOnlyList<ModPage> All
        {
            get { return Pages; }
        }

        // Scan the plugin table and add a page for every installed mod except
        // ourselves. Idempotent: clears previous entries first.
        public static int LoadInstalledMods()
        {
            Pages.Clear();

            // Plugins are gathered first, so a failure while enumerating returns 0 with the list
            // left empty.
            List<PluginInfo> infos = new List<PluginInfo>();
            try
            {
                foreach (KeyValuePair<string, PluginInfo> entry in Chainloader.PluginInfos)
                {
                    PluginInfo info = entry.Value;
                    if (info == null || info.Metadata == null)
                    {
                        continue;
                    }

                    // Skips this settings add-on's own entry by its GUID.
                    if (string.Equals(info.Metadata.GUID, ManifesteInfos.GUID, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    infos.Add(info);
                }
            }
            catch (Exception ex)
            {
                DSP_Mod_Settings_Plugin.Log.LogError("[ModSettings] could not read the plugin table: " + ex);
                return 0;
            }

            // Sorted by display name, ignoring case.
            infos.Sort(CompareByName);

            for (int i = 0; i < infos.Count; i++)
            {
                // Each lambda captures its own copy, so every page builds for its own plugin.
                PluginInfo captured = infos[i];
                string pageName = captured.Metadata.Name;
                // A plugin with no display name is listed under its GUID.
                if (string.IsNullOrEmpty(pageName))
                {
                    pageName = captured.Metadata.GUID;
                }

                Pages.Add(new ModPage
                {
                    Name = pageName,
                    Build = parent => InstalledModsPage.Build(parent, captured)
                });
            }

            return Pages.Count;
        }

        /// <summary>
        /// Ignores an empty name or null builder; there is no duplicate check, so pages appear in
        /// call order.
        /// </summary>
        public static void Register(string name, Func<RectTransform, float> build)
        {
            if (string.IsNullOrEmpty(name) || build == null)
            {
                return;
            }

            Pages.Add(new ModPage { Name = name, Build = build });
        }

        /// <summary>
        /// A null display name sorts before any other name.
        /// </summary>
        private static int CompareByName(PluginInfo a, PluginInfo b)
        {
            return string.Compare(a.Metadata.Name, b.Metadata.Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
