/*
 * Overrides the animator's pose for a rapier attack combo and for a block guard, after all other
 * scripts have run in each frame's LateUpdate. Begin is called once per attack with its chain
 * level; LateUpdate then finds the attack-tagged animator state and turns its normalized time into
 * a phase. From that phase it builds hand, elbow and wrist targets in owner-local space and solves
 * them with the two-bone SolveArm, which also drives the legs. Every bone it changes is recorded
 * in the saved map, and Update or the next Restore puts it back. Pose values recorded at the end
 * of each frame feed the next Begin so chained attacks blend on. Footwork accrues a forward
 * distance that ApplyFencingMotion later spends as horizontal velocity.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlternatingRapier
{
    /// <summary>
    /// The very late execution order makes LateUpdate read the animator's finished pose and write
    /// its overrides after other scripts' LateUpdate.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class RapierAnimation : MonoBehaviour
    {
        /// <summary>
        /// Read by HasLeftItem; if the field cannot be found this is null and the owner is treated
        /// as holding nothing in the left hand.
        /// </summary>
        private static readonly FieldInfo LeftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        /// <summary>
        /// A non-zero int in this field counts as a visible left-hand item, which suppresses both
        /// the guard and the free left-arm pose.
        /// </summary>
        private static readonly FieldInfo VisualLeftItem = AccessTools.Field(typeof(VisEquipment), "m_currentLeftItemHash");
        /// <summary>
        /// Layers hit by PoseLeg's downward ray when it places each foot on the ground.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
        private Humanoid character;
        private Animator animator;
        private Transform rightUpper;
        private Transform rightLower;
        private Transform rightHand;
        private Transform leftUpper;
        private Transform leftLower;
        private Transform leftHand;
        private RapierVisual weapon;
        /// <summary>
        /// Combo position from Begin: 0, 1 or 2. It picks the hand path, the thrust start fraction
        /// and the footwork advance.
        /// </summary>
        private int chainLevel;
        /// <summary>
        /// Time.time at Begin. It drives the 3 second attack timeout, the 0.45 second wait for an
        /// attack state and the 0.3 second follow-up hold.
        /// </summary>
        private float started;
        /// <summary>
        /// Starting at -10 keeps the first Begin from counting as a follow-up, because Time.time
        /// minus -10 is never under 0.3. CancelForHeavyAttack resets it for the same reason.
        /// </summary>
        private float lastPoseTime = -10f;
        /// <summary>
        /// Same -10 start as lastPoseTime, so the first attack never carries leg positions from a
        /// previous step.
        /// </summary>
        private float lastStepTime = -10f;
        private bool active;
        private bool enteredAttack;
        /// <summary>
        /// Makes the missing-arm-bone warning appear at most once per component.
        /// </summary>
        private bool reportedMissing;
        /// <summary>
        /// True when Begin found the same owner still attacking within 0.3 s of the last posed
        /// frame; the new attack then blends from the entry values rather than from the guard.
        /// </summary>
        private bool carryFollowup;
        /// <summary>
        /// While true, the phase stays at 0 until the animator has left the previous attack's
        /// state, so the new pose does not jump to that state's late phase.
        /// </summary>
        private bool awaitingFollowup;
        /// <summary>
        /// Entry values are copies of the matching last values, taken at Begin; last values are
        /// written at the end of every posed frame in owner-local space.
        /// </summary>
        private Vector3 entryHand;
        private Vector3 entryElbow;
        private Vector3 lastHand;
        private Vector3 lastElbow;
        private float lastPhase;
        private float entryPhase;
        private int lastStateHash;
        private int entryStateHash;
        private SecondThrustStyle followupStyle;
        private ThirdSlashStyle finisherStyle;
        private Quaternion entryWrist;
        private Quaternion lastWrist;
        /// <summary>
        /// Palm normal in the right hand's local space. It keeps its forward default when the
        /// finger bones are missing or give a degenerate cross product.
        /// </summary>
        private Vector3 palmAxis = Vector3.forward;
        private Transform chest;
        /// <summary>
        /// Snapshots of config values taken at each Begin, so a change takes effect from the next
        /// attack on.
        /// </summary>
        private bool videoMotion;
        private bool chestSweepWheel;
        /// <summary>
        /// Wheel preparation amount from the latest level-0 frame. Begin hands it on as
        /// entryPreparation only for a carried 0-to-1 chain.
        /// </summary>
        private float lastPreparation;
        private float entryPreparation;
        /// <summary>
        /// Hand position and wrist rotation captured once, on the first frame of a level-0 wheel
        /// preparation. They are the start of the preparation path and of a following level-1
        /// wheel.
        /// </summary>
        private Vector3 preparationFrom;
        private Quaternion preparationWrist;
        private bool capturedExtension;
        private ArmRig rightRig;
        private ArmRig leftRig;
        /// <summary>
        /// Guard blend from 0 to 1, moved by UpdateBlockPose at a fixed rate and eased with
        /// SmoothStep before use.
        /// </summary>
        private float blockWeight;
        /// <summary>
        /// Left-hand position and rotation in the guard frame, captured on the first guard frame,
        /// so the left hand curves away from where the animation had it.
        /// </summary>
        private Vector3 blockEntryLeft;
        private Vector3 leftPalmAxis;
        private Vector3 leftFingerAxis;
        private Quaternion blockEntryLeftWrist;
        private bool blockHandAxesReady;
        /// <summary>
        /// Filled lazily on the first guard frame and reused afterwards.
        /// </summary>
        private List<GuardFingerPose> guardFist;
        /// <summary>
        /// Each overridden bone's local rotation from before its first change in the current frame.
        /// Save keeps only the first value, so Restore returns to the animator's own pose.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> saved = new Dictionary<Transform, Quaternion>();
        private readonly List<AnimatorClipInfo> clips = new List<AnimatorClipInfo>();
        /// <summary>
        /// Hit phase per clip instance ID. The 0.35 default is cached too for clips with no
        /// matching event.
        /// </summary>
        private readonly Dictionary<int, float> hitPhases = new Dictionary<int, float>();
        private Transform hips;
        private Transform rightThigh;
        private Transform rightShin;
        private Transform rightFoot;
        private Transform leftThigh;
        private Transform leftShin;
        private Transform leftFoot;
        /// <summary>
        /// Per-foot correction from FootBasis that maps a toe-forward, knee-up frame onto the foot
        /// bone's own axes.
        /// </summary>
        private Quaternion rightFootBasis;
        private Quaternion leftFootBasis;
        /// <summary>
        /// Hip local position before PoseFootwork lowers it; restored through RestorePelvis.
        /// </summary>
        private Vector3 pelvisBefore;
        private bool pelvisSaved;
        private bool feetReady;
        private bool useFootwork;
        private bool motionReady;
        /// <summary>
        /// Upper bound on the body travel one attack may add, chosen per chain level in
        /// BeginFootwork.
        /// </summary>
        private float advance;
        /// <summary>
        /// authoredDistance is the largest step body offset seen in this attack. pendingDistance is
        /// travel not yet handed out by ApplyFencingMotion and never exceeds advance.
        /// </summary>
        private float authoredDistance;
        private float pendingDistance;
        /// <summary>
        /// Time of the last PoseFootwork run. ApplyFencingMotion drops pending travel once it is
        /// more than 0.12 s old.
        /// </summary>
        private float motionTime;
        /// <summary>
        /// Leg targets (x side, y lift, z forward) from the last footwork frame, copied at Begin so
        /// a chained attack can ease its feet from them.
        /// </summary>
        private Vector3 lastRightStep;
        private Vector3 lastLeftStep;
        private Vector3 entryRightStep;
        private Vector3 entryLeftStep;
        private bool carrySteps;
        /// <summary>
        /// Puts bones and pelvis back and stops posing and travel. The reset of lastPoseTime keeps
        /// the next Begin from being treated as a follow-up.
        /// </summary>
        internal void CancelForHeavyAttack()
        {
            Restore();
            active = awaitingFollowup = motionReady = false;
            pendingDistance = 0f;
            lastPoseTime = -10f;
        }

        /// <summary>
        /// Starts posing one attack of the combo. level is the chain level: 0, 1 or 2 for the first,
        /// second and third attack. The values from the previous attack are copied before Restore and the
        /// field reassignments, because the chaining logic blends from them.
        /// </summary>
        internal void Begin(Humanoid owner, int level)
        {
            // A follow-up needs the same owner, a running attack and a posed frame less than 0.3 s
            // ago; any other Begin starts from the guard.
            carryFollowup = character == owner && owner.InAttack() && Time.time - lastPoseTime < 0.3f;
            // Only a carried step from level 0 to level 1 inherits the level-0 wheel preparation;
            // every other case starts from 0.
            entryPreparation = carryFollowup && chainLevel == 0 && level == 1 ? lastPreparation : 0f;
            entryHand = lastHand;
            entryElbow = lastElbow;
            entryWrist = lastWrist;
            followupStyle = Plugin.FollowupStyle.Value;
            finisherStyle = Plugin.FinisherStyle.Value;
            videoMotion = Plugin.VideoReferenceMotion.Value;
            chestSweepWheel = Plugin.ChestSweepWheel.Value;
            entryStateHash = lastStateHash;
            entryPhase = lastPhase;
            // A follow-up first waits for the animator to leave the previous state; see the check
            // in LateUpdate.
            awaitingFollowup = carryFollowup;
            // Returns the bones to their pre-override rotations before owner, animator and bones
            // may be replaced.
            Restore();
            character = owner;
            animator = owner.GetComponentInChildren<Animator>();
            chainLevel = level;
            capturedExtension = false;
            started = Time.time;
            enteredAttack = false;
            // With no animator the component stays idle until the next Begin.
            active = animator != null;
            // Bones are looked up once; if the right upper arm stays unresolved, every later Begin
            // tries again.
            if (active && !rightUpper) FindBones();
            // Must run after chainLevel is set, because the advance distance depends on it.
            BeginFootwork();
            // A fresh attack takes the hand's current owner-relative rotation as its entry wrist,
            // rather than the value left by an earlier attack.
            if (!carryFollowup && rightHand)
                entryWrist = Quaternion.Inverse(owner.transform.rotation) * rightHand.rotation;
        }

        /// <summary>
        /// Resolves arm, leg, chest and finger bones and builds both ArmRigs. A null rig makes
        /// SolveArm and the wrist steps fall back to plain vector alignment.
        /// </summary>
        private void FindBones()
        {
            rightUpper = Bone(HumanBodyBones.RightUpperArm, "RightArm", "RightUpperArm", "r_upperarm");
            rightLower = Bone(HumanBodyBones.RightLowerArm, "RightForeArm", "RightLowerArm", "r_forearm");
            rightHand = Bone(HumanBodyBones.RightHand, "RightHand", "r_hand");
            leftUpper = Bone(HumanBodyBones.LeftUpperArm, "LeftArm", "LeftUpperArm", "l_upperarm");
            leftLower = Bone(HumanBodyBones.LeftLowerArm, "LeftForeArm", "LeftLowerArm", "l_forearm");
            leftHand = Bone(HumanBodyBones.LeftHand, "LeftHand", "l_hand");
            FindLegBones();
            chest = Bone(HumanBodyBones.Chest, "Spine2", "Chest", "Spine1");
            rightRig = ArmRig.Read(animator, rightUpper, rightLower, rightHand, character.transform);
            leftRig = ArmRig.Read(animator, leftUpper, leftLower, leftHand, character.transform);
            if (rightRig == null) Plugin.Warn("Arm bind poses unavailable; using legacy arm solver.");
            else Plugin.LogInfo("Arm solver calibrated from player mesh bind poses; wrist limits enabled.");
            Transform index = Bone(HumanBodyBones.RightIndexProximal, "RightHandIndex1", "RightIndex1");
            Transform little = Bone(HumanBodyBones.RightLittleProximal, "RightHandPinky1", "RightLittle1");
            Transform middle = Bone(HumanBodyBones.RightMiddleProximal, "RightHandMiddle1", "RightMiddle1");
            if (rightHand && index && little && middle)
            {
                // across runs from index to little knuckle and distal from wrist to middle
                // knuckle; their cross product is the palm normal, kept only if it is not near
                // zero.
                Vector3 across = (little.position - index.position).normalized;
                Vector3 distal = (middle.position - rightHand.position).normalized;
                Vector3 palm = Vector3.Cross(across, distal);
                if (palm.sqrMagnitude > 0.001f) palmAxis = rightHand.InverseTransformDirection(palm.normalized);
            }
            // Without all three right-arm bones LateUpdate returns early, so the animation stays
            // unchanged.
            if (!rightUpper || !rightLower || !rightHand)
            {
                if (!reportedMissing)
                {
                    reportedMissing = true;
                    Plugin.Warn("Could not resolve the player arm bones; rapier retains native animation. Rig: " + animator.name);
                }
            }
        }

        /// <summary>
        /// Uses the humanoid mapping when the rig has one. Otherwise it scans all child transforms,
        /// inactive ones included, and returns the first whose name, with underscores and spaces
        /// removed, ends with one of the given names, ignoring case. Example: "Armature_RightArm"
        /// becomes "ArmatureRightArm" and matches "RightArm". It returns null when nothing matches.
        /// </summary>
        private Transform Bone(HumanBodyBones humanBone, params string[] names)
        {
            if (animator.isHuman)
            {
                Transform result = animator.GetBoneTransform(humanBone);
                if (result) return result;
            }
            foreach (Transform transform in animator.GetComponentsInChildren<Transform>(true))
            {
                string normal = transform.name.Replace("_", "").Replace(" ", "");
                foreach (string name in names)
                    if (normal.EndsWith(name.Replace("_", ""), StringComparison.OrdinalIgnoreCase)) return transform;
            }
            return null;
        }

        /// <summary>
        /// Undoes last frame's overrides before this frame's animation, so rotations and the pelvis
        /// offset do not carry over or compound on bones the animator leaves alone.
        /// </summary>
        private void Update()
        {
            Restore();
        }

        /// <summary>
        /// Also drops the guard blend, so re-enabling starts with no guard pose.
        /// </summary>
        private void OnDisable()
        {
            Restore();
            active = false;
            blockWeight = 0f;
        }

        /// <summary>
        /// Skips bones destroyed since they were saved, then clears the map so the next frame saves
        /// fresh values.
        /// </summary>
        private void Restore()
        {
            foreach (KeyValuePair<Transform, Quaternion> pair in saved)
                if (pair.Key) pair.Key.localRotation = pair.Value;
            saved.Clear();
            RestorePelvis();
        }

        /// <summary>
        /// The ContainsKey check keeps the first, animator-written rotation when several steps
        /// change the same bone in one frame.
        /// </summary>
        private void Save(Transform bone)
        {
            if (bone && !saved.ContainsKey(bone)) saved.Add(bone, bone.localRotation);
        }

        private void LateUpdate()
        {
            // A guard pose applied this frame takes priority, and attack posing is skipped.
            if (UpdateBlockPose()) return;
            if (!active || !character || !animator || !rightUpper || !rightLower || !rightHand) return;
            // Any of these ends the attack pose for good until the next Begin; 3 s caps an attack
            // that never leaves its state.
            if (!Plugin.Animate.Value || !Plugin.Equipped(character) || character.IsDead() || character.IsStaggering() || character.InDodge() || Time.time - started > 3f)
            {
                active = false;
                return;
            }
            if (!weapon) weapon = character.GetComponentInChildren<RapierVisual>();
            if (!weapon) return;
            // Hands the weapon the rig's forearm axis in hand space, the same axis later used to
            // place the elbow behind the wrist.
            if (rightRig != null) weapon.AlignGrip(rightHand, Quaternion.Inverse(rightRig.WristRest) * rightRig.LowerAxis);

            // Scans layers from index 0 and takes the first attack-tagged state. On each layer an
            // incoming transition target is checked before the current state, so a crossfade into
            // an attack is posed from the start.
            int layer = -1;
            AnimatorStateInfo state = default;
            bool transitionToAttack = false;
            for (int i = 0; i < animator.layerCount; i++)
            {
                AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(i);
                AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(i);
                if (animator.IsInTransition(i) && next.IsTag("attack"))
                {
                    state = next;
                    layer = i;
                    transitionToAttack = true;
                    break;
                }
                if (current.IsTag("attack"))
                {
                    state = current;
                    layer = i;
                    break;
                }
            }
            // With no attack state the pose waits up to 0.45 s for one to start; it stops once an
            // attack was entered and then left.
            if (layer < 0)
            {
                if (enteredAttack || Time.time - started > 0.45f) active = false;
                return;
            }
            enteredAttack = true;
            clips.Clear();
            if (transitionToAttack) animator.GetNextAnimatorClipInfo(layer, clips);
            else animator.GetCurrentAnimatorClipInfo(layer, clips);
            // Hit phase is the time of the first event named OnAttackTrigger or Hit divided by the
            // clip length, clamped to 0.12–0.75. Example: an event at 0.5 s in a 1.25 s clip gives
            // 0.4; with no such event it stays 0.35.
            float hit = 0.35f;
            if (clips.Count > 0)
            {
                AnimationClip clip = clips[0].clip;
                int clipKey = clip.GetInstanceID();
                if (!hitPhases.TryGetValue(clipKey, out hit))
                {
                    hit = 0.35f;
                    foreach (AnimationEvent animationEvent in clip.events)
                        if (animationEvent.functionName == "OnAttackTrigger" || animationEvent.functionName == "Hit")
                        {
                            hit = Mathf.Clamp(animationEvent.time / clip.length, 0.12f, 0.75f);
                            break;
                        }
                    hitPhases[clipKey] = hit;
                }
            }
            // Clamped because normalizedTime goes past 1 on looping states.
            float phase = Mathf.Clamp01(state.normalizedTime);
            // The phase stays at 0 while the animator still reports the previous attack's state at
            // or past its old phase (0.02 tolerance), for at most 0.3 s. Any other frame ends the
            // wait for good.
            if (awaitingFollowup)
            {
                if (state.fullPathHash == entryStateHash && phase >= entryPhase - 0.02f && Time.time - started < 0.3f) phase = 0f;
                else awaitingFollowup = false;
            }
            // A fresh attack fades in over the first 8% of phase (phase 0.04 gives 0.5). A
            // follow-up starts at full weight because it already blends from its entry pose.
            // Everything fades out between 0.85 and 1.
            float ramp = carryFollowup ? 1f : Mathf.SmoothStep(0f, 1f, phase / 0.08f);
            float fade = 1f - Mathf.SmoothStep(0f, 1f, (phase - 0.85f) / 0.15f);
            ramp *= fade;
            // Extension is 0 until 0.4 × hit and reaches 1 at hit; after that it is 1 minus the
            // recovery curve. With hit 0.35 the thrust starts at phase 0.14.
            float thrust = phase <= hit ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(hit * 0.4f, hit, phase)) : (1f - FencingStep.Recovery(phase, hit));
            if (chestSweepWheel && phase > hit && chainLevel < 2) thrust = WheelMotion.HoldExtension(phase, hit);
            Transform owner = character.transform;
            // Fraction of the hit phase where arm and foot drive begins: 0.35 for level 2, 0.4 for
            // level 0, and 0.76 or 0.65 for level 1 by style.
            float thrustStart = chainLevel == 2 ? 0.35f
                : chainLevel == 0 ? 0.4f
                : followupStyle == SecondThrustStyle.PalmUpShoulder ? 0.76f : 0.65f;
            // The wheel follow-up shifts its start by the inherited preparation: 0 keeps 0.74,
            // while 0.5 gives (0.74 − 0.5) / 0.5 = 0.48.
            if (chestSweepWheel && chainLevel == 1) thrustStart = Mathf.Clamp01((0.74f - entryPreparation) / (1f - entryPreparation));
            // Footwork runs first because lowering the hips moves the shoulder, and upperY below
            // must read the lowered shoulder.
            PoseFootwork(phase, hit, thrustStart, ramp);
            // Chest yaw in degrees moves from the wind-up to the strike angle as the arm extends,
            // then toward −8 in recovery. It is applied at 40% together with a pitch of up to 5
            // degrees, both scaled by ramp.
            if (videoMotion && chest)
            {
                Save(chest);
                float arm = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(hit * thrustStart, hit, phase));
                float recovery = FencingStep.Recovery(phase, hit);
                float twist = chainLevel == 2 ? Mathf.Lerp(-14f, 16f, arm) : Mathf.Lerp(-12f, 8f, arm);
                twist = Mathf.Lerp(twist, -8f, recovery);
                chest.rotation = Quaternion.AngleAxis(twist * ramp * 0.4f, owner.up) * Quaternion.AngleAxis(5f * arm * (1f - recovery) * ramp, owner.right) * chest.rotation;
            }

            // Every hand and elbow target is built relative to this shoulder height in owner
            // space: x right, y up, z forward.
            float upperY = owner.InverseTransformPoint(rightUpper.position).y;
            Vector3 guard = new Vector3(0.31f, upperY - 0.24f, 0.15f);
            Vector3 thrustPoint = new Vector3(chainLevel == 0 ? 0.08f : -0.04f, upperY - 0.09f, 0.78f);
            if (chainLevel == 1)
            {
                // The level-1 thrust point sits a full arm length (upper plus forearm) from the
                // shoulder along a slightly left direction, so the arm ends nearly straight.
                float radius = Vector3.Distance(rightUpper.position, rightLower.position) + Vector3.Distance(rightLower.position, rightHand.position);
                Vector3 direction = owner.TransformDirection(new Vector3(-0.12f, chestSweepWheel ? 0.04f : videoMotion ? 0.28f : -0.02f, 1f)).normalized;
                thrustPoint = owner.InverseTransformPoint(rightUpper.position + direction * radius);
            }
            Vector3 localHand = Vector3.Lerp(guard, thrustPoint, thrust);
            Vector3 guardElbow = new Vector3(0.9f, upperY - 0.5f, 0.05f);
            // The palm-up thrust follows a Bezier curve to a point near the temple until 0.68 ×
            // hit and holds it until 0.76 × hit. It then drives to the thrust point by hit and
            // afterwards recovers from a lower point. With hit 0.35 those marks are 0.238 and
            // 0.266.
            bool palmUpThrust = chainLevel == 1 && followupStyle == SecondThrustStyle.PalmUpShoulder;
            float palmUp = 0f;
            if (palmUpThrust)
            {
                Vector3 start = carryFollowup ? entryHand : new Vector3(0.31f, upperY - 0.24f, 0.42f);
                // Falls back to a fixed left-shoulder position when the left upper arm was not
                // found.
                Vector3 leftShoulderLocal = leftUpper ? owner.InverseTransformPoint(leftUpper.position) : new Vector3(-0.22f, upperY, 0f);
                Vector3 temple = new Vector3(
                    Mathf.Clamp(leftShoulderLocal.x, -0.28f, -0.18f),
                    upperY - 0.035f,
                    Mathf.Max(0.4f, leftShoulderLocal.z + 0.36f));
                if (videoMotion)
                    temple = new Vector3(0.02f, upperY + 0.10f, 0.36f);
                float peak = hit * 0.68f;
                float rest = hit * 0.76f;
                if (phase <= peak)
                {
                    float toward = Mathf.SmoothStep(0f, 1f, phase / peak);
                    localHand = Bezier(start,
                        new Vector3(Mathf.Min(start.x, 0.18f), upperY - 0.10f, Mathf.Max(0.5f, start.z - 0.1f)),
                        new Vector3(temple.x + 0.08f, upperY + 0.015f, temple.z + 0.1f), temple, toward);
                }
                else if (phase <= rest) localHand = temple;
                else if (phase <= hit) localHand = Vector3.Lerp(temple, thrustPoint, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(rest, hit, phase)));
                else localHand = Vector3.Lerp(new Vector3(0.27f, upperY - 0.2f, 0.44f), thrustPoint, thrust);
                // Palm roll toward up reaches full strength at the temple peak and is applied in
                // the wrist step below.
                palmUp = Mathf.SmoothStep(0f, 1f, phase / peak);
                Vector3 guardWristBendElbow = new Vector3(0.52f, upperY - 0.28f, 0.45f);
                Vector3 bentSideElbow = new Vector3(0.55f, upperY - 0.24f, 0.56f);
                guardElbow = Vector3.Lerp(guardWristBendElbow, bentSideElbow, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(rest, hit, phase)));
                if (carryFollowup) guardElbow = Vector3.Lerp(entryElbow, guardElbow, Mathf.SmoothStep(0f, 1f, phase / peak));
            }
            else if (chainLevel == 1)
            {
                // The standard level-1 path curves to a high point by 0.65 × hit and then lerps to
                // the thrust point by hit.
                Vector3 start = carryFollowup ? entryHand : new Vector3(0.31f, upperY - 0.24f, 0.32f);
                Vector3 high = new Vector3(-0.10f, upperY - 0.16f, 0.48f);
                float peak = hit * 0.65f;
                if (phase <= peak)
                {
                    float toward = Mathf.SmoothStep(0f, 1f, phase / peak);
                    localHand = Bezier(start, new Vector3(Mathf.Max(start.x, 0.22f), upperY - 0.16f, Mathf.Max(start.z, 0.58f)), new Vector3(0.08f, upperY - 0.16f, 0.58f), high, toward);
                }
                else if (phase <= hit) localHand = Vector3.Lerp(high, thrustPoint, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(peak, hit, phase)));
                else localHand = Vector3.Lerp(new Vector3(0.27f, upperY - 0.22f, 0.42f), thrustPoint, thrust);
                Vector3 bentHighElbow = new Vector3(0.65f, upperY - 0.35f, 0.48f);
                guardElbow = carryFollowup ? Vector3.Lerp(entryElbow, bentHighElbow, Mathf.SmoothStep(0f, 1f, phase / peak)) : bentHighElbow;
            }
            Vector3 guardDirection = Vector3.forward;
            float finisherDrive = 0f;
            // The finisher winds up until 0.35 × hit, strikes from there to hit + 0.08, and
            // recovers to the guard from hit + 0.1 to at most 0.96. With hit 0.35: wind-up ends at
            // 0.1225, the strike at 0.43, and recovery runs 0.45–0.75.
            if (chainLevel == 2)
            {
                float windup = Mathf.SmoothStep(0f, 1f, phase / (hit * 0.35f));
                float strike = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(hit * 0.35f, hit + 0.08f, phase));
                float recover = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(hit + 0.1f, Mathf.Min(0.96f, hit + 0.4f), phase));
                Vector3 start = carryFollowup ? entryHand : new Vector3(-0.08f, upperY - 0.04f, 0.55f);
                Vector3 first = new Vector3(-0.24f, upperY + 0.12f, 0.42f);
                Vector3 second = new Vector3(0.43f, upperY - 0.43f, 0.45f);
                if (videoMotion)
                {
                    first = new Vector3(0.04f, upperY + 0.25f, 0.36f);
                    second = new Vector3(0.36f, upperY - 0.58f, 0.29f);
                }
                Vector3 struck = Bezier(first, new Vector3(-0.12f, upperY + (videoMotion ? 0.30f : 0.08f), 0.7f), new Vector3(0.26f, upperY - (videoMotion ? 0.34f : 0.2f), 0.74f), second, strike);
                // Before the end of the wind-up the hand goes straight from start to the first
                // point; after it, the hand follows the strike curve.
                localHand = phase < hit * 0.35f ? Vector3.Lerp(start, first, windup) : struck;
                localHand = Vector3.Lerp(localHand, guard, recover);
                guardElbow = Vector3.Lerp(new Vector3(0.55f, upperY - 0.16f, 0.4f), new Vector3(0.88f, upperY - 0.4f, 0.18f), strike);
                if (carryFollowup) guardElbow = Vector3.Lerp(entryElbow, guardElbow, windup);
                // Scales the palm orbit in the level-2 wrist step, so the roll grows only during
                // the wind-up.
                finisherDrive = windup;
                Vector3 strikeFrom = videoMotion ? new Vector3(-0.18f, 0.88f, -0.35f).normalized : new Vector3(-0.4f, 0.55f, 0.73f).normalized;
                Vector3 strikeTo = videoMotion ? new Vector3(0.32f, -0.74f, 0.59f).normalized : new Vector3(0.65f, -0.50f, 0.57f).normalized;
                // Blade direction in owner space, swept from the upper to the lower strike
                // direction. It is eased in from forward during the wind-up and back to forward in
                // recovery.
                guardDirection = Vector3.Slerp(strikeFrom, strikeTo, strike);
                guardDirection = Vector3.Slerp(Vector3.forward, guardDirection, windup);
                guardDirection = Vector3.Slerp(guardDirection, Vector3.forward, recover);
            }
            // A positive value marks the level-0 wheel preparation phase; it is also recorded in
            // lastPreparation for chaining.
            float wheelPreparation = chestSweepWheel && chainLevel == 0 ? WheelMotion.Preparation(phase, hit) : 0f;
            bool wheelInBody = wheelPreparation > 0f;
            bool chestSweepMotion = (chestSweepWheel && chainLevel > 0) || wheelInBody;
            WheelPose wheel = default;
            if (chestSweepMotion)
            {
                // A carried wheel starts from where the previous attack left the hand; a fresh one
                // starts from the thrust point.
                Vector3 extension = carryFollowup ? entryHand : thrustPoint;
                if (wheelInBody)
                {
                    // Captured once per attack: the hand and wrist from the last posed frame
                    // become the start of the preparation.
                    if (!capturedExtension)
                    {
                        preparationFrom = lastHand;
                        preparationWrist = lastWrist;
                        capturedExtension = true;
                    }
                    // The preparation is halved and given against a hit of 0.5, then eased back to
                    // the guard between phase 0.79 and 0.99.
                    wheel = WheelMotion.Second(wheelPreparation * 0.5f, 0.5f, upperY, Motion(preparationFrom), Motion(thrustPoint));
                    float settle = Mathf.SmoothStep(0f, 1f, (phase - 0.79f) / 0.2f);
                    wheel.Hand = Motion(Vector3.Lerp(Unity(wheel.Hand), guard, settle));
                }
                else if (chainLevel == 1)
                {
                    // Maps phase 0..hit onto entryPreparation × hit .. hit, so a chain resumes the
                    // wheel where the preparation stopped. Example: entryPreparation 0.5 and hit
                    // 0.35 map phase 0 to 0.175 and phase 0.35 to 0.35.
                    float phaseAtStrike = Mathf.Lerp(entryPreparation, 1f, Mathf.Clamp01(phase / hit)) * hit;
                    wheel = WheelMotion.Second(phase > hit ? phase : phaseAtStrike, hit, upperY,
                        Motion(entryPreparation > 0f ? preparationFrom : extension), Motion(thrustPoint));
                    // When the wheel was already under way, the hand and wrist ease in from the
                    // entry pose over the first 30% of the hit phase.
                    if (entryPreparation > 0f)
                    {
                        float extend = Mathf.SmoothStep(0f, 1f, phase / (hit * 0.3f));
                        wheel.Hand = Motion(Vector3.Lerp(entryHand, Unity(wheel.Hand), extend));
                        wheel.OrientationBlend = extend;
                    }
                }
                else
                {
                    wheel = finisherStyle == ThirdSlashStyle.FrontDiagonal
                        ? DiagonalSlashMotion.Third(phase, hit, upperY, Motion(extension))
                        : WheelMotion.Third(phase, hit, upperY, Motion(extension));
                }
                // Motion and Unity only copy x, y and z between the two vector types.
                localHand = Unity(wheel.Hand);
            }
            lastPreparation = wheelPreparation;
            // A chained level-0 attack eases its hand from the entry position over the first 0.4 ×
            // hit.
            if (chainLevel == 0 && carryFollowup)
                localHand = Vector3.Lerp(entryHand, localHand, Mathf.SmoothStep(0f, 1f, phase / (hit * 0.4f)));
            Vector3 desired = owner.TransformPoint(localHand);
            Vector3 elbow = owner.TransformPoint(guardElbow);
            // In video motion the elbow pole is a fixed offset below, right of and slightly ahead
            // of the shoulder.
            if (videoMotion) elbow = rightUpper.position + owner.TransformDirection(new Vector3(0.35f, -0.85f, 0.18f));
            Quaternion desiredWrist = Quaternion.identity;
            // desiredWrist is the rotation that carries the rig's current blade and palm axes, in
            // hand space, onto the wheel's aim and palm. It is slerped from the stored wrist by
            // the wheel's blend. The elbow is then placed one forearm length behind the hand along
            // the wrist's forearm axis, so the forearm lines up with the wrist.
            if (chestSweepMotion && rightRig != null)
            {
                Vector3 rigAim = rightHand.InverseTransformDirection(weapon.transform.TransformDirection(weapon.BladeAxis));
                Vector3 desiredAim = owner.TransformDirection(Unity(wheel.Aim)).normalized;
                Vector3 desiredPalm = owner.TransformDirection(Unity(wheel.Palm));
                desiredWrist = Quaternion.LookRotation(desiredAim, Vector3.ProjectOnPlane(desiredPalm, desiredAim))
                    * Quaternion.Inverse(Quaternion.LookRotation(rigAim, Vector3.ProjectOnPlane(palmAxis, rigAim)));
                desiredWrist = Quaternion.Slerp(owner.rotation * (wheelInBody ? preparationWrist : entryWrist), desiredWrist, wheel.OrientationBlend);
                Vector3 lowerAxis = Quaternion.Inverse(rightRig.WristRest) * rightRig.LowerAxis;
                float forearm = Vector3.Distance(rightLower.position, rightHand.position);
                elbow = desired - desiredWrist * lowerAxis * forearm;
                // Keeps the elbow at least 0.28 in front of the owner during the level-1 wheel and
                // the preparation.
                if (chainLevel == 1 || wheelInBody)
                {
                    Vector3 local = owner.InverseTransformPoint(elbow);
                    local.z = Mathf.Max(0.28f, local.z);
                    elbow = owner.TransformPoint(local);
                }
            }
            // Level 1 uses a smaller reach margin so its thrust can straighten the arm almost
            // fully.
            SolveArm(rightUpper, rightLower, rightHand, desired, elbow, ramp, chainLevel == 1 ? 0.0004f : 0.001f);
            Save(rightHand);
            // The default blade aim is a point 2.2 ahead at about shoulder height; the palm-up
            // thrust aims straight along the owner's forward.
            Vector3 desiredDirection = palmUpThrust ? owner.forward : (owner.TransformPoint(new Vector3(0f, upperY - 0.06f, 2.2f)) - rightHand.position).normalized;
            if (videoMotion && palmUpThrust)
            {
                float contactBlend = Mathf.SmoothStep(0f, 1f, phase / (hit * 0.68f));
                float recoveryBlend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(hit * 0.76f, hit, phase));
                Vector3 contact = Vector3.Slerp(Vector3.forward, new Vector3(0f, 0.75f, 0.66f).normalized, contactBlend);
                desiredDirection = owner.TransformDirection(Vector3.Slerp(contact, Vector3.forward, recoveryBlend));
            }
            // Read after the arm solve, so the blade axis reflects the new arm pose.
            Vector3 oldBlade = weapon.transform.TransformDirection(weapon.BladeAxis);
            // The forearm takes the roll measured by the rig first, then the hand slerps to the
            // full target wrist, both scaled by ramp.
            if (chestSweepMotion && rightRig != null)
            {
                Quaternion before = rightHand.rotation;
                Quaternion lowerRelative = Quaternion.Inverse(rightLower.rotation) * desiredWrist;
                float roll = rightRig.ForearmRoll(lowerRelative);
                Vector3 forearmAxis = (rightHand.position - rightLower.position).normalized;
                rightLower.rotation = Quaternion.AngleAxis(roll * ramp, forearmAxis) * rightLower.rotation;
                rightHand.rotation = Quaternion.Slerp(before, desiredWrist, ramp);
            }
            else if (chainLevel == 2)
            {
                // Turns the entry wrist so the blade points at the strike direction, then rolls
                // about the blade until the palm faces the projection of the owner's down vector.
                // The roll grows with finisherDrive.
                Vector3 currentBlade = rightHand.InverseTransformDirection(oldBlade);
                Quaternion windupRotation = owner.rotation * entryWrist;
                Vector3 bladeTarget = owner.TransformDirection(guardDirection).normalized;
                Quaternion strikeRotation = Quaternion.FromToRotation(windupRotation * currentBlade, bladeTarget) * windupRotation;
                Vector3 strikePalm = Vector3.ProjectOnPlane(strikeRotation * palmAxis, bladeTarget);
                Vector3 furtherRight = Vector3.ProjectOnPlane(-owner.up, bladeTarget);
                float orbit = strikePalm.sqrMagnitude > 0.001f && furtherRight.sqrMagnitude > 0.001f
                    ? Vector3.SignedAngle(strikePalm, furtherRight, bladeTarget) : 0f;
                rightHand.rotation = Quaternion.Slerp(rightHand.rotation, Quaternion.AngleAxis(orbit * finisherDrive, bladeTarget) * strikeRotation, ramp);
            }
            else if (palmUpThrust)
            {
                // Aims the blade forward from the entry wrist and rolls the palm toward up as
                // palmUp grows. The forearm takes 35% of that roll, clamped to ±55 degrees.
                Vector3 currentBlade = rightHand.InverseTransformDirection(oldBlade);
                Quaternion guardRotation = owner.rotation * entryWrist;
                Quaternion strikeRotation = Quaternion.FromToRotation(guardRotation * currentBlade, desiredDirection) * guardRotation;
                Vector3 strikePalm = Vector3.ProjectOnPlane(strikeRotation * palmAxis, desiredDirection);
                Vector3 upTarget = Vector3.ProjectOnPlane(owner.up, desiredDirection);
                float palmRoll = strikePalm.sqrMagnitude > 0.001f && upTarget.sqrMagnitude > 0.001f
                    ? Vector3.SignedAngle(strikePalm, upTarget, desiredDirection) : 0f;
                Quaternion palmUpWrist = Quaternion.AngleAxis(palmRoll * palmUp, desiredDirection) * strikeRotation;
                Quaternion beforeHand = rightHand.rotation;
                Vector3 forearmAxis = (rightHand.position - rightLower.position).normalized;
                rightLower.rotation = Quaternion.AngleAxis(Mathf.Clamp(palmRoll * palmUp * 0.35f, -55f, 55f) * ramp, forearmAxis) * rightLower.rotation;
                rightHand.rotation = Quaternion.Slerp(beforeHand, palmUpWrist, ramp);
            }
            else
            {
                // Smallest rotation that turns the current blade onto the aim. A chained wheel
                // eases in from the entry wrist over the first 0.4 × hit.
                Quaternion delta = Quaternion.FromToRotation(oldBlade, desiredDirection);
                Quaternion rotation = delta * rightHand.rotation;
                if (chestSweepWheel && carryFollowup) rotation = Quaternion.Slerp(owner.rotation * entryWrist, rotation, Mathf.SmoothStep(0f, 1f, phase / (hit * 0.4f)));
                rightHand.rotation = Quaternion.Slerp(rightHand.rotation, rotation, ramp);
            }
            // The rig's wrist limit is blended in by ramp.
            if (rightRig != null) rightHand.localRotation = Quaternion.Slerp(rightHand.localRotation, rightRig.LimitWrist(rightHand.localRotation), ramp);
            // Stored in owner space so the next Begin can blend from them even if the owner has
            // moved or turned.
            lastHand = owner.InverseTransformPoint(rightHand.position);
            lastElbow = owner.InverseTransformPoint(rightLower.position);
            lastWrist = Quaternion.Inverse(owner.rotation) * rightHand.rotation;
            lastPoseTime = Time.time;
            lastStateHash = state.fullPathHash;
            lastPhase = Mathf.Clamp01(state.normalizedTime);
            VisEquipment equipment = character.GetVisEquipment();
            // The free left arm is posed only when nothing is held in the left hand, by the same rule
            // as the guard: neither the left item field nor the visible left item hash is set.
            if (leftUpper && leftLower && leftHand && equipment != null && !HasLeftItem(character) && !(VisualLeftItem?.GetValue(equipment) is int leftHash && leftHash != 0))
            {
                // Left hand target near the body, with a pole out to the side and back for the
                // elbow. In video motion it swings back with the thrust, or along a half-sine arch
                // over the level-2 strike and recovery.
                Vector3 shieldPoint = owner.TransformPoint(new Vector3(-0.30f, upperY - 0.25f, -0.04f));
                Vector3 hipPoint = owner.TransformPoint(new Vector3(-0.75f, upperY - 0.45f, -0.2f));
                if (videoMotion)
                {
                    float pairing = chainLevel == 2 ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(phase / Mathf.Min(0.96f, hit + 0.4f))) : thrust;
                    shieldPoint = owner.TransformPoint(Vector3.Lerp(new Vector3(-0.30f, upperY - 0.34f, -0.12f), new Vector3(-0.48f, upperY - 0.08f, -0.43f), pairing));
                    hipPoint = owner.TransformPoint(new Vector3(-0.80f, upperY - 0.24f, -0.30f));
                }
                // Posed at 90% of the right arm's ramp, with the wrist eased toward the rig's rest
                // rotation.
                SolveArm(leftUpper, leftLower, leftHand, shieldPoint, hipPoint, ramp * 0.9f, 0.001f);
                if (leftRig != null) leftHand.localRotation = Quaternion.Slerp(leftHand.localRotation, leftRig.WristRest, ramp * 0.9f);
            }
        }

        private static MotionVector Motion(Vector3 value) => new MotionVector(value.x, value.y, value.z);

        private static Vector3 Unity(MotionVector value) => new Vector3(value.X, value.Y, value.Z);

        /// <summary>
        /// Cubic Bezier: t 0 gives a, t 1 gives d. At t 0.5 the weights are 0.125, 0.375, 0.375 and
        /// 0.125.
        /// </summary>
        private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
        {
            float reverse = 1f - t;
            return reverse * reverse * reverse * a + 3f * reverse * reverse * t * b + 3f * reverse * t * t * c + t * t * t * d;
        }

        /// <summary>
        /// False when the reflected field is missing or holds null.
        /// </summary>
        private static bool HasLeftItem(Humanoid owner)
        {
            return LeftItem?.GetValue(owner) != null;
        }

        /// <summary>
        /// Two-bone IK using the law of cosines. along is the distance from the shoulder to the
        /// elbow's foot on the shoulder–target line, and height is the elbow's offset toward the
        /// pole. Example: upper 0.3, lower 0.25, distance 0.5 give along (0.09 − 0.0625 + 0.25) / 1
        /// = 0.2775 and height √(0.09 − 0.0770) ≈ 0.114.
        /// </summary>
        private void SolveArm(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 pole, float weight, float reachMargin = 0.001f)
        {
            Save(upper);
            Save(lower);
            Save(hand);
            Quaternion upperBefore = upper.rotation;
            Quaternion lowerBefore = lower.rotation;
            Quaternion localLowerBefore = lower.localRotation;
            Vector3 shoulder = upper.position;
            float upperLength = Vector3.Distance(shoulder, lower.position);
            float lowerLength = Vector3.Distance(lower.position, hand.position);
            // Zero-length segments would divide by zero, so the bones keep their rotation.
            if (upperLength < 0.001f || lowerLength < 0.001f) return;
            Vector3 toTarget = target - shoulder;
            // An unreachable target clamps the distance, so the limb points straight at it; a
            // too-close target keeps the elbow from folding through itself.
            float distance = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(upperLength - lowerLength) + 0.001f, upperLength + lowerLength - reachMargin);
            Vector3 direction = toTarget.normalized;
            // When the pole lies on the reach line the bend falls back to the owner's right.
            Vector3 bend = Vector3.ProjectOnPlane(pole - shoulder, direction).normalized;
            if (bend.sqrMagnitude < 0.001f) bend = Vector3.ProjectOnPlane(character.transform.right, direction).normalized;
            float along = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) / (2f * distance);
            float height = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
            Vector3 desiredElbow = shoulder + direction * along + bend * height;
            Vector3 desiredHand = shoulder + direction * distance;
            // Rotations are first set to point each segment at the solved joints; with a rig they
            // are replaced by full bases built from the bend plane, which also fix the roll.
            upper.rotation = Quaternion.FromToRotation(lower.position - shoulder, desiredElbow - shoulder) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, desiredHand - lower.position) * lower.rotation;
            Quaternion upperTarget = upper.rotation;
            Quaternion lowerTarget = lower.rotation;
            // Only the two arms have rigs; legs use the pointing result alone.
            ArmRig rig = upper == rightUpper ? rightRig : upper == leftUpper ? leftRig : null;
            if (rig != null)
            {
                Vector3 plane = Vector3.Cross(direction, bend).normalized;
                upperTarget = Quaternion.LookRotation((desiredElbow - shoulder).normalized, plane) * rig.UpperBasis;
                lowerTarget = Quaternion.LookRotation((desiredHand - desiredElbow).normalized, plane) * rig.LowerBasis;
            }
            // When the forearm is the upper arm's child, it is blended in local space against the
            // target upper rotation, so the upper blend is not applied twice.
            upper.rotation = Quaternion.Slerp(upperBefore, upperTarget, weight);
            if (rig != null && lower.parent == upper)
                lower.localRotation = Quaternion.Slerp(localLowerBefore, Quaternion.Inverse(upperTarget) * lowerTarget, weight);
            else lower.rotation = Quaternion.Slerp(lowerBefore, lowerTarget, weight);
        }

        /// <summary>
        /// Lets UpdateBlockPose run before any Begin has set the owner.
        /// </summary>
        internal void InitializeGuard(Humanoid owner)
        {
            character = owner;
            animator = owner.GetComponentInChildren<Animator>();
        }

        /// <summary>
        /// Returns true only when a guard pose was applied this frame. The guard stays off during
        /// attacks, while the left hand holds something, and while a newly begun attack still waits
        /// for its animator state (up to 0.45 s).
        /// </summary>
        private bool UpdateBlockPose()
        {
            if (!character) return false;
            if (!animator) animator = character.GetComponentInChildren<Animator>();
            if (!animator) return false;
            VisEquipment equipment = character.GetVisEquipment();
            bool leftItem = HasLeftItem(character) || equipment && VisualLeftItem?.GetValue(equipment) is int leftHash && leftHash != 0;
            bool noGuard = !Plugin.FencingBlock.Value || !Plugin.Equipped(character) || leftItem ||
                character.IsDead() || character.InAttack() || character.InDodge() || character.IsStaggering() || character.IsSwimming() || character.IsAttached() ||
                active && !enteredAttack && Time.time - started < 0.45f;
            if (noGuard)
            {
                blockWeight = 0f;
                return false;
            }
            bool blocking = character.IsBlocking();
            // Not blocking and fully released: the animation stays unchanged.
            if (!blocking && blockWeight <= 0f) return false;
            if (!rightUpper) FindBones();
            // The guard needs both rigs; without them the weight drops to 0.
            if (!rightUpper || !rightLower || !rightHand || !leftUpper || !leftLower || !leftHand || rightRig == null || leftRig == null)
            {
                blockWeight = 0f;
                return false;
            }
            if (!weapon) weapon = character.GetComponentInChildren<RapierVisual>();
            if (!weapon)
            {
                blockWeight = 0f;
                return false;
            }
            weapon.AlignGrip(rightHand, Quaternion.Inverse(rightRig.WristRest) * rightRig.LowerAxis);
            // Without left finger bones the guard is skipped but blockWeight is kept.
            if (!PrepareGuardHandAxes()) return false;
            GuardFrame(out Vector3 center, out Quaternion rotation);
            // On the first frame of a guard the left hand's current pose is recorded in the guard
            // frame.
            if (blocking && blockWeight <= 0f)
            {
                blockEntryLeft = Quaternion.Inverse(rotation) * (leftHand.position - center);
                blockEntryLeftWrist = Quaternion.Inverse(rotation) * leftHand.rotation;
            }
            // Blends in over 0.28 s and out over 0.20 s. Example: with deltaTime 0.02 it moves
            // about 0.071 per frame on the way in, about 14 frames.
            blockWeight = Mathf.MoveTowards(blockWeight, blocking ? 1f : 0f, Time.deltaTime / (blocking ? 0.28f : 0.20f));
            float weight = Mathf.SmoothStep(0f, 1f, blockWeight);
            if (weight <= 0f) return false;
            // A guard ends any attack pose and drops pending travel.
            active = false;
            pendingDistance = 0f;
            motionReady = false;
            // The left fist closes faster than the arms, fully at blockWeight 0.65.
            ApplyGuardArms(weight, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(blockWeight / 0.65f)));
            return true;
        }

        /// <summary>
        /// Computes the left hand's finger axis and palm normal in hand space once; the palm normal
        /// is negated relative to the right-hand formula to match the mirrored hand.
        /// </summary>
        private bool PrepareGuardHandAxes()
        {
            if (blockHandAxesReady) return true;
            Transform index = Bone(HumanBodyBones.LeftIndexProximal, "LeftHandIndex1", "LeftIndex1");
            Transform little = Bone(HumanBodyBones.LeftLittleProximal, "LeftHandPinky1", "LeftLittle1");
            Transform middle = Bone(HumanBodyBones.LeftMiddleProximal, "LeftHandMiddle1", "LeftMiddle1");
            if (!index || !little || !middle) return false;
            leftFingerAxis = leftHand.InverseTransformDirection((middle.position - leftHand.position).normalized);
            leftPalmAxis = leftHand.InverseTransformDirection(-Vector3.Cross((little.position - index.position).normalized, (middle.position - leftHand.position).normalized).normalized);
            blockHandAxesReady = true;
            return true;
        }

        /// <summary>
        /// Frame centered between the shoulders. Up points from the hips to that center (the
        /// owner's up without hips), and forward is the cross of the left-to-right shoulder line
        /// with up.
        /// </summary>
        private void GuardFrame(out Vector3 center, out Quaternion rotation)
        {
            center = (leftUpper.position + rightUpper.position) * 0.5f;
            Vector3 up = hips ? (center - hips.position).normalized : character.transform.up;
            Vector3 across = Vector3.ProjectOnPlane(rightUpper.position - leftUpper.position, up).normalized;
            rotation = Quaternion.LookRotation(Vector3.Cross(across, up), up);
        }

        /// <summary>
        /// The right arm hangs its elbow one upper-arm length below the shoulder and places the
        /// hand one forearm length from it, along a wrist that aims the blade forward and slightly
        /// up. The left hand follows a Bezier curve, with weight as t, from its entry position to a
        /// point beside the pelvis.
        /// </summary>
        private void ApplyGuardArms(float weight, float fistWeight)
        {
            Transform owner = character.transform;
            GuardFrame(out Vector3 center, out Quaternion frame);
            Vector3 rigBlade = rightHand.InverseTransformDirection(weapon.transform.TransformDirection(weapon.BladeAxis));
            Vector3 wristUp = Vector3.ProjectOnPlane(palmAxis, rigBlade);
            Quaternion desiredWrist = Quaternion.LookRotation(owner.TransformDirection(new Vector3(0f, 0.16f, 1f)).normalized, -owner.right)
                * Quaternion.Inverse(Quaternion.LookRotation(rigBlade, wristUp));
            float upper = Vector3.Distance(rightUpper.position, rightLower.position);
            float lower = Vector3.Distance(rightLower.position, rightHand.position);
            Vector3 rigLower = Quaternion.Inverse(rightRig.WristRest) * rightRig.LowerAxis;
            Vector3 elbow = rightUpper.position + owner.TransformDirection(new Vector3(0.10f, -1f, -0.12f).normalized) * upper;
            Vector3 desiredHand = elbow + desiredWrist * rigLower * lower;
            SolveArm(rightUpper, rightLower, rightHand, desiredHand, elbow, weight);
            PoseGuardWrist(rightLower, rightHand, rightRig, desiredWrist, weight);

            Vector3 entry = Quaternion.Inverse(frame) * (leftUpper.position - center);
            float sideLength = Vector3.Distance(leftUpper.position, leftLower.position) + Vector3.Distance(leftLower.position, leftHand.position);
            Vector3 pelvis = hips ? Quaternion.Inverse(frame) * (hips.position - center) : new Vector3(0f, -0.48f, 0f);
            Vector3 arc = new Vector3(entry.x - 0.06f, pelvis.y + 0.32f, pelvis.z + 0.025f);
            Vector3 handCentre = Bezier(blockEntryLeft, entry + new Vector3(-0.22f, -sideLength * 0.35f, 0.10f), arc + new Vector3(-0.10f, 0.08f, 0.02f), arc, weight);
            Vector3 desiredLeftElbow = center + frame * (entry + new Vector3(-0.30f, -0.19f, -0.06f));
            SolveArm(leftUpper, leftLower, leftHand, center + frame * handCentre, desiredLeftElbow, weight);
            Quaternion desiredLeftWrist = frame * Quaternion.LookRotation(new Vector3(0.85f, -0.45f, -0.1f), Vector3.forward)
                * Quaternion.Inverse(Quaternion.LookRotation(leftFingerAxis, Vector3.ProjectOnPlane(leftPalmAxis, leftFingerAxis)));
            desiredLeftWrist = Quaternion.Slerp(frame * blockEntryLeftWrist, desiredLeftWrist, weight);
            PoseGuardWrist(leftLower, leftHand, leftRig, desiredLeftWrist, weight);
            // Each finger bone is saved before it is slerped toward its closed rotation, so
            // Restore reopens it.
            if (guardFist == null) guardFist = GuardFingerPose.Read(animator, leftHand);
            foreach (GuardFingerPose bone in guardFist)
            {
                Save(bone.Bone);
                bone.Bone.localRotation = Quaternion.Slerp(bone.Bone.localRotation, bone.Closed, fistWeight);
            }
        }

        /// <summary>
        /// The forearm takes the rig's roll about its own axis, then the hand slerps to the target
        /// and to the wrist limit, each scaled by weight.
        /// </summary>
        private void PoseGuardWrist(Transform lower, Transform hand, ArmRig rig, Quaternion desired, float weight)
        {
            Save(lower);
            Save(hand);
            Quaternion before = hand.rotation;
            float roll = rig.ForearmRoll(Quaternion.Inverse(lower.rotation) * desired);
            lower.rotation = Quaternion.AngleAxis(roll * weight, (hand.position - lower.position).normalized) * lower.rotation;
            hand.rotation = Quaternion.Slerp(before, desired, weight);
            hand.localRotation = Quaternion.Slerp(hand.localRotation, rig.LimitWrist(hand.localRotation), weight);
        }

        /// <summary>
        /// Footwork needs all nine bones; without them feetReady stays false and CanStep never
        /// allows steps. The warning repeats on each bone lookup that fails.
        /// </summary>
        private void FindLegBones()
        {
            hips = Bone(HumanBodyBones.Hips, "Hips", "Pelvis");
            rightThigh = Bone(HumanBodyBones.RightUpperLeg, "RightUpLeg", "RightUpperLeg");
            rightShin = Bone(HumanBodyBones.RightLowerLeg, "RightLeg", "RightLowerLeg");
            rightFoot = Bone(HumanBodyBones.RightFoot, "RightFoot");
            leftThigh = Bone(HumanBodyBones.LeftUpperLeg, "LeftUpLeg", "LeftUpperLeg");
            leftShin = Bone(HumanBodyBones.LeftLowerLeg, "LeftLeg", "LeftLowerLeg");
            leftFoot = Bone(HumanBodyBones.LeftFoot, "LeftFoot");
            Transform rightToe = Bone(HumanBodyBones.RightToes, "RightToeBase", "RightToe");
            Transform leftToe = Bone(HumanBodyBones.LeftToes, "LeftToeBase", "LeftToe");
            feetReady = hips && rightThigh && rightShin && rightFoot && leftThigh && leftShin && leftFoot && rightToe && leftToe;
            if (!feetReady)
            {
                Plugin.Warn("Fencing leg bones unavailable; retaining native footwork.");
                return;
            }
            rightFootBasis = FootBasis(rightFoot, rightShin, rightToe);
            leftFootBasis = FootBasis(leftFoot, leftShin, leftToe);
        }

        /// <summary>
        /// Inverse of the foot's own frame, with the toe direction as forward and the knee
        /// direction as up. LookRotation(forward, normal) × basis then points the toe forward and
        /// the knee along the ground normal.
        /// </summary>
        private static Quaternion FootBasis(Transform foot, Transform shin, Transform toe)
        {
            Vector3 axis = foot.InverseTransformDirection(toe.position - foot.position).normalized;
            Vector3 knee = Vector3.ProjectOnPlane(foot.InverseTransformDirection(shin.position - foot.position), axis).normalized;
            return Quaternion.Inverse(Quaternion.LookRotation(axis, knee));
        }

        /// <summary>
        /// Steps carry over only for a follow-up within 0.3 s of the last step. Distances reset, so
        /// each attack accrues its own travel.
        /// </summary>
        private void BeginFootwork()
        {
            carrySteps = carryFollowup && Time.time - lastStepTime < 0.30f;
            entryRightStep = lastRightStep;
            entryLeftStep = lastLeftStep;
            useFootwork = Plugin.FencingFootwork.Value && feetReady;
            advance = chainLevel == 2 ? 0.65f : chainLevel == 0 ? Plugin.FirstAdvance.Value : Plugin.SecondAdvance.Value;
            authoredDistance = pendingDistance = 0f;
            motionReady = false;
        }

        /// <summary>
        /// Rechecks config and every state that should stop foot posing, on each call, including
        /// the 3 s attack limit.
        /// </summary>
        private bool CanStep()
        {
            return active && useFootwork && Plugin.FencingFootwork.Value && Plugin.Animate.Value && character && Plugin.Equipped(character) && !character.IsDead() &&
                !character.InDodge() && !character.IsStaggering() && character.IsOnGround() && !character.IsSwimming() && !character.IsFlying() && !character.IsAttached() &&
                Time.time - started < 3f;
        }

        private void RestorePelvis()
        {
            if (pelvisSaved && hips) hips.localPosition = pelvisBefore;
            pelvisSaved = false;
        }

        /// <summary>
        /// Only increases of motion.Body beyond the previous maximum add to pendingDistance, which
        /// is capped at advance. Example: Body 0.1 then 0.25 adds 0.1 and then 0.15. The hips drop
        /// by 0.12 plus 0.22 times the lead/rear difference, scaled by blend.
        /// </summary>
        private void PoseFootwork(float phase, float hit, float thrustStart, float blend)
        {
            if (!CanStep()) { pendingDistance = 0f; motionReady = false; return; }
            FencingStep motion = FencingStep.At(phase, hit, advance, thrustStart);
            pendingDistance = Mathf.Min(advance, pendingDistance + Mathf.Max(0f, motion.Body - authoredDistance));
            authoredDistance = Mathf.Max(authoredDistance, motion.Body);
            motionReady = !awaitingFollowup;
            motionTime = Time.time;
            pelvisBefore = hips.localPosition;
            pelvisSaved = true;
            hips.position -= Vector3.up * (0.12f + 0.22f * (motion.Lead - motion.Rear)) * blend;
            Vector3 rightTarget = new Vector3(0.13f, motion.RightLift, motion.RightZ);
            Vector3 leftTarget = new Vector3(-0.13f, motion.LeftLift, motion.LeftZ);
            // A chained step eases each foot from its previous target until the thrust start.
            if (carrySteps)
            {
                float carry = Mathf.SmoothStep(0f, 1f, phase / Mathf.Max(0.01f, hit * thrustStart));
                rightTarget = Vector3.Lerp(entryRightStep, rightTarget, carry);
                leftTarget = Vector3.Lerp(entryLeftStep, leftTarget, carry);
            }
            // The rear foot at the left turns −70 degrees from forward; the right foot faces
            // forward.
            PoseLeg(rightThigh, rightShin, rightFoot, rightFootBasis, new Vector3(rightTarget.x, 0f, rightTarget.z), rightTarget.y, 0f, blend);
            PoseLeg(leftThigh, leftShin, leftFoot, leftFootBasis, new Vector3(leftTarget.x, 0f, leftTarget.z), leftTarget.y, -70f, blend);
            lastRightStep = rightTarget;
            lastLeftStep = leftTarget;
            lastStepTime = Time.time;
        }

        /// <summary>
        /// Casts from 0.65 above the target down to 0.7 below it. On a miss the foot uses the
        /// owner's height. The foot is raised 0.10 plus lift, the knee aims 0.8 ahead along the
        /// yawed forward, and the foot is tilted onto the ground normal.
        /// </summary>
        private void PoseLeg(Transform thigh, Transform shin, Transform foot, Quaternion basis, Vector3 localTarget, float lift, float yaw, float weight)
        {
            Transform owner = character.transform;
            Vector3 target = owner.TransformPoint(localTarget);
            Vector3 normal = Vector3.up;
            if (Physics.Raycast(target + Vector3.up * 0.65f, Vector3.down, out RaycastHit hit, 1.35f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                target.y = hit.point.y;
                normal = hit.normal;
            }
            else target.y = owner.position.y;
            target.y += 0.10f + lift;
            Vector3 centerForward = Quaternion.AngleAxis(yaw, Vector3.up) * owner.forward;
            Vector3 pole = thigh.position + centerForward * 0.8f;
            SolveArm(thigh, shin, foot, target, pole, weight);
            Quaternion desired = Quaternion.LookRotation(Vector3.ProjectOnPlane(centerForward, normal).normalized, normal) * basis;
            foot.rotation = Quaternion.Slerp(foot.rotation, desired, weight);
        }

        /// <summary>
        /// Only the owner of a valid ZNetView moves. Pending travel is spent at up to 5.5 units per
        /// second and written into horizontal velocity only; y is left unchanged. Example:
        /// fixedDeltaTime 0.02 allows 0.11 per step, so 0.3 takes three steps. When CanStep fails,
        /// the step motion is not ready, is more than 0.12 s old, or the attack has ended, the
        /// pending travel is dropped.
        /// </summary>
        internal void ApplyFencingMotion(ref Vector3 velocity)
        {
            if (!CanStep() || !motionReady || Time.time - motionTime > 0.12f || !character.InAttack()) { pendingDistance = 0f; return; }
            ZNetView view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            float travel = Mathf.Min(pendingDistance, 5.5f * Time.fixedDeltaTime);
            pendingDistance -= travel;
            Vector3 horizontal = Vector3.ProjectOnPlane(character.transform.forward, Vector3.up).normalized * (travel / Mathf.Max(0.001f, Time.fixedDeltaTime));
            velocity.x = horizontal.x;
            velocity.z = horizontal.z;
        }
    }
}
