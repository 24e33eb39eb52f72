// The engine's plain stand-in: a particle system; its modules hold their values, and it plays, stops and emits nothing that lives.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        private enum PlayState
        {
            Untouched,
            Playing,
            Stopped
        }

        private PlayState _state;
        private bool _emitting;
        /// <summary>
        /// Module values are only stored and read back; nothing here simulates particles, so
        /// changing rates, lifetimes, shapes or colours alters no behaviour, unlike Unity.
        /// </summary>
        private ParticleSystemValues _main = new ParticleSystemValues();
        private ParticleSystemValues _emission = new ParticleSystemValues();
        private ParticleSystemValues _shape = new ParticleSystemValues();
        private ParticleSystemValues _colorOverLifetime = new ParticleSystemValues();
        private ParticleSystemValues _colorBySpeed = new ParticleSystemValues();
        private ParticleSystemValues _sizeOverLifetime = new ParticleSystemValues();
        private ParticleSystemValues _velocityOverLifetime = new ParticleSystemValues();
        private ParticleSystemValues _noise = new ParticleSystemValues();
        private ParticleSystemValues _trails = new ParticleSystemValues();
        private ParticleSystemValues _customData = new ParticleSystemValues();
        private ParticleSystemValues _subEmitters = new ParticleSystemValues();
        private ParticleSystemValues _textureSheetAnimation = new ParticleSystemValues();
        private List<Burst> _bursts = new List<Burst>();
        private List<ParticleSystem> _subEmitterSystems = new List<ParticleSystem>();

        public MainModule main => new MainModule(_main);

        public EmissionModule emission => new EmissionModule(_emission, _bursts);

        public ShapeModule shape => new ShapeModule(_shape);

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_colorOverLifetime);

        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(_colorBySpeed);

        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(_sizeOverLifetime);

        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(_velocityOverLifetime);

        public NoiseModule noise => new NoiseModule(_noise);

        public TrailModule trails => new TrailModule(_trails);

        public CustomDataModule customData => new CustomDataModule(_customData);

        public SubEmittersModule subEmitters => new SubEmittersModule(_subEmitters, _subEmitterSystems);

        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(_textureSheetAnimation);

        public bool isPlaying
        {
            get
            {
                if (_state == PlayState.Untouched)
                {
                    return main.playOnAwake && gameObject != null && gameObject.activeInHierarchy;
                }
                // Once Play is called the state stays Playing until Stop, even with loop false,
                // whereas Unity stops a non-looping system after its duration.
                return _state == PlayState.Playing;
            }
        }

        public bool isEmitting => _state == PlayState.Untouched ? isPlaying : _state == PlayState.Playing && _emitting;

        /// <summary>
        /// Always 0 here, since no particle ever lives, whereas Unity counts the live particles.
        /// </summary>
        public int particleCount => 0;

        private IEnumerable<ParticleSystem> WithChildren(bool withChildren)
        {
            if (!withChildren || gameObject == null)
            {
                return new[] { this };
            }
            return gameObject.GetComponentsInChildren<ParticleSystem>(true);
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in WithChildren(withChildren))
            {
                system._state = PlayState.Playing;
                system._emitting = true;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>
        /// stopBehavior is ignored: both StopEmitting and StopEmittingAndClear set the same stopped
        /// state, which Unity does not.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in WithChildren(withChildren))
            {
                system._state = PlayState.Stopped;
                system._emitting = false;
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
        }

        /// <summary>
        /// Spawns nothing, so particleCount stays 0, unlike Unity, where Emit adds count particles
        /// at once.
        /// </summary>
        public void Emit(int count)
        {
        }

        /// <summary>
        /// Leaves the array untouched and gives 0 here, where Unity copies the live particles into
        /// it and gives their number.
        /// </summary>
        public int GetParticles(Particle[] particles) => 0;

        public struct Particle
        {
            public Vector3 position { get; set; }

            public Vector3 totalVelocity { get; internal set; }

            internal float size { get; set; }

            /// <summary>
            /// The system argument is ignored and the stored size comes back as is, whereas Unity
            /// applies that system's size settings to the particle.
            /// </summary>
            public float GetCurrentSize(ParticleSystem system) => size;
        }

        [Serializable]
        public struct Burst
        {
            private float _time;
            private MinMaxCurve _count;

            public Burst(float time, short count)
                : this(time, new MinMaxCurve(count))
            {
            }

            public Burst(float time, short minCount, short maxCount)
                : this(time, new MinMaxCurve(minCount, maxCount))
            {
            }

            public Burst(float time, MinMaxCurve count)
            {
                _time = time;
                _count = count;
            }

            public float time
            {
                get => _time;
                set => _time = value;
            }

            public MinMaxCurve count
            {
                get => _count;
                set => _count = value;
            }

            public short minCount
            {
                get => (short)_count.constantMin;
                set => _count.constantMin = value;
            }

            public short maxCount
            {
                get => (short)_count.constantMax;
                set => _count.constantMax = value;
            }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode _mode;
            private float _constantMin;
            private float _constantMax;
            private float _curveMultiplier;
            private AnimationCurve _curveMin;
            private AnimationCurve _curveMax;

            public MinMaxCurve(float constant)
            {
                _mode = ParticleSystemCurveMode.Constant;
                _constantMin = 0f;
                _constantMax = constant;
                _curveMultiplier = 1f;
                _curveMin = null;
                _curveMax = null;
            }

            public MinMaxCurve(float min, float max)
                : this(max)
            {
                _mode = ParticleSystemCurveMode.TwoConstants;
                _constantMin = min;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
                : this(0f)
            {
                _mode = ParticleSystemCurveMode.Curve;
                _curveMultiplier = multiplier;
                _curveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max)
                : this(0f)
            {
                _mode = ParticleSystemCurveMode.TwoCurves;
                _curveMultiplier = multiplier;
                _curveMin = min;
                _curveMax = max;
            }

            public ParticleSystemCurveMode mode
            {
                get => _mode;
                set => _mode = value;
            }

            public float constant
            {
                get => _constantMax;
                set => _constantMax = value;
            }

            public float constantMin
            {
                get => _constantMin;
                set => _constantMin = value;
            }

            public float constantMax
            {
                get => _constantMax;
                set => _constantMax = value;
            }

            public float curveMultiplier
            {
                get => _curveMultiplier;
                set => _curveMultiplier = value;
            }

            public AnimationCurve curve
            {
                get => _curveMax;
                set => _curveMax = value;
            }

            public AnimationCurve curveMin
            {
                get => _curveMin;
                set => _curveMin = value;
            }

            public AnimationCurve curveMax
            {
                get => _curveMax;
                set => _curveMax = value;
            }

            internal float Multiplier
            {
                get => _mode == ParticleSystemCurveMode.Constant || _mode == ParticleSystemCurveMode.TwoConstants ? _constantMax : _curveMultiplier;
                set
                {
                    if (_mode == ParticleSystemCurveMode.Constant)
                    {
                        _constantMax = value;
                    }
                    else if (_mode == ParticleSystemCurveMode.TwoConstants)
                    {
                        _constantMin = _constantMax != 0f ? _constantMin * value / _constantMax : _constantMin;
                        _constantMax = value;
                    }
                    else
                    {
                        _curveMultiplier = value;
                    }
                }
            }

            public float Evaluate(float time) => Evaluate(time, 1f);

            public float Evaluate(float time, float lerpFactor)
            {
                switch (_mode)
                {
                    case ParticleSystemCurveMode.Constant:
                        return _constantMax;
                    case ParticleSystemCurveMode.TwoConstants:
                        return Mathf.Lerp(_constantMin, _constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve:
                        return _curveMax != null ? _curveMax.Evaluate(time) * _curveMultiplier : 0f;
                    default:
                        float low = _curveMin != null ? _curveMin.Evaluate(time) : 0f;
                        float high = _curveMax != null ? _curveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(low, high, lerpFactor) * _curveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode _mode;
            private Color _colorMin;
            private Color _colorMax;
            private Gradient _gradientMin;
            private Gradient _gradientMax;

            public MinMaxGradient(Color color)
            {
                _mode = ParticleSystemGradientMode.Color;
                _colorMin = Color.black;
                _colorMax = color;
                _gradientMin = null;
                _gradientMax = null;
            }

            public MinMaxGradient(Color min, Color max)
                : this(max)
            {
                _mode = ParticleSystemGradientMode.TwoColors;
                _colorMin = min;
            }

            public MinMaxGradient(Gradient gradient)
                : this(Color.black)
            {
                _mode = ParticleSystemGradientMode.Gradient;
                _gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max)
                : this(Color.black)
            {
                _mode = ParticleSystemGradientMode.TwoGradients;
                _gradientMin = min;
                _gradientMax = max;
            }

            public ParticleSystemGradientMode mode
            {
                get => _mode;
                set => _mode = value;
            }

            public Color color
            {
                get => _colorMax;
                set => _colorMax = value;
            }

            public Color colorMin
            {
                get => _colorMin;
                set => _colorMin = value;
            }

            public Color colorMax
            {
                get => _colorMax;
                set => _colorMax = value;
            }

            public Gradient gradient
            {
                get => _gradientMax;
                set => _gradientMax = value;
            }

            public Gradient gradientMin
            {
                get => _gradientMin;
                set => _gradientMin = value;
            }

            public Gradient gradientMax
            {
                get => _gradientMax;
                set => _gradientMax = value;
            }

            public Color Evaluate(float time) => Evaluate(time, 1f);

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (_mode)
                {
                    case ParticleSystemGradientMode.Color:
                        return _colorMax;
                    case ParticleSystemGradientMode.TwoColors:
                        return Color.Lerp(_colorMin, _colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                    case ParticleSystemGradientMode.RandomColor:
                        return _gradientMax != null ? _gradientMax.Evaluate(time) : Color.white;
                    default:
                        Color low = _gradientMin != null ? _gradientMin.Evaluate(time) : Color.white;
                        Color high = _gradientMax != null ? _gradientMax.Evaluate(time) : Color.white;
                        return Color.Lerp(low, high, lerpFactor);
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly ParticleSystemValues _values;

            internal MainModule(ParticleSystemValues values)
            {
                _values = values;
            }

            public float duration { get => _values.Get(5f); set => _values.Set(value); }

            public bool loop { get => _values.Get(true); set => _values.Set(value); }

            public bool playOnAwake { get => _values.Get(true); set => _values.Set(value); }

            public int maxParticles { get => _values.Get(1000); set => _values.Set(value); }

            public MinMaxCurve startLifetime { get => _values.Get(new MinMaxCurve(5f)); set => _values.Set(value); }

            public float startLifetimeMultiplier
            {
                get => startLifetime.Multiplier;
                set
                {
                    MinMaxCurve curve = startLifetime;
                    curve.Multiplier = value;
                    startLifetime = curve;
                }
            }

            public MinMaxCurve startSpeed { get => _values.Get(new MinMaxCurve(5f)); set => _values.Set(value); }

            public float startSpeedMultiplier
            {
                get => startSpeed.Multiplier;
                set
                {
                    MinMaxCurve curve = startSpeed;
                    curve.Multiplier = value;
                    startSpeed = curve;
                }
            }

            public MinMaxCurve startSize { get => _values.Get(new MinMaxCurve(1f)); set => _values.Set(value); }

            public float startSizeMultiplier
            {
                get => startSize.Multiplier;
                set
                {
                    MinMaxCurve curve = startSize;
                    curve.Multiplier = value;
                    startSize = curve;
                }
            }

            public bool startSize3D { get => _values.Get(false); set => _values.Set(value); }

            public MinMaxCurve startSizeX { get => _values.Get(new MinMaxCurve(1f)); set => _values.Set(value); }

            public MinMaxCurve startSizeY { get => _values.Get(new MinMaxCurve(1f)); set => _values.Set(value); }

            public MinMaxCurve startSizeZ { get => _values.Get(new MinMaxCurve(1f)); set => _values.Set(value); }

            public float startSizeXMultiplier
            {
                get => startSizeX.Multiplier;
                set
                {
                    MinMaxCurve curve = startSizeX;
                    curve.Multiplier = value;
                    startSizeX = curve;
                }
            }

            public float startSizeYMultiplier
            {
                get => startSizeY.Multiplier;
                set
                {
                    MinMaxCurve curve = startSizeY;
                    curve.Multiplier = value;
                    startSizeY = curve;
                }
            }

            public float startSizeZMultiplier
            {
                get => startSizeZ.Multiplier;
                set
                {
                    MinMaxCurve curve = startSizeZ;
                    curve.Multiplier = value;
                    startSizeZ = curve;
                }
            }

            public MinMaxCurve startRotation { get => _values.Get(new MinMaxCurve(0f)); set => _values.Set(value); }

            public MinMaxGradient startColor { get => _values.Get(new MinMaxGradient(Color.white)); set => _values.Set(value); }

            public MinMaxCurve gravityModifier { get => _values.Get(new MinMaxCurve(0f)); set => _values.Set(value); }

            public ParticleSystemSimulationSpace simulationSpace { get => _values.Get(ParticleSystemSimulationSpace.Local); set => _values.Set(value); }

            public float simulationSpeed { get => _values.Get(1f); set => _values.Set(value); }

            public ParticleSystemScalingMode scalingMode { get => _values.Get(ParticleSystemScalingMode.Local); set => _values.Set(value); }

            public ParticleSystemCullingMode cullingMode { get => _values.Get(ParticleSystemCullingMode.Automatic); set => _values.Set(value); }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystemValues _values;
            private readonly List<Burst> _bursts;

            internal EmissionModule(ParticleSystemValues values, List<Burst> bursts)
            {
                _values = values;
                _bursts = bursts;
            }

            public bool enabled { get => _values.Get(true); set => _values.Set(value); }

            public MinMaxCurve rateOverTime { get => _values.Get(new MinMaxCurve(10f)); set => _values.Set(value); }

            public float rateOverTimeMultiplier
            {
                get => rateOverTime.Multiplier;
                set
                {
                    MinMaxCurve curve = rateOverTime;
                    curve.Multiplier = value;
                    rateOverTime = curve;
                }
            }

            public MinMaxCurve rateOverDistance { get => _values.Get(new MinMaxCurve(0f)); set => _values.Set(value); }

            public float rateOverDistanceMultiplier
            {
                get => rateOverDistance.Multiplier;
                set
                {
                    MinMaxCurve curve = rateOverDistance;
                    curve.Multiplier = value;
                    rateOverDistance = curve;
                }
            }

            public int GetBursts(Burst[] bursts)
            {
                if (bursts == null)
                {
                    return 0;
                }
                int count = Mathf.Min(bursts.Length, _bursts.Count);
                for (int i = 0; i < count; i++)
                {
                    bursts[i] = _bursts[i];
                }
                return count;
            }

            public int burstCount => _bursts.Count;

            public void SetBursts(Burst[] bursts)
            {
                _bursts.Clear();
                if (bursts != null)
                {
                    _bursts.AddRange(bursts);
                }
            }

            public Burst GetBurst(int index) => _bursts[index];

            public void SetBurst(int index, Burst burst)
            {
                _bursts[index] = burst;
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystemValues _values;

            internal ShapeModule(ParticleSystemValues values)
            {
                _values = values;
            }

            public bool enabled { get => _values.Get(true); set => _values.Set(value); }

            public ParticleSystemShapeType shapeType { get => _values.Get(ParticleSystemShapeType.Cone); set => _values.Set(value); }

            public float radius { get => _values.Get(1f); set => _values.Set(value); }

            public float angle { get => _values.Get(25f); set => _values.Set(value); }

            public Vector3 position { get => _values.Get(Vector3.zero); set => _values.Set(value); }

            public Vector3 rotation { get => _values.Get(Vector3.zero); set => _values.Set(value); }

            public Vector3 scale { get => _values.Get(Vector3.one); set => _values.Set(value); }

            public float randomDirectionAmount { get => _values.Get(0f); set => _values.Set(value); }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystemValues _values;

            internal ColorOverLifetimeModule(ParticleSystemValues values)
            {
                _values = values;
            }

            public bool enabled { get => _values.Get(false); set => _values.Set(value); }

            public MinMaxGradient color { get => _values.Get(new MinMaxGradient(Color.white)); set => _values.Set(value); }
        }

        /// <summary>
        /// Only enabled is offered here, whereas Unity's module also has colour and speed range
        /// settings.
        /// </summary>
        public struct ColorBySpeedModule
        {
            private readonly ParticleSystemValues _values;

            internal ColorBySpeedModule(ParticleSystemValues values)
            {
                _values = values;
            }

            public bool enabled { get => _values.Get(false); set => _values.Set(value); }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystemValues _values;

            internal SizeOverLifetimeModule(ParticleSystemValues values)
            {
                _values = values;
            }

            public bool enabled { get => _values.Get(false); set => _values.Set(value); }

            public MinMaxCurve size { get => _values.Get(new MinMaxCurve(1f)); set => _values.Set(value); }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystemValues _values;

            internal VelocityOverLifetimeModule(ParticleSystemValues values)
            {
                _values = values;
            }

            public bool enabled { get => _values.Get(false); set => _values.Set(value); }

            public ParticleSystemSimulationSpace space { get => _values.Get(ParticleSystemSimulationSpace.Local); set => _values.Set(value); }

            public MinMaxCurve x { get => _values.Get(new MinMaxCurve(0f)); set => _values.Set(value); }

            public MinMaxCurve y { get => _values.Get(new MinMaxCurve(0f)); set => _values.Set(value); }

            public MinMaxCurve z { get => _values.Get(new MinMaxCurve(0f)); set => _values.Set(value); }

            public MinMaxCurve orbitalX { get => _values.Get(new MinMaxCurve(0f)); set => _values.Set(value); }

            public MinMaxCurve orbitalY { get => _values.Get(new MinMaxCurve(0f)); set => _values.Set(value); }

            public MinMaxCurve orbitalZ { get => _values.Get(new MinMaxCurve(0f)); set => _values.Set(value); }

            public MinMaxCurve radial { get => _values.Get(new MinMaxCurve(0f)); set => _values.Set(value); }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystemValues _values;

            internal NoiseModule(ParticleSystemValues values)
            {
                _values = values;
            }

            public bool enabled { get => _values.Get(false); set => _values.Set(value); }

            public MinMaxCurve strength { get => _values.Get(new MinMaxCurve(1f)); set => _values.Set(value); }

            public float frequency { get => _values.Get(0.5f); set => _values.Set(value); }
        }

        public struct TrailModule
        {
            private readonly ParticleSystemValues _values;

            internal TrailModule(ParticleSystemValues values)
            {
                _values = values;
            }

            public bool enabled { get => _values.Get(false); set => _values.Set(value); }

            public MinMaxGradient colorOverLifetime { get => _values.Get(new MinMaxGradient(Color.white)); set => _values.Set(value); }

            public MinMaxGradient colorOverTrail { get => _values.Get(new MinMaxGradient(Color.white)); set => _values.Set(value); }

            public MinMaxCurve lifetime { get => _values.Get(new MinMaxCurve(1f)); set => _values.Set(value); }

            /// <summary>
            /// Internal here, though public in Unity, so outside code reaches the width curve only
            /// through its multiplier.
            /// </summary>
            internal MinMaxCurve widthOverTrail { get => _values.Get(new MinMaxCurve(1f)); set => _values.Set(value); }

            public float widthOverTrailMultiplier
            {
                get => widthOverTrail.Multiplier;
                set
                {
                    MinMaxCurve curve = widthOverTrail;
                    curve.Multiplier = value;
                    widthOverTrail = curve;
                }
            }
        }

        public struct CustomDataModule
        {
            private readonly ParticleSystemValues _values;

            internal CustomDataModule(ParticleSystemValues values)
            {
                _values = values;
            }

            public bool enabled { get => _values.Get(false); set => _values.Set(value); }

            /// <summary>
            /// This stub has no SetMode, so nothing here stores a mode and GetMode gives Disabled
            /// for every stream, whereas Unity's SetMode can change it.
            /// </summary>
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => _values.Get(ParticleSystemCustomDataMode.Disabled, "mode" + stream);

            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => _values.Get(new MinMaxGradient(Color.white), "color" + stream);

            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => _values.Set(gradient, "color" + stream);
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystemValues _values;
            private readonly List<ParticleSystem> _systems;

            internal SubEmittersModule(ParticleSystemValues values, List<ParticleSystem> systems)
            {
                _values = values;
                _systems = systems;
            }

            public bool enabled { get => _values.Get(false); set => _values.Set(value); }

            /// <summary>
            /// Nothing in this stub adds to the sub-emitter list, unlike Unity's AddSubEmitter, so
            /// the count stays 0 and GetSubEmitterSystem throws for any index.
            /// </summary>
            public int subEmittersCount => _systems.Count;

            public ParticleSystem GetSubEmitterSystem(int index) => _systems[index];
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystemValues _values;

            internal TextureSheetAnimationModule(ParticleSystemValues values)
            {
                _values = values;
            }

            public bool enabled { get => _values.Get(false); set => _values.Set(value); }

            public ParticleSystemAnimationMode mode { get => _values.Get(ParticleSystemAnimationMode.Grid); set => _values.Set(value); }

            public int numTilesX { get => _values.Get(1); set => _values.Set(value); }

            public int numTilesY { get => _values.Get(1); set => _values.Set(value); }

            public ParticleSystemAnimationType animation { get => _values.Get(ParticleSystemAnimationType.WholeSheet); set => _values.Set(value); }

            public MinMaxCurve frameOverTime { get => _values.Get(new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f))); set => _values.Set(value); }

            public MinMaxCurve startFrame { get => _values.Get(new MinMaxCurve(0f)); set => _values.Set(value); }
        }
    }
}
