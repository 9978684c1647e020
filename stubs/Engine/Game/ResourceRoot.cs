// Stand-in for the game's ResourceRoot (an ancient root): a sap level ("level", a float) that regrows by
// m_regenPerSec per second of ZNet time up to m_maxLevel, stored at each tick ("lastTime" = ZNet ticks).
using System.Runtime.CompilerServices;
using UnityEngine;

public class ResourceRoot : MonoBehaviour
{
    public string m_name = "Ancient root";
    public float m_maxLevel = 50f;
    public float m_regenPerSec = 0.0025f;

    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = Stations.View(this);
    }

    private void Update()
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) UpdateTick();
    }

    // The level as of the last tick.
    public float GetLevel() => m_nview.GetZDO().GetFloat(ZDOVars.s_level, m_maxLevel);

    public bool CanDrain(float amount) => GetLevel() > amount;

    // Takes that much sap; false when there is not that much.
    public bool Drain(float amount)
    {
        if (!CanDrain(amount)) return false;
        m_nview.GetZDO().Set(ZDOVars.s_level, GetLevel() - amount);
        return true;
    }

    // Regrows for the ZNet time passed since the last tick.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTick()
    {
        if (ZNet.instance == null) return;
        var zdo = m_nview.GetZDO();
        double seconds = Stations.Elapsed(zdo, ZDOVars.s_lastTime);
        if (seconds > 0) zdo.Set(ZDOVars.s_level, Mathf.Min(m_maxLevel, GetLevel() + (float)(m_regenPerSec * seconds)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
}
