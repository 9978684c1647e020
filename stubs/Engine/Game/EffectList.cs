// Stand-in for the game's EffectList: the effect prefabs an event plays, made where it happens.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Makes each enabled effect at that place; returns what was made.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        var made = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
            if (effect != null && effect.m_enabled && effect.m_prefab != null)
                made.Add(UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot));
        return made.ToArray();
    }

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}
