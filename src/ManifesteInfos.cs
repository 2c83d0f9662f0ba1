/*
 * Holds the plugin's identity strings as constants, which the compiler copies into each using
 * assembly.
 */
using BepInEx;

namespace DSP_Mod_Settings
{
    public static class ManifesteInfos
    {
        public const string GUID = "com.solvetor.DSP_mod_settings";
        public const string PluginName = "DSP_mod_settings";
        public const string VersionString = "0.2.5";
    }

}
