// Part of the game stand-in: Player, the humanoid driven by input (fed by the host through SetControls).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    private bool m_attack;
    private bool m_secondaryAttack;
    private bool m_blocking;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private new void Awake()
    {
        base.Awake();
    }

    // Stand-in only: this frame's input. Attack flags are one-shot (a click); block is held.
    public void SetControls(bool attack, bool secondaryAttack, bool block)
    {
        m_attack = attack;
        m_secondaryAttack = secondaryAttack;
        if (block && !m_blocking) m_blockTimer = Time.time;
        m_blocking = block;
    }

    public override bool IsBlocking() => m_blocking && !InAttack();

    protected override void Update()
    {
        if (m_nview && m_nview.IsOwner()) PlayerAttackInput(Time.deltaTime);
        base.Update();
    }

    // A secondary click starts a secondary attack even while block is held; the clicks are spent by the attempt.
    private void PlayerAttackInput(float dt)
    {
        if (m_secondaryAttack) StartAttack(null, true);
        else if (m_attack) StartAttack(null, false);
        m_attack = m_secondaryAttack = false;
    }

    // Stand-in only: drops the right-hand item as a copy of its prefab in front of the player.
    public void DropItem()
    {
        ItemDrop.ItemData item = m_rightItem;
        if (item == null) return;
        UnequipItem(item);
        if (!item.m_dropPrefab) return;
        GameObject drop = Instantiate(item.m_dropPrefab, transform.position + transform.forward + Vector3.up, transform.rotation);
        if (drop.GetComponent<ItemDrop>() is ItemDrop itemDrop) itemDrop.m_itemData = item;
    }
}
