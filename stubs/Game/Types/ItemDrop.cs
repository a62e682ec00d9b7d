// Part of the game stand-in: ItemDrop, an item in the world or a prefab, with its ItemData and shared item stats.
using System;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        // Not [Serializable]: copies of an item share one SharedData.
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public float m_weight = 1f;
            public float m_movementModifier;
            public int m_maxQuality = 1;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public Sprite[] m_icons = new Sprite[0];
            public StatusEffect m_equipStatusEffect;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
        }

        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public float m_durability = 100f;
        // The item prefab this item comes from.
        [NonSerialized] public GameObject m_dropPrefab;
    }

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab || !ObjectDB.instance) return;
        string prefabName = name.EndsWith("(Clone)") ? name.Substring(0, name.Length - "(Clone)".Length) : name;
        m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefabName);
    }
}
