/*
 * Builds rapier models from resources embedded under the "RapierAssets." prefix: PNG textures and
 * icons, and binary .rmesh node files. Populate reads a mesh file, creates one child GameObject
 * per node under the given root, and gives each node with geometry its own Mesh. It asks Material
 * for a material for each (model, mode) pair. Material caches by that pair and reuses the native
 * SwordWood or SwordBlackmetal material for the wood model and for mode 3. For other modes it
 * clones the given native material and fills in loaded or generated textures.
 */
namespace AlternatingRapier;

using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

internal static class RapierAssets
{
    /// <summary>
    /// Shared cache keyed by "model/mode", for example "Rapier_Silver/1". Entries are never
    /// removed, so each pair is built at most once.
    /// </summary>
    private static readonly Dictionary<string, Material> Materials = new();
    /// <summary>
    /// Bound by reflection to the ImageConversion.LoadImage overload that takes (Texture2D, byte[],
    /// bool), and called with the third argument false so textures stay readable.
    /// </summary>
    private static readonly Func<Texture2D, byte[], bool, bool> LoadPng =
        (Func<Texture2D, byte[], bool, bool>)Delegate.CreateDelegate(
            typeof(Func<Texture2D, byte[], bool, bool>),
            typeof(ImageConversion).GetMethod(nameof(ImageConversion.LoadImage), new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
        );

    internal static Stream Open(string file)
    {
        // For example, Open("Rapier_Bronze.rmesh") looks up "RapierAssets.Rapier_Bronze.rmesh". A
        // missing resource throws instead of returning null, and the caller disposes the stream.
        return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("RapierAssets." + file) ??
               throw new InvalidDataException("Missing embedded rapier asset: " + file);
    }

    private static Texture2D Texture(string file, bool linear = false)
    {
        using var source = Open(file);
        using var memory = new MemoryStream();
        source.CopyTo(memory);
        // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the PNG's
        // own dimensions. Callers pass linear as true for data maps such as metallic-smoothness,
        // so those values are not treated as sRGB.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = file };
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Repeat;
        if (!LoadPng(texture, memory.ToArray(), false))
            throw new InvalidDataException("Cannot decode rapier texture: " + file);
        return texture;
    }

    internal static Material Material(Material native, string model, int mode)
    {
        // The native material is not part of the key, so the first call for a model and mode
        // decides which material every later call for that pair gets as its clone source.
        string key = model + "/" + mode;
        if (Materials.TryGetValue(key, out var existing)) return existing;

        // The wood model ignores mode. It shares the material of the first SwordWood child that
        // has both a mesh and a renderer with a material. It throws if the prefab is not cached or
        // no child qualifies.
        if (model == "Rapier_Wood")
        {
            var woodPrefab = PrefabManager.Cache.GetPrefab<GameObject>("SwordWood");
            if (woodPrefab)
            {
                foreach (var filter in woodPrefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    var renderer = filter.GetComponent<MeshRenderer>();
                    if (filter.sharedMesh && renderer && renderer.sharedMaterial)
                    {
                        Materials[key] = renderer.sharedMaterial;
                        Plugin.LogInfo("Wood Rapier uses native SwordWood material " + renderer.sharedMaterial.name);
                        return renderer.sharedMaterial;
                    }
                }
            }
            throw new InvalidDataException("Native SwordWood material missing.");
        }

        // Mode 3 shares the material of the first SwordBlackmetal renderer that has one, rather
        // than building a new material.
        if (mode == 3)
        {
            var metalPrefab = PrefabManager.Cache.GetPrefab<GameObject>("SwordBlackmetal");
            foreach (var renderer in metalPrefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer.sharedMaterial)
                {
                    Materials[key] = renderer.sharedMaterial;
                    return renderer.sharedMaterial;
                }
            }
            throw new InvalidDataException("Native blackmetal material missing.");
        }

        var result = new Material(native) { name = "M_" + key };
        // Main texture by mode: 0 loads the model's albedo PNG, 1 uses the iridescence palette, 4
        // is a dark red, 5 a grey, and every other mode (2) is near-black. The solid colours are
        // written as linear values and converted with .gamma before going into the sRGB texture.
        result.SetTexture("_MainTex", mode == 0 ? Texture(model + "_Albedo.png") :
            mode == 1 ? RapierIridescence.Palette() :
            Solid(mode == 4 ? new Color(0.27f, 0.006f, 0.014f).gamma :
                  mode == 5 ? new Color(0.12f, 0.135f, 0.155f).gamma :
                  new Color(0.018f, 0.022f, 0.027f).gamma));
        // Red holds metallic and alpha holds smoothness. Mode 0 reads them from a linear PNG.
        // Otherwise mode 5 gives 0.96/0.82, mode 1 gives 0.92/0.77, and the rest give 0/0.15.
        result.SetTexture("_MetallicGlossMap", mode == 0 ?
            Texture(model + "_MetallicSmooth.png", linear: true) :
            Solid(new Color(mode == 5 ? 0.96f : mode == 1 ? 0.92f : 0f, 0f, 0f,
                            mode == 5 ? 0.82f : mode == 1 ? 0.77f : 0.15f), linear: true));
        // Only mode 0 gets a real emission map. The other modes emit black, so the doubled
        // emission colour set below has no visible effect for them.
        result.SetTexture("_EmissionMap", mode == 0 ? Texture(model + "_Emission.png") : Solid(Color.black));
        // Resets any tiling or offset copied from the native material, so the atlas UVs map one to
        // one.
        foreach (string name in new[] { "_MainTex", "_MetallicGlossMap", "_EmissionMap" })
        {
            result.SetTextureScale(name, Vector2.one);
            result.SetTextureOffset(name, Vector2.zero);
        }
        // Clears a normal map inherited from the native material and turns off its keyword, so the
        // shader does not sample it on these meshes.
        if (result.HasProperty("_BumpMap")) result.SetTexture("_BumpMap", null);
        result.DisableKeyword("_NORMALMAP");
        result.EnableKeyword("_METALLICGLOSSMAP");
        result.EnableKeyword("_EMISSION");
        result.SetColor("_Color", Color.white);
        if (result.HasProperty("_MetalColor")) result.SetColor("_MetalColor", Color.white);
        result.SetColor("_EmissionColor", Color.white * 2f);
        // Set to 1 where the shader has these properties, so the metallic-gloss map values are
        // used unscaled.
        foreach (string property in new[] { "_Metallic", "_GlossMapScale", "_MetalGloss", "_UseGlossmap" })
            if (result.HasProperty(property)) result.SetFloat(property, 1f);
        // Mode 5 then overrides these with fixed values and turns the gloss map off. These calls
        // run without HasProperty checks.
        if (mode == 5)
        {
            result.SetFloat("_Metallic", 0.96f);
            result.SetFloat("_UseGlossmap", 0f);
            result.SetFloat("_Glossiness", 0.82f);
            result.SetFloat("_MetalGloss", 0.82f);
        }
        // Channel 0 selects the metallic map's alpha as the smoothness source.
        if (result.HasProperty("_SmoothnessTextureChannel"))
            result.SetFloat("_SmoothnessTextureChannel", 0f);
        Materials[key] = result;
        Plugin.LogInfo("Rapier atlas loaded with native shader " + result.shader.name +
                       "; metallic map is linear.");
        return result;
    }

