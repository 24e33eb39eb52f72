/*
 * Defines five weapon powers and the Harmony patches that wake them for the local player's carried
 * legendary. Postfixes on Character.Damage, Humanoid.StartAttack and Humanoid.BlockAttack find the
 * legendary, fetch each power's state by name through LegendLibrary.StateOf, and call its trigger
 * method. Each power counts events or keeps a cooldown, then deals damage through
 * JarlPowers.Strike or JarlPowers.Shoot, rolling the amount from OdinsTwinBlades.Roll with its own
 * Share. Strike raises the _striking counter and marks its hits ranged, so Answer does not treat
 * them as fresh landed blows. Forge resets a power's counter or cooldown, and Describe fills
 * localized text with the same Reach-scaled numbers the power uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The storm-wolf's howl: every few swings of the legendary loose a cone of lightning ahead of its holder.
    /// </summary>
    internal sealed class StormHowl
    {
        /// <summary>
        /// Swings needed per howl; Swing raises anything below 2 to 2, so with 5 the 5th, 10th and
        /// 15th primary attacks howl.
        /// </summary>
        internal int Every = 5;
        internal float Range = 22f;
        internal float Angle = 45f;
        /// <summary>
        /// Fraction handed to OdinsTwinBlades.Roll; Describe shows Might(item) times this, so a
        /// Might of 100 reads as 55.
        /// </summary>
        internal float Share = 0.55f;
        internal float Push = 90f;
        internal float Stagger = 2f;
        /// <summary>
        /// Seconds between the swing and the howl; position and aim are read only after this wait.
        /// </summary>
        internal float Delay = 0.3f;

        internal string Look = "fx_eikthyr_forwardshockwave";
        internal string Sound = "sfx_fenring_howl";
        internal string Hit = "fx_lightningweapon_hit";

        /// <summary>
        /// Primary attacks counted since the last howl; cleared by Forge and by each howl.
        /// </summary>
        private int _swung;

        /// <summary>
        /// Clears the swing count and returns a clause that starts with a comma, with Every and the
        /// rounded base Range written in invariant culture.
        /// </summary>
        internal string Forge()
        {
            _swung = 0;
            return ", and every " + this.Every.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "th swing howls a line of lightning " + Mathf.RoundToInt(this.Range).ToString(System.Globalization.CultureInfo.InvariantCulture) + " m ahead";
        }

        internal void Swing(Player player, ItemDrop.ItemData item)
        {
            this._swung += 1;
            // The count rises even when player or item is null, and such a call does not clear it,
            // so the next valid swing at or past the threshold howls.
            if (this._swung < Mathf.Max(2, this.Every) || player == null || item == null) { return; }
            this._swung = 0;
            Supporters.Run(this.Howl(player, item));
        }

        private IEnumerator Howl(Player player, ItemDrop.ItemData item)
        {
            if (this.Delay > 0f) { yield return new WaitForSeconds(this.Delay); }
            // The coroutine resumes after the delay, so the holder is checked again: dead, gone or
            // no longer the local player ends it without effect.
            if (player == null || player.IsDead() || item == null || player != Player.m_localPlayer) { yield break; }

            var from = player.transform.position;
            // Aim is flattened onto the ground plane and falls back to the body's forward, so the
            // cone never points up or down.
            var ahead = JarlPowers.Flat(player.GetAimDir(player.GetCenterPoint()), player.transform.forward);
            JarlPowers.Show(this.Look, from + ahead * 2.5f, ahead, LegendFx.Big(0.7f, 1f));
            OdinsTwinBlades.Show(this.Sound, from);

            // The same Reach multiplier is used in Describe, so the tooltip distance matches the
            // real one.
            var way = this.Range * LegendGrowth.Reach(item);
            // Half the cone on each side of the aim: 45 gives 22.5 degrees left and right.
            var theta = this.Angle * 0.5f;
            var near = new List<Character>(32);
            OdinsTwinBlades.Around(player, from, way, near);

            // Damage is rolled once per howl and every target in the cone takes the same amount.
            var bite = new HitData.DamageTypes { m_lightning = OdinsTwinBlades.Roll(player, item, this.Share) };
            var got = 0;
            foreach (var who in near)
            {
                var off = who.transform.position - from;
                off.y = 0f;
                // Distance is measured on the ground plane only, so a foe above or below still
                // counts if its flat distance is within reach.
                if (off.magnitude > way) { continue; }
                // Foes within 1 m skip the angle test, since the direction to someone standing on
                // the holder is unreliable; a foe 0.8 m behind is still struck.
                if (off.sqrMagnitude > 1f && Vector3.Angle(ahead, off) > theta) { continue; }
                // The push goes along the howl's direction rather than away from the holder.
                JarlPowers.Strike(player, item, who, bite, this.Push, this.Stagger, ahead);
                OdinsTwinBlades.Show(this.Hit, who.GetCenterPoint());
                got += 1;
            }
            Plugin.Detail("Supporter legendaries: the storm-wolf howled across " + got + ".");
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            return Loc.T(LegendCharge.Key(legend, "_power_storm_howl", "legend_power_storm_howl"),
                this.Every.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(this.Range * LegendGrowth.Reach(item)).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * this.Share).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// A kill with the legendary brings stars down on the foes nearest to where the fallen lay.
    /// </summary>
    internal sealed class Starfall
    {
        /// <summary>
        /// Prefab name looked up through PrefabManager on each kill; it must carry a Projectile
        /// component.
        /// </summary>
        internal string Star = "projectile_FimbulvinterMeteor";
        internal int Stars = 4;
        internal float Radius = 12f;
        internal float Blast = 3f;
        internal float Share = 0.3f;
        /// <summary>
        /// Passed to JarlPowers.Of, which puts any element it has no case for into lightning.
        /// </summary>
        internal HitData.DamageType Element = HitData.DamageType.Fire;
        internal float Height = 22f;
        internal float Speed = 34f;
        internal float Gap = 0.15f;
        internal float Push = 60f;
        /// <summary>
        /// Seconds before another kill can bring stars; the cooldown starts only when the star
        /// prefab was found.
        /// </summary>
        internal float Cooldown = 6f;
        /// <summary>
        /// A tint with zero alpha, as Color.clear has, leaves the stars uncoloured.
        /// </summary>
        internal Color Tint = Color.clear;
        internal float Glow = 2f;

        private float _readyAt;
        /// <summary>
        /// Set once the missing-prefab warning is logged; nothing clears it, so the warning appears
        /// once per instance.
        /// </summary>
        private bool _warned;

        internal string Forge()
        {
            this._readyAt = 0f;
            return ", and what falls to it brings down " + this.Stars.ToString(System.Globalization.CultureInfo.InvariantCulture) + " stars";
        }

        internal void Slain(Player player, ItemDrop.ItemData item, Vector3 where)
        {
            // Forge sets the ready time to 0, so the first kill after forging is always ready.
            if (player == null || item == null || Time.time < this._readyAt) { return; }
            var bolt = PrefabManager.Instance.GetPrefab(this.Star);
            if (bolt == null || bolt.GetComponent<Projectile>() == null)
            {
                if (!this._warned)
                {
                    this._warned = true;
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + this.Star + " to bring down as a star, so the Starfall does nothing. Everything else is unaffected.");
                }
                return;
            }
            // The cooldown is taken before the coroutine starts, so kills inside the next Cooldown
            // seconds launch nothing even while stars are still falling.
            this._readyAt = Time.time + this.Cooldown;
            Supporters.Run(this.Fall(player, item, bolt, where));
        }

        private IEnumerator Fall(Player player, ItemDrop.ItemData item, GameObject star, Vector3 where)
        {
            var near = new List<Character>(16);
            OdinsTwinBlades.Around(player, where, this.Radius * LegendGrowth.Reach(item), near);
            // Foes are ordered nearest first to where the fallen lay, so the first stars go to the
            // closest.
            near.Sort(delegate (Character a, Character b)
            {
                var da = a.transform.position - where; var bd = b.transform.position - where;
                return da.sqrMagnitude.CompareTo(bd.sqrMagnitude);
            });
            var blast = this.Blast * LegendGrowth.Reach(item);

            for (var i = 0; i < this.Stars; i++)
            {
                // Checked before every star, so stars stop if the holder dies or changes between
                // the gaps.
                if (player == null || player.IsDead() || item == null || player != Player.m_localPlayer) { yield break; }
                Vector3 mark;
                // Star i aims at foe i modulo the count: with 4 stars and 2 foes they fall on foes
                // 0, 1, 0, 1. Positions are read at launch, so later stars follow a foe that
                // moved.
                if (near.Count > 0 && near[i % near.Count] != null) { mark = near[i % near.Count].transform.position; }
                else
                {
                    // With no foe, or a destroyed one, the star falls on a random spot within 4 m
                    // of the kill, set to ground height when the zone system exists.
                    var ring = UnityEngine.Random.insideUnitCircle * 4f;
                    mark = where + new Vector3(ring.x, 0f, ring.y);
                    if (ZoneSystem.instance != null) { mark.y = ZoneSystem.instance.GetGroundHeight(mark); }
                }
                // The launch point is pushed sideways by 30% of Height in a random direction, so
                // with Height 22 a star starts 6.6 m off and comes in at a slant.
                var at = UnityEngine.Random.insideUnitCircle.normalized * (this.Height * 0.3f);
                var from = mark + new Vector3(at.x, this.Height, at.y);
                var dir = ((mark - from)).normalized;
                var bite = JarlPowers.Of(this.Element, OdinsTwinBlades.Roll(player, item, this.Share));
                // Lifetime is Height times 1.6 over Speed: 22 times 1.6 over 34 is about 1.04 s,
                // against about 0.68 s to cover the roughly 23 m to the mark.
                var bolt = JarlPowers.Shoot(star, player, item, from, dir, this.Speed, bite, this.Push, this.Height * 1.6f / this.Speed);
                if (bolt != null)
                {
                    // The blast radius is set after Shoot, scaled by Reach: 3 with a Reach of 1.5
                    // gives 4.5.
                    bolt.m_aoe = blast;
                    bolt.m_stayAfterHitStatic = false;
                    if (this.Tint.a > 0f) { LegendKit.Drench(bolt.gameObject, this.Tint, this.Glow); }
                }
                if (this.Gap > 0f) { yield return new WaitForSeconds(this.Gap); }
            }
            // Reports foes found near the kill, not how many stars hit.
            Plugin.Detail("Supporter legendaries: the night let " + this.Stars + " star(s) fall on " + near.Count + " foe(s).");
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            return Loc.T(LegendCharge.Key(legend, "_power_starfall", "legend_power_starfall"),
                this.Stars.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * this.Share).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(this.Radius * LegendGrowth.Reach(item)).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(this.Cooldown).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The parry answer: a perfect parry brings spirit damage down on every foe around the holder.
    /// </summary>
    internal sealed class Eclipse
    {
        internal float Radius = 5f;
        internal float Share = 0.5f;
        internal float Push = 60f;
        internal float Stagger = 3f;
        /// <summary>
        /// Seconds between eclipses, counted from the parry that set one off.
        /// </summary>
        internal float Cooldown = 5f;

        internal string Look = "vfx_ShadowPerson_death";
        internal string Sound = "sfx_ghost_attack";
        internal string Hit = "vfx_ShadowPerson_hit";

        /// <summary>
        /// Time when the next eclipse may fall; Forge sets it to 0.
        /// </summary>
        private float _readyAt;

        internal string Forge()
        {
            this._readyAt = 0f;
            return ", and a perfect parry brings on an eclipse " + Mathf.RoundToInt(this.Radius).ToString(System.Globalization.CultureInfo.InvariantCulture) + " m around";
        }

        internal void Parried(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || Time.time < this._readyAt) { return; }
            // The cooldown is spent even when no foe is in range.
            this._readyAt = Time.time + this.Cooldown;

            var around = player.GetCenterPoint();
            OdinsTwinBlades.Show(this.Look, player.transform.position);
            OdinsTwinBlades.Show(this.Sound, around);

            var near = new List<Character>(16);
            OdinsTwinBlades.Around(player, around, this.Radius * LegendGrowth.Reach(item), near);
            var bite = new HitData.DamageTypes { m_spirit = OdinsTwinBlades.Roll(player, item, this.Share) };
            foreach (var who in near)
            {
                // A zero direction makes Strike push each foe straight away from the holder.
                JarlPowers.Strike(player, item, who, bite, this.Push, this.Stagger, Vector3.zero);
                OdinsTwinBlades.Show(this.Hit, who.GetCenterPoint());
            }

            // The message key comes from LegendCharge.Key with the legend and a default of
            // legend_eclipse.
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(LegendCharge.Key(legend, "_eclipse", "legend_eclipse")), 0, null);
            Plugin.Detail("Supporter legendaries: the eclipse fell on " + near.Count + ".");
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            return Loc.T(LegendCharge.Key(legend, "_power_eclipse", "legend_power_eclipse"),
                Mathf.RoundToInt(this.Radius * LegendGrowth.Reach(item)).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * this.Share).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(this.Cooldown).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Every few stabs that land loose a small fireball along the spear.
    /// </summary>
    internal sealed class HearthEmber
    {
        internal string Ember = "staff_fireball_projectile";
        /// <summary>
        /// Landed stabs per ember; Land raises values below 2 to 2.
        /// </summary>
        internal int Every = 4;
        internal float Share = 0.45f;
        internal float Speed = 26f;
        internal float Blast = 3f;
        internal float Life = 3.6f;
        internal float Push = 30f;
        internal HitData.DamageType Element = HitData.DamageType.Fire;

        /// <summary>
        /// Landed hits counted since the last ember; cleared by Forge and when the count is met.
        /// </summary>
        private int _landed;
        private bool _warned;

        internal string Forge()
        {
            this._landed = 0;
            return ", and every " + this.Every.ToString(System.Globalization.CultureInfo.InvariantCulture) + "th stab that lands looses an ember";
        }

        internal void Land(Player player, ItemDrop.ItemData item)
        {
            this._landed += 1;
            // While ChannelBeam.Busy the count keeps rising and is not cleared, so the first
            // landed hit after the beam ends looses the ember.
            if (this._landed < Mathf.Max(2, this.Every) || player == null || item == null || ChannelBeam.Busy) { return; }
            // The count is cleared before the prefab check, so a missing prefab still uses up that
            // ember.
            this._landed = 0;

            var bolt = PrefabManager.Instance.GetPrefab(this.Ember);
            if (bolt == null || bolt.GetComponent<Projectile>() == null)
            {
                if (!this._warned)
                {
                    this._warned = true;
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + this.Ember + " for the Hearth Ember, so the spear looses nothing. Everything else is unaffected.");
                }
                return;
            }

            var from = OdinsTwinBlades.HandOf(player, false);
            var dir = player.GetAimDir(from);
            // An aim direction shorter than 0.1 falls back to the body's forward before it is
            // normalized.
            if (dir.sqrMagnitude < 0.01f) { dir = player.transform.forward; }
            dir.Normalize();
            var bite = JarlPowers.Of(this.Element, OdinsTwinBlades.Roll(player, item, this.Share));
            // The ember starts 0.8 m out along the aim from the hand point, with a lifetime of
            // Life seconds.
            var fire = JarlPowers.Shoot(bolt, player, item, from + dir * 0.8f, dir, this.Speed, bite, this.Push, this.Life);
            if (fire != null) { fire.m_aoe = this.Blast * LegendGrowth.Reach(item); }
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            return Loc.T(LegendCharge.Key(legend, "_power_hearth_ember", "legend_power_hearth_ember"),
                this.Every.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * this.Share).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(this.Blast * LegendGrowth.Reach(item)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Every few kills send the horn round: the players nearby are healed, and the foes around the holder burn.
    /// </summary>
    internal sealed class MeadToast
    {
        /// <summary>
        /// Kills per toast; unlike the swing and stab counts there is no floor of 2, so 1 or less
        /// toasts on every kill.
        /// </summary>
        internal int Kills = 3;
        internal float Guests = 12f;
        /// <summary>
        /// Share of each guest's max health healed; Describe shows it as a percent, 0.12 as 12.
        /// </summary>
        internal float Heal = 0.12f;
        internal float Radius = 6f;
        internal float Share = 0.4f;
        internal float Push = 40f;

        internal string Pour = "vfx_MeadSplash";
        internal string Sound = "sfx_MeadBurp";
        internal string Burst = "fx_fireball_staff_explosion";
        internal string Glow = "vfx_Potion_health_medium";

        private int _slain;

        internal string Forge()
        {
            this._slain = 0;
            return ", and every " + this.Kills.ToString(System.Globalization.CultureInfo.InvariantCulture) + "th kill sends the horn round";
        }

        internal void Slain(Player player, ItemDrop.ItemData item, Legend legend)
        {
            this._slain += 1;
            // Kills reached with a null player or item leave the count unreset, so the next valid
            // kill toasts.
            if (this._slain < this.Kills || player == null || item == null) { return; }
            this._slain = 0;

            var at = player.transform.position;
            OdinsTwinBlades.Show(this.Pour, player.GetCenterPoint());
            OdinsTwinBlades.Show(this.Sound, at);
            OdinsTwinBlades.Show(this.Burst, at);

            // Every player in reach drinks too.
            var round = new List<Player>();
            // Players within Guests metres of the holder drink.
            Player.GetPlayersInRange(at, this.Guests, round);
            // The holder is added if the range query did not return them, so they always drink.
            if (!round.Contains(player)) { round.Add(player); }
            var healed = 0;
            foreach (var guest in round)
            {
                if (guest == null || guest.IsDead()) { continue; }
                // Heals are rounded: a guest with 4 max health at 0.12 gets 0.48, which rounds to
                // 0 and is skipped.
                var mead = Mathf.Round(guest.GetMaxHealth() * this.Heal);
                if (mead <= 0f) { continue; }
                guest.Heal(mead, true);
                OdinsTwinBlades.Show(this.Glow, guest.transform.position);
                healed += 1;
            }

            var near = new List<Character>(16);
            OdinsTwinBlades.Around(player, player.GetCenterPoint(), this.Radius * LegendGrowth.Reach(item), near);
            var bite = new HitData.DamageTypes { m_fire = OdinsTwinBlades.Roll(player, item, this.Share) };
            // Fire is dealt around the holder's centre with a stagger multiplier of 1, and each
            // foe is pushed away from the holder.
            foreach (var who in near) { JarlPowers.Strike(player, item, who, bite, this.Push, 1f, Vector3.zero); }

            player.Message(MessageHud.MessageType.TopLeft, Loc.T(LegendCharge.Key(legend, "_toast", "legend_mead_toast")), 0, null);
            Plugin.Detail("Supporter legendaries: the horn went round " + healed + " guest(s) and burned " + near.Count + ".");
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            return Loc.T(LegendCharge.Key(legend, "_power_mead_toast", "legend_power_mead_toast"),
                this.Kills.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(this.Guests).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(this.Heal * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(this.Radius * LegendGrowth.Reach(item)).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * this.Share).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Wakes the powers of a carried legendary: a swing wakes the howl, a landed hit wakes the wolf leap and
    /// the hearth ember, a perfect parry brings the eclipse, and a kill wakes the starfall and the mead toast.
    /// </summary>
    [HarmonyPatch]
    internal static class JarlPowers
    {
        /// <summary>The early part of a shield's timed-blocking window the parry power reads (matches the vanilla timed-block bonus window).</summary>
        private const float ParryWindow = 0.25f;
        /// <summary>
        /// Both readers come from SafeAccess and may be null; the code checks each before use, so a
        /// missing field turns off only what reads it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = SafeAccess.FieldRef<Humanoid, float>("m_blockTimer");

        /// <summary>
        /// The attack that last woke the on-hit powers; one swing that lands on several foes wakes
        /// them only once.
        /// </summary>
        private static Attack _lastLanded;
        /// <summary>
        /// Depth of Strike calls now running; try/finally keeps it balanced even if Damage throws.
        /// </summary>
        private static int _striking;

        /// <summary>
        /// Drops the vertical part and normalizes: (0,5,0) with fallback (1,0,1) gives
        /// (0.707,0,0.707). If both are vertical or zero it returns world forward.
        /// </summary>
        internal static Vector3 Flat(Vector3 way, Vector3 fallback)
        {
            way.y = 0f;
            if (way.sqrMagnitude < 0.001f)
            {
                way = fallback;
                way.y = 0f;
            }
            return way.sqrMagnitude < 0.001f ? Vector3.forward : way.normalized;
        }

        /// <summary>
        /// Puts the amount into the one matching damage field; lightning and any element without a
        /// case land in m_lightning.
        /// </summary>
        internal static HitData.DamageTypes Of(HitData.DamageType element, float amount)
        {
            var bite = new HitData.DamageTypes();
            switch (element)
            {
                case HitData.DamageType.Fire: bite.m_fire = amount; break;
                case HitData.DamageType.Frost: bite.m_frost = amount; break;
                case HitData.DamageType.Poison: bite.m_poison = amount; break;
                case HitData.DamageType.Spirit: bite.m_spirit = amount; break;
                case HitData.DamageType.Blunt: bite.m_blunt = amount; break;
                case HitData.DamageType.Slash: bite.m_slash = amount; break;
                case HitData.DamageType.Pierce: bite.m_pierce = amount; break;
                default: bite.m_lightning = amount; break;
            }
            return bite;
        }

        internal static void Show(string look, Vector3 at, Vector3 facing)
        {
            Show(look, at, facing, 1f);
        }

        /// <summary>
        /// An empty name shows nothing; the clip faces along the flattened direction and is shown
        /// through LegendFx.Show.
        /// </summary>
        internal static void Show(string look, Vector3 at, Vector3 facing, float scale)
        {
            if (string.IsNullOrEmpty(look)) { return; }
            LegendFx.Show(look, at, Quaternion.LookRotation(Flat(facing, Vector3.forward)), scale, 0f, FxNear.Push);
        }

        /// <summary>A clip that reaches from one point to another, scaled to the span.</summary>
        internal static void Arc(string look, Vector3 from, Vector3 to)
        {
            // Skips an empty name, a prefab that cannot be found, a span under 0.1 m, or when
            // LegendFx.Allow refuses.
            if (string.IsNullOrEmpty(look)) { return; }
            var prefab = PrefabManager.Instance.GetPrefab(look);
            if (prefab == null) { return; }
            // Both ends are raised 1 m so the clip runs at body height, not along the ground.
            var start = from + Vector3.up;
            var span = to + Vector3.up - start;
            if (span.sqrMagnitude < 0.01f || !LegendFx.Allow()) { return; }
            var shown = UnityEngine.Object.Instantiate(prefab, start, Quaternion.LookRotation(span.normalized));
            if (shown == null) { return; }
            // Scaled evenly by the span's length, so a 6 m span makes it six times its prefab
            // size.
            shown.transform.localScale = Vector3.one * span.magnitude;
            if (!shown.activeSelf) { shown.SetActive(true); }
            LegendFx.Keep(shown, 3f);
        }

        /// <summary>
        /// One answering strike with the power's own damage, owned by the holder and counted as ranged so it
        /// never wakes the powers again.
        /// </summary>
        internal static void Strike(Player player, ItemDrop.ItemData item, Character who, HitData.DamageTypes bite, float push, float stagger, Vector3 away)
        {
            // Nothing happens for a missing, dead or self target.
            if (player == null || item == null || who == null || who == player || who.IsDead()) { return; }
            var aim = who.GetCenterPoint();
            var out_ = away;
            out_.y = 0f;
            // With no usable direction, the push runs from the holder to the target, and when they
            // overlap, along the holder's forward.
            if (out_.sqrMagnitude < 0.01f)
            {
                out_ = aim - player.transform.position;
                out_.y = 0f;
                out_ = out_.sqrMagnitude < 0.01f ? player.transform.forward : out_;
            }

            var hit = new HitData();
            hit.m_damage = bite;
            hit.m_pushForce = push;
            hit.m_staggerMultiplier = stagger;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            // Marked ranged so Answer skips it and the on-hit powers are not woken by their own
            // damage.
            hit.m_ranged = true;
            hit.m_skill = item.m_shared.m_skillType;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = aim;
            hit.m_dir = out_.normalized;
            hit.SetAttacker(player);
            // Raised around the Damage call so Answer, which runs inside it, sees a strike in
            // progress.
            _striking += 1;
            try { who.Damage(hit); }
            finally { _striking -= 1; }
        }

        /// <summary>One answering projectile: the weapon's skill, the power's damage, no friendly fire, not recoverable.</summary>
        internal static Projectile Shoot(GameObject prefab, Player player, ItemDrop.ItemData item, Vector3 from, Vector3 dir, float speed, HitData.DamageTypes bite, float push, float life)
        {
            // Spawned at the start point facing along dir; a copy without a Projectile component
            // is destroyed and null returned.
            var shot = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
            if (shot == null) { return null; }
            if (!shot.activeSelf) { shot.SetActive(true); }
            var projectile = shot.GetComponent<Projectile>();
            if (projectile == null)
            {
                UnityEngine.Object.Destroy(shot);
                return null;
            }
            var hit = new HitData();
            hit.m_damage = bite;
            hit.m_pushForce = push;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_backstabBonus = 1f;
            hit.m_skill = item.m_shared.m_skillType;
            // Each hit from the shot raises the weapon's skill by 0.05 under the weapon's skill
            // type.
            hit.m_skillRaiseAmount = 0.05f;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.SetAttacker(player);
            projectile.Setup(player, dir * speed, -1f, hit, item, null);
            // Turned off after Setup so the shot spares its owner and friendly characters and
            // leaves no item behind.
            projectile.m_hitOwner = false;
            projectile.m_hitFriendly = false;
            projectile.m_noDamageFriendly = true;
            projectile.m_respawnItemOnHit = false;
            projectile.m_spawnItem = null;
            // Zero or less keeps the prefab's own lifetime.
            if (life > 0f) { projectile.m_ttl = life; }
            return projectile;
        }

        /// <summary>
        /// The wielded weapon counts first when it is a legendary; otherwise a held thrown
        /// legendary counts only while ReturningThrow.Flying gives an item, and null is returned if
        /// not.
        /// </summary>
        private static Legend Carried(Player player, out ItemDrop.ItemData item)
        {
            item = player != null ? player.GetCurrentWeapon() : null;
            var legend = item == null ? null : SupporterLegendaries.Of(item);
            if (legend != null) { return legend; }
            legend = LegendThrow.Holding(player);
            item = legend == null ? null : ReturningThrow.Flying(player);
            return item != null ? legend : null;
        }

        /// <summary>
        /// Returns null when the legend has no state under that name, which is why every call site
        /// uses ?.
        /// </summary>
        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        /// <summary>Notes whether the local player's blow lands on a living creature that is not a player.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            // The state is true only for a living non-player target with health above 0, hit by
            // the local player as GameAccess.ByLocal judges it.
            __state = false;
            if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead()) { return; }
            var me = Player.m_localPlayer;
            __state = me != null && GameAccess.ByLocal(hit, me) && __instance.GetHealth() > 0f;
        }

        /// <summary>Wake the powers on the hit that lands, and on the kill it makes.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Answer(Character __instance, HitData hit, bool __state)
        {
            ItemDrop.ItemData item;
            // A false state from Weigh means the prefix rejected this blow, so nothing is woken.
            if (!__state || __instance == null || hit == null) { return; }

            var local = Player.m_localPlayer;
            var legend = Carried(local, out item);
            // A legend with no classes wakes no powers.
            if (legend == null || item == null || legend.Classes.Count == 0) { return; }
            try
            {
                // The kill hook is registered before the ranged and strike checks, so those checks
                // hold back only the landed-hit powers.
                LegendSlain.When(__instance, "jarl", delegate (Character who, Vector3 at)
                {
                    Power<Starfall>(legend, "starfall")?.Slain(local, item, at);
                    Power<MeadToast>(legend, "mead_toast")?.Slain(local, item, legend);
                });

                if (hit.m_ranged || _striking > 0 || ReturningThrow.Striking) { return; }
                // A thrown legendary in flight is not the current weapon, so its hits wake no
                // landed-hit powers.
                if (local.GetCurrentWeapon() != item) { return; }
                var swing = CurrentAttack != null ? CurrentAttack(local) : null;
                // A missing attack reference is not matched, so hits without one are never held
                // back here.
                if (swing != null && ReferenceEquals(swing, _lastLanded)) { return; }
                _lastLanded = swing;
                Power<WolfLeap>(legend, "wolf_leap")?.Land(local, item, __instance);
                Power<HearthEmber>(legend, "hearth_ember")?.Land(local, item);
            }
            catch (Exception ex) { Plugin.Detail("Supporter legendaries: " + legend.Prefab + " could not answer a blow (" + ex.Message + ")."); }
        }

        /// <summary>Wake the storm-wolf's howl on the holder's own legendary swings.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void Swung(Humanoid __instance, bool __result, bool secondaryAttack)
        {
            // Only successful primary attacks by the local player count; secondary attacks never
            // feed the howl.
            if (!__result || secondaryAttack || !(__instance is Player player) || player != Player.m_localPlayer) { return; }
            var item = player.GetCurrentWeapon();
            var legend = item == null ? null : SupporterLegendaries.Of(item);
            if (legend == null || legend.Classes.Count == 0) { return; }
            try { Power<StormHowl>(legend, "storm_howl")?.Swing(player, item); }
            catch (Exception ex) { Plugin.Detail("Supporter legendaries: " + legend.Prefab + " could not howl (" + ex.Message + ")."); }
        }

        /// <summary>Note how much of the window remained before a shield is met (read before vanilla resets the timer).</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
        private static void Brace(Humanoid __instance, out bool __state)
        {
            __state = false;
            if (!(__instance is Player player) || player != Player.m_localPlayer || BlockTimer == null) { return; }
            // When LegendCasts.Shield returns something, the parry check is skipped.
            if (LegendCasts.Shield(player) != null) { return; }
            var item = player.GetCurrentWeapon();
            var legend = item == null ? null : SupporterLegendaries.Of(item);
            if (legend == null || Power<Eclipse>(legend, "eclipse") == null) { return; }
            var left = BlockTimer(player);
            // A parry counts only if the weapon has a timed-block bonus above 1 and the timer is
            // set and below the window: 0.1 counts, 0.3 and -1 do not.
            __state = item.m_shared.m_timedBlockBonus > 1f && left != -1f && left < ParryWindow;
        }

        /// <summary>A perfect parry that held brings the eclipse.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
        private static void Parried(Humanoid __instance, bool __result, bool __state)
        {
            // The eclipse needs both the early-window state from Brace and a block that held.
            if (!__state || !__result || !(__instance is Player player)) { return; }
            var item = player.GetCurrentWeapon();
            var legend = item == null ? null : SupporterLegendaries.Of(item);
            if (legend == null) { return; }
            try { Power<Eclipse>(legend, "eclipse")?.Parried(player, item, legend); }
            catch (Exception ex) { Plugin.Detail("Supporter legendaries: " + legend.Prefab + " could not bring the eclipse (" + ex.Message + ")."); }
        }
    }

    /// <summary>
    /// Shared helpers for the power classes of this hub: clamped numbers read from a power's definition.
    /// </summary>
    internal abstract class JarlHubClass : LegendPowerClass
    {
        /// <summary>
        /// Reads a number with its fallback and clamps it into range: a read of 40 with bounds 0
        /// and 30 gives 30.
        /// </summary>
        protected static float Clamp(Dictionary<string, object> p, string key, float fallback, float low, float high)
        {
            return Mathf.Clamp(LegendDefinitions.Num(p, key, fallback), low, high);
        }

        /// <summary>
        /// Same as Clamp for whole numbers: a read of -2 with bounds 1 and 10 gives 1.
        /// </summary>
        protected static int Count(Dictionary<string, object> p, string key, int fallback, int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, fallback), low, high);
        }
    }
}
