// Stand-in for BepInEx, the loader that starts plug-ins inside the game: the plug-in attribute and
// base class, the registry of loaded plug-ins, and a log source for each plug-in.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        protected ManualLogSource Logger { get; }
    }

    public sealed class PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance)
    {
        public BepInPlugin Metadata { get; } = metadata;
        public BaseUnityPlugin Instance { get; } = instance;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Debug.Log($"[Info: {sourceName}] {data}");
        public void LogWarning(object data) => Debug.Log($"[Warning: {sourceName}] {data}");
        public void LogError(object data) => Debug.Log($"[Error: {sourceName}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new();

        /// <summary>The plug-in classes of an assembly, with their attributes.</summary>
        public static IEnumerable<(Type Type, BepInPlugin Metadata)> FindPlugins(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() is { } metadata)
                    yield return (type, metadata);
        }

        /// <summary>Puts the plug-in on a game object of its own, which runs its Awake, and registers it.</summary>
        public static void Load(Type type, BepInPlugin metadata)
        {
            if (PluginInfos.ContainsKey(metadata.GUID))
                throw new InvalidOperationException($"The plug-in {metadata.GUID} could not load because it is loaded already.");
            var plugin = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
            PluginInfos.Add(metadata.GUID, new PluginInfo(metadata, plugin));
        }
    }
}
