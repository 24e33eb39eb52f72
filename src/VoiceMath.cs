using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CysaRa.Content
{
    /// <summary>
    /// The pure arithmetic behind proximity voice chat: fitting sound into Valheim's limited
    /// custom packets, judging how close a speaker is, and remembering what the player set for
    /// microphones and volumes. Kept apart from the engine so every rule can be proven without
    /// a microphone, a headset or a server.
    /// </summary>
    internal static class VoiceMath
    {
        internal const int Rate = 16000;
        internal const int FrameSamples = 320;      // twenty milliseconds at sixteen kilohertz.
        internal const int FrameMs = 20;
        internal const int FramesPerPacket = 3;     // sixty milliseconds per network message.
        internal const int MostFrames = 5;          // the decoder accepts at most this many frames in one message.
        internal const int Bitrate = 20000;         // bits per second asked of the encoder.
        internal const int Complexity = 5;
        internal const int MaxFrameBytes = 200;
        internal const int MaxPayload = 1006;

        // --- The per-peer cap, because one noisy start must not fill the whole connection ---
        internal const float BytesPerSecond = 4000f;
        internal const float BurstBytes = 8000f;
        internal const float PacketsPerSecond = 25f;
        internal const float BurstPackets = 40f;

        // --- The range the player chooses ---
        internal const float LeastRange = 5f;
        internal const float MostRange = 100f;
        internal const float StartRange = 30f;

        // --- Catching up on a network that does not arrive evenly ---
        internal const int JitterStart = 1920;
        internal const int JitterMost = 6400;
        internal const int JitterTrim = 3200;
        internal const int MostConcealed = 6;

        // --- Choosing the transport for a peer ---
        internal const float HelloEvery = 5f;
        internal const float HelloStale = 16f;

        // --- Choosing what the microphone reads ---
        internal const float SignalDb = -60f;
        internal const float SilentDb = -90f;
        internal const float ProbeSeconds = 1.5f;
        internal const float NoSamplesSeconds = 2.5f;

        // --- Balancing what is sent ---
        internal const float SpeechDb = -50f;
        internal const float TargetDb = -18f;
        internal const float LeastAutoGain = 0.5f;
        internal const float MostAutoGain = 6f;
        internal const float LeastMicGain = 0.25f;
        internal const float MostMicGain = 4f;
        internal const float MostVolume = 5f;

        // --- Balancing what is heard ---
        internal const float HeardTargetDb = -16f;
        internal const float LeastHeardGain = 0.5f;
        internal const float MostHeardGain = 8f;
        internal const float LimiterCeiling = 0.8f;
        internal const float LimiterRelease = 0.15f;
        internal const float MostDucking = 0.9f;
        internal const float PanDepth = 0.6f;
        internal const float Knee = 0.7f;

        // --- What the meter shows ---
        internal const float MeterFloorDb = -60f;

        private static readonly string[] VirtualWords = new string[]
        {
            "steam streaming", "iriun", "virtual", "vb-audio", "cable output", "voicemeeter",
            "nvidia broadcast", "droidcam", "camo", "obs", "stereo mix"
        };

        internal static float ClampRange(float range)
        {
            if (float.IsNaN(range)) return StartRange;
            return Math.Min(MostRange, Math.Max(LeastRange, range));
        }

        internal static bool InRange(float dx, float dy, float dz, float range)
        {
            return dx * dx + dy * dy + dz * dz <= range * range;
        }

        /// <summary>
        /// How loudly a speaker is heard: full strength close up, then a gentle curve down to
        /// silence at the edge, smoothed out over the last quarter of the range.
        /// </summary>
        internal static float Gain(float distance, float range)
        {
            // A zero or negative range, or a speaker at or past the edge, is silent; this also
            // keeps the divisions below away from zero.
            if (range <= 0f || distance >= range) return 0f;
            float d = Math.Max(0f, distance);
            // The full-strength radius is ten percent of the range, held between two and six
            // units: a range of 30 gives 3, and a range of 100 gives 6 rather than 10.
            float full = Math.Min(6f, Math.Max(2f, range * 0.10f));
            float a = d / range;
            float b = full / range;
            // Past the full-strength radius the gain falls as one over one plus three times the
            // normalised distance beyond it, so at the far end of that span it has dropped to a
            // quarter. The 0.01 floor guards the division when the full radius nearly equals the
            // range.
            float close = a <= b ? 1f : 1f / (1f + 3f * (a - b) / Math.Max(0.01f, 1f - b));
            // Over the last quarter of the range a smoothstep fades the curve to exactly zero, so
            // leaving the range causes no click. At a = 0.875, t is 0.5 and the smoothstep is 0.5,
            // halving the gain.
            if (a > 0.75f) { float t = (a - 0.75f) / 0.25f; close *= 1f - t * t * (3f - 2f * t); }
            return close;
        }

        /// <summary>Decibels of a block of sixteen-bit samples, with silence at minus one hundred.</summary>
        internal static float LevelDb(short[] pcm, int count)
        {
            if (pcm == null || count <= 0) return -100f;
            double total = 0d;
            for (int i = 0; i < count; i++) { double v = pcm[i] / 32768.0; total += v * v; }
            double rms = Math.Sqrt(total / count);
            return rms > 0.00001 ? (float)(20.0 * Math.Log10(rms)) : -100f;
        }

        /// <summary>A limiter knee: harmless below it, and unable to pass one hundred percent above it.</summary>
        internal static float SoftLimit(float sample)
        {
            float value = Math.Abs(sample);
            // A NaN input fails every comparison, so it is checked here and becomes silence
            // instead of passing through to the mix.
            if (value <= Knee || float.IsNaN(sample)) return float.IsNaN(sample) ? 0f : sample;
            const float span = 0.3f;
            // Above the knee the excess is squeezed by tanh into at most 0.3 more, so the output
            // approaches 1.0 but never reaches it. At an input of 1.0 the output is about 0.7 +
            // 0.3 × tanh(1) ≈ 0.93.
            float limited = Knee + span * (float)Math.Tanh((value - Knee) / span);
            return sample < 0f ? -limited : limited;
        }

        /// <summary>The amplitude matching a linear power, capped at one; nothing for zero or less.</summary>
        internal static float MixerAmplitude(float power)
        {
            if (float.IsNaN(power) || power <= 0f) return 0f;
            return (float)Math.Sqrt(Math.Min(1f, power));
        }

        /// <summary>
        /// Ducking speech under the rest of the game's sounds is never total silence.
        /// </summary>
        internal static float ClampDucking(float amount)
        {
            if (float.IsNaN(amount)) return 0f;
            return Math.Min(MostDucking, Math.Max(0f, amount));
        }

        internal static float DuckDb(float amount)
        {
            float scale = 1f - ClampDucking(amount);
            // A scale of 0.1 gives −20 dB. Because ducking is capped at 0.9 the floor is never
            // reached, but the 0.0001 minimum keeps Log10 away from zero.
            return (float)(20.0 * Math.Log10(Math.Max(0.0001f, scale)));
        }

        /// <summary>
        /// The picture points one way and the sound must point the same way: a speaker on the
        /// right is heard louder in the right ear, the other ear turned down by at most sixty percent.
        /// </summary>
        internal static void Pan(float side, out float left, out float right)
        {
            if (float.IsNaN(side)) side = 0f;
            side = Math.Min(1f, Math.Max(-1f, side));
            // Only the ear opposite the speaker is turned down, so the ear on the speaker's side
            // always stays at 1.0. With side = 1, left is 0.4 and right is 1.0.
            left = 1f - PanDepth * Math.Max(0f, side);
            right = 1f - PanDepth * Math.Max(0f, -side);
        }

        /// <summary>Decibels of a block of microphone samples, with silence at minus one hundred.</summary>
        internal static float LevelDb(float[] samples, int count)
        {
            if (samples == null || count <= 0) return -100f;
            double total = 0;
            for (int i = 0; i < count; i++) { double s = samples[i]; total += s * s; }
            double rms = Math.Sqrt(total / count);
            return rms > 1e-5 ? (float)(20.0 * Math.Log10(rms)) : -100f;
        }

        /// <summary>Where the meter bar sits: empty at or below minus sixty dB, full at zero.</summary>
        internal static float Meter(float levelDb)
        {
            // A level of −30 dB gives (−30 + 60) / 60 = 0.5, so the bar sits half full.
            return Math.Min(1f, Math.Max(0f, (levelDb - MeterFloorDb) / (0f - MeterFloorDb)));
        }

        internal static float ClampMicGain(float gain)
        {
            if (float.IsNaN(gain)) return 1f;
            return Math.Min(MostMicGain, Math.Max(LeastMicGain, gain));
        }

        internal static float ClampVolume(float volume)
        {
            if (float.IsNaN(volume)) return 1f;
            return Math.Min(MostVolume, Math.Max(0f, volume));
        }

        /// <summary>
        /// Names that look like software rather than microphones.
        /// </summary>
        internal static bool LooksVirtual(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            foreach (string bad in VirtualWords)
            {
                int at = lower.IndexOf(bad, StringComparison.Ordinal);
                if (at >= 0)
                {
                    // The word must stand alone, bounded by non-alphanumerics or the ends of the
                    // name, so "camo" inside "camouflage" or "obs" inside "absorbs"-like words do
                    // not count.
                    bool start = at == 0 || !char.IsLetterOrDigit(lower[at - 1]);
                    int after = at + bad.Length;
                    bool end = after >= lower.Length || !char.IsLetterOrDigit(lower[after]);
                    if (start && end) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Which device is opened first when Auto is chosen: the default microphone, then real
        /// ones before software ones.
        /// </summary>
        internal static string[] DeviceOrder(string[] devices)
        {
            // A null entry stands for the system default microphone and is always tried first.
            var order = new List<string> { null };
            if (devices == null) return order.ToArray();
            foreach (string name in devices)
            {
                // The first pass takes only real-looking names and skips duplicates; the second
                // pass then appends the virtual ones, so every non-empty name appears exactly
                // once.
                if (string.IsNullOrEmpty(name) || LooksVirtual(name) || order.Contains(name)) continue;
                order.Add(name);
            }
            foreach (string name in devices)
            {
                if (!string.IsNullOrEmpty(name) && !order.Contains(name)) order.Add(name);
            }
            return order.ToArray();
        }

        /// <summary>
        /// The index a remembered name refers to, if it is still plugged in.
        /// Exact first, then the same name ignoring case and leading or trailing white space.
        /// </summary>
        internal static int Match(string[] devices, string wanted)
        {
            if (devices == null || string.IsNullOrEmpty(wanted)) return -1;
            // An exact, case-sensitive match wins even if another entry would match loosely at a
            // lower index.
            int at = Array.IndexOf(devices, wanted);
            if (at >= 0) return at;

            string trimmed = wanted.Trim();
            for (int i = 0; i < devices.Length; i++)
            {
                string name = devices[i];
                if (name != null && string.Equals(name.Trim(), trimmed, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>Whichever microphone had the most movement, if it is clearly the one being spoken into.</summary>
        internal static int Loudest(float[] peaks)
        {
            // Index 0 is kept unless another device beats the current choice by more than 3; on
            // ties or small differences the earlier device stays. Null or empty input returns 0.
            int loudest = 0;
            if (peaks == null) return loudest;
            for (int i = 1; i < peaks.Length; i++)
            {
                if (peaks[i] > peaks[loudest] + 3f) loudest = i;
            }
            return loudest;
        }

        /// <summary>
        /// Per-remote-player levels: name and `=` and volume, comma-separated.
        /// Unknown players keep one hundred percent automatically.
        /// </summary>
        internal static Dictionary<string, float> ReadVolumes(string text)
        {
            var levels = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) return levels;
            foreach (string pair in text.Split(','))
            {
                // The last `=` is used so a name containing `=` still parses. A pair with no name,
                // or with `=` first, is skipped.
                int split = pair.LastIndexOf('=');
                if (split <= 0) continue;
                string name = pair.Substring(0, split).Trim();
                if (name.Length == 0 || !TryVolume(pair.Substring(split + 1), out float volume)) continue;
                // Later duplicates of a name, compared ignoring case, overwrite earlier ones.
                levels[name] = volume;
            }

            return levels;
        }

        internal static bool TryVolume(string text, out float volume)
        {
            volume = 1f;
            if (string.IsNullOrEmpty(text)) return false;
            // A comma is accepted as the decimal mark. The split on commas in ReadVolumes means
            // this matters only when the text is passed here directly.
            if (!float.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture,
                    out float value) || float.IsNaN(value) || float.IsInfinity(value)) return false;
            volume = ClampVolume(value);
            return true;
        }

        /// <summary>Writes the levels back sorted by name, with the separators taken out of the names.</summary>
        internal static string WriteVolumes(Dictionary<string, float> volumes)
        {
            var builder = new StringBuilder();
            if (volumes == null) return "";
            var names = new List<string>(volumes.Keys);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string handle in names)
            {
                // Stripping `,`, `=` and quotes keeps the written list readable by ReadVolumes. A
                // name made only of those characters is dropped.
                string clean = handle.Replace(",", "").Replace("=", "").Replace("\"", "").Trim();
                if (clean.Length == 0) continue;
                if (builder.Length > 0) builder.Append(", ");
                // Volumes are written with at most two decimals, so 1.256 is stored as 1.26.
                builder.Append(clean).Append('=').Append(volumes[handle].ToString("0.##", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        internal static short ToShort(float sample)
        {
            // The scale is 32767, so a sample of −1.0 maps to −32767. The −32768 check applies
            // only to inputs below −1.
            float v = sample * 32767f;
            if (v > 32767f) return 32767;
            if (v < -32768f) return -32768;
            return (short)v;
        }

        /// <summary>
        /// How far a message is from the one the buffer expected. Sixteen bits apart, so a
        /// counter that goes past 65535 does not turn every comparison into a hundred thousand
        /// missing messages.
        /// </summary>
        internal static int Gap(ushort expected, ushort got)
        {
            // Wraparound is handled by the cast: with expected 65535 and got 1, the difference
            // reads as +2 rather than −65534. The result always lies in −32768..32767.
            return unchecked((short)(got - expected));
        }

        /// <summary>Splits a payload into its frames; minus one means it is not a valid payload.</summary>
        internal static int Frames(byte[] data, int length, int[] starts, int[] sizes)
        {
            // The smallest valid payload is one count byte plus one frame of a length byte and at
            // least one data byte, which is 3 bytes.
            if (data == null || length < 3 + 0 * (1 + MaxFrameBytes) || length > MaxPayload || length > data.Length) return -1;
            int count = data[0];
            // The count byte comes first; the caller's arrays must have room for every frame it
            // declares.
            if (count < 1 || count > MostFrames || starts == null || sizes == null || starts.Length < count || sizes.Length < count) return -1;
            int at = 1;
            for (int i = 0; i < count; i++)
            {
                if (at >= length) return -1;
                int size = data[at++];
                // Each frame is a one-byte length followed by that many bytes. Frames of zero
                // bytes, frames over the cap, and frames running past the end reject the whole
                // payload.
                if (size < 1 || size > MaxFrameBytes || at + size > length) return -1;
                starts[i] = at;
                sizes[i] = size;
                at += size;
            }
            // Trailing bytes after the last frame also make the payload invalid.
            return at == length ? count : -1;
        }

        // Bytes a second one voice stream costs on the wire: the payload, the RPC around it
        // and, coming down from the server, the server's own extra per message.
        internal const int RpcOverhead = 60;
        internal const int DownExtra = 30;
        internal static int StreamBytesPerSecond(int frameBytes, bool down)
        {
            // The payload is a count byte, three frames each with a length byte, and 8 more bytes.
            // Dividing by 60 turns bytes per 60 ms message into bytes per second: with 50-byte
            // frames, (1 + 153 + 8 + 60) × 1000 / 60 = 3700 going up.
            int payload = 1 + FramesPerPacket * (1 + frameBytes) + 8;
            return (payload + RpcOverhead + (down ? DownExtra : 0)) * 1000 / 60;
        }

        /// <summary>
        /// A budget of bytes and packets that refills with the time passed since the last call,
        /// up to a burst, so staying inside it never needs a timer of its own.
        /// </summary>
        internal sealed class Gate
        {
            private float _bytes = BurstBytes;
            private float _packets = BurstPackets;
            private float _at = float.NaN;

            internal bool Allow(float now, int bytes)
            {
                // The first call only records the time, so it starts with the full burst and adds
                // nothing.
                if (float.IsNaN(_at)) _at = now;
                // A clock that goes backwards adds no budget instead of draining it.
                float seconds = Math.Max(0, now - _at);
                _at = now;
                _bytes = Math.Min(BurstBytes, _bytes + seconds * BytesPerSecond);
                _packets = Math.Min(BurstPackets, _packets + seconds * PacketsPerSecond);
                // A refused message spends nothing, and a zero or negative size is always refused.
                if (bytes <= 0 || _bytes < bytes || _packets < 1f) return false;
                _bytes -= bytes;
                _packets--;
                return true;
            }
        }

        /// <summary>
        /// Changes the rate of the sound without changing its speed or pitch, by drawing straight
        /// lines between the samples already seen, with a gentle low-pass in front when going down.
        /// </summary>
        internal sealed class Resampler
        {
            private readonly double _step;
            private readonly float _smooth;
            private double _at;
            private float _last;
            private float _low;

            internal Resampler(int from, int to)
            {
                from = Math.Max(1, from);
                to = Math.Max(1, to);
                _step = from / (double)to;
                // When going down in rate, a one-pole low-pass with its corner at 0.42 of the
                // target rate softens aliasing. When going up or staying the same, the smoothing
                // is 1 and the filter passes the signal straight through.
                _smooth = from <= to ? 1f : (float)(1.0 - Math.Exp(-2.0 * Math.PI * 0.42 * to / from));
            }

            /// <summary>Room for everything one block of input can produce.</summary>
            internal static int Room(int count, int from, int to)
            {
                // The +2 covers the fractional position carried over from the previous block.
                return (int)((long)count * Math.Max(1, to) / Math.Max(1, from)) + 2;
            }

            internal int Run(float[] input, int count, float[] output)
            {
                int written = 0;
                for (int i = 0; i < count; i++)
                {
                    _low += (input[i] - _low) * _smooth;
                    float next = _low;
                    // The fractional position _at carries across calls, so consecutive blocks join
                    // without a gap. If the output fills up, the remaining samples for this input
                    // are dropped.
                    while (_at < 1 && written < output.Length)
                    {
                        output[written++] = _last + (next - _last) * (float)_at;
                        _at += _step;
                    }
                    _at -= 1;
                    _last = next;
                }
                return written;
            }
        }

        /// <summary>
        /// Keeps every headset on the same level without any of them sounding processed: quick
        /// to turn down, slow to turn up, and left alone while nobody is speaking.
        /// </summary>
        internal sealed class Leveller
        {
            private readonly float _target;
            private readonly float _least;
            private readonly float _most;
            private float _gain = 1f;

            internal Leveller() : this(TargetDb, LeastAutoGain, MostAutoGain) { }

            internal Leveller(float target, float least, float most)
            {
                _target = target;
                _least = least;
                _most = Math.Max(least, most);
            }

            internal float Value { get { return _gain; } }

            internal float Next(float levelDb)
            {
                // Below speech level the gain stays where it is.
                if (levelDb > SpeechDb)
                {
                    // The wanted gain is the linear factor that brings the level to the target: a
                    // block at −30 dB toward −18 dB asks for 10^(12/20) ≈ 3.98.
                    float wanted = (float)Math.Pow(10.0, (_target - levelDb) / 20.0);
                    wanted = Math.Min(_most, Math.Max(_least, wanted));
                    // Each block moves 35% of the way when turning down and 6% when turning up, so
                    // loud bursts are caught quickly and gain returns slowly.
                    _gain += (wanted - _gain) * (wanted < _gain ? 0.35f : 0.06f);
                }
                return _gain;
            }

            internal void Reset() { _gain = 1f; }
        }

        /// <summary>
        /// A release limiter, because levelling the quiet ones up must not also send the loud ones
        /// over a hundred percent. A hundred and fifty milliseconds release, so one cough does not
        /// leave the whole conversation quiet for long.
        /// </summary>
        internal sealed class Limiter
        {
            private readonly float _release;
            private float _peak;

            internal Limiter(int rate)
            {
                // The per-sample decay reaches 1/e of the peak after 0.15 s. Rates below 1000 are
                // treated as 1000.
                _release = (float)Math.Exp(-1.0 / (Math.Max(1000, rate) * LimiterRelease));
            }

            internal float Run(float sample)
            {
                if (float.IsNaN(sample) || float.IsInfinity(sample)) return 0f;
                float magnitude = Math.Abs(sample);
                // The peak jumps instantly to a louder sample and otherwise decays. The gain pulls
                // that peak down to 0.8, and SoftLimit then catches anything left over.
                _peak = magnitude > _peak ? magnitude : _peak * _release;
                float gain = _peak > LimiterCeiling ? LimiterCeiling / _peak : 1f;
                return VoiceMath.SoftLimit(sample * gain);
            }

            internal void Reset() { _peak = 0f; }
        }
    }
}
