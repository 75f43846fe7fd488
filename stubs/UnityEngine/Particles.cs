// Stand-in for Unity's engine: particle systems that emit, age and die, with the modules the plugin sets.
// Shapes, looping and rendering are left out: every system here has its shape off and loops.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Shape }
    public enum ParticleSystemRenderMode { Billboard }

    public sealed class ParticleSystemRenderer : Renderer { public ParticleSystemRenderMode renderMode; }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// One generator with a fixed seed serves every system, so runs repeat exactly, unlike
        /// Unity, which by default gives each system a fresh random seed.
        /// </summary>
        static readonly System.Random random = new System.Random(1);
        readonly List<Particle> particles = new List<Particle>();
        /// <summary>
        /// emitting starts false and playOnAwake is never read, so a system here emits only after
        /// Play, whereas Unity starts a system that has playOnAwake set on its own.
        /// </summary>
        bool emitting;
        float emitDebt;

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();

        public void Play() => emitting = true;
        // Each system is stopped and played on its own here, so withChildren changes nothing.
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { emitting = false; particles.Clear(); }

        public int GetParticles(Particle[] particles)
        { int n = Math.Min(particles.Length, this.particles.Count); this.particles.CopyTo(0, particles, 0, n); return n; }
        public void SetParticles(Particle[] particles, int size)
        { this.particles.Clear(); this.particles.AddRange(particles.Take(Math.Min(size, main.maxParticles))); }

        internal void Step(float deltaTime)
        {
            for (int i = particles.Count - 1; i >= 0; --i)
            {
                Particle p = particles[i];
                p.remainingLifetime -= deltaTime; p.position += p.velocity * deltaTime;
                if (p.remainingLifetime > 0f) particles[i] = p; else particles.RemoveAt(i);
            }
            if (!emitting || !emission.enabled) return;
            for (emitDebt += emission.rateOverTime.Evaluate(0f, 0f) * deltaTime; emitDebt >= 1f; --emitDebt)
            {
                if (particles.Count >= main.maxParticles) continue;
                // In world space the velocity below stays on world +Z whatever the system's
                // rotation, where Unity sends it along the system's own forward axis.
                float life = main.startLifetime.Evaluate(0f, Random());
                // With the shape off, Unity emits from the system's origin along its +Z axis.
                particles.Add(new Particle {
                    position = main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    velocity = new Vector3(0f, 0f, main.startSpeed.Evaluate(0f, Random())),
                    startSize = main.startSize.Evaluate(0f, Random()), startLifetime = life, remainingLifetime = life,
                    startColor = main.startColor.color });
            }
        }

        static float Random() => (float)random.NextDouble();

        public struct Particle
        {
            public Vector3 position;
            public Color startColor;
            internal Vector3 velocity;
            internal float startSize, startLifetime, remainingLifetime;

            public float GetCurrentSize(ParticleSystem system) => startSize * (system.sizeOverLifetime.enabled ?
                system.sizeOverLifetime.size.Evaluate(1f - remainingLifetime / startLifetime, 0f) : 1f);
        }

        // Unity's modules are structs that write through to the system; classes do the same here.
        public sealed class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
        }
        public sealed class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime = 10f; }
        public sealed class ShapeModule { public bool enabled = true; }
        public sealed class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public sealed class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }

        public struct MinMaxCurve
        {
            readonly float min, max;
            readonly AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { min = max = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            // A curve is read at time (0..1 of a lifetime); two constants are mixed by lerpFactor.
            internal float Evaluate(float time, float lerpFactor) => curve != null ? min * curve.Evaluate(time) : min + (max - min) * lerpFactor;
        }

        public struct MinMaxGradient
        {
            internal Color color;
            internal Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}
