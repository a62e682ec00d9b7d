// Unity engine stand-in: Renderer and its kinds (MeshRenderer, SkinnedMeshRenderer, ParticleSystemRenderer), and LODGroup.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0) materials = new Material[1];
                materials[0] = value;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        // Visible when drawn and some enabled camera that renders its layer has it within its near and far planes.
        public bool isVisible => enabled && gameObject.activeInHierarchy && Camera.Sees(bounds, gameObject.layer);

        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh(out Transform space);
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Matrix4x4 toWorld = space.localToWorldMatrix;
                var result = new Bounds(toWorld.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                    result.Encapsulate(toWorld.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
                return result;
            }
        }

        /// <summary>
        /// The base class and ParticleSystemRenderer have no mesh, so their bounds are a zero-size
        /// box at the transform position. Unity's particle renderer bounds enclose its particles.
        /// </summary>
        internal virtual Mesh BoundsMesh(out Transform space) { space = transform; return null; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh(out Transform space)
        {
            space = transform;
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter ? filter.sharedMesh : null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneArray = Array.Empty<Transform>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])boneArray.Clone(); set => boneArray = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone(); }

        // The bind-pose mesh bounds, placed at the root bone (or this object) as Unity's local bounds are.
        internal override Mesh BoundsMesh(out Transform space)
        {
            space = rootBone ? rootBone : transform;
            return sharedMesh;
        }
    }

    public class ParticleSystemRenderer : Renderer { }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }
}
