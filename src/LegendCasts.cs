// The plug-in's own class LegendCasts, written from its users: the cast engine of the supporter legendaries.
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CysaRa.Api;

namespace CysaRa.Content
{
    /// <summary>
    /// Fires a legendary's casts when their trigger comes: a swing, a secondary attack, a block or
    /// a parry, every nth swing, a hit, a kill, a full bar, and the worn triggers. Each cast keeps its
    /// own count and cooldown, aims where its aim says, and deals its share of the striking weapon's
    /// might as its element.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendCasts
    {
        /// <summary>What fired the last block casts, for the log and the pilots.</summary>
        internal static string LastBlockBy = "";

        /// <summary>A parry counts within the first quarter second of a raised block.</summary>
        private const float ParryWindow = 0.25f;

        /// <summary>How far an aimed cast looks when it has no range of its own.</summary>
        private const float Reach = 30f;

        /// <summary>The legendaries allowed to cast; until Allow is first called every legend may.</summary>
        private static readonly HashSet<Legend> Allowed = new HashSet<Legend>();
        private static bool _listed;

        // Set while a full bar is passed on to the worn set.
        private static bool _fanning;

        // The add-on's cast being loosed, whose mark goes on what it puts into the world; null for a legend's own.
        private static CastSpec _marking;

        // How many things the add-on's cast being loosed has marked: its shots made, or its areas.
        private static int _marked;

        private static readonly List<Character> Near = new List<Character>(32);

        // ------------------------------------------------------------ the casting list

        /// <summary>
        /// Takes the casting list: every gear slot, the tier legends and the listed definitions.
        /// Casts of a legend outside it are not fired.
        /// </summary>
        internal static void Allow(List<Legend> legends)
        {
            Allowed.Clear();
            _listed = true;
            if (legends == null)
            {
                return;
            }

            foreach (Legend legend in legends)
            {
                if (legend != null)
                {
                    Allowed.Add(legend);
                }
            }

            // The mod's own casts of the Mánabogi are added once the list is known.
            BranetraManabogi.Dress(legends);
        }

        /// <summary>Does the legend have any cast on this trigger.</summary>
        internal static bool Has(Legend legend, string trigger)
        {
            if (legend == null || string.IsNullOrEmpty(trigger))
            {
                return false;
            }

            foreach (LegendCast cast in legend.Casts)
            {
                if (cast != null && cast.Trigger == trigger)
                {
                    return true;
                }
            }

            return false;
        }

        // ------------------------------------------------------------ firing

        /// <summary>
        /// Fires every cast of the legend on this trigger, for the local living player, when the
        /// legend is on the casting list.
        /// </summary>
        internal static void Fire(Player player, ItemDrop.ItemData item, Legend legend, string trigger,
            Character target = null, Vector3 point = default)
        {
            if (legend != null && (!_listed || Allowed.Contains(legend)))
            {
                FireOwn(player, item, legend, trigger, target, point);
            }

            // A full bar is the worn set's as well: every worn piece but the one that cast answers
            // it. A worn piece's own full bar, fired from the set, does not fan out again.
            if (trigger == "full_bar" && !_fanning && !VaultWorn.Armour(item, legend))
            {
                _fanning = true;
                try
                {
                    VaultWorn.Fire(player, trigger, target, point, item);
                }
                finally
                {
                    _fanning = false;
                }
            }
        }

        /// <summary>
        /// Fires the legend's casts on a trigger of its own, past the casting list: counts, chances
        /// and cooldowns are still kept, and the trigger must be woken on the item.
        /// </summary>
        internal static void FireOwn(Player player, ItemDrop.ItemData item, Legend legend, string trigger,
            Character target = null, Vector3 point = default)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead() || legend == null
                || string.IsNullOrEmpty(trigger) || !Has(legend, trigger))
            {
                return;
            }

            if (!LegendWaking.Opens(item, LegendWaking.RoleOfCast(trigger)))
            {
                return;
            }

