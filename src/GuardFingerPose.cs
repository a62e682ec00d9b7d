/*
 * Builds, for each finger joint of the left hand, the local rotation it should take when closed.
 * Read first asks ReadNativeFist, which poses an inactive copy of the player by sampling a named
 * clip at half its length and copies the finger rotations; if the clip or any joint is missing, it
 * returns null. The fallback uses the first skinned mesh with the hand and three knuckle bones,
 * derives a palm normal from bind positions and curls each joint by fixed angles. Bones are
 * matched by Find on a name suffix, ignoring underscores and case.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlternatingRapier {
    // Closed finger rotations for the left hand: taken from the game's Punchstep 2 clip,
    // or else curled from the player's bind pose.
    internal sealed class GuardFingerPose {
        internal Transform Bone;
        internal Quaternion Closed;

        internal static List<GuardFingerPose> Read(Animator animator, Transform hand) {
            List<GuardFingerPose> native = ReadNativeFist(animator, hand);
            if (native != null) return native;
            List<GuardFingerPose> result = new List<GuardFingerPose>();
            foreach (SkinnedMeshRenderer skin in animator.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                if (!skin.sharedMesh) continue;
                Transform[] bones = skin.bones;
                Matrix4x4[] binds = skin.sharedMesh.bindposes;
                int handIndex = Array.IndexOf(bones, hand);
                int index = Find(bones, "LeftHandIndex1"), pinky = Find(bones, "LeftHandPinky1"), middle = Find(bones, "LeftHandMiddle1");
                // Equal array lengths keep every bone index valid as a bind pose index.
                if (handIndex < 0 || index < 0 || pinky < 0 || middle < 0 || binds.Length != bones.Length) continue;

                // The palm normal comes from each player's own knuckle line and
                // hand-to-middle direction, not a constant.
                Vector3 handP = binds[handIndex].inverse.MultiplyPoint3x4(Vector3.zero);
                Vector3 inner = binds[index].inverse.MultiplyPoint3x4(Vector3.zero);
                Vector3 outer = binds[pinky].inverse.MultiplyPoint3x4(Vector3.zero);
                Vector3 front = binds[middle].inverse.MultiplyPoint3x4(Vector3.zero);
                // The normal is the negated cross product of the index-to-pinky knuckle line and
                // the hand-to-middle direction.
                Vector3 normal = -Vector3.Cross(outer-inner, front-handP).normalized;
                foreach (string root in new[] { "Index", "Middle", "Ring", "Pinky", "Thumb" }) {
                    // The whole hand closes, not just ring/pinky.
                    float[] angles = root == "Thumb" ? new[]{55f,70f,45f} : new[]{85f,100f,65f};
                    for (int k = 1; k <= 3; k++) {
                        int childIndex = Find(bones, "LeftHand" + root + k);
                        if (childIndex < 0) continue;
                        int parentIndex = Array.IndexOf(bones, bones[childIndex].parent);
                        // The direction runs from this joint to the next one; where no next joint
                        // exists, such as the third segment, the parent-to-joint direction is
                        // used.
                        int tipIndex = Find(bones, "LeftHand" + root + (k + 1));
                        if (parentIndex < 0) continue;
                        Matrix4x4 childBind = binds[childIndex].inverse, parentBind = binds[parentIndex].inverse;
                        Vector3 child = childBind.MultiplyPoint3x4(Vector3.zero);
                        Vector3 target = tipIndex < 0 ? child - parentBind.MultiplyPoint3x4(Vector3.zero) :
                            binds[tipIndex].inverse.MultiplyPoint3x4(Vector3.zero) - child;
                        Quaternion inv = Quaternion.Inverse(parentBind.rotation);
                        // The curl axis is perpendicular to the finger direction and the palm
                        // normal and is expressed in the parent's bind frame.
                        Vector3 curlAxis = inv * Vector3.Cross(target.normalized, normal).normalized;
                        // Closed is the curl applied in parent space on top of the joint's bind
                        // local rotation, so a zero angle would reproduce the rest pose.
                        result.Add(new GuardFingerPose { Bone = bones[childIndex],
                            Closed = Quaternion.AngleAxis(angles[k-1], curlAxis) * Quaternion.Inverse(parentBind.rotation) * childBind.rotation
                        });
                    }
                }
                Plugin.LogInfo("Hip fist calibrated from " + result.Count + " finger joints.");
                return result;
            }
            Plugin.Warn("Hip fist bind poses unavailable on this player mesh.");
            // If no mesh qualifies, the returned list is empty rather than null.
            return result;
        }

        private static List<GuardFingerPose> ReadNativeFist(Animator animator, Transform hand) {
            if (!animator.runtimeAnimatorController) return null;
            AnimationClip clip = Array.Find(animator.runtimeAnimatorController.animationClips, c => c.name == "Punchstep 2");
            if (!clip) return null;
            // The clone is made under an inactive holder so it never becomes active in the scene,
            // and the finally block destroys both, even if sampling throws.
            GameObject holder = new GameObject("Inactive fist calibration");
            holder.SetActive(false);
            try {
                GameObject sampler = UnityEngine.Object.Instantiate(animator.gameObject, holder.transform, false);
                // Sampling at mid-clip sets the clone's bone transforms, whose local rotations are
                // read below.
                clip.SampleAnimation(sampler, clip.length*0.5f);
                Transform[] sourceBones = sampler.GetComponentsInChildren<Transform>(true), heldBones = hand.GetComponentsInChildren<Transform>(true);
                List<GuardFingerPose> result = new List<GuardFingerPose>();
                foreach (string root in new[] { "Index", "Middle", "Ring", "Pinky", "Thumb" }) {
                    for (int k = 1; k <= 3; k++) {
                        string name = "LeftHand" + root + k;
                        int to = Find(heldBones,name), from = Find(sourceBones,name);
                        // All 15 joints must exist on both hierarchies; one missing name sends
                        // Read to the bind-pose fallback.
                        if (to < 0 || from < 0) return null;
                        result.Add(new GuardFingerPose { Bone = heldBones[to], Closed = sourceBones[from].localRotation });
                    }
                }
                Plugin.LogInfo("Hip fist uses native Punchstep 2 finger pose (15 joints).");
                return result;
            } finally { UnityEngine.Object.DestroyImmediate(holder); }
        }

        /// <summary>
        /// Returns the first match, so any prefix before the name is accepted, with underscores
        /// stripped and case ignored.
        /// </summary>
        private static int Find(Transform[] bones, string name) {
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] && bones[i].name.Replace("_", "").EndsWith(name, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }
    }
}
