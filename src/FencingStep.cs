/*
 * Computes normalized lunge footwork at a phase: the lead foot moves from hit*thrustStart to hit,
 * the rear foot recovers after hit, and the body shift, weighted 80/20 between them, is subtracted
 * from both foot offsets.
 */
using System;

namespace AlternatingRapier {
    // Foot-planted fencing footwork: the lead foot lunges forward, the other
    // recovers after the hit.
    internal struct FencingStep {
        internal float Lead, Rear, Body, RightZ, LeftZ, RightLift, LeftLift;
        internal static float Recovery(float phase, float hit) {
            // Runs from hit+0.045 to min(0.9, hit+0.38); for hit 0.5, that is 0.545 to 0.88.
            return Smooth((phase-hit-0.045f)/(Math.Min(0.9f,hit+0.38f)-hit-0.045f));
        }
        internal static FencingStep At(float phase,float hit,float distance,float thrustStart = 0.4f) {
            hit=Math.Max(0.12f,Math.Min(0.75f,hit));
            distance=Math.Max(0f,Math.Min(0.8f,distance));
            thrustStart=Math.Max(0f,Math.Min(0.85f,thrustStart));
            // For hit 0.5 and thrustStart 0.4, the lead ramps over 0.2–0.5; capping thrustStart at
            // 0.85 keeps the divisor non-zero.
            float lead=Smooth((phase-hit*thrustStart)/(hit*(1-thrustStart))), rear=Recovery(phase,hit);
            float speed=0.8f*lead+0.2f*rear, body=distance*speed;
            return new FencingStep { Lead=lead, Rear=rear, Body=body,
                RightZ=0.22f+distance*lead-body, LeftZ=-0.22f+distance*rear-body,
                RightLift=0.12f*(float)Math.Sin(Math.PI*lead), LeftLift=0.08f*(float)Math.Sin(Math.PI*rear) };
        }
        private static float Smooth(float t) {
            t=Math.Max(0f,Math.Min(1f,t)); return t*t*(3-2*t);
        }
    }
}
