// BepInEx stand-in: plug-in attributes, BaseUnityPlugin with Config and Logger, and the loader that starts plug-ins.
using System;
using System.Collections.Generic;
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
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Message, Info, Debug }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Start here is handed the assemblies to search, unlike BepInEx, whose Chainloader.Start()
    /// takes no arguments and finds the plug-in assemblies itself.
    /// </summary>
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new("BepInEx");
        public static GameObject ManagerObject { get; private set; }
        /// <summary>
        /// Maps each GUID straight to the plug-in component, unlike BepInEx, which exposes
        /// Chainloader.PluginInfos of PluginInfo objects.
        /// </summary>
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new();

        /// <summary>Finds the [BepInPlugin] classes in the assemblies, orders them by their dependencies and adds each to the manager object.</summary>
        public static void Start(params Assembly[] assemblies)
        {
            ManagerObject ??= new GameObject("BepInEx_Manager");
            var found = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var loaded = new HashSet<string>(Plugins.Where(p => p.Value).Select(p => p.Key));
            var visiting = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g)) Load(guid, found, loaded, visiting);
        }

        private static bool Load(string guid, Dictionary<string, Type> found, HashSet<string> loaded, HashSet<string> visiting)
        {
            if (loaded.Contains(guid)) return true;
            if (!found.TryGetValue(guid, out Type type) || !visiting.Add(guid)) return false;
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
            {
                bool present = Load(dependency.DependencyGUID, found, loaded, visiting);
                if (!present && dependency.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                {
                    Log.LogError("Could not load [" + type.GetCustomAttribute<BepInPlugin>().Name + "] because it has a missing dependency: " + dependency.DependencyGUID);
                    return false;
                }
            }
            var info = type.GetCustomAttribute<BepInPlugin>();
            Log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
            Plugins[guid] = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            loaded.Add(guid);
            return true;
        }
    }
}
