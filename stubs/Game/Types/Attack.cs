// Part of the game stand-in: Attack, one swing of a weapon: its animation trigger, chain level, hit and end.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels = 1;
    public float m_attackStamina = 10f;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public string m_attackOriginJoint = "";
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_damageMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 2f;
    public bool m_multiHit = true;
    public bool m_hitThroughWalls;

    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private Rigidbody m_body;
    [NonSerialized] private ZSyncAnimation m_zanim;
    [NonSerialized] private CharacterAnimEvent m_animEvent;
    [NonSerialized] private ItemDrop.ItemData m_weapon;
    [NonSerialized] private int m_currentAttackCainLevel;
    [NonSerialized] internal bool m_hitDone;
    [NonSerialized] private float m_startTime;
    [NonSerialized] private int m_startStateHash;
    [NonSerialized] private bool m_entered;
    [NonSerialized] private bool m_stopped;
    [NonSerialized] private float m_stopTime;

    // A chained attack must start within this long after the previous one stopped.
    private const float ChainWindow = 0.5f;

    public Attack Clone() => (Attack)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_body = body;
        m_zanim = zanim;
        m_animEvent = animEvent;
        m_weapon = weapon;
        m_hitDone = m_entered = m_stopped = false;
        m_startTime = Time.time;
        m_startStateHash = character.GetAnimStateHash();
        bool chains = m_attackChainLevels > 1 && previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation &&
            previousAttack.m_hitDone && (!previousAttack.m_stopped || Time.time - previousAttack.m_stopTime < ChainWindow);
        m_currentAttackCainLevel = chains ? (previousAttack.m_currentAttackCainLevel + 1) % m_attackChainLevels : 0;
        string trigger = m_attackChainLevels > 1 ? m_attackAnimation + m_currentAttackCainLevel : m_attackAnimation;
        if (zanim) zanim.SetTrigger(trigger);
        return true;
    }

    // Done once the animator has entered a new attack-tagged state and left it again, or after 3 s.
    public bool Update(float dt)
    {
        if (!m_character) return true;
        bool inAttack = m_character.InAttackAnimation();
        if (!m_entered && inAttack && m_character.GetAnimStateHash() != m_startStateHash) m_entered = true;
        return m_entered && !inAttack || Time.time - m_startTime > 3f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop()
    {
        if (m_stopped) return;
        m_stopped = true;
        m_stopTime = Time.time;
    }

    // The clip's hit event.
    public void OnAttackTrigger()
    {
        if (m_stopped || !m_character || m_character.IsDead()) return;
        DoMeleeAttack();
    }

    // Hits every living character (all, or the nearest without m_multiHit) within range and within the attack angle of
    // the attacker's forward, measured on the horizontal plane.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        Transform origin = m_character.transform;
        Vector3 forward = Vector3.ProjectOnPlane(origin.forward, Vector3.up).normalized;
        var targets = new System.Collections.Generic.List<(Character target, float distance)>();
        foreach (Character target in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            if (target == m_character || !target.isActiveAndEnabled || target.IsDead()) continue;
            Vector3 offset = Vector3.ProjectOnPlane(target.transform.position - origin.position, Vector3.up);
            CapsuleCollider capsule = target.GetComponent<CapsuleCollider>();
            float distance = offset.magnitude - (capsule ? capsule.radius : 0f);
            if (distance > m_attackRange) continue;
            if (offset.sqrMagnitude > 1e-6f && Vector3.Angle(forward, offset) > m_attackAngle * 0.5f) continue;
            targets.Add((target, distance));
        }
        targets.Sort((a, b) => a.distance.CompareTo(b.distance));
        if (!m_multiHit && targets.Count > 1) targets.RemoveRange(1, targets.Count - 1);
        bool lastChain = m_attackChainLevels > 1 && m_currentAttackCainLevel == m_attackChainLevels - 1;
        foreach (var (target, _) in targets)
        {
            var hit = new HitData
            {
                m_damage = m_weapon.m_shared.m_damages * m_damageMultiplier,
                m_dir = forward,
                m_point = target.transform.position + Vector3.up * m_attackHeight,
                m_pushForce = m_weapon.m_shared.m_attackForce,
                m_attacker = m_character,
            };
            ModifyDamage(hit, lastChain ? m_lastChainDamageMultiplier : 1f);
            target.Damage(hit);
        }
        if (targets.Count > 0 && m_animEvent) m_animEvent.PauseForHit(0.05f);
        m_hitDone = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ModifyDamage(HitData hitData, float damageFactor)
    {
        hitData.m_damage.Modify(damageFactor);
    }
}
