/*
 * Four spear powers share the helpers on Laevateinn and LegendKit, and each keeps its tuning in
 * public fields and its own timers. NineLocks builds a spear with no gravity or drag from a cloned
 * source in Forge. Each Loose fires that spear along the aim, and a static hit that is neither
 * water nor a creature passes its landing point to Laevateinn.Plant. SinmarasChest takes a list of
 * points and bursts them one after another in a coroutine. Runecut is a strike paid for with
 * stamina that records creature kinds, and VidofnirsFall peels a target's best-held resistance on
 * a chain count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using static CysaRa.Plugin;

namespace CysaRa.Content
{
    // Nine locks. Each loose throws a spear that stands where it lands instead of drawing back. Up to Most of them stand at once, and never more than nine.
    internal sealed class NineLocks
    {
        /// <summary>
        /// Loose does nothing while Made is null, so Forge must run first. A failed clone returns
        /// an empty string; otherwise the text shows Most as set, not clamped.
        /// </summary>
        internal string Forge(Legend legend)
        {
            _next = 0f;                                                   // a new spear resets the wait
            Made = LegendKit.Clone(legend.Prefab + "_Lock", Source, legend.HaloColour, 2.6f, 3.4f);
            if (Made == null) return "";
            var arrow = Made.GetComponent<Projectile>();
            // With no gravity and no drag the spear flies straight at constant speed, which is
            // what lets Loose turn a distance into a lifetime by dividing by Speed.
            arrow.m_gravity = 0f;
            arrow.m_drag    = 0f;
            arrow.m_aoe     = 0f;
            arrow.m_rayRadius                = 0.2f;
            arrow.m_stayAfterHitStatic       = true;                      // stays where it lands
            // A spear that hits a creature does not stay, and Stuck likewise plants nothing for a
            // struck character.
            arrow.m_stayAfterHitDynamic      = false;
            arrow.m_canHitWater              = false;
            arrow.m_respawnItemOnHit         = false;
            // The scale is set on the template, so every spear shot from Made carries it.
            Made.transform.localScale        = Vector3.one * Scale;
            return ", a thrown spear that stands where it lands, " + Most.ToString(CultureInfo.InvariantCulture) + " of them at once";
        }

        internal void Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (Made == null || player == null || item == null || player.IsDead()) return;
            if (Time.time < _next) return;                                // wait before the next lock
            // The wait is floored at 0.1 s, so a zero or negative Cooldown still allows at most
            // ten throws a second.
            _next = Time.time + Mathf.Max(0.1f, Cooldown);
            Vector3 from = player.GetCenterPoint() + Vector3.up * 0.2f;
            Vector3 aim  = player.GetAimDir(from);
            // An aim shorter than 0.1 (squared under 0.01) falls back to the player's facing, so
            // Normalize gets a usable vector.
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();
            // Reach scales the range; for example, 26 with a reach of 1.5 gives 39.
            float learn  = Range * LegendGrowth.Reach(item);
            float force  = LegendKit.Roll(player, item, Share);
            HitData.DamageTypes hit = Laevateinn.Ghost(force);
            // The spear starts 0.9 ahead along the aim, and its lifetime is distance over speed
            // plus 0.1 s: 26 / 40 + 0.1 = 0.75 s of flight.
            Projectile spear = LegendKit.Shoot(Made, player, item, from + aim * 0.9f, aim, Speed,
                hit, Push, learn / Speed + 0.1f);
            if (spear == null) return;
            // The body is captured here so the hit handler can pass it to Plant.
            GameObject body = spear.gameObject;
            // This replaces any earlier hit handler on this spear; only this handler runs on impact.
            spear.m_onHit = (met, point, water) =>
            {
                // This runs on every hit, water and creatures included. Life 22 gives 22 s, 1
                // becomes 2 and 100 becomes 60.
                if (spear != null) spear.m_ttl = Mathf.Clamp(Life, 2f, 60f);   // seconds a stuck spear stays
                Stuck(player, item, legend, body, met, point, water);
            };
            Laevateinn.Show(Cast, from);
        }

        // A spear that lands in water or on a creature does not stand; any other landing plants a lock.
        private void Stuck(Player player, ItemDrop.ItemData item, Legend legend, GameObject body, Collider met, Vector3 point, bool water)
        {
            if (player == null || item == null)
                return;

            // The landing effect plays at every impact, before the water and creature filter.
            Laevateinn.Show(Land, point);
            if (water || LegendKit.Struck(met) != null)
                return;

            // Plant gets the same 2 to 60 s life as the spear's ttl, so a stuck spear and its lock
            // last equally long.
            Laevateinn.Plant(player, item, legend, body, point, Mathf.Clamp(Most, 1, 9), Mathf.Clamp(Life, 2f, 60f));
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // The range is rounded after reach scaling; Most and Life appear unclamped.
            return Loc.T("legend_power_laevateinn_locks", Most.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Life).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// This is the fraction passed to LegendKit.Roll for each spear's damage.
        /// </summary>
        internal float Share  = 0.16f;
        internal float Speed  = 40f;
        internal float Range  = 26f;
        internal float Cooldown = 0.9f;                               // seconds between locks
        internal float Life   = 22f;                                  // seconds a lock stands
        internal int   Most   = 9;                                    // standing at once, at most nine
        internal float Push   = 10f;
        internal float Scale  = 1.25f;
        internal string Source = "projectile_splitner";
        internal string Cast   = "sfx_spear_throw";
        internal string Land   = "vfx_DraugrSpawn";
        /// <summary>
        /// Stays null until Forge clones the source.
        /// </summary>
        internal GameObject Made;
        /// <summary>
        /// Time.time before which Loose refuses to throw.
        /// </summary>
        private float _next;
    }

    // The ninth: every standing spear bursts in turn, and each burst strikes whatever is inside its radius at that moment.
    internal sealed class SinmarasChest
    {
        /// <summary>
        /// Keeps no state; the radius shown is unscaled, so 7 prints as 7.
        /// </summary>
        internal string Forge(Legend legend)
        {
            return ", and the ninth lock opens every standing spear at once in a "
                + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture)
                + " m burst that stacks where they overlap";
        }

        /// <summary>
        /// The points are copied, so the caller may change its list while the coroutine runs. A
        /// null or empty list starts nothing.
        /// </summary>
        internal void Open(Player player, ItemDrop.ItemData item, Legend legend, List<Vector3> at)
        {
            if (player == null || item == null || at == null || at.Count == 0) return;
            Supporters.Run(Bursting(player, item, legend, new List<Vector3>(at)));
        }

        private IEnumerator Bursting(Player player, ItemDrop.ItemData item, Legend legend, List<Vector3> at)
        {
            // The radius is scaled once at the start, for example 7 times a reach of 1.2 gives
            // 8.4.
            float wide = Radius * LegendGrowth.Reach(item);
            // The sound plays once, at the first point only.
            Laevateinn.Show(Sound, at[0]);
            foreach (Vector3 spot in at)
            {
                // If the player dies midway, the remaining points never burst.
                if (player == null || player.IsDead()) break;
                // The effect size grows with the radius through the wide / 6 factor: a 7 m burst
                // gives about 1.17.
                Laevateinn.Show(Look, spot + Vector3.up * 0.4f, LegendFx.Big(0.6f, 1.0f) * (wide / 6f));
                // A new list is built for each point, so a creature near two spears is found and
                // struck twice.
                var who = new List<Character>(16);
                OdinsTwinBlades.Around(player, spot + Vector3.up * 0.6f, wide, who);
                foreach (Character c in who)
                {
                    // Damage is rolled again for each creature in each burst.
                    float force = LegendKit.Roll(player, item, Share);
                    JarlPowers.Strike(player, item, c, Laevateinn.Ghost(force), Push,
                        Stagger, c.transform.position - spot);
                    Laevateinn.Show(Hit, c.GetCenterPoint());
                    // Poison peel is clamped to 1 to 4 steps and 1 to 30 s.
                    Laevateinn.Peel(c, HitData.DamageType.Poison,
                        Mathf.Clamp(Peel, 1, 4), Mathf.Clamp(Life, 1f, 30f));
                }
                // Gap is clamped to 0.01 to 0.5 s. With nine points at 0.09 s, the last burst
                // comes 0.72 s after the first.
                yield return new WaitForSeconds(Mathf.Clamp(Gap, 0.01f, 0.5f));
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Damage shows as Might times Share, so a Might of 100 prints 55.
            return Loc.T("legend_power_laevateinn_chest", Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Life).ToString(CultureInfo.InvariantCulture));
        }

        // Each spear bursts on its own, so where several stand the bursts add up where they overlap.
        internal float Radius = 7f;
        internal float Share  = 0.55f;
        internal float Push   = 45f;
        internal float Stagger = 1.5f;
        internal float Gap    = 0.09f;
        internal int   Peel   = 1;
        internal float Life   = 10f;
        internal string Look  = "fx_writhan_explosion";
        internal string Hit   = "vfx_FallenWarrior_death";
        internal string Sound = "sfx_ghosts_melee_attack_impact";
    }

    // A secondary swing that costs stamina and has a cooldown. It strikes the first creature in a cone in front of you and learns its kind, up to Most kinds.
    internal sealed class Runecut
    {
        /// <summary>
        /// Number of distinct kinds recorded.
        /// </summary>
        internal int Learned => _learned.Count;

        /// <summary>
        /// Time.time before which Cut only reports the remaining wait.
        /// </summary>
        private float _readyAt;

        /// <summary>
        /// Reforging forgets every kind and clears the wait.
        /// </summary>
        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            _learned.Clear();
            return ", a secondary that cuts one kind of creature into the runes for good and leaves it open to the spirit";
        }

        internal void Forget() { _learned.Clear(); }

        /// <summary>
        /// A null kind returns false.
        /// </summary>
        internal bool Knows(string kind)
        {
            return kind != null && _learned.Contains(kind);
        }

        internal void Cut(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || player.IsDead()) return;
            if (Time.time < _readyAt)
            {
                // The remaining wait is rounded up, so 0.3 s left shows as 1.
                LegendKit.Say(player, "legend_laevateinn_cooling", Mathf.CeilToInt(_readyAt - Time.time));
                return;
            }

            // Stamina is checked before the cooldown starts, so a tired swing costs nothing.
            if (!player.HaveStamina(Stamina))
            {
                LegendKit.Say(player, "legend_laevateinn_tired");
                return;
            }

            // The cooldown is floored at 0.2 s.
            _readyAt = Time.time + Mathf.Max(0.2f, Cooldown);
            player.UseStamina(Stamina);

            Vector3 forward = OdinsRavens.Flat(player.transform.forward);
            // The search centre sits 0.6 × Reach ahead (1.92 with 3.2) and 0.9 up.
            Vector3 at      = player.transform.position + forward * Reach * 0.6f + Vector3.up * 0.9f;
            Laevateinn.Show(Sound, at);

            var near = new List<Character>(8);
            // Only the search radius takes the growth reach; the centre's distance uses plain
            // Reach.
            OdinsTwinBlades.Around(player, at, Reach * 0.6f * LegendGrowth.Reach(item), near);
            foreach (Character c in near)
            {
                Vector3 to = OdinsRavens.Flat(c.transform.position - player.transform.position);
                // Angle is clamped to 10 to 180 degrees, so at 35 a creature 40 degrees off
                // forward is skipped.
                if (Vector3.Angle(forward, to) > Mathf.Clamp(Angle, 10f, 180f)) continue;

                float force = LegendKit.Roll(player, item, Share);
                JarlPowers.Strike(player, item, c, Laevateinn.Ghost(force), Push, Stagger, to);
                Laevateinn.Show(Look, c.GetCenterPoint());
                Learn(player, c);
                // Only the first creature in Around's order that passes the angle test is struck,
                // not necessarily the nearest.
                return;
            }

            // Stamina and the cooldown are already spent when nothing is in the cone.
            LegendKit.Say(player, "legend_laevateinn_no_mark");
        }

        private void Learn(Player player, Character who)
        {
            string kind = Laevateinn.Kind(who);
            // Null kinds, repeats and kinds past Most (clamped 1 to 64) are dropped silently; the
            // strike has already landed.
            if (kind == null || _learned.Contains(kind)
                || _learned.Count >= Mathf.Clamp(Most, 1, 64)) return;
            _learned.Add(kind);
            Laevateinn.Show(Mark, who.GetCenterPoint());
            LegendKit.Say(player, "legend_laevateinn_learned", who.GetHoverName(), _learned.Count);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_laevateinn_runecut", Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture), _learned.Count.ToString(CultureInfo.InvariantCulture), Mathf.Clamp(Most, 1, 64).ToString(CultureInfo.InvariantCulture));
        }

        internal float Share = 0.3f;
        internal float Reach = 3.2f;
        internal float Angle = 35f;
        internal float Push  = 10f;
        internal float Stagger = 1f;
        internal float Stamina = 6f;
        internal float Cooldown = 1.4f;
        internal int   Most = 24;
        internal string Look  = "vfx_skeleton_hit";
        internal string Sound = "sfx_skeleton_hildir_attack_skill";
        internal string Mark  = "fx_Immobilize";
        /// <summary>
        /// Ordinal comparison keeps kinds that differ only in case apart.
        /// </summary>
        private readonly HashSet<string> _learned = new HashSet<string>(StringComparer.Ordinal);
    }

    // Every Chain-th landed thrust peels a step off the resistance the target holds best.
    internal sealed class VidofnirsFall
    {
        internal string Forge(Legend legend)
        {
            return ", and each thrust in the chain takes a step off whatever the thing in front of you shrugs off best";
        }

        /// <summary>
        /// It fires when chain + 1 divides evenly by Chain: with Chain 3 that is chain 2, 5 and 8.
        /// Chain 1 fires every thrust, and Chain 0 or less never fires.
        /// </summary>
        internal void Landed(Player player, ItemDrop.ItemData item, Legend legend, Character who, int chain)
        {
            if (player == null || item == null || who == null || who.IsDead()) return;
            if (Chain <= 0 || (chain + 1) % Chain != 0) return;

            HitData.DamageType pick = Laevateinn.Toughest(who);
            // Steps are clamped to 1 to 4, the time to 1 to 30 s and the stack cap to 1 to 8. A
            // result of 0 shows no effects.
            int got = Laevateinn.Peel(who, pick, Mathf.Clamp(Peel, 1, 4),
                Mathf.Clamp(Life, 1f, 30f), Mathf.Clamp(Most, 1, 8));
            if (got <= 0) return;

            Laevateinn.Show(Look, who.GetCenterPoint());
            Laevateinn.Show(Sound, who.GetCenterPoint());
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Chain appears unclamped, while Most appears clamped as it is applied.
            return Loc.T("legend_power_laevateinn_fall", Chain.ToString(CultureInfo.InvariantCulture), Mathf.Clamp(Most, 1, 8).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Life).ToString(CultureInfo.InvariantCulture));
        }

        internal int   Chain = 1;
        internal int   Peel  = 1;
        internal float Life  = 8f;
        internal int   Most  = 4;
        internal string Look = "fx_DvergerMage_Support_hit";
        internal string Sound = "sfx_skeleton_basic_verse_attack";
    }
}
