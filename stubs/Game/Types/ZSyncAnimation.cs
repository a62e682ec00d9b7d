// Part of the game stand-in: ZSyncAnimation, which sends animator triggers through the (local) RPC path.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake() => m_animator = GetComponentInChildren<Animator>(true);

    public void SetTrigger(string name) => RPC_SetTrigger(0L, name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTrigger(long sender, string name)
    {
        if (m_animator) m_animator.SetTrigger(name);
    }
}
