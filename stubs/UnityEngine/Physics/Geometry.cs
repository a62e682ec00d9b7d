// Part of the Unity engine stand-in: the shape geometry behind the physics queries (ray and sweep tests), in doubles.
// A shape is a core (a segment, a point being a segment of length 0, or an oriented box) grown by a radius:
// a capsule is a segment plus radius, a box collider is a box plus radius 0.
using System;

namespace UnityEngine
{
    internal struct D3
    {
        public double x, y, z;
        public D3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public D3(Vector3 v) { x = v.x; y = v.y; z = v.z; }
        public static D3 operator +(D3 a, D3 b) => new D3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static D3 operator -(D3 a, D3 b) => new D3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static D3 operator -(D3 a) => new D3(-a.x, -a.y, -a.z);
        public static D3 operator *(D3 a, double d) => new D3(a.x * d, a.y * d, a.z * d);
        public static double Dot(D3 a, D3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public double Length => Math.Sqrt(x * x + y * y + z * z);
        public D3 Normalized { get { double m = Length; return m > 0 ? this * (1 / m) : this; } }
        public double this[int i] => i == 0 ? x : i == 1 ? y : z;
        public Vector3 ToVector3() => new Vector3((float)x, (float)y, (float)z);
    }

    internal struct Shape
    {
        public bool IsBox;
        public D3 A, B;             // capsule: segment ends (equal for a sphere)
        public double Radius;       // capsule radius; 0 for a box
        public D3 Center, Half;     // box: centre and half extents along its axes
        public D3 X, Y, Z;          // box: unit axes

        public D3 Axis(int i) => i == 0 ? X : i == 1 ? Y : Z;

        public Shape Moved(D3 offset)
        {
            Shape s = this;
            s.A += offset; s.B += offset; s.Center += offset;
            return s;
        }

        public void GetBounds(out D3 min, out D3 max)
        {
            if (IsBox)
            {
                var e = new D3(
                    Math.Abs(X.x) * Half.x + Math.Abs(Y.x) * Half.y + Math.Abs(Z.x) * Half.z,
                    Math.Abs(X.y) * Half.x + Math.Abs(Y.y) * Half.y + Math.Abs(Z.y) * Half.z,
                    Math.Abs(X.z) * Half.x + Math.Abs(Y.z) * Half.y + Math.Abs(Z.z) * Half.z);
                min = Center - e; max = Center + e;
                return;
            }
            var r = new D3(Radius, Radius, Radius);
            min = new D3(Math.Min(A.x, B.x), Math.Min(A.y, B.y), Math.Min(A.z, B.z)) - r;
            max = new D3(Math.Max(A.x, B.x), Math.Max(A.y, B.y), Math.Max(A.z, B.z)) + r;
        }

        public D3 ToLocal(D3 p) { D3 d = p - Center; return new D3(D3.Dot(d, X), D3.Dot(d, Y), D3.Dot(d, Z)); }
        public D3 ToWorld(D3 l) => Center + X * l.x + Y * l.y + Z * l.z;
        public D3 Corner(int i) => ToWorld(new D3((i & 1) == 0 ? -Half.x : Half.x, (i & 2) == 0 ? -Half.y : Half.y, (i & 4) == 0 ? -Half.z : Half.z));
    }

    internal static class Geometry
    {
        private const double Touch = 1e-6;     // a separation at or below this is contact
        private const double MinStep = 1e-3;   // the smallest advance of a sweep before bisection

        // Separation of two shapes (0 or less when they touch or overlap) and the closest points of their cores.
        // centred: where a segment lies along a box face, the middle of the touching stretch rather than any point of it.
        public static double Distance(in Shape a, in Shape b, out D3 pa, out D3 pb, bool centred = false)
        {
            if (!a.IsBox && !b.IsBox) return SegmentSegment(a.A, a.B, b.A, b.B, out pa, out pb) - a.Radius - b.Radius;
            if (!a.IsBox) return SegmentBox(a.A, a.B, b, out pa, out pb, centred) - a.Radius;
            if (!b.IsBox) return SegmentBox(b.A, b.B, a, out pb, out pa, centred) - b.Radius;
            // Two boxes: their closest points always include a point on an edge of one of them.
            double best = double.MaxValue;
            pa = pb = default;
            for (int pass = 0; pass < 2; pass++)
            {
                Shape edges = pass == 0 ? a : b, other = pass == 0 ? b : a;
                for (int i = 0; i < 8; i++)
                    for (int bit = 1; bit < 8; bit <<= 1)
                    {
                        if ((i & bit) != 0) continue;
                        double d = SegmentBox(edges.Corner(i), edges.Corner(i | bit), other, out D3 onEdge, out D3 onOther);
                        if (d >= best) continue;
                        best = d;
                        if (pass == 0) { pa = onEdge; pb = onOther; } else { pa = onOther; pb = onEdge; }
                    }
            }
            return best;
        }

