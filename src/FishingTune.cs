/*
 * Three fixed sets of catch-difficulty numbers, one per choice in Levels, and Now returns
 * whichever one the difficulty setting names. Now reads the setting on every access, so a changed
 * setting takes effect at the next read. Index turns a fish kind's rarity into a slot in the
 * four-entry arrays, such as Reel and Endurance. Soften applies a tune's run, jump and slack
 * factors to a fish profile.
 */
using UnityEngine;

namespace CysaRa.Content
{
    // How hard a catch is: one set of numbers per difficulty setting.
    sealed class FishTune
    {
        public string Name;
        public float Pull;
        public float ZoneBase, ZoneSkill, ZoneMax;
        public float TensionSpeed;
        public float SnapAfter;
        public float SlackUnder;
        public float SlackTime;          // ×the fish's slack limit
        public float Runs, RunPower, Jumps;  // ×run rate, run burst force (1 = unchanged), ×jump rate
        public float JumpEase, JumpSpike;
        public float[] Reel;             // by kind's rarity
        public float[] Endurance;        // by rarity
        public float StaminaUse, LineOut;
        public float PerfectShare;
        public float PerfectPinned;
        public float BiteExtra;
        public float Streak;
        public float StreakFull;
        public int Saves;
        public float[] Quick;
    }

    internal static class FishingTune
    {
        // the difficulty setting's choices
        internal static readonly string[] Levels = { "Relaxed", "Normal", "Hard" };
        // Relaxed: the forgiving tune.
        internal static readonly FishTune Relaxed = new FishTune
        {
            Name = "Relaxed",
            Pull = 0.8f,
            ZoneBase = 0.17f, ZoneSkill = 0.13f, ZoneMax = 0.40f,
            TensionSpeed = 2f,
            SnapAfter = 1.3f,
            SlackUnder = 0.10f, SlackTime = 2.0f,
            Runs = 0.6f, RunPower = 0.7f,
            Jumps = 0.6f, JumpEase = 0.35f, JumpSpike = 0.12f,
            Reel = new[] { 2.0f, 1.6f, 1.25f, 1.1f }, Endurance = new[] { 0.55f, 0.7f, 0.85f, 0.90f },
            StaminaUse = 0.6f, LineOut = 0.7f,
            PerfectShare = 0.6f, PerfectPinned = 0.5f, BiteExtra = 0.25f,
            Streak = 0.5f, StreakFull = 2f,
            Saves = 1,
            Quick = new[] { 8.0f, 12f, 25f, 50f },
        };
        // Normal: the middle.
        internal static readonly FishTune Normal = new FishTune
        {
            Name = "Normal",
            Pull = 1f,
            ZoneBase = 0.12f, ZoneSkill = 0.13f, ZoneMax = 0.34f,
            TensionSpeed = 3f,
            SnapAfter = 0.6f,
            SlackUnder = 0.15f, SlackTime = 1.0f,
            Runs = 1f, RunPower = 1f, Jumps = 1f, JumpEase = 0.55f, JumpSpike = 0.25f,
            Reel = new[] { 1.4f, 1.2f, 1.0f, 1.0f }, Endurance = new[] { 0.8f, 0.9f, 1f, 1f },
            StaminaUse = 0.85f, LineOut = 1f,
            PerfectShare = 0.7f, PerfectPinned = 0.25f, BiteExtra = 0.1f,
            Streak = 0.4f, StreakFull = 2.5f,
            Saves = 0,
            Quick = new[] { 10f, 15f, 30f, 60f },
        };
        // Hard: the strictest tune.
        internal static readonly FishTune Hard = new FishTune
        {
            Name = "Hard",
            Pull = 1.3f,
            ZoneBase = 0.10f, ZoneSkill = 0.11f, ZoneMax = 0.30f,
            TensionSpeed = 3.4f,
            SnapAfter = 0.45f,
            SlackUnder = 0.15f, SlackTime = 0.8f,
            Runs = 1.15f, RunPower = 1.1f,
            Jumps = 1.2f, JumpEase = 0.6f, JumpSpike = 0.3f,
            Reel = new[] { 1.0f, 1.0f, 1.0f, 1.0f }, Endurance = new[] { 1.1f, 1.1f, 1.1f, 1.1f },
            StaminaUse = 1f, LineOut = 1.1f,
            PerfectShare = 0.75f, PerfectPinned = 0.20f, BiteExtra = 0f,
            Streak = 0.3f, StreakFull = 3.0f,
            Saves = 0,
            Quick = new[] { 14f, 20f, 40f, 80f },
        };

        // the tune picked by the difficulty setting; Relaxed unless set otherwise
        internal static FishTune Now
        {
            get
            {
                // When the setting object is null the level falls back to "Relaxed". The
                // comparisons below are exact and case-sensitive, so any other value, including
                // "hard", also yields Relaxed.
                string level = Fishing.Difficulty != null ? Fishing.Difficulty.Value : "Relaxed";
                if (level == "Hard") return Hard;
                if (level == "Normal") return Normal;
                return Relaxed;
            }
        }

        /// <summary>
        /// A null kind reads as slot 0. The rarity is cast to int and clamped to 0..3, so it always
        /// indexes the four-entry arrays; for example, a rarity worth 5 lands on 3.
        /// </summary>
        internal static int Index(FishKind kind) =>
            kind == null ? 0 : Mathf.Clamp((int)kind.Rarity, 0, 3);

        // One modifier, wherever it is rolled: the run and the jump go through the same tune.
        internal static FishProfile Soften(FishProfile profile, FishTune tune)
        {
            // Each call multiplies again, so softening an already softened profile applies the
            // tune twice. For example, RunRate 1 under Relaxed becomes 0.6 and then 0.36.
            profile.RunRate *= tune.Runs;
            // RunPower is scaled around 1 rather than multiplied outright, so only its distance
            // from unchanged gets the tune's factor. A burst of 1.5 under Relaxed's 0.7 becomes 1
            // + 0.5 × 0.7 = 1.35, and a burst of exactly 1 stays 1 under every tune.
            profile.RunPower = 1f + (profile.RunPower - 1f) * tune.RunPower;
            profile.JumpRate *= tune.Jumps;
            profile.SlackLimit *= tune.SlackTime;
            return profile;
        }
    }
}
