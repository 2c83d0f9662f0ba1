using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace DSP_Mod_Settings.Integration
{
    // Registry of per-mod option pages. Two entry points:
    //   * LoadInstalledMods — automatic: every loaded plugin except ourselves
    //     gets a generic page built by InstalledModsPage.
    //   * Register(string, build) — opt-in: a mod pushes its own page, built
    //     with UiFactory.
    internal static class ModOptionsRegistry
    {
        internal sealed class ModPage
        {
            public string Name;
            // Builds the page into the given parent and returns the laid-out
            // height.
            public Func<RectTransform, float> Build;
        }

        private static readonly List<ModPage> Pages = new List<ModPage>();

        /// <summary>
        /// This is the live list, so later loads and registrations show through it.
        /// </summary>
        public static IReadOnlyList<ModPage> All
        {
            get { return Pages; }
        }

        // Seeds generic pages for every BepInEx plugin in the Chainloader
        // table, sorted by name. Its own GUID is skipped. Returns how many
        // pages were loaded.
        public static int LoadInstalledMods()
        {
            // Clearing drops pages added through Register too, so a Register call made before this
            // is lost.
            Pages.Clear();

            List<PluginInfo> found = new List<PluginInfo>();
            try
            {
                foreach (KeyValuePair<string, PluginInfo> entry in Chainloader.PluginInfos)
                {
                    PluginInfo info = entry.Value;
                    if (info == null || info.Metadata == null)
                    {
                        continue;
                    }
                    if (string.Equals(info.Metadata.GUID,
                        "com.solvetor.DSP_mod_settings", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    found.Add(info);
                }
            }
            catch (Exception ex)
            {
                DSP_Mod_Settings_Plugin.Log.LogError(
                    "[ModSettings] could not read the plugin table: " + ex);
                // On failure the list has already been emptied and stays empty.
                return 0;
            }

            // Sorting uses Metadata.Name even when the page falls back to the GUID. An empty name
            // therefore sorts first.
            found.Sort(CompareByName);
            foreach (PluginInfo pinfo in found)
            {
                // Each page's build closure stays bound to its own plugin.
                PluginInfo captured = pinfo;
                string pageName = captured.Metadata.Name;
                if (string.IsNullOrEmpty(pageName))
                {
                    pageName = captured.Metadata.GUID;
                }
                Pages.Add(new ModPage
                {
                    Name = pageName,
                    Build = delegate(RectTransform parent)
                    {
                        // The page is rebuilt on every Build call; nothing is cached.
                        return InstalledModsPage.Build(parent, captured);
                    }
                });
            }
            return Pages.Count;
        }

        // Registers a mod's page. `build` receives the content root and
        // returns the laid-out height.
        public static void Register(string name, Func<RectTransform, float> build)
        {
            // Empty names and null builders are ignored. Names are not de-duplicated, and
            // registered pages follow the sorted ones unsorted.
            if (string.IsNullOrEmpty(name) || build == null)
            {
                return;
            }
            Pages.Add(new ModPage
            {
                Name = name,
                Build = build,
            });
        }

        private static int CompareByName(PluginInfo a, PluginInfo b)
        {
            return string.Compare(a.Metadata.Name, b.Metadata.Name,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
