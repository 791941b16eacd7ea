// Stand-in for the BepInEx chainloader: finds a plug-in assembly's [BepInPlugin] classes and starts them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void LoadPlugins(Assembly assembly)
        {
            List<Type> types = assembly.GetTypes()
                .Where(type => !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            // Every plug-in is recorded before any starts, so an Awake can see the others.
            foreach (Type type in types)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            }
            // Plug-ins start in reflection order with no dependency sorting, each on its own
            // object, unlike BepInEx, which adds them all to one manager object.
            foreach (Type type in types)
            {
                PluginInfo info = PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID];
                Log.LogInfo($"Loading [{info}]");
                GameObject holder = new GameObject(info.Metadata.GUID);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                holder.AddComponent(type);
            }
            Log.LogMessage($"Chainloader startup complete: {types.Count} plugin(s) loaded");
        }
    }
}
