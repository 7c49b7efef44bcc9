// Stand-in for Unity's ParticleSystem and ParticleSystemRenderer (the engine is not available here): systems hold their module settings and play state and simulate nothing. Modules are structs that write through to their system, as in Unity.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Box = 5, Mesh = 6, Circle = 10 }
    public enum ParticleSystemMeshShapeType { Vertex = 0, Edge = 1, Triangle = 2 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemOverlapAction { Ignore = 0, Kill = 1, Callback = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoGradients = 2, TwoColors = 3 }

    public sealed partial class ParticleSystem : Component
    {
        // Every module's settings, keyed "module.property" (a list, so that Instantiate copies it); unset ones read as Unity's defaults.
        public readonly List<(string key, object value)> settings = new List<(string, object)>();
        public readonly List<Component> triggerColliders = new List<Component>();

        public T GetSetting<T>(string module, string property, T fallback)
        {
            int i = settings.FindIndex(e => e.key == module + "." + property);
            return i >= 0 ? (T)settings[i].value : fallback;
        }

        public void SetSetting<T>(string module, string property, T value)
        {
            string key = module + "." + property;
            int i = settings.FindIndex(e => e.key == key);
            if (i >= 0) settings[i] = (key, value); else settings.Add((key, value));
        }

        // Unity's ParticleSystem requires a ParticleSystemRenderer on its object and adds one with it.
        internal override void OnRegistered()
        {
            if (gameObject != null && GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        /// <summary>
        /// Settable here so the play state can be set directly; in Unity isPlaying and
        /// particleCount are read-only and come from the simulation.
        /// </summary>
        public bool isPlaying { get; set; }
        public int particleCount { get; set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TriggerModule trigger => new TriggerModule(this);

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var s in Systems(withChildren)) s.isPlaying = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in Systems(withChildren))
            {
                s.isPlaying = false;
                // With StopEmitting the count stays as it is, because nothing here simulates
                // particles dying off, as they do in Unity after emission stops.
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.particleCount = 0;
            }
        }
        public void Clear(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.particleCount = 0; }
        /// <summary>
        /// Only raises particleCount, capped at main.maxParticles, and treats a negative count as
        /// zero; Unity's Emit creates real particles, but here none are created or simulated. For
        /// example, with 998 particles and the default cap of 1000, Emit(5) gives 1000.
        /// </summary>
        public void Emit(int count) => particleCount = Math.Min(main.maxParticles, particleCount + Math.Max(0, count));

        public partial struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; colorMin = colorMax = Color.white; this.gradient = gradient; }
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public Gradient gradient { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct MainModule
        {
            readonly ParticleSystem s;
            public MainModule(ParticleSystem system) => s = system;
            T G<T>(T d, [CallerMemberName] string p = "") => s.GetSetting("main", p, d);
            void S<T>(T v, [CallerMemberName] string p = "") => s.SetSetting("main", p, v);
            public float duration { get => G(5f); set => S(value); }
            public bool loop { get => G(true); set => S(value); }
            public bool prewarm { get => G(false); set => S(value); }
            public bool playOnAwake { get => G(true); set => S(value); }
            public int maxParticles { get => G(1000); set => S(value); }
            public MinMaxCurve startLifetime { get => G(new MinMaxCurve(5f)); set => S(value); }
            public MinMaxCurve startSpeed { get => G(new MinMaxCurve(5f)); set => S(value); }
            public MinMaxCurve startSize { get => G(new MinMaxCurve(1f)); set => S(value); }
            public MinMaxCurve startRotation { get => G(new MinMaxCurve(0f)); set => S(value); }
            public MinMaxCurve gravityModifier { get => G(new MinMaxCurve(0f)); set => S(value); }
            public MinMaxGradient startColor { get => G(new MinMaxGradient(Color.white)); set => S(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => G(ParticleSystemSimulationSpace.Local); set => S(value); }
            public ParticleSystemScalingMode scalingMode { get => G(ParticleSystemScalingMode.Local); set => S(value); }
        }

        public partial struct EmissionModule
        {
            readonly ParticleSystem s;
            public EmissionModule(ParticleSystem system) => s = system;
            T G<T>(T d, [CallerMemberName] string p = "") => s.GetSetting("emission", p, d);
            void S<T>(T v, [CallerMemberName] string p = "") => s.SetSetting("emission", p, v);
            public bool enabled { get => G(true); set => S(value); }
            public MinMaxCurve rateOverTime { get => G(new MinMaxCurve(10f)); set => S(value); }
            public MinMaxCurve rateOverDistance { get => G(new MinMaxCurve(0f)); set => S(value); }
        }

        public partial struct ShapeModule
        {
            readonly ParticleSystem s;
            public ShapeModule(ParticleSystem system) => s = system;
            T G<T>(T d, [CallerMemberName] string p = "") => s.GetSetting("shape", p, d);
            void S<T>(T v, [CallerMemberName] string p = "") => s.SetSetting("shape", p, v);
            public bool enabled { get => G(true); set => S(value); }
            public ParticleSystemShapeType shapeType { get => G(ParticleSystemShapeType.Sphere); set => S(value); }
            public ParticleSystemMeshShapeType meshShapeType { get => G(ParticleSystemMeshShapeType.Vertex); set => S(value); }
            public Mesh mesh { get => G<Mesh>(null); set => S(value); }
            public float radius { get => G(1f); set => S(value); }
            public float radiusThickness { get => G(1f); set => S(value); }
            public Vector3 position { get => G(Vector3.zero); set => S(value); }
            public Vector3 rotation { get => G(Vector3.zero); set => S(value); }
            public Vector3 scale { get => G(Vector3.one); set => S(value); }
        }

        public partial struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            public VelocityOverLifetimeModule(ParticleSystem system) => s = system;
            T G<T>(T d, [CallerMemberName] string p = "") => s.GetSetting("velocityOverLifetime", p, d);
            void S<T>(T v, [CallerMemberName] string p = "") => s.SetSetting("velocityOverLifetime", p, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxCurve x { get => G(new MinMaxCurve(0f)); set => S(value); }
            public MinMaxCurve y { get => G(new MinMaxCurve(0f)); set => S(value); }
            public MinMaxCurve z { get => G(new MinMaxCurve(0f)); set => S(value); }
            public ParticleSystemSimulationSpace space { get => G(ParticleSystemSimulationSpace.Local); set => S(value); }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            public ColorOverLifetimeModule(ParticleSystem system) => s = system;
            T G<T>(T d, [CallerMemberName] string p = "") => s.GetSetting("colorOverLifetime", p, d);
            void S<T>(T v, [CallerMemberName] string p = "") => s.SetSetting("colorOverLifetime", p, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxGradient color { get => G(new MinMaxGradient(Color.white)); set => S(value); }
        }

        public partial struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            public SizeOverLifetimeModule(ParticleSystem system) => s = system;
            T G<T>(T d, [CallerMemberName] string p = "") => s.GetSetting("sizeOverLifetime", p, d);
            void S<T>(T v, [CallerMemberName] string p = "") => s.SetSetting("sizeOverLifetime", p, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxCurve size { get => G(new MinMaxCurve(1f)); set => S(value); }
        }

        public partial struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s;
            public RotationOverLifetimeModule(ParticleSystem system) => s = system;
            T G<T>(T d, [CallerMemberName] string p = "") => s.GetSetting("rotationOverLifetime", p, d);
            void S<T>(T v, [CallerMemberName] string p = "") => s.SetSetting("rotationOverLifetime", p, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxCurve z { get => G(new MinMaxCurve(0f)); set => S(value); }
        }

        public partial struct NoiseModule
        {
            readonly ParticleSystem s;
            public NoiseModule(ParticleSystem system) => s = system;
            T G<T>(T d, [CallerMemberName] string p = "") => s.GetSetting("noise", p, d);
            void S<T>(T v, [CallerMemberName] string p = "") => s.SetSetting("noise", p, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxCurve strength { get => G(new MinMaxCurve(1f)); set => S(value); }
            public float frequency { get => G(0.5f); set => S(value); }
            public MinMaxCurve scrollSpeed { get => G(new MinMaxCurve(0f)); set => S(value); }
            public ParticleSystemNoiseQuality quality { get => G(ParticleSystemNoiseQuality.High); set => S(value); }
        }

        public partial struct TriggerModule
        {
            readonly ParticleSystem s;
            public TriggerModule(ParticleSystem system) => s = system;
            T G<T>(T d, [CallerMemberName] string p = "") => s.GetSetting("trigger", p, d);
            void S<T>(T v, [CallerMemberName] string p = "") => s.SetSetting("trigger", p, v);
            public bool enabled { get => G(false); set => S(value); }
            public float radiusScale { get => G(1f); set => S(value); }
            public ParticleSystemOverlapAction inside { get => G(ParticleSystemOverlapAction.Kill); set => S(value); }
            public ParticleSystemOverlapAction outside { get => G(ParticleSystemOverlapAction.Ignore); set => S(value); }
            public ParticleSystemOverlapAction enter { get => G(ParticleSystemOverlapAction.Ignore); set => S(value); }
            public ParticleSystemOverlapAction exit { get => G(ParticleSystemOverlapAction.Ignore); set => S(value); }
            public int colliderCount => s.triggerColliders.Count;
            public Component GetCollider(int index) => index >= 0 && index < s.triggerColliders.Count ? s.triggerColliders[index] : null;
            public void AddCollider(Component collider) { if (collider == null) throw new ArgumentNullException(nameof(collider)); s.triggerColliders.Add(collider); }
            public void RemoveCollider(int index) => s.triggerColliders.RemoveAt(index);
        }
    }

    public sealed partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }
    }
}
