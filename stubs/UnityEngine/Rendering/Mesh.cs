// Unity engine stand-in: Mesh (vertex data kept on the CPU and copied in and out like Unity's), BoneWeight and MeshFilter.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = Array.Empty<Vector3>(), normalArray = Array.Empty<Vector3>();
        private Vector4[] tangentArray = Array.Empty<Vector4>();
        private Vector2[][] uvChannels = new Vector2[8][];
        private int[] triangleArray = Array.Empty<int>();
        private Matrix4x4[] bindposeArray = Array.Empty<Matrix4x4>();
        private BoneWeight[] boneWeightArray = Array.Empty<BoneWeight>();
        /// <summary>
        /// Nothing in this stub ever sets this to false. In Unity, a mesh becomes unreadable
        /// through its import settings or through UploadMeshData called with markNoLongerReadable
        /// set to true.
        /// </summary>
        private bool readable = true;
        internal bool dynamic;
        internal MeshFilter instanceOwner; // the filter whose MeshFilter.mesh made this copy

        public Mesh() { for (int i = 0; i < uvChannels.Length; i++) uvChannels[i] = Array.Empty<Vector2>(); }

        public Bounds bounds { get; set; }
        public int vertexCount => vertexArray.Length;
        public bool isReadable => readable;

        public Vector3[] vertices
        {
            get => Read(vertexArray, "vertices");
            set
            {
                if (!Writable("vertices")) return;
                vertexArray = Copy(value);
                int n = vertexArray.Length;
                // Other per-vertex channels follow the new vertex count.
                if (normalArray.Length != 0 && normalArray.Length != n) Array.Resize(ref normalArray, n);
                if (tangentArray.Length != 0 && tangentArray.Length != n) Array.Resize(ref tangentArray, n);
                if (boneWeightArray.Length != 0 && boneWeightArray.Length != n) Array.Resize(ref boneWeightArray, n);
                for (int i = 0; i < uvChannels.Length; i++)
                    if (uvChannels[i].Length != 0 && uvChannels[i].Length != n) Array.Resize(ref uvChannels[i], n);
                RecalculateBounds();
            }
        }
        public Vector3[] normals { get => Read(normalArray, "normals"); set => SetChannel(ref normalArray, value, "normals"); }
        public Vector2[] uv { get => Read(uvChannels[0], "uv"); set => SetChannel(ref uvChannels[0], value, "uv"); }
        public BoneWeight[] boneWeights { get => Read(boneWeightArray, "boneWeights"); set => SetChannel(ref boneWeightArray, value, "boneWeights"); }
        public Matrix4x4[] bindposes { get => Copy(bindposeArray); set => bindposeArray = Copy(value); }
        public int[] triangles
        {
            get => Read(triangleArray, "triangles");
            set
            {
                if (!Writable("triangles")) return;
                int[] copy = Copy(value);
                if (copy.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
                foreach (int index in copy)
                    if (index < 0 || index >= vertexArray.Length)
                    {
                        Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " +
                                       copy.Length + ", VertexCount: " + vertexArray.Length);
                        return;
                    }
                triangleArray = copy;
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds = true)
        {
            // Unity accepts any submesh index below subMeshCount. This stub keeps a single submesh
            // and throws for every other index.
            if (submesh != 0) throw new ArgumentOutOfRangeException(nameof(submesh), "The engine stand-in keeps a single submesh.");
            Bounds before = bounds;
            triangles = inTriangles.ToArray();
            if (!calculateBounds) bounds = before;
        }
        /// <summary>
        /// Unity also has SetUVs overloads that take lists of Vector3 and Vector4. This stub takes
        /// only Vector2 lists.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel < 0 || channel >= uvChannels.Length) throw new ArgumentOutOfRangeException(nameof(channel));
            SetChannel(ref uvChannels[channel], uvs.ToArray(), "uv" + channel);
        }

        /// <summary>
        /// This stub only records the flag. In Unity, the call also tunes the mesh's GPU buffers
        /// for frequent updates.
        /// </summary>
        public void MarkDynamic() => dynamic = true;

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (Vector3 v in vertexArray) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        // Each vertex gets the area-weighted sum of the normals of the triangles that use it; front faces wind clockwise.
        public void RecalculateNormals()
        {
            var result = new Vector3[vertexArray.Length];
            for (int t = 0; t + 2 < triangleArray.Length; t += 3)
            {
                int a = triangleArray[t], b = triangleArray[t + 1], c = triangleArray[t + 2];
                Vector3 face = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                result[a] += face; result[b] += face; result[c] += face;
            }
            for (int i = 0; i < result.Length; i++) result[i] = result[i].normalized;
            normalArray = result;
        }

        // Tangents along increasing u of uv channel 0, made orthogonal to the normal; w is -1 where the uv mapping is mirrored
        // (the binormal is cross(normal, tangent) * w).
        public void RecalculateTangents()
        {
            int n = vertexArray.Length;
            Vector2[] uvs = uvChannels[0];
            var sdir = new Vector3[n];
            var tdir = new Vector3[n];
            if (uvs.Length == n)
                for (int t = 0; t + 2 < triangleArray.Length; t += 3)
                {
                    int a = triangleArray[t], b = triangleArray[t + 1], c = triangleArray[t + 2];
                    Vector3 e1 = vertexArray[b] - vertexArray[a], e2 = vertexArray[c] - vertexArray[a];
                    float s1 = uvs[b].x - uvs[a].x, s2 = uvs[c].x - uvs[a].x, t1 = uvs[b].y - uvs[a].y, t2 = uvs[c].y - uvs[a].y;
                    float det = s1 * t2 - s2 * t1;
                    if (MathF.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    Vector3 s = (e1 * t2 - e2 * t1) * r, u = (e2 * s1 - e1 * s2) * r;
                    sdir[a] += s; sdir[b] += s; sdir[c] += s;
                    tdir[a] += u; tdir[b] += u; tdir[c] += u;
                }
            var result = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 normal = normalArray.Length == n ? normalArray[i] : Vector3.zero;
                Vector3 tangent = (sdir[i] - normal * Vector3.Dot(normal, sdir[i])).normalized;
                if (tangent.sqrMagnitude < 0.5f)
                    tangent = normal.sqrMagnitude < 1e-12f ? Vector3.right
                        : Vector3.Cross(normal, MathF.Abs(normal.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                float w = Vector3.Dot(Vector3.Cross(normal, tangent), tdir[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(tangent.x, tangent.y, tangent.z, w);
            }
            tangentArray = result;
        }

        internal override void OnCloned(Object original)
        {
            vertexArray = Copy(vertexArray); normalArray = Copy(normalArray); tangentArray = Copy(tangentArray);
            triangleArray = Copy(triangleArray); bindposeArray = Copy(bindposeArray); boneWeightArray = Copy(boneWeightArray);
            uvChannels = Array.ConvertAll(uvChannels, Copy);
            instanceOwner = null;
        }

        private static T[] Copy<T>(T[] source) => source == null ? Array.Empty<T>() : (T[])source.Clone();

        private T[] Read<T>(T[] data, string channel)
        {
            if (readable) return Copy(data);
            Debug.LogError("Not allowed to access " + channel + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return Array.Empty<T>();
        }

        private bool Writable(string channel)
        {
            if (readable) return true;
            Debug.LogError("Not allowed to access " + channel + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }

        private void SetChannel<T>(ref T[] target, T[] value, string channel)
        {
            if (!Writable(channel)) return;
            T[] copy = Copy(value);
            if (copy.Length != 0 && copy.Length != vertexArray.Length)
            {
                Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            target = copy;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        // The first use makes a copy of the shared mesh that belongs to this filter, as Unity does.
        public Mesh mesh
        {
            get
            {
                Mesh shared = sharedMesh;
                if (shared && shared.instanceOwner == this) return shared;
                Mesh instance = shared ? Instantiate(shared) : new Mesh();
                instance.name = shared ? shared.name + " Instance" : "";
                instance.instanceOwner = this;
                sharedMesh = instance;
                return instance;
            }
            set => sharedMesh = value;
        }
    }
}
