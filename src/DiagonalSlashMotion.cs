/*
 * Produces the hand position, sword aim and palm normal of a short diagonal cut at a normalized
 * phase, returned as a WheelPose. The hand moves from the caller's start point to a point above
 * the head during the windup, cuts down and across until shortly after the hit, and then blends
 * toward a rest point while the aim eases back to straight ahead.
 */
using System;
using UnityEngine;

namespace AlternatingRapier {
    internal static class DiagonalSlashMotion {
        private static MotionVector V(float x, float y, float z) { return new MotionVector(x, y, z); }
        private static MotionVector Unit(MotionVector v) { float l = (float)Math.Sqrt(v.X*v.X+v.Y*v.Y+v.Z*v.Z); return V(v.X/l, v.Y/l, v.Z/l); }
        /// <summary>
        /// Removes the part of the normal that lies along aim, which assumes aim has unit length,
        /// so the palm stays perpendicular to the blade.
        /// </summary>
        private static MotionVector Palm(MotionVector normal, MotionVector aim) {
            float d = normal.X*aim.X+normal.Y*aim.Y+normal.Z*aim.Z;
            return Unit(V(normal.X-aim.X*d, normal.Y-aim.Y*d, normal.Z-aim.Z*d));
        }

        // Small shoulder-high back cut: shoulder -> left head -> across chest.
        internal static WheelPose Third(float phase, float hit, float shoulderY, MotionVector from) {
            // The hit is clamped to 0.12–0.75; for hit 0.5, the windup ends at 0.21 and the cut
            // ends at 0.62.
            hit = Math.Max(0.12f, Math.Min(0.75f, hit));
            float windup = hit*0.42f, end = Math.Min(0.88f, hit+0.12f);
            float up = WheelMotion.Smooth(phase/windup), down = WheelMotion.Smooth((phase-windup)/(end-windup));
            MotionVector head = V(-0.12f, shoulderY+0.08f, 0.38f), across = V(0.27f, shoulderY-0.42f, 0.38f);
            MotionVector hand = MotionVector.Lerp(from, head, up);
            if (phase >= windup) {
                hand = MotionVector.Lerp(head, across, down);
                hand.Z += 0.08f*(float)Math.Sin(Math.PI*down);
            }

            // Swing the aim through the diagonal cut plane (-65 -> +65 degrees).
            MotionVector cut = Unit(V(1f, -1.28f, 0f));
            // Up takes the angle to -65 degrees during the windup, and down adds 130 to finish at
            // +65; aim turns in the plane spanned by the cut direction and +z.
            float angle = (-65f*up + 130f*down)*(float)Math.PI/180f;
            MotionVector aim = V(cut.X*(float)Math.Sin(angle), cut.Y*(float)Math.Sin(angle), (float)Math.Cos(angle));
            // The edge is the cut direction turned 90 degrees in the xy plane, and the palm blends
            // from +y toward it as the windup proceeds.
            MotionVector edge = V(cut.Y, -cut.X, 0f);
            MotionVector palmNormal = Palm(MotionVector.Lerp(V(0,1,0), edge, up), aim);

            // After impact: ease the hand, the sword and the palm back toward neutral.
            float recoverStart = end+0.025f, recoverEnd = Math.Min(0.98f, Math.Max(recoverStart+0.025f, hit+0.43f));
            // For hit 0.5, recovery runs from 0.645 to 0.93; its end is kept at least 0.025 after
            // its start and no later than 0.98.
            float recovery = WheelMotion.Smooth((phase-recoverStart)/(recoverEnd-recoverStart));
            hand = MotionVector.Lerp(hand, V(0.31f, shoulderY-0.24f, 0.15f), recovery);
            aim = Unit(MotionVector.Lerp(aim, V(0,0,1), recovery));
            // The palm is re-orthogonalized because blending changed the aim.
            palmNormal = Palm(palmNormal, aim);
            return new WheelPose { Hand = hand, Aim = aim, Palm = palmNormal, OrientationBlend = up };
        }
    }
}
