// Stand-in for the game's Beehive (beehives, bird nests): one unit ("level") per m_secPerUnit of ZNet time
// ("product" = the time worked on the next one, "lastTime" = ZNet ticks of the last update), up to
// m_maxHoney; extracting drops them all. There is no world terrain: m_biome and m_maxCover limit nothing.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Beehive : MonoBehaviour
{
    public string m_name = "Beehive";
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_maxCover = 0.25f;
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    public EffectList m_spawnEffect = new EffectList();

    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = Stations.View(this);
        m_nview.Register("RPC_Extract", RPC_Extract);
    }

    private void Update()
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) UpdateBees();
    }

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string item = m_honeyItem != null ? m_honeyItem.m_itemData.m_shared.m_name : "";
        return m_name + " ( " + item + " x " + GetHoneyLevel() + " )\n[$KEY_Use] $piece_beehive_extract";
    }

    // Drops every unit at the spawn point and empties the hive.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (level <= 0 || m_honeyItem == null) return;
        Transform at = m_spawnPoint != null ? m_spawnPoint : transform;
        m_spawnEffect.Create(at.position, Quaternion.identity);
        Stations.Extract(m_nview, m_honeyItem, level, at);
    }

    private void UpdateBees()
    {
        if (ZNet.instance == null) return;
        var zdo = m_nview.GetZDO();
        double seconds = Stations.Elapsed(zdo, ZDOVars.s_lastTime);
        int level = zdo.GetInt(ZDOVars.s_level);
        if (level >= m_maxHoney) { zdo.Set(ZDOVars.s_product, 0f); return; }
        float product = zdo.GetFloat(ZDOVars.s_product) + (float)seconds;
        while (product >= m_secPerUnit && level < m_maxHoney)
        {
            product -= m_secPerUnit;
            level++;
        }
        zdo.Set(ZDOVars.s_level, level);
        zdo.Set(ZDOVars.s_product, level >= m_maxHoney ? 0f : product);
    }
}
