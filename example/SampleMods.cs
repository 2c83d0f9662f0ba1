/*
 * Three sample plug-ins for the example host: one with plain config entries of each type the rows
 * handle, one that ships a page.cfg, and one that registers its page through ModSettingsApi.
 */
using BepInEx;
using BepInEx.Configuration;
using DSP_Mod_Settings;
using UnityEngine;

namespace ExampleHost
{
    /// <summary>
    /// The type of the Quality entry, whose default is Medium.
    /// </summary>
    public enum Quality { Low, Medium, High }

    [BepInPlugin("example.plain", "Plain Sample", "1.0.0")]
    public class PlainSample : BaseUnityPlugin
    {
        private void Awake()
        {
            // One entry for each kind of value the rows handle. A value already stored in
            // example.plain.cfg wins over these defaults.
            Config.Bind("General", "Enabled", true, "Turns the sample on.");
            Config.Bind("General", "Count", 3, "A plain number.");
            // The range clamps the entry: for example a stored 9 becomes 5.
            Config.Bind("General", "Speed", 1.5f, new ConfigDescription("A ranged number.", new AcceptableValueRange<float>(0.5f, 5f)));
            Config.Bind("General", "Quality", Quality.Medium, "An enum.");
            // A value that is not in the list falls back to the first item, "Small".
            Config.Bind("General", "Size", "Medium", new ConfigDescription("A listed string.", new AcceptableValueList<string>("Small", "Medium", "Large")));
            Config.Bind("General", "Greeting", "Hello", "Free text.");
            Config.Bind("Items", "FuelId", 1001, "One item id.");
            // Several ids are kept as one comma-separated string, and 1003 is not in the host's
            // item table.
            Config.Bind("Items", "BlockedIds", "1002,1003", "Several item ids.");
            Config.Bind("Keys", "ToggleKey", KeyCode.F5, "A key.");
            Config.Bind("Keys", "OpenShortcut", new KeyboardShortcut(KeyCode.O, KeyCode.LeftControl), "A key combination.");
        }
    }

    [BepInPlugin("example.declarative", "Declarative Sample", "1.1.0")]
    public class DeclarativeSample : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Gameplay", "Speed", 4f, "Walking speed.");
            Config.Bind("Gameplay", "Difficulty", "Normal", "Difficulty.");
            // Jump and Dash are plain strings. Whether they show as key boxes depends on the key
            // or keycombination part of their page.cfg entry.
            Config.Bind("Keys", "Jump", "Space", "Jump key.");
            Config.Bind("Keys", "Dash", "LeftShift + D", "Dash keys.");
            Config.Bind("Misc", "Note", "none", "Not listed in page.cfg.");
        }
    }

    [BepInPlugin("example.registering", "Registering Sample", "2.0.0")]
    public class RegisteringSample : BaseUnityPlugin
    {
        /// <summary>
        /// These fields are the only storage for the registered options: each option reads and
        /// writes them through the lambdas below, and no .cfg entry is bound for them.
        /// </summary>
        public int Count = 2;
        public float Volume = 0.5f;
        public int Level = 3;
        public float Zoom = 1f;
        public string Title = "Sample";
        public string Mode = "Fast";
        public string Key = "F6";
        public string Combo = "Ctrl+K";

        private void Awake()
        {
            // Both tabs are registered under the same GUID, which the BaseUnityPlugin constructor
            // took from the attribute.
            ModSettingsApi.RegisterTab(Info.Metadata.GUID, "Main")
                .Group("Numbers")
                .Int("Count", () => Count, v => Count = v)
                .Float("Volume", () => Volume, v => Volume = v, false)
                .IntRange("Level", () => Level, v => Level = v, 1, 10)
                .FloatRange("Zoom", () => Zoom, v => Zoom = v, 0.5f, 4f, false);
            ModSettingsApi.RegisterTab(Info.Metadata.GUID, "More")
                .Group("Words")
                .Text("Title", () => Title, v => Title = v)
                .Selection("Mode", () => Mode, v => Mode = v, new[] { "Slow", "Fast" })
                .Key("Key", () => Key, v => Key = v)
                .KeyCombination("Combo", () => Combo, v => Combo = v);
        }
    }
}
