using System;

namespace CysaRa.Content
{
    // The arithmetic of the loyalty oath, kept apart from Unity.
    internal static class OathMath
    {
        internal const float FrameSeconds = 0.02f;

        // How fast a person says a line that is set before them.
        internal const float SyllablesPerSecond = 5f;

        // The shortest and longest time a line is expected to take.
        internal const float LeastLine = 1.2f;
        internal const float MostLine = 6f;

        // Most of a read line has to be covered or the thing is judged short.
        internal const float Cover = 0.7f;

        // A pause this short joins the sounds on either side of it.
        internal const float Bridge = 0.15f;

        // A stretch of sound shorter than this counts as a blip rather than speech.
        internal const float LeastSegment = 0.25f;

        // All the reader gets between the last word and the end of the reading.
        internal const float EndSilence = 0.8f;

        // The most the reader waits for a first word before giving up on the thing.
        internal const float StartWait = 6f;

        // Unbroken sound longer than this, or than this many times the line, is judged noise.
        internal const float LeastNoiseRun = 5f;
        internal const float NoiseRunTimes = 2.5f;

        // The range a threshold is held within, in decibels against full scale.
        internal const float LeastDb = -70f;
        internal const float MostDb = -20f;

        // The threshold used when none can be read, and the number of lines in the oath.
        internal const float StartDb = -45f;
        internal const int Lines = 4;

        // How far above the threshold a line has to run to count as raised, and to count as a full shout.
        internal const float QuietDb = 6f;
        internal const float ShoutDb = 24f;

        // The most a full shout multiplies a line by.
        internal const float ShoutMost = 1.5f;

        // How long the room is listened to before the reader is asked to begin,
        // and how far above the room's noise the threshold is held.
        internal const float RoomSeconds = 0.7f;
        internal const float RoomMargin = 8f;

        // The range of the level meter and how often it is updated.
        internal const float MeterLow = -70f;
        internal const float MeterHigh = 0f;
        internal const float MeterEvery = 1f / 10f;

