// Part of the game stand-in: the Player prefab (root components, a named humanoid skeleton, a skinned body, animator clips).
using System.Collections.Generic;
using UnityEngine;
using Pose = System.Collections.Generic.Dictionary<string, UnityEngine.Quaternion>;

internal static class PlayerPrefab
{
    // SwordIron's attacks: the primary trigger is PrimaryAttack + chain level (0, 1, 2); the secondary is SecondaryAttack.
    internal const string PrimaryAttack = "sword_combo";
    internal const string SecondaryAttack = "sword_secondary";

    private static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };

    // The rest pose is a T-pose with every bone's rotation at identity: feet on y=0, facing +Z, right is +X, palms down.
    internal static GameObject Build(Transform holder, Material skin, EffectList blockEffect, EffectList perfectBlockEffect)
    {
        GameObject root = PrefabKit.Node("Player", holder, default, "character");
        root.AddComponent<ZNetView>();
        Rigidbody body = root.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.isKinematic = false;
        CapsuleCollider capsule = root.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.radius = 0.3f;
        capsule.height = 1.8f;
        root.AddComponent<ZSyncAnimation>();
        VisEquipment equipment = root.AddComponent<VisEquipment>();
        Player player = root.AddComponent<Player>();
        player.m_maxHealth = player.m_health = 200f;
        player.m_blockEffect = blockEffect;
        player.m_perfectBlockEffect = perfectBlockEffect;

        GameObject visual = PrefabKit.Node("Visual", root.transform);
        Transform armature = PrefabKit.Node("Armature", visual.transform).transform;
        var bones = new List<Transform>();
        Transform Bone(string name, Transform parent, float x, float y, float z)
        {
            Transform bone = PrefabKit.Node(name, parent, new Vector3(x, y, z)).transform;
            bones.Add(bone);
            return bone;
        }
        Transform hips = Bone("Hips", armature, 0f, 1.0f, 0f);
        Transform spine = Bone("Spine", hips, 0f, 0.1f, 0f);
        Transform spine1 = Bone("Spine1", spine, 0f, 0.15f, 0f);
        Transform spine2 = Bone("Spine2", spine1, 0f, 0.15f, 0f);
        Bone("Head", Bone("Neck", spine2, 0f, 0.12f, 0f), 0f, 0.1f, 0f);
        foreach (int s in new[] { -1, 1 })
        {
            string side = s < 0 ? "Left" : "Right";
            Transform arm = Bone(side + "Arm", Bone(side + "Shoulder", spine2, s * 0.05f, 0.07f, 0f), s * 0.14f, 0f, 0f);
            Transform hand = Bone(side + "Hand", Bone(side + "ForeArm", arm, s * 0.30f, 0f, 0f), s * 0.26f, 0f, 0f);
            foreach (string finger in Fingers)
            {
                Vector3 first = finger switch
                {
                    "Thumb" => new Vector3(0.025f, -0.01f, 0.03f), "Index" => new Vector3(0.085f, 0f, 0.03f),
                    "Middle" => new Vector3(0.09f, 0f, 0.01f), "Ring" => new Vector3(0.085f, 0f, -0.01f), _ => new Vector3(0.078f, 0f, -0.03f),
                };
                Vector3 step = finger == "Thumb" ? new Vector3(0.015f, 0f, 0.025f) : new Vector3(0.03f, 0f, 0f);
                Transform joint = hand;
                for (int k = 1; k <= 4; k++)
                {
                    Vector3 offset = k == 1 ? first : step * (k == 4 ? 0.7f : 1f);
                    joint = Bone(side + "Hand" + finger + k, joint, s * offset.x, offset.y, offset.z);
                }
            }
            Transform foot = Bone(side + "Foot", Bone(side + "Leg", Bone(side + "UpLeg", hips, s * 0.1f, -0.05f, 0f), 0f, -0.43f, 0f), 0f, -0.42f, 0f);
            Bone(side + "ToeBase", foot, 0f, -0.07f, 0.13f);
            if (s > 0)
            {
                // The sword socket sits in the closed fist; an item's attach +Y (its blade) points where the thumb does.
                GameObject socket = PrefabKit.Node("RightHand_Attach", hand, new Vector3(0.07f, -0.02f, 0f));
                socket.transform.localRotation = Quaternion.FromToRotation(Vector3.up, Vector3.forward);
                equipment.m_rightHand = socket.transform;
            }
        }

        GameObject bodyObject = PrefabKit.Node("body", visual.transform);
        SkinnedMeshRenderer skinned = bodyObject.AddComponent<SkinnedMeshRenderer>();
        skinned.bones = bones.ToArray();
        skinned.rootBone = hips;
        skinned.sharedMaterial = skin;
        skinned.sharedMesh = BodyMesh(bodyObject.transform, bones);

        Animator animator = visual.AddComponent<Animator>();
        animator.runtimeAnimatorController = Controller();
        visual.AddComponent<CharacterAnimEvent>();
        return root;
    }

    // A box along each bone to each child (a small block for end bones), each weighted fully to its bone; bind poses
    // are taken in the rest pose.
    private static Mesh BodyMesh(Transform body, List<Transform> bones)
    {
        var builder = new PrefabKit.MeshBuilder();
        var bindposes = new Matrix4x4[bones.Count];
        for (int i = 0; i < bones.Count; i++)
        {
            Transform bone = bones[i];
            bindposes[i] = bone.worldToLocalMatrix * body.localToWorldMatrix;
            string name = bone.name;
            float thickness = name.Contains("Hand") && name != "LeftHand" && name != "RightHand" ? 0.016f
                : name.StartsWith("Spine") || name == "Hips" ? 0.24f : name.Contains("Leg") ? 0.12f : 0.08f;
            Vector3 from = body.InverseTransformPoint(bone.position);
            builder.Bone(i);
            bool leaf = true;
            foreach (Transform child in bone)
            {
                if (!bones.Contains(child)) continue;
                leaf = false;
                builder.Segment(from, body.InverseTransformPoint(child.position), thickness);
            }
            if (!leaf) continue;
            if (name == "Head") builder.Box(from + new Vector3(0f, 0.08f, 0.01f), new Vector3(0.18f, 0.18f, 0.2f), Quaternion.identity);
            else if (name.EndsWith("ToeBase")) builder.Segment(from, from + new Vector3(0f, 0f, 0.06f), 0.06f);
            else builder.Box(from, Vector3.one * thickness, Quaternion.identity);
        }
        Mesh mesh = builder.Build("body", true);
        mesh.bindposes = bindposes;
        return mesh;
    }

    private static RuntimeAnimatorController Controller()
    {
        // Unity's RuntimeAnimatorController has no AddState, AddTrigger, AddClip or defaultState.
        // These calls work only with this stub's controller.
        var c = new RuntimeAnimatorController();
        Pose idle = Stance(new Vector3(0.2f, -1f, 0.05f), new Vector3(0.15f, -0.6f, 0.8f), new Vector3(-0.2f, -1f, 0f), new Vector3(-0.15f, -0.9f, 0.3f));
        Pose breathe = Stance(new Vector3(0.22f, -1f, 0.08f), new Vector3(0.15f, -0.55f, 0.82f), new Vector3(-0.22f, -1f, 0.03f), new Vector3(-0.15f, -0.85f, 0.35f));
        c.AddState("IdleTweaked", Loop("IdleTweaked", 2f, idle, breathe), loop: true);
        c.defaultState = "IdleTweaked";
        Pose shield = Stance(new Vector3(0.25f, -1f, 0.2f), new Vector3(0.1f, -0.4f, 0.9f), new Vector3(-0.3f, -1f, 0.3f), new Vector3(0.3f, -0.2f, 0.9f));
        Pose shieldBreathe = Stance(new Vector3(0.27f, -1f, 0.22f), new Vector3(0.1f, -0.35f, 0.92f), new Vector3(-0.3f, -1f, 0.33f), new Vector3(0.3f, -0.15f, 0.9f));
        c.AddState("Sword And Shield Idle", Loop("Sword And Shield Idle", 2f, shield, shieldBreathe), loop: true);

        Vector3 blockArm = new Vector3(0.4f, -1f, 0.4f), blockFore = new Vector3(0.1f, 0.2f, 1f);
        Vector3 shieldArm = new Vector3(-0.3f, -0.9f, 0.5f), shieldFore = new Vector3(0.5f, 0.4f, 0.8f);
        Pose Block(Vector3 rightThigh, Vector3 leftThigh) => Stance(blockArm, blockFore, shieldArm, shieldFore,
            rightThigh, rightThigh + new Vector3(0f, 0f, -0.15f), leftThigh, leftThigh + new Vector3(0f, 0f, -0.15f), blade: new Vector3(-0.3f, 0.8f, 0.5f));
        Vector3 crouch = new Vector3(0f, -1f, 0.2f);
        c.AddState("Block idle", Loop("Block idle", 1f, Block(crouch, crouch), Block(crouch + new Vector3(0f, 0f, 0.05f), crouch + new Vector3(0f, 0f, 0.05f))), loop: true);
        foreach (var (name, swing) in new[] { ("Block Shield Walk FW", new Vector3(0f, 0f, 0.35f)), ("Block Shield Walk BW", new Vector3(0f, 0f, -0.35f)),
                     ("Block Shield Walk Strafe L", new Vector3(-0.3f, 0f, 0f)), ("Block Shield Walk Strafe R", new Vector3(0.3f, 0f, 0f)) })
            c.AddState(name, Loop(name, 1f, Block(crouch + swing, crouch - swing), Block(crouch - swing, crouch + swing)), loop: true);

        // A left jab with the fist closed; no state plays it, the plug-in samples its finger pose.
        AnimationClip punch = Clip("Punchstep 2", 1f, (0f, idle), (0.5f, Stance(idle, leftArm: new Vector3(-0.3f, -0.1f, 1f), leftForeArm: new Vector3(0f, 0f, 1f))), (1f, idle));
        foreach (var (joint, rotation) in LeftFist())
            foreach (float t in new[] { 0f, 0.5f, 1f }) punch.SetRotationKey(joint, t, rotation);
        c.AddClip(punch);

        // Attack clips: guard, wind-up, the strike at the "Hit" event, recovery to guard.
        Pose guard = Stance(new Vector3(0.3f, -1f, 0.35f), new Vector3(0.1f, -0.3f, 1f), new Vector3(-0.25f, -1f, 0f), new Vector3(-0.1f, -0.8f, 0.4f),
            blade: new Vector3(0f, 0.3f, 1f));
        Vector3 lead = new Vector3(0f, -1f, 0.4f), lagging = new Vector3(0f, -1f, -0.3f);
        AttackState(c, PrimaryAttack + "0", "Sword Combo 1", 0.9f, 0.36f, guard,
            Stance(new Vector3(0.5f, -0.6f, -0.2f), new Vector3(0.2f, 0f, 1f), new Vector3(-0.25f, -1f, 0f), new Vector3(-0.1f, -0.8f, 0.4f), chestTurn: -10f, blade: new Vector3(0.2f, 0.4f, 1f)),
            Stance(new Vector3(0.1f, 0.05f, 1f), new Vector3(0f, 0.05f, 1f), new Vector3(-0.4f, -0.6f, -0.3f), new Vector3(-0.3f, -0.4f, -0.2f), lead, lead, lagging, lagging, 10f, Vector3.forward));
        AttackState(c, PrimaryAttack + "1", "Sword Combo 2", 1.0f, 0.4f, guard,
            Stance(new Vector3(-0.2f, -0.3f, 0.6f), new Vector3(-0.5f, 0.2f, 0.6f), new Vector3(-0.25f, -1f, 0f), new Vector3(-0.1f, -0.8f, 0.4f), chestTurn: 15f, blade: new Vector3(0.3f, 0.5f, 1f)),
            Stance(new Vector3(-0.05f, 0.05f, 1f), new Vector3(-0.05f, 0.05f, 1f), new Vector3(-0.4f, -0.6f, -0.3f), new Vector3(-0.3f, -0.4f, -0.2f), lead, lead, lagging, lagging, -5f, Vector3.forward));
        AttackState(c, PrimaryAttack + "2", "Sword Combo 3", 1.1f, 0.5f, guard,
            Stance(new Vector3(0.4f, 0.8f, 0.2f), new Vector3(0.1f, 1f, 0.2f), new Vector3(-0.25f, -1f, 0.2f), new Vector3(-0.1f, -0.6f, 0.6f), chestTurn: -15f, blade: new Vector3(-0.3f, 1f, -0.3f)),
            Stance(new Vector3(-0.3f, -0.7f, 0.8f), new Vector3(-0.5f, -0.6f, 0.6f), new Vector3(-0.4f, -0.8f, -0.2f), new Vector3(-0.3f, -0.6f, -0.2f), lead, lead, lagging, lagging, 20f, new Vector3(-0.6f, -0.6f, 0.5f)));
        AnimationClip heavy = AttackState(c, SecondaryAttack, "Sword Secondary Lunge", 1.5f, 0.7f, guard,
            Stance(new Vector3(0.5f, -0.5f, -0.4f), new Vector3(0.3f, -0.2f, 0.9f), new Vector3(-0.3f, -0.8f, 0.4f), new Vector3(0f, -0.4f, 0.9f), chestTurn: -20f, blade: new Vector3(0f, 0.2f, 1f)),
            Stance(new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, 1f), new Vector3(-0.5f, -0.3f, -0.6f), new Vector3(-0.4f, -0.2f, -0.6f),
                new Vector3(0f, -0.8f, 0.6f), new Vector3(0f, -1f, 0f), new Vector3(0f, -0.8f, -0.5f), new Vector3(0f, -0.9f, -0.5f), 5f, Vector3.forward));
        heavy.AddEvent(new AnimationEvent { functionName = "Speed", time = 0.05f, floatParameter = 1f });
        return c;
    }

    private static AnimationClip AttackState(RuntimeAnimatorController c, string trigger, string name, float length, float hit, Pose guard, Pose windup, Pose strike)
    {
        AnimationClip clip = Clip(name, length, (0f, guard), (hit * 0.5f, windup), (hit, strike), (hit + (length - hit) * 0.3f, strike), (length, guard));
        clip.AddEvent(new AnimationEvent { functionName = "Hit", time = hit });
        c.AddState(name, clip, "attack");
        c.AddTrigger(trigger, name);
        return clip;
    }

    private static AnimationClip Loop(string name, float length, Pose a, Pose b) => Clip(name, length, (0f, a), (length * 0.5f, b), (length, a));

    private static AnimationClip Clip(string name, float length, params (float time, Pose pose)[] keys)
    {
        // This stub's clip takes the length it is given. In Unity, AnimationClip.length is
        // read-only and follows the keyed curves. SetRotationKey exists only in this stub; Unity
        // keys a clip's curves through SetCurve.
        var clip = new AnimationClip { name = name, length = length };
        foreach (var (time, pose) in keys)
            foreach (var (bone, rotation) in pose) clip.SetRotationKey(bone, time, rotation);
        return clip;
    }

    // Local rotations for the bones every state clip keys, from the directions (in the character's frame) the upper and
    // lower limb segments should point; legs default to straight down.
    private static Pose Stance(Vector3 rightArm, Vector3 rightForeArm, Vector3 leftArm, Vector3 leftForeArm,
        Vector3 rightThigh = default, Vector3 rightShin = default, Vector3 leftThigh = default, Vector3 leftShin = default, float chestTurn = 0f,
        Vector3 blade = default)
    {
        var pose = new Pose();
        Limb(pose, "RightArm", "RightForeArm", Vector3.right, rightArm, rightForeArm);
        Limb(pose, "LeftArm", "LeftForeArm", Vector3.left, leftArm, leftForeArm);
        Limb(pose, "RightUpLeg", "RightLeg", Vector3.down, rightThigh, rightShin);
        Limb(pose, "LeftUpLeg", "LeftLeg", Vector3.down, leftThigh, leftShin);
        Quaternion chest = pose["Spine1"] = Quaternion.AngleAxis(chestTurn, Vector3.up);
        foreach (string bone in new[] { "LeftHand", "RightFoot", "LeftFoot" }) pose[bone] = Quaternion.identity;
        // The wrist turns the held blade (the hand's +Z at rest) toward the given direction.
        Quaternion forearm = chest * pose["RightArm"] * pose["RightForeArm"];
        pose["RightHand"] = blade == Vector3.zero ? Quaternion.identity
            : Quaternion.FromToRotation(Vector3.forward, Quaternion.Inverse(forearm) * blade.normalized);
        return pose;
    }

    private static Pose Stance(Pose from, Vector3 leftArm, Vector3 leftForeArm)
    {
        var pose = new Pose(from);
        Limb(pose, "LeftArm", "LeftForeArm", Vector3.left, leftArm, leftForeArm);
        return pose;
    }

    private static void Limb(Pose pose, string upper, string lower, Vector3 rest, Vector3 upperDirection, Vector3 lowerDirection)
    {
        if (upperDirection == Vector3.zero) upperDirection = rest;
        if (lowerDirection == Vector3.zero) lowerDirection = upperDirection;
        Quaternion u = Quaternion.FromToRotation(rest, upperDirection.normalized);
        pose[upper] = u;
        pose[lower] = Quaternion.FromToRotation(rest, Quaternion.Inverse(u) * lowerDirection.normalized);
    }

    // Each left finger joint 1..3 turned about the axis that carries the finger toward the palm (palm faces -Y at rest).
    private static IEnumerable<(string, Quaternion)> LeftFist()
    {
        foreach (string finger in Fingers)
        {
            Vector3 along = finger == "Thumb" ? new Vector3(-0.015f, 0f, 0.025f) : Vector3.left;
            Vector3 axis = Vector3.Cross(along.normalized, Vector3.down).normalized;
            float[] angles = finger == "Thumb" ? new[] { 40f, 50f, 35f } : new[] { 80f, 95f, 60f };
            for (int k = 1; k <= 3; k++) yield return ("LeftHand" + finger + k, Quaternion.AngleAxis(angles[k - 1], axis));
        }
    }
}