        // Closest points of segments p1-q1 and p2-q2; returns their distance.
        public static double SegmentSegment(D3 p1, D3 q1, D3 p2, D3 q2, out D3 c1, out D3 c2)
        {
            D3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            double a = D3.Dot(d1, d1), e = D3.Dot(d2, d2), f = D3.Dot(d2, r);
            double s, t;
            const double eps = 1e-18;
            if (a <= eps && e <= eps) { s = t = 0; }
            else if (a <= eps) { s = 0; t = Math.Clamp(f / e, 0, 1); }
            else
            {
                double c = D3.Dot(d1, r);
                if (e <= eps) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                else
                {
                    double b = D3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > eps ? Math.Clamp((b * f - c * e) / denom, 0, 1) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                    else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return (c1 - c2).Length;
        }

        // Closest points of segment p-q and a box; returns their distance (0 when the segment enters the box).
        // The squared distance to a convex box is convex along the segment, so a ternary search finds its minimum.
        public static double SegmentBox(D3 p, D3 q, in Shape box, out D3 onSegment, out D3 onBox, bool centred = false)
        {
            D3 lp = box.ToLocal(p), lq = box.ToLocal(q), h = box.Half;
            double lo = 0, hi = 1;
            if ((lq - lp).Length > 1e-12)
                for (int i = 0; i < 48; i++)
                {
                    double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                    if (SqrToBox(lp + (lq - lp) * m1, h) <= SqrToBox(lp + (lq - lp) * m2, h)) hi = m2; else lo = m1;
                }
            double t = (lo + hi) / 2;
            if (centred && (lq - lp).Length > 1e-12)
            {
                // The points within 1e-9 of the least distance form one stretch of the segment; take its middle.
                double limit = Math.Sqrt(SqrToBox(lp + (lq - lp) * t, h)) + 1e-9;
                bool Near(double u) => Math.Sqrt(SqrToBox(lp + (lq - lp) * u, h)) <= limit;
                double a0 = 0, a1 = t, b0 = t, b1 = 1;
                for (int i = 0; i < 50; i++)
                {
                    double m = (a0 + a1) / 2; if (Near(m)) a1 = m; else a0 = m;
                    m = (b0 + b1) / 2; if (Near(m)) b0 = m; else b1 = m;
                }
                t = (Near(0) ? 0 : a1) / 2 + (Near(1) ? 1 : b0) / 2;
            }
            D3 local = lp + (lq - lp) * t;
            D3 clamped = Clamp(local, h);
            onSegment = p + (q - p) * t;
            onBox = box.ToWorld(clamped);
            return (local - clamped).Length;
        }

        private static D3 Clamp(D3 l, D3 h) => new D3(Math.Clamp(l.x, -h.x, h.x), Math.Clamp(l.y, -h.y, h.y), Math.Clamp(l.z, -h.z, h.z));
        private static double SqrToBox(D3 l, D3 h) { D3 d = l - Clamp(l, h); return D3.Dot(d, d); }

        // Sweeps shape a along the unit direction up to maxDistance against shape b. Misses b when they already
        // overlap at the start. Conservative advancement (moving by the current separation can never pass through)
        // with a 1 mm floor, and bisection once a step ends in contact.
        public static bool Sweep(in Shape a, in Shape b, D3 dir, double maxDistance, out double distance, out D3 point, out D3 normal)
        {
            distance = 0; point = normal = default;
            // Broad phase: the range of travel over which the two bounding boxes overlap.
            a.GetBounds(out D3 amin, out D3 amax);
            b.GetBounds(out D3 bmin, out D3 bmax);
            D3 half = (amax - amin) * 0.5, from = (amin + amax) * 0.5;
            if (!RaySlabs(from, dir, bmin - half, bmax + half, out double enter, out double exit)) return false;
            double start = Math.Max(0, enter), end = Math.Min(maxDistance, exit);
            if (start > end) return false;

            double s = start, d = Distance(a.Moved(dir * s), b, out _, out _);
            if (s == 0 && d <= 0) return false;
            double contact = s, before = s;
            if (d > Touch)
            {
                bool hit = false;
                for (int guard = 0; guard < 1000000 && s < end; guard++)
                {
                    double next = Math.Min(end, s + Math.Max(d, MinStep));
                    double dn = Distance(a.Moved(dir * next), b, out _, out _);
                    if (dn <= Touch)
                    {
                        double lo = s, hi = next;
                        for (int i = 0; i < 50; i++)
                        {
                            double mid = (lo + hi) / 2;
                            if (Distance(a.Moved(dir * mid), b, out _, out _) <= Touch) hi = mid; else lo = mid;
                        }
                        contact = hi; before = lo; hit = true;
                        break;
                    }
                    s = next; d = dn;
                }
                if (!hit) return false;
            }
            Distance(a.Moved(dir * before), b, out D3 pa, out D3 pb, true);
            D3 n = pa - pb;
            normal = n.Length > 1e-12 ? n.Normalized : -dir;
            point = pb + normal * b.Radius;
            distance = contact;
            return true;
        }

        // Ray against an axis-aligned box: the entry and exit distances along the ray (unbounded either way).
        private static bool RaySlabs(D3 origin, D3 dir, D3 min, D3 max, out double enter, out double exit)
        {
            enter = double.NegativeInfinity; exit = double.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-12)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) return false;
                    continue;
                }
                double t1 = (min[i] - origin[i]) / dir[i], t2 = (max[i] - origin[i]) / dir[i];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            return enter <= exit;
        }

