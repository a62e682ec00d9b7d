/*
 * Runs an installed-mod self-test when RAPIER_SMOKE_REPORT is set, and does nothing otherwise. It
 * first checks the left-hand finger calibration on the player prefab. Then, for each catalog
 * rapier, it checks registration, recipe, model, icon, drop physics and special parts, followed by
 * the heavy-attack and guard-pose checks. Each check runs inside its own try, so a failure writes
 * a FAIL line, clears the overall pass flag and lets the remaining checks run. The text report is
 * written to the given path, a PNG preview is rendered offscreen when a graphics device exists,
 * the report is logged and the application quits. Optional flags add side reports whose paths swap
 * the report path's extension, including a reflective dump of the native Mistwalker prefab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlternatingRapier
{
    // Headless installed-mod proof.  Set RAPIER_SMOKE_REPORT to a .txt path to write the report.
    internal static class LineupSmoke
    {
        internal static void Run()
        {
            // The report path is the only switch for the whole run; every side file below is
            // derived from it with Path.ChangeExtension, so "out/smoke.txt" yields names such as
            // "out/smoke.png" and "out/smoke.mistwalker.txt".
            string reportPath = Environment.GetEnvironmentVariable("RAPIER_SMOKE_REPORT");
            if (string.IsNullOrEmpty(reportPath)) return;
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RAPIER_MIST_INSPECT")))
                MistwalkerInspection.Run(Path.ChangeExtension(reportPath, "mistwalker.txt"));
            StringBuilder report = new StringBuilder();
            bool pass = true;
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RAPIER_MIRROR_CHECK")))
                GuardMirrorCheck.Run(Path.ChangeExtension(reportPath, "handedness.txt"));

            // The hip-fist check reads finger rotations from the player's own animator, so it can
            // only pass once the player prefab is in Jotunn's prefab cache.
            try
            {
                Animator animator = PrefabManager.Cache.GetPrefab<GameObject>("Player").GetComponentInChildren<Animator>(true);
                Transform leftHand = null;
                // The search keeps the last matching joint because the loop has no break.
                // Underscores are stripped before a case-insensitive suffix test, so both
                // "Left_Hand" and "lefthand" match.
                foreach (Transform joint in animator.GetComponentsInChildren<Transform>(true))
                    if (joint.name.Replace("_", "").EndsWith("LeftHand", StringComparison.OrdinalIgnoreCase)) leftHand = joint;
                if (!leftHand) throw new Exception("Left hand not found on player prefab");
                List<GuardFingerPose> hipFist = GuardFingerPose.Read(animator, leftHand);
                // Exactly fifteen finger poses are required, and each is checked for a NaN w
                // component, which would mark a rotation that was never filled in.
                if (hipFist.Count != 15) throw new Exception("Expected 15 calibrated finger joints, got " + hipFist.Count);
                foreach (GuardFingerPose pose in hipFist)
                    if (float.IsNaN(pose.Closed.w)) throw new Exception("Invalid finger rotation");
                report.AppendLine("PASS hip fist: all 15 finger joints calibrated from the native closed-fist animation");
            }
            catch (Exception ex) { pass = false; report.AppendLine("FAIL hip fist: " + ex); }

            foreach (RapierDefinition d in RapierCatalog.All)
            {
                try
                {
                    // A failure at any step jumps to the per-rapier catch, so later checks for the
                    // same rapier are skipped, but the other rapiers are still tested.
                    GameObject p = ItemManager.Instance.GetItem(d.Id).ItemPrefab;
                    ItemDrop.ItemData.SharedData shared = p.GetComponent<ItemDrop>().m_itemData.m_shared;
                    if (!ObjectDB.instance.GetItemPrefab(d.Id)) throw new Exception("Missing from ObjectDB");
                    Recipe r = ItemManager.Instance.GetItem(d.Id).Recipe.Recipe;
                    if (!r || !r.m_enabled) throw new Exception("Recipe missing or disabled");
                    // Both the model check here and the wood-material and preview steps look up
                    // the same child path, "attach/RapierMesh", under the item prefab.
                    if (!p.transform.Find("attach/RapierMesh")) throw new Exception("No model");
                    if (d.Id == "Rapier_Wood")
                    {
                        Material wood = p.transform.Find("attach/RapierMesh").GetComponentInChildren<MeshRenderer>().sharedMaterial;
                        // Only the wooden rapier has its material checked. The name must contain
                        // "WoodenWeapons", which shows it reuses the game's own wood material.
                        if (!wood.name.Contains("WoodenWeapons")) throw new Exception("Wrong wood material: " + wood.name);
                        report.AppendLine("PASS native wood material: " + wood.name);
                    }
                    // The icon array must hold exactly one non-null sprite; an empty array or a
                    // second icon both fail.
                    if (shared.m_icons.Length != 1 || !shared.m_icons[0]) throw new Exception("No icon");
                    if (!p.GetComponent<Rigidbody>()) throw new Exception("No drop body");
                    if (!p.GetComponent<CapsuleCollider>()) throw new Exception("No drop collider");
                    // The crafting station and every recipe ingredient are resolved by prefab name
                    // in the cache, so a misspelt name fails here rather than at crafting time.
                    if (!PrefabManager.Cache.GetPrefab<GameObject>(d.Station)) throw new Exception("Unknown station " + d.Station);
                    foreach (RequirementConfig requirement in d.Recipe)
                        if (!PrefabManager.Cache.GetPrefab<GameObject>(requirement.Item)) throw new Exception("Unknown ingredient " + requirement.Item);
                    // A non-null BalancePrefab marks the rapiers that take their balance from a
                    // native weapon; only these get the strict Black Forge recipe and damage
                    // checks.
                    if (d.BalancePrefab != null)
                    {
                        r.FixReferences();
                        CraftingStation blackForge = PrefabManager.Cache.GetPrefab<GameObject>("blackforge").GetComponentInChildren<CraftingStation>(true);
                        // The station is matched by its m_name rather than by object identity, so
                        // any CraftingStation carrying the black forge's name passes.
                        if (r.m_minStationLevel != 4 || !r.m_craftingStation || r.m_craftingStation.m_name != blackForge.m_name)
                            throw new Exception("Deep North recipe must require Black Forge 4; got " + r.m_minStationLevel + " / " + r.m_craftingStation);
                        if (r.m_noCraftOnlyUpgrade || r.m_requireOnlyOneIngredient || r.m_amount != 1)
                            throw new Exception("Deep North recipe must craft one item using all ingredients");
                        // Only Rapier_AuroraNeedle uses OrbFrostFire; every other balanced rapier
                        // is expected to use OrbThunderBlood.
                        string orb = d.Id == "Rapier_AuroraNeedle" ? "OrbFrostFire" : "OrbThunderBlood";
                        // Each array holds the amount at qualities 1 to 4 in order, read back
                        // below through index q - 1. For example, Gold at quality 3 must cost 20.
                        Dictionary<string, int[]> expected = new Dictionary<string, int[]> {
                            {"SwordGold", new int[] {1,0,0,0}},{"Gold", new int[] {20,10,20,40}},{orb, new int[] {1,1,2,4}}};
                        if (r.m_resources.Length != 3) throw new Exception("Expected exactly three ingredients");
                        foreach (Piece.Requirement requirement in r.m_resources)
                        {
                            string name = requirement.m_resItem.gameObject.name;
                            if (!expected.ContainsKey(name)) throw new Exception("Unexpected ingredient " + name);
                            for (int q = 1; q <= 4; ++q)
                                if (requirement.GetAmount(q) != expected[name][q - 1]) throw new Exception("Wrong cost for " + name + " at quality " + q + ": " + requirement.GetAmount(q));
                            // Each ingredient's key is removed once it matches. A duplicate entry
                            // then fails as unexpected, and any key still left after the loop is
                            // reported as missing.
                            expected.Remove(name);
                        }
                        if (expected.Count != 0) throw new Exception("Missing recipe ingredient");
                        ItemDrop.ItemData.SharedData vanilla = PrefabManager.Cache.GetPrefab<GameObject>(d.BalancePrefab).GetComponent<ItemDrop>().m_itemData.m_shared;
                        // The native weapon must deal some slash damage, while the rapier must
                        // deal none. Their total damage must match within 0.01, so the damage is
                        // moved to other types without changing the total.
                        if (vanilla.m_damages.m_slash <= 0f || shared.m_damages.m_slash != 0f || Mathf.Abs(shared.m_damages.GetTotalDamage() - vanilla.m_damages.GetTotalDamage()) > 0.01f) throw new Exception("Native balance / rapier damage conversion mismatch");
                        report.AppendLine("PASS " + d.Id + " recipe: Black Forge 4; SwordGold 1/0/0/0; Gold 20/10/20/40; " + orb + " 1/1/2/4 (qualities 1-4)");
                    }
                    if (d.Id == "Rapier_Plains")
                    {
                        bool found = false;
                        // The search covers inactive children too and looks for an exact
                        // "NeedleBlade" name anywhere in the hierarchy.
                        foreach (Transform t in p.GetComponentsInChildren<Transform>(true)) if (t.name == "NeedleBlade") found = true;
                        if (!found) throw new Exception("Native needle not fitted");
                    }
                    // Veilneedle is checked by its own routine. Every other rapier must carry no
                    // Demister anywhere below it, including inactive children.
                    if (d.Id == "Rapier_Veilneedle") VeilneedleMistSmoke.Check(p, report);
                    else if (p.GetComponentsInChildren<Demister>(true).Length != 0)
                        throw new Exception("Fog clearing leaked onto another weapon");
                    // The pass line records total damage and the number of mesh filters under the
                    // model, for comparison between runs.
                    report.AppendLine("PASS " + d.Id + " damage=" + shared.m_damages.GetTotalDamage() + " meshes=" + p.transform.Find("attach/RapierMesh").GetComponentsInChildren<MeshFilter>().Length);
                }
                catch (Exception e) { pass = false; report.AppendLine("FAIL " + d.Id + " " + e); }
            }

            try { HeavyAttackSmoke.Check(report); }
            catch (Exception e) { pass = false; report.AppendLine("FAIL heavy attack: " + e); }

            try { GuardPoseSmoke.Check(report, Path.ChangeExtension(reportPath, "guard-pose.json")); }
            catch (Exception e) { pass = false; report.AppendLine("FAIL guard pose: " + e); }

            // The final line gives the catalog size only when every check passed; any single FAIL
            // turns it into "FAILED".
            report.AppendLine(pass ? "ALL " + RapierCatalog.All.Length + " PASS" : "FAILED");
            File.WriteAllText(reportPath, report.ToString());
            // The preview is skipped under a null graphics device, as in a run without graphics,
            // where nothing could be rendered.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) RenderPreview(Path.ChangeExtension(reportPath, "png"));
            Plugin.LogInfo(report.ToString());
            // Quitting right after the report lets an external script launch the game, wait for it
            // to exit and then read the files.
            Application.Quit();
        }

        /// <summary>
        /// Builds a throwaway scene on layer 31, renders it once into a 1600 by 1600 texture, saves
        /// it as PNG and destroys everything it created. RAPIER_PREVIEW_FOCUS limits the scene to
        /// one rapier and adds studio lighting and a material dump. RAPIER_PREVIEW_MIST widens the
        /// frame and pre-runs particles.
        /// </summary>
        private static void RenderPreview(string path)
        {
            GameObject root = new GameObject("Rapier test display");
            string focus = Environment.GetEnvironmentVariable("RAPIER_PREVIEW_FOCUS");
            bool single = !string.IsNullOrEmpty(focus);
            bool mist = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RAPIER_PREVIEW_MIST"));
            // The grid uses two rows. For example, 7 rapiers give (7 + 1) / 2 = 4 columns.
            int columns = (RapierCatalog.All.Length + 1) / 2;
            int placed = 0;
            foreach (RapierDefinition d in RapierCatalog.All)
            {
                if (single && d.Id != focus) continue;
                // Only the model child is cloned, not the whole item, so no drop physics or item
                // scripts come along into the preview.
                Transform model = UnityEngine.Object.Instantiate(ItemManager.Instance.GetItem(d.Id).ItemPrefab.transform.Find("attach/RapierMesh").gameObject, root.transform).transform;
                // Columns are centred on x = 0, 0.55 apart, and rows step down by 1.45. With 4
                // columns, the sixth model (placed = 5) lands at ((1 - 1.5) × 0.55, -1.45) =
                // (-0.275, -1.45).
                model.localPosition = single ? Vector3.zero : new Vector3((placed % columns - (columns - 1) * .5f) * .55f, placed / columns * -1.45f, 0f);
                model.localRotation = Quaternion.Euler(0f, 25f, 0f);
                model.localScale = Vector3.one;
                model.gameObject.SetActive(true);
                // int.MinValue has only bit 31 set, so moving every clone to layer 31 makes the
                // camera and the studio lights below see these models and nothing else in the
                // scene.
                foreach (Transform t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 31;
                ++placed;
            }
            Camera camera = new GameObject("Rapier test camera").AddComponent<Camera>();
            camera.transform.position = new Vector3(0f, mist ? 0.5f : single ? 0.025f : -.15f, -6f);
            camera.transform.rotation = Quaternion.identity;
            camera.orthographic = true;
            // A full grid is framed at half-height max(1.6, columns × 0.3). With 4 columns, 1.2 is
            // raised to 1.6. Focus mode zooms to 0.235 and mist mode to 0.8.
            camera.orthographicSize = mist ? .8f : single ? .235f : Mathf.Max(1.6f, columns * .3f);
            camera.cullingMask = int.MinValue;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.07f, .09f, .11f);
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.55f, 0.55f, 0.55f);
            Cubemap studio = null;
            if (single)
            {
                // In focus mode, every existing light is switched off, so only the two studio
                // lights below affect the model.
                Light[] existing = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
                for (int i = 0; i < existing.Length; ++i) existing[i].enabled = false;
                studio = new Cubemap(32, TextureFormat.RGBAHalf, true);
                for (int face = 0; face < 6; ++face)
                {
                    Color[] pixels = new Color[32 * 32];
                    for (int y = 0; y < 32; ++y) for (int x = 0; x < 32; ++x)
                    {
                        // Face index 3 is CubemapFace.NegativeY, which is kept nearly black as a
                        // floor. Face 2, PositiveY, is a bright ceiling, and the other faces are
                        // mid grey.
                        float value = face == 3 ? .025f : face == 2 ? .65f : .18f;
                        // Each face except the floor gets an over-bright vertical strip, x 12 to
                        // 19 and y 4 to 28, with value 2. Because the format is RGBAHalf, values
                        // above 1 are kept.
                        if (face != 3 && x > 11 && x < 20 && y > 3 && y < 29) value = 2f;
                        pixels[y * 32 + x] = new Color(value, value, value, 1f);
                    }
                    studio.SetPixels(pixels, (CubemapFace)face);
                }
                // Mipmaps are generated, so rough materials sample blurred levels of the cubemap.
                studio.Apply(true, false);
                RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
                RenderSettings.customReflectionTexture = studio;
                RenderSettings.reflectionIntensity = 1f;
                // Scene probes are disabled and a custom probe covering a 100-unit box with a very
                // high importance is added, so the cubemap is the only reflection source.
                ReflectionProbe[] probes = UnityEngine.Object.FindObjectsByType<ReflectionProbe>(FindObjectsSortMode.None);
                for (int i = 0; i < probes.Length; ++i) probes[i].enabled = false;
                ReflectionProbe probe = root.AddComponent<ReflectionProbe>();
                probe.mode = ReflectionProbeMode.Custom;
                probe.customBakedTexture = studio;
                probe.size = Vector3.one * 100f;
                probe.intensity = 1f;
                probe.importance = 10000;
                probe.blendDistance = 0f;
                RenderSettings.fog = false;
                // These global shader values are set only in focus mode, giving any material that
                // reads them a fixed sun, ambient colour and dry surface.
                Shader.SetGlobalColor("_SunColor", Color.white * 1.3f);
                Shader.SetGlobalVector("_SunDir", new Vector3(-.6f, .45f, -1f).normalized);
                Shader.SetGlobalColor("_AmbientColor", new Color(.4f, .4f, .4f, 1f));
                Shader.SetGlobalFloat("_Wet", 0f);
            }
            // Side -1 is a key light at intensity 1.4 and side +1 a fill at 0.7, mirrored at ±35°
            // yaw. Both are limited to layer 31.
            foreach (float side in new float[] { -1f, 1f })
            {
                Light light = new GameObject("Rapier studio light").AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = side < 0f ? 1.4f : 0.7f;
                light.transform.rotation = Quaternion.Euler(35f, side * 35f, 0f);
                light.cullingMask = int.MinValue;
                if (single && side < 0f) RenderSettings.sun = light;
            }
            RapierIridescence[] irid = root.GetComponentsInChildren<RapierIridescence>();
            // Each iridescence component is updated against this camera before rendering, since
            // the preview camera is not the game's view.
            for (int i = 0; i < irid.Length; ++i) irid[i].UpdateView(camera);
            if (mist)
            {
                ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>();
                // The particles are advanced two seconds with restart and a fixed time step, so a
                // single rendered frame already shows mist.
                for (int i = 0; i < systems.Length; ++i) systems[i].Simulate(2f, true, true, true);
            }
            if (single)
            {
                StringBuilder shaderText = new StringBuilder();
                MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>();
                for (int r = 0; r < renderers.Length; ++r)
                {
                    Material m = renderers[r].sharedMaterial;
                    Shader s = m.shader;
                    shaderText.AppendLine(renderers[r].name + " / " + s.name + " / " + string.Join(",", m.shaderKeywords));
                    // The dump prints colours, floats and ranges by value, and textures only as
                    // true or false for whether one is assigned. Other property types print
                    // nothing after "=".
                    for (int p = 0; p < s.GetPropertyCount(); ++p)
                    {
                        string name = s.GetPropertyName(p);
                        ShaderPropertyType type = s.GetPropertyType(p);
                        shaderText.Append(name + " " + type + " = ");
                        if (type == ShaderPropertyType.Color) shaderText.Append(m.GetColor(name));
                        else if (type == ShaderPropertyType.Float || type == ShaderPropertyType.Range) shaderText.Append(m.GetFloat(name));
                        else if (type == ShaderPropertyType.Texture) shaderText.Append((bool)m.GetTexture(name));
                        shaderText.AppendLine();
                    }
                }
                File.WriteAllText(Path.ChangeExtension(path, "materials.txt"), shaderText.ToString());
            }
            RenderTexture target = new RenderTexture(1600, 1600, 24);
            camera.targetTexture = target;
            camera.Render();
            // ReadPixels copies from the active render texture, so the target must be made active
            // between rendering and reading.
            RenderTexture.active = target;
            Texture2D image = new Texture2D(1600, 1600, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0f, 0f, 1600f, 1600f), 0, 0);
            image.Apply();
            File.WriteAllBytes(path, image.EncodeToPNG());
            // The active texture and the camera target are cleared before the render texture is
            // released and destroyed.
            RenderTexture.active = null;
            camera.targetTexture = null;
            UnityEngine.Object.Destroy(image);
            target.Release();
            UnityEngine.Object.Destroy(target);
            UnityEngine.Object.Destroy(root);
            UnityEngine.Object.Destroy(camera.gameObject);
            if (studio) UnityEngine.Object.Destroy(studio);
        }
    }

    /// <summary>
    /// Writes a text dump of the native Mistwalker prefab: every transform with its components,
    /// then each status effect and effect prefab named by the item's shared data. It throws when
    /// the prefab is missing.
    /// </summary>
    internal static class MistwalkerInspection
    {
        internal static void Run(string file)
        {
            GameObject source = PrefabManager.Cache.GetPrefab<GameObject>("SwordMistwalker");
            if (!source) throw new Exception("Native Mistwalker prefab missing");
            StringBuilder text = new StringBuilder();
            Walk(source.transform, "", text);
            ItemDrop.ItemData.SharedData shared = source.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Reflection covers all public instance fields of the shared data, but only
            // StatusEffect and EffectList values are written; an effect whose prefab is unset
            // prints "null".
            foreach (System.Reflection.FieldInfo meta in shared.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                object value = meta.GetValue(shared);
                if (value is StatusEffect status) text.AppendLine("STATUS " + meta.Name + " " + status.name + " / " + status.GetType().Name);
                if (value is EffectList effects)
                    foreach (EffectList.EffectData effect in effects.m_effectPrefabs) text.AppendLine("EFFECT " + meta.Name + " " + (effect.m_prefab ? effect.m_prefab.name : "null"));
            }
            File.WriteAllText(file, text.ToString());
        }
        private static void Walk(Transform t, string path, StringBuilder text)
        {
            // The path accumulates from the root, so a child prints as, for example,
            // "/SwordMistwalker/attach".
            path += "/" + t.name;
            text.AppendLine(path + " active=" + t.gameObject.activeSelf + " pos=" + t.localPosition.ToString("F5") + " rot=" + t.localEulerAngles.ToString("F3") + " scale=" + t.localScale.ToString("F5"));
            foreach (Component c in t.GetComponents<Component>())
            {
                // Components that compare false, such as missing scripts, are skipped before their
                // type is read.
                if (!c) continue;
                text.AppendLine("  " + c.GetType().FullName);
                if (c is MeshFilter mesh && mesh.sharedMesh) text.AppendLine("    MESH " + mesh.sharedMesh.name + " bounds=" + mesh.sharedMesh.bounds + " vertices=" + mesh.sharedMesh.vertexCount);
                if (c is Renderer renderer) foreach (Material material in renderer.sharedMaterials) if (material) text.AppendLine("    MATERIAL " + material.name + " enabled=" + renderer.enabled);
                if (c is ParticleSystem particles)
                {
                    ParticleSystem.MainModule main = particles.main;
                    ParticleSystem.ShapeModule shape = particles.shape;
                    text.AppendLine("    PARTICLES shape=" + shape.shapeType + " mesh=" + (shape.mesh ? shape.mesh.name : "null") + " renderer=" + (shape.meshRenderer ? shape.meshRenderer.name : "null") + " shapePos=" + shape.position + " shapeRot=" + shape.rotation + " shapeScale=" + shape.scale);
                    text.AppendLine("    main loop=" + main.loop + " prewarm=" + main.prewarm + " duration=" + main.duration + " playOnAwake=" + main.playOnAwake + " space=" + main.simulationSpace + " scaling=" + main.scalingMode + " life=" + main.startLifetime.constantMin + ".." + main.startLifetime.constantMax + " size=" + main.startSize.constantMin + ".." + main.startSize.constantMax + " rate=" + particles.emission.rateOverTime.constant);
                }
                Type type = c.GetType();
                // Public fields are dumped only for components from the game's own assembly, with
                // ItemDrop excluded. Unity objects are printed by name, and primitives, enums,
                // Vector3 and Color by value; other field types are left out.
                if (type.Assembly == typeof(ItemDrop).Assembly && !(c is ItemDrop))
                    foreach (System.Reflection.FieldInfo field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                    {
                        object value = field.GetValue(c);
                        if (value is UnityEngine.Object unityObject) text.AppendLine("    " + field.Name + "=" + (unityObject ? unityObject.name : "null"));
                        else if (field.FieldType.IsPrimitive || field.FieldType.IsEnum || value is Vector3 || value is Color) text.AppendLine("    " + field.Name + "=" + value);
                    }
            }
            // Children are visited depth-first after their parent, so the dump reads in hierarchy
            // order.
            foreach (Transform child in t) Walk(child, path, text);
        }
    }
}
