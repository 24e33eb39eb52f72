/*
 * Holds the tuning and runtime behaviour of four weapon legends: a growing bonus, a fanned volley
 * of fire projectiles, a short lane strike and a line of delayed ground bursts. Forge is each
 * type's setup step and returns a phrase added to the legend's text. The three types with a
 * cooldown clock reset it there, and the volley's Forge also builds the projectile template that
 * Loose depends on. Strength follows the item through LegendGrowth: Grown blends base values
 * toward grown ones, and Reach stretches distances. The strikes gather foes with
 * OdinsTwinBlades.Around and hit them through JarlPowers.Strike, with amounts from LegendKit.Roll
 * on a share.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A blade that breathes a slow crimson glow, with a bonus against every creature that grows with the item.
    /// </summary>
    internal sealed class EmberHeart
    {
        /// <summary>
        /// Share blends from Bonus at no growth to GrownBonus at full growth.
        /// </summary>
        internal float Bonus = 0.06f;

        internal float GrownBonus = 0.12f;

        internal float Period = 3.2f;

        internal float Low = 0.3f;

        internal float High = 1.7f;

        internal float Eyes = 2.4f;

        internal float Lamp = 1.6f;

        internal float Reach = 2.2f;

        internal Color Ember = Solvefen.Glow;

        internal Color Blood = Solvefen.EyeRed;

        internal string Forge(Legend legend)
        {
            // The phrase quotes the fully grown bonus, not the current one: 0.12 becomes +12%.
            return ", a blade that breathes a slow crimson glow and +" + Mathf.RoundToInt(this.GrownBonus * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture) + "% against every creature when grown";
        }

        internal float Share(ItemDrop.ItemData item)
        {
            // Mathf.Lerp clamps its blend factor to 0..1. With Grown at 0.5 the share is 0.09,
            // which Describe shows as 9.
            return Mathf.Lerp(this.Bonus, this.GrownBonus, LegendGrowth.Grown(item));
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_solvefen_heart", Mathf.RoundToInt(Share(item) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Burning scales shot off the wielder: small fast projectiles fanned ahead, each bursting with fire in an area where it lands.</summary>
    internal sealed class EmberScales
    {
        /// <summary>
        /// This is the share rolled for each scale's own hit. BurstShare is the separate share for
        /// foes caught in its burst.
        /// </summary>
        internal float Share = 0.16f;

        internal int Scales = 2;

        internal int GrownScales = 4;

        internal float Speed = 32f;

        internal float Range = 20f;

        /// <summary>
        /// Spread is a half-angle in degrees, so the fan runs from -Spread to +Spread around the
        /// aim.
        /// </summary>
        internal float Spread = 9f;

        internal float Burst = 2.4f;

        internal float BurstShare = 0.12f;

        internal float Fire = 0.6f;

        internal float Push = 10f;

        /// <summary>
        /// Loose never waits less than 0.05 between volleys, even when Cooldown is set lower.
        /// </summary>
        internal float Cooldown = 0.3f;

        internal float Scale = 0.7f;

        internal string Source = "Imp_fireball_projectile";

        internal string Cast = "vfx_FlameBall_launch";

        internal string Hit = "vfx_FireballHit";

        internal string Sound = "sfx_imp_fireball_launch";

        /// <summary>
        /// This template is built by Forge. While it is null, Loose fires nothing and returns 0.
        /// </summary>
        internal UnityEngine.GameObject Made;

        /// <summary>
        /// Holds the Time.time before which Loose refuses. Forge clears it.
        /// </summary>
        private float _next;

        internal string Forge(Legend legend)
        {
            _next = 0f;
            // Forge must run before Loose. If the clone yields nothing, the legend gets no phrase
            // and Made stays null.
            Made = LegendKit.Clone(legend.Prefab + "_Scale", this.Source, Solvefen.Glow, 2.6f, 2.4f);
            if (Made == null) return "";
            Projectile projectile = Made.GetComponent<Projectile>();
            // Zero gravity and drag keep each scale on a straight line at constant speed, which
            // the lifetime worked out in Loose relies on. The built-in area is turned off because
            // Burn supplies the area fire.
            projectile.m_gravity = 0f;
            projectile.m_drag = 0f;
            projectile.m_aoe = 0f;
            projectile.m_rayRadius = 0.3f;
            // Scales vanish on any hit instead of lingering, and cannot hit water.
            projectile.m_stayAfterHitStatic = false;
            projectile.m_stayAfterHitDynamic = false;
            projectile.m_canHitWater = false;
            Made.transform.localScale = Vector3.one * this.Scale;
            // The phrase quotes the base Scales and Range, not the grown values.
            return ", " + this.Scales.ToString(System.Globalization.CultureInfo.InvariantCulture) + " burning scales off every swing out to " + Mathf.RoundToInt(this.Range).ToString(System.Globalization.CultureInfo.InvariantCulture) + " m";
        }

        internal int Count(ItemDrop.ItemData item)
        {
            // Example: with Scales 2, GrownScales 4 and Grown 0.5 the count is 3. The result is
            // held between 1 and 9 whatever the pack values are.
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp((float)this.Scales, (float)this.GrownScales, LegendGrowth.Grown(item))), 1, 9);
        }

        internal int Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (Made == null || player == null || item == null || player.IsDead() || Time.time < _next) return 0;
            // The cooldown is spent before any shot, so a volley in which every Shoot fails still
            // uses it up.
            _next = Time.time + Mathf.Max(0.05f, this.Cooldown);
            // Shots leave from 0.25 above the centre point, and each then starts a further 0.7
            // along its own direction.
            Vector3 start = ((Character)player).GetCenterPoint() + Vector3.up * 0.25f;
            Vector3 forward = EmberScales.Level(((Humanoid)player).GetAimDir(start), ((Component)player).transform.forward);
            float reach = this.Range * LegendGrowth.Reach(item);
            int count = Count(item);
            int fired = 0;
            for (int i = 0; i < count; i++)
            {
                // Spreads the scales evenly across the fan. With 3 scales and Spread 9, i = 0, 1,
                // 2 turn -9, 0 and +9 degrees about the vertical. A single scale goes straight,
                // which also avoids dividing by count - 1 = 0.
                Vector3 dir = Quaternion.AngleAxis(count == 1 ? 0f : Mathf.Lerp(-this.Spread, this.Spread, (float)i / (float)(count - 1)), Vector3.up) * forward;
                float rolled = LegendKit.Roll(player, item, this.Share);
                // Lifetime is the time needed to cover reach at Speed, plus 0.05. Range 20 at
                // Reach 1 and Speed 32 gives 0.675.
                Projectile made = LegendKit.Shoot(Made, player, item, start + dir * 0.7f, dir, this.Speed, Solvefen.Bite(rolled, this.Fire), this.Push, reach / this.Speed + 0.05f);
                // A failed shot is skipped and does not count toward the returned number.
                if (made == null) continue;
                fired++;
                {
                    Player owner = player;
                    ItemDrop.ItemData held = item;
                    // Each projectile carries its own hit callback. It counts a hit only when a
                    // character was struck, then bursts at the hit point either way.
                    made.m_onHit = delegate(UnityEngine.Collider met, Vector3 point, bool water)
                    {
                        Character struck = LegendKit.Struck(met);
                        if (struck != null) Solvefen.ScaleHits++;
                        Burn(owner, held, struck, point);
                    };
                }
            }
            // The launch effect and sound play once per volley at the start point, even when no
            // scale was fired.
            Solvefen.Hand(this.Cast, start);
            Solvefen.Show(this.Sound, start);
            return fired;
        }

        /// <summary>Flattens the aim, then tilts it back by its own pitch, held between -12 and 25 degrees; with no usable aim it falls back to the given facing.</summary>
        internal static Vector3 Level(Vector3 aim, Vector3 fallback)
        {
            Vector3 open = aim;
            open.y = 0f;
            // Aiming straight up or down leaves no horizontal part, so the given facing is used
            // instead, and Vector3.forward if that is flat too.
            if (open.sqrMagnitude < 0.0001f)
            {
                open = fallback;
                open.y = 0f;
            }
            open = open.sqrMagnitude < 0.0001f ? Vector3.forward : open.normalized;
            // Pitch comes from the unflattened aim: aiming 40 degrees up gives 25, and aiming 20
            // down gives -12. A zero aim gives 0.
            float raise = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(aim.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, -12f, 25f);
            // Cross(up, open) points to the right of open. In Unity rotating about that axis by a
            // negative angle lifts the vector, so a raise of 25 tilts it 25 degrees upward.
            return Quaternion.AngleAxis(-raise, Vector3.Cross(Vector3.up, open)) * open;
        }

        /// <summary>Each scale bursts where it lands; every other foe within the burst takes a share of the wielder's might as fire.</summary>
        internal void Burn(Player player, ItemDrop.ItemData item, Character struck, Vector3 point)
        {
            if (player == null || item == null || player.IsDead()) return;
            Solvefen.Show(this.Hit, point, 0.7f);
            List<Character> near = new List<Character>(8);
            // The burst radius grows with the item's reach.
            OdinsTwinBlades.Around(player, point, this.Burst * LegendGrowth.Reach(item), near);
            foreach (Character other in near)
            {
                // The foe the scale struck directly is left out, so it takes no burst damage as
                // well. When the scale hit ground, struck is null and every foe in range burns.
                if (other == struck) continue;
                float graded = LegendKit.Roll(player, item, this.BurstShare);
                // Burst hits push with half of Push and stagger 0.5, directed away from the
                // landing point.
                JarlPowers.Strike(player, item, other, LegendKit.Bite(HitData.DamageType.Fire, graded), this.Push * 0.5f, 0.5f, other.transform.position - point);
            }

        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Quotes the current count, the item's might times Share rounded, and the current
            // burst radius.
            return Loc.T("legend_power_solvefen_scales", Count(item).ToString(System.Globalization.CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * this.Share).ToString(System.Globalization.CultureInfo.InvariantCulture), Mathf.RoundToInt(this.Burst * LegendGrowth.Reach(item)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>A crimson bite laid down in a lane just ahead of the wielder: everything inside it is struck once and left bleeding.</summary>
    internal sealed class DragonsBite
    {
        internal float Reach = 4.5f;

        internal float Lane = 1.4f;

        internal float Share = 1.2f;

        internal float Fire = 0.35f;

        internal float Push = 60f;

        internal float Stagger = 3f;

        internal float Bleed = 5f;

        internal float BleedShare = 0.06f;

        /// <summary>
        /// Unlike the scales, Cooldown may be zero here, which lets every call bite.
        /// </summary>
        internal float Cooldown = 1f;

        internal float Flash = 7f;

        internal string Look = "fx_bloodweapon_hit";

        internal string Wound = "vfx_BloodHit";

        internal string Sound = "sfx_weapons_blood_impact";

        internal string Snarl = "sfx_fader_bite_snarl";

        /// <summary>
        /// Holds the Time.time at which the next bite may land. Forge and Forget both reset it, so
        /// the first use after either is ready at once.
        /// </summary>
        private float _readyAt;

        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            return ", a secondary that bites " + this.Reach.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m ahead in crimson light and leaves them bleeding";
        }

        internal void Forget()
        {
            _readyAt = 0f;
        }

        internal int Bite(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || player.IsDead() || Time.time < _readyAt) return 0;
            _readyAt = Time.time + Mathf.Max(0f, this.Cooldown);
            Vector3 forward = OdinsRavens.Flat(((Component)player).transform.forward);
            Vector3 chest = ((Character)player).GetCenterPoint();
            // far is the lane length. The search sphere sits at its middle and reaches half its
            // length plus Lane, so the whole lane fits inside. With far 4.5 and Lane 1.4, the
            // sphere lies 2.25 ahead of the chest with radius 3.65.
            float far = this.Reach * LegendGrowth.Reach(item);
            List<Character> near = new List<Character>(16);
            OdinsTwinBlades.Around(player, chest + forward * (far * 0.5f), far * 0.5f + this.Lane, near);
            int hit = 0;
            foreach (Character other in near)
            {
                // Distance is measured from the wielder's position on the flat, so height
                // differences are ignored.
                Vector3 away = other.transform.position - ((Component)player).transform.position;
                away.y = 0f;
                float along = Vector3.Dot(away, forward);
                // Keeps foes from 0.3 behind the wielder to 0.8 past the end of the lane.
                if (along < -0.3f || along > far + 0.8f) continue;
                // A foe's sideways distance from the centre line must not pass Lane plus its own
                // radius, so large foes at the edge still count.
                if ((away - forward * along).magnitude > this.Lane + other.GetRadius()) continue;
                float rolled = LegendKit.Roll(player, item, Share);
                JarlPowers.Strike(player, item, other, Solvefen.Bite(rolled, this.Fire), Push, Stagger, away);
                Solvefen.Show(Look, other.GetCenterPoint());
                // Bleeding runs until Bleed after now, never earlier than now, with its own rolled
                // share.
                Solvefen.Bleed(other, Time.time + Mathf.Max(0f, this.Bleed), LegendKit.Roll(player, item, this.BleedShare));
                hit++;
            }
            // Effects sit at 0.6 of the lane length. The snarl replaces the hit sound when nothing
            // was bitten.
            Vector3 centre = chest + forward * far * 0.6f;
            Solvefen.Show(Look, centre, 1.2f);
            Solvefen.Show(hit > 0 ? this.Sound : this.Snarl, centre);
            SolvefenLooks.Flash(centre, Solvefen.Glow, this.Flash, far * 1.6f, 0.35f);
            return hit;
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // The tooltip rounds the grown lane length, the might times Share, and the bleed time.
            return Loc.T("legend_power_solvefen_bite", Mathf.RoundToInt(this.Reach * LegendGrowth.Reach(item)).ToString(System.Globalization.CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * this.Share).ToString(System.Globalization.CultureInfo.InvariantCulture), Mathf.RoundToInt(this.Bleed).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>The wyrm gnaws up through the ground ahead: short bursts spaced along the direction the wielder faces, each striking a small circle, and every foe is struck at most once per gnaw.</summary>
    internal sealed class RootGnaw
    {
        internal int Bursts = 4;

        internal int GrownBursts = 7;

        internal float Step = 1.8f;

        internal float Radius = 2.2f;

        internal float Share = 0.45f;

        internal float Fire = 0.7f;

        internal float Push = 40f;

        internal float Stagger = 1.5f;

        /// <summary>
        /// This is the wait before each burst, held between 0.02 and 0.5 when used.
        /// </summary>
        internal float Gap = 0.08f;

        internal float Cooldown = 2.5f;

        internal string Look = "fx_fireskeleton_nova";

        internal string Spark = "vfx_FireballHit";

        internal string Sound = "sfx_fader_fissure_fire";

        private float _readyAt;

        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            return ", and the last swing of a chain sends the wyrm gnawing up through the ground " + this.Bursts.ToString(System.Globalization.CultureInfo.InvariantCulture) + " times ahead";
        }

        internal void Forget()
        {
            _readyAt = 0f;
        }

        internal int Count(ItemDrop.ItemData item)
        {
            // Example: Bursts 4, GrownBursts 7 and Grown 1 give 7. The count is always held
            // between 1 and 12.
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp((float)this.Bursts, (float)this.GrownBursts, LegendGrowth.Grown(item))), 1, 12);
        }

        internal bool Gnaw(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || player.IsDead() || Time.time < _readyAt) return false;
            // The cooldown is at least 0.5 and starts when the gnaw is launched, not when its last
            // burst lands.
            _readyAt = Time.time + Mathf.Max(0.5f, this.Cooldown);
            // Gnaw returns true at once, and the bursts land later through the coroutine.
            Supporters.Run(Run(player, item, Count(item)));
            return true;
        }

        private IEnumerator Run(Player player, ItemDrop.ItemData item, int many)
        {
            // Facing and start are taken once, so the bursts keep to the first line even if the
            // wielder turns or moves.
            Vector3 way = OdinsRavens.Flat(((Component)player).transform.forward);
            Vector3 start = ((Component)player).transform.position;
            float step = this.Step * LegendGrowth.Reach(item);
            float wide = this.Radius * LegendGrowth.Reach(item);
            // struck spans every burst of this gnaw. Step 1.8 and radius 2.2 make neighbouring
            // circles overlap, so a foe inside two circles is hit only by the first.
            System.Collections.Generic.HashSet<Character> struck = new System.Collections.Generic.HashSet<Character>();
            System.Collections.Generic.List<Character> near = new System.Collections.Generic.List<Character>(8);
            for (int i = 0; i < many; i++)
            {
                // The wait comes before each burst, so even the first lands only after one gap.
                yield return new WaitForSeconds(Mathf.Clamp(this.Gap, 0.02f, 0.5f));
                // Stops early if the wielder is gone or dead. Bursts that already landed are not
                // undone.
                if (player == null || player.IsDead()) yield break;
                // Burst i lands (i + 1) steps ahead and is set onto the ground. With step 1.8, the
                // first four land at 1.8, 3.6, 5.4 and 7.2.
                Vector3 burst = LegendKit.Ground(start + way * (step * (i + 1)));
                Solvefen.Show(this.Look, burst, LegendFx.Big(0.55f, 0.8f));
                // Sound plays on even indices only: the first, third, fifth burst and so on.
                if (i % 2 == 0) Solvefen.Show(this.Sound, burst);
                SolvefenLooks.Flash(burst + Vector3.up * 0.6f, Solvefen.Glow, 3.5f, wide * 2.5f, 0.3f);
                OdinsTwinBlades.Around(player, burst + Vector3.up * 0.6f, wide, near);
                foreach (Character other in near)
                {
                    if (!struck.Add(other)) continue;
                    float rolled = LegendKit.Roll(player, item, this.Share);
                    // The strike direction is up plus forward along the line, not away from each
                    // burst's centre.
                    JarlPowers.Strike(player, item, other, Solvefen.Bite(rolled, this.Fire), this.Push, this.Stagger, Vector3.up + way);
                    Solvefen.Show(this.Spark, other.GetCenterPoint(), 0.7f);
                }
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // The distance shown is step times count times reach: 4 bursts at 1.8 with reach 1
            // give 7.2, shown as 7.
            return Loc.T("legend_power_solvefen_gnaw", Count(item).ToString(System.Globalization.CultureInfo.InvariantCulture), Mathf.RoundToInt(this.Step * Count(item) * LegendGrowth.Reach(item)).ToString(System.Globalization.CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * this.Share).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
