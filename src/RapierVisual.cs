/*
 * Turns the child "RapierMesh" once so the blade axis, measured in the hand's space, rotates
 * toward the requested neutral forward by at most 65 degrees.
 */
using UnityEngine;

namespace AlternatingRapier
{
    public sealed class RapierVisual : MonoBehaviour
    {
        public Vector3 BladeAxis = Vector3.up;
        // Cached after the first attachment, so the mesh is corrected only once.
        internal bool GripAligned;

        internal void AlignGrip(Transform hand, Vector3 neutralForward)
        {
            if (GripAligned) return;
            var art = transform.Find("RapierMesh");
            if (!art) return;
            var current = hand.InverseTransformDirection(transform.TransformDirection(BladeAxis)).normalized;
            var target = Vector3.RotateTowards(current, neutralForward.normalized, 65f * Mathf.Deg2Rad, 0f);
            var corrected = transform.InverseTransformDirection(hand.TransformDirection(target));
            // The correction is prepended to the mesh's existing local rotation, and BladeAxis is
            // updated to the new direction.
            art.localRotation = Quaternion.FromToRotation(BladeAxis, corrected) * art.localRotation;
            BladeAxis = corrected; GripAligned = true;
        }
    }
}
