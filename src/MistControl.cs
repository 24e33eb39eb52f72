/*
 * Scales the live mist emitter's emission settings by a 0–1 setting on each Tick, using the
 * emitter's own values as the baseline. When a different emitter instance appears, its values are
 * captured and _applied is reset, so the next pass rewrites them. A pass that would write the same
 * target again is skipped.
 */
using UnityEngine;

namespace CysaRa.Content
{
    // Scales the game's own Mistlands mist emission by the configured share.
    internal static class MistControl
    {
        private static ParticleMist _mist;
        private static int _localEmission;
        private static int _localPerUnit;
        private static float _emissionMax;
        private static float _emissionPerUnit;
        private static float _distantMax;

        internal static void Tick()
        {
            ParticleMist mist = ParticleMist.instance;
            if (mist == null)
            {
                _mist = null;
                return;
            }

            // The stored baselines are never scaled, so each change multiplies the originals and
            // does not compound. For example, 0.5 then 0.25 leaves 25% of the original emission,
            // not 12.5%.
            if (mist != _mist)
            {
                _mist = mist;
                _localEmission = mist.m_localEmission;
                _localPerUnit = mist.m_localEmissionPerUnit;
                _emissionMax = mist.m_emissionMax;
                _emissionPerUnit = mist.m_emissionPerUnit;
                _distantMax = mist.m_distantEmissionMax;
                _applied = -1f;
            }

            float target = Plugin.MistlandsMist != null ? Mathf.Clamp01(Plugin.MistlandsMist.Value) : 1f;
            if (Mathf.Approximately(target, _applied))
            {
                return;
            }

            _applied = target;
            mist.m_localEmission = Mathf.RoundToInt(_localEmission * target);
            mist.m_localEmissionPerUnit = Mathf.RoundToInt(_localPerUnit * target);
            mist.m_emissionMax = _emissionMax * target;
            mist.m_emissionPerUnit = _emissionPerUnit * target;
            mist.m_distantEmissionMax = _distantMax * target;
            // At zero, the particles already alive are also cleared, so the mist vanishes at once
            // instead of fading out.
            if (target <= 0f)
            {
                ParticleSystem mote = mist.GetComponent<ParticleSystem>();
                if (mote != null)
                {
                    mote.Clear();
                }
            }
        }

        private static float _applied = -1f;
    }
}
