/*
 * Defines five legendary-weapon powers (a feather volley, a bolt stream, a thunderclap burst, a
 * lingering nova ring and a pack shield) and the shield status effect the last one uses. Each
 * power's Setup clones a game prefab under the legend's prefab name plus its Tail, strips and
 * reconfigures it, registers it with Jotunn, and keeps it in Made. The firing method returns early
 * while Made is null, so Setup must succeed first. Bite turns the item's might from
 * StormwingPowers.Might into rounded damage. Describe feeds the same numbers into a localized
 * tooltip line, so the text matches what is dealt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A legendary spear's parry volley: a fan of feather shots cloned once from the game's feather
    /// projectile, each dealing lightning and pierce scaled by the weapon's might.
    /// </summary>
    internal sealed class LegendFeathers
    {
        internal const string Name = "parry_feathers";
        /// <summary>
        /// Appended to the legend's prefab name, so each legend gets its own clone, and a clone
        /// already registered under that name is reused.
        /// </summary>
        internal const string Tail = "_Feather";
        internal readonly string Source;
        /// <summary>
        /// Clamped to at least 1 in the constructor, which keeps the spacing division in Loose away
        /// from zero.
        /// </summary>
        internal readonly int Count;
        /// <summary>
        /// Total fan width in degrees; shots run from -Spread/2 to +Spread/2 around the aim.
        /// </summary>
        internal readonly float Spread;
        internal readonly float Speed;
        /// <summary>
        /// Also sets the shot lifetime in Setup: with the defaults, 36 / 34 + 0.3 gives about 1.36
        /// seconds.
        /// </summary>
        internal readonly float Range;
        /// <summary>
        /// Fractions of might. With might 200, Bite gives 24 lightning (200 × 0.12) and 12 pierce
        /// (200 × 0.06).
        /// </summary>
        internal readonly float Lightning;
        internal readonly float Pierce;
        internal readonly float Push;
        internal HitData.DamageType Element = HitData.DamageType.Lightning;
        internal HitData.DamageType Second = HitData.DamageType.Pierce;
        /// <summary>
        /// Null until Setup succeeds; Loose does nothing while it is null.
        /// </summary>
        internal GameObject Made;
        internal Color Skin = StormwingPowers.StormSkin, Core = StormwingPowers.StormCore;
        internal string[] Hits = { "fx_lightningweapon_hit", "sfx_arrow_hit", "vfx_arrowhit" };
        internal LegendFeathers(string source = "fallenvalkyrie_feather_projectile", int count = 5,
            float spread = 30f, float speed = 34f, float range = 36f,
            float lightning = 0.12f, float pierce = 0.06f, float push = 20f)
        {
            Source = source; Count = Mathf.Max(1, count); Spread = spread; Speed = speed;
            Range = range; Lightning = lightning; Pierce = pierce; Push = push;
        }

        /// <summary>
        /// Reuses a prefab already registered under this name, so repeated calls clone only once.
        /// Otherwise it clones Source, which must carry a Projectile. It logs and returns false
        /// when Source is missing, and returns false silently when cloning fails.
        /// </summary>
        internal bool Setup(Legend legend)
        {
            string prefab = legend.Prefab + Tail;
            GameObject own = PrefabManager.Instance.GetPrefab(prefab);
            if (own == null)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(Source);
                if (source == null || source.GetComponent<Projectile>() == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + Source + " to make "
                        + legend.Prefab + "'s parry shots from, so a perfect parry looses none. Everything else is unaffected.");
                    return false;
                }
                own = PrefabManager.Instance.CreateClonedPrefab(prefab, source);
                if (own == null) { return false; }
                Projectile mine = own.GetComponent<Projectile>();
                // Clears the source's baked damage; the damage comes from the Bite that Loose
                // hands to StormwingPowers.Shoot.
                mine.m_damage = default;
                mine.m_aoe = 0f;
                mine.m_gravity = 1.2f;
                mine.m_drag = 0f;
                // Max(Speed, 1) keeps a speed under 1 from inflating the lifetime or dividing by
                // zero; the extra 0.3 s lets a shot finish its Range.
                mine.m_ttl = Range / Mathf.Max(Speed, 1f) + 0.3f;
                mine.m_hitOwner = false; mine.m_hitFriendly = false; mine.m_noDamageFriendly = true;
                mine.m_dodgeable = true; mine.m_blockable = true;
                mine.m_attackForce = Push;
                // Clears the source's status effect, spawn-on-hit objects and item respawn, so the
                // clone only flies and hits.
                mine.m_statusEffect = "";
                mine.m_spawnOnHit = null; mine.m_randomSpawnOnHit = new List<GameObject>();
                mine.m_respawnItemOnHit = false; mine.m_spawnItem = null;
                mine.m_canHitWater = false;
                mine.m_hitEffects = StormwingPowers.Effects(Hits);
                // The light goes through FxCalm.Calm before its type, colour, range and intensity
                // are set here.
                Light glow = FxCalm.Calm(own.AddComponent<Light>());
                glow.type = LightType.Point;
                glow.color = StormwingPowers.Lamp(Skin);
                glow.range = 2.4f; glow.intensity = 1.8f;
                glow.shadows = LightShadows.None;
                StormwingPowers.Tint(own, Skin, Core);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(own, false));
            }
            Made = own;
            return true;
        }

        /// <summary>
        /// Builds the first damage type with JarlPowers.Of, then adds the second. Each part is
        /// rounded on its own, so small might can round a part to 0.
        /// </summary>
        internal HitData.DamageTypes Bite(ItemDrop.ItemData item)
        {
            float strength = StormwingPowers.Might(item);
            HitData.DamageTypes bite = JarlPowers.Of(Element, Mathf.Round(strength * Lightning));
            bite.Add(JarlPowers.Of(Second, Mathf.Round(strength * Pierce)));
            return bite;
        }

        internal void Loose(Player player, ItemDrop.ItemData item, Character attacker)
        {
            if (Made == null || player == null || item == null) { return; }
            Vector3 eye = StormwingPowers.EyeOf(player);
            // Aims at the attacker's centre when one is given. Otherwise it aims at a point Range
            // ahead along the player's facing.
            Vector3 at = (attacker != null ? attacker.GetCenterPoint() : eye + player.transform.forward * Range) - eye;
            // A vector shorter than 0.1 m (squared length 0.01) cannot be normalised reliably, so
            // it falls back to the player's facing.
            if (at.sqrMagnitude < 0.01f) { at = player.transform.forward; }
            at.Normalize();
            HitData.DamageTypes bite = Bite(item);
            // Bite is computed once for the whole volley. With the defaults, 5 shots over 30
            // degrees get yaw angles of -15, -7.5, 0, 7.5 and 15.
            for (int i = 0; i < Count; i++)
            {
                // Shots spaced evenly across the spread, each tilted a little at random so two volleys differ.
                float angle = Count == 1 ? 0f : Mathf.Lerp(-Spread * 0.5f, Spread * 0.5f, (float)i / (Count - 1));
                Vector3 heading = Quaternion.AngleAxis(angle, Vector3.up) * at;
                // Rotating about the axis square to both heading and up tilts the shot up or down
                // by at most 3 degrees.
                heading = Quaternion.AngleAxis(UnityEngine.Random.Range(-3f, 3f), Vector3.Cross(heading, Vector3.up)) * heading;
                StormwingPowers.Shoot(Made, player, item, eye, heading, Speed, bite, Push);
            }
        }

        /// <summary>
        /// Fills the tooltip with the shot count and one shot's rounded total damage.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            HitData.DamageTypes bite = Bite(item);
            return Loc.T(LegendCharge.Key(legend, "_power_parry_feathers", "legend_power_parry_feathers"),
                Count, Mathf.RoundToInt(bite.GetTotalDamage()));
        }
    }

    /// <summary>
    /// The Eye of the Storm: a stream of bolts cloned from the game's beam projectile, fired from the
    /// player's eye along the aim with a small random wobble, dealing fire and lightning scaled by might.
    /// </summary>
    internal sealed class LegendEyeBeam
    {
        internal const string Name = "eye_beam";
        internal const string Tail = "_EyeBeam";
        /// <summary>
        /// Multiplies the source projectile's own lifetime in Setup, so bolts fly 1.6 times as long
        /// as the source's.
        /// </summary>
        private const float Reach = 1.6f;
        internal readonly string Source;
        internal readonly int Bolts;
        /// <summary>
        /// Seconds between bolts, clamped to at least 0.02. The defaults of 20 bolts at 0.1 s make
        /// a 2-second stream.
        /// </summary>
        internal readonly float Gap;
        internal readonly float Speed;
        internal readonly float Spread;
        internal readonly float Fire;
        internal readonly float Lightning;
        internal readonly float Push;
        /// <summary>
        /// Only when true does Setup recolour the clone; otherwise it keeps the source's look.
        /// </summary>
        internal readonly bool Storm;
        internal GameObject Made;
        internal LegendEyeBeam(string source = "aspect_projectile_beam", int bolts = 20, float gap = 0.1f,
            float speed = 40f, float spread = 1f, float fire = 0.1f, float lightning = 0.1f,
            float push = 10f, bool storm = true)
        {
            Source = source; Bolts = Mathf.Max(1, bolts); Gap = Mathf.Max(0.02f, gap); Speed = speed;
            Spread = spread; Fire = fire; Lightning = lightning; Push = push; Storm = storm;
        }

        /// <summary>
        /// Same reuse-or-clone flow as the feather volley. Here gravity is zeroed so bolts fly
        /// straight.
        /// </summary>
        internal bool Setup(Legend legend)
        {
            string prefab = legend.Prefab + Tail;
            GameObject own = PrefabManager.Instance.GetPrefab(prefab);
            if (own == null)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(Source);
                if (source == null || source.GetComponent<Projectile>() == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + Source + " to make "
                        + legend.Prefab + "'s Eye of the Storm from, so the eye stays shut. Everything else is unaffected.");
                    return false;
                }
                own = PrefabManager.Instance.CreateClonedPrefab(prefab, source);
                if (own == null) { return false; }
                Projectile mine = own.GetComponent<Projectile>();
                mine.m_damage = default;
                mine.m_aoe = 0f;
                mine.m_gravity = 0f;
                mine.m_drag = 0f;
                mine.m_hitOwner = false; mine.m_hitFriendly = false; mine.m_noDamageFriendly = true;
                mine.m_dodgeable = true; mine.m_blockable = true;
                mine.m_attackForce = Push;
                mine.m_statusEffect = "";
                mine.m_spawnOnHit = null; mine.m_randomSpawnOnHit = new List<GameObject>();
                mine.m_respawnItemOnHit = false; mine.m_spawnItem = null;
                // Scales the lifetime the clone inherited rather than setting a fixed value.
                mine.m_ttl = mine.m_ttl * Reach;
                if (Storm)
                {
                    StormwingPowers.Tint(own, new Color(0.7f, 0.86f, 1f, 1f), new Color(1.3f, 2.2f, 3.6f, 1f),
                        StormwingPowers.Lamp(StormwingPowers.StormSkin));
                }
                PrefabManager.Instance.AddPrefab(new CustomPrefab(own, false));
            }
            Made = own;
            return true;
        }

        /// <summary>
        /// With might 150, each bolt carries 15 fire and 15 lightning (150 × 0.1, rounded).
        /// </summary>
        internal HitData.DamageTypes Bite(ItemDrop.ItemData item)
        {
            float strength = StormwingPowers.Might(item);
            return new HitData.DamageTypes
            {
                m_fire = Mathf.Round(strength * Fire),
                m_lightning = Mathf.Round(strength * Lightning)
            };
        }

        internal void Open(Player player, ItemDrop.ItemData item)
        {
            if (Made == null || player == null || item == null) { return; }
            // StormwingPowers.Run takes the stream coroutine, so bolts go out one per Gap instead
            // of all in one frame.
            StormwingPowers.Run(Stream(player, item));
        }

        /// <summary>
        /// Damage is fixed once at the start, and the beam sound plays once at the eye. Each bolt
        /// then re-reads the eye position and aim, so the stream follows the player as they turn.
        /// </summary>
        private IEnumerator Stream(Player player, ItemDrop.ItemData item)
        {
            HitData.DamageTypes bite = Bite(item);
            LegendSound.Tune(StormwingPowers.Effects(new[] { "sfx_goblinking_beam" })
                .Create(StormwingPowers.EyeOf(player), player.transform.rotation, null, 1f, -1, default(ZDOID)));
            for (int i = 0; i < Bolts; i++)
            {
                // Stops the stream early if the player is gone or dead; bolts already fired keep
                // flying.
                if (player == null || player.IsDead()) { yield break; }
                Vector3 eye = StormwingPowers.EyeOf(player);
                Vector3 aim = player.GetAimDir(eye);
                if (aim.sqrMagnitude < 0.01f) { aim = player.transform.forward; }
                // A random offset of up to Spread degrees: y pitches and x yaws the heading in the
                // aim's own frame.
                Vector2 wobble = UnityEngine.Random.insideUnitCircle * Spread;
                Vector3 heading = Quaternion.LookRotation(aim.normalized) * Quaternion.Euler(wobble.y, wobble.x, 0f) * Vector3.forward;
                StormwingPowers.Shoot(Made, player, item, eye, heading, Speed, bite, Push);
                yield return new WaitForSeconds(Gap);
            }
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            HitData.DamageTypes bite = Bite(item);
            // Duration text is Bolts × Gap with at most one decimal and an invariant-culture
            // point, e.g. 20 × 0.1 gives "2".
            return Loc.T(LegendCharge.Key(legend, "_power_eye_beam", "legend_power_eye_beam"),
                Bolts, (Bolts * Gap).ToString("0.#", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(bite.m_fire), Mathf.RoundToInt(bite.m_lightning));
        }
    }

    /// <summary>
    /// The thunderclap: a burst round the player, cloned from the game's stomp effect, dealing
    /// lightning of <c>Share × might</c> to enemies within <c>Radius</c>.
    /// </summary>
    internal sealed class LegendThunderclap
    {
        internal const string Name = "thunderclap";
        internal const string Tail = "_Clap";
        internal readonly string Source;
        internal readonly float Share;
        internal readonly float Radius;
        internal readonly float Push;
        internal GameObject Made;
        /// <summary>
        /// Passed to LegendFx.Big as its first value; the second value is Look raised to at least
        /// 1.
        /// </summary>
        internal float Look = 0.45f;
        internal float BurstBrightness = 1f;
        internal float BurstScale = 1f;
        internal int Stage = 5;
        internal HitData.DamageType Element = HitData.DamageType.Lightning;
        internal string[] Hits = { "fx_lightningweapon_hit", "vfx_HitSparks" };
        /// <summary>
        /// Left clear (alpha 0), Setup skips recolouring; give Skin some alpha to tint the clone.
        /// </summary>
        internal Color Skin = Color.clear, Core = Color.clear;
        internal LegendThunderclap(string source = "fx_eikthyr_stomp", float share = 0.8f, float radius = 8f, float push = 160f)
        {
            Source = source; Share = share; Radius = radius; Push = push;
        }

        /// <summary>
        /// Unlike the projectile powers, the source needs no component. An Aoe is taken from the
        /// clone or added, then reset so none of the source's damage or status carries over.
        /// </summary>
        internal bool Setup(Legend legend)
        {
            string prefab = legend.Prefab + Tail;
            GameObject own = PrefabManager.Instance.GetPrefab(prefab);
            if (own == null)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(Source);
                if (source == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + Source + " to make "
                        + legend.Prefab + "'s thunderclap from, so a full bar only empties. Everything else is unaffected.");
                    return false;
                }
                own = PrefabManager.Instance.CreateClonedPrefab(prefab, source);
                if (own == null) { return false; }
                Aoe area = own.GetComponent<Aoe>() ?? own.AddComponent<Aoe>();
                area.m_name = prefab;
                area.m_useAttackSettings = false;
                area.m_damage = default;
                area.m_damagePerLevel = default;
                area.m_radius = Radius;
                // The area lasts 3 seconds and strikes enemy characters only, never the owner,
                // props or terrain.
                area.m_ttl = 3f;
                area.m_hitInterval = 0f;
                area.m_hitOwner = false; area.m_hitSame = false; area.m_hitFriendly = false; area.m_hitEnemy = true;
                area.m_hitCharacters = true; area.m_hitProps = false; area.m_hitTerrain = false;
                area.m_useTriggers = false;
                area.m_attackForce = Push;
                area.m_dodgeable = true; area.m_blockable = true;
                area.m_canRaiseSkill = false;
                area.m_statusEffect = "";
                // Hit effects are built by FxBurst.Quiet from Hits at BurstBrightness.
                area.m_hitEffects = FxBurst.Quiet(Hits, BurstBrightness);
                if (Skin.a > 0f) { StormwingPowers.Tint(own, Skin, Core); }
                PrefabManager.Instance.AddPrefab(new CustomPrefab(own, false));
            }
            Made = own;
            return true;
        }

        /// <summary>
        /// With might 100, the clap deals 80 (100 × 0.8), rounded to a whole number.
        /// </summary>
        internal float Bite(ItemDrop.ItemData item)
        {
            return Mathf.Round(StormwingPowers.Might(item) * Share);
        }

        internal void Strike(Player player, ItemDrop.ItemData item)
        {
            if (Made == null || player == null || item == null) { return; }
            // Wraps the single value in Element, lightning unless changed.
            HitData.DamageTypes bite = JarlPowers.Of(Element, Bite(item));
            // Centred on the player's feet. It passes -1 where the nova passes its Life, and
            // FxBurst.Calm then gets the radius, brightness and scale.
            FxBurst.Calm(StormwingPowers.Area(Made, player, item, player.transform.position, bite, -1f,
                LegendFx.Big(Look, Mathf.Max(Look, 1f))), Radius, BurstBrightness, BurstScale);
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            return Loc.T(LegendCharge.Key(legend, "_power_thunderclap", "legend_power_thunderclap"),
                Mathf.RoundToInt(Bite(item)), Mathf.RoundToInt(Radius));
        }
    }

    /// <summary>
    /// The Storm Nova: a ring cloned from the game's nova area, held for <c>Life</c> seconds out to
    /// <c>Radius</c>, striking enemies every <c>Every</c> seconds for <c>Share × might</c>.
    /// </summary>
    internal sealed class LegendStormNova
    {
        internal const string Name = "storm_nova";
        internal const string Tail = "_Nova";
        internal readonly string Source;
        internal readonly float Share;
        internal readonly float Life;
        internal readonly float Radius;
        internal readonly float Every;
        internal GameObject Made;
        /// <summary>
        /// Element defaults to fire; Drop puts all of Bite into this one type.
        /// </summary>
        internal HitData.DamageType Element = HitData.DamageType.Fire;
        internal Color Skin = Color.clear, Core = Color.clear;
        internal LegendStormNova(string source = "aoe_nova", float share = 0.25f, float life = 7f, float radius = 10f, float every = 1f)
        {
            Source = source; Share = share; Life = life; Radius = radius; Every = every;
        }

        internal bool Setup(Legend legend)
        {
            string prefab = legend.Prefab + Tail;
            GameObject own = PrefabManager.Instance.GetPrefab(prefab);
            if (own == null)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(Source);
                if (source == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + Source + " to make "
                        + legend.Prefab + "'s Storm Nova from, so the thunderclap leaves no ring. Everything else is unaffected.");
                    return false;
                }
                own = PrefabManager.Instance.CreateClonedPrefab(prefab, source);
                if (own == null) { return false; }
                Aoe area = own.GetComponent<Aoe>() ?? own.AddComponent<Aoe>();
                TimedDestruction timer = own.GetComponent<TimedDestruction>();
                // A source timer shorter than Life is stretched to Life + 1, e.g. 8 s for the
                // default 7, so the object outlives its area.
                if (timer != null && timer.m_timeout < Life) { timer.m_timeout = Life + 1f; }
                area.m_name = prefab;
                area.m_useAttackSettings = false;
                area.m_damage = default;
                area.m_damagePerLevel = default;
                area.m_radius = Radius;
                // The area lasts Life seconds and strikes every Every seconds; with the defaults,
                // once a second over seven seconds.
                area.m_ttl = Life;
                area.m_ttlMax = 0f;
                area.m_hitInterval = Every;
                area.m_hitOwner = false; area.m_hitSame = false; area.m_hitFriendly = false; area.m_hitEnemy = true;
                area.m_hitCharacters = true; area.m_hitProps = false; area.m_hitTerrain = false;
                area.m_useTriggers = false;
                area.m_canRaiseSkill = false;
                area.m_statusEffect = "";
                // Boss and player status effects are cleared too, so only the damage lands.
                area.m_statusEffectIfBoss = "";
                area.m_statusEffectIfPlayer = "";
                if (Skin.a > 0f) { StormwingPowers.Tint(own, Skin, Core); }
                PrefabManager.Instance.AddPrefab(new CustomPrefab(own, false));
            }
            Made = own;
            return true;
        }

        /// <summary>
        /// With might 100, each pulse deals 25 (100 × 0.25).
        /// </summary>
        internal float Bite(ItemDrop.ItemData item)
        {
            return Mathf.Round(StormwingPowers.Might(item) * Share);
        }

        internal void Drop(Player player, ItemDrop.ItemData item)
        {
            if (Made == null || player == null || item == null) { return; }
            HitData.DamageTypes bite = JarlPowers.Of(Element, Bite(item));
            // Placed at the player's position with Life as its duration and unit brightness and
            // scale.
            FxBurst.Calm(StormwingPowers.Area(Made, player, item, player.transform.position, bite, Life, 1f), Radius, 1f, 1f);
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            return Loc.T(LegendCharge.Key(legend, "_power_storm_nova", "legend_power_storm_nova"),
                Mathf.RoundToInt(Bite(item)), Mathf.RoundToInt(Life), Mathf.RoundToInt(Radius));
        }
    }

    /// <summary>
    /// A shield bubble whose absorb total is the skill level it is raised with.
    /// </summary>
    internal sealed class LegendAegisBubble : SE_Shield
    {
        /// <summary>
        /// A field reference to the base class's private absorb total; SetLevel checks it for null.
        /// </summary>
        private static readonly AccessTools.FieldRef<SE_Shield, float> Total = SafeAccess.FieldRef<SE_Shield, float>("m_totalAbsorbDamage");

        /// <summary>
        /// Lets the base class set its own total first, then overwrites it with skillLevel when
        /// that is positive. Wrap passes the Aegis absorb value in the skill-level position, so the
        /// bubble soaks exactly that amount.
        /// </summary>
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (Total != null && skillLevel > 0f) { Total(this) = skillLevel; }
        }
    }

    /// <summary>
    /// The Aegis of the Pack: on a cooldown, wraps the player, other players and tamed creatures near
    /// them in a shield bubble of <c>Share × might + blocking skill × PerSkill</c>, borrowing the look of
    /// the game's staff shield.
    /// </summary>
    internal sealed class LegendAegis
    {
        internal const string Name = "pack_aegis";
        internal const string Tail = "_Aegis";
        internal readonly string Source;
        internal readonly string Status;
        internal readonly float Share;
        internal readonly float PerSkill;
        internal readonly float Cooldown;
        internal readonly float Life;
        /// <summary>
        /// A status effect rather than a prefab; null until Setup registers it.
        /// </summary>
        internal StatusEffect Made;
        /// <summary>
        /// Time.time at which the next raise is allowed; it starts at 0, so the first raise is
        /// ready at once.
        /// </summary>
        internal float ReadyAt;
        /// <summary>
        /// Fallbacks, replaced by the source area's radius and lifetime when Setup finds it.
        /// </summary>
        internal float Radius = 5f;
        internal float Linger = 3f;
        internal LegendAegis(string source = "staff_shield_aoe", string status = "Staff_shield", float share = 1.5f,
            float perSkill = 2f, float cooldown = 30f, float life = 20f)
        {
            Source = source; Status = status; Share = share; PerSkill = perSkill; Cooldown = cooldown; Life = life;
        }

        /// <summary>
        /// Reads Radius and Linger from the source on every call, even when the bubble already
        /// exists. It builds the bubble only once, with its built-in absorb values zeroed so
        /// SetLevel's total is the only one that counts. It fails only if Jotunn rejects the status
        /// effect.
        /// </summary>
        internal bool Setup(Legend legend)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(Source);
            Aoe area = source != null ? source.GetComponent<Aoe>() : null;
            if (area != null)
            {
                Radius = area.m_radius;
                Linger = area.m_ttl;
            }
            string name = legend.Prefab + Tail;
            if (Made != null) { return true; }
            LegendAegisBubble bubble = ScriptableObject.CreateInstance<LegendAegisBubble>();
            bubble.name = name;
            bubble.m_name = Loc.Token("legend_" + legend.Id + "_aegis_name");
            bubble.m_tooltip = Loc.Token("legend_" + legend.Id + "_aegis_tooltip");
            bubble.m_ttl = Life;
            bubble.m_ttlPerItemLevel = 0;
            bubble.m_absorbDamage = 0f;
            bubble.m_absorbDamageWorldLevel = 0f;
            bubble.m_absorbDamagePerSkillLevel = 0f;
            bubble.m_levelUpSkillOnBreak = Skills.SkillType.None;
            // The staff shield may not be loaded yet; Raise then dresses the bubble on first use.
            SE_Shield look = PrefabManager.Cache.GetPrefab<StatusEffect>(Status) as SE_Shield;
            Dress(bubble, look);
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(bubble, false)))
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + name + " could not be added, so the thunderclap wraps no one. Everything else is unaffected.");
                return false;
            }
            Made = bubble;
            if (look == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game's " + Status + " was not found yet, so the Aegis borrows its look when first raised.");
            }
            return true;
        }

        private static void Dress(SE_Shield bubble, SE_Shield look)
        {
            if (bubble == null || look == null) { return; }
            // Uses an icon variant for this bubble's name when one exists, else the staff shield's
            // own icon.
            bubble.m_icon = IconVariants.For(bubble.name, look.m_icon) ?? look.m_icon;
            bubble.m_startEffects = look.m_startEffects;
            bubble.m_stopEffects = look.m_stopEffects;
            bubble.m_breakEffects = look.m_breakEffects;
            bubble.m_hitEffects = look.m_hitEffects;
            bubble.m_startMessageType = look.m_startMessageType;
            bubble.m_stopMessageType = look.m_stopMessageType;
        }

        /// <summary>
        /// Might times Share plus blocking skill times PerSkill, rounded. With might 100 and
        /// blocking 40, that is 150 + 80 = 230. A null player counts as skill 0.
        /// </summary>
        internal float Absorb(Player player, ItemDrop.ItemData item)
        {
            float skill = player != null ? player.GetSkillLevel(Skills.SkillType.Blocking) : 0f;
            return Mathf.Round(StormwingPowers.Might(item) * Share + skill * PerSkill);
        }

        internal bool Ready { get { return Time.time >= ReadyAt; } }

        /// <summary>
        /// Returns false while cooling down. A missing icon means the look was never borrowed, so
        /// it retries through ObjectDB by the status name's stable hash. The cooldown starts here
        /// and the absorb is fixed now, before wrapping begins.
        /// </summary>
        internal bool Raise(Player player, ItemDrop.ItemData item)
        {
            if (Made == null || player == null || item == null || !Ready) { return false; }
            if (Made.m_icon == null && ObjectDB.instance != null)
            {
                Dress(Made as SE_Shield, ObjectDB.instance.GetStatusEffect(Status.GetStableHashCode()) as SE_Shield);
            }
            ReadyAt = Time.time + Cooldown;
            StormwingPowers.Run(Wrap(player, Absorb(player, item)));
            return true;
        }

        /// <summary>
        /// Scans every half second until Linger has passed, about seven scans for the default 3 s.
        /// It ends early if the player dies or is gone. The done set wraps each character at most
        /// once, and only the player, other players and tamed creatures qualify.
        /// </summary>
        private IEnumerator Wrap(Player player, float absorb)
        {
            int hash = Made.NameHash();
            HashSet<Character> done = new HashSet<Character>();
            List<Character> near = new List<Character>();
            float until = Time.time + Linger;
            while (player != null && !player.IsDead())
            {
                near.Clear();
                Character.GetCharactersInRange(player.transform.position, Radius, near);
                foreach (Character other in near)
                {
                    if (other == null || other.IsDead() || done.Contains(other)) { continue; }
                    if (other != player && !other.IsPlayer() && !other.IsTamed()) { continue; }
                    SEMan effects = other.GetSEMan();
                    if (effects != null)
                    {
                        // Resets the bubble's time if one is already running, and passes the
                        // absorb value through SetLevel.
                        effects.AddStatusEffect(hash, true, 1, absorb, -1);
                        // A character is marked done only once its status manager has taken the
                        // bubble, so one without a manager is retried on the next scan.
                        done.Add(other);
                    }
                }
                if (Time.time >= until) { break; }
                yield return new WaitForSeconds(0.5f);
            }
            Plugin.Detail("Supporter legendaries: the Aegis of the Pack wrapped " + done.Count + " in a bubble of "
                + Mathf.RoundToInt(absorb) + ".");
        }

        /// <summary>
        /// Shows the radius, the absorb this player would get now, and the cooldown, all rounded.
        /// </summary>
        internal string Describe(Player player, ItemDrop.ItemData item, Legend legend)
        {
            return Loc.T(LegendCharge.Key(legend, "_power_pack_aegis", "legend_power_pack_aegis"),
                Mathf.RoundToInt(Radius), Mathf.RoundToInt(Absorb(player, item)), Mathf.RoundToInt(Cooldown));
        }
    }
}
