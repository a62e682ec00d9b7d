// Part of the game stand-in: small game data types: Skills.SkillType, StatusEffect, SEMan and EffectList.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Skills
{
    public enum SkillType { None, Swords, Blocking }
}

public class StatusEffect : ScriptableObject { }

// The status-effect manager of a character; it holds no effects in the stand-in.
public class SEMan
{
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Instantiates every enabled prefab at the point, optionally under a parent and scaled.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab) continue;
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent) instance.transform.SetParent(baseParent, true);
            if (scale != 1f) instance.transform.localScale *= scale;
            created.Add(instance);
        }
        return created.ToArray();
    }
}
