// Unity engine stand-in: ParticleSystem (modules that write through; Simulate emits particles over the shape) and ParticleSystemForceField.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, MeshRenderer = 13 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemForceFieldShape { Sphere = 0, Hemisphere = 1, Cylinder = 2, Box = 3 }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// One fixed-seed generator is shared by every system here, so runs repeat the same draws.
        /// Unity seeds each system separately, automatically by default.
        /// </summary>
        private static readonly System.Random Random = new(0x5eed);
        /// <summary>
        /// The cap is fixed here and has no setting. Unity exposes it as main.maxParticles, whose
        /// default is 1000.
        /// </summary>
        private const int MaxParticles = 1000;

        internal struct Particle { public Vector3 position; public float age, lifetime, size; }

        private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        private Mesh shapeMesh;
        private MeshRenderer shapeMeshRenderer;
        private Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;
        private bool loop = true, prewarm, playOnAwake = true;
        private float duration = 5f;
        /// <summary>
        /// This value is stored but never read. Particles are placed in world space whatever it
        /// says, while Unity moves Local-space particles along with the transform.
        /// </summary>
        private ParticleSystemSimulationSpace simulationSpace;
        private ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        private MinMaxCurve startLifetime = 5f, startSize = 1f;
        private bool emissionEnabled = true;
        private MinMaxCurve rateOverTime = 10f;
        private List<Particle> particles = new();
        private float time, emitRemainder;

        public ShapeModule shape => new ShapeModule(this);
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public int particleCount => particles.Count;

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = 0f; constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            /// <summary>
            /// Curve and TwoCurves modes fall through to constantMax because no curves are kept.
            /// Unity samples the curves in those modes.
            /// </summary>
            internal float Evaluate() => mode == ParticleSystemCurveMode.TwoConstants
                ? constantMin + (constantMax - constantMin) * (float)Random.NextDouble() : constantMax;
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public Mesh mesh { get => s.shapeMesh; set => s.shapeMesh = value; }
            public MeshRenderer meshRenderer { get => s.shapeMeshRenderer; set => s.shapeMeshRenderer = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        // Advances the system by t seconds (restart: from empty, after a prewarm cycle when looping with prewarm). Particles age
        // and die after their lifetime; rate x t new ones are emitted (spread over the interval, and only within the duration
        // when not looping), each at a random point of the shape, kept in world space. fixedTimeStep makes no difference here.
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            if (withChildren)
                foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
                    if (child != this) child.Simulate(t, false, restart, fixedTimeStep);
            if (restart)
            {
                particles.Clear();
                time = emitRemainder = 0f;
                if (prewarm && loop) Advance(duration);
            }
            Advance(t);
        }

        private void Advance(float t)
        {
            if (t <= 0f) return;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle p = particles[i];
                p.age += t;
                if (p.age >= p.lifetime) particles.RemoveAt(i); else particles[i] = p;
            }
            float window = loop ? t : Mathf.Clamp(duration - time, 0f, t);
            time += t;
            if (!emissionEnabled || window <= 0f) return;
            float exact = rateOverTime.Evaluate() * window + emitRemainder;
            int count = Math.Max(0, (int)MathF.Floor(exact));
            emitRemainder = exact - count;
            Emitter emitter = MakeEmitter();
            for (int k = 0; k < count && particles.Count < MaxParticles; k++)
            {
                float age = t - window * (k + 0.5f) / count;
                float lifetime = startLifetime.Evaluate();
                if (age >= lifetime) continue;
                // Particles never move after emission, since there is no start speed or velocity.
                // In Unity the default start speed carries them away from the shape.
                particles.Add(new Particle { position = emitter.Next(), age = age, lifetime = lifetime, size = startSize.Evaluate() });
            }
        }

        private Emitter MakeEmitter()
        {
            Transform space = transform;
            Mesh mesh = null;
            if (shapeType == ParticleSystemShapeType.Mesh) mesh = shapeMesh;
            else if (shapeType == ParticleSystemShapeType.MeshRenderer && shapeMeshRenderer)
            {
                space = shapeMeshRenderer.transform;
                MeshFilter filter = shapeMeshRenderer.GetComponent<MeshFilter>();
                mesh = filter ? filter.sharedMesh : null;
            }
            Matrix4x4 toWorld = scalingMode == ParticleSystemScalingMode.Local && space == transform
                ? Matrix4x4.TRS(transform.position, transform.rotation, transform.localScale)
                : space.localToWorldMatrix;
            return new Emitter(shapeType, mesh, toWorld * Matrix4x4.TRS(shapePosition, Quaternion.Euler(shapeRotation), shapeScale));
        }

        // Picks emission points: on a mesh, a triangle by area and a uniform point on it; otherwise within the unit shape.
        private sealed class Emitter
        {
            private readonly ParticleSystemShapeType type;
            private readonly Matrix4x4 toWorld;
            private readonly Vector3[] vertices;
            private readonly int[] triangles;
            private readonly float[] cumulativeArea;

            public Emitter(ParticleSystemShapeType type, Mesh mesh, Matrix4x4 toWorld)
            {
                this.type = type;
                this.toWorld = toWorld;
                if (!mesh || !mesh.isReadable) return;
                vertices = mesh.vertices;
                triangles = mesh.triangles;
                cumulativeArea = new float[triangles.Length / 3];
                float total = 0f;
                for (int i = 0; i < cumulativeArea.Length; i++)
                {
                    Vector3 a = vertices[triangles[3 * i]], b = vertices[triangles[3 * i + 1]], c = vertices[triangles[3 * i + 2]];
                    total += Vector3.Cross(b - a, c - a).magnitude * 0.5f;
                    cumulativeArea[i] = total;
                }
                if (cumulativeArea.Length == 0 || total <= 0f) cumulativeArea = null;
            }

            public Vector3 Next()
            {
                Vector3 local;
                if (cumulativeArea != null)
                {
                    float pick = (float)Random.NextDouble() * cumulativeArea[^1];
                    int i = Array.BinarySearch(cumulativeArea, pick);
                    if (i < 0) i = ~i;
                    i = Math.Min(i, cumulativeArea.Length - 1);
                    float u = (float)Random.NextDouble(), v = (float)Random.NextDouble();
                    if (u + v > 1f) { u = 1f - u; v = 1f - v; }
                    Vector3 a = vertices[triangles[3 * i]], b = vertices[triangles[3 * i + 1]], c = vertices[triangles[3 * i + 2]];
                    local = a + (b - a) * u + (c - a) * v;
                }
                else if (type == ParticleSystemShapeType.Box)
                    local = new Vector3(Unit() * 0.5f, Unit() * 0.5f, Unit() * 0.5f);
                else if (type == ParticleSystemShapeType.Cone)
                    do local = new Vector3(Unit(), Unit(), 0f); while (local.sqrMagnitude > 1f); // the cone's base: a unit disc across its axis (z)
                else if (type == ParticleSystemShapeType.Hemisphere)
                {
                    local = InBall();
                    local.z = MathF.Abs(local.z);
                }
                else local = InBall();
                return toWorld.MultiplyPoint3x4(local);
            }

            private static float Unit() => (float)Random.NextDouble() * 2f - 1f;
            private static Vector3 InBall()
            {
                while (true)
                {
                    var p = new Vector3(Unit(), Unit(), Unit());
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }
    }

    public sealed class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape { get; set; } = ParticleSystemForceFieldShape.Sphere;
        public float startRange { get; set; }
        public float endRange { get; set; } = 1f;
    }
}
