// Stand-in for the mod loader (loader): the plug-in attribute, the plug-in base class with its logger, and a chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info == null ? GetType().Name : info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        internal ManualLogSource(string source) { this.source = source; }
        /// <summary>
        /// Messages go straight to the engine's console log, unlike BepInEx, where a log source
        /// passes each message to registered listeners.
        /// </summary>
        void Write(string level, object data) { UnityEngine.Debug.Write("[" + level.PadRight(7) + ":" + source + "] " + data); }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads the plug-in DLLs of a folder and adds each [BepInPlugin] class to one manager GameObject.</summary>
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        public static List<BaseUnityPlugin> LoadPlugins(string folder)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var loaded = new List<BaseUnityPlugin>();
            foreach (var path in Directory.GetFiles(Path.GetFullPath(folder), "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    // An assembly already in the process (the host's own, or one loaded before) is used as it is.
                    var name = AssemblyName.GetAssemblyName(path).Name;
                    var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (BadImageFormatException) { continue; }
                foreach (var type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    if (ManagerObject.GetComponentsInChildren<BaseUnityPlugin>(true).Any(p => p.GetType() == type)) continue;
                    loaded.Add(AddPlugin(type));
                }
            }
            return loaded;
        }

        static BaseUnityPlugin AddPlugin(Type type)
        {
            var add = typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(type);
            return (BaseUnityPlugin)add.Invoke(ManagerObject, null);
        }
    }
}
