/*
 * Builds the BossProfile for Bokr's fight: his prefab, phase thresholds, music, colours, arena and
 * intro effects, shockwave, meteor and slam strikes, ambient lights and death effects. The profile
 * reads the boss switch and the phase settings through lambdas, so later changes to the settings
 * take effect whenever those lambdas are called.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Bokr's one-boss tuning: his phases, effects and strikes.
    internal static class BokrCinema
    {
        // a phase threshold in percent from its setting, kept between 5 and 95, or the
        // fallback when there is no setting
        private static int Pct(Synced<int> setting, int fallback)
        {
            // Without a setting, the fallback is returned unclamped. A setting of 2 becomes 5, and
            // one of 99 becomes 95.
            return setting != null ? Mathf.Clamp(setting.Value, 5, 95) : fallback;
        }

        /// <summary>
        /// Returns a new profile on every call.
        /// </summary>
        internal static BossProfile Profile()
        {
            return new BossProfile
            {
                Id = "bokr",
                Prefab = "MP_Bokr",
                Live = () => Bokr.On,
                PhaseKey = "MP_BokrPhase",
                SecondAt = () => Pct(BokrPowers.SecondPhase, 60),
                ThirdAt = () => Mathf.Min(Pct(BokrPowers.SecondPhase, 60), Pct(BokrPowers.ThirdPhase, 30)),
                NameKey = "bokr_name",
                EpithetKey = "director_bokr_epithet",
                StageTwoKey = "director_bokr_stage_two",
                StageThreeKey = "director_bokr_stage_three",
                SuperKey = "director_bokr_super",
                LastKey = "director_bokr_last",
                Music = "boss_goblinking",
                Tint = new Color(1f, 0.55f, 0.15f, 1f),
                Flash = new Color(1f, 0.8f, 0.5f, 1f),
                Arena = 34f,
                ArenaFx = new[] { "vfx_FireAddFuel" },
                IntroFx = new[] { "fx_goblinbrute_groundslam", "sfx_goblinbrute_shout", "vfx_spawn" },
                LookHeight = 3.6f,
                ShotDistance = 10f,
                RoarTrigger = "taunt",
                RoarFx = new[] { "sfx_goblinbrute_shout", "sfx_goblinking_taunt" },
                ShockFx = new[] { "fx_goblinbrute_groundslam", "fx_goblinking_groundpunch" },
                ShockRadius = 11f,
                ShockPush = 110f,
                StageVolley = new[] { 0, 0, 0, 5 },
                VolleyStrike = 0,
                ChannelTrigger = "taunt",
                ChannelFx = new[] { "fx_goblinking_nova", "sfx_goblinking_taunt" },
                SkyEnv = "GoblinKing",
                SuperRingFx = new[] { "vfx_FireAddFuel" },
                Strikes = new[]
                {
                    // the camp aimed at you: falls meteors where you stand
                    new BossStrike
                    {
                        // In both strikes the Blunt and Fire shares sum to 1. The meteor splits
                        // 0.35 and 0.65, and the bodiless slam splits 0.7 and 0.3 with a shorter
                        // Fall.
                        Body = "projectile_meteor", BodyScale = 1.2f, Pose = 0, Fall = 0.55f, Drift = 12f,
                        Hit = new[] { "fx_goblinking_meteor_hit" },
                        Radius = 3.5f, Blunt = 0.35f, Fire = 0.65f, Push = 60f, Shake = 1.3f
                    },
                    // the enraged slam
                    new BossStrike
                    {
                        Body = "", Fall = 0.2f,
                        Hit = new[] { "fx_goblinbrute_groundslam", "vfx_FireAddFuel" },
                        Radius = 3.2f, Blunt = 0.7f, Fire = 0.3f, Push = 80f, Shake = 1.1f
                    }
                },
                Waves = 4,
                WaveGap = 1.1f,
                Scatter = 5,
                SuperHit = 55f,
                AmbientFrom = "vfx_HearthAddFuel|vfx_FireAddFuel",
                AmbientA = new Color(1f, 0.5f, 0.12f, 1f),
                AmbientB = new Color(0.95f, 0.85f, 0.6f, 1f),
                AmbientStage = 2,
                AmbientRadius = 3f,
                AmbientHeight = 2.6f,
                DeathFx = new[] { "vfx_goblinbrute_death", "fx_goblinking_death", "vfx_FireAddFuel" }
            };
        }
    }
}
