// Stand-in for the game's characters: creatures, humanoids and players, their hits and inventories.
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
    }

    public DamageTypes m_damage;
    public Character m_attacker;

    public float GetTotalDamage()
    {
        return m_damage.m_damage;
    }

    public Character GetAttacker()
    {
        return m_attacker;
    }

    public void ApplyArmor(float armor)
    {
        m_damage.m_damage = Mathf.Max(0f, m_damage.m_damage - armor);
    }
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        ForestMonsters,
        Boss,
        PlayerSpawned
    }

    private static readonly List<Character> s_characters = new List<Character>();
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public float m_armor;
    public int m_level = 1;
    public bool m_tamed;

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    protected virtual void Awake()
    {
        s_characters.Add(this);
    }

    private void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public int GetLevel()
    {
        return m_level;
    }

    /// <summary>
    /// A hit arriving over the network: armour reduces it, then it is applied.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        hit.ApplyArmor(m_armor);
        ApplyDamage(hit, true, true);
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        m_health -= hit.GetTotalDamage();
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public void EquipItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.GetAllItems().Contains(item))
        {
            m_inventory.AddItem(item);
        }
        item.m_equipped = true;
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static long s_nextPlayerID;
    public long m_playerID;
    public string m_lastMessage;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_playerID = ++s_nextPlayerID;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        m_lastMessage = msg;
    }

    public float GetEquipmentRunStaminaModifier()
    {
        return SumEquipped(shared => shared.m_runStaminaModifier);
    }

    public float GetEquipmentJumpStaminaModifier()
    {
        return SumEquipped(shared => shared.m_jumpStaminaModifier);
    }

    public float GetEquipmentDodgeStaminaModifier()
    {
        return SumEquipped(shared => shared.m_dodgeStaminaModifier);
    }

    public float GetEquipmentBlockStaminaModifier()
    {
        return SumEquipped(shared => shared.m_blockStaminaModifier);
    }

    private float SumEquipped(System.Func<ItemDrop.ItemData.SharedData, float> modifier)
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
        {
            sum += modifier(item.m_shared);
        }
        return sum;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        // This stub takes every item and returns true with no size limit; the game's inventory
        // returns false when there is no room.
        return true;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.FindAll(item => item.m_equipped);
    }
}
