// Stands in for BepInEx 5's Chainloader: creates each plugin component from its [BepInPlugin] and lists it by GUID.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static GameObject manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Stand-in only: adds every [BepInPlugin] plugin of the assemblies to one kept "BepInEx_Manager" object.
        /// Each PluginInfo is listed before its component is added, so Awake already finds it.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(params Assembly[] assemblies)
        {
            var plugins = new List<BaseUnityPlugin>();
            foreach (var assembly in assemblies)
            {
                foreach (var type in assembly.GetTypes())
                {
                    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    if (manager == null)
                    {
                        manager = new GameObject("BepInEx_Manager");
                        UnityEngine.Object.DontDestroyOnLoad(manager);
                    }
                    var info = new PluginInfo { Metadata = metadata };
                    PluginInfos[metadata.GUID] = info;
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                    plugins.Add(info.Instance);
                }
            }
            return plugins;
        }

        /// <summary>Stand-in only: forgets the listed plugins and the manager object (between tests).</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
            manager = null;
        }
    }
}
