// Tests of OathMath: how long an oath line should take, the loudness thresholds and the line judge fed frame by frame.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class OathMathTests
    {
        /// <summary>
        /// Feeds the same level in 0.1-second frames for the given time and returns the last
        /// verdict, or the current Result when no frame is fed.
        /// </summary>
        private static OathMath.Verdict Feed(OathMath.Line line, float db, float seconds)
        {
            OathMath.Verdict verdict = line.Result;
            int frames = (int)System.Math.Round(seconds / 0.1f);
            for (int i = 0; i < frames; i++) verdict = line.Feed(db, 0.1f);
            return verdict;
        }

        [Fact]
        public void SyllablesAreRunsOfVowelsOrAGuessFromTheLetters()
        {
            // Vowel runs count, so oath has one; Cyrillic and accented vowels count too, text
            // without vowels gets a guess from its letters, and digits, punctuation or null give
            // 0.
            Assert.Equal(1, OathMath.Syllables("oath"));
            Assert.Equal(2, OathMath.Syllables("Мама"));
            Assert.Equal(2, OathMath.Syllables("Ég sver"));
            Assert.Equal(2, OathMath.Syllables("東京都東京都"));
            Assert.Equal(1, OathMath.Syllables("xx"));
            Assert.Equal(0, OathMath.Syllables("123 !"));
            Assert.Equal(0, OathMath.Syllables(null));
        }

        [Fact]
        public void ExpectedTimeIsFiveSyllablesASecondWithinItsBounds()
        {
            // Ten syllables at five a second take 2 seconds; one syllable is raised to the 1.2
            // floor, 40 are held to 6, and empty text gets the floor.
            Assert.Equal(2f, OathMath.Expected("a e i o u a e i o u"), 4);
            Assert.Equal(1.2f, OathMath.Expected("oath"));
            Assert.Equal(6f, OathMath.Expected(string.Join(" ", System.Linq.Enumerable.Repeat("ba", 40))));
            Assert.Equal(1.2f, OathMath.Expected(""));
        }

        [Fact]
        public void ThresholdsAreHeldInRangeAndAboveTheRoom()
        {
            // NaN falls back to StartDb, and other values are held between -70 and -20.
            Assert.Equal(OathMath.StartDb, OathMath.Threshold(float.NaN));
            Assert.Equal(-70f, OathMath.Threshold(-100f));
            Assert.Equal(-20f, OathMath.Threshold(-3f));
            // A room floor of -50 moves -45 to -42; NaN leaves it unchanged, and a loud room of
            // -10 lifts it no further than -20.
            Assert.Equal(-42f, OathMath.Calibrate(-45f, -50f));
            Assert.Equal(-45f, OathMath.Calibrate(-45f, float.NaN));
            Assert.Equal(-20f, OathMath.Calibrate(-45f, -10f));
        }

        [Fact]
        public void ShoutBoostAndMeterMapLevelsOntoTheirScales()
        {
            // 15 gives 0.5 and 3 gives 0, 40 is capped at 1, and infinity gives 0.
            Assert.Equal(0.5f, OathMath.Shout(15f), 4);
            Assert.Equal(0f, OathMath.Shout(3f));
            Assert.Equal(1f, OathMath.Shout(40f));
            Assert.Equal(0f, OathMath.Shout(float.PositiveInfinity));
            // 0.5 and 1 give 1.25; larger inputs stop at 1.5, and NaN gives 1.
            Assert.Equal(1.25f, OathMath.Boost(0.5f, 1f), 4);
            Assert.Equal(1.5f, OathMath.Boost(3f, 9f), 4);
            Assert.Equal(1f, OathMath.Boost(1f, float.NaN));
            // -35 sits halfway up the meter, 6 fills it and NaN empties it.
            Assert.Equal(0.5f, OathMath.Meter(-35f), 4);
            Assert.Equal(1f, OathMath.Meter(6f));
            Assert.Equal(0f, OathMath.Meter(float.NaN));
        }

        [Fact]
        public void AdviceAsksForMoreVolumeUntilTheLineIsCoveredOrLoud()
        {
            // Below the threshold, or NaN, asks for Louder; above it, coverage of 0.5 gives
            // KeepGoing and full coverage Good, and 15 dB over the threshold is Good at 0.2
            // coverage already.
            Assert.Equal(OathMath.Hint.Louder, OathMath.Advice(-50f, -45f, 0.5f));
            Assert.Equal(OathMath.Hint.Louder, OathMath.Advice(float.NaN, -45f, 1f));
            Assert.Equal(OathMath.Hint.KeepGoing, OathMath.Advice(-40f, -45f, 0.5f));
            Assert.Equal(OathMath.Hint.Good, OathMath.Advice(-40f, -45f, 1f));
            Assert.Equal(OathMath.Hint.Good, OathMath.Advice(-30f, -45f, 0.2f));
        }

        [Fact]
        public void TheRoomFloorAveragesPowerNotDecibels()
        {
            // An empty room reports LeastDb.
            var room = new OathMath.Room();
            Assert.Equal(OathMath.LeastDb, room.Floor);
            room.Add(-40f);
            room.Add(-60f);
            room.Add(float.NaN);
            Assert.Equal(2, room.Count);
            // -40 and -60 dB are 1e-4 and 1e-6 in power; their mean of 5.05e-5 is -42.97 dB, not
            // the -50 a mean of decibels would give, and the NaN is not counted.
            Assert.Equal(-42.97f, room.Floor, 1);
            room.Clear();
            Assert.Equal(OathMath.LeastDb, room.Floor);
        }

        [Fact]
        public void ALineSpokenLongEnoughPassesAfterTheEndSilenceAndStaysPassed()
        {
            var line = new OathMath.Line();
            // Begin takes the expected 2 seconds and the -45 threshold.
            line.Begin(2f, -45f);
            Assert.Equal(OathMath.Verdict.Listening, Feed(line, -30f, 1.5f));
            // Above is how far the level sits over the threshold: -30 against -45 is 15.
            Assert.Equal(15f, line.Above, 3);
            // After 1.5 seconds spoken, half a second of silence does not end the line, and a full
            // second passes it.
            Assert.Equal(OathMath.Verdict.Listening, Feed(line, -60f, 0.5f));
            Assert.Equal(OathMath.Verdict.Passed, Feed(line, -60f, 0.5f));
            // Once passed, further sound does not change the verdict.
            Assert.Equal(OathMath.Verdict.Passed, line.Feed(-30f, 0.1f));
        }

        [Fact]
        public void ShortSpeechIsShortAndOnlyBlipsAreShortButNothingIsSilent()
        {
            var line = new OathMath.Line();
            line.Begin(2f, -45f);
            Feed(line, -30f, 1f);
            // One second spoken of the expected 2, then silence, is Short.
            Assert.Equal(OathMath.Verdict.Short, Feed(line, -60f, 1.5f));

            line.Begin(2f, -45f);
            Feed(line, -30f, 0.1f);
            // A single 0.1-second sound counts as a blip and still yields Short, not Silent.
            Assert.Equal(OathMath.Verdict.Short, Feed(line, -60f, 6.5f));
            Assert.Equal(1, line.Blips);

            line.Begin(2f, -45f);
            // With no sound at all the line keeps listening through 5.5 seconds and turns Silent
            // by 6.5.
            Assert.Equal(OathMath.Verdict.Listening, Feed(line, -60f, 5.5f));
            Assert.Equal(OathMath.Verdict.Silent, Feed(line, -60f, 1f));
        }

        [Fact]
        public void ShortPausesAreBridgedAndLongOnesSplitTheRun()
        {
            var line = new OathMath.Line();
            line.Begin(2f, -45f);
            // A 0.1-second pause is bridged, so 0.5 + 0.1 + 0.5 covers 1.1 seconds.
            Feed(line, -30f, 0.5f);
            Feed(line, -60f, 0.1f);
            Feed(line, -30f, 0.5f);
            Assert.Equal(1.1f, line.Covered, 3);

            line.Begin(2f, -45f);
            Feed(line, -30f, 0.5f);
            // A 0.3-second pause splits the runs, leaving 1 second covered and the share at 1 over
            // 1.4.
            Feed(line, -60f, 0.3f);
            Feed(line, -30f, 0.5f);
            Assert.Equal(1f, line.Covered, 3);
            Assert.Equal(1f / 1.4f, line.Share, 3);
        }

        [Fact]
        public void UnbrokenSoundIsNoiseAndBadStepsAreIgnored()
        {
            var line = new OathMath.Line();
            line.Begin(2f, -45f);
            // With 2 expected seconds, sound lasting 5 seconds without a break counts as noise,
            // and the line gives up at 12.
            Assert.Equal(5f, line.NoiseRun);
            Assert.Equal(12f, line.Deadline);
            // 5.2 seconds of unbroken sound runs past the noise limit.
            Assert.Equal(OathMath.Verdict.Noise, Feed(line, -30f, 5.2f));

            line.Begin(20f, -45f);
            // 20 expected seconds are held to 6, and the noise run becomes 15.
            Assert.Equal(6f, line.ExpectedSeconds);
            Assert.Equal(15f, line.NoiseRun);
            // Negative and NaN steps leave the clock at 0.
            line.Feed(-30f, -1f);
            line.Feed(-30f, float.NaN);
            Assert.Equal(0f, line.Clock);
        }
    }
}