            // Radius and scale follow the item's growth before anything is cast.
            VaultWorn.Ripen(legend, item);
            float now = Time.time;
            // Copied, since a cast may add casts to the legend (the Mánabogi dresses itself).
            LegendCast[] casts = legend.Casts.ToArray();
            foreach (LegendCast cast in casts)
            {
                if (cast == null || cast.Trigger != trigger)
                {
                    continue;
                }

                // A cast still cooling is passed over without counting.
                if (now < cast.ReadyAt)
                {
                    continue;
                }

                cast.Counter += 1;
                if (cast.Counter % Mathf.Max(1, cast.Every) != 0)
                {
                    continue;
                }

                if (cast.Chance < 1f && UnityEngine.Random.value > cast.Chance)
                {
                    continue;
                }

                cast.ReadyAt = cast.Cooldown > 0f ? now + cast.Cooldown : 0f;
                try
                {
                    if (cast.Delay > 0f)
                    {
                        player.StartCoroutine(Later(cast.Delay, player, item, legend, cast, target, point));
                    }
                    else
                    {
                        Cast(player, item, legend, cast, target, point);
                    }
                }
                catch (Exception error)
                {
                    LegendKit.Warn("a " + trigger + " cast of " + legend.Id + " stumbled", error);
                }
            }