    /// <summary>
    /// A 1x1 texture with no mipmaps. Apply uploads the single pixel so it can be sampled.
    /// </summary>
    private static Texture2D Solid(Color color, bool linear = false)
    {
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false, linear);
        texture.SetPixel(0, 0, color);
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// The .rmesh layout is the chars "RPR2", then a node count from 1 to 64. Each node has a name
    /// length from 1 to 256 bytes, the UTF-8 name, a parent index, a position, a mode from 0 to 5,
    /// and a vertex count. Each vertex then has a position, a normal and a UV, which is 8 floats.
    /// Any violation throws InvalidDataException.
    /// </summary>
    internal static void Populate(Transform root, string model, Material material)
    {
        // For these two models every position, vertex and normal is mirrored on z, and the
        // triangle winding is swapped to match.
        bool guardFacesPlus = model == "Rapier_AuroraNeedle" || model == "Rapier_GoldenRune";
        using var reader = new BinaryReader(Open(model + ".rmesh"));
        if (new string(reader.ReadChars(4)) != "RPR2") throw new InvalidDataException("Invalid rapier mesh header.");
        int count = reader.ReadInt32();
        if (count < 1 || count > 64) throw new InvalidDataException("Invalid rapier node count.");
        var nodes = new Transform[count];
        for (int i = 0; i < count; i++)
        {
            int nameBytes = reader.ReadInt32();
            if (nameBytes < 1 || nameBytes > 256) throw new InvalidDataException("Invalid rapier node name.");
            string name = Encoding.UTF8.GetString(reader.ReadBytes(nameBytes));
            int parent = reader.ReadInt32();
            // Parents must be -1 (the root) or an earlier index, so nodes[parent] already exists
            // and the hierarchy cannot form a cycle.
            if (parent < -1 || parent >= i) throw new InvalidDataException("Invalid rapier hierarchy.");
            var node = new GameObject(name).transform;
            node.SetParent(parent < 0 ? root : nodes[parent], false);
            node.localPosition = ReadVector(reader);
            if (guardFacesPlus)
                node.localPosition = Vector3.Scale(node.localPosition, new Vector3(1f, 1f, -1f));
            node.gameObject.layer = root.gameObject.layer;
            nodes[i] = node;
            int mode = reader.ReadInt32();
            if (mode < 0 || mode > 5) throw new InvalidDataException("Invalid material mode.");
            int vertexCount = reader.ReadInt32();
            // A node with no vertices stays an empty transform that other nodes can use as a
            // parent.
            if (vertexCount == 0) continue;
            if (vertexCount < 0 || vertexCount > 60_000 || vertexCount % 3 != 0)
                throw new InvalidDataException("Invalid rapier vertex count.");
            var vertices = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var uvs = new Vector2[vertexCount];
                var triangles = new int[vertexCount];
                for (int v = 0; v < vertexCount; v++)
                {
                    vertices[v] = ReadVector(reader);
                    normals[v] = ReadVector(reader);
                    uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                // Vertices are not shared, so each vertex is its own index and the triangles are
                // consecutive triples such as 0,1,2.
                triangles[v] = v;
                if (guardFacesPlus)
                {
                    vertices[v].z = -vertices[v].z;
                    normals[v].z = -normals[v].z;
                }
            }
                // Mirroring one axis reverses the triangles' facing. Swapping the last two indices
                // of each triple, so (0,1,2) becomes (0,2,1), turns them outward again.
                if (guardFacesPlus)
                for (int v = 0; v < vertexCount; v += 3)
                {
                    triangles[v + 1] = v + 2;
                    triangles[v + 2] = v + 1;
                }
                var uniqueMesh = new Mesh { name = model + "/" + name, vertices = vertices, normals = normals, uv = uvs, triangles = triangles };
                    // The file's UVs are replaced here. For example, a vertex with normal
                    // (0,0.9,0.1) and position (0.1,0,0.2) takes (x,z) = (0.1,0.2), which becomes
                    // (0.44,0.53) after scaling by 0.9 and adding 0.35.
                    if (model == "Rapier_Wood")
                    {
                        // Planar blade coordinates make the wood and leather read as
                        // the same grained cuts, independent of each mesh part.
                        for (int v = 0; v < vertexCount; v++)
                        {
                            var p = vertices[v];
                            var n = normals[v];
                            uvs[v] = Mathf.Abs(n.y) > .7f ? new Vector2(p.x, p.z) :
                                     Mathf.Abs(n.x) > Mathf.Abs(n.z) ? new Vector2(p.z, p.y) :
                                     new Vector2(p.x, p.y);
                            uvs[v] = uvs[v] * .9f + new Vector2(.35f, .35f);
                        }
                        uniqueMesh.uv = uvs;
                    }
                    // Runs after any UV replacement, so the tangents match the final UVs.
                    uniqueMesh.RecalculateBounds(); uniqueMesh.RecalculateTangents();
                var filter = node.gameObject.AddComponent<MeshFilter>();
                filter.sharedMesh = uniqueMesh;
                var renderer = node.gameObject.AddComponent<MeshRenderer>();
                // The cache means nodes of one model with the same mode share one material.
                renderer.sharedMaterial = Material(material, model, mode);
                if (mode == 1) node.gameObject.AddComponent<RapierIridescence>();
            }
            // The whole stream must be used up, so a file with extra bytes is rejected even if
            // every node parsed.
            if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing rapier mesh data.");
        }

    internal static Sprite Icon(string model)
    {
        var texture = Texture(model + ".png");
        // Clamp keeps the edge pixels of the icon from wrapping around. The sprite covers the full
        // image with a centred pivot.
        texture.wrapMode = TextureWrapMode.Clamp;
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
    }

    /// <summary>
    /// Reads three floats in x, y, z order.
    /// </summary>
    private static Vector3 ReadVector(BinaryReader reader) => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
