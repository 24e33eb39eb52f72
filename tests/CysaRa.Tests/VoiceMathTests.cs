// Tests of VoiceMath: proximity voice's loudness by distance, levels and limits, microphone choice, saved volumes and the packets on the wire.
using System.Collections.Generic;
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class VoiceMathTests
    {
        [Fact]
        public void ASpeakerIsFullCloseUpAndFadesToSilenceAtTheEdge()
        {
            // Gain(distance, range) is full for close speakers: 3 of 30 and 6 of 100 give 1, and a
            // negative distance counts as close. At 7 of 100 it has already started to fall.
            Assert.Equal(1f, VoiceMath.Gain(0f, 30f));
            Assert.Equal(1f, VoiceMath.Gain(-1f, 30f));
            Assert.Equal(1f, VoiceMath.Gain(3f, 30f));
            Assert.Equal(1f, VoiceMath.Gain(6f, 100f));
            Assert.True(VoiceMath.Gain(7f, 100f) < 1f);
            // Gain is 0 at the range and beyond it, and a range of 0 silences everyone. Just
            // inside the range it is still above zero.
            Assert.Equal(0f, VoiceMath.Gain(30f, 30f));
            Assert.Equal(0f, VoiceMath.Gain(40f, 30f));
            Assert.Equal(0f, VoiceMath.Gain(5f, 0f));
            Assert.True(VoiceMath.Gain(29.9f, 30f) > 0f);
            float before = 1f;
            // Walking from 0 to 30 in steps of 0.25, the gain never rises.
            for (float d = 0f; d < 30f; d += 0.25f)
            {
                float gain = VoiceMath.Gain(d, 30f);
                Assert.True(gain <= before);
                before = gain;
            }
            // The fade over the last quarter starts without a step.
            Assert.Equal(VoiceMath.Gain(22.49f, 30f), VoiceMath.Gain(22.51f, 30f), 2);

            // InRange measures the flat distance between two points: (3, 4) is exactly 5 away and
            // counts at a range of 5, while (3, 4.1) does not.
            Assert.True(VoiceMath.InRange(3f, 0f, 4f, 5f));
            Assert.False(VoiceMath.InRange(3f, 0f, 4.1f, 5f));
            // ClampRange turns NaN into the default of 30 and keeps ranges within 5 to 100.
            Assert.Equal(30f, VoiceMath.ClampRange(float.NaN));
            Assert.Equal(5f, VoiceMath.ClampRange(1f));
            Assert.Equal(100f, VoiceMath.ClampRange(500f));
        }

        [Fact]
        public void LevelsAreDecibelsOfTheBlockWithSilenceAtMinusOneHundred()
        {
            // A full-scale square wave has an RMS of 32767, which reads as 0 dB.
            var loud = new short[] { 32767, -32767, 32767, -32767 };
            Assert.Equal(0f, VoiceMath.LevelDb(loud, 4), 1);
            // Half scale reads as 20 times log10 of 0.5, about -6.02 dB.
            Assert.Equal(-6.02f, VoiceMath.LevelDb(new short[] { 16384, -16384 }, 2), 1);
            // Silence, a null buffer and a count of 0 all give the floor of -100.
            Assert.Equal(-100f, VoiceMath.LevelDb(new short[4], 4));
            Assert.Equal(-100f, VoiceMath.LevelDb((short[])null, 4));
            Assert.Equal(-100f, VoiceMath.LevelDb(loud, 0));
            // The float overload treats 1 as full scale, so ±0.5 also reads -6.02 dB.
            Assert.Equal(-6.02f, VoiceMath.LevelDb(new[] { 0.5f, -0.5f }, 2), 1);
            Assert.Equal(-100f, VoiceMath.LevelDb(new float[3], 3));
            // The three points fit a linear map from -60 dB up to 0 dB, clamped to 0..1.
            Assert.Equal(0.5f, VoiceMath.Meter(-30f), 4);
            Assert.Equal(0f, VoiceMath.Meter(-90f));
            Assert.Equal(1f, VoiceMath.Meter(6f));
        }

        [Fact]
        public void TheLimiterKneePassesQuietSoundAndNeverReachesFullScale()
        {
            // SoftLimit passes quiet samples such as 0.5 and -0.7 unchanged. Full scale comes out
            // between 0.9 and 0.95, louder input rises further but stays at 1 or below, and
            // negative input mirrors positive input.
            Assert.Equal(0.5f, VoiceMath.SoftLimit(0.5f));
            Assert.Equal(-0.7f, VoiceMath.SoftLimit(-0.7f));
            float one = VoiceMath.SoftLimit(1f);
            Assert.InRange(one, 0.9f, 0.95f);
            Assert.True(VoiceMath.SoftLimit(1.5f) < 1f);
            Assert.True(VoiceMath.SoftLimit(1.5f) > one);
            Assert.True(VoiceMath.SoftLimit(100f) <= 1f);
            Assert.Equal(-VoiceMath.SoftLimit(2f), VoiceMath.SoftLimit(-2f));
            // NaN comes out as silence.
            Assert.Equal(0f, VoiceMath.SoftLimit(float.NaN));

            // The points fit a square root clamped to 0..1: 0.25 gives 0.5 and 4 gives 1. Negative
            // input and NaN give 0.
            Assert.Equal(0.5f, VoiceMath.MixerAmplitude(0.25f), 4);
            Assert.Equal(1f, VoiceMath.MixerAmplitude(4f));
            Assert.Equal(0f, VoiceMath.MixerAmplitude(-1f));
            Assert.Equal(0f, VoiceMath.MixerAmplitude(float.NaN));
        }

        [Fact]
        public void DuckingPanningAndTheSettingsStayInTheirRanges()
        {
            // Ducking is capped at 0.9 and NaN becomes 0. DuckDb(0.9) is 20 times log10 of 1 -
            // 0.9, which is -20, and an input of 5 is clamped first, so it also gives -20.
            Assert.Equal(0.9f, VoiceMath.ClampDucking(2f));
            Assert.Equal(0f, VoiceMath.ClampDucking(float.NaN));
            Assert.Equal(-20f, VoiceMath.DuckDb(0.9f), 2);
            Assert.Equal(-20f, VoiceMath.DuckDb(5f), 2);
            Assert.Equal(0f, VoiceMath.DuckDb(0f), 4);

            // A pan of +1 keeps the right channel at 1 and lowers the left to 0.4. A pan of -5
            // clamps to -1 and mirrors that, and NaN leaves both channels at 1.
            VoiceMath.Pan(1f, out float left, out float right);
            Assert.Equal(0.4f, left, 4);
            Assert.Equal(1f, right);
            VoiceMath.Pan(-5f, out left, out right);
            Assert.Equal(1f, left);
            Assert.Equal(0.4f, right, 4);
            VoiceMath.Pan(float.NaN, out left, out right);
            Assert.Equal(1f, left);
            Assert.Equal(1f, right);

            // Mic gain clamps to 0.25..4 and volume to 0..5, and NaN gives 1 for both.
            Assert.Equal(1f, VoiceMath.ClampMicGain(float.NaN));
            Assert.Equal(4f, VoiceMath.ClampMicGain(10f));
            Assert.Equal(0.25f, VoiceMath.ClampMicGain(0f));
            Assert.Equal(1f, VoiceMath.ClampVolume(float.NaN));
            Assert.Equal(0f, VoiceMath.ClampVolume(-1f));
            Assert.Equal(5f, VoiceMath.ClampVolume(9f));
        }

        [Fact]
        public void RealMicrophonesComeBeforeSoftwareOnesAndRememberedNamesAreFound()
        {
            // "OBS-Camera" is flagged while "Camouflage" and "Jobs" are not, so the matching is
            // something a plain substring search for "obs" or "cam" would get wrong.
            Assert.True(VoiceMath.LooksVirtual("CABLE Output (VB-Audio Virtual Cable)"));
            Assert.True(VoiceMath.LooksVirtual("OBS-Camera"));
            Assert.False(VoiceMath.LooksVirtual("Camouflage Headset"));
            Assert.False(VoiceMath.LooksVirtual("Jobs Microphone"));
            Assert.False(VoiceMath.LooksVirtual("Realtek Microphone"));
            Assert.False(VoiceMath.LooksVirtual(null));

            // DeviceOrder puts null first, then real names in their input order, then virtual
            // ones. Duplicates, empty names and null entries are dropped, and a null list still
            // yields just the null entry.
            Assert.Equal(new string[] { null, "Headset", "USB Mic", "Virtual Mic" },
                VoiceMath.DeviceOrder(new[] { "Virtual Mic", "Headset", "", "Headset", null, "USB Mic" }));
            Assert.Equal(new string[] { null }, VoiceMath.DeviceOrder(null));

            // Match prefers an exact name, which is index 1 for "Headset". Failing that it falls
            // back to a trimmed, case-insensitive match, so " HEADSET" finds index 0. Empty or
            // null input gives -1.
            var devices = new[] { "headset ", "Headset" };
            Assert.Equal(1, VoiceMath.Match(devices, "Headset"));
            Assert.Equal(0, VoiceMath.Match(devices, " HEADSET"));
            Assert.Equal(-1, VoiceMath.Match(devices, "Speakers"));
            Assert.Equal(-1, VoiceMath.Match(devices, ""));
            Assert.Equal(-1, VoiceMath.Match(null, "Headset"));

            // The cases fit picking the earliest entry within a margin of the loudest that is at
            // least 2 and under 4. For {10, 12} that is index 0, for {10, 13.5, 14} it is 13.5 at
            // index 1, and for {10, 12, 20} it is 20 at index 2. A null list gives 0.
            Assert.Equal(2, VoiceMath.Loudest(new[] { 10f, 12f, 20f }));
            Assert.Equal(0, VoiceMath.Loudest(new[] { 10f, 12f }));
            Assert.Equal(1, VoiceMath.Loudest(new[] { 10f, 13.5f, 14f }));
            Assert.Equal(0, VoiceMath.Loudest(null));
        }

        [Fact]
        public void PlayerVolumesReadAndWriteBackWhateverTheNames()
        {
            // ReadVolumes reads comma-separated name=value pairs with trimmed names and
            // case-insensitive keys. Entries with no '=', an empty name or an unreadable value are
            // dropped. It splits at the last '=', so "a=b" stays a name. The later bob=9 replaces
            // Bob=0.5 and is clamped to 5.
            Dictionary<string, float> volumes = VoiceMath.ReadVolumes("Bob=0.5, alice = 2,bad,=3, Eve=x, a=b=1.5, bob=9");
            Assert.Equal(3, volumes.Count);
            Assert.Equal(5f, volumes["BOB"]);
            Assert.Equal(2f, volumes["alice"]);
            Assert.Equal(1.5f, volumes["a=b"]);
            Assert.Empty(VoiceMath.ReadVolumes(null));

            // TryVolume accepts a comma as the decimal mark and clamps -2 to 0. It rejects NaN and
            // plain words, and on failure it hands back 1.
            Assert.True(VoiceMath.TryVolume("1,5", out float volume));
            Assert.Equal(1.5f, volume);
            Assert.True(VoiceMath.TryVolume(" -2 ", out volume));
            Assert.Equal(0f, volume);
            Assert.False(VoiceMath.TryVolume("NaN", out volume));
            Assert.Equal(1f, volume);
            Assert.False(VoiceMath.TryVolume("loud", out volume));

            // WriteVolumes sorts names case-insensitively and rounds values to two places, so
            // 1.256 becomes 1.26. It strips '=', ',' and '"' from names, which turns "a=b" into
            // "ab" and drops a name made only of those characters.
            var saved = new Dictionary<string, float> { { "Zed", 1.256f }, { "amy", 0.5f }, { "=,\"", 1f }, { "a=b", 2f } };
            string text = VoiceMath.WriteVolumes(saved);
            Assert.Equal("ab=2, amy=0.5, Zed=1.26", text);
            // The written text reads back to the same volumes, with keys that ignore case.
            Dictionary<string, float> back = VoiceMath.ReadVolumes(text);
            Assert.Equal(1.26f, back["zed"], 4);
            Assert.Equal(0.5f, back["amy"]);
            Assert.Equal("", VoiceMath.WriteVolumes(null));
        }

        [Fact]
        public void SamplesConvertWithinSixteenBitsAndCountersWrap()
        {
            // ToShort scales by 32767, so 0.5 gives 16383. Positive overflow stops at 32767, but
            // -2 reaches -32768.
            Assert.Equal(32767, VoiceMath.ToShort(1f));
            Assert.Equal(-32767, VoiceMath.ToShort(-1f));
            Assert.Equal(32767, VoiceMath.ToShort(2f));
            Assert.Equal(-32768, VoiceMath.ToShort(-2f));
            Assert.Equal(16383, VoiceMath.ToShort(0.5f));
            // Gap is the signed difference between two 16-bit counters across the wrap: 65535 to 1
            // is +2 and the reverse is -2.
            Assert.Equal(2, VoiceMath.Gap(65535, 1));
            Assert.Equal(-2, VoiceMath.Gap(1, 65535));
            Assert.Equal(0, VoiceMath.Gap(10, 10));
        }

        [Fact]
        public void APayloadSplitsIntoItsFramesOrIsRejectedWhole()
        {
            var starts = new int[5];
            var sizes = new int[5];
            // In this payload the first byte is the frame count, and each frame is a length byte
            // followed by its data. That puts a 1-byte frame at 2 and a 2-byte frame at 4.
            byte[] good = { 2, 1, 9, 2, 7, 7 };
            Assert.Equal(2, VoiceMath.Frames(good, 6, starts, sizes));
            Assert.Equal(new[] { 2, 4 }, new[] { starts[0], starts[1] });
            Assert.Equal(new[] { 1, 2 }, new[] { sizes[0], sizes[1] });

            // The payload is rejected whole for any of these: a trailing byte, a zero-length
            // frame, a zero count, six frames even with room for six, a frame running past the
            // end, too little room in the result arrays, a length past the buffer, a missing frame
            // body, an oversized length or null.
            Assert.Equal(-1, VoiceMath.Frames(new byte[] { 2, 1, 9, 2, 7, 7, 0 }, 7, starts, sizes));
            Assert.Equal(-1, VoiceMath.Frames(new byte[] { 1, 0, 9 }, 3, starts, sizes));
            Assert.Equal(-1, VoiceMath.Frames(new byte[] { 0, 1, 9 }, 3, starts, sizes));
            Assert.Equal(-1, VoiceMath.Frames(new byte[] { 6, 1, 9, 1, 9, 1, 9, 1, 9, 1, 9, 1, 9 }, 13, new int[6], new int[6]));
            Assert.Equal(-1, VoiceMath.Frames(new byte[] { 1, 5, 9, 9 }, 4, starts, sizes));
            Assert.Equal(-1, VoiceMath.Frames(good, 6, new int[1], new int[1]));
            Assert.Equal(-1, VoiceMath.Frames(good, 7, starts, sizes));
            Assert.Equal(-1, VoiceMath.Frames(new byte[] { 1, 1 }, 2, starts, sizes));
            Assert.Equal(-1, VoiceMath.Frames(new byte[2000], 1007, starts, sizes));
            Assert.Equal(-1, VoiceMath.Frames(null, 3, starts, sizes));

            // At 50 packets the flag adds 500 bytes, which is 10 more per packet.
            Assert.Equal(3700, VoiceMath.StreamBytesPerSecond(50, false));
            Assert.Equal(4200, VoiceMath.StreamBytesPerSecond(50, true));
        }

        [Fact]
        public void TheGateAllowsABurstThenRefillsWithTime()
        {
            // A fresh gate allows a burst of 40 packets at the same time stamp and refuses the
            // 41st. A second later it allows again.
            var packets = new VoiceMath.Gate();
            for (int i = 0; i < 40; i++)
            {
                Assert.True(packets.Allow(0f, 10));
            }
            Assert.False(packets.Allow(0f, 10));
            Assert.True(packets.Allow(1f, 10));

            var bytes = new VoiceMath.Gate();
            // The byte budget takes 8000 at once but not 8001, and a full drain refuses even 1
            // more.
            Assert.False(bytes.Allow(0f, 8001));
            Assert.True(bytes.Allow(0f, 8000));
            Assert.False(bytes.Allow(0f, 1));
            // A call stamped -5 after 0 refills nothing. One second after it, exactly 4000 more
            // bytes pass and then none.
            Assert.False(bytes.Allow(-5f, 1));
            Assert.True(bytes.Allow(-4f, 4000));
            Assert.False(bytes.Allow(-4f, 1));
            // A zero-byte request is refused.
            Assert.False(new VoiceMath.Gate().Allow(0f, 0));
        }

        [Fact]
        public void TheResamplerKeepsTheDurationAndTheLevel()
        {
            // From 48000 to 16000, 960 samples (20 ms) become 320. Room sizes the output buffer,
            // and a second run gives 320 again, so the count does not drift between calls.
            var down = new VoiceMath.Resampler(48000, 16000);
            var input = new float[960];
            for (int i = 0; i < input.Length; i++)
            {
                input[i] = 1f;
            }
            var output = new float[VoiceMath.Resampler.Room(960, 48000, 16000)];
            Assert.Equal(320, down.Run(input, 960, output));
            int again = down.Run(input, 960, output);
            Assert.Equal(320, again);
            Assert.Equal(1f, output[again - 1], 3);

            // Going up, 320 samples at 16000 become 960 at 48000, and the constant level of 1
            // holds to the last sample.
            var up = new VoiceMath.Resampler(16000, 48000);
            var wide = new float[VoiceMath.Resampler.Room(320, 16000, 48000)];
            Assert.Equal(960, up.Run(input, 320, wide));
            Assert.Equal(1f, wide[959], 4);
        }

        [Fact]
        public void TheLevellerTurnsDownQuicklyUpSlowlyAndIgnoresSilence()
        {
            var leveller = new VoiceMath.Leveller();
            // A level of -60 dB is treated as silence and leaves the gain at 1.
            Assert.Equal(1f, leveller.Next(-60f));
            // Asked up to 10^(12/20), it moves 6% of the way; asked down to the least, 35%.
            Assert.Equal(1f + (3.981f - 1f) * 0.06f, leveller.Next(-30f), 3);
            leveller.Reset();
            Assert.Equal(1f - (1f - VoiceMath.LeastAutoGain) * 0.35f, leveller.Next(0f), 3);
            // Constant loud input settles at LeastAutoGain.
            for (int i = 0; i < 200; i++)
            {
                leveller.Next(0f);
            }
            Assert.Equal(VoiceMath.LeastAutoGain, leveller.Value, 3);
            // Input at -49 dB still counts as speech and drives the gain up to MostAutoGain. Reset
            // then puts the gain back at 1.
            for (int i = 0; i < 400; i++)
            {
                leveller.Next(-49f);
            }
            Assert.Equal(VoiceMath.MostAutoGain, leveller.Value, 2);
            leveller.Reset();
            Assert.Equal(1f, leveller.Value);
        }

        [Fact]
        public void TheLimiterHoldsPeaksUnderFullScaleAndReleasesSoon()
        {
            var limiter = new VoiceMath.Limiter(16000);
            // A peak of 2 is held under the ceiling, and the following 0.1 comes out below 0.05,
            // so the gain reduction carries on into later samples.
            Assert.True(System.Math.Abs(limiter.Run(2f)) <= VoiceMath.LimiterCeiling);
            Assert.True(limiter.Run(0.1f) < 0.05f);
            // 4800 silent samples are 0.3 s at 16000. After them, 0.1 passes unchanged.
            for (int i = 0; i < 4800; i++)
            {
                limiter.Run(0f);
            }
            Assert.Equal(0.1f, limiter.Run(0.1f), 4);
            // NaN and infinity both come out as 0.
            Assert.Equal(0f, limiter.Run(float.NaN));
            Assert.Equal(0f, limiter.Run(float.PositiveInfinity));
            // Reset clears the reduction left by a peak of 5, so 0.5 passes straight through.
            limiter.Run(5f);
            limiter.Reset();
            Assert.Equal(0.5f, limiter.Run(0.5f), 4);
        }
    }
}
