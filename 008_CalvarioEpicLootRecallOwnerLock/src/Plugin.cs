/*
 * Locks a weapon brought back by Epic Loot's recall effect so that only its thrower can pick it up
 * for a configured number of seconds. At startup it finds the recall method, the item's manual and
 * automatic pickup methods, and two private fields by reflection. It patches the three methods
 * with prefixes only if every lookup succeeds. The recall prefix writes the thrower's player ID
 * and an expiry time to the item's networked data, and both pickup prefixes check those values
 * before letting pickup run.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Calvario.EpicLootRecallOwnerLock
{
    [BepInPlugin("calvario.epiclootrecallownerlock", "Epic Loot Recall Owner Lock", "1.1.0")]
    [BepInDependency("randyknapp.mods.epicloot")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// These keys name the owner and expiry entries on the item's ZDO, which is where the
        /// recall prefix writes them and the pickup check reads them back.
        /// </summary>
        private const string OwnerKey = "calvario_recall_owner";
        private const string ExpiryKey = "calvario_recall_expiry";
        private static ConfigEntry<int> _lockSeconds;
        private static FieldInfo _itemDropNview;
        private static FieldInfo _projectileOwner;

        private void Awake()
        {
            // The acceptable range limits this setting to 1 through 120 seconds.
            _lockSeconds = Config.Bind("General", "OwnerLockSeconds", 30,
                new ConfigDescription("Seconds that only the original thrower may pick up a recalled weapon.", new AcceptableValueRange<int>(1, 120)));
            var recallType = FindType("EpicLoot.MagicItemEffects.RecallWeapon_Projectile_SpawnOnHit_Patch");
            if (recallType == null) { Logger.LogError("EpicLoot Recall implementation was not found; owner lock was not applied."); return; }
            var recall = AccessTools.Method(recallType, "IssueItemRecall");
            var interact = AccessTools.Method(typeof(ItemDrop), "Interact", new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            var auto = AccessTools.Method(typeof(ItemDrop), "Pickup", new Type[] { typeof(Humanoid) });
            _itemDropNview = AccessTools.Field(typeof(ItemDrop), "m_nview"); _projectileOwner = AccessTools.Field(typeof(Projectile), "m_owner");
            // If any member is missing, the method returns before patching, so no partial set of
            // patches is applied.
            if (recall == null || interact == null || auto == null || _itemDropNview == null || _projectileOwner == null) { Logger.LogError("A required Recall or ItemDrop method was not found; owner lock was not applied."); return; }
            var harmony = new Harmony("calvario.epiclootrecallownerlock");
            harmony.Patch(recall, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("RecallPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
            harmony.Patch(interact, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("PickupPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
            harmony.Patch(auto, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("AutoPickupPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
            Logger.LogInfo("Recall weapons are now owner-locked against manual and automatic pickup for " + _lockSeconds.Value + " seconds.");
        }

        /// <summary>
        /// Searches each loaded assembly for the full type name and returns the first match, or
        /// null if no assembly has it.
        /// </summary>
        private static Type FindType(string fullName)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int a = 0; a < assemblies.Length; a += 1)
            {
                var candidate = assemblies[a].GetType(fullName, false);
                if (candidate != null) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Harmony passes the patched method's arguments in __args, read here as the item and the
        /// projectile. The lock is set only when the projectile's owner is a Player.
        /// </summary>
        private static void RecallPrefix(object[] __args)
        {
            if (__args == null || __args.Length < 2) return;
            var itemDrop = __args[0] as ItemDrop; var projectile = __args[1] as Projectile;
            var owner = projectile != null ? _projectileOwner.GetValue(projectile) as Player : null;
            ZNetView nview = GetNview(itemDrop);
            if (nview == null || !nview.IsValid() || owner == null) return;
            var zdo = nview.GetZDO(); if (zdo == null) return;
            // Worked example: with now at 1000.2 and a 30-second lock, the expiry is stored as
            // ceil(1030.2), which is 1031. Math.Max keeps the lock at one second or more.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
            zdo.Set(OwnerKey, owner.GetPlayerID()); zdo.Set(ExpiryKey, (long)Math.Ceiling(now + Math.Max(1, _lockSeconds.Value)));
        }

        /// <summary>
        /// Returning false skips the original Interact. A missing view or missing arguments lets
        /// pickup run.
        /// </summary>
        private static bool PickupPrefix(ItemDrop __instance, object[] __args)
        {
            var nview = GetNview(__instance); if (nview == null || !nview.IsValid() || __args == null || __args.Length < 1) return true;
            return CanPickup(__instance, __args[0] as Player);
        }

        /// <summary>
        /// A character that is not a Player casts to null, and CanPickup allows null players.
        /// </summary>
        private static bool AutoPickupPrefix(ItemDrop __instance, Humanoid character) { return CanPickup(__instance, character as Player); }

        private static bool CanPickup(ItemDrop itemDrop, Player player)
        {
            ZNetView nview = GetNview(itemDrop);
            if (nview == null || !nview.IsValid() || player == null) return true;
            var zdo = nview.GetZDO(); if (zdo == null) return true;
            long owner = zdo.GetLong(OwnerKey, 0L), expiry = zdo.GetLong(ExpiryKey, 0L);
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
            // An owner of zero means the item was never locked. The lock ends once the time
            // reaches the expiry, so with expiry 1031 and now 1031.0 pickup is allowed. The owner
            // is allowed at any time.
            if (owner == 0L || expiry <= now || owner == player.GetPlayerID()) return true;
            player.Message(MessageHud.MessageType.Center, "This recalled weapon belongs to another Viking.");
            return false;
        }

        private static ZNetView GetNview(ItemDrop itemDrop)
        {
            // Reads the private m_nview field through the FieldInfo cached in Awake.
            return itemDrop != null && _itemDropNview != null ? _itemDropNview.GetValue(itemDrop) as ZNetView : null;
        }
    }
}
