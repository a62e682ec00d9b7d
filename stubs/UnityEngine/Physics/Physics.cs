// Unity engine stand-in: Physics (raycasts against box and capsule colliders, the fixed-step body update), RaycastHit
// and QueryTriggerInteraction. Queries read the transforms live, so SyncTransforms has nothing to do.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Collider hitCollider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
        public Rigidbody rigidbody => hitCollider ? hitCollider.attachedRigidbody : null;
        // The hit rigidbody's transform, else the collider's.
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                return body ? body.transform : hitCollider ? hitCollider.transform : null;
            }
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);  // every layer but "Ignore Raycast"

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);  // stored; nothing falls

        public static void SyncTransforms() { }

        // The nearest hit among enabled colliders on active objects whose layer is in layerMask; UseGlobal
        // counts as Ignore (triggers are skipped). A ray starting inside a collider does not hit it.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            D3 dir = new D3(direction).Normalized, from = new D3(origin);
            if (dir.Length < 0.5) return false;
            double best = double.PositiveInfinity;
            foreach (Collider c in ActiveColliders())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction != QueryTriggerInteraction.Collide) continue;
                if (!c.GetShape(out Shape shape)) continue;
                if (!Geometry.Raycast(shape, from, dir, maxDistance, out double distance, out D3 normal) || distance >= best) continue;
                best = distance;
                hitInfo = new RaycastHit { hitCollider = c, distance = (float)distance, point = (from + dir * distance).ToVector3(), normal = normal.ToVector3() };
            }
            return best < double.PositiveInfinity;
        }

        internal static List<Collider> ActiveColliders()
        {
            var result = new List<Collider>();
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                foreach (Component c in go.Components)
                    if (c is Collider collider && !collider.destroyed && collider.enabled) result.Add(collider);
            }
            return result;
        }

        // After each FixedUpdate round: every non-kinematic Rigidbody on an active object moves by its velocity.
        internal static void Step(float dt)
        {
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                foreach (Component c in go.Components.ToArray())
                    if (c is Rigidbody body && !body.destroyed) body.Step(dt);
            }
        }
    }
}
