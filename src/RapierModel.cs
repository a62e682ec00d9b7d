/*
 * Replaces a sword prefab's visible model with a rapier and resizes its dropped-item physics to
 * match. ReplaceImported and Replace both measure the existing meshes under the "attach" child in
 * attach space, derive a blade axis from the longest side, hide the old renderers and LOD groups,
 * and parent a new "RapierMesh" node rotated so its local Y follows that axis. ReplaceImported
 * fills that node from a named asset and then calls FinishImported, while Replace builds blade,
 * grip, guards and pommel itself from Blade and Tube meshes. Both bind weapon trails to the new
 * model and call ConfigureDropPhysics, which needs a Rigidbody on the prefab root. MakeIcon draws
 * a separate 128x128 sprite.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlternatingRapier;

internal static class RapierModel
{
    /// <summary>
    /// Atlas rectangles in UV space; Tube stretches a part's UVs across one of them, and the guard
    /// rectangle is shared by the crossguard, knuckle bow and swept guard.
    /// </summary>
    private static readonly Rect GripUv = Rect.MinMaxRect(0.064f, 0.668f, 0.074f, 0.691f);
    private static readonly Rect GuardUv = Rect.MinMaxRect(0.054f, 0.698f, 0.084f, 0.702f);
    private static readonly Rect PommelUv = Rect.MinMaxRect(0.062f, 0.657f, 0.076f, 0.661f);

    /// <summary>
    /// Throws if the prefab has no "attach" child or no mesh renderer with a material beneath it.
    /// The reused material comes from the first renderer, in GetComponentsInChildren order, that
    /// has both a mesh and a material, but every filter with a mesh still widens the measured
    /// bounds. Returns the generated node after FinishImported has sized trails and physics from
    /// it.
    /// </summary>
    internal static Transform ReplaceImported(GameObject prefab, string asset)
    {
        var attach = prefab.transform.Find("attach");
        if (!attach) throw new System.InvalidOperationException("Rapier clone has no attach transform.");

        // Measure the cloned sword's geometry in attach space and pick the first usable material.
        MeshRenderer renderer = null;
        // The box starts with zero size at the attach origin, so the origin always lies inside it
        // and pulls the center toward itself.
        var ironBounds = new Bounds(Vector3.zero, Vector3.zero);
        foreach (var filter in attach.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!filter.sharedMesh) continue;
            var next = filter.GetComponent<MeshRenderer>();
            if (!renderer && next && next.sharedMaterial) renderer = next;
            var b = filter.sharedMesh.bounds;
            // The three low bits of corner pick the sign on x, y and z, so 0..7 visits all eight
            // corners of the mesh's local box; each corner is carried through the filter's
            // transform into attach space, so rotated or scaled children are measured where they
            // really sit.
            for (int corner = 0; corner < 8; corner++)
            {
                var offset = b.center + Vector3.Scale(b.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                ironBounds.Encapsulate(attach.InverseTransformPoint(filter.transform.TransformPoint(offset)));
            }
        }

        if (!renderer) throw new System.InvalidOperationException("Rapier clone has no sword material.");
        var metal = renderer.sharedMaterial;
        var ironSize = ironBounds.size;
        // Strict comparisons send ties to the later choice: sizes (0.1, 0.2, 1.2) give forward,
        // while (0.3, 0.3, 0.1) give up because x is not greater than y.
        Vector3 bladeAxis = ironSize.z > ironSize.x && ironSize.z > ironSize.y ? Vector3.forward :
            ironSize.x > ironSize.y ? Vector3.right : Vector3.up;
        // Flips the axis when the geometry's center lies on its negative side, e.g. a center of
        // (0, -0.4, 0) with axis up yields down.
        if (Vector3.Dot(ironBounds.center, bladeAxis) < 0f) bladeAxis = -bladeAxis;

        // LOD groups across the whole prefab and every renderer under attach are switched off
        // rather than destroyed, so the original objects stay in the hierarchy beside the
        // generated node.
        foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
        foreach (var original in attach.GetComponentsInChildren<Renderer>(true)) original.enabled = false;
        attach.gameObject.AddComponent<RapierVisual>().BladeAxis = bladeAxis;

        var generated = new GameObject("RapierMesh").transform;
        generated.SetParent(attach, false);
        generated.gameObject.layer = attach.gameObject.layer;

        // The model's local Y axis follows the original blade.
        generated.localRotation = Quaternion.FromToRotation(Vector3.up, bladeAxis);
        RapierAssets.Populate(generated, asset, metal);

        // These imported models face the other way around their blade axis.
        if (asset == "NorsavexRapier" || asset == "Rapier_Silver" || asset == "Rapier_AuroraNeedle" || asset == "Rapier_GoldenRune")
            generated.localRotation *= Quaternion.AngleAxis(180f, Vector3.up);
        if (asset == "Rapier_Plains") NeedleBlade.Apply(prefab);

        FinishImported(prefab, generated);
        return generated;
    }

    /// <summary>
    /// Finds the highest point along the model's local Y over mesh filters, never below 0.1, and
    /// the height of a "BladeSocket" child, defaulting to 0.08; these become the trail's base and
    /// tip before drop physics is configured. Only activeSelf is tested, so a filter under an
    /// inactive parent still counts.
    /// </summary>
    internal static void FinishImported(GameObject prefab, Transform model)
    {
        float top = 0.1f;
        foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!filter.sharedMesh || !filter.gameObject.activeSelf) continue;
            var b = filter.sharedMesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                var point = b.center + Vector3.Scale(b.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                top = Mathf.Max(top, model.InverseTransformPoint(filter.transform.TransformPoint(point)).y);
            }
        }
        float socket = 0.08f;
        foreach (var child in model.GetComponentsInChildren<Transform>(true))
            if (child.name == "BladeSocket") socket = model.InverseTransformPoint(child.position).y;
        RapierTrail.Bind(model.parent, model, socket, top);
        ConfigureDropPhysics(prefab, model);
    }

    // Builds a generated rapier on SwordIron's attach point, using a copy of its material and its atlas UVs.
    internal static void Replace(GameObject prefab)
    {
        var attach = prefab.transform.Find("attach");
        if (!attach) throw new System.InvalidOperationException("SwordIron has no attach transform.");

        MeshRenderer renderer = null;
        foreach (var filter in attach.GetComponentsInChildren<MeshFilter>(true))
        {
            var candidate = filter.GetComponent<MeshRenderer>();
            if (filter.sharedMesh && candidate && candidate.sharedMaterial)
            {
                renderer = candidate;
                break;
            }
        }
        if (!renderer) throw new System.InvalidOperationException("SwordIron has no material to inherit.");
        var metal = renderer.sharedMaterial;
        // Unlike ReplaceImported, the material search above stops at its first match and the
        // bounds are gathered in this separate pass over the same filters.
        var ironBounds = new Bounds(Vector3.zero, Vector3.zero);
        foreach (var filter in attach.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!filter.sharedMesh) continue;
            var b = filter.sharedMesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                var offset = b.center + Vector3.Scale(b.extents,
                    new Vector3(
                        (corner & 1) == 0 ? -1 : 1,
                        (corner & 2) == 0 ? -1 : 1,
                        (corner & 4) == 0 ? -1 : 1));
                ironBounds.Encapsulate(attach.InverseTransformPoint(filter.transform.TransformPoint(offset)));
            }
        }

        // The blade runs along the longest axis of the original sword, pointing away from the grip.
        var ironSize = ironBounds.size;
        Vector3 bladeAxis = ironSize.z > ironSize.x && ironSize.z > ironSize.y ? Vector3.forward :
            ironSize.x > ironSize.y ? Vector3.right : Vector3.up;
        if (Vector3.Dot(ironBounds.center, bladeAxis) < 0f) bladeAxis = -bladeAxis;

        foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
        foreach (var original in attach.GetComponentsInChildren<Renderer>(true)) original.enabled = false;
        attach.gameObject.AddComponent<RapierVisual>().BladeAxis = bladeAxis;

        var generated = new GameObject("RapierMesh").transform;
        generated.SetParent(attach, false);
        generated.gameObject.layer = attach.gameObject.layer;

        // The generated parts are built along local Y.
        generated.localRotation = Quaternion.FromToRotation(Vector3.up, bladeAxis);
        // A copy keeps the source material's shader and textures while the rename below leaves the
        // shared SwordIron material untouched.
        var material = new Material(metal);
        material.name = "Rapier - SwordIron material";
        AddMesh(generated, "Diamond blade", Blade(), material);
        // Grip and pommel pass vertical=true so their UVs run along the rectangle's height; all
        // parts share this single material instance.
        AddMesh(generated, "Grip", Tube(new[] { new Vector3(0, -.1f, 0), new Vector3(0, .07f, 0) }, .024f, 8, GripUv, true), material);
        AddMesh(generated, "Crossguard", Tube(new[] { new Vector3(-.15f, .1f, 0), new Vector3(.15f, .1f, 0) }, .012f, 8, GuardUv), material);
        // 17 points with t from 0 to 1: y climbs from -0.12 near the pommel to 0.1 at the guard
        // while x bulges by sin(t·π), peaking at 0.115 when t=0.5, so the bow arcs out to one side
        // of the grip.
        var knuckleBow = new Vector3[17];
        for (int i = 0; i < knuckleBow.Length; i++)
        {
            float t = i / 16f;
            knuckleBow[i] = new Vector3(.115f * Mathf.Sin(t * Mathf.PI), Mathf.Lerp(-.12f, .1f, t), 0);
        }
        AddMesh(generated, "Knuckle bow", Tube(knuckleBow, .009f, 6, GuardUv), material);
        // 25 samples over a full turn; the first and last coincide at angles 0 and 2π, closing an
        // ellipse with radii 0.082 in x and 0.06 in z at height 0.08, just under the crossguard.
        var swept = new Vector3[25];
        for (int i = 0; i < swept.Length; i++)
        {
            float a = i / 24f * Mathf.PI * 2f;
            swept[i] = new Vector3(Mathf.Cos(a) * .082f, .08f, Mathf.Sin(a) * .06f);
        }
        AddMesh(generated, "Swept guard", Tube(swept, .008f, 6, GuardUv), material);
        AddMesh(generated, "Pommel", Tube(new[] { new Vector3(0, -.15f, 0), new Vector3(0, -.1f, 0) }, .037f, 8, PommelUv, true), material);
        // Uses Bind's default endpoints 0.1 and 1.15, which match the hilt and point heights built
        // by Blade.
        RapierTrail.Bind(attach, generated);

        Plugin.LogInfo("Rapier uses SwordIron mesh material " + metal.name + " with iron-sword atlas UVs.");
        ConfigureDropPhysics(prefab, generated);
    }

    /// <summary>
    /// Throws if the root has no Rigidbody or the model has no active mesh geometry. Solid
    /// colliders belonging to the root body are disabled, and one capsule is added, fitted to the
    /// model's box in root space with a fixed radius of 0.045.
    /// </summary>
    private static void ConfigureDropPhysics(GameObject prefab, Transform model)
    {
        var body = prefab.GetComponent<Rigidbody>();
        if (!body) throw new System.InvalidOperationException("Rapier drop is missing its root rigidbody.");

        // Solid colliders on the root body are replaced by a single capsule sized to the visible model.
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            if (!collider.isTrigger && FindBody(collider.transform) == body) collider.enabled = false;

        // start marks an empty box; the first corner seeds it, so unlike the attach-space boxes
        // above the root origin is not forced inside.
        bool start = true;
        var local = new Bounds();
        foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!filter.sharedMesh || !filter.gameObject.activeSelf) continue;
            var b = filter.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                var corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var point = prefab.transform.InverseTransformPoint(filter.transform.TransformPoint(corner));
                if (start) { local = new Bounds(point, Vector3.zero); start = false; }
                else local.Encapsulate(point);
            }
        }
        if (start) throw new System.InvalidOperationException("Cannot size the rapier drop collider without geometry.");

        var size = local.size;
        // Index of the largest side, 0 for x, 1 for y, 2 for z, as CapsuleCollider.direction
        // expects; sizes (0.05, 1.2, 0.3) fail x>y, then pass y>z, giving 1.
        int dir = size.x > size.y ? (size.x > size.z ? 0 : 2) : (size.y > size.z ? 1 : 2);
        var capsule = prefab.AddComponent<CapsuleCollider>();
        capsule.center = local.center;
        capsule.direction = dir;
        capsule.radius = 0.045f;
        // Height never falls below the diameter of 0.09, so a very short model still gets a valid
        // capsule.
        capsule.height = Mathf.Max(size[dir], capsule.radius * 2f);
        capsule.isTrigger = false; capsule.enabled = true;
        // Continuous dynamic detection lets the thin, fast-moving drop collide with surfaces it
        // would otherwise pass between physics steps.
        body.detectCollisions = true; body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        if (FindBody(capsule.transform) != body) throw new System.InvalidOperationException("Rapier drop collider and rigidbody have different roots.");

        prefab.AddComponent<RapierDropDiagnostics>();
        Plugin.LogInfo("Rapier drop physics configured: root capsule, height=" + capsule.height + ", radius=" + capsule.radius +
            ", layer=" + LayerMask.LayerToName(prefab.layer));
    }

    /// <summary>
    /// Returns the nearest Rigidbody on the node or any ancestor, or null; this tells which
    /// colliders act as compound parts of the root body.
    /// </summary>
    private static Rigidbody FindBody(Transform node)
    {
        while (node) { var body = node.GetComponent<Rigidbody>(); if (body) return body; node = node.parent; }
        return null;
    }

    /// <summary>
    /// Each part gets its own child on the parent's layer, so layer-based camera and physics
    /// settings treat it like the attach point.
    /// </summary>
    private static void AddMesh(Transform parent, string name, Mesh mesh, Material material)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.layer = parent.gameObject.layer;
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = child.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
    }

    /// <summary>
    /// Four hilt corners at Y=0.1 and four narrower ones at Y=1 form a tapered diamond; each side
    /// adds two triangles for its face and one to the point, 12 triangles with unshared vertices,
    /// so RecalculateNormals yields flat facets.
    /// </summary>
    private static Mesh Blade()
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();

        // Diamond cross-section tapering from the hilt at Y=0.1 to Y=1, closed by a point at Y=1.15.
        var hilt = new Vector3[4] { new Vector3(-.018f, .1f, 0), new Vector3(0, .1f, -.007f), new Vector3(.018f, .1f, 0), new Vector3(0, .1f, .007f) };
        var tip = new Vector3[4] { new Vector3(-.006f, 1f, 0), new Vector3(0, 1f, -.003f), new Vector3(.006f, 1f, 0), new Vector3(0, 1f, .003f) };
        var point = new Vector3(0, 1.15f, 0);
        for (int side = 0; side < 4; side++)
        {
            int next = (side + 1) % 4;
            Face(vertices, triangles, hilt[side], tip[side], tip[next]);
            Face(vertices, triangles, hilt[side], tip[next], hilt[next]);
            Face(vertices, triangles, tip[side], point, tip[next]);
        }
        var mesh = Mesh(vertices, triangles);

        // Map blade width and length onto the sword column of the iron-sword atlas.
        var uvs = new Vector2[vertices.Count];
        for (int i = 0; i < uvs.Length; i++)
            uvs[i] = new Vector2(0.069221f + vertices[i].x / 0.018f * 0.0095f,
                                 Mathf.Lerp(0.706f, 0.994f, Mathf.InverseLerp(0.1f, 1.15f, vertices[i].y)));
        mesh.uv = uvs;
        mesh.RecalculateTangents();
        return mesh;
    }

    /// <summary>
    /// Sweeps a ring of sides vertices along path, with vertex s of ring r at index r*sides+s, and
    /// joins each pair of neighbouring rings by two triangles per side; the ends stay open. Each
    /// ring's tangent uses the points on both sides, falling back to one side at the ends.
    /// </summary>
    private static Mesh Tube(Vector3[] path, float radius, int sides, Rect region, bool vertical = false)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        var uvs = new List<Vector2>();
        for (int ring = 0; ring < path.Length; ring++)
        {
            var tangent = (path[Mathf.Min(ring + 1, path.Length - 1)] - path[Mathf.Max(ring - 1, 0)]).normalized;
            // The up hint switches to forward when the tangent is within about 26 degrees of
            // vertical (|y| > 0.9), because LookRotation degenerates when the hint is parallel to
            // the direction.
            var basis = Quaternion.LookRotation(tangent, Mathf.Abs(tangent.y) > .9f ? Vector3.forward : Vector3.up);
            for (int side = 0; side < sides; side++)
            {
                float angle = side * Mathf.PI * 2f / sides;
                vertices.Add(path[ring] + basis * new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * radius);

                // One UV axis follows the path, the other wraps around it by cosine so the seam stays hidden.
                float v = (float)ring / (path.Length - 1);
                // The cosine gives angle and 2π-angle the same u, so u runs 1 to 0 and back to 1
                // around a ring and meets itself at side 0.
                float u = .5f + .5f * Mathf.Cos(angle);
                uvs.Add(new Vector2(Mathf.Lerp(region.xMin, region.xMax, vertical ? u : v),
                                    Mathf.Lerp(region.yMin, region.yMax, vertical ? v : u)));
                if (ring == 0) continue;
                int previous = (ring - 1) * sides + side;
                int previousNext = (ring - 1) * sides + (side + 1) % sides;
                // (side + 1) % sides wraps the last side back to the first, closing each band
                // between rings.
                triangles.AddRange(new[] { previous, previousNext, previous + sides, previousNext, previousNext + sides, previous + sides });
            }
        }
        var mesh = Mesh(vertices, triangles);
        mesh.SetUVs(0, uvs);
        mesh.RecalculateTangents();
        return mesh;
    }

    /// <summary>
    /// Appends three fresh vertices per triangle, never shared, which keeps normals per facet.
    /// </summary>
    private static void Face(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c)
    {
        int start = vertices.Count;
        vertices.AddRange(new[] { a, b, c });
        triangles.AddRange(new[] { start, start + 1, start + 2 });
    }

    /// <summary>
    /// Fills an all-zero UV channel so every mesh has one; Blade and Tube overwrite it before
    /// computing tangents, which depend on UVs.
    /// </summary>
    private static Mesh Mesh(List<Vector3> vertices, List<int> triangles)
    {
        var mesh = new Mesh();
        mesh.name = "Original rapier geometry";
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.uv = new Vector2[vertices.Count];
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Each pixel is rotated into blade coordinates along the diagonal: longitudinal runs along x+y
    /// offset by 34, lateral across it, both scaled by 1/√2. Later tests overwrite earlier ones.
    /// Example: (60, 60) gives longitudinal ≈ 60.8, lateral 0 and thickness ≈ 1.47, inside the
    /// 14..125 blade band.
    /// </summary>
    internal static Sprite MakeIcon()
    {
        var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        var pixels = new Color[128 * 128];
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                float longitudinal = (x + y - 34) * .7071f;
                float lateral = (x - y) * .7071f;
                // Diagonal tapering blade, crossguard, grip, knuckle bow and pommel.
                float thickness = 2.6f * (1f - longitudinal / 140f);
                var color = Color.clear;
                if (longitudinal > 14 && longitudinal < 125 && Mathf.Abs(lateral) < thickness) color = new Color(0.79f, 0.85f, 0.90f);
                if (longitudinal > 8 && longitudinal < 12 && Mathf.Abs(lateral) < 13f) color = new Color(0.72f, 0.48f, 0.20f);
                if (longitudinal > -10 && longitudinal < 8 && Mathf.Abs(lateral) < 3f) color = new Color(0.25f, 0.16f, 0.10f);
                // An ellipse measure with half-widths 10 across and 12 along, centered at
                // longitudinal -1; pixels with positive lateral where it falls between 0.72 and
                // 1.1 form the arc.
                float bow = lateral * lateral / 100f + (longitudinal + 1) * (longitudinal + 1) / 144f;
                if (lateral > 0 && bow > .72f && bow < 1.1f) color = new Color(0.72f, 0.48f, 0.20f);
                if (longitudinal > -14 && longitudinal < -10 && Mathf.Abs(lateral) < 4) color = new Color(0.72f, 0.48f, 0.20f);
                pixels[y * 128 + x] = color;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f));
    }
}
