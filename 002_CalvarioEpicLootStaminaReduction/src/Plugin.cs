/*
 * Registers Harmony patches at load time that put a floor under stamina costs: four Player
 * equipment stamina modifiers, an attack-cost method looked up by name, and the item draw-drain
 * getter. Each postfix clamps the computed value so that at most MaximumReduction of the cost is
 * removed. Awake counts the patches applied and logs a warning when fewer than all six targets
 * were found.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Calvario.EpicLootStaminaReductionCap;

[BepInPlugin("calvario.epiclootstaminareductioncap", "Epic Loot Stamina Reduction Cap", "1.0.0")]
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Fraction of a stamina cost that may be removed; 0.75 leaves at least a quarter.
    /// </summary>
    private const float MaximumReduction = 0.75f;

    private void Awake()
    {
        var harmony = new Harmony("calvario.epiclootstaminareductioncap");
        int patched = 0;

        foreach (string name in new[] { "GetEquipmentRunStaminaModifier", "GetEquipmentJumpStaminaModifier", "GetEquipmentDodgeStaminaModifier", "GetEquipmentBlockStaminaModifier" })
        {
            // Methods not found are skipped, so the patched count can end below six.
            MethodInfo method = AccessTools.Method(typeof(Player), name, Type.EmptyTypes);
            if (method == null)
                continue;
            // Priority.Last runs this postfix after other postfixes, so it clamps their combined
            // result.
            var patch = new HarmonyMethod(typeof(Plugin).GetMethod(nameof(ModifierPostfix), BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last };
            harmony.Patch(method, postfix: patch);
            patched++;
        }

        // Found by name across loaded assemblies; if absent, the attack path stays unpatched.
        Type attackCosts = FindType("EpicLoot.MagicItemEffects.ModifyAttackCosts");
        MethodInfo attack = attackCosts == null ? null : AccessTools.Method(attackCosts, "GetModifyAttackValue");
        if (attack != null)
        {
            var patch = new HarmonyMethod(typeof(Plugin).GetMethod(nameof(AttackMultiplierPostfix), BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last };
            harmony.Patch(attack, postfix: patch);
            patched++;
        }

        MethodInfo draw = AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawStaminaDrain), Type.EmptyTypes);
        if (draw != null)
        {
            var prefix = new HarmonyMethod(typeof(Plugin).GetMethod(nameof(DrawPrefix), BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.VeryHigh };
            var postfix = new HarmonyMethod(typeof(Plugin).GetMethod(nameof(DrawPostfix), BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last };
            harmony.Patch(draw, prefix, postfix);
            patched++;
        }

        if (patched < 6)
            Logger.LogWarning($"Stamina cap applied to {patched}/6 calculation paths.");
        else
            Logger.LogInfo("EpicLoot stamina-use reductions are capped at 75%; every action costs at least 25%.");
    }

    /// <summary>
    /// Returns the first match in assembly enumeration order, or null when none defines the type.
    /// </summary>
    private static Type FindType(string fullName)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var type = assembly.GetType(fullName, false);
            if (type != null)
                return type;
        }

        return null;
    }

    private static void ModifierPostfix(ref float __result)
    {
        // For example, a modifier of -0.9 becomes -0.75, while anything above -0.75 passes through
        // unchanged.
        __result = Mathf.Max(__result, -MaximumReduction);
    }

    private static void AttackMultiplierPostfix(string magicEffect, ref float __result)
    {
        // Only this effect is clamped; the value is a multiplier, so 0.1 rises to 0.25.
        if (magicEffect == "ModifyAttackStaminaUse")
            __result = Mathf.Max(__result, 1f - MaximumReduction);
    }

    private static void DrawPrefix(ItemDrop.ItemData __instance, out float __state)
    {
        // Reads the base drain before the getter runs; a missing item, shared data or attack gives
        // 0.
        __state = __instance?.m_shared?.m_attack?.m_drawStaminaDrain ?? 0f;
    }

    private static void DrawPostfix(float __state, ref float __result)
    {
        // A base of 0 skips the clamp; with a base of 10, a result of 1 becomes 2.5.
        if (__state > 0f)
            __result = Mathf.Max(__result, __state * (1f - MaximumReduction));
    }
}
