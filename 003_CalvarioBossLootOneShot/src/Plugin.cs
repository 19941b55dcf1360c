/*
 * Makes each networked ragdoll drop its loot at most once. A prefix on Ragdoll.SpawnLoot checks
 * and sets a flag stored in the ragdoll's ZDO. A second prefix, added at runtime, also blocks
 * EpicLoot's SpawnLoot postfix whenever that call was skipped, because Harmony still runs
 * postfixes when a prefix skips the original. Both prefixes share a thread-static flag: the
 * SpawnLoot prefix sets it, the EpicLoot guard reads it, and the finalizer clears it.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Calvario.BossLootOneShot
{
    [BepInPlugin("calvario.bosslootoneshot", "Boss Loot One Shot", "1.0.1")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// ZDO key marking that this ragdoll's loot has already been spawned.
        /// </summary>
        private const string LootProcessedKey = "calvario_ragdoll_loot_processed";
        /// <summary>
        /// Per-thread, so a skip decided in one SpawnLoot call only reaches the EpicLoot postfix
        /// running in that same call.
        /// </summary>
        [ThreadStatic]
        private static bool suppressCurrentSpawnLoot;

        private Harmony harmony;
        private bool epicLootPatched;

        private void Awake()
        {
            harmony = new Harmony("calvario.bosslootoneshot");
            harmony.PatchAll(typeof(Plugin).Assembly);
            PatchEpicLootCallback();
        }

        private void Start()
        {
            // Retried from Start in case the EpicLoot type did not resolve during Awake;
            // epicLootPatched keeps the patch from being applied twice.
            PatchEpicLootCallback();
        }

        private void PatchEpicLootCallback()
        {
            if (epicLootPatched)
            {
                return;
            }

            Type epicLootPatch =
                AccessTools.TypeByName("EpicLoot.Ragdoll_SpawnLoot_Patch");
            MethodInfo original = epicLootPatch != null
                ? AccessTools.Method(epicLootPatch, "Postfix")
                : null;
            MethodInfo prefix = AccessTools.Method(
                typeof(Plugin),
                nameof(GuardEpicLootCallback));
            if (original != null && prefix != null)
            {
                harmony.Patch(original, prefix: new HarmonyMethod(prefix));
                epicLootPatched = true;
                Logger.LogInfo(
                    "EpicLoot ragdoll loot callback is protected against repeated SpawnLoot calls.");
            }
            else
            {
                Logger.LogWarning(
                    "EpicLoot ragdoll loot callback was not found; vanilla ragdoll one-shot protection remains active.");
            }
        }

        /// <summary>
        /// Returning false skips EpicLoot's postfix, so it runs only when SpawnLoot itself was
        /// allowed.
        /// </summary>
        private static bool GuardEpicLootCallback()
        {
            return !suppressCurrentSpawnLoot;
        }

        [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.SpawnLoot))]
        private static class RagdollSpawnLootPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Ragdoll __instance)
            {
                // Reset first so a value left from an earlier call cannot block this one.
                suppressCurrentSpawnLoot = false;
                if (__instance == null)
                {
                    return true;
                }

                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    return true;
                }

                // Non-owners never spawn loot, so only the owner reads and writes the processed
                // flag.
                if (!view.IsOwner())
                {
                    suppressCurrentSpawnLoot = true;
                    return false;
                }

                ZDO zdo = view.GetZDO();
                if (zdo == null)
                {
                    return true;
                }

                // On the owner, the first call sees false, sets true and drops loot. A repeated
                // call sees true and is skipped together with EpicLoot's postfix.
                if (zdo.GetBool(LootProcessedKey, false))
                {
                    suppressCurrentSpawnLoot = true;
                    return false;
                }

                zdo.Set(LootProcessedKey, true);
                return true;
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                // Runs after the original and its postfixes, even when they threw, and passes any
                // exception through unchanged.
                suppressCurrentSpawnLoot = false;
                return __exception;
            }
        }
    }
}
