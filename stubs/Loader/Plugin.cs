// Stands in for BepInEx 5's plugin base, its plugin attributes, PluginInfo and Paths (the run's folders as settings).
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        readonly PluginInfo info;
        ManualLogSource logger;
        ConfigFile config;

        /// <summary>
        /// A type without [BepInPlugin] still gets a PluginInfo with null Metadata here, and Logger
        /// and Config fall back to its type name; BepInEx 5 throws in this constructor instead.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            PluginInfo info;
            if (metadata != null && Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info) && info.Instance == null) info.Instance = this;
            else info = new PluginInfo { Metadata = metadata, Instance = this };
            this.info = info;
        }

        protected ManualLogSource Logger
        {
            get { return logger ?? (logger = new ManualLogSource(info.Metadata != null ? info.Metadata.Name : GetType().Name)); }
        }

        protected ConfigFile Config
        {
            get
            {
                if (config == null)
                {
                    string guid = info.Metadata != null ? info.Metadata.GUID : GetType().FullName;
                    // Built on first use and saved at once (saveOnInit true); BepInEx 5 creates it
                    // in the constructor without saving.
                    config = new ConfigFile(Paths.ConfigPath == null ? null : Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
                }
                return config;
            }
        }
    }

    public static class Paths
    {
        static bool set;
        static string configPath, logPath;

        /// <summary>Folder of the .cfg files; null keeps settings in memory only.</summary>
        public static string ConfigPath { get { FromEnvironment(); return configPath; } set { set = true; configPath = value; } }

        /// <summary>Log file every ManualLogSource appends to; null writes none.</summary>
        public static string LogPath { get { FromEnvironment(); return logPath; } set { set = true; logPath = value; } }

        /// <summary>Stand-in only: ConfigPath = root/config, LogPath = root/LogOutput.log.</summary>
        public static void SetRoot(string root)
        {
            set = true;
            configPath = root == null ? null : Path.Combine(root, "config");
            logPath = root == null ? null : Path.Combine(root, "LogOutput.log");
        }

        static void FromEnvironment()
        {
            if (set) return;
            SetRoot(Environment.GetEnvironmentVariable("BEPINEX_ROOT") is string root && root.Length > 0 ? root : null);
        }
    }
}
