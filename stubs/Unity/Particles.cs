// Stand-in for the Unity engine's ParticleSystem: modules are views whose setters reach the system; particles are emitted and moved, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    /// <summary>
    /// The members keep Unity's order but not its numbering, since Unity places Cone, Box and the
    /// later shapes at higher values with other shape types between them, so an integer cast to
    /// this enum gives a different shape than in Unity.
    /// </summary>
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Mesh, Circle, Donut, Rectangle }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront, Depth }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Mesh mesh { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            public float rotation;
            public float startSize;
            public Vector3 startSize3D;
            public Color32 startColor;
            public float startLifetime;
            public float remainingLifetime;
            public uint randomSeed;
        }

        // A value that is set only when given, so Emit knows which start values to override.
        public struct EmitParams
        {
            private Vector3 _position, _velocity;
            private float _startLifetime, _startSize, _rotation;
            private Color32 _startColor;
            internal bool m_Position, m_Velocity, m_Lifetime, m_Size, m_Rotation, m_Color;

            public Vector3 position { get => _position; set { _position = value; m_Position = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; m_Velocity = true; } }
            public float startLifetime { get => _startLifetime; set { _startLifetime = value; m_Lifetime = true; } }
            public float startSize { get => _startSize; set { _startSize = value; m_Size = true; } }
            public float rotation { get => _rotation; set { _rotation = value; m_Rotation = true; } }
            public Color32 startColor { get => _startColor; set { _startColor = value; m_Color = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public float probability;

            public Burst(float _time, short _count) : this(_time, new MinMaxCurve(_count)) { }
            public Burst(float _time, short _minCount, short _maxCount) : this(_time, new MinMaxCurve(_minCount, _maxCount)) { }
            public Burst(float _time, MinMaxCurve _count)
            {
                time = _time; count = _count; probability = 1f;
            }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            {
                mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max;
            }

            public float constant { get => constantMax; set { constantMax = value; constantMin = value; } }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }

            // For constants the multiplier is the upper constant, and setting it scales both ends.
            public float multiplier
            {
                get => mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;
                set
                {
                    if (mode != ParticleSystemCurveMode.Constant && mode != ParticleSystemCurveMode.TwoConstants) { curveMultiplier = value; return; }
                    if (constantMax != 0f) constantMin *= value / constantMax; else constantMin = value;
                    constantMax = value;
                }
            }

            public float Evaluate(float time) => Evaluate(time, 1f);

            // time is the normalized position (0-1); lerpFactor picks between the two bounds.
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : 0f;
                    default:
                        float low = curveMin != null ? curveMin.Evaluate(time) : 0f, high = curveMax != null ? curveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(low, high, lerpFactor) * curveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public Color color { get => colorMax; set { colorMin = value; colorMax = value; } }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public Color Evaluate(float time) => Evaluate(time, 1f);

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                    case ParticleSystemGradientMode.RandomColor: return gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                    default:
                        Color low = gradientMin != null ? gradientMin.Evaluate(time) : Color.white, high = gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                        return Color.Lerp(low, high, lerpFactor);
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // ---- settings (the modules below read and write these) ----

        internal float m_Duration = 5f;
        internal bool m_Loop = true, m_Prewarm, m_PlayOnAwake = true;
        internal ParticleSystemSimulationSpace m_SimulationSpace;
        /// <summary>
        /// Scaling mode and culling mode are stored for the modules but never read by the
        /// simulation below, whereas in Unity they change how transform scale is applied and
        /// whether an offscreen system keeps updating.
        /// </summary>
        internal ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        internal ParticleSystemCullingMode m_CullingMode;
        internal MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_StartSizeY = 1f, m_StartSizeZ = 1f;
        internal bool m_StartSize3D;
        internal MinMaxCurve m_StartRotation = 0f, m_GravityModifier = 0f;
        internal MinMaxGradient m_StartColor = Color.white;
        internal bool m_UseUnscaledTime;
        internal int m_MaxParticles = 1000;

        internal bool m_EmissionEnabled = true;
        internal MinMaxCurve m_RateOverTime = 10f;
        internal Burst[] m_Bursts = new Burst[0];

        internal bool m_ShapeEnabled = true;
        internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        internal float m_ShapeRadius = 1f, m_ShapeRadiusThickness = 1f, m_ShapeAngle = 25f, m_ShapeArc = 360f;
        internal Vector3 m_ShapePosition, m_ShapeRotation, m_ShapeScale = Vector3.one;

        /// <summary>
        /// Colour and size over lifetime are stored but never applied, so particles keep their
        /// start colour and size here, whereas Unity changes them over each particle's age.
        /// </summary>
        internal bool m_ColorOverLifetimeEnabled;
        internal MinMaxGradient m_ColorOverLifetime = Color.white;
        internal bool m_SizeOverLifetimeEnabled;
        internal MinMaxCurve m_SizeOverLifetime = 1f;
        internal bool m_VelocityEnabled;
        internal ParticleSystemSimulationSpace m_VelocitySpace;
        internal MinMaxCurve m_VelocityX = 0f, m_VelocityY = 0f, m_VelocityZ = 0f, m_OrbitalX = 0f, m_OrbitalY = 0f, m_OrbitalZ = 0f, m_Radial = 0f;
        internal bool m_RotationEnabled;
        internal MinMaxCurve m_RotationX = 0f, m_RotationY = 0f, m_RotationZ = 0f;
        /// <summary>
        /// Noise settings are only stored, and no turbulence moves particles in this stub, unlike
        /// Unity.
        /// </summary>
        internal bool m_NoiseEnabled;
        internal MinMaxCurve m_NoiseStrength = 1f, m_NoiseScrollSpeed = 0f;
        internal float m_NoiseFrequency = 0.5f;
        internal ParticleSystemNoiseQuality m_NoiseQuality = ParticleSystemNoiseQuality.High;
        /// <summary>
        /// Collision settings are only stored, so particles pass through everything here, whereas
        /// Unity bounces or kills them against planes or world colliders.
        /// </summary>
        internal bool m_CollisionEnabled;
        internal ParticleSystemCollisionType m_CollisionType;
        internal LayerMask m_CollidesWith = -1;
        internal MinMaxCurve m_Bounce = 1f, m_Dampen = 0f;

        // ---- playback state (particles are not copied by Instantiate) ----

        private readonly List<Particle> _particles = new List<Particle>();
        private readonly System.Random _random = new System.Random();
        private bool _playing, _emitting;
        private float _time, _emitCarry, _lastSync = -1f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public bool isPlaying { get { Sync(); return _playing; } }
        public int particleCount { get { Sync(); return _particles.Count; } }

        private void OnEnable()
        {
            _lastSync = m_UseUnscaledTime ? Time.unscaledTime : Time.time;
            if (m_PlayOnAwake && !_playing) Play(false);
        }

        private List<ParticleSystem> Systems(bool withChildren)
        {
            var systems = new List<ParticleSystem> { this };
            if (withChildren)
                foreach (var child in GetComponentsInChildren<ParticleSystem>(true))
                    if (child != this) systems.Add(child);
            return systems;
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var system in Systems(withChildren)) system.Begin();
        }

        private void Begin()
        {
            Sync();
            if (_playing && _emitting) return;
            _playing = _emitting = true;
            _time = 0f;
            _emitCarry = 0f;
            if (m_Prewarm && m_Loop) Simulate(m_Duration, 0.05f);
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var system in Systems(withChildren))
            {
                system.Sync();
                system._emitting = false;
                system._playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system._particles.Clear();
            }
        }

        public void Emit(int count)
        {
            Sync();
            for (int i = 0; i < count; i++) EmitOne(default, true);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            Sync();
            for (int i = 0; i < count; i++) EmitOne(emitParams, emitParams.applyShapeToPosition || !emitParams.m_Position);
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);

        public int GetParticles(Particle[] particles, int size, int offset)
        {
            Sync();
            int count = Math.Max(0, Math.Min(Math.Min(size, particles.Length), _particles.Count - offset));
            for (int i = 0; i < count; i++) particles[i] = _particles[offset + i];
            return count;
        }

        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length, 0);
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);

        // Replaces the live particles from offset on; those with no remaining lifetime die.
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            Sync();
            if (offset < _particles.Count) _particles.RemoveRange(offset, _particles.Count - offset);
            for (int i = 0; i < Math.Min(size, particles.Length) && _particles.Count < m_MaxParticles; i++)
                if (particles[i].remainingLifetime > 0f) _particles.Add(particles[i]);
        }

        // ---- simulation ----

        // Brings the system up to the engine's current time, in steps no longer than 50 ms.
        private void Sync()
        {
            // Particles advance only when a member calls Sync, which catches up the time since the
            // previous call in steps of at most 0.05 s, whereas Unity steps every system once per
            // frame; a system that nothing queries is brought up to date only on the next call.
            float now = m_UseUnscaledTime ? Time.unscaledTime : Time.time;
            if (_lastSync < 0f || now < _lastSync) { _lastSync = now; return; }
            float elapsed = now - _lastSync;
            _lastSync = now;
            if (elapsed <= 0f || m_GameObject == null || !gameObject.activeInHierarchy) return;
            Simulate(elapsed, 0.05f);
        }

        private void Simulate(float seconds, float step)
        {
            while (seconds > 1e-6f)
            {
                float dt = Mathf.Min(step, seconds);
                seconds -= dt;
                Step(dt);
            }
        }

        private void Step(float dt)
        {
            if (_playing && _emitting)
            {
                float before = _time;
                _time += dt;
                float duration = Mathf.Max(1e-4f, m_Duration);
                if (m_EmissionEnabled)
                {
                    float cycleStart = before % duration, cycleEnd = cycleStart + dt;
                    foreach (var burst in m_Bursts)
                    {
                        float at = burst.time;
                        if ((at > cycleStart || (before == 0f && at == 0f)) && at <= cycleEnd)
                            if (burst.probability >= 1f || Value() < burst.probability)
                                for (int i = (int)Math.Round(burst.count.Evaluate(cycleStart / duration, Value())); i > 0; i--) EmitOne(default, true);
                    }
                    _emitCarry += m_RateOverTime.Evaluate(Mathf.Repeat(_time, duration) / duration, Value()) * dt;
                    while (_emitCarry >= 1f) { _emitCarry -= 1f; EmitOne(default, true); }
                }
                if (!m_Loop && _time >= duration) _emitting = false;
            }
            var gravity = Physics.gravity * m_GravityModifier.Evaluate(0f, Value()) * dt;
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { _particles.RemoveAt(i); continue; }
                float age = 1f - p.remainingLifetime / Mathf.Max(1e-4f, p.startLifetime);
                p.velocity += gravity;
                var moved = p.velocity;
                // Velocity over lifetime uses the midpoint (lerp factor 0.5) of each axis curve
                // for every particle, so a range of 2 to 4 always adds 3, whereas Unity picks a
                // random value per particle; orbital, radial and the module's space setting are
                // never read here.
                if (m_VelocityEnabled)
                    moved += new Vector3(m_VelocityX.Evaluate(age, 0.5f), m_VelocityY.Evaluate(age, 0.5f), m_VelocityZ.Evaluate(age, 0.5f));
                p.position += moved * dt;
                // Only the z rate of rotation over lifetime is applied, again at its midpoint, and
                // x and y are never read, whereas Unity gives each particle a random rate within
                // the range.
                if (m_RotationEnabled) p.rotation += m_RotationZ.Evaluate(age, 0.5f) * Mathf.Rad2Deg * dt;
                _particles[i] = p;
            }
            if (_playing && !_emitting && !m_Loop && _particles.Count == 0) _playing = false;
        }

        private float Value() => (float)_random.NextDouble();

        private void EmitOne(EmitParams given, bool useShape)
        {
            if (_particles.Count >= m_MaxParticles) return;
            float t = m_Duration > 0f ? Mathf.Repeat(_time, m_Duration) / m_Duration : 0f;
            Vector3 position = Vector3.zero, direction = Vector3.forward;
            if (useShape && m_ShapeEnabled) SampleShape(out position, out direction);
            var shapeRotation = Quaternion.Euler(m_ShapeRotation);
            position = shapeRotation * Vector3.Scale(position, m_ShapeScale) + m_ShapePosition;
            direction = shapeRotation * direction;
            // Custom simulation space is handled as Local here, and points are moved into world
            // space only once, at birth, whereas Unity places Custom-space particles relative to a
            // chosen transform.
            if (m_SimulationSpace == ParticleSystemSimulationSpace.World)
            {
                position = transform.TransformPoint(position);
                direction = transform.TransformDirection(direction);
            }
            float size = m_StartSize.Evaluate(t, Value());
            var p = new Particle
            {
                position = given.m_Position ? (useShape ? given.position + position : given.position) : position,
                velocity = given.m_Velocity ? given.velocity : direction * m_StartSpeed.Evaluate(t, Value()),
                startLifetime = given.m_Lifetime ? given.startLifetime : m_StartLifetime.Evaluate(t, Value()),
                startSize = given.m_Size ? given.startSize : size,
                startSize3D = m_StartSize3D ? new Vector3(size, m_StartSizeY.Evaluate(t, Value()), m_StartSizeZ.Evaluate(t, Value())) : Vector3.one * size,
                rotation = given.m_Rotation ? given.rotation : m_StartRotation.Evaluate(t, Value()) * Mathf.Rad2Deg,
                startColor = given.m_Color ? given.startColor : (Color32)m_StartColor.Evaluate(t, Value()),
                randomSeed = (uint)_random.Next()
            };
            p.remainingLifetime = p.startLifetime;
            _particles.Add(p);
        }

        // A point and outgoing direction in the shape's own space.
        private void SampleShape(out Vector3 position, out Vector3 direction)
        {
            float inner = 1f - Mathf.Clamp01(m_ShapeRadiusThickness);
            switch (m_ShapeType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                {
                    var dir = RandomDirection();
                    if (m_ShapeType == ParticleSystemShapeType.Hemisphere && dir.z < 0f) dir.z = -dir.z;
                    direction = dir;
                    position = dir * m_ShapeRadius * Mathf.Lerp(inner, 1f, Mathf.Pow(Value(), 1f / 3f));
                    return;
                }
                // Donut is sampled as a flat disc, the same as Circle, with no tube radius,
                // whereas Unity's donut emits from a torus.
                case ParticleSystemShapeType.Circle:
                case ParticleSystemShapeType.Donut:
                {
                    float angle = Value() * m_ShapeArc * Mathf.Deg2Rad;
                    var dir = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                    direction = dir;
                    position = dir * m_ShapeRadius * Mathf.Lerp(inner, 1f, Mathf.Sqrt(Value()));
                    return;
                }
                case ParticleSystemShapeType.Box:
                    position = new Vector3(Value() - 0.5f, Value() - 0.5f, Value() - 0.5f);
                    direction = Vector3.forward;
                    return;
                // Mesh and Rectangle fall to this cone branch in this stub, whereas Unity emits
                // from the mesh surface or from a flat rectangle.
                default:
                {
                    // Cone: a point on the base disc, heading out along +z, tilted by the angle at the rim.
                    float angle = Value() * m_ShapeArc * Mathf.Deg2Rad;
                    float distance = Mathf.Lerp(inner, 1f, Mathf.Sqrt(Value()));
                    var radial = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                    position = radial * m_ShapeRadius * distance;
                    float tilt = Mathf.Clamp(m_ShapeAngle, 0f, 90f) * Mathf.Deg2Rad * distance;
                    direction = (Vector3.forward * Mathf.Cos(tilt) + radial * Mathf.Sin(tilt)).normalized;
                    return;
                }
            }
        }

        private Vector3 RandomDirection()
        {
            while (true)
            {
                var v = new Vector3(Value() * 2f - 1f, Value() * 2f - 1f, Value() * 2f - 1f);
                float sq = v.sqrMagnitude;
                if (sq > 1e-6f && sq <= 1f) return v / Mathf.Sqrt(sq);
            }
        }

        // ---- modules ----

        public struct MainModule
        {
            private readonly ParticleSystem _s;
            internal MainModule(ParticleSystem system) { _s = system; }

            public float duration { get => _s.m_Duration; set => _s.m_Duration = value; }
            public bool loop { get => _s.m_Loop; set => _s.m_Loop = value; }
            public bool prewarm { get => _s.m_Prewarm; set => _s.m_Prewarm = value; }
            public bool playOnAwake { get => _s.m_PlayOnAwake; set => _s.m_PlayOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s.m_SimulationSpace; set => _s.m_SimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => _s.m_ScalingMode; set => _s.m_ScalingMode = value; }
            public ParticleSystemCullingMode cullingMode { get => _s.m_CullingMode; set => _s.m_CullingMode = value; }
            public MinMaxCurve startLifetime { get => _s.m_StartLifetime; set => _s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => _s.m_StartSpeed; set => _s.m_StartSpeed = value; }
            public float startSpeedMultiplier { get => _s.m_StartSpeed.multiplier; set => _s.m_StartSpeed.multiplier = value; }
            public MinMaxCurve startSize { get => _s.m_StartSize; set => _s.m_StartSize = value; }
            public float startSizeMultiplier { get => _s.m_StartSize.multiplier; set => _s.m_StartSize.multiplier = value; }
            public bool startSize3D { get => _s.m_StartSize3D; set => _s.m_StartSize3D = value; }
            public MinMaxCurve startSizeX { get => _s.m_StartSize; set => _s.m_StartSize = value; }
            public MinMaxCurve startSizeY { get => _s.m_StartSizeY; set => _s.m_StartSizeY = value; }
            public MinMaxCurve startSizeZ { get => _s.m_StartSizeZ; set => _s.m_StartSizeZ = value; }
            public MinMaxCurve startRotation { get => _s.m_StartRotation; set => _s.m_StartRotation = value; }
            public MinMaxGradient startColor { get => _s.m_StartColor; set => _s.m_StartColor = value; }
            public MinMaxCurve gravityModifier { get => _s.m_GravityModifier; set => _s.m_GravityModifier = value; }
            public bool useUnscaledTime { get => _s.m_UseUnscaledTime; set => _s.m_UseUnscaledTime = value; }
            public int maxParticles { get => _s.m_MaxParticles; set => _s.m_MaxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s.m_EmissionEnabled; set => _s.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _s.m_RateOverTime; set => _s.m_RateOverTime = value; }
            public void SetBursts(Burst[] bursts) => _s.m_Bursts = (Burst[])(bursts ?? new Burst[0]).Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s.m_ShapeEnabled; set => _s.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => _s.m_ShapeType; set => _s.m_ShapeType = value; }
            public float radius { get => _s.m_ShapeRadius; set => _s.m_ShapeRadius = value; }
            public float radiusThickness { get => _s.m_ShapeRadiusThickness; set => _s.m_ShapeRadiusThickness = value; }
            public float angle { get => _s.m_ShapeAngle; set => _s.m_ShapeAngle = value; }
            public float arc { get => _s.m_ShapeArc; set => _s.m_ShapeArc = value; }
            public Vector3 position { get => _s.m_ShapePosition; set => _s.m_ShapePosition = value; }
            public Vector3 rotation { get => _s.m_ShapeRotation; set => _s.m_ShapeRotation = value; }
            public Vector3 scale { get => _s.m_ShapeScale; set => _s.m_ShapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s.m_ColorOverLifetimeEnabled; set => _s.m_ColorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => _s.m_ColorOverLifetime; set => _s.m_ColorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal SizeOverLifetimeModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s.m_SizeOverLifetimeEnabled; set => _s.m_SizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => _s.m_SizeOverLifetime; set => _s.m_SizeOverLifetime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s.m_VelocityEnabled; set => _s.m_VelocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => _s.m_VelocitySpace; set => _s.m_VelocitySpace = value; }
            public MinMaxCurve x { get => _s.m_VelocityX; set => _s.m_VelocityX = value; }
            public MinMaxCurve y { get => _s.m_VelocityY; set => _s.m_VelocityY = value; }
            public MinMaxCurve z { get => _s.m_VelocityZ; set => _s.m_VelocityZ = value; }
            public MinMaxCurve orbitalX { get => _s.m_OrbitalX; set => _s.m_OrbitalX = value; }
            public MinMaxCurve orbitalY { get => _s.m_OrbitalY; set => _s.m_OrbitalY = value; }
            public MinMaxCurve orbitalZ { get => _s.m_OrbitalZ; set => _s.m_OrbitalZ = value; }
            public MinMaxCurve radial { get => _s.m_Radial; set => _s.m_Radial = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal RotationOverLifetimeModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s.m_RotationEnabled; set => _s.m_RotationEnabled = value; }
            public MinMaxCurve x { get => _s.m_RotationX; set => _s.m_RotationX = value; }
            public MinMaxCurve y { get => _s.m_RotationY; set => _s.m_RotationY = value; }
            public MinMaxCurve z { get => _s.m_RotationZ; set => _s.m_RotationZ = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem _s;
            internal NoiseModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s.m_NoiseEnabled; set => _s.m_NoiseEnabled = value; }
            public MinMaxCurve strength { get => _s.m_NoiseStrength; set => _s.m_NoiseStrength = value; }
            public float frequency { get => _s.m_NoiseFrequency; set => _s.m_NoiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => _s.m_NoiseScrollSpeed; set => _s.m_NoiseScrollSpeed = value; }
            public ParticleSystemNoiseQuality quality { get => _s.m_NoiseQuality; set => _s.m_NoiseQuality = value; }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem _s;
            internal CollisionModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s.m_CollisionEnabled; set => _s.m_CollisionEnabled = value; }
            public ParticleSystemCollisionType type { get => _s.m_CollisionType; set => _s.m_CollisionType = value; }
            public LayerMask collidesWith { get => _s.m_CollidesWith; set => _s.m_CollidesWith = value; }
            public MinMaxCurve bounce { get => _s.m_Bounce; set => _s.m_Bounce = value; }
            public MinMaxCurve dampen { get => _s.m_Dampen; set => _s.m_Dampen = value; }
        }
    }
}
