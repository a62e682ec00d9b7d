// Unity engine stand-in: RuntimeAnimatorController, here a plain list of states (name, clip, tag, speed, loop) and triggers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        internal sealed class State
        {
            public string Name, Tag;
            public AnimationClip Clip;
            public float Speed;
            public bool Loop;
            public int FullPathHash, ShortNameHash, TagHash;
            public float Length => Clip && Clip.length > 0f ? Clip.length : 1f;
        }

        private readonly List<State> states = new();
        private readonly Dictionary<string, string> triggers = new();
        private readonly List<AnimationClip> extraClips = new();
        private string defaultStateName;

        // The state the animator starts in and returns to after a non-looping state ends; the first state added unless set.
        public string defaultState { get => defaultStateName ?? (states.Count > 0 ? states[0].Name : null); set => defaultStateName = value; }

        public AnimationClip[] animationClips => states.Select(s => s.Clip).Concat(extraClips).Where(c => c).ToArray();

        // Stand-in only: the construction API the game stand-in uses.
        public void AddState(string name, AnimationClip clip, string tag = "", float speed = 1f, bool loop = false)
        {
            if (FindState(name) != null) throw new ArgumentException("State already exists: " + name);
            states.Add(new State
            {
                Name = name, Tag = tag ?? "", Clip = clip, Speed = speed, Loop = loop,
                FullPathHash = Animator.Hash("Base Layer." + name), ShortNameHash = Animator.Hash(name), TagHash = Animator.Hash(tag ?? ""),
            });
        }
        public void AddTrigger(string trigger, string stateName) => triggers[trigger] = stateName;
        public void AddClip(AnimationClip clip) => extraClips.Add(clip);

        internal State FindState(string name) => states.Find(s => s.Name == name);
        internal State TriggerState(string trigger) => triggers.TryGetValue(trigger, out string state) ? FindState(state) : null;
        internal State DefaultState => defaultState == null ? null : FindState(defaultState);
    }
}
