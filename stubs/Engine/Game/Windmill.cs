// Stand-in for the game's Windmill: the share of full power it gives a smelter. There is no weather:
// m_power is the wind's share, as set.
using UnityEngine;

public class Windmill : MonoBehaviour
{
    public float m_power = 1f;

    public float GetPowerOutput() => Mathf.Clamp01(m_power);
}
