/*
 * Tests combat by spawning a player with a weapon, pressing attack or block controls, advancing
 * frames, and checking console damage lines, animator speed and how far the player moves.
 * ComboAgainstDummy records which damage types a training dummy takes from three clicks. Heavy
 * tracks the fastest animator speed during a two-second heavy attack and where the player ends up.
 * Parry and AttackWhileKnockedBack are used together: a perfect block first, then a check of
 * whether a heavy attack may start during knockback.
 */
using System.Linq;
using System.Text.RegularExpressions;
using AlternatingRapier;
using UnityEngine;
using Xunit;

namespace AlternatingRapier.Tests;

public class CombatTests
{
    /// <summary>Three primary clicks against a dummy at the given angle off the player's forward; returns the dummy's damage lines.</summary>
    private static string[] ComboAgainstDummy(float degrees, out Player player)
    {
        // The out parameter hands the attacker back so the caller can read its last attack
        // afterwards.
        Player attacker = player = Host.Spawn("Rapier_Silver");
        // The dummy is 1.5 units from the origin, turned by degrees about the vertical axis away
        // from +Z.
        MainMenu.SpawnDummy(Quaternion.Euler(0f, degrees, 0f) * Vector3.forward * 1.5f);
        string log = "";
        // Footwork is off so the player stays where it is, and only console output during the
        // combo is captured.
        Host.With(Plugin.FencingFootwork, false, () => log = Host.Capture(() =>
        {
            // Each click is followed by 0.6 s of frames, and a further second lets the last hit
            // land.
            for (int attack = 0; attack < 3; attack++) { attacker.SetControls(true, false, false); Host.Run(0.6f); }
            Host.Run(1f);
        }));
        // Only the dummy's pierce or slash lines are kept, with their amounts, in the order
        // printed.
        return Regex.Matches(log, @"TrainingDummy\(Clone\) takes (pierce|slash) [0-9.]+").Select(m => m.Value).ToArray();
    }

    [Fact]
    public void TheThirdHitIsAWideSlashAndTheArcIsRestored()
    {
        string[] ahead = ComboAgainstDummy(0f, out Player player);
        // Ahead, the first two clicks pierce and the third slashes, each for 55.
        Assert.Equal(new[] { "pierce 55", "pierce 55", "slash 55" }, ahead.Select(h => h.Split(" takes ")[1]));
        // After the combo the stored attack is back at a 4 degree angle and a 0.12 ray width.
        Assert.Equal(4f, Host.Field<Attack>(player, "m_previousAttack").m_attackAngle);
        Assert.Equal(0.12f, Host.Field<Attack>(player, "m_previousAttack").m_attackRayWidth);
        // At 20 degrees off forward only the third click's slash reaches the dummy.
        Assert.Equal(new[] { "slash 55" }, ComboAgainstDummy(20f, out _).Select(h => h.Split(" takes ")[1]));
    }

    /// <summary>A heavy click; returns the highest animator speed seen and how far the player went along +Z.</summary>
    private static (float speed, float advance, Player player) Heavy(string item, System.Action<Player> during = null)
    {
        Player player = Host.Spawn(item);
        Animator animator = player.GetComponentInChildren<Animator>();
        float fastest = 0f;
        player.SetControls(false, true, false);
        // 100 frames of 0.02 s cover two seconds; during runs once, at the thirteenth frame.
        for (int frame = 0; frame < 100; frame++)
        {
            EngineLoop.Frame(0.02f);
            fastest = Mathf.Max(fastest, animator.speed);
            if (frame == 12) during?.Invoke(player);
        }
        // Every heavy must leave the animator speed back at 1 by the end.
        Assert.Equal(1f, animator.speed);
        return (fastest, player.transform.position.z, player);
    }

    [Fact]
    public void HeavyAttackLungesAtNormalSpeedAndAWallCutsItShort()
    {
        var clear = Heavy("Rapier_Silver");
        Assert.Equal(Plugin.HeavyNormalSpeed.Value, clear.speed, 3);
        // In open space the rapier lunge covers the heavy distance setting to one decimal place.
        Assert.Equal(Plugin.HeavyDistance.Value, clear.advance, 1);
        var iron = Heavy("SwordIron");
        Assert.Equal(1f, iron.speed, 3);
        // SwordIron's heavy moves the player nowhere along +Z.
        Assert.Equal(0f, iron.advance, 3);

        // A thin cube 4 units wide at z = 1.5 stands across the lunge path.
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.transform.position = new Vector3(0f, 1f, 1.5f);
        wall.transform.localScale = new Vector3(4f, 4f, 0.1f);
        // The wall stops the lunge between 0.5 and 1.3; finally removes it even if the check
        // fails, so later tests do not hit it.
        try { Assert.InRange(Heavy("Rapier_Silver").advance, 0.5f, 1.3f); }
        finally { Object.DestroyImmediate(wall); }
    }

