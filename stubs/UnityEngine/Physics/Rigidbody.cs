// Unity engine stand-in: Rigidbody. No forces, gravity or collision response are simulated: each physics step moves a
// non-kinematic body by its velocity; useGravity, mass and the rest are stored.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float mass { get; set; } = 1f;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        // Moves the body at once (there is no interpolation to the next step here).
        internal void Step(float dt)
        {
            if (isKinematic) return;
            transform.position += velocity * dt;
        }

        // Sweeps this body's enabled solid colliders along direction against every other enabled collider on an
        // active object; one hit per pair that touches within maxDistance, in no particular order.
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance = Mathf.Infinity,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            D3 dir = new D3(direction).Normalized;
            if (dir.Length < 0.5) return hits.ToArray();
            var own = new List<Shape>();
            var others = new List<(Collider, Shape)>();
            foreach (Collider c in Physics.ActiveColliders())
            {
                if (!c.GetShape(out Shape shape)) continue;
                if (c.attachedRigidbody == this) { if (!c.isTrigger) own.Add(shape); }
                else if (!c.isTrigger || queryTriggerInteraction == QueryTriggerInteraction.Collide) others.Add((c, shape));
            }
            foreach (Shape a in own)
                foreach (var (collider, b) in others)
                    if (Geometry.Sweep(a, b, dir, maxDistance, out double distance, out D3 point, out D3 normal))
                        hits.Add(new RaycastHit { hitCollider = collider, distance = (float)distance, point = point.ToVector3(), normal = normal.ToVector3() });
            return hits.ToArray();
        }
    }
}
