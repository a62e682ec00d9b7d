// Part of the game stand-in: Character, a living body with health, push-back, stagger and ground contact.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static int s_groundMask;

    public float m_health = 100f;
    public float m_maxHealth = 100f;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected Animator m_animator;
    protected Rigidbody m_body;
    protected ZSyncAnimation m_zanim;
    protected CharacterAnimEvent m_animEvent;
    protected Vector3 m_pushForce;
    protected bool m_inDodge;
    protected float m_staggerTimer;
    protected bool m_groundContact;
    // Per-frame caches of the animator's destination state (the next state while in transition, else the current one);
    // each is valid while its frame equals Time.frameCount.
    protected int m_cachedFrame = -1;
    protected int m_cachedAnimHashFrame = -1;
    private bool m_cachedInAttack;
    private int m_cachedAnimHash;

    protected void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_seman = new SEMan(this, m_nview);
    }

    public bool IsDead() => m_health <= 0f;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public bool InDodge() => m_inDodge;
    public bool IsKnockedBack() => m_pushForce != Vector3.zero;
    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;
    public bool IsOnGround() => m_groundContact;
    // The stand-in world has no water, no flight and nothing to sit on or ride.
    public bool IsSwimming() => false;
    public bool IsFlying() => false;
    public bool IsAttached() => false;
    public virtual VisEquipment GetVisEquipment() => null;

    // An unblocked hit: health drops, the hit is logged, the character is pushed, and a heavy hit staggers.
    public virtual void Damage(HitData hit)
    {
        if (IsDead()) return;
        float total = hit.m_damage.GetTotalDamage();
        m_health -= total;
        foreach (var (type, value) in hit.m_damage.Types())
            if (value != 0f) Debug.Log(name + " takes " + type + " " + value.ToString("0.##") + " (health " + m_health.ToString("0.##") + "/" + m_maxHealth.ToString("0.##") + ")");
        m_pushForce = hit.m_dir * hit.m_pushForce;
        if (total > m_maxHealth * 0.4f) m_staggerTimer = 0.5f;
        if (IsDead()) Debug.Log(name + " dies");
    }

    // Movement the animation adds to this step's velocity; the stand-in's clips carry no root motion.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyRootMotion(ref Vector3 velocity) { }

    protected void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        if (m_body)
        {
            Vector3 velocity = new Vector3(m_pushForce.x, UpdateGround(dt), m_pushForce.z);
            ApplyRootMotion(ref velocity);
            m_body.velocity = velocity;
        }
        m_pushForce = Vector3.MoveTowards(m_pushForce, Vector3.zero, 60f * dt);
        if (m_animEvent) m_animEvent.CustomFixedUpdate(dt);
    }

    // Finds the ground below the feet (the object's origin): within 0.3 m it is ground contact and the feet are put on it;
    // otherwise the body falls. Returns the vertical velocity for this step.
    private float UpdateGround(float dt)
    {
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "terrain", "static_solid", "piece");
        Vector3 feet = transform.position;
        float fall = Mathf.Max(0f, -m_body.velocity.y) * dt;
        m_groundContact = Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 0.8f + fall, s_groundMask,
            QueryTriggerInteraction.Ignore) && hit.distance - 0.5f <= 0.3f + fall;
        if (!m_groundContact) return m_body.velocity.y + Physics.gravity.y * dt;
        transform.position = new Vector3(feet.x, hit.point.y, feet.z);
        return 0f;
    }

    // Whether the animator is in, or moving into, an attack-tagged state (cached for the frame).
    internal bool InAttackAnimation()
    {
        if (m_cachedFrame != Time.frameCount)
        {
            m_cachedFrame = Time.frameCount;
            m_cachedInAttack = m_animator && DestinationState().IsTag("attack");
        }
        return m_cachedInAttack;
    }

    // The full path hash of the animator's destination state (cached for the frame); 0 without an animator.
    internal int GetAnimStateHash()
    {
        if (m_cachedAnimHashFrame != Time.frameCount)
        {
            m_cachedAnimHashFrame = Time.frameCount;
            m_cachedAnimHash = m_animator ? DestinationState().fullPathHash : 0;
        }
        return m_cachedAnimHash;
    }

    private AnimatorStateInfo DestinationState() =>
        m_animator.IsInTransition(0) ? m_animator.GetNextAnimatorStateInfo(0) : m_animator.GetCurrentAnimatorStateInfo(0);
}
