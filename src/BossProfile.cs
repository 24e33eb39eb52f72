/*
 * Plain data for each boss: BossStrike describes one strike, with its shape, knockback and damage
 * per type, and BossProfile holds a boss's thresholds, text keys, music, colours, effects, arena
 * and super-attack timing. Unset strings and arrays default to empty rather than null, and the
 * Func fields to constant results.
 */
using System;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class BossStrike
    {
        internal int Pose;
        internal bool Tinted;
        internal float Stay;
        internal string Body = "";
        internal float BodyScale = 1f;
        internal float Fall = 0.45f;
        internal float Drift = 8f;
        internal string[] Hit = new string[0];
        internal float Radius = 3.5f;
        internal float Push = 40f;
        internal float Shake = 1.2f;
        internal float Blunt;
        internal float Pierce;
        internal float Fire;
        internal float Frost;
        internal float Lightning;
        internal float Poison;
        internal float Spirit;
    }

    internal sealed class BossProfile
    {
        internal int Index;
        internal int VolleyStrike;
        internal string Id = "";
        internal string Prefab = "";
        internal Func<bool> Live = () => false;
        internal string PhaseKey = "";
        internal Func<int> SecondAt = () => 65;
        internal Func<int> ThirdAt = () => 30;
        internal string NameKey = "";
        internal string EpithetKey = "";
        internal string StageTwoKey = "";
        internal string StageThreeKey = "";
        internal string SuperKey = "";
        internal string LastKey = "";
        internal string Music = "";
        internal Func<bool> OwnMusic = () => false;
        internal Color Tint = Color.white;
        internal Color Flash = Color.white;
        internal float Arena = 32f;
        internal string[] ArenaFx = new string[0];
        internal string[] IntroFx = new string[0];
        internal float LookHeight = 2.5f;
        internal float ShotDistance = 9f;
        internal string RoarTrigger = "";
        internal string[] RoarFx = new string[0];
        internal string[] ShockFx = new string[0];
        internal float ShockRadius = 10f;
        internal float ShockPush = 110f;
        /// <summary>
        /// One slot per stage, four in all.
        /// </summary>
        internal int[] StageVolley = new int[4];
        internal string ChannelTrigger = "";
        internal string[] ChannelFx = new string[0];
        internal string SkyEnv = "";
        internal string DomainEnv = "";
        internal string[] SuperRingFx = new string[0];
        internal BossStrike[] Strikes = new BossStrike[0];
        internal int Waves = 4;
        internal float WaveGap = 1.1f;
        internal int Scatter = 5;
        internal float SuperHit = 40f;
        internal string AmbientFrom = "";
        internal Color AmbientA = Color.white;
        internal Color AmbientB = Color.white;
        internal int AmbientStage = 2;
        internal float AmbientRadius = 2.5f;
        internal float AmbientHeight = 1.6f;
        internal string[] DeathFx = new string[0];

        /// <summary>
        /// With the defaults, 4 waves × 1.1 + 1.5 + 3 = 8.9.
        /// </summary>
        internal float SuperLength { get { return Waves * WaveGap + 1.5f + 3f; } }
        /// <summary>
        /// Arena radius scaled by BossDirector.ArenaScale: 32 × 1.5 would be 48.
        /// </summary>
        internal float Ring { get { return Arena * BossDirector.ArenaScale; } }
        /// <summary>
        /// Adds only the arena's growth to a reach, so with Arena 32 and a scale of 1.5, Grown(10)
        /// is 10 + 16 = 26; a scale of 1 leaves the reach unchanged.
        /// </summary>
        internal float Grown(float reach) { return reach + Arena * (BossDirector.ArenaScale - 1f); }
    }
}
