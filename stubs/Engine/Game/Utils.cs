// Stand-in for the game's Utils: the prefab name of an object (its name without the clone suffix).
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (cut >= 0 ? name.Substring(0, cut) : name).TrimEnd();
    }
}
