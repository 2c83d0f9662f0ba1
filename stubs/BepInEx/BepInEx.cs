/*
 * Stand-in for BepInEx, the mod loader that hosts the plug-in: the plug-in attributes,
 * BaseUnityPlugin with its Logger, Config and Info, PluginInfo, the loaded-plugin table and a log
 * source that writes to the console. The host fills Chainloader.PluginInfos and adds each plug-in
 * as a component, as BepInEx does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }

        public string ProcessName { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    /// <summary>Where the loader keeps the plug-ins' .cfg files; the host may point it elsewhere.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Takes the plug-in's entry from the loaded-plugin table, as BepInEx does.</summary>
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            PluginInfo info;
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info))
            {
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
                Bootstrap.Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error  ", data); }

        private void Log(string level, object data)
        {
            Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}
