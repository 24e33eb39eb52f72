/*
 * Builds the presentation profile for the Thogn boss fight. It sets the prefab to watch, whether
 * the fight is live, and the phase thresholds. It also sets text keys, music, colours, arena size
 * and effect names. Two strike kinds are defined, each with its own area, push and element values.
 * Waves, scatter and ambient settings finish it off.
 */
using UnityEngine;

namespace CysaRa.Content
{
    // What Thogn's fight looks and sounds like.
    internal static class ThognShow
    {
        internal static BossProfile Profile()
        {
            BossProfile profile = new BossProfile();
            profile.Id = "thogn";
            profile.Prefab = "MP_Thogn";
            // These three are lambdas, so anything reading them later sees the current values
            // rather than ones taken when Profile ran.
            profile.Live = () => Thogn.On;
            profile.PhaseKey = "MP_ThognPhase";
            profile.SecondAt = () => ThognPowers.SecondAt;
            profile.ThirdAt  = () => ThognPowers.ThirdAt;

            profile.NameKey        = "thogn_name";
            profile.EpithetKey     = "director_thogn_epithet";
            profile.StageTwoKey    = "director_thogn_stage_two";
            profile.StageThreeKey  = "director_thogn_stage_three";
            profile.SuperKey       = "director_thogn_super";
            profile.LastKey        = "director_thogn_last";
            profile.Music          = "boss_queen";

            // Tint is a light blue and Flash a near-white blue; AmbientA and AmbientB below reuse
            // close variants of the same pair.
            profile.Tint = new Color(0.45f, 0.8f, 1.0f, 1f);
            profile.Flash = new Color(0.85f, 0.93f, 1.0f, 1f);
            profile.Arena = 30f;
            profile.ArenaFx = new[] { "fx_DvergerMage_Support_start" };
            profile.IntroFx = new[] { "fx_DvergerMage_Nova_ring", "fx_DvergerMage_MistileSpawn", "sfx_dverger_vo_alerted" };
            profile.LookHeight = 1.9f;
            profile.ShotDistance = 7.0f;

            profile.RoarTrigger = "";
            profile.RoarFx = new[] { "sfx_dverger_vo_alerted", "fx_DvergerMage_Nova_ring" };
            profile.ShockFx = new[] { "fx_DvergerMage_Nova_ring", "fx_DvergerMage_Ice_hit" };
            profile.ShockRadius = 9.0f;
            profile.ShockPush = 100f;

            profile.ChannelTrigger = "";
            profile.ChannelFx = new[] { "fx_DvergerMage_Support_start", "fx_DvergerMage_Nova_start", "sfx_dverger_ice_aoe_start" };
            profile.SkyEnv = "Mistlands_thunder";
            profile.DomainEnv = "Mistlands_rain|Mistlands_clear";
            profile.SuperRingFx = new[] { "fx_DvergerMage_Nova_ring" };

            // Two strike kinds: the first carries a tinted projectile body scaled 1.8 with frost
            // and pierce, and the second has fire only, with a shorter Fall and a stronger Push.
            profile.Strikes = new[]
            {
                // Ice.
                new BossStrike
                {
                    Body = "DvergerStaffIce_projectile", BodyScale = 1.8f, Pose = 0,
                    Tinted = true, Fall = 0.5f, Drift = 90f / 15f,
                    Hit = new[] { "fx_DvergerMage_Ice_hit", "fx_iceshard_hit|vfx_frostarrow_hit" },
                    Radius = 3.2f, Frost = 0.7f, Pierce = 0.3f,
                    Push = 40f, Shake = 1.0f,
                },
                // Fire, with no frost.
                new BossStrike
                {
                    Body = "", Fall = 0.2f,
                    Hit = new[] { "fx_DvergerMage_Fire_hit", "fx_fireball_staff_explosion" },
                    Radius = 3.2f, Fire = 1.0f,
                    Push = 50f, Shake = 1.0f,
                },
            };
            profile.Waves = 4;
            profile.WaveGap = 1.1f;
            profile.Scatter = 5;
            profile.SuperHit = 60f;
            profile.AmbientFrom = "fx_DvergerMage_Support_start|vfx_frostarrow_hit";
            profile.AmbientA = new Color(0.45f, 0.8f, 1f, 1f);
            profile.AmbientB = new Color(0.9f, 0.95f, 1f, 1f);
            profile.AmbientStage = 2;
            profile.AmbientRadius = 2f;
            profile.AmbientHeight = 1.6f;
            profile.DeathFx = new[] { "fx_Dverger_death", "fx_DvergerMage_Nova_ring", "fx_DvergerMage_Mistile_die" };
            return profile;
        }

    }
}
