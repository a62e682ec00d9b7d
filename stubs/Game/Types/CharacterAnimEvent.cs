// Part of the game stand-in: CharacterAnimEvent, the receiver of the animator's clip events, and the hit-stop pause.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;
    private float m_pauseTimer;
    private float m_pauseSpeed = 1f;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    // Called by the character each fixed step: counts the hit-stop down, then gives the animator its speed back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (m_pauseTimer <= 0f) return;
        m_pauseTimer -= dt;
        if (m_pauseTimer <= 0f && m_animator) m_animator.speed = m_pauseSpeed;
    }

    // Starts (or extends) the hit-stop: the animator almost stops until the timer runs out.
    internal void PauseForHit(float duration)
    {
        if (!m_animator) return;
        if (m_pauseTimer <= 0f)
        {
            m_pauseSpeed = m_animator.speed;
            m_animator.speed = 0.0001f;
        }
        m_pauseTimer = duration;
    }

    // Clip event.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale)
    {
        if (m_animator) m_animator.speed = speedScale;
    }

    // Clip events marking an attack's hit frame.
    public void Hit() => AttackTrigger();
    public void OnAttackTrigger() => AttackTrigger();

    private void AttackTrigger()
    {
        if (m_character is Humanoid humanoid) humanoid.CurrentAttack?.OnAttackTrigger();
    }
}
