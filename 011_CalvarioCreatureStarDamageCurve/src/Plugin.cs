/*
 * Loads as a BepInEx plugin. It finds another mod's damage-multiplier method by name and attaches
 * a Harmony postfix that reshapes the result for non-player characters by star count. If the
 * method can't be found, it logs an error and patches nothing.
 */
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace Calvario.CreatureStarDamageCurve
{
    [BepInPlugin("calvario.creaturestardamagecurve", "Creature Star Damage Curve", "1.0.1")]
    [BepInDependency("modauthor.CreatureManager", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // The type and method are resolved by name at runtime, so no compile-time reference to
            // the dependency is needed.
            var target = AccessTools.Method(AccessTools.TypeByName("CreatureManager.CreatureLevelManager"), "TrySelectDamageMultiplier");
            if (target == null)
            {
                Logger.LogError("CreatureManager damage method was not found; star damage curve was not applied.");
                return;
            }

            var harmony = new Harmony("calvario.creaturestardamagecurve");
            // The lookup needs NonPublic and Static because ApplyDamageCurve is private static.
            var postfix = new HarmonyMethod(typeof(Plugin).GetMethod("ApplyDamageCurve", BindingFlags.Static | BindingFlags.NonPublic));
            harmony.Patch(target, postfix: postfix);
            Logger.LogInfo("Creature star damage curve enabled: +100% (stars 1-10), +25% (11-30), +5% (31-100).");
        }

        private static void ApplyDamageCurve(Character character, ref float multiplier)
        {
            if (character == null || character.IsPlayer() || multiplier <= 0f)
                return;

            int stars = UnityEngine.Mathf.Max(0, character.GetLevel() - 1);
            if (stars == 0)
                return;

            // Assumes the incoming multiplier is linear, base times (1 + stars), and divides that
            // out.
            float baseMultiplier = multiplier / (1f + stars);
            // For example, 15 stars gives 1 + 10 + 5×0.25 = 12.25, against 16 from the linear
            // rule.
            float boost = 1f + UnityEngine.Mathf.Min(stars, 10) * 1.0f + UnityEngine.Mathf.Min(UnityEngine.Mathf.Max(stars - 10, 0), 20) * 0.25f + UnityEngine.Mathf.Max(stars - 30, 0) * 0.05f;
            multiplier = baseMultiplier * boost;
        }
    }
}
