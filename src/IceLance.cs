using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Winter Yew's ice lance. Hold the full draw with a charge ready, and the shot becomes a long ice spear. It hits harder, travels further and does not stop at the first body, and it breaks into a freezing burst where it stops.
    /// </summary>
    internal sealed class IceLance
    {
        /// <summary>
        /// How long the full draw is held, in seconds, before the shot becomes the Lance.
        /// </summary>
        internal float Hold = 1.8f;

        /// <summary>
        /// The share of the weapon's damage the spear carries.
        /// </summary>
        internal float Share = 1.4f;

        /// <summary>
        /// How far the spear goes before it stops. Scaled by the weapon's reach.
        /// </summary>
        internal float Range = 110;

        /// <summary>
        /// The spear's speed, in metres a second.
        /// </summary>
        internal float Speed = 70;

        /// <summary>
        /// The size of the mesh.
        /// </summary>
        internal float Scale = 2.4f;

        /// <summary>
        /// The splinters that break out of each body the spear pierces.
        /// </summary>
        internal int Shards = 4;

        /// <summary>
        /// The radius of the burst where the spear stops, in metres, scaled by the weapon's reach.
        /// </summary>
        internal float Nova = 9;

        /// <summary>
        /// The share of might the freeze carries.
        /// </summary>
        internal float NovaShare = 0.6f;

        /// <summary>
        /// The status put on each body the spear pierces.
        /// </summary>
        internal string Freeze = "ImmobilizedLong";

        /// <summary>
        /// The prefab the spear is cloned from.
        /// </summary>
        internal string Source = "bow_projectile_frost";

        /// <summary>
        /// The effect at the loose.
        /// </summary>
        internal string Launch = "fx_iceshard_launch";

        /// <summary>
        /// The sound played at the loose.
        /// </summary>
        internal string Sound = "sfx_icestaff_start";

        /// <summary>
        /// The burst where the spear stops.
        /// </summary>
        internal string Burst = "fx_fenring_icenova";

        /// <summary>
        /// The spear prefab, or null until the forge made it.
        /// </summary>
        internal GameObject Made;

        /// <summary>
        /// Makes the spear prefab. A missing source leaves the Lance out.
        /// </summary>
        internal string Forge(Legend legend)
        {
            // The clone's name is the legend's prefab name with the lance tail, so each legend
            // gets its own spear. A source prefab that cannot be found yields null here.
            Made = LegendKit.Clone(legend.Prefab + ZeroBow.LanceTail, Source, legend.HaloColour, 4, 6);
            // An empty line means the Lance adds nothing to the item's text, and Made stays null,
            // so every later check treats the power as absent.
            if (Made == null) return "";

            Projectile spear = Made.GetComponent<Projectile>();

            // Level, with no drag.
            spear.m_gravity = 0;
            spear.m_drag = 0;

            // No area; it flies through bodies and stops only on terrain.
            spear.m_aoe = 0;
            // With this set, bodies do not end the flight; only terrain does, which is what lets
            // one spear hit many foes.
            spear.m_onlyStopOnTerrain = true;
            spear.m_stayAfterHitStatic = false;
            spear.m_stayAfterHitDynamic = false;
            spear.m_rayRadius = 0.35f;
            // The owner raytest is off, so the spear is not checked against the space between the
            // shooter and the launch point.
            spear.m_doOwnerRaytest = false;

            // Scaled up from an arrow.
            Made.transform.localScale = Vector3.one * Scale;

            // The range shown here is the base Range, before the weapon's reach scales it at the
            // loose.
            return ", and on a full bar the ice lance through everything to " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// Puts the Lance in the bow.
        /// </summary>
        internal bool Loose(Player player, ItemDrop.ItemData item, Projectile arrow, Vector3 velocity, FrostArrows arrows)
        {
            // A false result lets the caller fall back to the plain arrow, which is still in
            // flight at this point.
            if (Made == null || player == null || item == null || arrow == null) return false;

            // A near-zero velocity has no usable direction, so the player's facing is used instead
            // of normalising it.
            Vector3 dir = velocity.sqrMagnitude > 0.01f ? velocity.normalized : player.transform.forward;
            Vector3 at = arrow.transform.position;

            // The weapon's damage, scaled by the share and the skill roll.
            HitData.DamageTypes bone = item.GetDamage();
            bone.Modify(Share * player.GetRandomSkillFactor(item.m_shared.m_skillType));

            // Farther on a weapon with more reach.
            float range = Range * LegendGrowth.Reach(item);

            // The lifetime is range over speed, so the spear dies at the scaled range. At 110 m
            // and 70 m/s that is about 1.57 s.
            Projectile spear = LegendKit.Shoot(Made, player, item, at, dir, Speed, bone, 60, range / Speed);
            // The arrow is left untouched on failure, so the shot is never lost.
            if (spear == null) return false;

            // The arrow itself is removed; the spear takes its place.
            ZNetView carrier = arrow.GetComponent<ZNetView>();
            // A networked arrow has to be removed through the scene so other clients drop it too.
            // A purely local object is destroyed directly.
            if (carrier != null && carrier.IsValid() && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(arrow.gameObject);
            }
            else UnityEngine.Object.Destroy(arrow.gameObject);

            // This set is shared by every hit of this one spear, so a body with several colliders
            // counts once.
            HashSet<Character> pierced = new HashSet<Character>();

            // Every body it strikes is pierced; the burst comes where it stops.
            bool[] done = new bool[1];
            spear.m_onHit = (Collider hit, Vector3 point, bool water) =>
            {
                Pierced(player, item, hit, point, dir, pierced, done, arrows);
            };

            // The watch starts after m_onHit is set, so a terrain stop and the spear vanishing
            // cannot both burst.
            Supporters.Run(Follow(player, item, spear.gameObject, done));

            OdinsTwinBlades.Hand(Launch, at);
            OdinsTwinBlades.Show(Sound, at);

            return true;
        }

        /// <summary>
        /// One strike of the Lance. A body is pierced through, named once however many of its colliders the spear touches, and anything else is where the spear stops and bursts.
        /// </summary>
        private void Pierced(Player player, ItemDrop.ItemData item, Collider hit, Vector3 point, Vector3 dir, HashSet<Character> pierced, bool[] burst, FrostArrows arrows)
        {
            if (player == null || item == null) return;

            Character body = LegendKit.Struck(hit);

            if (body == null)
            {
                // Anything but a body stops the spear. Once, since one stop can raise several collider messages.
                if (burst[0]) return;
                burst[0] = true;
                Detonate(player, item, point);
                return;
            }

            // The body is added to the set before the foe check, so a non-foe is also never looked
            // at again by this spear.
            if (!pierced.Add(body) || !LegendPowers.Foe(player, body)) return;

            // A boss is pierced but not frozen.
            if (!body.IsBoss()) OdinsTwinBlades.Ail(body, Freeze);

            // Splinters break out of the body it pierced.
            if (arrows != null && arrows.Made != null && Shards > 0)
            {
                // The splinters borrow the frost arrows' prefab, speed, life and share. Without
                // that power forged, none break out.
                HitData.DamageTypes ice = new HitData.DamageTypes();
                ice.m_frost = LegendKit.Roll(player, item, arrows.Share);
                // A random start angle, so the ring of splinters is not aligned the same way on
                // every body.
                LegendKit.Radial(arrows.Made, player, item, body.GetCenterPoint(), Shards, arrows.Speed, ice, 10, arrows.Life, 0.1f, UnityEngine.Random.Range(0f, 90f));
            }
        }

        /// <summary>
        /// Watches the spear and bursts where it ended, if nothing stopped it first.
        /// </summary>
        private IEnumerator Follow(Player player, ItemDrop.ItemData item, GameObject made, bool[] burst)
        {
            // The spear destroys itself, so the last place it was is where this has to look.
            Vector3 last = made.transform.position;

            // A destroyed Unity object compares equal to null, so the loop ends on the frame the
            // spear is gone.
            while (made != null)
            {
                last = made.transform.position;
                yield return null;
            }

            // No burst when a terrain hit already burst, or when the shooter is gone or dead.
            if (burst[0] || player == null || player.IsDead()) yield break;

            burst[0] = true;
            Detonate(player, item, last);
        }

        /// <summary>
        /// The burst and the freeze, where the Lance stopped.
        /// </summary>
        private void Detonate(Player player, ItemDrop.ItemData item, Vector3 at)
        {
            OdinsTwinBlades.Show(Burst, at, LegendFx.Big(0.7f));

            HitData.DamageTypes ice = new HitData.DamageTypes();
            ice.m_frost = LegendKit.Roll(player, item, NovaShare);

            List<Character> caught = new List<Character>(16);
            // Wider on a weapon with more reach.
            OdinsTwinBlades.Around(player, at, Nova * LegendGrowth.Reach(item), caught);

            foreach (Character body in caught)
            {
                // The push points from the burst centre to each body. Damage goes through Hush, so
                // the weapon's own on-hit does not count these hits.
                ZeroBow.Hush(player, item, body, ice, 50, body.transform.position - at);
                OdinsTwinBlades.Ail(body, "Frost");
            }

            Plugin.Detail("Supporter legendaries: the ice lance burst over " + caught.Count + ".", "D:\\SelteTro\\wt\\integ-1121c\\mod\\CysaRa.Content\\ZeroBow.cs", 581);
        }

        /// <summary>
        /// The line that says what the Lance does.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            // Twelve stands in for the bar's size when the legend has no charge bar.
            int full = legend != null && legend.Bar != null ? legend.Bar.Full : 12;

            // The damage and radius shown are computed from this item's might and reach, so the
            // text matches what the shot does.
            return Loc.T("legend_power_zero_ice_lance", full.ToString(CultureInfo.InvariantCulture), Hold.ToString("0.#", CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Nova * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * NovaShare).ToString(CultureInfo.InvariantCulture));
        }
    }
}
