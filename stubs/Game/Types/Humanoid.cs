// Part of the game stand-in: Humanoid, a character that holds weapons, attacks and blocks.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public EffectList m_perfectBlockEffect = new EffectList();
    public EffectList m_blockEffect = new EffectList();

    protected Attack m_currentAttack;
    protected Attack m_previousAttack;
    protected bool m_currentAttackIsSecondary;
    protected float m_lastAttackTime = -1000f;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected VisEquipment m_visEquipment;
    // Time.time when the block started.
    protected float m_blockTimer = -1000f;

    protected new void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    internal Attack CurrentAttack => m_currentAttack;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public override VisEquipment GetVisEquipment() => m_visEquipment;
    public override bool InAttack() => m_currentAttack != null;

    // Puts the item in the right hand; the VisEquipment shows it.
    public void EquipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        m_rightItem = item;
        if (m_visEquipment) m_visEquipment.SetRightItem(item.m_dropPrefab ? item.m_dropPrefab.name : "");
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || item != m_rightItem) return;
        m_rightItem = null;
        if (m_visEquipment) m_visEquipment.SetRightItem("");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        if (InDodge()) return false;
        if (IsKnockedBack()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        // A running attack may only be followed by the next primary attack, once the running primary attack has hit.
        if (m_currentAttack != null && (secondaryAttack || m_currentAttackIsSecondary || !m_currentAttack.m_hitDone)) return false;
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null) return false;
        Attack attack = template.Clone();
        Attack previous = m_currentAttack ?? m_previousAttack;
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, previous, Time.time - m_lastAttackTime, 1f)) return false;
        if (m_currentAttack != null)
        {
            m_currentAttack.Stop();
            m_previousAttack = m_currentAttack;
        }
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_lastAttackTime = Time.time;
        return true;
    }

    // A hit on a blocking humanoid is blocked: a block started under 0.25 s before is a perfect block.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (!IsBlocking()) return false;
        bool perfect = Time.time - m_blockTimer < 0.25f;
        if (perfect) m_perfectBlockEffect.Create(transform.position, transform.rotation);
        else m_blockEffect.Create(transform.position, transform.rotation);
        Debug.Log(name + (perfect ? " parries " : " blocks ") + hit.m_damage.GetTotalDamage().ToString("0.##") + " damage" +
            (attacker ? " from " + attacker.name : ""));
        return true;
    }

    public override void Damage(HitData hit)
    {
        if (IsDead() || BlockAttack(hit, hit.m_attacker)) return;
        base.Damage(hit);
    }

    protected virtual void Update()
    {
        if (m_currentAttack != null && m_currentAttack.Update(Time.deltaTime))
        {
            m_currentAttack.Stop();
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
    }
}
