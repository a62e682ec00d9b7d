/*
 * Tests animation by driving a freshly spawned player in fixed 0.02 s frames, recording a probe (a
 * bone position in some local frame) every frame, and comparing the recorded paths between a
 * rapier, SwordIron, or the same rapier under a setting changed with Host.With. Combo and Guard
 * return these samples indexed by frame, and Apart takes the largest per-frame distance over an
 * index range. In Combo each attack fills 30 samples, so indices 0–29, 30–59 and 60–89 belong to
 * the first, second and third click. Each run depends on Host.Spawn removing the previous player
 * so it starts from the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlternatingRapier;
using UnityEngine;
using Xunit;

namespace AlternatingRapier.Tests;

public class AnimationTests
{
    /// <summary>Clicks the primary attack the given number of times, 0.6 s apart, and records a probe every frame.</summary>
    private static List<Vector3> Combo(string item, int attacks, Func<Player, Vector3> probe, List<int> chainLevels = null, Action<Player> setup = null)
    {
        // Spawning first lets setup change the new player before any frame runs.
        Player player = Host.Spawn(item);
        setup?.Invoke(player);
        var samples = new List<Vector3>();
        for (int attack = 0; attack < attacks; attack++)
        {
            // Only the primary control is pressed; it is set once per attack, and the 30 frames
            // after it give 0.6 s per click.
            player.SetControls(true, false, false);
            for (int frame = 0; frame < 30; frame++)
            {
                EngineLoop.Frame(0.02f);
                samples.Add(probe(player));
                // The chain level is read once per attack, at its eleventh frame, and only when a
                // RapierAnimation is present, so SwordIron adds nothing.
                if (player.GetComponent<RapierAnimation>() is { } animation && frame == 10) chainLevels?.Add(Host.Field<int>(animation, "chainLevel"));
            }
        }
        // After the last click the player settles for 1.2 s and one more sample is added, so three
        // attacks give 91 samples and the final pose is at index 90.
        Host.Run(1.2f);
        samples.Add(probe(player));
        return samples;
    }

    /// <summary>
    /// Taken in the player's local space, so only the arm moves the sample, not footwork moving the
    /// body.
    /// </summary>
    private static Vector3 Hand(Player player) => player.transform.InverseTransformPoint(Host.Bone(player, "RightHand").position);

    /// <summary>
    /// The range runs from from to to - 1; an empty range would make Max throw.
    /// </summary>
    private static float Apart(List<Vector3> a, List<Vector3> b, int from, int to) =>
        Enumerable.Range(from, to - from).Max(i => Vector3.Distance(a[i], b[i]));

    [Fact]
    public void ComboPosesTheArmOnEachOfThreeTriggersAndEachStyleChangesThePath()
    {
        var chainLevels = new List<int>();
        var rapier = Combo("Rapier_Silver", 3, Hand, chainLevels);
        var iron = Combo("SwordIron", 3, Hand);
        // Reading at the same frame of each click proves the combo goes through chain levels 0, 1
        // and 2 in order.
        Assert.Equal(new[] { 0, 1, 2 }, chainLevels);
        Assert.True(Apart(rapier, iron, 0, 30) > 0.1f);
        Assert.True(Apart(rapier, iron, 30, 60) > 0.1f);
        Assert.True(Apart(rapier, iron, 60, 90) > 0.1f);

        // The second thrust's style shows without the chest sweep, which replaces both.
        Host.With(Plugin.ChestSweepWheel, false, () =>
        {
            // With the chest sweep off, the second and third thrusts must leave the default path
            // by more than 0.02.
            var palmUp = Combo("Rapier_Silver", 3, Hand);
            Assert.True(Apart(rapier, palmUp, 30, 90) > 0.02f);
            // Changing only the follow-up style must change the second click's frames.
            Host.With(Plugin.FollowupStyle, SecondThrustStyle.ForwardSweep, () => Assert.True(Apart(palmUp, Combo("Rapier_Silver", 3, Hand), 30, 60) > 0.02f));
        });
        // The finisher style must change the third click's frames.
        Host.With(Plugin.FinisherStyle, ThirdSlashStyle.RightSideWheel, () => Assert.True(Apart(rapier, Combo("Rapier_Silver", 3, Hand), 60, 90) > 0.02f));
        // With the reference motion off the whole path must change somewhere.
        Host.With(Plugin.VideoReferenceMotion, false, () => Assert.True(Apart(rapier, Combo("Rapier_Silver", 3, Hand), 0, 90) > 0.02f));
        // With animation off the rapier must follow SwordIron's path to within 0.001 in every
        // frame.
        Host.With(Plugin.Animate, false, () => Assert.True(Apart(iron, Combo("Rapier_Silver", 3, Hand), 0, 90) < 0.001f));
    }

    [Fact]
    public void ARemoteCharacterIsRecognisedByItsVisibleRightHandItem()
    {
        // No item is equipped, so only the visual hash set by reflection can decide the result.
        Player player = Host.Spawn(null);
        var visuals = player.GetVisEquipment();
        HarmonyLib.AccessTools.Field(typeof(VisEquipment), "m_currentRightItemHash").SetValue(visuals, "Rapier_Silver".GetStableHashCode());
        Assert.True(Plugin.Equipped(player));
        HarmonyLib.AccessTools.Field(typeof(VisEquipment), "m_currentRightItemHash").SetValue(visuals, "SwordIron".GetStableHashCode());
        Assert.False(Plugin.Equipped(player));
        // A null player is reported as not equipped instead of failing.
        Assert.False(Plugin.Equipped(null));
    }

    [Fact]
    public void AVisibleLeftHandItemKeepsTheLeftArmNativeDuringTheCombo()
    {
        // The left hand relative to the upper arm's parent, so only the arm's own joints move it.
        Func<Player, Vector3> leftArm = p => Host.Bone(p, "LeftArm").parent.InverseTransformPoint(Host.Bone(p, "LeftHand").position);
        // The shield is set only as a visible left item hash, before the first frame, through the
        // setup hook.
        Action<Player> shield = p => HarmonyLib.AccessTools.Field(typeof(VisEquipment), "m_currentLeftItemHash").SetValue(p.GetVisEquipment(), "ShieldWood".GetStableHashCode());
        var iron = Combo("SwordIron", 3, leftArm);
        Assert.True(Apart(Combo("Rapier_Silver", 3, leftArm), iron, 0, 90) > 0.05f);
        // With the shield visible the left arm must match SwordIron's within 0.001, while without
        // it it moved by more than 0.05.
        Assert.True(Apart(Combo("Rapier_Silver", 3, leftArm, setup: shield), iron, 0, 90) < 0.001f);
    }

    [Fact]
    public void FootworkAdvancesTheBodyAndStepsTheLegsOnlyWhenOn()
    {
        var body = Combo("Rapier_Silver", 3, p => p.transform.position);
        // The final z is expected near the sum of the two advance settings plus 0.65, allowing 0.3
        // less or 0.05 more.
        float expected = Plugin.FirstAdvance.Value + Plugin.SecondAdvance.Value + 0.65f;
        Assert.InRange(body[^1].z, expected - 0.3f, expected + 0.05f);
        // The advance stays on the +Z axis, with less than 0.01 of sideways drift.
        Assert.InRange(body[^1].x, -0.01f, 0.01f);
        Func<Player, Vector3> foot = p => p.transform.InverseTransformPoint(Host.Bone(p, "RightFoot").position);
        // One click is enough to show the right foot stepping differently from SwordIron.
        Assert.True(Apart(Combo("Rapier_Silver", 1, foot), Combo("SwordIron", 1, foot), 0, 30) > 0.05f);
        // With footwork off the player ends at z = 0 to three decimal places.
        Host.With(Plugin.FencingFootwork, false, () => Assert.Equal(0f, Combo("Rapier_Silver", 3, p => p.transform.position)[^1].z, 3));
    }

    /// <summary>Holds block for 0.4 s and releases it for 0.3 s, probing every frame.</summary>
    private static List<Vector3> Guard(string item, Func<Player, Vector3> probe, Action<Player> atFull = null)
    {
        // Guard gives 35 samples: indices 0–19 are the 0.4 s of holding block and 20–34 the 0.3 s
        // after release.
        Player player = Host.Spawn(item);
        var samples = new List<Vector3>();
        player.SetControls(false, false, true);
        for (int frame = 0; frame < 20; frame++) { EngineLoop.Frame(0.02f); samples.Add(probe(player)); }
        // atFull runs after the last held frame, when the guard pose should be complete.
        atFull?.Invoke(player);
        player.SetControls(false, false, false);
        for (int frame = 0; frame < 15; frame++) { EngineLoop.Frame(0.02f); samples.Add(probe(player)); }
        return samples;
    }

    [Fact]
    public void BlockingPosesTheGuardWithAClosedLeftFistAndBlendsBack()
    {
        Func<Player, Vector3> left = p => p.transform.InverseTransformPoint(Host.Bone(p, "LeftHand").position);
        Func<Player, Vector3> legs = p => p.transform.InverseTransformPoint(Host.Bone(p, "LeftFoot").position) + Host.Bone(p, "RightLeg").localEulerAngles;
        bool closed = false;
        var rapier = Guard("Rapier_Silver", left, p =>
        {
            var fist = Host.Field<List<GuardFingerPose>>(p.GetComponent<RapierAnimation>(), "guardFist");
            // The fist counts as closed only if all 15 finger poses are within 0.5 degrees of
            // their closed rotation.
            closed = fist.Count == 15 && fist.All(f => Quaternion.Angle(f.Bone.localRotation, f.Closed) < 0.5f);
        });
        var iron = Guard("SwordIron", left);
        Assert.True(closed);
        // The gap to SwordIron is smaller at frame 4 than at frame 19, so the guard blends in over
        // time.
        Assert.True(Vector3.Distance(rapier[4], iron[4]) < Vector3.Distance(rapier[19], iron[19]));
        Assert.True(Vector3.Distance(rapier[19], iron[19]) > 0.1f);
        // By the last released frame the left hand is back on SwordIron's position within 0.001.
        Assert.True(Vector3.Distance(rapier[^1], iron[^1]) < 0.001f);
        // The foot position and leg angles stay native throughout the guard.
        Assert.True(Apart(Guard("Rapier_Silver", legs), Guard("SwordIron", legs), 0, 35) < 0.001f);
        // With the block setting off the left hand matches SwordIron throughout.
        Host.With(Plugin.FencingBlock, false, () => Assert.True(Apart(Guard("Rapier_Silver", left), iron, 0, 35) < 0.001f));
    }
}
