/*
 * Reads the page.cfg that a mod may ship beside its assembly, which declares how its config
 * entries are laid out on its settings page. One declaration a line; blank lines and lines that
 * start with '#' are skipped:
 *   tab Title                  opens a tab (and closes the current group)
 *   group Title                opens a group within the current tab
 *   entry Section/Key | Label | key | keycombination | options A,B,C | range Min Max | live
 * An entry binds a config entry by section and key; every part after the first is optional, and
 * the label defaults to the key. A line that cannot be read is reported in the problem and left
 * out, and the rest of the file is still used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;

namespace DSP_Mod_Settings.Integration
{
    internal sealed class SettingsFile
    {
        private const string FileName = "page.cfg";

        internal sealed class Option
        {
            internal string Section;
            internal string Key;
            internal string Name;
            internal string Tab;
            internal string Group;
            internal int Line;
            internal bool Live;
            internal string Type;
            internal string[] Options;
            internal float? Min;
            internal float? Max;
        }

        internal string Source;
        internal readonly List<Option> Options = new List<Option>();

        /// <summary>
        /// The mod's parsed page.cfg, or null when it ships none or it cannot be read. Problem
        /// names a file that cannot be read and each bad line, and is null otherwise.
        /// </summary>
        internal static SettingsFile Find(PluginInfo info, out string problem)
        {
            problem = null;
            if (info == null || string.IsNullOrEmpty(info.Location)) return null;
            string path = Path.Combine(Path.GetDirectoryName(info.Location) ?? string.Empty, FileName);
            if (!File.Exists(path)) return null;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception ex)
            {
                problem = FileName + ": could not be read (" + ex.Message + ")";
                return null;
            }

            var file = new SettingsFile();
            file.Source = FileName;
            var bad = new List<string>();
            string tab = null;
            string group = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string word = FirstWord(line, out string rest);
                string error = null;
                switch (word.ToLowerInvariant())
                {
                    case "tab":
                        if (rest.Length == 0) error = "a tab needs a title";
                        else { tab = rest; group = null; }
                        break;
                    case "group":
                        if (rest.Length == 0) error = "a group needs a title";
                        else group = rest;
                        break;
                    case "entry":
                        Option option = ParseEntry(rest, out error);
                        if (option == null) break;
                        option.Tab = tab;
                        option.Group = group;
                        option.Line = i + 1;
                        file.Options.Add(option);
                        break;
                    default:
                        error = "unknown declaration \"" + word + "\"";
                        break;
                }
                if (error != null) bad.Add("line " + (i + 1) + ": " + error + ", line ignored");
            }
            if (bad.Count > 0) problem = FileName + ": " + string.Join("; ", bad.ToArray());
            return file;
        }

        private static Option ParseEntry(string text, out string error)
        {
            error = null;
            string[] parts = text.Split('|');
            string target = parts[0].Trim();
            int slash = target.LastIndexOf('/');
            if (slash <= 0 || slash == target.Length - 1)
            {
                error = "an entry needs Section/Key";
                return null;
            }
            var option = new Option();
            option.Section = target.Substring(0, slash).Trim();
            option.Key = target.Substring(slash + 1).Trim();
            option.Name = parts.Length > 1 && parts[1].Trim().Length > 0 ? parts[1].Trim() : option.Key;
            for (int i = 2; i < parts.Length; i++)
            {
                string word = FirstWord(parts[i].Trim(), out string rest);
                switch (word.ToLowerInvariant())
                {
                    case "live":
                        option.Live = true;
                        break;
                    case "key":
                    case "keycombination":
                        option.Type = word.ToLowerInvariant();
                        break;
                    case "options":
                        option.Options = rest.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int j = 0; j < option.Options.Length; j++) option.Options[j] = option.Options[j].Trim();
                        break;
                    case "range":
                        string[] bounds = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        float min, max;
                        if (bounds.Length != 2
                            || !float.TryParse(bounds[0], NumberStyles.Float, CultureInfo.InvariantCulture, out min)
                            || !float.TryParse(bounds[1], NumberStyles.Float, CultureInfo.InvariantCulture, out max))
                        {
                            error = "a range needs two numbers";
                            return null;
                        }
                        option.Min = min;
                        option.Max = max;
                        break;
                    default:
                        error = "unknown entry part \"" + parts[i].Trim() + "\"";
                        return null;
                }
            }
            return option;
        }

        private static string FirstWord(string text, out string rest)
        {
            int space = text.IndexOf(' ');
            rest = space < 0 ? string.Empty : text.Substring(space + 1).Trim();
            return space < 0 ? text : text.Substring(0, space);
        }
    }
}
