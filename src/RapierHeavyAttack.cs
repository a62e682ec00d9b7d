/*
 * Runs a rapier heavy attack for the locally owned player. A Harmony postfix on
 * Humanoid.StartAttack adds this component and calls Begin when the attack succeeds with its
 * second argument true and a rapier equipped; any other successful start cancels a running heavy.
 * Begin picks the animator speed, using the faster value if a riposte grant from
 * RecordSuccessfulParry is consumed, and records the attack state already playing. The speed hooks
 * and ApplyMotion all go through Refresh, which cancels on any invalid condition and waits for a
 * new attack state before acting. Cancel restores the animator speed and ends the lunge.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AlternatingRapier
{
    public sealed class RapierHeavyAttack : MonoBehaviour
    {
        private Humanoid owner;
        private ZNetView view;
        private Rigidbody body;
        private Animator animator;
        private CharacterAnimEvent animEvent;
        private Attack attack;
        private HeavyLungeMotion lunge;
        private HeavyAttackSpeed speed;
        private Vector3 direction;
        /// <summary>
        /// Reused buffer for clip lookups, cleared before each fill in ApplyMotion.
        /// </summary>
        private readonly List<AnimatorClipInfo> clips = new List<AnimatorClipInfo>();
        /// <summary>
        /// entered becomes true once Refresh sees an attack state other than the entry snapshot;
        /// moving becomes true once StartLunge accepts the clip.
        /// </summary>
        private bool active, entered, moving, entryHadAttack;
        private float started, entryPhase;
        private int entryHash;
        private ItemDrop.ItemData riposteWeapon;
        private readonly RiposteWindow riposte = new RiposteWindow();
        /// <summary>
        /// Reflection handles for private game fields: the current attack (to detect replacement),
        /// the animation pause timer and speed (hit pauses), and the character push force.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CurrentAttack = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
        private static readonly System.Reflection.FieldInfo PauseTimer = AccessTools.Field(typeof(CharacterAnimEvent), "m_pauseTimer");
        private static readonly System.Reflection.FieldInfo PauseSpeed = AccessTools.Field(typeof(CharacterAnimEvent), "m_pauseSpeed");
        private static readonly System.Reflection.FieldInfo PushForce = AccessTools.Field(typeof(Character), "m_pushForce");

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class BeginPatch
        {
            private static void Postfix(Humanoid __instance, bool __1, bool __result, Attack ___m_currentAttack)
            {
                // Failed starts and non-player characters leave any running heavy untouched.
                if (!__result || !(__instance is Player)) return;
                var heavy = __instance.GetComponent<RapierHeavyAttack>();
                if (__1 && IsRapier(__instance.GetCurrentWeapon()))
                {
                    if (!heavy) heavy = __instance.gameObject.AddComponent<RapierHeavyAttack>();
                    heavy.Begin(__instance, ___m_currentAttack);
                }
                else heavy?.Cancel();
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
        private static class StopPatch
        {
            private static void Postfix(Attack __instance, Humanoid ___m_character)
            {
                var heavy = ___m_character ? ___m_character.GetComponent<RapierHeavyAttack>() : null;
                // Only the Attack that Begin accepted cancels it, so stopping an older attack
                // cannot end a newer heavy.
                if (heavy && heavy.attack == __instance) heavy.Cancel();
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class SpeedPatch
        {
            private static void Postfix(Character ___m_character)
            {
                // Runs after the animation event's own fixed update, so the heavy speed is
                // reapplied after it changes animator.speed.
                if (___m_character) ___m_character.GetComponent<RapierHeavyAttack>()?.UpdateSpeed();
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Speed))]
        private static class EventSpeedPatch
        {
            private static void Prefix(Character ___m_character, ref float __0)
            {
                // Speed values requested by animation events are rescaled while the heavy is
                // running.
                if (___m_character) ___m_character.GetComponent<RapierHeavyAttack>()?.ModifyEventSpeed(ref __0);
            }
        }

        internal static void RecordSuccessfulParry(Humanoid character)
        {
            // A grant is recorded only for a living, unstaggered player holding a rapier on the
            // instance this client owns.
            if (!(character is Player) || character.IsDead() || character.IsStaggering()) return;
            var view = character.GetComponent<ZNetView>();
            var weapon = character.GetCurrentWeapon();
            if (!view || !view.IsValid() || !view.IsOwner() || !IsRapier(weapon)) return;
            // The component may not exist yet if no heavy has started, so it is created here to
            // hold the grant.
            var heavy = character.GetComponent<RapierHeavyAttack>() ?? character.gameObject.AddComponent<RapierHeavyAttack>();
            heavy.owner = character;
            heavy.view = view;
            heavy.riposteWeapon = weapon;
            // A short parried heavy may finish before the next Update, so hold the grant briefly.
            heavy.riposte.Grant(Time.time, Plugin.HeavyParryWindow.Value);
        }

        private void Update()
        {
            // Drops the grant as soon as the owner is invalid or holds a different item than the
            // one that parried; the comparison is by item reference.
            if (!owner || !view || !view.IsValid() || !view.IsOwner() || owner.IsDead() || owner.IsStaggering()
                || owner.GetCurrentWeapon() != riposteWeapon) ClearRiposte();
        }

        private void ClearRiposte()
        {
            riposte.Clear();
            riposteWeapon = null;
        }

        internal bool CanRiposte(Humanoid character)
        {
            return character == owner && owner is Player && view && view.IsValid() && view.IsOwner()
                && !owner.IsDead() && !owner.IsStaggering() && owner.GetCurrentWeapon() == riposteWeapon
                && IsRapier(riposteWeapon) && riposte.IsReady(Time.time);
        }

        internal static bool IsRapier(ItemDrop.ItemData item)
        {
            // Rapiers are recognised only by their drop prefab name; items without a prefab never
            // match.
            return item?.m_dropPrefab != null && RapierCatalog.Contains(item.m_dropPrefab.name);
        }

        internal void Begin(Humanoid character, Attack acceptedAttack)
        {
            // Restores the animator speed from any previous heavy before its fields are
            // overwritten.
            Cancel();
            owner = character;
            view = owner.GetComponent<ZNetView>();
            // Early returns leave active false, so Refresh and every hook do nothing.
            if (!(owner is Player) || !view || !view.IsValid() || !view.IsOwner()) return;

            animator = owner.GetComponentInChildren<Animator>();
            body = owner.GetComponent<Rigidbody>();
            animEvent = owner.GetComponentInChildren<CharacterAnimEvent>();
            if (!animator || !body || !animEvent) return;

            owner.GetComponent<RapierAnimation>()?.CancelForHeavyAttack();
            attack = acceptedAttack;
            // The rapier can switch away after a parry while Begin waits for its
            // attack state. Keep that parry, and never let it reach another weapon.
            if (owner.GetCurrentWeapon() != riposteWeapon) ClearRiposte();
            // The grant is consumed at most once per Begin, and clearing the weapon stops a
            // leftover grant from reaching a later attack.
            bool parried = riposte.Consume(Time.time);
            riposteWeapon = null;
            // A riposte halts remote attack movement.
            if (parried) PushForce.SetValue(owner, Vector3.zero);
            speed = new HeavyAttackSpeed(parried ? Plugin.HeavySpeed.Value : Plugin.HeavyNormalSpeed.Value);
            lunge = new HeavyLungeMotion(Plugin.HeavyDistance.Value, Plugin.HeavyDuration.Value);
            // The lunge direction is fixed at start, flattened onto the horizontal plane.
            direction = Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up).normalized;
            // Snapshot of any attack state already playing, such as the previous swing, so Refresh
            // can tell when the new one takes over.
            entryHadAttack = FindAttackState(out var entryState, out _, out _);
            entryHash = entryState.fullPathHash;
            entryPhase = entryState.normalizedTime;
            started = Time.time; moving = entered = false; active = true;
        }

        private bool FindAttackState(out AnimatorStateInfo state, out int layer, out bool next)
        {
            return FindAttackState(animator, out state, out layer, out next);
        }

        // Finds the controller's current or pending attack layer, including the
        // brief no-state moment between Idle and the attack it is transitioning to.
        internal static bool FindAttackState(Animator animator, out AnimatorStateInfo state, out int layer, out bool next)
        {
            state = default; layer = -1; next = false;
            if (!animator) return false;
            for (int i = 0; i < animator.layerCount; ++i)
            {
                var current = animator.GetCurrentAnimatorStateInfo(i);
                var pending = animator.GetNextAnimatorStateInfo(i);
                // On each layer a pending tagged state in transition wins over the current one;
                // the first layer that matches is returned.
                if (animator.IsInTransition(i) && pending.IsTag("attack"))
                { state = pending; layer = i; next = true; return true; }
                if (current.IsTag("attack"))
                { state = current; layer = i; return true; }
            }
            return false;
        }

        // Entering an attack can take a frame to leave the previous Idle state. Wait only
        // for that brief tagged-state handoff.
        private bool Refresh(out AnimatorStateInfo state, out int layer, out bool next)
        {
            state = default; layer = -1; next = false;
            if (!active) return false;
            // Any loss of ownership, death, dodge, stagger, attachment, weapon swap, replacement
            // of the attack, or more than 4 seconds since Begin ends the heavy.
            if (!owner || !view || !view.IsValid() || !view.IsOwner() || owner.IsDead() || owner.InDodge() || owner.IsStaggering() || owner.IsAttached() || !IsRapier(owner.GetCurrentWeapon()) || (Attack)CurrentAttack.GetValue(owner) != attack || Time.time - started > 4f)
            { Cancel(); return false; }
            if (!FindAttackState(out state, out layer, out next))
            {
                // Without a tagged state, an entered heavy has finished; before entry, up to 0.75
                // seconds are allowed for the handoff from Idle.
                if (entered || Time.time - started > .75f) Cancel();
                return false;
            }
            // The same state at a phase not clearly earlier than the entry phase is the old attack
            // still playing; with entryPhase 0.60, phase 0.61 waits, while a restart at 0.05
            // counts as the new attack.
            if (!entered && entryHadAttack && !next && state.fullPathHash == entryHash && state.normalizedTime >= entryPhase - .02f)
            {
                if (Time.time - started > .75f) Cancel();
                return false;
            }
            entered = true;
            return true;
        }

        /// <summary>
        /// True while the animation event's pause timer runs, the hit pause during which the lunge
        /// holds still.
        /// </summary>
        private bool Frozen => animEvent && (float)PauseTimer.GetValue(animEvent) > 0f;

        internal void UpdateSpeed()
        {
            if (Refresh(out _, out _, out _))
                animator.speed = speed.Apply(animator.speed, Frozen);
        }

        internal void ModifyEventSpeed(ref float value)
        {
            if (Refresh(out _, out _, out _)) value = speed.AnimationEvent(value);
        }

        internal bool ApplyMotion(ref Vector3 velocity)
        {
            if (!Refresh(out var state, out int layer, out bool next)) return false;
            animator.speed = speed.Apply(animator.speed, Frozen);
            // Off the ground, swimming or flying, the lunge stops for good and false hands
            // velocity back to normal handling.
            if (!owner.IsOnGround() || owner.IsSwimming() || owner.IsFlying()) { lunge.Stop(); return false; }
            // Horizontal velocity is fully replaced while the heavy runs, so input cannot steer
            // it; true tells the caller the velocity was handled.
            velocity.x = velocity.z = 0f;
            if (Frozen || animator.speed < .01f || lunge.Finished) return true;
            if (!moving)
            {
                clips.Clear();
                // During a transition the clip comes from the pending state, matching
                // FindAttackState.
                if (next) animator.GetNextAnimatorClipInfo(layer, clips);
                else animator.GetCurrentAnimatorClipInfo(layer, clips);
                if (clips.Count == 0) return true;
                // StartLunge refuses while the hit is still too far off, so this is retried on
                // each physics frame until it accepts.
                if (!StartLunge(ref lunge, state, clips[0].clip, animator.speed, Time.fixedDeltaTime)) return true;
                moving = true;
            }
            // Step before the remote clock advances, so the hit remains the visual apex.
            float dt = Time.fixedDeltaTime, requested = lunge.Step(dt), allowed = ClearDistance(body, direction, requested);
            // A blocked step stops the lunge, so later frames do not keep pushing into the
            // obstacle.
            if (allowed < requested - .0001f) lunge.Stop();
            // The allowed distance becomes a velocity for one fixed step; the 0.001 floor guards
            // against a zero timestep.
            var delta = direction * (allowed / Mathf.Max(.001f, dt));
            velocity.x = delta.x; velocity.z = delta.z;
            return true;
        }

        // Map the clip's configured damage frame into the actual animator timeline.
        // A parried rapier visibly reaches it a little sooner, then follows real time.
        internal static bool StartLunge(ref HeavyLungeMotion motion, AnimatorStateInfo state,
            AnimationClip clip, float animatorSpeed, float dt)
        {
            // Without a hit event the apex defaults to 35 percent of the clip.
            float apexTime = clip.length * .35f;
            foreach (var animationEvent in clip.events)
                if (animationEvent.functionName == "OnAttackTrigger" || animationEvent.functionName == "Hit")
                { apexTime = animationEvent.time; break; }
            // Playback rate combines animator and state speed; 1.5 and 1 give 1.5, floored at
            // 0.01.
            float rate = Mathf.Max(.01f, animatorSpeed * Mathf.Abs(state.speed * state.speedMultiplier));
            float elapsed = Mathf.Clamp01(state.normalizedTime) * clip.length;
            // With a 1.2s clip, a hit event at 0.6s and phase 0.25, elapsed is 0.3s and the apex
            // is 0.2s of real time away at rate 1.5.
            float untilApex = (apexTime - elapsed) / rate;
            // If the apex is further off than the lunge duration, the lunge waits; more than 0.1s
            // past the apex it is dropped.
            if (untilApex > motion.Duration) return false;
            if (untilApex < -.1f) { motion.Stop(); return false; }
            // Ease the distance across the entire real hit window. The finite tween
            // is still a single delta on each physics frame, never accumulated input.
            float untilRelease = (clip.length - elapsed) / rate - dt;
            motion = new HeavyLungeMotion(motion.Distance,
                Mathf.Min(motion.Duration, Mathf.Max(dt, untilRelease)));
            return true;
        }

        internal static float ClearDistance(Rigidbody rigidbody, Vector3 forward, float requested)
        {
            if (requested <= 0f) return 0f;
            float result = requested;
            // Start just in front of the capsule so cast skin does not brake the true lunge.
            foreach (var hit in rigidbody.SweepTestAll(forward, requested + .025f, QueryTriggerInteraction.Ignore))
            {
                // Ignores the body's own colliders, walkable surfaces with normal.y of at least
                // 0.65, and faces that do not oppose the motion.
                if (!hit.collider || hit.collider.attachedRigidbody == rigidbody || hit.normal.y >= .65f || Vector3.Dot(hit.normal, forward) >= -.05f) continue;
                // Leave a small embedded overlap, avoiding the huge depenetration pop.
                result = Mathf.Min(result, Mathf.Max(0f, hit.distance - .025f));
            }
            return result;
        }

        internal void Cancel()
        {
            // Restores only if Begin got as far as creating the speed; during a hit pause the
            // stored pause speed is restored instead of animator.speed.
            if (active && animator && speed != null)
            {
                if (Frozen) PauseSpeed.SetValue(animEvent, speed.Restore((float)PauseSpeed.GetValue(animEvent)));
                else animator.speed = speed.Restore(animator.speed);
            }
            active = entered = moving = false;
            lunge?.Stop(); attack = null;
        }

        /// <summary>
        /// Disabling ends both the heavy and any riposte grant.
        /// </summary>
        private void OnDisable() { Cancel(); ClearRiposte(); }
    }
}