    [Fact]
    public void HeavyAttackIsCancelledByDodgeAndWeaponSwap()
    {
        // The dodge flag is set by reflection at frame 12, and the lunge must stop short of 1.5.
        var dodged = Heavy("Rapier_Silver", p => HarmonyLib.AccessTools.Field(typeof(Character), "m_inDodge").SetValue(p, true));
        Assert.InRange(dodged.advance, 0f, 1.5f);
        // Equipping SwordIron mid-lunge must also stop it short of 1.5.
        var swapped = Heavy("Rapier_Silver", p => p.EquipItem(ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData));
        Assert.InRange(swapped.advance, 0f, 1.5f);
    }

    /// <summary>Blocks and takes a hit in the same moment: a perfect block.</summary>
    private static void Parry(Player player)
    {
        // Blocking and taking the hit in the same frame counts as a perfect block.
        player.SetControls(false, false, true);
        EngineLoop.Frame(0.02f);
        Host.HitFromFront(player);
        // Block is released afterwards so the next click is read as an attack and not a held
        // guard.
        player.SetControls(false, false, false);
        EngineLoop.Frame(0.02f);
    }

    /// <summary>Knocks the player back with an unblocked hit and clicks the given attack; returns whether an attack started.</summary>
    private static bool AttackWhileKnockedBack(Player player, bool heavy)
    {
        // The unblocked hit must knock the player back, which the next assertion enforces.
        Host.HitFromFront(player);
        Assert.True(player.IsKnockedBack());
        // Primary is pressed when heavy is false, otherwise secondary.
        player.SetControls(!heavy, heavy, false);
        EngineLoop.Frame(0.02f);
        return player.InAttack();
    }

    [Fact]
    public void PerfectBlockGrantsOneFastHeavyThatMayStartWhileKnockedBack()
    {
        Player player = Host.Spawn("Rapier_Silver");
        // Without a parry, a heavy cannot start while knocked back.
        Assert.False(AttackWhileKnockedBack(player, true));
        // One second lets the knockback end before the parry.
        Host.Run(1f);

        Parry(player);
        // After a perfect block the heavy starts and clears the knockback.
        Assert.True(AttackWhileKnockedBack(player, true));
        Assert.False(player.IsKnockedBack());
        Animator animator = player.GetComponentInChildren<Animator>();
        Host.Run(0.3f);
        // The granted heavy plays at the heavy speed setting, unlike the normal heavy speed.
        Assert.Equal(Plugin.HeavySpeed.Value, animator.speed, 3);
        Host.Run(2f);
        Assert.Equal(1f, animator.speed);
        // The grant works once; a second knocked-back heavy is refused.
        Assert.False(AttackWhileKnockedBack(player, true));
    }

    [Fact]
    public void RiposteIsNotGrantedToPrimaryAttacksExpiredWindowsOrAfterASwap()
    {
        Player player = Host.Spawn("Rapier_Silver");
        Parry(player);
        // A primary attack never starts from the grant.
        Assert.False(AttackWhileKnockedBack(player, false));
        // Waiting one tenth of a second past the parry window leaves the heavy refused.
        Host.Run(Plugin.HeavyParryWindow.Value + 0.1f);
        Assert.False(AttackWhileKnockedBack(player, true));
        Host.Run(1f);

        Parry(player);
        // Swapping to SwordIron and back, a frame apart, removes the grant.
        player.EquipItem(ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData);
        EngineLoop.Frame(0.02f);
        player.EquipItem(ObjectDB.instance.GetItemPrefab("Rapier_Silver").GetComponent<ItemDrop>().m_itemData);
        EngineLoop.Frame(0.02f);
        Assert.False(AttackWhileKnockedBack(player, true));

        Host.Run(1f);
        // With a zero window a parry grants nothing.
        Host.With(Plugin.HeavyParryWindow, 0f, () => { Parry(player); Assert.False(AttackWhileKnockedBack(player, true)); });
    }
}
