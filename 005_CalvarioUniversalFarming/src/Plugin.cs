/*
 * Once loaded, patches Plant.UpdateHealth so that after every call the plant's private m_status
 * field is overwritten with 0, replacing whatever status the original method set.
 */
using BepInEx;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace Calvario.UniversalFarming;

[BepInPlugin("calvario.universalfarming", "Universal Farming", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    private void Awake()
    {
        new Harmony("calvario.universalfarming").PatchAll();
        Logger.LogInfo("Universal Farming enabled: plants ignore biome, soil, roof, temperature, and spacing restrictions.");
    }
}

[HarmonyPatch(typeof(Plant), "UpdateHealth")]
internal static class PlantUpdateHealthPatch
{
    /// <summary>
    /// Looked up once by reflection; if the field is missing it stays null and the postfix does
    /// nothing.
    /// </summary>
    private static readonly FieldInfo StatusField = AccessTools.Field(typeof(Plant), "m_status");

    [HarmonyPostfix]
    private static void Postfix(Plant __instance)
    {
        if (__instance != null && StatusField != null)
        {
            StatusField.SetValue(__instance, 0);
        }
    }
}
