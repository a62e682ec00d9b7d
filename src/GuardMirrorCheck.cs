/*
 * Writes a text report on where each rapier's guard sits around the right hand in a few idle
 * poses. Run reads the player prefab's idle clips and right-hand socket path, then clones the
 * animated rig into an inactive sandbox. For each pose it samples a clip, attaches each rapier's
 * "attach" object to the cloned socket and aligns its grip. It then averages the guard vertices
 * around the grip, once as modelled and once with local z negated, and projects both means onto a
 * right-pointing axis. The sandbox is destroyed in a finally block, and the report file is written
 * only if every step succeeds.
 */
using System.IO;
using System.Text;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace AlternatingRapier
{
    internal static class GuardMirrorCheck
    {
        /// <summary>
        /// Any missing clip or bone name makes First throw, which leaves the report file unwritten.
        /// </summary>
        internal static void Run(string file)
        {
            var report = new StringBuilder();
            var playerPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Player");
            var visEquipment = playerPrefab.GetComponentInChildren<VisEquipment>(true);
            var source = playerPrefab.GetComponentInChildren<Animator>(true);
            // Names are matched case-insensitively; Distinct drops clips the controller lists more
            // than once.
            var nativeClips = source.runtimeAnimatorController.animationClips
                .Where(c => c.name.ToLowerInvariant().Contains("idle")).Distinct().ToArray();
            report.AppendLine("Native idle clips: " + string.Join(", ", nativeClips.Select(c => c.name)));
            // The path is relative to the animator's transform, so Find on the clone reaches the
            // matching socket.
            var socketPath = PathFrom(visEquipment.m_rightHand, source.transform);
            report.AppendLine("Right-hand socket: " + socketPath);

            var sandbox = new GameObject("Inactive mirror inspection"); sandbox.SetActive(false);
            try
            {
                var root = Object.Instantiate(source.gameObject, sandbox.transform, false);
                root.transform.localPosition = Vector3.zero; root.transform.localRotation = Quaternion.identity;
                var socket = root.transform.Find(socketPath);
                var all = root.GetComponentsInChildren<Transform>(true);
                var hand = all.First(t => t.name == "RightHand");
                var upperArm = all.First(t => t.name == "RightArm");
                var leftUpperArm = all.First(t => t.name == "LeftArm");
                var forearm = all.First(t => t.name == "RightForeArm");
                var rig = ArmRig.Read(root.GetComponent<Animator>(), upperArm, forearm, hand, sandbox.transform);
                string[] poses = { "IdleTweaked", "Sword And Shield Idle", "Fencing guard" };
                foreach (var pose in poses)
                {
                    // Fencing guard reuses the IdleTweaked sample at 0.5 seconds and differs only
                    // in the hand rotation and right axis set below.
                    nativeClips.First(c => c.name == (pose == "Fencing guard" ? "IdleTweaked" : pose)).SampleAnimation(root, 0.5f);
                    var handRotation = hand.rotation;
                    var structuralRight = (upperArm.position - leftUpperArm.position).normalized;
                    if (pose == "Fencing guard")
                        structuralRight = Vector3.right;
                    report.AppendLine("POSE " + pose);
                    report.AppendLine("Anatomical right=" + structuralRight.ToString("F5"));
                    foreach (var item in new[] { "Rapier_AuroraNeedle", "Rapier_GoldenRune" })
                    {
                        // Restore the sampled hand rotation for each item, because the fencing
                        // branch overwrites hand.rotation and the next rapier would otherwise
                        // start from it.
                        hand.rotation = handRotation;
                        var attachment = Object.Instantiate(ItemManager.Instance.GetItem(item).ItemPrefab.transform.Find("attach").gameObject, socket, false).transform;
                        attachment.localPosition = Vector3.zero; attachment.localRotation = Quaternion.identity;
                        attachment.GetComponent<RapierVisual>().AlignGrip(hand, Quaternion.Inverse(rig.WristRest) * rig.LowerAxis);
                        var model = attachment.Find("RapierMesh");
                        if (pose == "Fencing guard")
                        {
                            // Fallback target: index toward pinky, then grip wrist to middle finger.
                            var index = all.First(t => t.name == "RightHandIndex1");
                            var pinky = all.First(t => t.name == "RightHandPinky1");
                            var middle = all.First(t => t.name == "RightHandMiddle1");
                            var primary = (pinky.position - index.position).normalized;
                            var tangent = (middle.position - hand.position).normalized;
                            var secondary = Vector3.Cross(primary, tangent).normalized;
                            var localTarget = hand.InverseTransformDirection(secondary);
                            var currentTip = hand.InverseTransformDirection(model.TransformDirection(Vector3.up));
                            // The hand-local frame with forward on the blade tip (mesh up) and up
                            // on the finger target is inverted and replaced by one facing (0,
                            // 0.16, 1) normalized, about 9 degrees above +Z, with up along world
                            // -X; the tip then points that way and the finger direction lies along
                            // -X.
                            hand.rotation = Quaternion.LookRotation(new Vector3(0f, .16f, 1f).normalized, -Vector3.right) *
                                Quaternion.Inverse(Quaternion.LookRotation(currentTip, Vector3.ProjectOnPlane(localTarget, currentTip)));
                        }
                        report.AppendLine("Model X=" + model.TransformDirection(Vector3.right).ToString("F4") +
                            " lateral Z=" + model.TransformDirection(Vector3.forward).ToString("F4"));
                        // Mean of the guard vertices away from the blade axis, with and without mirroring.
                        Vector3 before = Vector3.zero, mirrored = Vector3.zero; int count = 0;
                        foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
                            foreach (var vertex in filter.sharedMesh.vertices)
                            {
                                var local = model.InverseTransformPoint(filter.transform.TransformPoint(vertex));
                                // Keeps vertices from 0.085 below to 0.035 above the grip along
                                // the blade and at least 0.035 off it in x.
                                if (local.y < -.085f || local.y > .035f || Mathf.Abs(local.x) < .035f) continue;
                                // TransformVector applies the model's rotation and scale but not
                                // its position, so the sums are offsets from the grip; mirrored
                                // takes vertices as modelled, before takes them with z negated.
                                mirrored += model.TransformVector(local);
                                var reflected = local; reflected.z = -reflected.z;
                                before += model.TransformVector(reflected);
                                count++;
                            }
                        if (count == 0) throw new System.Exception("No guard vertices sampled for " + item);
                        report.AppendLine(item + " guard mean from grip before=" + (before / count).ToString("F5") + " mirrored=" + (mirrored / count).ToString("F5") + " count=" + count);
                        // A positive dot product puts the mean on the right side.
                        report.AppendLine("Outward component before=" + Vector3.Dot(before / count, structuralRight).ToString("F5") +
                            " mirrored=" + Vector3.Dot(mirrored / count, structuralRight).ToString("F5"));
                        Object.DestroyImmediate(attachment.gameObject);
                    }
                }
            }
            finally { Object.DestroyImmediate(sandbox); }
            File.WriteAllText(file, report.ToString());
        }

        /// <summary>
        /// Builds the slash path below root, e.g. root→Armature→Hand→Socket gives
        /// "Armature/Hand/Socket"; throws if no ancestor is root.
        /// </summary>
        private static string PathFrom(Transform node, Transform root)
        {
            var path = node.name;
            while (node.parent != root)
            {
                node = node.parent;
                if (!node) throw new System.Exception("Socket not inside visual rig");
                path = node.name + "/" + path;
            }
            return path;
        }
    }
}
