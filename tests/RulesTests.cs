/*
 * Tests the small rule types for heavy speed, lunge motion, riposte window, knockback gating and
 * the slash by feeding them fixed numbers; only the gate and slash tests need a running world.
 */
using AlternatingRapier;
using Xunit;

namespace AlternatingRapier.Tests;

public class RulesTests
{
    [Fact]
    public void HeavySpeedScalesOnceRestoresOnlyItsOwnValueAndLeavesPausesAlone()
    {
        var speed = new HeavyAttackSpeed(2f);
        // A near-zero speed counts as a pause and is not scaled.
        Assert.Equal(0.0001f, speed.Apply(0.0001f, false));
        // When the flag is true the speed is left at 1.
        Assert.Equal(1f, speed.Apply(1f, true));
        Assert.Equal(2f, speed.Apply(1f, false));
        // An already scaled speed of 2 is not scaled again.
        Assert.Equal(2f, speed.Apply(2f, false));
        // Restore turns its own 2 back into 1 but leaves an unrelated 0.5 as it is.
        Assert.Equal(1f, speed.Restore(2f));
        Assert.Equal(0.5f, speed.Restore(0.5f));
        // An animation event speed of 1.5 is doubled to 3, and restoring 3 gives 1.5.
        Assert.Equal(3f, speed.AnimationEvent(1.5f));
        Assert.Equal(1.5f, speed.Restore(3f));
    }

    [Fact]
    public void LungeStepsAddUpToItsDistanceAndStopEndsIt()
    {
        var lunge = new HeavyLungeMotion(2.5f, 0.25f);
        float travelled = 0f;
        // The steps total 0.303 s, and the summed movement must equal 2.5 to four decimals with
        // the lunge finished.
        foreach (float dt in new[] { 0.013f, 0.02f, 0.05f, 0.2f, 0.02f }) travelled += lunge.Step(dt);
        Assert.True(lunge.Finished);
        Assert.Equal(2.5f, travelled, 4);
        var stopped = new HeavyLungeMotion(2.5f, 0f);
        // After Stop, a step moves nothing.
        stopped.Stop();
        Assert.Equal(0f, stopped.Step(0.02f));
    }

    [Fact]
    public void RiposteWindowOpensForItsDurationOnceAndOnlyTwoSecondsUpgrade()
    {
        var window = new RiposteWindow();
        window.Grant(10f, 4f);
        // Granted at 10 for 4, the window is ready at 13.9 but not at 14.
        Assert.True(window.IsReady(13.9f));
        Assert.False(window.IsReady(14f));
        Assert.True(window.Consume(12f));
        // It can be consumed once.
        Assert.False(window.Consume(12f));
        window.Grant(10f, 0f);
        // A zero duration opens nothing.
        Assert.False(window.IsReady(10f));
        // Only a duration of 2 with the flag false upgrades to 4; with the flag true, or at 3, it
        // stays.
        Assert.Equal(4f, RiposteWindow.UpgradeDuration(2f, false));
        Assert.Equal(2f, RiposteWindow.UpgradeDuration(2f, true));
        Assert.Equal(3f, RiposteWindow.UpgradeDuration(3f, false));
    }

    [Fact]
    public void KnockbackGateOpensOnlyForARiposteHeavy()
    {
        Player player = Host.Spawn("Rapier_Silver");
        // A false gate stays false whatever the other arguments.
        Assert.False(RapierRiposteStartPatch.KeepKnockbackGate(false, player, true));
        Assert.True(RapierRiposteStartPatch.KeepKnockbackGate(true, player, true));
        RapierHeavyAttack.RecordSuccessfulParry(player);
        // After a recorded parry the gate stays open for a call with false but closes for a call
        // with true.
        Assert.True(RapierRiposteStartPatch.KeepKnockbackGate(true, player, false));
        Assert.False(RapierRiposteStartPatch.KeepKnockbackGate(true, player, true));
    }

    [Fact]
    public void SlashAppliesOnlyToARapiersThirdHit()
    {
        Host.Start();
        var rapier = ObjectDB.instance.GetItemPrefab("Rapier_Silver").GetComponent<ItemDrop>().m_itemData;
        var iron = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData;
        // Only a rapier at index 2 slashes; index 1, SwordIron and null do not.
        Assert.True(RapierSlash.IsSlash(rapier, 2));
        Assert.False(RapierSlash.IsSlash(rapier, 1));
        Assert.False(RapierSlash.IsSlash(iron, 2));
        Assert.False(RapierSlash.IsSlash(null, 2));
    }
}
