// Unity engine stand-in: Animator, a plain one-layer state machine over a RuntimeAnimatorController (triggers,
// 0.1 s crossfades, clip events, bone poses by name), with AnimatorStateInfo, AnimatorClipInfo and their enums.
using System;
using System.Collections.Generic;
using System.Reflection;
using State = UnityEngine.RuntimeAnimatorController.State;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public class Animator : Behaviour
    {
        /// <summary>
        /// Every transition in this stub crossfades over this fixed 0.1 s. Unity takes the
        /// duration, offset and exit time from each transition in the controller.
        /// </summary>
        private const float TransitionDuration = 0.1f;
        private static readonly List<Animator> All = new();

        // Runtime state is kept in values, shared read-only state definitions and a List, so Instantiate copies it cleanly.
        private RuntimeAnimatorController controller;
        private State current, next;
        private float currentTime, nextTime, fade;
        private List<string> triggers = new();

        public Animator() { All.Add(this); }
        internal override void OnDestroyed() => All.Remove(this);

        internal static void UpdateAll(float dt)
        {
            foreach (Animator animator in All.ToArray())
                if (animator && animator.enabled && animator.owner && animator.owner.activeInHierarchy) animator.Update(dt);
        }

        internal static int Hash(string text)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in text) hash = (hash ^ c) * 16777619;
                return (int)hash;
            }
        }

        public RuntimeAnimatorController runtimeAnimatorController { get => controller; set { controller = value; Rebind(); } }
        public float speed { get; set; } = 1f;
        public bool fireEvents { get; set; } = true;
        /// <summary>
        /// Stored only: Update never reads it, so animators here animate whether or not anything
        /// sees them. Unity's culling modes can skip animators that are offscreen.
        /// </summary>
        public AnimatorCullingMode cullingMode { get; set; }
        /// <summary>
        /// These are fixed values in this stub: one layer, never humanoid, and GetBoneTransform
        /// always gives null. For a humanoid rig, Unity returns the Transform mapped to the bone.
        /// </summary>
        public int layerCount => 1;
        public bool isHuman => false;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        public void SetTrigger(string name) { if (!triggers.Contains(name)) triggers.Add(name); }

        public void Rebind()
        {
            current = controller ? controller.DefaultState : null;
            next = null;
            currentTime = nextTime = fade = 0f;
            triggers.Clear();
        }

        public bool IsInTransition(int layerIndex) => layerIndex == 0 && next != null;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layerIndex == 0 ? Info(current, currentTime) : default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => layerIndex == 0 ? Info(next, nextTime) : default;

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            var list = new List<AnimatorClipInfo>();
            GetCurrentAnimatorClipInfo(layerIndex, list);
            return list.ToArray();
        }
        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            if (layerIndex == 0 && current != null && current.Clip) clips.Add(new AnimatorClipInfo(current.Clip, 1f - Weight));
        }
        public void GetNextAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            if (layerIndex == 0 && next != null && next.Clip) clips.Add(new AnimatorClipInfo(next.Clip, Weight));
        }

        private float Weight => next == null ? 0f : Mathf.Clamp01(fade / TransitionDuration);

        private static AnimatorStateInfo Info(State s, float time) => s == null ? default :
            new AnimatorStateInfo(s.FullPathHash, s.ShortNameHash, s.TagHash, time, s.Length / Math.Max(1e-6f, Math.Abs(s.Speed)), s.Speed);

        // Advances the state machine by dt of game time, fires the clip events passed, and poses the bones.
        public void Update(float deltaTime)
        {
            if (!controller) return;
            current ??= controller.DefaultState;
            if (current == null) return;
            float step = deltaTime * speed;
            Decide();
            var passed = fireEvents ? new List<AnimationEvent>() : null;
            Advance(current, ref currentTime, step, passed);
            if (next != null)
            {
                Advance(next, ref nextTime, step, passed);
                fade += Math.Abs(step);
                if (fade >= TransitionDuration - 1e-5f)
                {
                    current = next; currentTime = nextTime;
                    next = null; nextTime = fade = 0f;
                }
            }
            Decide();
            Pose();
            if (passed == null) return;
            foreach (AnimationEvent e in passed)
            {
                if (!this || !owner) break;
                Send(e);
            }
        }

        // Starts a transition: into a pending trigger's state (consuming the trigger), else home from a finished non-looping state.
        private void Decide()
        {
            if (next != null) return;
            foreach (string trigger in triggers)
            {
                State target = controller.TriggerState(trigger);
                if (target == null || target == current) continue;
                triggers.Remove(trigger);
                Begin(target);
                return;
            }
            State home = controller.DefaultState;
            if (!current.Loop && currentTime >= 1f && home != null && home != current) Begin(home);
        }

        private void Begin(State target) { next = target; nextTime = fade = 0f; }

        // normalizedTime grows by step x state speed / clip length; its whole part counts the loops of a looping state.
        private static void Advance(State s, ref float normalizedTime, float step, List<AnimationEvent> passed)
        {
            float before = normalizedTime, length = s.Length;
            normalizedTime += step * s.Speed / length;
            if (passed == null || !s.Clip) return;
            float from = before * length, to = normalizedTime * length;
            if (to <= from) return;
            foreach (AnimationEvent e in s.Clip.SortedEvents)
            {
                if (!s.Loop) { if (Passes(e.time, from, to)) passed.Add(e); continue; }
                for (float at = MathF.Floor(from / length) * length + e.time; at <= to; at += length)
                    if (Passes(at, from, to)) passed.Add(e);
            }
        }

        // An event fires once time moves past it; one at 0 fires as the state leaves time 0.
        private static bool Passes(float at, float from, float to) => at <= to && (at > from || at == 0f && from == 0f);

        private static float ClipTime(State s, float normalizedTime) =>
            (s.Loop ? normalizedTime - MathF.Floor(normalizedTime) : Mathf.Clamp01(normalizedTime)) * s.Length;

        // Sets the bones the clips key: the current clip at its time, slerped toward the next clip by the transition weight.
        private void Pose()
        {
            AnimationClip a = current.Clip, b = next?.Clip;
            if (!a && !b) return;
            float w = Weight, ta = ClipTime(current, currentTime), tb = next != null ? ClipTime(next, nextTime) : 0f;
            foreach (Transform bone in owner.GetComponentsInChildren<Transform>(true))
            {
                Quaternion qa = default, qb = default;
                bool hasA = a && a.TrySample(bone.name, ta, out qa);
                bool hasB = b && w > 0f && b.TrySample(bone.name, tb, out qb);
                if (hasA && hasB) bone.localRotation = Quaternion.Slerp(qa, qb, w);
                else if (hasA) bone.localRotation = qa;
                else if (hasB) bone.localRotation = Quaternion.Slerp(bone.localRotation, qb, w);
            }
        }

        // Like SendMessage to the animator's object, with the event parameter that matches each receiver's signature.
        private void Send(AnimationEvent e)
        {
            foreach (MonoBehaviour behaviour in owner.GetComponents<MonoBehaviour>())
            {
                MethodInfo method = MonoBehaviour.Find(behaviour.GetType(), e.functionName);
                // A component that lacks the method is skipped silently here. Unity logs an error
                // when an animation event finds no receiver on the object.
                if (method == null) continue;
                ParameterInfo[] parameters = method.GetParameters();
                Type type = parameters.Length == 1 ? parameters[0].ParameterType : null;
                object value = type == typeof(int) ? e.intParameter : type == typeof(string) ? e.stringParameter
                    : type == typeof(AnimationEvent) ? e.Copy() : e.floatParameter;
                behaviour.Receive(e.functionName, value);
            }
        }
    }

    public struct AnimatorStateInfo
    {
        private readonly int fullPath, shortName, tag;
        private readonly float time, duration, stateSpeed, multiplier;

        internal AnimatorStateInfo(int fullPath, int shortName, int tag, float time, float duration, float stateSpeed)
        {
            this.fullPath = fullPath; this.shortName = shortName; this.tag = tag;
            this.time = time; this.duration = duration; this.stateSpeed = stateSpeed; multiplier = 1f;
        }

        public int fullPathHash => fullPath;
        public int shortNameHash => shortName;
        public int tagHash => tag;
        public float normalizedTime => time;
        public float length => duration;
        public float speed => stateSpeed;
        /// <summary>
        /// This is always 1 here. Unity reports the state's speed multiplier parameter when one is
        /// set.
        /// </summary>
        public float speedMultiplier => multiplier;
        public bool IsTag(string tag) => fullPath != 0 && Animator.Hash(tag) == this.tag;
    }

    public struct AnimatorClipInfo
    {
        private readonly AnimationClip clipValue;
        private readonly float weightValue;
        internal AnimatorClipInfo(AnimationClip clip, float weight) { clipValue = clip; weightValue = weight; }
        public AnimationClip clip => clipValue;
        public float weight => weightValue;
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone,
    }
}
