using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CysaRa.Content
{
    /// <summary>
    /// The war horn sounded when a siege comes. The clip is built from raw samples once and played
    /// by a dedicated source on the game's ambient mixer.
    /// </summary>
    internal static class SiegeHorn
    {
        private const int Rate = 44100;
        private const float Length = 3.4f;
        private static AudioClip _clip;
        private static AudioSource _source;
        private static bool _told;

        internal static void Play()
        {
            try
            {
                if (_source == null)
                {
                    var carrier = new GameObject("CysaRaWarHorn");
                    // The object outlives scene loads, so the source is made only once.
                    UnityEngine.Object.DontDestroyOnLoad(carrier); // the source plays under any scene, so it needs to outlive its scene
                    _source = carrier.AddComponent<AudioSource>();
                    _source.spatialBlend = 0f;
                    _source.playOnAwake = false;
                    _source.loop = false;
                    _source.volume = 0.7f;
                }
                // Set only once a mixer exists; if AudioMan is not ready, a later call attaches
                // it.
                if (AudioMan.instance != null && _source.outputAudioMixerGroup == null) _source.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer; // the game's own channel, not the music's
                if (_clip == null) _clip = Make();
                _source.clip = _clip;
                _source.Play();
            }
            catch (Exception ex)
            {
                // The warning is logged once; later failures stay silent.
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogWarning("The war horn could not sound, so sieges warn with text only: " + ex.Message);
                }
            }
        }

        // Two blasts, the second a step lower and longer. Each is nine harmonics with a breath of
        // noise under them, and swells in, holds and fades. The whole clip is normalised afterwards.
        private static AudioClip Make()
        {
            // 44100 × 3.4 gives 149940 mono samples.
            int total = Mathf.RoundToInt(Rate * Length);
            float[] data = new float[total];
            Blast(data, 0f, 0.95f, 110f);
            // The second blast runs from 1.15 s to 3.4 s, ending exactly at the clip's end.
            Blast(data, 1.15f, 2.25f, 98f); // a step down, so the pair reads as two steps of one call

            // This small floor keeps the gain finite if the clip were silent.
            float peak = 0.0001f;
            for (int i = 0; i < total; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            float gain = 0.65f / peak;
            for (int i = 0; i < total; i++) data[i] *= gain;

            int read = 0;
            // A streaming clip. The reader moves forward through data and pads with zeros past the
            // end, so the clip plays only once per read position.
            return AudioClip.Create("CysaRaWarHorn", total, 1, Rate, false, (float[] buffer) => {
                for (int j = 0; j < buffer.Length; j++) buffer[j] = read + j < data.Length ? data[read + j] : 0f;
                read += buffer.Length;
            });
        }

        private static void Blast(float[] data, float start, float length, float pitch)
        {
            int from = Mathf.RoundToInt(start * Rate);
            int count = Mathf.RoundToInt(length * Rate);
            float phase = 0f;
            // A fixed seed gives the same hiss every time the clip is built.
            uint seed = 22222u;
            for (int i = 0; i < count && from + i < data.Length; i++)
            {
                float t = i / (float)Rate;
                float attack = Mathf.Clamp01(t / 0.18f);
                // Fades out over the last 0.4 s of the blast.
                float release = Mathf.Clamp01((length - t) / 0.4f);
                float swell = 0.85f + 0.15f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / length));
                float envelope = attack * release * swell;

                // The pitch starts 3% flat and settles quickly; a slight vibrato near 5 Hz eases in
                // after the first 0.3 s.
                float bend = 1f - 0.03f * Mathf.Exp(-t * 6f);
                // 32.67256 rad/s is about 5.2 Hz. The depth ramps from zero at 0.3 s to full at
                // 0.8 s.
                float vibrato = 1f + 0.006f * Mathf.Sin(32.67256f * t) * Mathf.Clamp01((t - 0.3f) * 2f);
                // Phase is accumulated rather than computed as pitch × t, so the bend and vibrato
                // shift the pitch without jumps.
                phase += 2f * Mathf.PI * pitch * bend * vibrato / Rate;
                float tone = 0f;
                for (int h = 1; h <= 9; h++)
                {
                    float partial = 1f / h;
                    if (h % 2 == 0) partial *= 0.7f; // the even harmonics are softened
                    tone += Mathf.Sin(phase * h) * partial;
                }
                seed = seed * 1664525u + 1013904223u;
                // A 23-bit value scaled to the range [-1, 1), at 4% level, growing with the attack
                // only.
                float hiss = ((seed >> 9) / 4194304f - 1f) * 0.04f * attack;
                data[from + i] += (tone + hiss) * envelope;
            }
        }
    }
}
