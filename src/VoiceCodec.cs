using Concentus.Enums;
using Concentus.Structs;

namespace CysaRa.Content
{
    /// <summary>
    /// Wraps Opus around the microphone, since plain sixteen-bit sound costs thirty-two
    /// kilobytes a second where Opus at this bitrate needs about two and a half.
    /// </summary>
    internal sealed class VoiceEncoder
    {
        private readonly OpusEncoder _opus;

        internal VoiceEncoder()
        {
            _opus = new OpusEncoder(VoiceMath.Rate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
            _opus.Bitrate = VoiceMath.Bitrate;
            _opus.Complexity = VoiceMath.Complexity;
            _opus.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
            _opus.UseVBR = true;
            // Constrained VBR keeps each frame's size close to the bitrate, which helps frames
            // stay under the 200-byte cap the payload parser enforces.
            _opus.UseConstrainedVBR = true;
            _opus.UseInbandFEC = false;
            _opus.UseDTX = false;
        }

        internal int Encode(short[] pcm, byte[] output, int offset)
        {
            return _opus.Encode(pcm, 0, VoiceMath.FrameSamples, output, offset, VoiceMath.MaxFrameBytes);
        }

        internal void Reset() { _opus.ResetState(); }
    }

    /// <summary>One remote player's decoder.</summary>
    internal sealed class VoiceDecoder
    {
        private readonly OpusDecoder _opus;

        internal VoiceDecoder()
        {
            _opus = new OpusDecoder(VoiceMath.Rate, 1);
        }

        internal int Decode(byte[] data, int offset, int length, short[] pcm)
        {
            // The buffer must hold 320 samples, one 20 ms frame at 16 kHz.
            return _opus.Decode(data, offset, length, pcm, 0, VoiceMath.FrameSamples, false);
        }

        /// <summary>A frame that never arrived, from what came before it rather than from nothing.</summary>
        internal int Conceal(short[] pcm)
        {
            // Passing null data asks the decoder to fill in a missing frame from its own history.
            return _opus.Decode(null, 0, 0, pcm, 0, VoiceMath.FrameSamples, false);
        }

        internal void Reset() { _opus.ResetState(); }
    }
}
