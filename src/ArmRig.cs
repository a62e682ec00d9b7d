/*
 * Derives, from a skinned mesh's bind poses, the reference rotations that express the upper arm,
 * forearm and wrist relative to each bone's own axes, and then limits wrist rotations around that
 * rest pose. Read checks the skinned meshes under the animator in order and returns a rig for the
 * first one whose bind poses contain all three bones and yield a usable swing direction, or null
 * if none does. ForearmRoll and LimitWrist both take a local hand rotation, divide out WristRest,
 * and split the rest around LowerAxis into twist and the remaining flexion.
 */
using System;
using UnityEngine;

namespace AlternatingRapier {
    // Derive the arm bases from the player's own bind pose, using only joint-to-joint
    // vectors.  Clamp the wrist around its bind rotation so the palm cannot turn into
    // an impossible grip.
    internal sealed class ArmRig {
        internal Quaternion UpperBasis, LowerBasis, WristRest;
        internal Vector3 LowerAxis;

        /// <summary>
        /// The inverse bind matrices give each bone's pose in mesh space, so the origin mapped
        /// through them is the joint position, and joint-to-joint differences give the bone
        /// directions; the frame's down vector, moved into the skin's space, crossed with the upper
        /// arm gives the swing axis used as the basis's up direction.
        /// </summary>
        internal static ArmRig Read(Animator animator, Transform upper, Transform lower, Transform hand, Transform frame) {
            // The hand must be a direct child of the forearm, because WristRest is treated as the
            // hand's local rotation under that bone.
            if (!upper || !lower || !hand || hand.parent != lower) return null;
            foreach (SkinnedMeshRenderer skin in animator.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                if (!skin.sharedMesh) continue;
                Transform[] bones = skin.bones;
                int i = Array.IndexOf(bones, upper), j = Array.IndexOf(bones, lower), h = Array.IndexOf(bones, hand);
                Matrix4x4[] binds = skin.sharedMesh.bindposes;
                // Skip meshes whose bones array is longer than its bind pose array, so every index
                // is valid in both.
                if (i < 0 || j < 0 || h < 0 || Math.Max(i, Math.Max(j, h)) >= binds.Length) continue;
                Matrix4x4 wi = binds[i].inverse, wj = binds[j].inverse, wh = binds[h].inverse;
                Vector3 upperArm = wj.MultiplyPoint3x4(Vector3.zero) - wi.MultiplyPoint3x4(Vector3.zero);
                Vector3 forearm = wh.MultiplyPoint3x4(Vector3.zero) - wj.MultiplyPoint3x4(Vector3.zero);
                Vector3 forward = skin.transform.InverseTransformDirection(-frame.up), swing = Vector3.Cross(upperArm, forward).normalized;
                if (swing.sqrMagnitude < 0.01f) continue; // right on the humerus axis has no stable yaw basis

                // Both bone directions are moved into their own bone's bind frame, so each basis
                // maps bone-local space to a frame whose z runs along the bone and whose y is the
                // swing axis, independent of the mesh's orientation.
                Vector3 upperReference = Quaternion.Inverse(wi.rotation) * upperArm.normalized;
                Vector3 lowerReference = Quaternion.Inverse(wj.rotation) * forearm.normalized;
                return new ArmRig {
                    UpperBasis = Quaternion.Inverse(Quaternion.LookRotation(upperReference, Quaternion.Inverse(wi.rotation) * swing)),
                    LowerBasis = Quaternion.Inverse(Quaternion.LookRotation(lowerReference, Quaternion.Inverse(wj.rotation) * swing)),
                    LowerAxis = lowerReference, WristRest = Quaternion.Inverse(wj.rotation) * wh.rotation
                };
            }
            return null;
        }

        // Twist of the wrist around the forearm axis relative to its rest, clamped to +-80 degrees.
        internal float ForearmRoll(Quaternion desiredLocal) {
            // The twist angle is twice the atan2 of the vector part projected on the forearm axis
            // against w: a 30 degree turn about the axis gives about 0.259 and 0.966, so 15
            // degrees, doubled to 30.
            Quaternion relative = desiredLocal*Quaternion.Inverse(WristRest);
            float twist = Vector3.Dot(new Vector3(relative.x,relative.y,relative.z), LowerAxis.normalized);
            // DeltaAngle wraps first, so 200 degrees becomes -160 and then clamps to -80.
            return Mathf.Clamp(Mathf.DeltaAngle(0,2*Mathf.Atan2(twist,relative.w)*Mathf.Rad2Deg), -80, 80);
        }

        internal Quaternion LimitWrist(Quaternion local) {
            Quaternion relative = local*Quaternion.Inverse(WristRest);
            // Swing-twist split: keeping only the vector part along the forearm axis, together
            // with w, leaves the twist.
            Vector3 twist = Vector3.Project(new Vector3(relative.x,relative.y,relative.z), LowerAxis);
            Quaternion twistQ = new Quaternion(twist.x,twist.y,twist.z,relative.w);
            float qm = Mathf.Sqrt(twistQ.x*twistQ.x+twistQ.y*twistQ.y+twistQ.z*twistQ.z+twistQ.w*twistQ.w);
            // A near-zero twist quaternion, which occurs when the relative rotation is a half-turn
            // swing, falls back to identity instead of dividing by zero.
            twistQ = qm < 0.00001f ? Quaternion.identity : new Quaternion(twistQ.x/qm,twistQ.y/qm,twistQ.z/qm,twistQ.w/qm);
            Quaternion flexion = relative * Quaternion.Inverse(twistQ);
            flexion = Quaternion.RotateTowards(Quaternion.identity, flexion, 40);
            twistQ = Quaternion.RotateTowards(Quaternion.identity, twistQ, 90);
            // Flexion is capped at 40 degrees and twist at 90, then recombined in the same order
            // and put back on WristRest so the result is again a local rotation.
            return flexion*twistQ*WristRest;
        }
    }
}
