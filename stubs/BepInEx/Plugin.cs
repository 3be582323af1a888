// Small working replacement for the plug-in loader: the plug-in attributes, BaseUnityPlugin with its Config,
// Logger and Info, and the Chainloader that loads a plug-in the way the loader does.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Takes its metadata from [BepInPlugin] and its config file and log from the Chainloader's root folder.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Bootstrap.Chainloader.ConfigPath, metadata.GUID + ".cfg"), true);
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loader's root: BepInEx/config and BepInEx/LogOutput.log live under it.</summary>
        public static string RootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath { get { return Path.Combine(RootPath, "BepInEx", "config"); } }
        public static string LogPath { get { return Path.Combine(RootPath, "BepInEx", "LogOutput.log"); } }

        public static void Initialize(string rootPath)
        {
            RootPath = Path.GetFullPath(rootPath);
            Directory.CreateDirectory(ConfigPath);
        }

        /// <summary>Loads the assembly, finds its [BepInPlugin] class and adds it to a new game object, which calls its Awake.</summary>
        public static BaseUnityPlugin LoadPlugin(string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            Type pluginType = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            new ManualLogSource("BepInEx").LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
            return (BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error  ", data); }

        /// <summary>Writes "[Level  :Source] text" to the console and to BepInEx/LogOutput.log.</summary>
        private void Log(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            Directory.CreateDirectory(Path.GetDirectoryName(Bootstrap.Chainloader.LogPath));
            File.AppendAllText(Bootstrap.Chainloader.LogPath, line + Environment.NewLine);
        }
    }
}
