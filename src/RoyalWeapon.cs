/*
 * Two chained-blade powers. ChainWhip counts landed blows and, on every Chain-th blow inside the
 * Gap, fires a fan of spectral blade projectiles, then throws blades from the struck foe to others
 * held by OdinsChains. Gleipnir binds every foe around the player, waits, bursts each with
 * lightning scaled by the chains taken from it, and ends with a nova and a ring of blades. Forge
 * must run first on each, since it sets the colour and builds the prefab later calls use, and it
 * returns a text fragment. Loose hands the whip's blade prefab to Gleipnir's Burst.
 */
#nullable disable

using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class ChainWhip
    {
        internal int Chain = 4;

        /// <summary>
        /// Seconds allowed between blows before the chain count restarts.
        /// </summary>
        internal float Gap = 2.5f;

        internal int Blades = 6;

        internal float Share = 0.25f;

        /// <summary>
        /// Blade lifetime in Whip is Range × LegendGrowth.Reach / Speed, so the defaults give about
        /// 0.81 s.
        /// </summary>
        internal float Speed = 42f;

        internal float Range = 34f;

        /// <summary>
        /// Seconds between successive blades of the fan.
        /// </summary>
        internal float Spacing = 0.07f;

        internal float Spread = 7f;

        internal float Scale = 0.8f;

        internal string Source = "projectile_splitner_lightning";

        internal string Crack = "fx_frozenking_chain_rush";

        internal string Sound = "sfx_frozenking_chainflurry_chain";

        internal Color Tone = new Color(0.80f, 0.92f, 1f, 1f);

        /// <summary>
        /// Projectile prefab built by Forge; null before that or when cloning fails, and Land does
        /// nothing while it is null.
        /// </summary>
        internal GameObject Made;

        /// <summary>
        /// Blows in the current chain and the time of the last one; per instance, reset by Forge.
        /// </summary>
        private int _chained;

        private float _lastAt;

        internal string Forge(Legend legend)
        {
            _chained = 0;
            _lastAt = 0f;

            BoundBlades bound = LegendLibrary.StateOf<BoundBlades>(legend, "bound_blades");
            // Takes the wing colour from the legend's bound_blades state when present, else the
            // legend's halo colour.
            Tone = bound != null ? bound.WingHalo : legend.HaloColour;
            Made = LegendKit.Clone(legend.Prefab + "_SpectralBlade", Source, Tone, 3f, 2.5f);
            if (Made == null)
            {
                return "";
            }

            Projectile projectile = Made.GetComponent<Projectile>();
            // Blades fly straight, deal no area damage and vanish on any hit.
            projectile.m_gravity = 0f;
            projectile.m_aoe = 0f;
            projectile.m_stayAfterHitStatic = false;
            projectile.m_stayAfterHitDynamic = false;
            Made.transform.localScale = Vector3.one * Scale;
            return ", and every "
                + Chain.ToString(CultureInfo.InvariantCulture)
                + "th blow in a chain whips out "
                + Blades.ToString(CultureInfo.InvariantCulture)
                + " spectral blades";
        }

        internal void Land(Player player, ItemDrop.ItemData item, Character struck)
        {
            if (player == null || item == null || struck == null || Made == null)
            {
                return;
            }

            // With Chain 4 and Gap 2.5, blows at 0, 1, 2 and 3 s fire on the fourth; a blow at 4 s
            // after one at 1 s comes more than 2.5 s later and starts a new chain.
            if (_chained > 0 && Time.time - _lastAt > Gap)
            {
                _chained = 0;
            }

            _chained++;
            _lastAt = Time.time;
            // A Chain below 2 is treated as 2, so the whip never fires on every single blow.
            if (_chained < Mathf.Max(2, Chain))
            {
                return;
            }

            _chained = 0;
            Supporters.Run(Whip(player, item, struck));
        }

        private IEnumerator Whip(Player player, ItemDrop.ItemData item, Character struck)
        {
            Vector3 shoulders = player.GetCenterPoint();
            Vector3 aim = player.GetAimDir(shoulders);
            if (aim.sqrMagnitude < 0.01f)
            {
                aim = player.transform.forward;
            }

            aim.Normalize();
            float life = Range * LegendGrowth.Reach(item) / Speed;
            HitData.DamageTypes bite = default;
            // Lightning and slash each get the roll for half of Share.
            bite.m_lightning = LegendKit.Roll(player, item, Share * 0.5f);
            bite.m_slash = bite.m_lightning;
            OdinsTwinBlades.Show(Crack, player.transform.position);
            OdinsTwinBlades.Show(Sound, shoulders);
            LegendChain.Link(player, shoulders, null, shoulders + aim * Range * 0.6f, 0.5f, Tone, 0.06f);
            int many = Mathf.Max(1, Blades);
            for (int i = 0; i < many; i++)
            {
                if (player == null || player.IsDead() || item == null)
                {
                    yield break;
                }

                // Blades alternate sides and fan wider as i grows: with Spread 7 and 6 blades,
                // blade 0 turns +2.1°, blade 1 about −3.3° and blade 5 about −7.9°; even and odd
                // blades also leave from different hands.
                Vector3 onAim = Quaternion.AngleAxis((i % 2 == 0 ? 1f : -1f) * Spread * (0.3f + i / (float)many), Vector3.up) * aim;
                Vector3 hand = OdinsTwinBlades.BladeHand(player, i % 2 == 0);
                LegendKit.Shoot(Made, player, item, hand + onAim * 0.6f, onAim, Speed, bite, 20f, life);
                yield return new WaitForSeconds(Spacing);
            }

            if (struck == null || struck.IsDead() || player == null)
            {
                yield break;
            }

            // Other foes held by OdinsChains within 15 m × Reach of the struck foe each get a link
            // and a blade fired from just outside its radius, living long enough to cover the gap
            // plus 0.3 s.
            List<Character> held = OdinsChains.Held(player, struck.transform.position, 15f * LegendGrowth.Reach(item), new List<Character>(8));
            foreach (Character more in held)
            {
                if (more == struck)
                {
                    continue;
                }

                Vector3 from = struck.GetCenterPoint();
                Vector3 away = more.GetCenterPoint() - from;
                LegendChain.Link(struck, from, more, more.GetCenterPoint(), 0.8f, Tone, 0.05f);
                LegendKit.Shoot(Made, player, item, from + away.normalized * (struck.GetRadius() + 0.4f), away, Speed, bite, 20f, away.magnitude / Speed + 0.3f);
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Damage shown is Might times Share rounded, so a might of 80 shows 20.
            return Loc.T("legend_power_odins_chain_whip", Chain.ToString(CultureInfo.InvariantCulture), Gap.ToString("0.#", CultureInfo.InvariantCulture), Blades.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
        }
    }

    internal sealed class Gleipnir
    {
        /// <summary>
        /// Used only in Describe's text.
        /// </summary>
        internal int Parry = 3;

        internal float Radius = 12f;

        internal float Share = 0.35f;

        /// <summary>
        /// Extra damage share in Burst for each chain taken from a target.
        /// </summary>
        internal float PerChain = 0.10f;

        /// <summary>
        /// Seconds targets stay bound before Burst strikes.
        /// </summary>
        internal float Hold = 1.6f;

        internal float NovaShare = 0.40f;

        internal int Blades = 12;

        internal string Freeze = "ImmobilizedLong";

        internal string Bolt = "lightningAOE";

        internal string Cast = "fx_frozenking_chainwhirl";

        internal string Held = "fx_frozenking_chain_fury";

        internal string Blast = "fx_frozenking_chain_ground_impact_1";

        internal Color Tone = new Color(0.42f, 0.66f, 1f, 1f);

        /// <summary>
        /// Figure passed to LegendFx.Many, whose result caps how many targets get the heavier
        /// visuals and the area prefab.
        /// </summary>
        private const int Shown = 4;

        /// <summary>
        /// Area prefab from CloneArea; when null, Burst falls back to a direct Strike on each
        /// target.
        /// </summary>
        internal GameObject Made;

        internal string Forge(Legend legend)
        {
            BoundBlades bound = LegendLibrary.StateOf<BoundBlades>(legend, "bound_blades");
            Tone = bound != null ? bound.FetterHalo : legend.HaloColour;
            Made = LegendKit.CloneArea(legend.Prefab + "_NightBolt", Bolt);
            return ", and on a full bar Gleipnir binds everything within "
                + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture)
                + " m and bursts every chain";
        }

        internal void Loose(Player player, ItemDrop.ItemData item, ChainWhip whip)
        {
            if (player == null || item == null)
            {
                return;
            }

            float grown = LegendGrowth.Reach(item);
            Vector3 at = player.transform.position;
            OdinsTwinBlades.Show(Cast, at);
            List<Character> bound = new List<Character>(24);
            OdinsTwinBlades.Around(player, at, Radius * grown, bound);
            int shown = 0;
            int most = LegendFx.Many(Shown);
            foreach (Character past in bound)
            {
                // The link lasts Hold + 0.3 s, so it still shows when Burst fires.
                LegendChain.Link(player, player.GetCenterPoint(), past, past.GetCenterPoint(), Hold + 0.3f, Tone, 0.08f);
                OdinsChains.Lay(past);
                // Bosses are chained and hauled but not given the Freeze status.
                if (!past.IsBoss())
                {
                    OdinsTwinBlades.Ail(past, Freeze);
                }

                // Pulls the target toward the cast point with force 60 and no damage.
                OdinsTwinBlades.Haul(player, item, past, at, 60f, default(HitData.DamageTypes));
                if (shown < most)
                {
                    shown++;
                    OdinsTwinBlades.Show(Held, past.GetCenterPoint(), LegendFx.Big());
                }
            }

            // whip?.Made passes null when there is no whip, which later skips the radial blades.
            Supporters.Run(Burst(player, item, bound, whip?.Made));
            Plugin.Detail("Supporter legendaries: Gleipnir bound " + bound.Count + ".");
        }

        private IEnumerator Burst(Player player, ItemDrop.ItemData item, List<Character> bound, GameObject blade)
        {
            yield return new WaitForSeconds(Hold);
            if (player == null || player.IsDead() || item == null)
            {
                yield break;
            }

            int burst = 0;
            int most = LegendFx.Many(Shown);
            foreach (Character hit in bound)
            {
                // Targets that died or were destroyed during the hold are skipped.
                if (hit == null || hit.IsDead())
                {
                    continue;
                }

                // A target with no chains still counts as one: with Share 0.35 and PerChain 0.1,
                // three chains give 0.65 and none gives 0.45.
                int drank = Mathf.Max(1, OdinsChains.Take(hit));
                HitData.DamageTypes bolt = default;
                bolt.m_lightning = LegendKit.Roll(player, item, Share + PerChain * drank);
                Vector3 ground = LegendKit.Ground(hit.transform.position);
                int grace = burst++;
                if (grace < most)
                {
                    OdinsTwinBlades.Show(Blast, ground, LegendFx.Big());
                }

                // Targets up to the cap get the area prefab and impact effect; later ones get a
                // Sphere hit of the same size and push; without a prefab every target gets a
                // direct Strike.
                if (Made != null && grace < most)
                {
                    LegendKit.Area(Made, player, item, ground, bolt, 3f, 60f);
                }
                else if (Made != null)
                {
                    OdinsTwinBlades.Sphere(player, item, bolt, ground + Vector3.up, 3f, 60f, Vector3.zero);
                }
                else
                {
                    OdinsTwinBlades.Strike(player, item, hit, bolt, 60f, Vector3.up);
                }

                yield return new WaitForSeconds(0.06f);
            }

            if (player == null || player.IsDead())
            {
                yield break;
            }

            Vector3 centre = player.GetCenterPoint();
            HitData.DamageTypes nova = default;
            nova.m_lightning = LegendKit.Roll(player, item, NovaShare);
            OdinsTwinBlades.Show(Cast, player.transform.position);
            // The nova covers the full grown radius with push 90.
            OdinsTwinBlades.Sphere(player, item, nova, centre, Radius * LegendGrowth.Reach(item), 90f, Vector3.zero);
            if (blade == null || Blades <= 0)
            {
                yield break;
            }

            HitData.DamageTypes slash = default;
            slash.m_slash = LegendKit.Roll(player, item, NovaShare * 0.5f);
            slash.m_lightning = slash.m_slash;
            // Blades fly at 36 m/s for radius / 36 + 0.2 s, just past the nova's edge; with Radius
            // 12 at reach 1 that is about 0.53 s.
            LegendKit.Radial(blade, player, item, centre, Blades, 36f, slash, 30f, Radius * LegendGrowth.Reach(item) / 36f + 0.2f, 0.02f);
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            float might = LegendKit.Might(item);
            // Without a bar the shown cost falls back to 12.
            int sum = legend.Bar != null ? legend.Bar.Full : 12;
            return Loc.T("legend_power_odins_gleipnir", sum.ToString(CultureInfo.InvariantCulture), Parry.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(might * Share).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(might * PerChain).ToString(CultureInfo.InvariantCulture), Blades.ToString(CultureInfo.InvariantCulture));
        }
    }
}
