using System;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// What plays somebody else's voice out of your speakers, and how loud.
///
/// The frames decoded off the network fill a ring here, and the speaker reads them back out, either pulled
/// directly or by scaling what its AudioSource plays in OnAudioFilterRead.  Playback starts once enough has been
/// buffered, fades in and out, and goes through a limiter.
/// </summary>
internal sealed class VoiceFeed : MonoBehaviour
{
    /// <summary>How much room each speaker has for voices that have been heard but not yet played, in samples.</summary>
    private const int Capacity = 32000;

    /// <summary>How much the fade moves per sample played, so a full fade takes 240 samples.</summary>
    private const float FadeStep = 1f / 240f;

    // The ring, and how far the read position has got through the sample it is on.
    private readonly float[] _ring = new float[Capacity];
    /// <summary>
    /// Ring state; _count never exceeds Capacity, and every field is guarded by _gate.
    /// </summary>
    private int _read;
    private int _count;
    /// <summary>
    /// Fraction between _read and the next sample, 0 up to 1.
    /// </summary>
    private double _frac;
    /// <summary>
    /// Becomes true at 1920 buffered samples and false when fewer than 2 remain.
    /// </summary>
    private bool _playing;
    /// <summary>
    /// Fade level 0 to 1, stepped by FadeStep per sample played.
    /// </summary>
    private float _gain;
    private float _last;
    private int _underruns;

    /// <summary>
    /// Whether the speaker pulls the feed itself through <see cref="Pull"/> rather than having it applied in
    /// OnAudioFilterRead.  Volatile because it is read on the audio thread.
    /// </summary>
    internal volatile bool Direct;
    /// <summary>Times the backlog has been trimmed back.</summary>
    private int _trimmed;

    internal int Underruns { get { return _underruns; } }
    internal int Trimmed { get { return _trimmed; } }
    /// <summary>
    /// Read under the lock because the audio thread changes it.
    /// </summary>
    internal int Held { get { lock (_gate) return _count; } }

    /// <summary>The ratio between the sample rate the voices arrive at and the rate this speaker writes.</summary>
    private double _step = 0.5;

    /// <summary>Keeps what a speaker is asked to play inside full scale.  Rebuilt when the output rate is known.</summary>
    private VoiceMath.Limiter _limiter = new VoiceMath.Limiter(48000);
    private readonly object _gate = new object();

    /// <summary>Volatile because the speaker reads it on the audio thread.</summary>
    internal volatile float Boost = 1f;
    internal volatile float Left = 1f;
    internal volatile float Right = 1f;

    internal void SetOutputRate(int rate)
    {
        lock (_gate)
        {
            // 16000 is the rate of the arriving voice; at 48000 out, each output sample moves 1/3
            // of an input sample.
            _step = rate > 0 ? 16000d / rate : 0.5;
            // Swapped under the lock so the audio thread never runs a half-built limiter.
            _limiter = new VoiceMath.Limiter(rate > 0 ? rate : 48000);
        }
    }

    /// <summary>
    /// One run of frames at a level that moves from <paramref name="from"/> to <paramref name="to"/> across it.
    /// count is how many of <paramref name="samples"/> are the frames.
    /// </summary>
    internal void Push(short[] samples, int count, float from, float to)
    {
        if (count <= 0) return;
        lock (_gate)
        {
            // More than the whole ring: only the first Capacity samples are written.
            if (count > Capacity) count = Capacity;
            int room = Capacity - _count;
            if (count > room)
            {
                // No room: the oldest samples are dropped so the newest fit.
                int drop = count - room;
                _read = (_read + drop) % Capacity;
                _count -= drop;
            }
            int at = (_read + _count) % Capacity;
            // The level ends at exactly to on the last sample: from + delta*count.
            float delta = (to - from) / count;
            for (int i = 0; i < count; i++)
            {
                // Scales 16-bit samples to -1..1 before applying the level.
                _ring[at] = samples[i] * (1f / 32768f) * (from + delta * (i + 1));
                at++;
                if (at == Capacity) at = 0;
            }
            _count += count;

            // Bounded, so a backlog never builds up into a growing delay.
            const int Cap = 6400;
            // Past 6400 samples, 0.4 s at 16000, the backlog is cut to 3200 so the delay drops at
            // once.
            if (_count > Cap)
            {
                int drop = _count - Cap / 2;
                _read = (_read + drop) % Capacity;
                _count -= drop;
                _trimmed++;
            }
        }
    }

