// Stand-in for the game's world pieces: spawners, shields, item drops, ragdolls, plants, projectiles
// and tombstones, each doing the plain step that the plug-ins patch.
using System.Collections.Generic;
using UnityEngine;

public class Attack
{
    public float m_drawStaminaDrain;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public Attack m_attack = new Attack();
            public float m_runStaminaModifier;
            public float m_jumpStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_blockStaminaModifier;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public float GetDrawStaminaDrain()
        {
            return m_shared.m_attack.m_drawStaminaDrain;
        }
    }

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position)
    {
        var drop = new GameObject(item.m_shared.m_name, typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>();
        drop.transform.position = position;
        drop.m_itemData = item;
        item.m_stack = amount;
        item.m_equipped = false;
        return drop;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat)
        {
            return false;
        }
        Pickup(character);
        return true;
    }

    /// <summary>
    /// Moves the item into the picker's inventory and removes the drop from the world.
    /// </summary>
    public void Pickup(Humanoid character)
    {
        character.GetInventory().AddItem(m_itemData);
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(this.gameObject);
        }
    }
}

public class Projectile : MonoBehaviour
{
    public Character m_owner;
}

public class TombStone : MonoBehaviour
{
}

public class Ragdoll : MonoBehaviour
{
    public List<ItemDrop.ItemData> m_dropItems = new List<ItemDrop.ItemData>();

    public void SpawnLoot(Vector3 center)
    {
        foreach (ItemDrop.ItemData item in m_dropItems)
        {
            ItemDrop.DropItem(item.Clone(), item.m_stack, center);
        }
    }
}

public class ShieldGenerator : MonoBehaviour
{
    private static readonly List<ShieldGenerator> s_instances = new List<ShieldGenerator>();
    public float m_radius = 10f;
    public bool m_active = true;

    private void Awake()
    {
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static bool HasShields()
    {
        return s_instances.Exists(shield => shield.m_active);
    }

    public static bool IsInsideShield(Vector3 point)
    {
        return s_instances.Exists(shield => shield.m_active && Vector3.Distance(shield.transform.position, point) < shield.m_radius);
    }
}

public class SpawnSystem : MonoBehaviour
{
    /// <summary>
    /// The stand-in's world has no terrain, water or bases to rule a point out, so the point is good.
    /// </summary>
    public bool IsSpawnPointGood(ref Vector3 point)
    {
        return true;
    }
}

public class SpawnArea : MonoBehaviour
{
    public float m_spawnRadius = 2f;

    public bool FindSpawnPoint(GameObject prefab, out Vector3 point)
    {
        point = transform.position + new Vector3(Random.Range(-m_spawnRadius, m_spawnRadius), 0f, Random.Range(-m_spawnRadius, m_spawnRadius));
        return true;
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public string m_creatureName = "Greyling";

    public ZNetView Spawn()
    {
        var creature = new GameObject(m_creatureName, typeof(ZNetView), typeof(Character));
        creature.transform.position = transform.position;
        return creature.GetComponent<ZNetView>();
    }
}

public class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy,
        NoSun,
        NotEnoughSpace,
        WrongBiome,
        NoAttachPiece,
        TooHot,
        TooCold
    }

    private static readonly List<Plant> s_plants = new List<Plant>();
    public string m_biome = "Meadows";
    public string m_groundBiome = "Meadows";
    public bool m_needCultivatedGround = true;
    public bool m_cultivatedGround = true;
    public bool m_underRoof;
    public float m_temperature = 20f;
    public float m_minTemperature;
    public float m_maxTemperature = 35f;
    public float m_growRadius = 0.5f;
    public Status m_status;

    private void Awake()
    {
        s_plants.Add(this);
    }

    private void OnDestroy()
    {
        s_plants.Remove(this);
    }

    private bool HasGrowSpace()
    {
        return !s_plants.Exists(other => other != this && Vector3.Distance(other.transform.position, transform.position) < m_growRadius);
    }

    public void UpdateHealth(double timeSincePlanted)
    {
        if (m_underRoof)
        {
            m_status = Status.NoSun;
        }
        else if (!HasGrowSpace())
        {
            m_status = Status.NotEnoughSpace;
        }
        else if (m_groundBiome != m_biome)
        {
            m_status = Status.WrongBiome;
        }
        else if (m_needCultivatedGround && !m_cultivatedGround)
        {
            m_status = Status.NoAttachPiece;
        }
        else if (m_temperature > m_maxTemperature)
        {
            m_status = Status.TooHot;
        }
        else
        {
            m_status = m_temperature < m_minTemperature ? Status.TooCold : Status.Healthy;
        }
    }
}
