// Plain stand-in for the Unity engine, written from this project's callers: a particle system that holds its settings and counts its particles over engine time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemScalingMode { Hierarchy }
    public enum ParticleSystemShapeType { Cone }
    public enum ParticleSystemSimulationSpace { Local }
    public enum ParticleSystemStopAction { None }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            // A curve is read at the system's normalized time, a constant range at a random point.
            internal float Evaluate(float time, float random) => curve != null ? curveMultiplier * curve.Evaluate(time) : Mathf.Lerp(constantMin, constantMax, random);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }

        public struct Particle
        {
            public Vector3 position;
            public Color32 startColor;
            public float startSize, startLifetime, remainingLifetime;
        }

        // Every setting lives here, so that a cloned system gets its own copy.
        internal struct Settings
        {
            public float duration; public bool loop, playOnAwake; public int maxParticles;
            public ParticleSystemScalingMode scalingMode; public ParticleSystemSimulationSpace simulationSpace; public ParticleSystemStopAction stopAction;
            public MinMaxGradient startColor; public MinMaxCurve startLifetime, startRotation, startSize, startSpeed;
            public bool emission; public MinMaxCurve rateOverTime; public Burst[] bursts;
            public ParticleSystemShapeType shapeType; public float radius, radiusThickness, angle; public Vector3 shapeRotation;
            public bool colorBySpeed, textureSheet, colorOverLifetime; public MinMaxGradient lifetimeColor;
            public bool trails, trailInherit; public MinMaxGradient trailLifetimeColor, colorOverTrail;
            public bool rotation; public MinMaxCurve rotationZ;
            public bool velocity; public ParticleSystemSimulationSpace velocitySpace; public MinMaxCurve orbitalY;
        }

        internal Settings d = new Settings { duration = 5f, loop = true, playOnAwake = true, maxParticles = 1000, startColor = Color.white,
            startLifetime = 5f, startSize = 1f, startSpeed = 5f, emission = true, rateOverTime = 10f, bursts = Array.Empty<Burst>(),
            radius = 1f, radiusThickness = 1f, angle = 25f, lifetimeColor = Color.white, trailLifetimeColor = Color.white, colorOverTrail = Color.white,
            rotationZ = 0f, orbitalY = 0f };

        public struct MainModule
        {
            internal ParticleSystem s;
            public float duration { get => s.d.duration; set => s.d.duration = value; }
            public bool loop { get => s.d.loop; set => s.d.loop = value; }
            /// <summary>
            /// Nothing in this stub reads playOnAwake, so a system stays stopped until Play or
            /// Simulate is called. In Unity, the system starts playing when it awakes.
            /// </summary>
            public bool playOnAwake { get => s.d.playOnAwake; set => s.d.playOnAwake = value; }
            public int maxParticles { get => s.d.maxParticles; set => s.d.maxParticles = value; }
            public ParticleSystemScalingMode scalingMode { get => s.d.scalingMode; set => s.d.scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.d.simulationSpace; set => s.d.simulationSpace = value; }
            public ParticleSystemStopAction stopAction { get => s.d.stopAction; set => s.d.stopAction = value; }
            public MinMaxGradient startColor { get => s.d.startColor; set => s.d.startColor = value; }
            public MinMaxCurve startLifetime { get => s.d.startLifetime; set => s.d.startLifetime = value; }
            public MinMaxCurve startRotation { get => s.d.startRotation; set => s.d.startRotation = value; }
            public MinMaxCurve startSize { get => s.d.startSize; set => s.d.startSize = value; }
            public MinMaxCurve startSpeed { get => s.d.startSpeed; set => s.d.startSpeed = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.d.emission; set => s.d.emission = value; }
            public MinMaxCurve rateOverTime { get => s.d.rateOverTime; set => s.d.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => s.d.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            internal ParticleSystem s;
            public ParticleSystemShapeType shapeType { get => s.d.shapeType; set => s.d.shapeType = value; }
            public float radius { get => s.d.radius; set => s.d.radius = value; }
            public float radiusThickness { get => s.d.radiusThickness; set => s.d.radiusThickness = value; }
            public float angle { get => s.d.angle; set => s.d.angle = value; }
            public Vector3 rotation { get => s.d.shapeRotation; set => s.d.shapeRotation = value; }
        }

        public struct ColorBySpeedModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.d.colorBySpeed; set => s.d.colorBySpeed = value; }
        }

        public struct TextureSheetAnimationModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.d.textureSheet; set => s.d.textureSheet = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.d.colorOverLifetime; set => s.d.colorOverLifetime = value; }
            public MinMaxGradient color { get => s.d.lifetimeColor; set => s.d.lifetimeColor = value; }
        }

        public struct TrailModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.d.trails; set => s.d.trails = value; }
            public bool inheritParticleColor { get => s.d.trailInherit; set => s.d.trailInherit = value; }
            public MinMaxGradient colorOverLifetime { get => s.d.trailLifetimeColor; set => s.d.trailLifetimeColor = value; }
            public MinMaxGradient colorOverTrail { get => s.d.colorOverTrail; set => s.d.colorOverTrail = value; }
        }

        public struct RotationOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.d.rotation; set => s.d.rotation = value; }
            public MinMaxCurve z { get => s.d.rotationZ; set => s.d.rotationZ = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.d.velocity; set => s.d.velocity = value; }
            public ParticleSystemSimulationSpace space { get => s.d.velocitySpace; set => s.d.velocitySpace = value; }
            public MinMaxCurve orbitalY { get => s.d.orbitalY; set => s.d.orbitalY = value; }
        }

        public MainModule main => new() { s = this };
        public EmissionModule emission => new() { s = this };
        public ShapeModule shape => new() { s = this };
        public ColorBySpeedModule colorBySpeed => new() { s = this };
        public TextureSheetAnimationModule textureSheetAnimation => new() { s = this };
        public ColorOverLifetimeModule colorOverLifetime => new() { s = this };
        public TrailModule trails => new() { s = this };
        public RotationOverLifetimeModule rotationOverLifetime => new() { s = this };
        public VelocityOverLifetimeModule velocityOverLifetime => new() { s = this };

        public bool useAutoRandomSeed = true;
        public uint randomSeed;

        // Simulation state, advanced lazily to the engine's Time.time whenever the system is asked or told something.
        List<Particle> live = new();
        bool playing, paused, emitting;
        float systemTime, pending, synced;
        System.Random random = new();


        void Each(bool withChildren, Action<ParticleSystem> act)
        {
            if (!withChildren) act(this);
            else foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) act(p);
        }

        /// <summary>
        /// Time only moves on when Play, Simulate, IsAlive or SetParticles calls this. Unity
        /// advances the system every frame. Example: if IsAlive is first called 3 s after Play, the
        /// stub ages the particles by the whole 3 s at that moment.
        /// </summary>
        void Sync()
        {
            float now = Time.time, dt = now - synced;
            synced = now;
            if (!paused && dt > 0f && (playing || live.Count > 0)) Advance(dt);
        }

        void Restart()
        {
            live = new List<Particle>();
            systemTime = pending = 0f;
            random = useAutoRandomSeed ? new System.Random() : new System.Random(unchecked((int)randomSeed));
            playing = emitting = true; paused = false;
            EmitBursts(-1f, 0f);
        }

        public void Play(bool withChildren = true) => Each(withChildren, p =>
        {
            p.Sync();
            if (p.paused) p.paused = false;
            else if (!p.playing) p.Restart();
        });

        /// <summary>
        /// The fixedTimeStep argument is ignored, so time always advances in steps of at most 1/30
        /// s. Unity instead steps by the fixed delta time when fixedTimeStep is true.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) => Each(withChildren, p =>
        {
            p.Sync();
            if (restart || !p.playing) p.Restart();
            p.Advance(t);
            p.paused = true;
        });

        public bool IsAlive(bool withChildren = true)
        {
            bool alive = false;
            Each(withChildren, p => { p.Sync(); alive |= p.emitting || p.live.Count > 0; });
            return alive;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            Sync();
            live = new List<Particle>(particles.AsSpan(0, Math.Min(Math.Min(size, particles.Length), d.maxParticles)).ToArray());
        }

        /// <summary>
        /// Each particle gets only a lifetime, a size and a colour. Its position stays zero and
        /// nothing moves it. Settings such as startSpeed, startRotation, shape, velocity, rotation
        /// and colour over lifetime are stored but have no effect here, unlike in Unity.
        /// </summary>
        void Spawn(int count)
        {
            float at = d.duration > 0f ? systemTime / d.duration : 0f;
            for (int i = 0; i < count && live.Count < d.maxParticles; i++)
            {
                float lifetime = d.startLifetime.Evaluate(at, (float)random.NextDouble());
                live.Add(new Particle { startLifetime = lifetime, remainingLifetime = lifetime,
                    startSize = d.startSize.Evaluate(at, (float)random.NextDouble()),
                    startColor = d.startColor.gradient?.Evaluate((float)random.NextDouble()) ?? d.startColor.color });
            }
        }

        void EmitBursts(float from, float to)
        {
            if (!d.emission) return;
            foreach (Burst b in d.bursts) if (b.time > from && b.time <= to) Spawn(b.count);
        }

        // Runs the system forward in steps of at most 1/30 s: particles age and die, emission follows rate and bursts.
        void Advance(float dt)
        {
            while (dt > 0f)
            {
                float step = Mathf.Min(dt, 1f / 30f);
                dt -= step;
                List<Particle> next = new(live.Count);
                foreach (Particle p in live)
                {
                    Particle q = p;
                    q.remainingLifetime -= step;
                    if (q.remainingLifetime > 0f) next.Add(q);
                }
                live = next;
                if (!emitting) { if (live.Count == 0) playing = false; continue; }
                float from = systemTime;
                systemTime += step;
                if (d.emission)
                {
                    pending += d.rateOverTime.Evaluate(d.duration > 0f ? from / d.duration : 0f, (float)random.NextDouble()) * step;
                    Spawn((int)pending);
                    pending -= (int)pending;
                }
                EmitBursts(from, Mathf.Min(systemTime, d.duration));
                if (systemTime < d.duration) continue;
                if (d.loop) { systemTime -= d.duration; EmitBursts(-1f, systemTime); }
                else emitting = false;
            }
        }
    }
}
