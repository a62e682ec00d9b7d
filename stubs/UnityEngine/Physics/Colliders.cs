// Unity engine stand-in: Collider, BoxCollider and CapsuleCollider, whose world shape follows their transform live.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The nearest Rigidbody on this object or its parents.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = owner ? transform : null; t != null; t = t.parent)
                    if (t.gameObject.GetComponent(typeof(Rigidbody)) is Rigidbody body) return body;
                return null;
            }
        }

        public Bounds bounds
        {
            get
            {
                if (!GetShape(out Shape shape)) return new Bounds(transform.position, Vector3.zero);
                shape.GetBounds(out D3 min, out D3 max);
                var b = new Bounds();
                b.SetMinMax(min.ToVector3(), max.ToVector3());
                return b;
            }
        }

        // The collider's shape in world space; false for a collider type with no shape here.
        internal virtual bool GetShape(out Shape shape) { shape = default; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool GetShape(out Shape shape)
        {
            Transform t = transform;
            Quaternion r = t.rotation;
            Vector3 scale = t.lossyScale;
            shape = new Shape
            {
                IsBox = true,
                Center = new D3(t.TransformPoint(center)),
                Half = new D3(Math.Abs(size.x * scale.x) / 2.0, Math.Abs(size.y * scale.y) / 2.0, Math.Abs(size.z * scale.z) / 2.0),
                X = new D3(r * Vector3.right).Normalized,
                Y = new D3(r * Vector3.up).Normalized,
                Z = new D3(r * Vector3.forward).Normalized,
            };
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;  // 0 = X, 1 = Y, 2 = Z

        // The radius scales by the larger of the two other axes' scale, the height by the axis' own.
        internal override bool GetShape(out Shape shape)
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            int axis = Math.Clamp(direction, 0, 2);
            double r = Math.Abs(radius) * Math.Max(Math.Abs(scale[(axis + 1) % 3]), Math.Abs(scale[(axis + 2) % 3]));
            double half = Math.Max(0, Math.Abs(height * scale[axis]) / 2 - r);
            var local = new Vector3 { [axis] = 1f };
            D3 dir = new D3(t.rotation * local).Normalized, c = new D3(t.TransformPoint(center));
            shape = new Shape { A = c - dir * half, B = c + dir * half, Radius = r };
            return true;
        }
    }
}
