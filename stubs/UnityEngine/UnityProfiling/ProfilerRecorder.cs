// The engine's plain stand-in: a profiler recorder (Unity.Profiling); there are no engine counters here, so no recorder is valid and none records.
using System;

namespace Unity.Profiling
{
    public struct ProfilerRecorder : IDisposable
    {
        public ProfilerCategory Category { get; private set; }

        public string StatName { get; private set; }

        /// <summary>
        /// In Unity, a recorder started for an existing counter is valid, and LastValue gives its
        /// latest sample.
        /// </summary>
        public bool Valid => false;

        public long LastValue => 0;

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) =>
            new ProfilerRecorder { Category = category, StatName = statName };

        public void Dispose()
        {
        }
    }

    public struct ProfilerCategory
    {
        private readonly string _name;

        private ProfilerCategory(string name)
        {
            _name = name;
        }

        public string Name => _name;

        public static ProfilerCategory Render => new ProfilerCategory("Render");
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        StartImmediately = 1,
        KeepAliveDuringDomainReload = 2,
        CollectOnlyOnCurrentThread = 4,
        WrapAroundWhenCapacityReached = 8,
        SumAllSamplesInFrame = 16,
        GpuRecorder = 64,
        Default = 24
    }
}
