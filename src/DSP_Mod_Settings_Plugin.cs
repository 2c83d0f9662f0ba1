/*
 * Entry point of the BepInEx plugin. On load it publishes the plugin logger through a static
 * field, then applies the Harmony patches declared in OptionWindowPatch under the plugin GUID.
 * When the plugin object is destroyed it removes those patches. When the application quits it
 * calls ItemListWindow.Shutdown. Each step logs its own exception instead of letting it escape.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using DSP_Mod_Settings.Integration;
using DSP_Mod_Settings.Patches;
using HarmonyLib;

namespace DSP_Mod_Settings
{
    // Tell BepInEx this is a plugin...
    [BepInPlugin(ManifesteInfos.GUID, ManifesteInfos.PluginName, "0.2.3")]
    // ...and that it only loads inside the game process.
    [BepInProcess("DSPGAME.exe")]
    public class DSP_Mod_Settings_Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Stays null until Awake runs. ModSettingsApi.Warn checks it before logging.
        /// </summary>
        public static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Log.LogInfo("Loaded!");

            try
            {
                _harmony = new Harmony(ManifesteInfos.GUID);
                _harmony.PatchAll(typeof(OptionWindowPatch));
                Log.LogInfo("[ModSettings] OptionWindow patched");
            }
            catch (Exception ex)
            {
                Log.LogError("[ModSettings] OptionWindow patch failed: " + ex);
            }

        }

        private void OnDestroy()
        {
            // If the Harmony constructor threw in Awake, the field was never assigned, so there is
            // nothing to unpatch.
            if (_harmony == null) return;
            try { _harmony.UnpatchSelf(); }
            catch (Exception ex) { Log.LogError(ex.ToString()); }
        }

        private void OnApplicationQuit()
        {
            try { ItemListWindow.Shutdown(); }
            catch (Exception ex) { Log.LogError(ex.ToString()); }
        }
    }
}
