/*
 * Removes loose dropped items from the world once they have lain on the ground longer than a
 * configured time. The plugin binds three settings into static entries, then a Harmony postfix on
 * ItemDrop.Awake attaches an expiry component to each item drop. Each component reads those shared
 * settings on its own staggered timer, and only the network owner records the item's age in its
 * ZDO and later destroys it through ZNetScene.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Calvario.GroundItemCleanup
{
    [BepInPlugin("calvario.grounditemcleanup", "Ground Item Cleanup", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> LifetimeMinutes;
        internal static ConfigEntry<float> CheckIntervalSeconds;

        void Awake()
        {
            Enabled = Config.Bind("General", "Enabled", true, "Remove loose ItemDrop objects after their configured lifetime. Player tombstones and inventories are never removed.");
            LifetimeMinutes = Config.Bind("General", "LifetimeMinutes", 10f, "Minutes a loose item may remain on the ground before it is removed.");
            CheckIntervalSeconds = Config.Bind("General", "CheckIntervalSeconds", 10f, "How often each loaded loose item checks its age. Higher values use less CPU.");
            new Harmony("calvario.grounditemcleanup").PatchAll();
            Logger.LogInfo("Loose ground items will be removed after " + LifetimeMinutes.Value + " minutes; tombstones are excluded.");
        }

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        static class ItemDropAwakePatch
        {
            [HarmonyPostfix]
            static void AddExpiryTracker(ItemDrop __instance)
            {
                // Checking for an existing tracker keeps a repeated Awake call from adding a
                // second component.
                if (__instance != null && __instance.GetComponent<GroundItemExpiry>() == null)
                    __instance.gameObject.AddComponent<GroundItemExpiry>();
            }
        }
    }

    internal sealed class GroundItemExpiry : MonoBehaviour
    {
        private const string SpawnTicksKey = "calvario_ground_item_spawn_ticks";
        private ItemDrop itemDrop;
        private ZNetView netView;
        private float nextCheck;

        void Awake()
        {
            itemDrop = GetComponent<ItemDrop>();
            netView = GetComponent<ZNetView>();
            // A random first delay of 2 to 8 seconds spreads the checks so that items loaded
            // together don't all run in the same frame.
            nextCheck = Time.time + Random.Range(2f, 8f);
        }

        void Update()
        {
            if (Time.time < nextCheck) return;
            float interval = Plugin.CheckIntervalSeconds != null ? Plugin.CheckIntervalSeconds.Value : 10f;
            nextCheck = Time.time + Mathf.Max(2f, interval);
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || itemDrop == null || netView == null || !netView.IsValid())
                return;
            // Only the owner stamps and destroys an item, so one peer acts on each item.
            if (!netView.IsOwner()) return;

            if (GetComponent<TombStone>() != null || GetComponentInParent<TombStone>() != null) return;

            ZDO zdo = netView.GetZDO();
            if (zdo == null || ZNet.instance == null) return;

            long now = ZNet.instance.GetTime().Ticks;
            long saved = zdo.GetLong(SpawnTicksKey, 0L);
            // A missing stamp, or one ahead of network time, is reset to now, so the age clock
            // starts at the first owned check rather than at spawn.
            if (saved <= 0L || saved > now) { zdo.Set(SpawnTicksKey, now); return; }
            double minutes = new System.TimeSpan(now - saved).TotalMinutes;
            float limit = Plugin.LifetimeMinutes != null ? Plugin.LifetimeMinutes.Value : 10f;
            // The one-minute floor means a LifetimeMinutes value of 0.5 still waits a full minute.
            if (minutes < Mathf.Max(1f, limit)) return;

            ZNetScene scene = ZNetScene.instance;
            if (scene != null) scene.Destroy(gameObject);
        }
    }
}
