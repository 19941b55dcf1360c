// Small working replacement for the EpicLoot partner mod: magic items and their effects summed over
// a player's equipped items, magic loot from ragdolls, the bow draw reduction, weapon recall,
// disenchanting and the rune overwrite window, as the plug-ins reach them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot
{
    public enum ItemRarity
    {
        Magic,
        Rare,
        Epic,
        Legendary
    }

    public class MagicItemEffect
    {
        public string EffectType;
        public float EffectValue;
    }

    public class MagicItem
    {
        public ItemRarity Rarity;
        public List<MagicItemEffect> Effects = new List<MagicItemEffect>();
    }

    public static class MagicItemExtensions
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, MagicItem> s_magic = new ConditionalWeakTable<ItemDrop.ItemData, MagicItem>();

        public static MagicItem GetMagicItem(this ItemDrop.ItemData item)
        {
            return s_magic.TryGetValue(item, out MagicItem magic) ? magic : null;
        }

        public static void SetMagicItem(this ItemDrop.ItemData item, MagicItem magic)
        {
            s_magic.AddOrUpdate(item, magic);
        }

        public static void RemoveMagicItem(this ItemDrop.ItemData item)
        {
            s_magic.Remove(item);
        }

        public static float GetEffectValue(this ItemDrop.ItemData item, string effectType)
        {
            float total = 0f;
            foreach (MagicItemEffect effect in item.GetMagicItem()?.Effects ?? new List<MagicItemEffect>())
            {
                total += effect.EffectType == effectType ? effect.EffectValue : 0f;
            }
            return total;
        }

        /// <summary>
        /// The effect's total over the player's equipped items.
        /// </summary>
        public static float GetTotalActiveEffect(this Player player, string effectType)
        {
            float total = 0f;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                total += item.GetEffectValue(effectType);
            }
            return total;
        }
    }

    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "1.0.0")]
    public sealed class EpicLoot : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("randyknapp.mods.epicloot").PatchAll(typeof(EpicLoot).Assembly);
        }
    }

    /// <summary>
    /// Drops one magic item where a ragdoll spawns its loot.
    /// </summary>
    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.SpawnLoot))]
    public static class Ragdoll_SpawnLoot_Patch
    {
        public static void Postfix(Vector3 center)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = "$item_magic_loot";
            var magic = new MagicItem { Rarity = (ItemRarity)(int)Random.Range(0f, 3.99f) };
            magic.Effects.Add(new MagicItemEffect { EffectType = "ModifyMovementSpeed", EffectValue = Random.Range(5f, 15f) });
            item.SetMagicItem(magic);
            ItemDrop.DropItem(item, 1, center);
        }
    }

    /// <summary>
    /// A bow's own draw-stamina reduction lowers its draw drain.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawStaminaDrain))]
    public static class ModifyDrawStaminaUse_Patch
    {
        public static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            __result *= 1f - __instance.GetEffectValue("ModifyDrawStaminaUse") / 100f;
        }
    }
}

namespace EpicLoot.MagicItemEffects
{
    public static class ModifyAttackCosts
    {
        /// <summary>
        /// The cost multiplier that the player's equipped reduction of that effect leaves.
        /// </summary>
        public static float GetModifyAttackValue(Player player, string magicEffect)
        {
            return 1f - player.GetTotalActiveEffect(magicEffect) / 100f;
        }
    }

    public static class ModifyResistance
    {
        /// <summary>
        /// The damage multiplier that the player's resistance leaves, the resistance taken at most
        /// to maxValue percent.
        /// </summary>
        public static float GetCappedResistanceValue(Player player, string effectType, float maxValue)
        {
            return 1f - Mathf.Min(player.GetTotalActiveEffect(effectType), maxValue) / 100f;
        }
    }

    public static class ModifyMovementSpeed
    {
        public static float GetModifyMovementSpeedAmount(Player player)
        {
            return player.GetTotalActiveEffect("ModifyMovementSpeed") / 100f;
        }
    }

    public static class RecallWeapon_Projectile_SpawnOnHit_Patch
    {
        /// <summary>
        /// Sends the dropped weapon back toward the thrower, who picks it up on its arrival.
        /// </summary>
        public static void IssueItemRecall(ItemDrop item, Projectile projectile)
        {
            if (item != null && projectile != null && projectile.m_owner is Humanoid owner)
            {
                item.gameObject.AddComponent<RecalledItem>().Owner = owner;
            }
        }
    }

    public sealed class RecalledItem : MonoBehaviour
    {
        public const float Speed = 20f;
        public const float PickupRange = 1f;
        public Humanoid Owner;

        private void Update()
        {
            if (Owner == null)
            {
                Destroy(this);
                return;
            }
            transform.position = Vector3.MoveTowards(transform.position, Owner.transform.position, Speed * Time.deltaTime);
            if (Vector3.Distance(transform.position, Owner.transform.position) <= PickupRange)
            {
                GetComponent<ItemDrop>().Pickup(Owner);
            }
        }
    }
}

namespace EpicLoot.CraftingV2
{
    public static class EnchantingUIController
    {
        public const float BonusChance = 0.25f;

        /// <summary>
        /// Strips the item's magic, leaving the item where it is, and returns the materials its
        /// rarity yields; a lucky bonus roll adds more.
        /// </summary>
        public static List<EpicLoot_UnityLib.InventoryItemListElement> DisenchantItem(ItemDrop.ItemData item, out bool bonusRolled)
        {
            var materials = new List<EpicLoot_UnityLib.InventoryItemListElement>();
            MagicItem magic = item.GetMagicItem();
            bonusRolled = false;
            if (magic == null)
            {
                return materials;
            }
            item.RemoveMagicItem();
            materials.Add(Material("Dust" + magic.Rarity, (int)magic.Rarity + 1));
            bonusRolled = Random.Range(0f, 1f) < BonusChance;
            if (bonusRolled)
            {
                materials.Add(Material("Essence" + magic.Rarity, 1));
            }
            return materials;
        }

        private static EpicLoot_UnityLib.InventoryItemListElement Material(string name, int amount)
        {
            var item = new ItemDrop.ItemData { m_stack = amount };
            item.m_shared.m_name = name;
            return new EpicLoot_UnityLib.InventoryItemListElement { Item = item };
        }
    }
}
