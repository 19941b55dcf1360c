using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Calvario.EpicLootMovementSpeedCap
{
    [BepInPlugin("calvario.epiclootmovementspeedcap", "Epic Loot Movement Speed Cap", "1.0.0")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        const float MaximumEpicLootBonus = 0.75f;

        void Awake()
        {
            var type = FindType("EpicLoot.MagicItemEffects.ModifyMovementSpeed");
            var method = type == null ? null : AccessTools.Method(type, "GetModifyMovementSpeedAmount", new[] { typeof(Player) });
            if (method == null)
            {
                Logger.LogError("EpicLoot movement-speed calculation was not found; cap was not applied.");
                return;
            }
            new Harmony("calvario.epiclootmovementspeedcap").Patch(method, postfix: new HarmonyMethod(typeof(Plugin).GetMethod("CapPostfix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            Logger.LogInfo("Total movement-speed bonus supplied by EpicLoot is capped at +75%.");
        }

        static Type FindType(string fullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(fullName, false);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        static void CapPostfix(ref float __result)
        {
            __result = Mathf.Min(__result, MaximumEpicLootBonus);
        }
    }
}
