// Part of the game stand-in: MeleeWeaponTrail, which samples its blade base and tip each fixed step.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MeleeWeaponTrail : MonoBehaviour
{
    [SerializeField] private Transform _base;
    [SerializeField] private Transform _tip;
    private Vector3 m_lastBase, m_lastTip;
    private int m_samples;

    // The game's own call.
    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (!_base || !_tip) return;
        m_lastBase = _base.position;
        m_lastTip = _tip.position;
        m_samples++;
    }
}
