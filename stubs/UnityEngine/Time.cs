// The engine's plain stand-in: Time, the clock that EngineStandIn.RunFrame advances.
namespace UnityEngine
{
    public static class Time
    {
        private static float _fixedDeltaTime = 0.02f;
        private static bool _inFixedStep;
        private static float _deltaTime;
        private static double _time;
        private static double _unscaledTime;
        private static double _fixedTime;
        private static double _realtime;

        public static float time => (float)_time;

        public static double timeAsDouble => _time;

        public static float deltaTime => _inFixedStep ? _fixedDeltaTime * timeScale : _deltaTime;

        public static float unscaledTime => (float)_unscaledTime;

        public static float unscaledDeltaTime { get; private set; }

        /// <summary>
        /// Gives the last frame's scaled delta with no smoothing, unlike Unity.
        /// </summary>
        public static float smoothDeltaTime => _deltaTime;

        public static float fixedTime => (float)_fixedTime;

        public static double fixedTimeAsDouble => _fixedTime;

        public static float fixedDeltaTime
        {
            get => _fixedDeltaTime;
            set => _fixedDeltaTime = value > 0.0001f ? value : 0.0001f;
        }

        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        public static float timeScale { get; set; } = 1f;

        public static int frameCount { get; private set; }

        public static float realtimeSinceStartup => (float)_realtime;

        /// <summary>
        /// The delta is used as given and not capped at maximumDeltaTime, as Unity would cap it.
        /// </summary>
        internal static void Advance(float delta)
        {
            frameCount++;
            unscaledDeltaTime = delta;
            _unscaledTime += delta;
            _realtime += delta;
            _deltaTime = delta * timeScale;
            _time += (double)delta * timeScale;
        }

        internal static void BeginFixedStep()
        {
            _inFixedStep = true;
            _fixedTime += _fixedDeltaTime;
        }

        internal static void SkipFixedTimeTo(double fixedTimeValue)
        {
            _fixedTime = fixedTimeValue;
        }

        internal static void EndFixedStep()
        {
            _inFixedStep = false;
        }

        internal static void Reset()
        {
            _time = 0d;
            _deltaTime = 0f;
            _unscaledTime = 0d;
            unscaledDeltaTime = 0f;
            _fixedTime = 0d;
            _fixedDeltaTime = 0.02f;
            _inFixedStep = false;
            timeScale = 1f;
            frameCount = 0;
            _realtime = 0d;
            maximumDeltaTime = 0.3333333f;
        }
    }
}
