// Unity engine stand-in: Camera (no drawing: Render clears its target to the background colour), Light, RenderSettings,
// ReflectionProbe and SystemInfo.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> Cameras = new();
        /// <summary>
        /// The near and far planes are fixed at these values in this stub, while Unity's Camera
        /// exposes them as the settable nearClipPlane and farClipPlane properties, whose defaults
        /// are these same numbers.
        /// </summary>
        private const float NearClip = 0.3f, FarClip = 1000f;

        public Camera() { Cameras.Add(this); }
        internal override void OnDestroyed() => Cameras.Remove(this);

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in Cameras)
                    if (c.Live && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }

        // Clears the target texture as the camera's clear flags say (a skybox counts as the background colour); it draws no meshes.
        public void Render()
        {
            if (!targetTexture || clearFlags == CameraClearFlags.Depth || clearFlags == CameraClearFlags.Nothing) return;
            Array.Fill(targetTexture.Pixels, backgroundColor);
        }

        private bool Live => !destroyed && owner != null && enabled && owner.activeInHierarchy;

        internal static bool Sees(Bounds bounds, int layer)
        {
            foreach (Camera c in Cameras)
            {
                if (!c.Live || (c.cullingMask & (1 << layer)) == 0) continue;
                float depth = Vector3.Dot(bounds.center - c.transform.position, c.transform.forward), radius = bounds.extents.magnitude;
                if (depth + radius >= NearClip && depth - radius <= FarClip) return true;
            }
            return false;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static Texture customReflectionTexture { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Light sun { get; set; }
    }

    public sealed class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public Texture customBakedTexture { get; set; }
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public float intensity { get; set; } = 1f;
        public int importance { get; set; } = 1;
        public float blendDistance { get; set; } = 1f;
    }

    /// <summary>
    /// When -nographics is absent, this stub always reports Vulkan, while Unity reports whichever
    /// graphics API the player actually runs on.
    /// </summary>
    public static class SystemInfo
    {
        // Null when the process was started with -nographics, as a batch-mode player has no graphics device.
        public static GraphicsDeviceType graphicsDeviceType { get; } =
            Array.Exists(Environment.GetCommandLineArgs(), a => string.Equals(a, "-nographics", StringComparison.OrdinalIgnoreCase))
                ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }
}
