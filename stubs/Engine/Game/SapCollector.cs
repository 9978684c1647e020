// Stand-in for the game's SapCollector (a sap extractor): once connected to a root, it draws one unit
// ("level") per m_secPerUnit of ZNet time while the root can give it ("product", "lastTime" as on a
// beehive), up to m_maxLevel; extracting drops them all.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SapCollector : MonoBehaviour
{
    public string m_name = "Sap extractor";
    public ItemDrop m_spawnItem;
    public int m_maxLevel = 10;
    public float m_secPerUnit = 60f;
    public ZNetView m_mustConnectTo;
    public float m_connectDistance = 5f;
    public Transform m_spawnPoint;

    public ZNetView m_nview;
    public ResourceRoot m_root;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = Stations.View(this);
        m_nview.Register("RPC_Extract", RPC_Extract);
    }

    private void Update()
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) UpdateTick();
    }

    public int GetLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + " ( " + GetLevel() + " / " + m_maxLevel + " )\n[$KEY_Use] $piece_sapcollector_extract";
    }

    // Drops every unit at the spawn point and empties the extractor.
    public void RPC_Extract(long caller)
    {
        if (m_spawnItem == null) return;
        int level = GetLevel();
        Transform at = m_spawnPoint != null ? m_spawnPoint : transform;
        Stations.Extract(m_nview, m_spawnItem, level, at);
    }

    private void UpdateTick()
    {
        if (ZNet.instance == null) return;
        if (m_root == null && m_mustConnectTo != null) m_root = NearestRoot();
        var zdo = m_nview.GetZDO();
        double seconds = Stations.Elapsed(zdo, ZDOVars.s_lastTime);
        int level = zdo.GetInt(ZDOVars.s_level);
        if (m_root == null || level >= m_maxLevel || !m_root.CanDrain(1f)) return;
        float product = zdo.GetFloat(ZDOVars.s_product) + (float)seconds;
        while (product >= m_secPerUnit && level < m_maxLevel && m_root.Drain(1f))
        {
            product -= m_secPerUnit;
            level++;
        }
        zdo.Set(ZDOVars.s_level, level);
        zdo.Set(ZDOVars.s_product, product);
    }

    private ResourceRoot NearestRoot()
    {
        ResourceRoot best = null;
        float bestDistance = m_connectDistance;
        foreach (var root in FindObjectsByType<ResourceRoot>(FindObjectsSortMode.None))
        {
            float d = Vector3.Distance(root.transform.position, transform.position);
            if (d <= bestDistance) { best = root; bestDistance = d; }
        }
        return best;
    }
}
