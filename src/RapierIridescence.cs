/*
 * Colours a weapon mesh by viewing angle. Palette builds a 256 by 1 gradient from six colour
 * stops. While the main camera is within 40 units and the renderer is visible, LateUpdate rewrites
 * each vertex's UV at most every 0.05 seconds of unscaled time: u rises as the surface turns
 * edge-on to the camera plus Perlin noise, and v stays at 0.5.
 */
using UnityEngine;

namespace AlternatingRapier
{
    public sealed class RapierIridescence : MonoBehaviour
    {
        private Mesh mesh;
        private Vector3[] positions, normals;
        private Vector2[] uv;
        private Renderer target;
        private float nextUpdate;

        internal static Texture2D Palette()
        {
            var result = new Texture2D(256, 1, TextureFormat.RGBA32, false, true)
            { name = "Veilneedle iridescence", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            for (int x = 0; x < 256; ++x)
            {
                float t = x / 255f;
                // Finds the segment containing t; at t 0.5 it stops at i 2 and blends Colors[2]
                // toward Colors[3] by InverseLerp(0.43, 0.63, 0.5) = 0.35.
                int i = 0; while (i < 4 && t > Stops[i + 1]) ++i;
                result.SetPixel(x, 0, Color.Lerp(Colors[i], Colors[i + 1], Mathf.InverseLerp(Stops[i], Stops[i + 1], t)));
            }
            result.Apply();
            return result;
        }

        private void LateUpdate()
        {
            var camera = Camera.main;
            if (!camera || Time.unscaledTime < nextUpdate) return;
            nextUpdate = Time.unscaledTime + .05f;
            // Squared distance against 40 squared avoids a square root.
            if ((camera.transform.position - transform.position).sqrMagnitude > 40f * 40f) return;
            if (!target) target = GetComponent<Renderer>();
            if (!target || !target.isVisible) return;
            UpdateView(camera);
        }

        internal void UpdateView(Camera camera)
        {
            if (!mesh)
            {
                // MeshFilter.mesh gives a per-object copy, so editing UVs leaves shared meshes
                // alone; OnDestroy destroys that copy.
                mesh = GetComponent<MeshFilter>().mesh;
                mesh.MarkDynamic();
                positions = mesh.vertices; normals = mesh.normals;
                uv = new Vector2[positions.Length];
            }
            for (int i = 0; i < uv.Length; ++i)
            {
                var toCamera = (camera.transform.position - transform.TransformPoint(positions[i])).normalized;
                // Zero for a normal pointing at the camera, one when edge-on.
                float facing = 1f - Mathf.Abs(Vector3.Dot(transform.TransformDirection(normals[i]).normalized, toCamera));
                float jitter = Mathf.PerlinNoise(positions[i].x * 15f + 4f, positions[i].y * 15f + positions[i].z * 7f) * .45f;
                // Facing 0.3 with jitter 0.2 gives u 0.8; values past 1 clamp to the palette's
                // last colour.
                uv[i] = new Vector2(Mathf.Clamp01(facing * 2f + jitter), .5f);
            }
            mesh.uv = uv;
        }

        private void OnDestroy() { if (mesh) Object.Destroy(mesh); }

        /// <summary>
        /// Six stops paired with six colours; the search bound of 4 keeps i + 1 inside both arrays.
        /// </summary>
        private static readonly float[] Stops = { 0, .2f, .43f, .63f, .8f, 1 };
        private static readonly Color[] Colors =
        {
            new Color(.22f, .36f, .44f), new Color(.11f, .46f, .52f),
            new Color(.32f, .17f, .46f), new Color(.42f, .27f, .40f),
            new Color(.17f, .39f, .49f), new Color(.48f, .57f, .61f)
        };
    }
}
