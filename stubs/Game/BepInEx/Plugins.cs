// Stand-in for BepInEx's plug-in base, attributes, paths, logging and chainloader (not BepInEx's code).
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }

    public static class Paths
    {
        // Under the working folder, read at each use so a test may change folder first.
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin]");
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), false, Info);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        /// <summary>
        /// Writes straight to the console. In BepInEx the level is a LogLevel value rather than a
        /// string, and the source raises an event for the registered log listeners.
        /// </summary>
        public void Log(string level, object data) =>
            System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Every *.dll in the folder, in name order.
        public static List<BaseUnityPlugin> LoadPlugins(string folder)
        {
            List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();
            foreach (string dll in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                loaded.AddRange(LoadPlugin(dll));
            }
            return loaded;
        }

        // Each [BepInPlugin] class of the DLL goes onto a new GameObject kept across scenes.
        public static List<BaseUnityPlugin> LoadPlugin(string dllPath)
        {
            List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();
            Plugins.RemoveAll(p => !p);
            // BepInDependency is never read, so plugins load in file and type order; BepInEx sorts
            // plugins by their dependencies and skips those whose dependencies are missing.
            foreach (Type type in PluginTypes(dllPath))
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (Plugins.Any(p => p.Info.GUID == info.GUID))
                {
                    Log.LogWarning($"Skipping [{info.Name} {info.Version}]: already loaded");
                    continue;
                }
                Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                GameObject go = new GameObject(info.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                BaseUnityPlugin plugin = (BaseUnityPlugin)go.AddComponent(type);
                Plugins.Add(plugin);
                loaded.Add(plugin);
            }
            return loaded;
        }

        private static IEnumerable<Type> PluginTypes(string dllPath)
        {
            Assembly asm;
            Type[] types;
            try
            {
                // An assembly of that name already loaded (e.g. referenced by the host) is reused.
                string name = AssemblyName.GetAssemblyName(dllPath).Name;
                asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                      ?? Assembly.LoadFrom(dllPath);
                types = asm.GetTypes();
            }
            catch (BadImageFormatException) { return new Type[0]; }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                                    && t.GetCustomAttribute<BepInPlugin>() != null);
        }
    }
}
