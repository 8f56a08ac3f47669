// Stand-in for BepInEx: plugin attributes and infos, the chainloader that loads plugins, and log sources that print each line.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Name and Version are dropped in this stub; BepInEx keeps both on the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
        }

        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        /// <summary>
        /// Both arguments are ignored in this stub, while BepInEx keeps them and uses them to order
        /// plugins and to skip any plugin whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        /// <summary>The path of the plugin's dll.</summary>
        public string Location { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false)[0];
            Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info);
            Info = info;
        }

        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads plugins as BepInEx does: every plugin is listed first, then each is created and its Awake
        /// runs, in the order given.
        /// </summary>
        public static void Load(params Type[] pluginTypes)
        {
            foreach (Type type in pluginTypes)
            {
                var metadata = (BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), false)[0];
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
            }
            // Plugins start in the order given, with no sorting by dependency; BepInEx sorts them
            // so that each plugin's dependencies load first.
            foreach (Type type in pluginTypes)
            {
                var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
                plugin.Info.Instance = plugin;
                // Unity sends Awake as a message, whatever the method's access.
                MethodInfo awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                awake?.Invoke(plugin, null);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>Every line any source wrote, as printed.</summary>
        public static List<string> Lines { get; } = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (Logger.Lines)
                Logger.Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
