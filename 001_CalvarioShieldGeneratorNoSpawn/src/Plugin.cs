/*
 * Blocks creature spawns inside active Shield Generator domes by patching the game's spawn methods
 * with Harmony. Awake binds the Enabled setting, applies the attribute-marked patch classes, then
 * patches a creature-manager spawn method looked up by name if it exists. Each patch asks
 * IsProtected about a position and, when it is inside a shield, forces the spawn to fail.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Calvario.ShieldGeneratorNoSpawn
{
    [BepInPlugin("calvario.shieldgeneratornospawn", "Shield Generator No Spawn", "1.0.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake; IsProtected treats a null entry as disabled.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        private void Awake()
        {
            Enabled = Config.Bind("General", "Enabled", true, "Prevent creature spawning inside active Shield Generator domes.");
            var harmony = new Harmony("calvario.shieldgeneratornospawn");
            harmony.PatchAll(typeof(Plugin).Assembly);
            var manager = AccessTools.TypeByName("CreatureManager.CreatureKarmaManager");
            // Yields null when that type or method is absent, so the check below skips this extra
            // patch.
            var target = AccessTools.Method(manager, "TrySpawnCreature");
            var guard = AccessTools.Method(typeof(Plugin), nameof(RejectProtectedEnforcer));
            if (target != null && guard != null)
            {
                harmony.Patch(target, prefix: new HarmonyMethod(guard));
                Logger.LogInfo("CreatureManager Karma Enforcer and minion spawning is protected by active shields.");
            }
            else Logger.LogWarning("CreatureManager Enforcer spawn method was not found; standard spawn protection is still active.");
            Logger.LogInfo("Active Shield Generator domes now block natural, raid, nest, fixed-spawner, and Enforcer creature spawns.");
        }

        internal static bool IsProtected(Vector3 point)
        {
            // Short-circuits, so the inside-shield test runs only when enabled and at least one
            // shield exists.
            return Enabled != null && Enabled.Value && ShieldGenerator.HasShields() && ShieldGenerator.IsInsideShield(point);
        }

        /// <summary>
        /// Harmony binds these parameters by name to the target's arguments and return value;
        /// returning false skips the original, so the spawn reports failure with no character.
        /// </summary>
        private static bool RejectProtectedEnforcer(Vector3 position, ref Character character, ref bool __result)
        {
            if (!IsProtected(position)) return true;
            character = null;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
        private static class SpawnSystemPatch
        {
            [HarmonyPostfix]
            private static void RejectProtectedPoint(ref Vector3 point, ref bool __result)
            {
                // Only overrides points the game already accepted; a rejected point stays
                // rejected.
                if (__result && Plugin.IsProtected(point)) __result = false;
            }
        }

        [HarmonyPatch(typeof(SpawnArea), "FindSpawnPoint")]
        private static class SpawnAreaPatch
        {
            [HarmonyPostfix]
            private static void RejectProtectedPoint(ref Vector3 point, ref bool __result)
            {
                if (__result && Plugin.IsProtected(point)) __result = false;
            }
        }

        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        private static class CreatureSpawnerPatch
        {
            [HarmonyPrefix]
            private static bool RejectProtectedSpawner(CreatureSpawner __instance, ref ZNetView __result)
            {
                // Tests the spawner's own position; skipping Spawn with a null result tells
                // callers nothing was created.
                if (!Plugin.IsProtected(__instance.transform.position)) return true;
                __result = null;
                return false;
            }
        }
    }
}