    /// <summary>
    /// Everything in the feed dropped and back at silence.
    /// </summary>
    internal void Clear()
    {
        lock (_gate)
        {
            _read = 0;
            _count = 0;
            _frac = 0;
            _playing = false;
            _gain = 0f;
            _last = 0f;
            // Without this the limiter would carry gain reduction from the old stream into the new
            // one.
            _limiter.Reset();
        }
    }

    /// <summary>
    /// One sample off the feed at the position the read pointer is standing — 0 when there is nothing to play,
    /// until the feed has filled enough after being empty to start again.
    ///
    /// When the feed runs out, it fades out from the last sample rather than cutting off.
    /// </summary>
    private float Next(double step)
    {
        // Start only when there is a run of frames worth playing, not the first one to arrive.
        if (!_playing && _count >= 1920) _playing = true;

        // 1920 samples is 0.12 s at 16000, so playback starts with a cushion instead of
        // stuttering.
        float sample = 0f;
        if (_playing)
        {
            if (_count >= 2)
            {
                // Linear interpolation between neighbouring samples.
                float here = _ring[_read];
                float next = _ring[(_read + 1) % Capacity];
                sample = here + (next - here) * (float)_frac;
                _last = sample;
                _frac += step;
                // _count > 1 keeps the two samples interpolation reads, so _read never passes the
                // writer.
                while (_frac >= 1 && _count > 1)
                {
                    _frac -= 1;
                    _read++;
                    if (_read == Capacity) _read = 0;
                    _count--;
                }
                if (_gain < 1f) _gain = Mathf.Min(1f, _gain + FadeStep);
            }
            else
            {
                // Two samples are kept for interpolation; below that, playout stops and fades out.
                _playing = false;
                _underruns++;
            }
        }

        // Holding the last sample while the gain falls avoids a click; 240 samples is 5 ms at
        // 48000.
        if (!_playing && _gain > 0f)
        {
            _gain = Mathf.Max(0f, _gain - FadeStep);
            sample = _last;
        }

        // Boost is applied before the limiter, so a high boost is held inside full scale.
        return _limiter.Run(sample * _gain * Boost);
    }

    /// <summary>
    /// Fills a buffer Unity has already asked for with the feed.
    ///
    /// Returns whether anything other than silence came into it.
    /// </summary>
    internal bool Pull(float[] output, int frames, double step)
    {
        bool spoke = false;
        lock (_gate)
        {
            // Only one of Pull and OnAudioFilterRead may consume the ring, or the voice would play
            // twice as fast.
            if (!Direct)
            {
                // Not pulled directly: hand back silence and leave the feed to OnAudioFilterRead.
                Array.Clear(output, 0, frames);
                return false;
            }
            for (int i = 0; i < frames; i++)
            {
                float sample = Next(step);
                output[i] = sample;
                spoke |= sample != 0f;
            }
        }
        return spoke;
    }

    // Scales what the source plays by the feed, one feed sample per frame on every channel.
    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (channels <= 0) return;
        // Pulled directly instead: the source itself stays silent.
        if (Direct)
        {
            Array.Clear(data, 0, data.Length);
            return;
        }
        lock (_gate)
        {
            int frames = data.Length / channels;
            int at = 0;
            for (int i = 0; i < frames; i++)
            {
                float sample = Next(_step);
                for (int c = 0; c < channels; c++)
                {
                    // Multiplies the source's signal; that signal has to stay at a steady 1 for
                    // the voice to play as it is.
                    data[at] *= sample;
                    at++;
                }
            }
        }
    }
}
