/*
 * Computes hand poses for the second thrust and the third (wheel) slash from a normalized phase
 * and the phase of the hit. Motion is built from a clamped smoothstep and cubic Bezier curves
 * evaluated by repeated linear interpolation. Each pose gives a hand position, aim and palm
 * directions, and a blend weight; the wheel pose also gives its angle.
 */
using System;

namespace AlternatingRapier {
 // Dependency-free motion math for the wheel attack poses.
 internal struct MotionVector { internal float X,Y,Z; internal MotionVector(float x,float y,float z){X=x;Y=y;Z=z;} internal static MotionVector Lerp(MotionVector a,MotionVector b,float t){return new MotionVector(a.X+(b.X-a.X)*t,a.Y+(b.Y-a.Y)*t,a.Z+(b.Z-a.Z)*t);} }
 internal static class WheelMotion {
  /// <summary>
  /// Clamped smoothstep: for example, 0.25 maps to 0.15625 and 0.5 maps to 0.5.
  /// </summary>
  internal static float Smooth(float t){t=Math.Max(0f,Math.Min(1f,t));return t*t*(3f-2f*t);}
  static MotionVector V(float x,float y,float z){return new MotionVector(x,y,z);}
  /// <summary>
  /// Evaluates a cubic Bezier curve: t = 0 gives a, t = 1 gives d, and b and c only shape the path.
  /// </summary>
  static MotionVector Curve(MotionVector a,MotionVector b,MotionVector c,MotionVector d,float t){MotionVector ab=MotionVector.Lerp(a,b,t),bc=MotionVector.Lerp(b,c,t),cd=MotionVector.Lerp(c,d,t);return MotionVector.Lerp(MotionVector.Lerp(ab,bc,t),MotionVector.Lerp(bc,cd,t),t);}
  /// <summary>
  /// Stays at 1 until the settle point, then falls to 0 by phase 0.99. Example: hit 0.5 gives
  /// settle max(0.545, 0.78) = 0.78, so phase 0.885 gives 1 − Smooth(0.5) = 0.5.
  /// </summary>
  internal static float HoldExtension(float phase,float hit){float settle=Math.Max(hit+0.045f,0.78f);return 1f-Smooth((phase-settle)/(0.99f-settle));}
  /// <summary>
  /// Rises from 0 to 0.74. Example: hit 0.4 gives start 0.435 and end 0.69, so phase 0.5625 gives
  /// 0.74 × 0.5 = 0.37.
  /// </summary>
  internal static float Preparation(float phase,float hit){float start=hit+0.035f,end=Math.Max(start+0.01f,Math.Min(0.78f,hit+0.29f));return 0.74f*Smooth((phase-start)/(end-start));}
  internal static WheelPose Second(float phase,float hit,float shoulderY,MotionVector from,MotionVector extended){
   // hit is clamped to 0.12..0.75, and p runs from 0 to 1 by the hit.
   hit=Math.Max(0.12f,Math.Min(0.75f,hit));float p=phase/hit;MotionVector back=V(-0.06f,shoulderY-0.30f,0.32f),front=V(0.06f,shoulderY-0.04f,0.34f),hand,aim,palm;
   // There are four segments. Up to p 0.34 the hand drops to the back point as aim turns from
   // forward (0,0,1) to down. Up to 0.68 it sweeps to the front while aim rises by 0.72π, ending
   // at +0.22π. Up to 0.74 it holds there. For the rest it extends, with aim returning to level.
   if(p<0.34f){float t=Smooth(p/0.34f);hand=Curve(from,V(from.X,shoulderY-0.12f,Math.Max(from.Z,0.5f)),V(0.02f,shoulderY-0.30f,0.40f),back,t);float theta=t*(float)Math.PI*0.5f;aim=V(0f,-(float)Math.Sin(theta),(float)Math.Cos(theta));palm=V(0f,-(float)Math.Cos(theta),-(float)Math.Sin(theta));}
   else if(p<0.68f){float t=Smooth((p-0.34f)/0.34f);hand=Curve(back,V(-0.09f,shoulderY-0.24f,0.40f),V(0.02f,shoulderY-0.04f,0.40f),front,t);float angle=-(float)Math.PI*0.5f+((float)Math.PI*0.72f)*t;aim=V(0f,(float)Math.Sin(angle),(float)Math.Cos(angle));palm=V(t,-(1f-t)*(float)Math.Cos(angle),(1f-t)*(float)Math.Sin(angle));}
   else if(p<0.74f){hand=front;float angle=(float)Math.PI*0.22f;aim=V(0f,(float)Math.Sin(angle),(float)Math.Cos(angle));palm=V(1f,0f,0f);}
   else {float t=Smooth((p-0.74f)/0.26f);hand=MotionVector.Lerp(front,extended,t);float angle=(1f-t)*(float)Math.PI*0.22f;aim=V(0f,(float)Math.Sin(angle),(float)Math.Cos(angle));palm=V(1f-t,t*(float)Math.Cos(angle),-t*(float)Math.Sin(angle));}
   // After the hit the hand is recalculated. HoldExtension keeps it at extended until the settle
   // point, then it slides to a fixed forward point by phase 0.99.
   if(phase>hit)hand=MotionVector.Lerp(V(0.31f,shoulderY-0.24f,0.15f),extended,HoldExtension(phase,hit));
   // Orientation blending is complete once p reaches 0.18.
   return new WheelPose{Hand=hand,Aim=aim,Palm=palm,OrientationBlend=Smooth(p/0.18f)};
  }
  internal static WheelPose Third(float phase,float hit,float shoulderY,MotionVector from){
   // The aim makes one full turn in the YZ plane over phase 0..hit, starting forward and first
   // turning downward.
   hit=Math.Max(0.12f,Math.Min(0.75f,hit));float angle=Smooth(phase/hit)*2f*(float)Math.PI;MotionVector aim=V(0f,-(float)Math.Sin(angle),(float)Math.Cos(angle));
   // The hand circles a centre with radius 0.27. recovery blends it onto that circle from the
   // start pose within the first 23% of hit; with hit 0.5 this is done by phase 0.115.
   MotionVector wheel=V(0.43f,shoulderY-0.12f+aim.Y*0.27f,0.17f+aim.Z*0.27f);float recovery=Smooth(phase/(hit*0.23f));
   MotionVector hand=MotionVector.Lerp(from,wheel,recovery),forward=V(0.31f,shoulderY-0.24f,0.15f);
   // After the hit, the hand travels to the forward point. With hit 0.5 this runs from phase 0.535
   // to 0.85.
   float forwardStart=hit+0.035f,forwardEnd=Math.Min(0.97f,hit+0.35f);float travel=Smooth((phase-forwardStart)/(forwardEnd-forwardStart));
   hand=MotionVector.Lerp(hand,forward,travel);
   // The palm turns toward (1,0,0) as recovery reaches 1.
   MotionVector palm=V(recovery,(1f-recovery)*(float)Math.Cos(angle),(1f-recovery)*(float)Math.Sin(angle));
   return new WheelPose{Hand=hand,Aim=aim,Palm=palm,OrientationBlend=recovery,WheelAngle=angle};
  }
 }
 /// <summary>
 /// Holds one sampled pose. WheelAngle is set only by Third.
 /// </summary>
 internal struct WheelPose { internal MotionVector Hand,Aim,Palm; internal float OrientationBlend,WheelAngle; }
}
