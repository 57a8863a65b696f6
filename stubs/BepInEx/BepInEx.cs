// A plain stand-in for the BepInEx mod loader, which can't be had here: only what the plugin uses,
// and a loader that creates a plugin, registers it and calls its Awake, then its OnDestroy.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BepInEx
{
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
    }

    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
    }

    public sealed class PluginLogger(string name)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{name}] {data}");
    }

    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin() => Logger = new(GetType().GetCustomAttribute<BepInPlugin>()!.Name);

        protected PluginLogger Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public sealed class PluginInfo(BaseUnityPlugin instance)
    {
        public BaseUnityPlugin Instance { get; } = instance;
    }

    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        // As at game start.
        public static void Load(Type type)
        {
            var plugin = (BaseUnityPlugin)Activator.CreateInstance(type)!;
            PluginInfos[type.GetCustomAttribute<BepInPlugin>()!.GUID] = new(plugin);
            Call(plugin, "Awake");
        }

        // As at game exit.
        public static void Unload(string guid)
        {
            if (PluginInfos.Remove(guid, out var info)) Call(info.Instance, "OnDestroy");
        }

        private static void Call(BaseUnityPlugin plugin, string name) =>
            plugin.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
    }
}
