// Unity engine stand-in: GameObject.CreatePrimitive, the built-in unit cube (mesh, Standard material, BoxCollider).
using System;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed partial class GameObject
    {
        private static Mesh cubeMesh;
        private static Material defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unity builds all six primitive types, each with its own collider kind (sphere,
            // capsule or mesh collider), but this stub builds only Cube.
            if (type != PrimitiveType.Cube) throw new NotSupportedException("The engine stand-in builds only the Cube primitive, not " + type + ".");
            if (!cubeMesh) cubeMesh = BuildCube();
            if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            var cube = new GameObject("Cube");
            cube.AddComponent<MeshFilter>().sharedMesh = cubeMesh;
            cube.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            cube.AddComponent<BoxCollider>();
            return cube;
        }

        // Four vertices per face, so each face has its own normal and a full 0..1 uv square; faces wind clockwise from outside.
        private static Mesh BuildCube()
        {
            Vector3[] faces = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
            var vertices = new Vector3[24];
            var normals = new Vector3[24];
            var uv = new Vector2[24];
            var triangles = new int[36];
            for (int f = 0; f < 6; f++)
            {
                Vector3 n = faces[f];
                Vector3 v = Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                Vector3 u = Vector3.Cross(n, v); // cross(v, u) == n, so (-1,-1), (-1,1), (1,1) runs clockwise seen from outside
                for (int c = 0; c < 4; c++)
                {
                    float s = c < 2 ? -1f : 1f, t = c == 1 || c == 2 ? 1f : -1f;
                    vertices[f * 4 + c] = (n + u * s + v * t) * 0.5f;
                    normals[f * 4 + c] = n;
                    uv[f * 4 + c] = new Vector2((s + 1f) * 0.5f, (t + 1f) * 0.5f);
                }
                int[] quad = { 0, 1, 2, 0, 2, 3 };
                for (int i = 0; i < 6; i++) triangles[f * 6 + i] = f * 4 + quad[i];
            }
            var mesh = new Mesh { name = "Cube", vertices = vertices, normals = normals, uv = uv, triangles = triangles };
            mesh.RecalculateTangents();
            return mesh;
        }
    }
}
