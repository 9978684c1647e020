// Stand-in for the game's Fireplace (fires, torches, braziers): fuel in the ZDO ("fuel"), burning one
// unit per m_secPerFuel of ZNet time.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public float m_secPerFuel = 60f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;

    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = Stations.View(this);
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetFloat(ZDOVars.s_fuel, -1f) < 0f) zdo.Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<float>("RPC_AddFuelAmount", RPC_AddFuelAmount);
    }

    private void Update()
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) UpdateFireplace();
    }

    public bool IsBurning() => m_infiniteFuel || m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f;

    // Adds one fuel the user carries.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_canRefill || m_infiniteFuel || m_fuelItem == null) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore " + fuel);
            return false;
        }
        if (!user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel);
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        user.Message(MessageHud.MessageType.Center, "$msg_fireadding " + fuel);
        return true;
    }

    // Adds one fuel.
    public void RPC_AddFuel(long sender) => RPC_AddFuelAmount(sender, 1f);

    // Adds that much fuel.
    public void RPC_AddFuelAmount(long sender, float amount)
        => Stations.AddFuel(m_nview, amount);

    // Burns fuel for the ZNet time passed since the last update.
    private void UpdateFireplace()
    {
        if (ZNet.instance == null || m_infiniteFuel) return;
        var zdo = m_nview.GetZDO();
        float burnt = (float)Stations.Elapsed(zdo, ZDOVars.s_lastTime) / m_secPerFuel;
        if (burnt > 0f) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, zdo.GetFloat(ZDOVars.s_fuel) - burnt));
    }
}
