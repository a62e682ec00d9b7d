// Unity engine stand-in: AnimationClip (bone rotation keys by bone name, events, SampleAnimation) and AnimationEvent.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public float time { get; set; }
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public string stringParameter { get; set; } = "";

        internal AnimationEvent Copy() => (AnimationEvent)MemberwiseClone();
    }

    public sealed class AnimationClip : Object
    {
        private struct Key { public float Time; public Quaternion Rotation; }

        private Dictionary<string, List<Key>> keys = new();
        private List<AnimationEvent> eventList = new();

        public float length { get; set; }
        public float frameRate { get; set; } = 60f;

        // A copy, sorted by time; changing it changes nothing until it is assigned back.
        public AnimationEvent[] events
        {
            get => eventList.Select(e => e.Copy()).ToArray();
            set => eventList = (value ?? new AnimationEvent[0]).Select(e => e.Copy()).OrderBy(e => e.time).ToList();
        }
        internal List<AnimationEvent> SortedEvents => eventList;

        public void AddEvent(AnimationEvent evt)
        {
            int index = eventList.FindLastIndex(e => e.time <= evt.time);
            eventList.Insert(index + 1, evt.Copy());
        }

        // Stand-in only: keys a bone's local rotation at a time (a key already at that time is replaced).
        public void SetRotationKey(string boneName, float time, Quaternion localRotation)
        {
            if (!keys.TryGetValue(boneName, out List<Key> list)) keys[boneName] = list = new List<Key>();
            list.RemoveAll(k => k.Time == time);
            int index = list.FindLastIndex(k => k.Time < time);
            list.Insert(index + 1, new Key { Time = time, Rotation = localRotation });
        }

        // The keyed local rotation of a bone at a time: Slerp between neighbouring keys, clamped at the ends.
        internal bool TrySample(string boneName, float time, out Quaternion rotation)
        {
            rotation = Quaternion.identity;
            if (!keys.TryGetValue(boneName, out List<Key> list) || list.Count == 0) return false;
            rotation = list[^1].Rotation;
            if (time <= list[0].Time) rotation = list[0].Rotation;
            else
                for (int i = 1; i < list.Count; i++)
                    if (time < list[i].Time)
                    {
                        Key a = list[i - 1], b = list[i];
                        rotation = Quaternion.Slerp(a.Rotation, b.Rotation, (time - a.Time) / (b.Time - a.Time));
                        break;
                    }
            return true;
        }

        // Poses every keyed bone found by name under go (go included) at the given clip time.
        public void SampleAnimation(GameObject go, float time)
        {
            if (!go) return;
            foreach (Transform bone in go.GetComponentsInChildren<Transform>(true))
                if (TrySample(bone.name, time, out Quaternion rotation)) bone.localRotation = rotation;
        }

        internal override void OnCloned(Object original)
        {
            keys = keys.ToDictionary(p => p.Key, p => new List<Key>(p.Value));
            eventList = eventList.Select(e => e.Copy()).ToList();
        }
    }
}