        // Ray (unit direction) against a shape; a ray starting inside the shape does not hit it.
        public static bool Raycast(in Shape s, D3 origin, D3 dir, double maxDistance, out double distance, out D3 normal)
        {
            distance = double.PositiveInfinity; normal = default;
            if (s.IsBox)
            {
                D3 o = s.ToLocal(origin), d = new D3(D3.Dot(dir, s.X), D3.Dot(dir, s.Y), D3.Dot(dir, s.Z));
                double enter = double.NegativeInfinity, exit = double.PositiveInfinity;
                int face = -1;
                for (int i = 0; i < 3; i++)
                {
                    double h = s.Half[i];
                    if (Math.Abs(d[i]) < 1e-12)
                    {
                        if (Math.Abs(o[i]) > h) return false;
                        continue;
                    }
                    double t1 = (-h - o[i]) / d[i], t2 = (h - o[i]) / d[i];
                    if (Math.Min(t1, t2) > enter) { enter = Math.Min(t1, t2); face = i; }
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (face < 0 || enter > exit || enter < 0 || enter > maxDistance) return false;
                distance = enter;
                normal = s.Axis(face) * (d[face] > 0 ? -1 : 1);
                return true;
            }
            if (SegmentSegment(origin, origin, s.A, s.B, out _, out _) <= s.Radius) return false;
            D3 axis = s.B - s.A;
            double length = axis.Length, r2 = s.Radius * s.Radius;
            axis = length > 1e-12 ? axis * (1 / length) : new D3(0, 1, 0);
            // The side of the capsule: an infinite cylinder, kept between the two ends.
            D3 m = origin - s.A;
            D3 dp = dir - axis * D3.Dot(dir, axis), mp = m - axis * D3.Dot(m, axis);
            double qa = D3.Dot(dp, dp), qb = D3.Dot(mp, dp), qc = D3.Dot(mp, mp) - r2;
            if (length > 1e-12 && qa > 1e-18 && qb * qb - qa * qc >= 0)
            {
                double t = (-qb - Math.Sqrt(qb * qb - qa * qc)) / qa;
                double along = D3.Dot(m + dir * t, axis);
                if (t >= 0 && along >= 0 && along <= length)
                {
                    distance = t;
                    normal = (origin + dir * t - (s.A + axis * along)).Normalized;
                }
            }
            // The two end spheres.
            foreach (D3 c in new[] { s.A, s.B })
            {
                D3 mc = origin - c;
                double b = D3.Dot(mc, dir), disc = b * b - (D3.Dot(mc, mc) - r2);
                if (disc < 0) continue;
                double t = -b - Math.Sqrt(disc);
                if (t >= 0 && t < distance) { distance = t; normal = (origin + dir * t - c).Normalized; }
            }
            return distance <= maxDistance;
        }
    }
}
