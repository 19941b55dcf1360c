/*
 * Limits how far EpicLoot resistance can reduce damage, and makes sure hostile monsters still deal
 * a minimum amount of damage to players. On load it binds three settings, finds EpicLoot's
 * resistance method by name and adds a postfix that raises the remaining-damage multiplier it
 * returns to a floor. If that method is missing, it logs an error and installs no patches at all.
 * Otherwise two Harmony prefixes act as a pair on each hit. The RPC_Damage prefix records the
 * hit's total damage as it arrives, keyed by the HitData object, and the ApplyDamage prefix
 * consumes that record and tops the hit up to the configured floor.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Calvario.EpicLootResistanceCap
{
    [BepInPlugin("calvario.epiclootresistancecap", "Epic Loot Resistance Cap", "1.0.1")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Read by the postfix on every resistance calculation; its 0–95 range keeps the multiplier
        /// at 0.05 or above, so no damage type becomes immune.
        /// </summary>
        private static ConfigEntry<float> maximumResistance;
        private static ConfigEntry<float> hostileMonsterDamageFloor;
        private static ConfigEntry<float> minimumMonsterDamage;

        private void Awake()
        {
            maximumResistance = Config.Bind(
                "General",
                "MaximumResistancePercent",
                75.0f,
                new ConfigDescription(
                    "Maximum combined EpicLoot resistance for every physical and elemental damage type. Values below 100 prevent immunity.",
                    new AcceptableValueRange<float>(0.0f, 95.0f)));
            hostileMonsterDamageFloor = Config.Bind(
                "General",
                "HostileMonsterFinalDamageFloorPercent",
                5.0f,
                new ConfigDescription(
                    "Minimum final damage from hostile monsters as a percentage of damage before resistance and armor.",
                    new AcceptableValueRange<float>(0.0f, 100.0f)));
            minimumMonsterDamage = Config.Bind(
                "General",
                "MinimumHostileMonsterDamage",
                1.0f,
                new ConfigDescription(
                    "Absolute minimum final damage for a valid hostile-monster hit.",
                    new AcceptableValueRange<float>(0.0f, 100.0f)));

            // The type is looked up by name across loaded assemblies, so an absent or renamed
            // EpicLoot type gives null here rather than an exception.
            System.Type resistanceType = FindType("EpicLoot.MagicItemEffects.ModifyResistance");
            MethodInfo cappedResistance = resistanceType == null
                ? null
                : AccessTools.Method(resistanceType, "GetCappedResistanceValue", new[] { typeof(Player), typeof(string), typeof(float) });
            MethodInfo clampMethod = typeof(Plugin).GetMethod(nameof(CapRemainingDamageMultiplier), BindingFlags.NonPublic | BindingFlags.Static);

            if (cappedResistance == null || clampMethod == null)
            {
                Logger.LogError("EpicLoot resistance calculation was not found; resistance cap was not applied.");
                return;
            }

            // Running last lets this postfix see, and raise, whatever result other postfixes on
            // the same method produced.
            var clampPatch = new HarmonyMethod(clampMethod) { priority = Priority.Last };
            var harmony = new Harmony("calvario.epiclootresistancecap");
            harmony.Patch(original: cappedResistance, postfix: clampPatch);
            // PatchAll installs the two nested patch classes; because it sits after the early
            // return, the damage floor is only active when the resistance cap is.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo($"Combined EpicLoot physical and elemental resistance is capped at {maximumResistance.Value}%.");
        }

        private static System.Type FindType(string fullName)
        {
            foreach (System.Reflection.Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                // The first assembly that defines the name wins; throwOnError false lets the
                // search go on past assemblies without it.
                System.Type type = assembly.GetType(fullName, throwOnError: false);
                if (type != null) return type;
            }
            return null;
        }

        // Keeps the remaining damage multiplier from falling below the one
        // allowed by the configured maximum resistance.
        private static void CapRemainingDamageMultiplier(ref float __result)
        {
            // Falls back to the default if Awake has not bound the setting yet.
            float cap = maximumResistance != null ? maximumResistance.Value : 75.0f;
            // With a cap of 75, the minimum multiplier is 1 - 0.75 = 0.25, so at most 75% of the
            // damage is removed.
            float minimumMultiplier = 1.0f - Mathf.Clamp(cap, 0.0f, 95.0f) / 100.0f;
            // Only raises the result; a multiplier already above the floor is left unchanged.
            __result = Mathf.Max(__result, minimumMultiplier);
        }

        /// <summary>
        /// A hit on a player by an attacker that is neither a player, tamed,
        /// nor player-spawned.
        /// </summary>
        private static bool IsHostileMonsterHit(Character target, HitData hit)
        {
            if (target == null || hit == null || !target.IsPlayer()) return false;
            Character attacker = hit.GetAttacker();
            // A hit with no attacker, such as one from the environment, never counts.
            return attacker != null && !attacker.IsPlayer() && !attacker.IsTamed() && attacker.GetFaction() != Character.Faction.PlayerSpawned;
        }

        private sealed class CapturedDamage { internal float Value; }
        /// <summary>
        /// Entries do not keep a HitData alive, and they vanish once the hit is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, CapturedDamage> capturedDamage = new ConditionalWeakTable<HitData, CapturedDamage>();

        /// <summary>
        /// Records the total damage of a hostile monster hit when it arrives.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class CaptureIncomingMonsterDamage
        {
            /// <summary>
            /// Running first records the damage before other prefixes on RPC_Damage change the hit.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            [HarmonyPrefix]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (!IsHostileMonsterHit(__instance, hit)) return;
                // Add throws on an existing key, so any earlier record for the same HitData is
                // removed first.
                capturedDamage.Remove(hit);
                capturedDamage.Add(hit, new CapturedDamage { Value = Mathf.Max(0.0f, hit.GetTotalDamage()) });
            }
        }

        /// <summary>
        /// Raises the damage of a recorded hit to the configured floor before it is applied.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class EnforceFinalMonsterDamageFloor
        {
            /// <summary>
            /// Running last measures the damage after other ApplyDamage prefixes have changed it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            [HarmonyPrefix]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (!IsHostileMonsterHit(__instance, hit) || !capturedDamage.TryGetValue(hit, out CapturedDamage capture)) return;
                // Each record is used once, so a later ApplyDamage for the same hit gets no floor.
                capturedDamage.Remove(hit);
                float incoming = capture.Value;
                if (incoming <= 0.0f) return;

                float percent = hostileMonsterDamageFloor != null ? hostileMonsterDamageFloor.Value : 5.0f;
                float absolute = minimumMonsterDamage != null ? minimumMonsterDamage.Value : 1.0f;
                // With incoming 200, floor 5% and minimum 1, the floor is max(1, 10) = 10; a final
                // total of 4 gets 6 added.
                float minimumFinalDamage = Mathf.Max(absolute, incoming * Mathf.Clamp(percent, 0.0f, 100.0f) / 100.0f);
                float finalDamage = Mathf.Max(0.0f, hit.GetTotalDamage());
                if (finalDamage < minimumFinalDamage)
                    hit.m_damage.m_damage += minimumFinalDamage - finalDamage;
            }
        }
    }
}
