namespace DSP_Mod_Settings {
    // contains general infos for the mod's manifesto
    public static class ManifesteInfos {
        /// <summary>
        /// the unique id of the mod
        /// </summary>
        public const string GUID = "com.solvetor.DSP_mod_settings";
        /// <summary>
        /// the name of the mod
        /// </summary>
        public const string PluginName = "DSP_mod_settings";
        /// <summary>
        /// the version string of the mod
        /// </summary>
        public const string VersionString = "0.2.3";
    }
}
