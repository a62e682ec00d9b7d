/*
 * Runs a smoke check of the rapier heavy attack against live game prefabs, appending PASS lines to
 * the report and throwing at the first failed requirement. Check checks config defaults and the
 * parry hook, compares each catalog weapon with the vanilla iron sword, then drives a stripped
 * copy of the player Animator at normal and post-parry speed. Finally it sweeps a kinematic
 * capsule past temporary ground, trigger and wall cubes. HeavyLungeMotion supplies the eased lunge
 * distance per step, and HeavyAttackSpeed multiplies an animator speed while remembering the base
 * value so it can be restored.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AlternatingRapier;

internal static class HeavyAttackSmoke
{
    internal static void Check(StringBuilder report)
    {
        // Uses exact float equality, so any user-edited setting makes the whole check fail here.
        Require(Plugin.HeavySpeed.Value == 2f && Plugin.HeavyNormalSpeed.Value == 1.2f &&
            Plugin.HeavyParryWindow.Value == RiposteWindow.DefaultDuration &&
            Plugin.HeavyDistance.Value == 2.5f && Plugin.HeavyDuration.Value == .25f,
            "Heavy-attack settings differ from 1.2x normal / 2x parry / 4s window / 2.5m / 0.25s");
        Require(RapierParryPatch.HookInstalled,
            "Successful-parry hook was not installed in native BlockAttack");
        report.AppendLine("PASS native BlockAttack successful-parry hook installed; speeds 1.2x normal / 2x after parry; window 4s");

        // The iron sword is the reference: its secondary animation name becomes the trigger driven
        // later, and it must not be recognized as a rapier.
        var ironSword = PrefabManager.Cache.GetPrefab<GameObject>("SwordIron")
            .GetComponent<ItemDrop>().m_itemData;
        string nativeHeavyAnimation = ironSword.m_shared.m_secondaryAttack.m_attackAnimation;
        foreach (RapierDefinition weapon in RapierCatalog.All)
        {
            var item = ItemManager.Instance
                .GetItem(weapon.Id).ItemPrefab.GetComponent<ItemDrop>().m_itemData;
            Require(RapierHeavyAttack.IsRapier(item),
                "Heavy attack did not recognize " + weapon.Id);
            Require(item.m_shared.m_secondaryAttack.m_attackAnimation ==
                    nativeHeavyAnimation,
                "Native heavy animation changed");
            // Secondary stamina must stay double the primary within 0.001; a primary cost of 10
            // must give 20.
            Require(Mathf.Abs(item.m_shared.m_secondaryAttack.m_attackStamina -
                item.m_shared.m_attack.m_attackStamina * 2f) < .001f,
                "Secondary stamina changed for " + weapon.Id);
        }
        Require(!RapierHeavyAttack.IsRapier(ironSword), "Heavy changes apply to vanilla swords");
        report.AppendLine("PASS heavy attack defaults and all 12 weapon gates; native secondary trigger=" +
                          nativeHeavyAnimation + "; stamina retained");

        var playerPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Player");
        var animator = playerPrefab.GetComponentInChildren<Animator>(true);
        CheckNativeAnimation(animator, nativeHeavyAnimation, Plugin.HeavyNormalSpeed.Value, report);
        CheckNativeAnimation(animator, nativeHeavyAnimation, Plugin.HeavySpeed.Value, report);

        GameObject capsule = null;
        GameObject wall = null;
        GameObject ground = null;
        GameObject trigger = null;
        try
        {
            Vector3 start = new(30000, 30000, 30000);
            capsule = new GameObject("Heavy lunge physics fixture");
            capsule.transform.position = start;
            var collider = capsule.AddComponent<CapsuleCollider>();
            collider.radius = .3f;
            collider.height = 1.8f;
            var body = capsule.AddComponent<Rigidbody>();
            body.useGravity = false;
            // Kinematic and gravity-free, so the body never moves and ClearDistance only queries
            // along its shape.
            body.isKinematic = true;

            ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The ground top sits at -1.01 + 0.1 = -0.91 and the capsule bottom at -0.9, a 0.01
            // gap, so touching ground must not shorten the lunge.
            ground.transform.position = start + new Vector3(0, -1.01f, 0);
            ground.transform.localScale = new Vector3(10, .2f, 10);
            // Physics queries otherwise see collider poses only after the next simulation step.
            Physics.SyncTransforms();
            Require(Mathf.Abs(RapierHeavyAttack.ClearDistance(body, Vector3.forward, 2.5f) - 2.5f) < .0001f,
                "Clear ground obstructed lunge");

            trigger = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The unit trigger cube spans z 0.1 to 1.1 and overlaps the lunge path, yet the full
            // 2.5 m must still come back.
            trigger.transform.position = start + Vector3.forward * .6f;
            trigger.GetComponent<Collider>().isTrigger = true;
            Physics.SyncTransforms();
            Require(Mathf.Abs(RapierHeavyAttack.ClearDistance(body, Vector3.forward, 2.5f) - 2.5f) < .0001f,
                "A trigger incorrectly blocked lunge");

            wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.transform.position = start + Vector3.forward;
            // The wall face is at z 0.95 and the capsule front at 0.3, so contact comes after
            // about 0.65 m; the 0.58–0.68 range allows for contact offset.
            wall.transform.localScale = new Vector3(4, 4, .1f);
            Physics.SyncTransforms();
            float allowed = RapierHeavyAttack.ClearDistance(body, Vector3.forward, 2.5f);
            Require(allowed > .58f && allowed < .68f,
                "Wall sweep failed: " + allowed);
            report.AppendLine("PASS heavy lunge actual Rigidbody capsule sweep: clear ground 2.5m; trigger ignored; wall stops at " +
                allowed.ToString("F3") + "m");
        }
        finally
        {
            // Unity's bool conversion skips fixtures never created when an earlier step threw.
            foreach (GameObject fixture in new[] { capsule, wall, ground, trigger })
                if (fixture) Object.DestroyImmediate(fixture);
        }
    }

    private static void CheckNativeAnimation(Animator source, string trigger,
        float multiplier, StringBuilder report)
    {
        // Instantiating under an inactive parent keeps the copy's scripts from waking before they
        // are destroyed.
        var holder = new GameObject("Inactive heavy animation fixture");
        holder.SetActive(false);
        try
        {
            var fixture = Object.Instantiate(source.gameObject, holder.transform, false);
            // Leaves only the Animator and transforms, since Animator is not a MonoBehaviour.
            foreach (var behaviour in fixture.GetComponentsInChildren<MonoBehaviour>(true))
                Object.DestroyImmediate(behaviour);
            var animator = fixture.GetComponent<Animator>();
            // No events reach the removed scripts, and the unrendered copy still updates.
            animator.fireEvents = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            holder.SetActive(true);
            fixture.SetActive(true);
            // Rebind plus a zero-length update puts the state machine in its entry state before
            // the trigger is set.
            animator.Rebind();
            animator.Update(0f);
            // The riposte start check runs only on the post-parry speed pass.
            if (multiplier == Plugin.HeavySpeed.Value)
                RiposteStartSmoke.Check(animator, report);
            animator.SetTrigger(trigger);
            // Gives the trigger at most 100 steps of 0.01 s to reach an attack-tagged state before
            // the exception below.
            for (int frame = 0; frame < 100; frame++)
            {
                animator.Update(.01f);
                for (int layer = 0; layer < animator.layerCount; layer++)
                {
                    var state = animator.GetCurrentAnimatorStateInfo(layer);
                    // During a blend, normalizedTime does not describe a single state, so only
                    // settled attack states are measured.
                    if (!state.IsTag("attack") || animator.IsInTransition(layer))
                        continue;
                    var clip = animator.GetCurrentAnimatorClipInfo(layer)
                        .OrderByDescending(entry => entry.weight).First().clip;
                    var hits = clip.events.Where(e => e.functionName == "Hit" ||
                        e.functionName == "OnAttackTrigger").ToArray();
                    Require(hits.Length != 0,
                        "Heavy animation has no native hit event: " + clip.name);
                    float before = state.normalizedTime;
                    animator.speed = multiplier;
                    animator.Update(.02f);
                    var after = animator.GetCurrentAnimatorStateInfo(layer);
                    // Normalized advance for one step; at multiplier 2, state speed 1 and a 1 s
                    // clip it is 0.02 × 2 / 1 = 0.04.
                    float expected = .02f * multiplier *
                        Mathf.Abs(state.speed * state.speedMultiplier) / clip.length;
                    Require(after.fullPathHash == state.fullPathHash &&
                        Mathf.Abs(after.normalizedTime - before - expected) < .001f,
                        "Native heavy animation did not advance at configured speed");
                    report.AppendLine("PASS native heavy Animator trigger, attack tag, hit event and " +
                        multiplier + "x playback: " + clip.name + "; clip=" + clip.length.ToString("F3") +
                        "s; hit=" + hits[0].time.ToString("F3") + "s; state speed=" + state.speed +
                        " * " + state.speedMultiplier);
                    // Only the first settled attack layer is measured, then the method returns.
                    CheckLungeWindow(animator, trigger, multiplier, report);
                    return;
                }
            }
            throw new Exception("Native secondary trigger did not enter an attack-tagged state");
        }
        finally { Object.DestroyImmediate(holder); }
    }

    private static void CheckLungeWindow(Animator animator, string trigger,
        float multiplier, StringBuilder report)
    {
        // Restarts from entry at speed 1; the heavy multiplier is applied only once an attack
        // state is found.
        animator.Rebind();
        animator.speed = 1f;
        animator.Update(0f);
        animator.SetTrigger(trigger);
        // Same 2.5 m over 0.25 s as the required defaults.
        var motion = new HeavyLungeMotion(2.5f, .25f);
        bool entered = false;
        bool started = false;
        float travelled = 0f;
        var clips = new List<AnimatorClipInfo>();
        for (int frame = 0; frame < 150; frame++)
        {
            animator.Update(.02f);
            if (!RapierHeavyAttack.FindAttackState(animator,
                out AnimatorStateInfo current, out int layer, out bool transition))
            {
                // Leaving the attack state after entering it ends the run; frames before entry are
                // skipped.
                if (entered) break;
                continue;
            }
            entered = true;
            animator.speed = multiplier;
            clips.Clear();
            // While transitioning, the incoming state's clips describe the attack being entered.
            if (transition) animator.GetNextAnimatorClipInfo(layer, clips);
            else animator.GetCurrentAnimatorClipInfo(layer, clips);
            if (clips.Count == 0) continue;
            if (!started)
                started = RapierHeavyAttack.StartLunge(ref motion, current, clips[0].clip,
                    animator.speed, .02f);
            // Travel accumulates only after StartLunge has accepted a start.
            if (started) travelled += motion.Step(.02f);
        }
        // The lunge must finish inside the attack state (or within 150 steps of 0.02 s) and sum to
        // 2.5 m.
        Require(motion.Finished && Mathf.Abs(travelled - 2.5f) < .0001f,
            "Heavy attack ended before the full lunge: " + travelled);
        report.AppendLine("PASS full 2.5m lunge fits actual native heavy attack at " +
            multiplier + "x before exit; fitted travel duration=" + motion.Duration.ToString("F3") + "s");
    }

    /// <summary>
    /// A plain Exception aborts the run; PASS lines already appended remain in the report.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }
}

/// <summary>
/// Spreads Distance over Duration with smoothstep easing; Step returns the increment since the
/// previous call. At 2.5 m, 0.25 s and dt 0.02 the first step reaches t = 0.08, fraction 0.018176,
/// returning about 0.0454 m.
/// </summary>
internal sealed class HeavyLungeMotion
{
    internal readonly float Distance;
    internal readonly float Duration;
    internal float Elapsed { get; private set; }
    internal bool Finished { get; private set; }

    internal HeavyLungeMotion(float distance, float duration)
    {
        Distance = Math.Max(0f, distance);
        // The 0.01 floor keeps Elapsed / Duration from dividing by zero.
        Duration = Math.Max(.01f, duration);
    }

    internal float Step(float dt)
    {
        if (Finished || dt <= 0f) return 0f;
        float before = Fraction(Elapsed / Duration);
        // Clamping makes the last step land exactly on Duration, so the increments sum to
        // Distance.
        Elapsed = Math.Min(Duration, Elapsed + dt);
        float delta = Distance * (Fraction(Elapsed / Duration) - before);
        Finished = Elapsed >= Duration;
        return delta;
    }

    /// <summary>
    /// Ends early; the remaining distance is never returned.
    /// </summary>
    internal void Stop() { Finished = true; }

    private static float Fraction(float t)
    {
        t = Math.Max(0f, Math.Min(1f, t));
        // Smoothstep 3t² − 2t³ starts and ends with zero slope, so the lunge eases in and out.
        return t * t * (3f - 2f * t);
    }
}

// Central owner of the heavy-attack playback rate.
internal sealed class HeavyAttackSpeed
{
    /// <summary>
    /// The multiplier, fixed at construction.
    /// </summary>
    private readonly float factor;
    private float basis;
    private float applied;
    private bool ownsValue;

    internal HeavyAttackSpeed(float multiplier) { factor = multiplier; }

    internal float Apply(float current, bool frozen)
    {
        // Frozen or near-zero speeds pass through untouched.
        if (frozen || current < .01f) return current;
        // A current speed that differs from the last applied value was set elsewhere and becomes
        // the new basis; with factor 2 and basis 1, current 2 keeps basis 1 and returns 2 without
        // compounding, while current 1.5 returns 3.
        if (!ownsValue || Math.Abs(current - applied) > .0001f) basis = current;
        applied = basis * factor;
        ownsValue = true;
        return applied;
    }

    internal float AnimationEvent(float nativeSpeed)
    {
        // Trusts the supplied native speed as the basis, whatever was applied before.
        basis = nativeSpeed;
        applied = nativeSpeed * factor;
        ownsValue = true;
        return applied;
    }

    internal float Restore(float current)
    {
        // Hands back the basis only when the speed still equals what this instance applied; a
        // value set elsewhere is left as is.
        if (!ownsValue || !(Math.Abs(current - applied) < .0001f)) return current;
        return basis;
    }
}
