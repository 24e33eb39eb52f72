using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CysaRa.Content
{
    /// <summary>
    /// Call the Storm (serves Odin_Stormgrinder). Hold attack for <see cref="Hold"/> seconds and the
    /// sky takes the hammer's name: for <see cref="Lasts"/> seconds a thunderstorm darkens the
    /// daylight, and lightning falls around the caster, often on foes near him, until there have
    /// been <see cref="Strikes"/> of them.
    ///
    /// Each strike hurts what stands in a small sphere where it lands, with a share of the hammer's
    /// might. The flash and the bolt out of the sky are only for show.
    /// </summary>
    internal sealed class StormCall
    {
        internal float Hold = 1f;
        internal float Cooldown = 18f;
        internal int Strikes = 24;
        internal float Lasts = 5f;
        internal float Radius = 14f;
        internal float Blast = 3f;
        internal float Share = 0.3f;
        internal float Push = 60f;
        internal float Hunt = 0.6f;
        internal string Bolt = "lightningAOE";
        internal string Sky = "JotunWitch_projectile_lightningbolt";
        internal string Cast = "fx_eikthyr_stomp";
        internal string Sound = "sfx_staff_lightning_fire";
        internal UnityEngine.GameObject Made;
        /// <summary>
        /// Readies the storm and returns the line it adds to the weapon's description.
        /// </summary>
        internal string Forge(Legend legend)
        {
            // The storm is ready at once after forging.
            ReadyAt = 0f;
            // The flash of each strike, cloned from the game's lightning area.
            Made = LegendKit.CloneArea("MP_Legend_Stormgrinder_Thunder", Bolt);
            return ", and holding attack calls down a storm of " + Strikes.ToString(CultureInfo.InvariantCulture) +
                   " strikes " + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m around";
        }



        internal float ReadyAt;

        internal bool Call(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null) return false;
            if (Time.time < ReadyAt)
            {
                LegendKit.Say(player, "legend_odins_stormgrinder_storm_rest", Mathf.CeilToInt(ReadyAt - Time.time));
                return false;
            }
            // The cooldown starts here, before the storm has run, so calling it again during the
            // storm is refused with the time left.
            ReadyAt = Time.time + Cooldown;

            JarlPowers.Show(Cast, player.transform.position, player.transform.forward);
            OdinsTwinBlades.Show(Sound, player.GetCenterPoint());
            // The sky stays dark two seconds past the storm's length.
            LegendKit.Darken(player, "ThunderStorm", Lasts + 2f);
            // The storm's centre is where the caster stood when it was called; it does not follow
            // him.
            Supporters.Run(Rain(player, item, player.transform.position, Strikes, Lasts, Radius, Share));
            LegendKit.Shout(player, "legend_odins_stormgrinder_storm");
            return true;
        }

        /// <summary>
        /// Lets the storm's strikes fall one after another around <paramref name="center"/>, and
        /// stops if the caster dies.
        /// </summary>
        internal IEnumerator Rain(Player player, ItemDrop.ItemData item, Vector3 center, int strikes, float lasts, float radius, float share)
        {
            float reach = LegendGrowth.Reach(item);
            float wide = radius * reach;
            // A strike count below one still gives a single strike, so the gap never divides by
            // zero.
            int many = Mathf.Max(1, strikes);
            // The strikes are spread evenly over the storm's length.
            float gap = Mathf.Max(0.05f, lasts / many);
            // The bolt out of the sky that each shown strike drops.
            GameObject sky = LegendKit.Prefab(Sky);
            List<Character> near = new List<Character>(24);
            for (int i = 0; i < many; i++)
            {
                if (player == null || player.IsDead() || item == null) yield break;
                OdinsTwinBlades.Around(player, center, wide, near);
                Vector3 spot;
                // With Hunt 0.6, about six strikes in ten land on a random foe when there is one;
                // the rest fall anywhere in the circle.
                if (near.Count > 0 && Random.value < Hunt)
                {
                    spot = near[Random.Range(0, near.Count)].transform.position;
                }
                else
                {
                    float angle = Random.Range(0f, Mathf.PI * 2f);
                    // The square root spreads points evenly over the disc's area; a plain radius
                    // would pack them near the centre.
                    spot = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (wide * Mathf.Sqrt(Random.value));
                }
                // Only every second strike is shown, every third when LegendFx.Soft is set; the
                // rest hurt without a flash.
                Strike(player, item, LegendKit.Ground(spot), sky, share, i % (LegendFx.Soft ? 3 : 2) == 0);
                yield return new WaitForSeconds(gap);
            }
        }

        /// <summary>
        /// One of the storm's strikes: the hurt in a sphere where it lands, and where it is shown,
        /// the flash and a harmless lightning bolt out of the sky.
        /// </summary>
        internal void Strike(Player player, ItemDrop.ItemData item, Vector3 ground, GameObject sky, float share, bool flash = true)
        {
            HitData.DamageTypes spread = default(HitData.DamageTypes);
            spread.m_lightning = LegendKit.Roll(player, item, share);
            if (flash) Flash(ground);
            // The strike's own damage must not set off the kill thunder or the anvil, so it is
            // made under Striking.
            StormgrinderPowers.Striking++;
            try
            {
                OdinsTwinBlades.Sphere(player, item, spread, ground + Vector3.up, Blast * LegendGrowth.Reach(item), Push, Vector3.zero);
            }
            finally
            {
                StormgrinderPowers.Striking--;
            }
            if (flash && sky != null && LegendFx.Allow())
            {
                // The bolt only shows: it spawns nothing, hurts no one and falls only briefly.
                GameObject bolt = UnityEngine.Object.Instantiate(sky, ground + Vector3.up * 26f, Quaternion.LookRotation(Vector3.down));
                Projectile shooting = bolt != null ? bolt.GetComponent<Projectile>() : null;
                if (shooting != null)
                {
                    shooting.m_respawnItemOnHit = false;
                    shooting.m_spawnItem = null;
                    shooting.m_spawnOnHit = null;
                    shooting.m_aoe = 0f;
                    shooting.m_hitMidFlight = false;
                    shooting.m_doOwnerRaytest = false;
                    shooting.m_hitOwner = false;
                    shooting.m_hitFriendly = false;
                    // A null owner and an empty HitData mean whatever the bolt touches is hit for
                    // nothing; the short lifetime ends it before landing.
                    shooting.Setup(null, Vector3.down * 90f, -1f, new HitData(), null, null);
                    shooting.m_ttl = 0.4f;
                }
                LegendFx.Dim(bolt);
            }
        }

        /// <summary>
        /// The game's own "lightningAOE" on a strike, made harmless.
        /// </summary>
        internal void Flash(Vector3 ground)
        {
            Flash(ground, LegendFx.Big(0.5f, 0.65f));
        }

        internal void Flash(Vector3 ground, float scale)
        {
            if (Made == null || !LegendFx.Allow()) return;
            float dimmer = scale;
            // LegendFx.Away may shift the spot away from the wielder and lessen the scale it
            // passes back.
            ground = LegendFx.Away(ground, FxNear.Push, ref dimmer);
            GameObject made = UnityEngine.Object.Instantiate(Made, ground, Quaternion.identity);
            if (made == null) return;
            made.transform.localScale = made.transform.localScale * dimmer;
            LegendFx.Dim(made);
            // The clone's areas hurt nothing: it is only the look of the strike.
            foreach (Aoe area in made.GetComponentsInChildren<Aoe>(true))
            {
                area.m_hitCharacters = false;
                area.m_hitProps = false;
                area.m_hitTerrain = false;
                area.m_damage = default(HitData.DamageTypes);
            }
            // The clone may be stored inactive, so the copy is switched on only after its areas
            // are made harmless.
            if (!made.activeSelf) made.SetActive(true);
        }


        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_odins_stormgrinder_power_storm",
                Hold.ToString("0.#", CultureInfo.InvariantCulture),
                Strikes.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
        }
    }
}