        /// <summary>
        /// Counts plain Latin, accented Latin and Cyrillic vowels, with y taken as a vowel. Any
        /// other letter counts as a consonant.
        /// </summary>
        internal static bool Vowel(char c)
        {
            switch (char.ToLowerInvariant(c))
            {
                case 'a': case 'e': case 'i': case 'o': case 'u': case 'y':
                case 'à': case 'á': case 'â': case 'ã': case 'ä': case 'æ':
                case 'è': case 'é': case 'ê': case 'ë': case 'ì': case 'í':
                case 'î': case 'ï': case 'ò': case 'ó': case 'ô': case 'õ':
                case 'ö': case 'ø': case 'ù': case 'ú': case 'û': case 'ü':
                case 'а': case 'е': case 'и': case 'о': case 'у': case 'ы':
                case 'э': case 'ю': case 'я': case 'ё':
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A run of touching vowels counts as one syllable, so "oath" counts 1 and "loyalty" counts
        /// 3 (o, a, y). A null or empty line counts 0.
        /// </summary>
        internal static int Syllables(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return 0;
            }
            int count = 0;
            int letters = 0;
            bool prior = false;
            foreach (char c in line)
            {
                if (char.IsLetter(c))
                {
                    letters++;
                }
                bool here = Vowel(c);
                if (here && !prior)
                {
                    count++;
                }
                prior = here;
            }
            if (count == 0 && letters > 0)
            {
                // A line in a script this cannot read the vowels of still has letters,
                // and roughly one syllable to every three of them is a fair guess at it.
                count = System.Math.Max(1, letters / 3);
            }
            return count;
        }

        /// <summary>
        /// Clamped to LeastLine..MostLine. For example, 3 syllables give 0.6 s and are raised to
        /// 1.2 s, and 40 syllables give 8 s and are cut to 6 s.
        /// </summary>
        internal static float Expected(string line)
        {
            float seconds = Syllables(line) / SyllablesPerSecond;
            return System.Math.Min(MostLine, System.Math.Max(LeastLine, seconds));
        }

        /// <summary>
        /// A level that cannot be read falls back to StartDb. Any other level is clamped to
        /// -70..-20 dB.
        /// </summary>
        internal static float Threshold(float db)
        {
            if (float.IsNaN(db) || float.IsInfinity(db))
            {
                return StartDb;
            }
            return System.Math.Min(MostDb, System.Math.Max(LeastDb, db));
        }

        // The threshold for a line, held a margin above the noise of the room it is read in.
        internal static float Calibrate(float sensitivity, float room)
        {
            // An unreadable room level counts as the quietest one, so the sensitivity alone
            // decides.
            float floor = float.IsNaN(room) || float.IsInfinity(room) ? LeastDb : room;
            // The higher of sensitivity and room plus margin wins, then it is clamped. A room at
            // -50 dB with sensitivity -45 gives -42.
            return Threshold(System.Math.Max(Threshold(sensitivity), floor + RoomMargin));
        }

        // How far above the threshold a line ran on average, as a share of the way to a shout.
        internal static float Shout(float above)
        {
            if (float.IsNaN(above) || float.IsInfinity(above))
            {
                return 0f;
            }
            // Running 6 dB above the threshold gives 0 and running 24 dB above gives 1. For
            // example, 15 dB above gives 0.5.
            return System.Math.Min(1f, System.Math.Max(0f, (above - QuietDb) / (ShoutDb - QuietDb)));
        }

        // How much a shouted line is lifted, scaled by a weight.
        internal static float Boost(float shout, float weight)
        {
            float lift = float.IsNaN(weight) || float.IsInfinity(weight) ? 0f : System.Math.Min(1f, System.Math.Max(0f, weight));
            float clear = float.IsNaN(shout) || float.IsInfinity(shout) ? 0f : System.Math.Min(1f, System.Math.Max(0f, shout));
            // Both inputs are clamped to 0..1, so the result stays within 1..1.5. A half shout at
            // full weight gives 1.25.
            return 1f + (ShoutMost - 1f) * clear * lift;
        }

        // Where a level sits on the meter between its low and high ends.
        internal static float Meter(float db)
        {
            if (float.IsNaN(db) || float.IsInfinity(db))
            {
                return 0f;
            }
            // Maps -70..0 dB onto 0..1, so -35 dB sits at 0.5.
            return System.Math.Min(1f, System.Math.Max(0f, (db - MeterLow) / (MeterHigh - MeterLow)));
        }

        /// <summary>
        /// NaN or a level under the threshold asks for more volume. A line is called good once it
        /// is fully covered or runs 15 dB over the threshold.
        /// </summary>
        internal static Hint Advice(float db, float threshold, float share)
        {
            if (float.IsNaN(db) || db < threshold)
            {
                return Hint.Louder;
            }
            if (share >= 1f || db >= threshold + 15f)
            {
                return Hint.Good;
            }
            return Hint.KeepGoing;
        }

        internal enum Verdict
        {
            Listening,
            Passed,
            Silent,
            Short,
            Noise,
        }

        internal enum Hint
        {
            None,
            Louder,
            KeepGoing,
            Good,
        }

        // The average noise of the room, summed as power rather than as decibels.
        internal sealed class Room
        {
            private double _power;
            private int _count;

            internal int Count { get { return _count; } }

            internal void Clear()
            {
                _power = 0.0;
                _count = 0;
            }

            internal void Add(float db)
            {
                if (float.IsNaN(db) || float.IsInfinity(db))
                {
                    return;
                }
                // Each level is clamped to -120..0 dB and summed as linear power. That way a few
                // loud frames pull the average up more than a plain mean of decibels would.
                _power += System.Math.Pow(10.0, System.Math.Max(-120f, System.Math.Min(0f, db)) / 10.0);
                _count++;
            }

            internal float Floor
            {
                get
                {
                    // With no samples, or with power that is zero or NaN, the floor falls back to
                    // LeastDb.
                    if (_count <= 0 || !(_power > 0.0))
                    {
                        return LeastDb;
                    }
                    // The mean power is turned back into decibels. Two frames at -40 and -60
                    // average to about -43 dB, not -50.
                    return (float)(10.0 * System.Math.Log10(_power / _count));
                }
            }
        }

        /// <summary>
        /// Follows the loudness of one line frame by frame and reaches a verdict once. Begin has to
        /// be called before each line.
        /// </summary>
        internal sealed class Line
        {
            private float _expected = LeastLine;
            private float _threshold = StartDb;
            private float _clock;
            private bool _inRun;
            private float _runSpan;
            private float _gap;
            private float _covered;
            private float _lastEnd;
            private bool _heard;
            private int _blips;
            private Verdict _verdict;

            // The latest level, and how far the loud frames ran above the threshold.
            private float _level = -95f;
            private float _loudSum;
            private int _loudFrames;

            internal float Level { get { return _level; } }
            internal float Limit { get { return _threshold; } }
            internal float Above { get { return _loudFrames <= 0 ? 0f : _loudSum / _loudFrames; } }
            internal float ExpectedSeconds { get { return _expected; } }
            /// <summary>
            /// A run still open counts toward the total only once it has grown past the blip
            /// length. This matches what Close would add.
            /// </summary>
            internal float Covered { get { return _covered + (_inRun && _runSpan >= LeastSegment ? _runSpan : 0f); } }
            /// <summary>
            /// Coverage is measured against 70% of the expected time. A 2 s line is full at 1.4 s
            /// of speech.
            /// </summary>
            internal float Share { get { return (float)System.Math.Min(1.0, Covered / (_expected * Cover)); } }
            internal float Clock { get { return _clock; } }
            internal int Blips { get { return _blips; } }
            internal Verdict Result { get { return _verdict; } }
            /// <summary>
            /// The hard stop waits for the start, then gives at least 4 s or three times the line.
            /// For a 2 s line that is 6 + 6 = 12 s.
            /// </summary>
            internal float Deadline { get { return StartWait + System.Math.Max(4f, _expected * 3f); } }
            /// <summary>
            /// For a 6 s line the noise limit is 15 s. Every line gets at least 5 s.
            /// </summary>
            internal float NoiseRun { get { return System.Math.Max(LeastNoiseRun, _expected * NoiseRunTimes); } }

            internal void Begin(float expected, float threshold)
            {
                // Clamped again here because the caller may pass any expectation.
                _expected = (float)System.Math.Min(MostLine, System.Math.Max(LeastLine, expected));
                _threshold = Threshold(threshold);
                _clock = 0f;
                _inRun = false;
                _runSpan = 0f;
                _gap = 0f;
                _covered = 0f;
                _lastEnd = 0f;
                _heard = false;
                _blips = 0;
                _verdict = Verdict.Listening;
                _level = -95f;
                _loudSum = 0f;
                _loudFrames = 0;
            }

            private void Close()
            {
                if (!_inRun)
                {
                    return;
                }
                _inRun = false;
                // A run shorter than LeastSegment is counted as a blip and adds nothing to
                // coverage.
                if (_runSpan >= LeastSegment)
                {
                    _covered += _runSpan;
                    _heard = true;
                    // The run ended where the gap after it began.
                    _lastEnd = _clock - _gap;
                }
                else
                {
                    _blips++;
                }
                _runSpan = 0f;
                _gap = 0f;
            }

            /// <summary>
            /// Only blips count as short rather than silent. Any real speech is judged against 70%
            /// of the expected time.
            /// </summary>
            private Verdict Judge()
            {
                if (!_heard)
                {
                    return _blips > 0 ? Verdict.Short : Verdict.Silent;
                }
                return _covered >= _expected * Cover ? Verdict.Passed : Verdict.Short;
            }

            internal Verdict Feed(float db, float dt)
            {
                // Once a verdict is reached, further frames leave it unchanged.
                if (_verdict != Verdict.Listening)
                {
                    return _verdict;
                }
                // A zero, negative or NaN step is ignored, so the clock never runs backward.
                if (dt <= 0f || float.IsNaN(dt))
                {
                    return _verdict;
                }
                _clock += dt;
                _level = float.IsNaN(db) ? -95f : db;
                if (!float.IsNaN(db) && db >= _threshold)
                {
                    // Each frame adds at most 60 dB, so one spike cannot swamp the average used
                    // for the shout.
                    _loudSum += System.Math.Min(60f, db - _threshold);
                    _loudFrames++;
                    if (!_inRun)
                    {
                        _inRun = true;
                        _runSpan = 0f;
                        _gap = 0f;
                    }
                    else if (_gap > 0f)
                    {
                        // A gap no longer than Bridge is joined into the run it splits.
                        _runSpan += _gap;
                        _gap = 0f;
                    }
                    _runSpan += dt;
                    // An unbroken run past NoiseRun is taken for steady noise rather than speech,
                    // and the line ends at once.
                    if (_runSpan > NoiseRun)
                    {
                        _inRun = false;
                        _verdict = Verdict.Noise;
                        return _verdict;
                    }
                }
                else if (_inRun)
                {
                    _gap += dt;
                    if (_gap > Bridge)
                    {
                        Close();
                    }
                }
                // After speech, the line ends when the silence since the last run reaches
                // EndSilence.
                if (!_inRun && _heard && _clock - _lastEnd >= EndSilence)
                {
                    _verdict = Judge();
                    return _verdict;
                }
                // If no speech has come by StartWait, the line ends as silent, or as short if
                // there were blips.
                if (!_inRun && !_heard && _clock >= StartWait)
                {
                    _verdict = Judge();
                    return _verdict;
                }
                // The deadline closes any open run first, so its span is counted.
                if (_clock >= Deadline)
                {
                    Close();
                    _verdict = Judge();
                }
                return _verdict;
            }
        }
    }
}