            BranetraManabogi.Fired(player, item, legend, trigger);
        }

        private static IEnumerator Later(float delay, Player player, ItemDrop.ItemData item, Legend legend,
            LegendCast cast, Character target, Vector3 point)
        {
            yield return new WaitForSeconds(delay);
            if (player == null || player.IsDead() || player != Player.m_localPlayer)
            {
                yield break;
            }

            // A target that died while the cast waited leaves its point behind.
            if (target != null && target.IsDead())
            {
                point = target.GetCenterPoint();
                target = null;
            }

            try
            {
                Cast(player, item, legend, cast, target, point);
            }
            catch (Exception error)
            {
                LegendKit.Warn("a delayed cast of " + (legend != null ? legend.Id : "a legend") + " stumbled", error);
            }
        }

        /// <summary>One cast landing: what it produces, where, and how hard.</summary>
        private static void Cast(Player player, ItemDrop.ItemData item, Legend legend, LegendCast cast,
            Character target, Vector3 point)
        {
            if (player == null || cast == null)
            {
                return;
            }

            // Anything but a plain cast is a gift or a status, which the worn armour knows.
            if (!string.IsNullOrEmpty(cast.Action) && cast.Action != "cast")
            {
                VaultWorn.Act(player, item, legend, cast, target, point);
                return;
            }

            ItemDrop.ItemData striker = Striker(player, item);
            HitData.DamageTypes bite = Bite(player, striker, legend, cast);
            float scale = PowerApi.PartScale(player, item, PowerApi.PartCast)
                * PowerApi.PartScale(player, item, PartOf(cast.Trigger));
            if (cast.Element != "weapon")
            {
                scale *= PowerApi.PartScale(player, item, PowerApi.PartElement);
            }

            bite.Modify(scale);
            Color tone = cast.Tint.a > 0f ? cast.Tint
                : cast.Recolour && legend != null ? SupporterLegendaries.ToneOf(legend) : Color.clear;
            Loose(player, striker, cast, bite, tone, target, point, false, Skills.SkillType.None);
        }

        // ------------------------------------------------------------ the shapes of a cast

        /// <summary>
        /// Puts a cast into the world: projectiles flown from the aim, an area laid where it lands,
        /// or a look with its strike. Returns how many foes were reached there and then.
        /// </summary>
        private static int Loose(Player player, ItemDrop.ItemData striker, LegendCast cast, HitData.DamageTypes bite,
            Color tone, Character target, Vector3 point, bool hitPlayers, Skills.SkillType skill)
        {
            GameObject prefab = LegendKit.Prefab(cast.Prefab);
            if (prefab == null || !Usable(cast.Prefab))
            {
                return 0;
            }

            bool shot = prefab.GetComponent<Projectile>() != null;
            bool area = !shot && prefab.GetComponentInChildren<Aoe>(true) != null;
            int count = Mathf.Max(1, cast.Count);
            float range = cast.Range > 0f ? cast.Range : Reach;
            Vector3 at = Where(player, cast, target, point, range, out Character foe);
            int hits = 0;

            switch (cast.Aim)
            {
                case "self":
                    if (shot)
                    {
                        // A ring of shots from the caster, lifted a little off the ground.
                        LegendKit.Radial(prefab, player, striker, player.GetCenterPoint(), count, cast.Speed, bite,
                            cast.Push, Life(cast, range), 0.05f, cast.Spread, made => Mark(made.gameObject, player, striker, cast));
                    }
                    else
                    {
                        hits += Lay(prefab, area, player, striker, cast, bite, tone, player.transform.position, hitPlayers, skill);
                    }

                    break;

                case "sky":
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 ground = LegendKit.Ground(Scatter(at, i == 0 ? 0f : Mathf.Max(1f, cast.Radius)));
                        if (shot)
                        {
                            LegendKit.SkyBolt(prefab, player, striker, ground, bite, cast.Push, cast.Height);
                        }
                        else
                        {
                            hits += Lay(prefab, area, player, striker, cast, bite, tone, ground, hitPlayers, skill);
                        }
                    }

                    break;

                default:
                    if (shot)
                    {
                        Transform eye = player.m_eye != null ? player.m_eye : player.transform;
                        Vector3 from = eye.position + eye.forward * cast.Ahead;
                        Vector3 toward = at - from;
                        if (toward.sqrMagnitude < 0.01f)
                        {
                            toward = eye.forward;
                        }

                        for (int i = 0; i < count; i++)
                        {
                            // The shots fan evenly across the spread, the middle one straight at the mark.
                            float turn = count > 1 ? Mathf.Lerp(-cast.Spread * 0.5f, cast.Spread * 0.5f, i / (float)(count - 1)) : 0f;
                            Vector3 dir = Quaternion.AngleAxis(turn, Vector3.up) * toward;
                            Projectile made = LegendKit.Shoot(prefab, player, striker, from, dir, cast.Speed, bite, cast.Push, Life(cast, range));
                            if (made != null)
                            {
                                Dress(made.gameObject, cast, tone);
                                Mark(made.gameObject, player, striker, cast);
                            }
                        }
                    }
                    else if (count > 1 && cast.Spread > 0f)
                    {
                        // A fan of landings at the mark's distance, spread across the angle, with
                        // its rings thrown out from the caster.
                        Vector3 feet = player.transform.position;
                        Vector3 way = at - feet;
                        way.y = 0f;
                        if (way.sqrMagnitude < 0.01f)
                        {
                            way = player.transform.forward;
                        }

                        for (int i = 0; i < count; i++)
                        {
                            float turn = Mathf.Lerp(-cast.Spread * 0.5f, cast.Spread * 0.5f, i / (float)(count - 1));
                            Vector3 spot = LegendKit.Ground(feet + Quaternion.Euler(0f, turn, 0f) * way);
                            hits += Lay(prefab, area, player, striker, cast, bite, tone, spot, hitPlayers, skill);
                        }

                        LegendFlourish.Fan(feet, way, way.magnitude, cast.Spread, tone, count);
                    }
                    else
                    {
                        for (int i = 0; i < count; i++)
                        {
                            Vector3 spot = i == 0 ? at : Scatter(at, Mathf.Max(1f, cast.Radius));
                            hits += Lay(prefab, area, player, striker, cast, bite, tone, spot, hitPlayers, skill);
                        }
                    }

                    break;
            }

            // The landing's looks, scorch and shake, grown with the cast.
            float grown = cast.BaseScale > 0f ? cast.Scale / cast.BaseScale : 1f;
            LegendFlourish.Dress(cast, at, at - player.transform.position, grown, 1f);

            if (cast.Mark > 0f && foe != null && !foe.IsDead())
            {
                Stain(foe, cast, tone, striker);
            }

            return hits;
        }

        /// <summary>An area or a look with its strike, at one point. Returns the foes it reached.</summary>
        private static int Lay(GameObject prefab, bool area, Player player, ItemDrop.ItemData striker, LegendCast cast,
            HitData.DamageTypes bite, Color tone, Vector3 at, bool hitPlayers, Skills.SkillType skill)
        {
            if (area && striker != null)
            {
                // The area deals the damage by its own rules; the foes standing in it are counted.
                LegendKit.Area(prefab, player, striker, at, bite, cast.Radius, cast.Push, made => Mark(made.gameObject, player, striker, cast));
                OdinsTwinBlades.Around(player, at, Mathf.Max(0.5f, cast.Radius), Near);
                return Near.Count;
            }

            GameObject shown = LegendFx.Show(prefab, at, Quaternion.identity, cast.Scale, 4f, FxNear.Push);
            Dress(shown, cast, tone);
            // A look strikes what stands within its radius itself; one without a radius strikes nothing.
            return cast.Radius > 0f ? Strike(player, striker, at, cast.Radius, bite, cast.Push, cast.Stagger, hitPlayers, skill) : 0;
        }

        /// <summary>Hits every foe within a radius of a point. Returns how many were hit.</summary>
        private static int Strike(Player player, ItemDrop.ItemData striker, Vector3 at, float radius,
            HitData.DamageTypes bite, float push, float stagger, bool hitPlayers, Skills.SkillType skill)
        {
            List<Character> struck = new List<Character>();
            if (hitPlayers)
            {
                Character.GetCharactersInRange(at, radius, struck);
                struck.RemoveAll(who => who == null || who.IsDead() || !PowerApi.CanHit(player, who, true));
            }
            else
            {
                OdinsTwinBlades.Around(player, at, radius, Near);
                struck.AddRange(Near);
            }

            foreach (Character who in struck)
            {
                HitData hit = new HitData();
                hit.m_damage = bite;
                hit.m_pushForce = push;
                hit.m_staggerMultiplier = stagger;
                hit.m_point = who.GetCenterPoint();
                Vector3 away = who.transform.position - at;
                away.y = 0f;
                hit.m_dir = away.sqrMagnitude > 0.001f ? away.normalized : player.transform.forward;
                hit.m_skill = skill != Skills.SkillType.None ? skill
                    : striker != null ? striker.m_shared.m_skillType : Skills.SkillType.None;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.SetAttacker(player);
                who.Damage(hit);
            }

            return struck.Count;
        }

        /// <summary>Where a cast lands by its aim, and the foe there when there is one.</summary>
        private static Vector3 Where(Player player, LegendCast cast, Character target, Vector3 point, float range,
            out Character foe)
        {
            foe = target != null && !target.IsDead() ? target : null;
            switch (cast.Aim)
            {
                case "self":
                    return player.transform.position;

                case "target":
                case "attacker":
                    if (foe != null)
                    {
                        return foe.GetCenterPoint();
                    }

                    if (point != Vector3.zero)
                    {
                        return point;
                    }

                    return LegendKit.Aimed(player, range, out foe);

                case "sky":
                    if (foe != null)
                    {
                        return foe.transform.position;
                    }

                    return point != Vector3.zero ? point : LegendKit.Aimed(player, range, out foe);

                default:
                    // Aimed casts go at the foe or the mark the trigger gives, else where the
                    // crosshair points.
                    if (foe != null)
                    {
                        return foe.GetCenterPoint();
                    }

                    if (point != Vector3.zero)
                    {
                        return point;
                    }

                    Transform eye = player.m_eye != null ? player.m_eye : player.transform;
                    return Aimed(player, eye.position, player.GetAimDir(eye.position), range);
            }
        }

        private static Vector3 Scatter(Vector3 at, float radius)
        {
            Vector2 off = UnityEngine.Random.insideUnitCircle * radius;
            return at + new Vector3(off.x, 0f, off.y);
        }

        /// <summary>A projectile lives long enough to fly its range, never under a second.</summary>
        private static float Life(LegendCast cast, float range)
        {
            return Mathf.Max(1f, range / Mathf.Max(1f, cast.Speed) + 0.5f);
        }

        private static void Dress(GameObject made, LegendCast cast, Color tone)
        {
            if (made == null)
            {
                return;
            }

            if (!Mathf.Approximately(cast.Scale, 1f) && made.GetComponent<Projectile>() != null)
            {
                made.transform.localScale *= cast.Scale;
            }

            if (tone.a > 0f)
            {
                LegendKit.Drench(made, tone, 1.6f);
            }
        }

        /// <summary>A stain on the struck foe: destroyed within its time, it bursts where it stood.</summary>
        private static void Stain(Character foe, LegendCast cast, Color tone, ItemDrop.ItemData item)
        {
            LegendStain stain = foe.gameObject.GetComponent<LegendStain>();
            if (stain == null)
            {
                stain = foe.gameObject.AddComponent<LegendStain>();
            }

            stain.Tone = tone.a > 0f ? tone : Color.white;
            stain.Until = Time.time + cast.Mark;
            stain.Wide = Mathf.Max(1f, cast.Radius);
            stain.Worn = item != null && LegendFx.Wearing == item;
            stain.Loud = cast.Shake > 0f;
            stain.Size = cast.Scale;
        }

        // ------------------------------------------------------------ might and element

        /// <summary>The item whose might a cast reads: the weapon itself, or for a shield or armour the weapon in hand.</summary>
        internal static ItemDrop.ItemData Striker(Player player, ItemDrop.ItemData item)
        {
            if (item != null && item.m_shared != null && item.IsWeapon())
            {
                return item;
            }

            ItemDrop.ItemData hand = player != null ? player.GetCurrentWeapon() : null;
            return hand ?? item;
        }

        /// <summary>The power of a weapon as the casts read it: its whole damage under the balance mode's strength.</summary>
        internal static float Might(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return 0f;
            }

            float might = OdinsTwinBlades.Might(item);
            return SupporterLegendaries.Of(item) != null ? might * LegendGrowth.Might(item) : might;
        }

        /// <summary>What a cast deals: its flat figure, or its share of the striker's might rolled by skill, as its element.</summary>
        private static HitData.DamageTypes Bite(Player player, ItemDrop.ItemData striker, Legend legend, LegendCast cast)
        {
            float factor = player != null && striker != null && striker.m_shared != null
                ? player.GetRandomSkillFactor(striker.m_shared.m_skillType) : 1f;
            float amount = cast.Flat > 0f ? cast.Flat : Might(striker) * cast.Damage * factor;
            if (amount <= 0f)
            {
                return new HitData.DamageTypes();
            }

            if (cast.Element == "weapon" || string.IsNullOrEmpty(cast.Element))
            {
                return Mix(striker, amount, legend);
            }

            HitData.DamageType fallback = legend != null ? legend.Element : HitData.DamageType.Lightning;
            return JarlPowers.Of(cast.Element == "legend" ? fallback : LegendDefinitions.Bite(cast.Element, fallback), amount);
        }

        /// <summary>An amount spread over the weapon's own kinds of damage, as the weapon itself deals them.</summary>
        private static HitData.DamageTypes Mix(ItemDrop.ItemData striker, float amount, Legend legend)
        {
            HitData.DamageTypes own = striker != null && striker.m_shared != null ? striker.GetDamage() : new HitData.DamageTypes();
            float whole = own.m_blunt + own.m_slash + own.m_pierce + own.m_fire + own.m_frost + own.m_lightning + own.m_poison + own.m_spirit;
            if (whole <= 0f)
            {
                return JarlPowers.Of(legend != null ? legend.Element : HitData.DamageType.Lightning, amount);
            }

            HitData.DamageTypes mixed = new HitData.DamageTypes();
            float share = amount / whole;
            mixed.m_blunt = own.m_blunt * share;
            mixed.m_slash = own.m_slash * share;
            mixed.m_pierce = own.m_pierce * share;
            mixed.m_fire = own.m_fire * share;
            mixed.m_frost = own.m_frost * share;
            mixed.m_lightning = own.m_lightning * share;
            mixed.m_poison = own.m_poison * share;
            mixed.m_spirit = own.m_spirit * share;
            return mixed;
        }

        /// <summary>The add-on part a trigger's casts belong to, by the waking role it opens at.</summary>
        private static string PartOf(string trigger)
        {
            switch (LegendWaking.RoleOfCast(trigger))
            {
                case LegendWaking.Secondary: return PowerApi.PartSecondary;
                case LegendWaking.Combo: return PowerApi.PartCombo;
                case LegendWaking.Area: return PowerApi.PartArea;
                case LegendWaking.Special: return PowerApi.PartSpecial;
                default: return PowerApi.PartProjectile;
            }
        }

        // ------------------------------------------------------------ an add-on's free cast

        /// <summary>
        /// An add-on's cast for the local player: the spec is made into a cast and loosed with its
        /// own damage, the striker being the weapon in hand.
        /// </summary>
        internal static CastResult Free(Player caster, CastSpec spec, Character target, Vector3 point)
        {
            CastResult result = new CastResult();
            string prefab = !string.IsNullOrEmpty(spec.Prefab) ? spec.Prefab : ApiShapes.Default(spec.Kind, spec.Element);
            if (!Usable(prefab))
            {
                result.Problem = "the prefab " + (prefab ?? "") + " cannot be used by a cast";
                return result;
            }

            if (spec.Aim == CastAim.Target && target == null && point == Vector3.zero)
            {
                result.Problem = "a targeted cast needs a target or a point";
                return result;
            }

            LegendCast cast = new LegendCast
            {
                Trigger = "api",
                Prefab = prefab,
                Element = spec.Element.ToString().ToLowerInvariant(),
                Count = Mathf.Clamp(spec.Count, 1, 24),
                Speed = Mathf.Clamp(spec.Speed, 1f, 200f),
                Spread = Mathf.Clamp(spec.Spread, 0f, 360f),
                Range = Mathf.Clamp(spec.Range, 0f, 200f),
                Radius = Mathf.Clamp(spec.Radius, 0f, 40f),
                Push = Mathf.Clamp(spec.Push, 0f, 1000f),
                Scale = Mathf.Clamp(spec.Scale, 0.05f, 10f),
                Stagger = Mathf.Clamp(spec.Stagger, 0f, 20f),
                Ahead = Mathf.Clamp(spec.Ahead, 0f, 20f),
                Height = Mathf.Clamp(spec.Height, 0f, 80f),
                Delay = spec.Delay,
                Aim = spec.Aim == CastAim.Target ? "target" : spec.Aim == CastAim.Splash ? "self" : "aim",
                Looks = !string.IsNullOrEmpty(spec.Look) ? new[] { spec.Look } : new string[0],
            };
            ItemDrop.ItemData striker = Striker(caster, null);
            HitData.DamageTypes bite = spec.Element == HitData.DamageType.Damage
                ? Mix(striker, spec.Damage, null)
                : JarlPowers.Of(spec.Element, spec.Damage);
            if (spec.Seeking && target == null)
            {
                target = UnderCrosshair(caster, cast.Range > 0f ? cast.Range : Reach, 20f);
            }

            if (cast.Delay > 0f)
            {
                caster.StartCoroutine(FreeLater(caster, striker, cast, bite, target, point, spec));
                result.Fired = true;
                return result;
            }

            _marking = spec;
            _marked = 0;
            try
            {
                result.Hits = Loose(caster, striker, cast, bite, Color.clear, target, point, spec.HitPlayers, spec.Skill);
            }
            finally
            {
                _marking = null;
            }

            Marked(caster, target, spec);
            // A shot cast fired only when a shot was made; an area or a look always stands.
            result.Fired = LegendKit.Prefab(prefab).GetComponent<Projectile>() == null || _marked > 0;
            return result;
        }

        private static IEnumerator FreeLater(Player caster, ItemDrop.ItemData striker, LegendCast cast, HitData.DamageTypes bite,
            Character target, Vector3 point, CastSpec spec)
        {
            yield return new WaitForSeconds(cast.Delay);
            if (caster == null || caster.IsDead() || caster != Player.m_localPlayer)
            {
                yield break;
            }

            _marking = spec;
            try
            {
                Loose(caster, striker, cast, bite, Color.clear, target, point, spec.HitPlayers, spec.Skill);
            }
            finally
            {
                _marking = null;
            }

            Marked(caster, target, spec);
        }

        /// <summary>
        /// The API's mark on a shot or an area an add-on's cast puts into the world: who cast it and how its
        /// hits are dealt, so the API's hooks keep it to the caster's rules. A legend's own cast is not marked.
        /// </summary>
        private static void Mark(GameObject made, Player caster, ItemDrop.ItemData striker, LegendCast cast)
        {
            CastSpec spec = _marking;
            if (made == null || spec == null)
            {
                return;
            }

            _marked++;

            ApiMark mark = made.GetComponent<ApiMark>();
            if (mark == null)
            {
                mark = made.AddComponent<ApiMark>();
            }

            mark.Caster = caster;
            mark.HitPlayers = spec.HitPlayers;
            mark.Skill = spec.Skill != Skills.SkillType.None ? spec.Skill
                : striker != null ? striker.m_shared.m_skillType : Skills.SkillType.None;
            mark.Status = string.IsNullOrEmpty(spec.StatusOnHit) ? 0 : VaultWorn.StatusName(spec.StatusOnHit).GetStableHashCode();
            mark.Stagger = cast.Stagger;
        }

        private static void Marked(Player caster, Character target, CastSpec spec)
        {
            if (string.IsNullOrEmpty(spec.StatusOnHit) || target == null || target.IsDead()
                || !PowerApi.CanHit(caster, target, spec.HitPlayers))
            {
                return;
            }

            string name = VaultWorn.StatusName(spec.StatusOnHit);
            SEMan man = target.GetSEMan();
            if (man != null && !string.IsNullOrEmpty(name))
            {
                man.AddStatusEffect(name.GetStableHashCode(), true);
            }
        }

        // ------------------------------------------------------------ aiming

        /// <summary>
        /// The point an aimed cast lands on along a line: the first solid thing or foe, or with
        /// nothing in reach the ground under the line's end, so an aim raised to the sky still comes
        /// down on the ground.
        /// </summary>
        internal static Vector3 Aimed(Player player, Vector3 eye, Vector3 dir, float range)
        {
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = player != null ? player.transform.forward : Vector3.forward;
            }

            dir.Normalize();
            range = Mathf.Max(1f, range);
            if (Physics.SphereCast(eye, 0.3f, dir, out RaycastHit near, range, OdinsTwinBlades.Mask, QueryTriggerInteraction.Collide))
            {
                Character who = near.collider != null ? near.collider.GetComponentInParent<Character>() : null;
                if (who != null && who != player && !who.IsDead() && LegendPowers.Foe(player, who))
                {
                    return who.GetCenterPoint();
                }
            }

            if (Physics.Raycast(eye, dir, out RaycastHit wall, range, OdinsRavens.Solid, QueryTriggerInteraction.Ignore))
            {
                return wall.point;
            }

            return LegendKit.Ground(eye + dir * range);
        }

        /// <summary>The living foe nearest the crosshair's line, within a range and a cone in degrees, or null.</summary>
        internal static Character UnderCrosshair(Player player, float range, float cone)
        {
            if (player == null)
            {
                return null;
            }

            Transform eye = player.m_eye != null ? player.m_eye : player.transform;
            Vector3 from = eye.position;
            Vector3 look = player.GetAimDir(from);
            if (look.sqrMagnitude < 0.0001f)
            {
                look = eye.forward;
            }

            OdinsTwinBlades.Around(player, from, range, Near);
            Character best = null;
            float bestAngle = cone;
            foreach (Character who in Near)
            {
                Vector3 to = who.GetCenterPoint() - from;
                float angle = Vector3.Angle(look, to);
                if (angle <= bestAngle && to.magnitude <= range)
                {
                    bestAngle = angle;
                    best = who;
                }
            }

            return best;
        }

        // ------------------------------------------------------------ prefabs

        /// <summary>A prefab a cast may put into the world: known to the game or the prefab manager, and no creature, piece or item.</summary>
        internal static bool Usable(string prefab)
        {
            GameObject made = LegendKit.Prefab(prefab);
            return made != null && made.GetComponent<Character>() == null && made.GetComponent<Piece>() == null
                && made.GetComponent<ItemDrop>() == null;
        }

        /// <summary>A prefab that may be shown as a look: usable, and dealing no damage of its own.</summary>
        internal static bool Looks(string prefab)
        {
            GameObject made = LegendKit.Prefab(prefab);
            return made != null && Usable(prefab) && made.GetComponent<Projectile>() == null
                && made.GetComponentInChildren<Aoe>(true) == null;
        }

        // ------------------------------------------------------------ the shield

        /// <summary>The legendary shield a humanoid carries, or null.</summary>
        internal static ItemDrop.ItemData Shield(Humanoid who)
        {
            ItemDrop.ItemData left = who != null ? who.GetLeftItem() : null;
            if (left == null || left.m_shared == null || left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
            {
                return null;
            }

            return SupporterLegendaries.Of(left) != null ? left : null;
        }

        // ------------------------------------------------------------ the triggers the game gives

        /// <summary>A started attack: a primary one is a swing and counts toward every_nth; a secondary one fires the secondary casts.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), new Type[] { typeof(Character), typeof(bool) })]
        private static void Attacked(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            if (!__result || !(__instance is Player player) || player != Player.m_localPlayer)
            {
                return;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            Legend legend = weapon != null ? SupporterLegendaries.Of(weapon) : null;
            if (legend == null || legend.Gear)
            {
                return;
            }

            try
            {
                if (secondaryAttack)
                {
                    Fire(player, weapon, legend, "secondary", null, Vector3.zero);
                    LegendEcho.Fire(player, weapon, legend, "secondary", null, 1f);
                    return;
                }

                Fire(player, weapon, legend, "swing", null, Vector3.zero);
                Fire(player, weapon, legend, "every_nth", null, Vector3.zero);
            }
            catch (Exception error)
            {
                LegendKit.Warn("a legendary's swing casts stumbled", error);
            }
        }

        /// <summary>Notes before a block whether it lands within the parry window.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack), new Type[] { typeof(HitData), typeof(Character) })]
        private static void Bracing(Humanoid __instance, out bool __state)
        {
            __state = false;
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            ItemDrop.ItemData blocker = __instance.GetCurrentBlocker();
            float timer = __instance.m_blockTimer;
            __state = blocker != null && blocker.m_shared.m_timedBlockBonus > 1f && timer != -1f && timer < ParryWindow;
        }

        /// <summary>A block that held fires the block casts, a parry also the parry casts, and fills a block or parry bar.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack), new Type[] { typeof(HitData), typeof(Character) })]
        private static void Blocked(Humanoid __instance, Character attacker, bool __result, bool __state)
        {
            if (!__result || !(__instance is Player player) || player != Player.m_localPlayer || player.IsDead())
            {
                return;
            }

            // The blocker is the shield when one is carried, else the weapon.
            ItemDrop.ItemData item = player.GetCurrentBlocker();
            Legend legend = item != null ? SupporterLegendaries.Of(item) : null;
            ItemDrop.ItemData charged = LegendCharge.Charged(player);
            Legend bar = charged != null ? SupporterLegendaries.Of(charged) : null;
            if (legend == null && bar == null)
            {
                return;
            }

            try
            {
                Vector3 at = attacker != null ? attacker.GetCenterPoint() : Vector3.zero;
                if (legend != null && !legend.Gear)
                {
                    LastBlockBy = __state ? "parry" : "block";
                    Fire(player, item, legend, "block", attacker, at);
                    LegendEcho.Blocked(player, item, legend, attacker);
                    if (__state)
                    {
                        Fire(player, item, legend, "parry", attacker, at);
                    }
                }

                // A bar released by the next block is loosed by this one; otherwise the bar that is
                // charging takes its share, whichever hand carries it.
                if (bar != null && LegendGrowth.FinisherEarned(charged) && LegendCharge.ReleaseOnBlock(player, charged, bar))
                {
                    LastBlockBy = "next block";
                    Fire(player, charged, bar, "full_bar", attacker, at);
                    if (MidgardApi.Active)
                    {
                        PowerApi.RaiseTriggered(player, charged, "full_bar", attacker, at);
                    }
                }
                else
                {
                    LegendCharge.FillOnBlock(player, bar, __state);
                }
            }
            catch (Exception error)
            {
                LegendKit.Warn("a legendary's block casts stumbled", error);
            }
        }
    }
}
