/*
 * Makes EpicLoot's disenchant return no materials: at load, reflection finds
 * EnchantingUIController.DisenchantItem, and a Harmony postfix runs after it to empty the returned
 * list and reset the bonus flag.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;

namespace Calvario.EpicLootDisenchantKeepItem
{
    [BepInPlugin("calvario.epiclootdisenchantkeepitem", "Epic Loot Disenchant Keep Item", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var target = AccessTools.Method(typeof(EnchantingUIController), "DisenchantItem");
            var postfix = typeof(Plugin).GetMethod(nameof(DisenchantPostfix), BindingFlags.NonPublic | BindingFlags.Static);
            // If either lookup fails, the plugin logs an error and patches nothing.
            if (target == null || postfix == null)
            {
                Logger.LogError("Could not find EpicLoot's DisenchantItem method; patch was not applied.");
                return;
            }

            new Harmony("calvario.epiclootdisenchantkeepitem").Patch(target, postfix: new HarmonyMethod(postfix));
            Logger.LogInfo("Disenchant now keeps the item and gives no materials.");
        }

        /// <summary>
        /// Harmony fills __result with the original's return value and matches bonusRolled to its
        /// parameter by name; both are ref, so these changes reach the caller.
        /// </summary>
        private static void DisenchantPostfix(ref List<InventoryItemListElement> __result, ref bool bonusRolled)
        {
            if (__result != null) __result.Clear();
            bonusRolled = false;
        }
    }
}
