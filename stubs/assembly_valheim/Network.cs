// Stand-in for the game's network layer: the network clock, network objects (ZDO) and the scene
// that maps them to their instances. One peer, this one, with its own session id.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly long s_uid = new System.Random().Next(1, int.MaxValue);
    public double m_netTime;

    public static long GetUID()
    {
        return s_uid;
    }

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    public DateTime GetTime()
    {
        return new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    }
}

public struct ZDOID
{
    public long m_userID;
    public uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }
}

public class ZDO
{
    private static uint s_nextID;
    private readonly Dictionary<string, long> m_values = new Dictionary<string, long>();
    public ZDOID m_uid = new ZDOID(ZNet.GetUID(), ++s_nextID);
    public long m_owner = ZNet.GetUID();
    public int m_tempRemoveEarmark;

    public bool IsOwner()
    {
        return m_owner == ZNet.GetUID();
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public void Set(string name, bool value)
    {
        m_values[name] = value ? 1L : 0L;
    }

    public void Set(string name, long value)
    {
        m_values[name] = value;
    }

    public bool GetBool(string name, bool defaultValue = false)
    {
        return m_values.TryGetValue(name, out long value) ? value != 0L : defaultValue;
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        return m_values.TryGetValue(name, out long value) ? value : defaultValue;
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.m_instances[m_zdo] = this;
        }
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public void ResetZDO()
    {
        m_zdo = null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private int m_removeFrame;

    private void Awake()
    {
        instance = this;
    }

    public GameObject FindInstance(ZDOID id)
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Key.m_uid.Equals(id))
            {
                return pair.Value ? pair.Value.gameObject : null;
            }
        }
        return null;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            m_instances.Remove(view.GetZDO());
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// Marks the ZDOs still near or in sight, then removes every instance whose ZDO is in neither
    /// list. A null ZDO in a list fails the pass.
    /// </summary>
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int frame = ++m_removeFrame;
        foreach (ZDO zdo in currentNearObjects)
        {
            zdo.m_tempRemoveEarmark = frame;
        }
        foreach (ZDO zdo in currentDistantObjects)
        {
            zdo.m_tempRemoveEarmark = frame;
        }
        var removed = new List<ZDO>();
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Key.m_tempRemoveEarmark != frame)
            {
                removed.Add(pair.Key);
            }
        }
        foreach (ZDO zdo in removed)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }
}
