/*
 * Smoke-tests the runtime guard pose of RapierAnimation and exports sampled body shapes. Check
 * clones the player's animator under an inactive host far from the origin, strips its scripts,
 * writes its clip names beside the export, then attaches RapierAnimation and drives its private
 * fields and methods through reflection. For each of fifteen clip samples it restores the native
 * pose, applies the guard arms, and throws if leg or pelvis data changed or fist joints drifted.
 * It then skins the body meshes on the CPU and records host-relative bone positions. WriteExport
 * serializes all samples as JSON, and a final Restore must leave nothing saved before the PASS
 * line is appended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AlternatingRapier
{
    internal static class GuardPoseSmoke
    {
        /// <summary>
        /// One exported sample; name combines clip and sample fraction, positions are relative to
        /// the host, and wrist holds the left hand's position.
        /// </summary>
        [Serializable]
        internal class PoseView
        {
            public string name;
            public Vector3 hip, wrist, rightFoot, leftFoot, rightHand;
            public MeshView[] meshes;
        }

        /// <summary>
        /// One skinned body mesh in host-local space, with the shared mesh's triangle index list
        /// unchanged.
        /// </summary>
        [Serializable]
        internal class MeshView
        {
            public string name;
            public Vector3[] vertices;
            public int[] triangles;
        }

        /// <summary>
        /// Throws on the first failed check, so PASS is appended only when all samples pass; the
        /// clip list is written first and remains after a failure.
        /// </summary>
        internal static void Check(StringBuilder report, string exportPath)
        {
            var playerPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Player");
            var source = playerPrefab.GetComponentInChildren<Animator>(true);
            var host = new GameObject("Inactive guard pose fixture");
            host.SetActive(false);
            // Because the host is inactive, Unity does not call Awake on the Humanoid and
            // RapierAnimation added to it, so only this test drives them.
            host.transform.position = new Vector3(20000f, 20000f, 20000f);
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The 0.1-thick cube centred 0.05 below the host has its top face level with the host;
            // it is not parented to host, so it is destroyed separately.
            floor.transform.position = host.transform.position - Vector3.up * .05f;
            floor.transform.localScale = new Vector3(10f, .1f, 10f);
            // Pushes the floor's new transform to physics at once, so queries made before the next
            // simulation step see it.
            Physics.SyncTransforms();
            try
            {
                var root = Object.Instantiate(source.gameObject, host.transform, false);
                // Puts the clone at the same offset and rotation from the host as the animator has
                // from the player prefab root.
                root.transform.localPosition = playerPrefab.transform.InverseTransformPoint(source.transform.position);
                root.transform.localRotation = Quaternion.Inverse(playerPrefab.transform.rotation) * source.transform.rotation;
                // The Animator and renderers are not MonoBehaviours and survive, so only this test
                // moves the bones.
                foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(behaviour);
                var animator = root.GetComponent<Animator>();
                // ChangeExtension turns e.g. poses.json into poses.clips.txt; names are
                // de-duplicated and sorted.
                File.WriteAllLines(Path.ChangeExtension(exportPath, "clips.txt"),
                    animator.runtimeAnimatorController.animationClips.Select(c => c.name).Distinct().OrderBy(n => n));
                var character = host.AddComponent<Humanoid>();
                var animation = host.AddComponent<RapierAnimation>();
                Field("character").SetValue(animation, character); Field("animator").SetValue(animation, animator);
                // Block idle is sampled before FindBones and PrepareGuardHandAxes run, so they see
                // that pose.
                animator.runtimeAnimatorController.animationClips.First(c => c.name == "Block idle").SampleAnimation(root, .25f);
                Call(animation, "FindBones");
                Require((bool)Call(animation, "PrepareGuardHandAxes"), "Guard hand axes unavailable");
                var attach = root.GetComponentsInChildren<Transform>(true).First(t => t.name == "RightHand_Attach");
                var attachment = Object.Instantiate(ItemManager.Instance.GetItem("Rapier_AuroraNeedle").ItemPrefab.transform.Find("attach").gameObject, attach, false);
                var weapon = attachment.GetComponent<RapierVisual>();
                Field("weapon").SetValue(animation, weapon);
                var grip = (Transform)Field("rightHand").GetValue(animation);
                var rig = (ArmRig)Field("rightRig").GetValue(animation);
                // Aligns the rapier with the same rig values RapierAnimation prepared.
                weapon.AlignGrip(grip, Quaternion.Inverse(rig.WristRest) * rig.LowerAxis);
                var poses = new List<PoseView>();
                // Native lower-body bones; position and rotation are checked strictly.
                var nativeLegBones = new Transform[] { (Transform)Field("hips").GetValue(animation) }
                    .Concat(((Transform)Field("rightThigh").GetValue(animation)).GetComponentsInChildren<Transform>(true))
                    .Concat(((Transform)Field("leftThigh").GetValue(animation)).GetComponentsInChildren<Transform>(true))
                    .ToArray();
                // Five clips at 15%, 50% and 85% of their length give the fifteen samples named in
                // the PASS line.
                foreach (var clipName in new[] { "Block idle", "Block Shield Walk FW", "Block Shield Walk BW", "Block Shield Walk Strafe L", "Block Shield Walk Strafe R" })
                    foreach (var sample in new[] { .15f, .5f, .85f })
                {
                    Call(animation, "Restore"); // restore native every sample
                    var clip = animator.runtimeAnimatorController.animationClips.First(c => c.name == clipName);
                    clip.SampleAnimation(root, clip.length * sample);
                    // The leg list holds hips, each thigh and everything under them; snapshots are
                    // taken before ApplyGuardArms, and Equals compares components exactly, so even
                    // a rounding change fails.
                    var nativeLocalPositions = nativeLegBones.Select(b => b.localPosition).ToArray();
                    var nativeLocalRotations = nativeLegBones.Select(b => b.localRotation).ToArray();
                    Call(animation, "ApplyGuardArms", 1f, 1f);
                    var rightFootBone = (Transform)Field("rightFoot").GetValue(animation);
                    var leftFootBone = (Transform)Field("leftFoot").GetValue(animation);
                    for (int i = 0; i < nativeLegBones.Length; i++)
                        Require(nativeLegBones[i].localPosition.Equals(nativeLocalPositions[i]) && nativeLegBones[i].localRotation.Equals(nativeLocalRotations[i]),
                            "Guard changed native lower-body animation: " + clipName + " / " + nativeLegBones[i].name);
                    Require(!(bool)Field("pelvisSaved").GetValue(animation), "Guard changed native pelvis height");

                    // Exactly 15 fist joints are required, each within 0.05 degrees of its Closed
                    // rotation after the guard is applied.
                    var fist = (List<GuardFingerPose>)Field("guardFist").GetValue(animation); Require(fist.Count == 15, "Missing fist joints");
                    foreach (var item in fist) Require(Quaternion.Angle(item.Bone.localRotation, item.Closed) < .05f, "Finger pose overwritten");
                    // If no renderer named body has a mesh, the test fails instead of exporting
                    // empty meshes.
                    var bodies = root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(s => s.name == "body" && s.sharedMesh).ToArray();
                    Require(bodies.Length != 0, "Native body mesh not found");
                    // Skinned vertices are exported relative to the fixture host.
                    var meshes = bodies.Select(s => { var mesh = s.sharedMesh; var vertices = mesh.vertices; var weights = mesh.boneWeights;
                        // Each bone's matrix is its current localToWorld times the bind pose at
                        // the same index, mapping mesh space into world space for that bone.
                        var binds = mesh.bindposes; var matrices = s.bones.Select((b, bindIndex) => b.localToWorldMatrix * binds[bindIndex]).ToArray();
                        var local = new Vector3[vertices.Length];
                        for (int vi = 0; vi < vertices.Length; vi++) { var weight = weights[vi]; var vertex = vertices[vi];
                            // Blends the four bone transforms by weight; weights 0.75 and 0.25
                            // place the vertex three quarters of the way toward the first bone's
                            // result.
                            var world = matrices[weight.boneIndex0].MultiplyPoint3x4(vertex) * weight.weight0 +
                                matrices[weight.boneIndex1].MultiplyPoint3x4(vertex) * weight.weight1 +
                                matrices[weight.boneIndex2].MultiplyPoint3x4(vertex) * weight.weight2 +
                                matrices[weight.boneIndex3].MultiplyPoint3x4(vertex) * weight.weight3;
                            local[vi] = host.transform.InverseTransformPoint(world); }
                        return new MeshView { name = s.name, vertices = local, triangles = mesh.triangles }; }).ToArray();
                    // Names look like "Block idle-0.15"; the invariant culture keeps the decimal
                    // point a dot.
                    poses.Add(new PoseView { name = clipName + "-" + sample.ToString("F2", CultureInfo.InvariantCulture),
                        hip = host.transform.InverseTransformPoint(((Transform)Field("hips").GetValue(animation)).position),
                        wrist = host.transform.InverseTransformPoint(((Transform)Field("leftHand").GetValue(animation)).position),
                        rightFoot = host.transform.InverseTransformPoint(rightFootBone.position),
                        leftFoot = host.transform.InverseTransformPoint(leftFootBone.position),
                        rightHand = host.transform.InverseTransformPoint(grip.position), meshes = meshes });
                }
                // The export is written before the restore check, so it exists even if that check
                // fails.
                WriteExport(exportPath, poses.ToArray());
                Call(animation, "Restore");
                Require(((Dictionary<Transform, Quaternion>)Field("saved").GetValue(animation)).Count == 0, "Guard pose did not restore");
                report.AppendLine("PASS runtime blocking pose: 15 closed finger joints; native pelvis and leg transforms preserved across 15 idle/forward/backward/strafe samples; saved pose restores");
            }
            finally { Object.DestroyImmediate(host); Object.DestroyImmediate(floor); }
        }

        /// <summary>
        /// AccessTools looks up RapierAnimation's non-public members by name; Call passes arguments
        /// as an object array, so ApplyGuardArms receives boxed floats.
        /// </summary>
        private static FieldInfo Field(string name) => AccessTools.Field(typeof(RapierAnimation), name);
        private static object Call(RapierAnimation target, string name, params object[] arguments) => AccessTools.Method(typeof(RapierAnimation), name).Invoke(target, arguments);
        private static void Require(bool valid, string message) { if (!valid) throw new Exception(message); }

        /// <summary>
        /// Builds {"poses":[{name, hip, wrist, rightFoot, leftFoot, rightHand, meshes:[{name,
        /// vertices, triangles}]}]} by hand, writing a comma before every array element but the
        /// first.
        /// </summary>
        private static void WriteExport(string path, PoseView[] poses)
        {
            var text = new StringBuilder("{\"poses\":[");
            for (int pi = 0; pi < poses.Length; pi++)
            {
                if (pi > 0) text.Append(',');
                var pose = poses[pi];
                text.Append("{\"name\":\"").Append(pose.name).Append("\",\"hip\":"); Vector(text, pose.hip);
                text.Append(",\"wrist\":"); Vector(text, pose.wrist);
                text.Append(",\"rightFoot\":"); Vector(text, pose.rightFoot);
                text.Append(",\"leftFoot\":"); Vector(text, pose.leftFoot);
                text.Append(",\"rightHand\":"); Vector(text, pose.rightHand);
                text.Append(",\"meshes\":[");
                for (int mi = 0; mi < pose.meshes.Length; mi++)
                {
                    if (mi > 0) text.Append(',');
                    var mesh = pose.meshes[mi];
                    text.Append("{\"name\":\"").Append(mesh.name).Append("\",\"vertices\":[");
                    for (int vi = 0; vi < mesh.vertices.Length; vi++) { if (vi > 0) text.Append(','); Vector(text, mesh.vertices[vi]); }
                    text.Append("],\"triangles\":[");
                    for (int ti = 0; ti < mesh.triangles.Length; ti++) { if (ti > 0) text.Append(','); text.Append(mesh.triangles[ti]); }
                    text.Append("]}");
                }
                text.Append("]}");
            }
            // The final ]} closes the poses array and the outer object.
            File.WriteAllText(path, text.Append("]}").ToString());
        }

        /// <summary>
        /// Writes [x,y,z] with "R" formatting in the invariant culture, so (0.5, 1, -2) becomes
        /// [0.5,1,-2] in any locale, at full precision.
        /// </summary>
        private static void Vector(StringBuilder text, Vector3 value)
        {
            var invariant = CultureInfo.InvariantCulture;
            text.Append('[').Append(value.x.ToString("R", invariant)).Append(',')
                .Append(value.y.ToString("R", invariant)).Append(',').Append(value.z.ToString("R", invariant)).Append(']');
        }
    }
}
