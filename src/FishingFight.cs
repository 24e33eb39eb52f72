/*
 * Holds the running state of one fish fight and the base behaviour numbers for each fight style.
 * FishFightState is a mutable bag of counters and settings, and its derived properties Tired,
 * Flow, Perfect and Quick read those counters against the Tune thresholds. FishProfile.For maps a
 * FishStyle to fixed numbers, and Scaled adjusts pull, endurance and run rate for a particular
 * fish.
 */
using System;
using UnityEngine;

namespace CysaRa.Content
{
    #region Styles
    internal sealed class FishFightState
    {
        internal FishingFloat Float;
        internal Fish Fish;
        internal FishCatch Catch;
        internal FishPlace Place;
        internal float Line;

        /// <summary>
        /// How hard the fish is pulling, 0..1.
        /// </summary>
        internal float Pull;
        /// <summary>
        /// A fight starts at 0.3 tension with full stamina.
        /// </summary>
        internal float Tension = 0.3f;
        internal float Stamina = 1f;

        /// <summary>True while the reel is held.</summary>
        internal bool Reeling;

        /// <summary>How long the line has been overloaded now, and in all.</summary>
        internal float Overload;
        /// <summary>
        /// InZone and Total are compared as shares by Perfect and Quick; OverloadTotal is checked
        /// against Tune.PerfectPinned.
        /// </summary>
        internal float OverloadTotal;
        internal float Slack;
        internal float InZone;
        internal float Total;
        /// <summary>Half the width of the safe band round the fish's pull.</summary>
        internal float Zone = 0.12f;

        /// <summary>True during a run, when the fish sets the pace.</summary>
        internal bool Running;
        internal int Side;
        internal float RunLeft;
        internal float RunGap = 1.5f;
        internal int JumpPhase;
        internal float JumpLeft;
        internal float JumpEase;
        internal bool JumpsClean = true;
        internal bool Revealed;
        internal float CreakAt;
        internal float XpTimer;
        internal float BreathAt;
        internal float Steer;

        /// <summary>
        /// These multipliers default to 1, so a fight that never sets them uses the profile numbers
        /// unchanged.
        /// </summary>
        internal float SizeFactor = 1f;
        internal float PullMul = 1f;
        internal float EndMul = 1f;
        internal float RunMul = 1f;
        internal int Rod = 1;
        internal float MaxLine = 30f;

        internal FishProfile Profile;
        internal FishTune Tune = FishingTune.Relaxed;
        internal bool Dread;
        /// <summary>
        /// Styles the fight moves through in order. Tired holds only in the last phase, or at any
        /// time when Phases is null.
        /// </summary>
        internal FishStyle[] Phases;
        internal int Phase;
        internal float ReelMul = 1f;
        internal bool Assist;
        /// <summary>
        /// Feeds Flow, which divides it by Tune.StreakFull with a floor of 0.5: a Streak of 1.5
        /// against a StreakFull of 3 gives 0.5.
        /// </summary>
        internal float Streak;
        internal int Saves;
        /// <summary>
        /// The time limit for Quick, which also needs at least half of Total spent in the safe
        /// band.
        /// </summary>
        internal float QuickTime = 10f;

        /// <summary>An endurance fish low on stamina in its last phase is tired.</summary>
        internal bool Tired
            => Profile.Endurance > 0f && Stamina < 0.25f
               && (Phases == null || Phase >= Phases.Length - 1);

        /// <summary>How in the fight the player is, chaining saves into a flow.</summary>
        internal float Flow
            => Mathf.Clamp01(Streak / Mathf.Max(0.5f, Tune.StreakFull));

        /// <summary>
        /// Kept mostly in the safe band, rarely pinned, and every jump handled cleanly.
        /// </summary>
        internal bool Perfect => Total > 0.5f
                                 && InZone >= Total * Tune.PerfectShare
                                 && OverloadTotal <= Tune.PerfectPinned
                                 && JumpsClean;

        /// <summary>Brought in quickly, with over half of it spent in the safe band.</summary>
        internal bool Quick => Total > 0.5f && Total <= QuickTime && InZone >= Total * 0.5f;
    }
    internal struct FishProfile
    {
        internal float Pull;
        internal float RunRate;
        internal float RunPower;
        internal float RunMin;
        internal float RunMax;
        internal float JumpRate;
        internal float Endurance;
        internal bool Dive;
        internal float Jitter;
        internal float SlackLimit;

        /// <summary>
        /// Builds fresh numbers on each call. An unlisted style gets the default: no runs, no jumps
        /// and zero endurance, so Tired is never true for it, with a loose SlackLimit of 6.
        /// </summary>
        internal static FishProfile For(FishStyle style)
        {
            switch (style)
            {
                // Darting runs short and often, and has the tightest SlackLimit.
                case FishStyle.Darting:
                    return new FishProfile
                    {
                        Pull = 0.45f, RunRate = 0.5f, RunPower = 1.5f,
                        RunMin = 0.5f, RunMax = 1.0f, JumpRate = 0.04f,
                        Endurance = 7f, Jitter = 1.0f, SlackLimit = 1.8f
                    };
                // The only profile with Dive set, and with long runs.
                case FishStyle.Diving:
                    return new FishProfile
                    {
                        Pull = 0.60f, RunRate = 0.15f, RunPower = 1.7f,
                        RunMin = 2.0f, RunMax = 3.5f, JumpRate = 0f,
                        Endurance = 10f, Dive = true, Jitter = 0.3f, SlackLimit = 2.5f
                    };
                case FishStyle.Steady:
                    return new FishProfile
                    {
                        Pull = 0.72f, RunRate = 0.1f, RunPower = 1.3f,
                        RunMin = 1f, RunMax = 2f, JumpRate = 0f,
                        Endurance = 13f, Jitter = 0.2f, SlackLimit = 2.5f
                    };
                case FishStyle.Runner:
                    return new FishProfile
                    {
                        Pull = 0.40f, RunRate = 0.25f, RunPower = 2.2f,
                        RunMin = 1.2f, RunMax = 2.0f, JumpRate = 0.03f,
                        Endurance = 10f, Jitter = 0.3f, SlackLimit = 2.5f
                    };
                // Jumps far more often than any other style.
                case FishStyle.Jumper:
                    return new FishProfile
                    {
                        Pull = 0.55f, RunRate = 0.30f, RunPower = 1.5f,
                        RunMin = 0.8f, RunMax = 1.5f, JumpRate = 0.22f,
                        Endurance = 9f, Jitter = 0.5f, SlackLimit = 2.5f
                    };
                default:
                    return new FishProfile
                    {
                        Pull = 0.35f, RunRate = 0f, RunPower = 1f,
                        RunMin = 0f, RunMax = 0f, JumpRate = 0f,
                        Endurance = 0f, Jitter = 0.1f, SlackLimit = 6f
                    };
            }
        }

        /// <summary>
        /// Only Pull, Endurance and RunRate are scaled; run power and length, jumps, jitter and
        /// slack stay as the style sets them. Steady with a pull factor of 1.5 gives 0.72 * 1.5 =
        /// 1.08.
        /// </summary>
        internal static FishProfile Scaled(FishStyle style, float pull, float endurance, float runs)
        {
            FishProfile profile = For(style);
            profile.Pull *= pull;
            profile.Endurance *= endurance;
            profile.RunRate *= runs;
            return profile;
        }
    }
    #endregion
}
