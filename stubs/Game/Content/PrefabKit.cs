// Part of the game stand-in: the small helpers the content builders share (nodes, materials, box and tapered meshes).
using System.Collections.Generic;
using UnityEngine;

internal static class PrefabKit
{
    internal static GameObject Node(string name, Transform parent, Vector3 localPosition = default, string layer = null)
    {
        var go = new GameObject(name);
        if (parent) go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.layer = layer != null ? LayerMask.NameToLayer(layer) : parent ? parent.gameObject.layer : 0;
        return go;
    }

    internal static Material Material(string name, Color color) => new Material(Shader.Find("Standard")) { name = name, color = color };

    // A child with a MeshFilter and a MeshRenderer.
    internal static GameObject Model(string name, Transform parent, Mesh mesh, Material material, Vector3 localPosition = default)
    {
        GameObject go = Node(name, parent, localPosition);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        return go;
    }

    internal static Mesh Box(string name, Vector3 size) => new MeshBuilder().Box(Vector3.zero, size, Quaternion.identity).Build(name);

    // Builds one mesh out of boxes and tapered prisms; each part can be weighted to one bone.
    internal sealed class MeshBuilder
    {
        private readonly List<Vector3> vertices = new();
        private readonly List<int> triangles = new();
        private readonly List<BoneWeight> weights = new();
        private int bone;

        internal MeshBuilder Bone(int index) { bone = index; return this; }

        internal MeshBuilder Box(Vector3 center, Vector3 size, Quaternion rotation)
        {
            int start = vertices.Count;
            for (int i = 0; i < 8; i++)
                Add(center + rotation * Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            foreach (int[] f in faces) Quad(start + f[0], start + f[1], start + f[2], start + f[3], center);
            return this;
        }

        // A box from one point to another, thickness across.
        internal MeshBuilder Segment(Vector3 from, Vector3 to, float thickness)
        {
            Vector3 along = to - from;
            return Box((from + to) * 0.5f, new Vector3(thickness, Mathf.Max(along.magnitude, thickness), thickness),
                Quaternion.FromToRotation(Vector3.up, along.sqrMagnitude > 1e-8f ? along : Vector3.up));
        }

        // A closed prism along +Y from y0 to y1, its radius tapering from r0 to r1.
        internal MeshBuilder Taper(float y0, float y1, float r0, float r1, int sides, float flatten = 1f)
        {
            int start = vertices.Count;
            for (int ring = 0; ring < 2; ring++)
                for (int s = 0; s < sides; s++)
                {
                    float a = s * Mathf.PI * 2f / sides, r = ring == 0 ? r0 : r1;
                    Add(new Vector3(Mathf.Cos(a) * r, ring == 0 ? y0 : y1, Mathf.Sin(a) * r * flatten));
                }
            int bottom = vertices.Count; Add(new Vector3(0f, y0, 0f));
            int top = vertices.Count; Add(new Vector3(0f, y1, 0f));
            Vector3 middle = new Vector3(0f, (y0 + y1) * 0.5f, 0f);
            for (int s = 0; s < sides; s++)
            {
                int n = (s + 1) % sides;
                Quad(start + s, start + n, start + sides + n, start + sides + s, middle);
                Triangle(bottom, start + n, start + s, middle);
                Triangle(top, start + sides + s, start + sides + n, middle);
            }
            return this;
        }

        internal Mesh Build(string name, bool skinned = false)
        {
            var mesh = new Mesh { name = name, vertices = vertices.ToArray(), triangles = triangles.ToArray(), uv = new Vector2[vertices.Count] };
            if (skinned) mesh.boneWeights = weights.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private void Add(Vector3 v)
        {
            vertices.Add(v);
            weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
        }

        private void Quad(int a, int b, int c, int d, Vector3 inside)
        {
            Triangle(a, b, c, inside);
            Triangle(a, c, d, inside);
        }

        // Winds the triangle so that its face normal points away from the given inside point (Unity's front faces wind clockwise).
        private void Triangle(int a, int b, int c, Vector3 inside)
        {
            Vector3 normal = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
            if (Vector3.Dot(normal, vertices[a] - inside) < 0f) (b, c) = (c, b);
            triangles.Add(a); triangles.Add(b); triangles.Add(c);
        }
    }
}
