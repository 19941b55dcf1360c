/*
 * Gathers the partner assemblies, then each Calvario*.dll beside the program, and scans all their
 * types once in that order. Whether a plug-in's hard dependencies are met depends on that order,
 * because only the GUIDs of plug-ins added earlier in the scan count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// BepInEx's part and no more: loads the partner mods, then the plug-ins found beside this
    /// program, and adds each [BepInPlugin] class whose hard dependencies are loaded as a component
    /// of one GameObject, which runs its Awake.
    /// </summary>
    public static class Loader
    {
        private static readonly string[] Partners = { "EpicLoot", "CreatureManager", "NoVikingLeftBehind", "CharacterProgressionMod" };

        public static GameObject Load()
        {
            var assemblies = Partners.Select(name => Assembly.Load(name)).ToList();
            // Ordinal sorting fixes the load order regardless of culture or the order the file
            // system lists files in. For example, CalvarioB.dll comes before Calvarioa.dll, since
            // uppercase letters sort first.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "Calvario*.dll").OrderBy(file => file, StringComparer.Ordinal))
            {
                assemblies.Add(Assembly.Load(AssemblyName.GetAssemblyName(file)));
            }
            var manager = new GameObject("BepInEx_Manager");
            var loaded = new HashSet<string>();
            foreach (Type type in assemblies.SelectMany(assembly => assembly.GetTypes()))
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null)
                {
                    continue;
                }
                // Soft dependencies never block a plug-in. A hard dependency counts only if its
                // plug-in was added earlier in this loop, so a type that depends on one scanned
                // later is skipped for good.
                string[] missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(dependency => dependency.Flags == BepInDependency.DependencyFlags.HardDependency && !loaded.Contains(dependency.DependencyGUID))
                    .Select(dependency => dependency.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Console.WriteLine($"[Error  :   BepInEx] Could not load [{info.Name} {info.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                manager.AddComponent(type);
                loaded.Add(info.GUID);
            }
            return manager;
        }
    }
}
