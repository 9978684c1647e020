// Stand-in for the game's ZNet: the network (it makes the ZDOMan) and its clock, GetTime(): a fixed start
// date plus Time.time seconds.
using System;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private static readonly DateTime s_start = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
    }

    public DateTime GetTime() => s_start.AddSeconds(Time.time);
}
