// Stand-in for the game's ZDO (an object's network data): one value per type per key, returned as set,
// with an owner and a data revision that every Set moves on.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    private readonly int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    internal ZNetView m_view;

    public uint DataRevision { get; private set; }

    public ZDO(int prefab, Vector3 position, long owner)
    {
        m_prefab = prefab;
        m_position = position;
        m_owner = owner;
    }

    public int GetPrefab() => m_prefab;

    // Where the object is: its live position while loaded, else where it was left.
    public Vector3 GetPosition() => m_view != null ? m_view.transform.position : m_position;
    public void SetPosition(Vector3 position) => m_position = position;

    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(string name, int value) { m_ints[name] = value; DataRevision++; }
    public void Set(string name, float value) { m_floats[name] = value; DataRevision++; }
    public void Set(string name, long value) { m_longs[name] = value; DataRevision++; }
    public void Set(string name, string value) { m_strings[name] = value; DataRevision++; }
    public void Set(string name, bool value) => Set(name, value ? 1 : 0);

    public int GetInt(string name, int defaultValue = 0) => m_ints.TryGetValue(name, out var v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_floats.TryGetValue(name, out var v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_longs.TryGetValue(name, out var v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out var v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_ints.TryGetValue(name, out var v) ? v != 0 : defaultValue;
}
