using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Api
{
    /// <summary>What a cast is going to do.</summary>
    public sealed class CastSpec
    {
        public string Id = "";
        public CastKind Kind;
        public CastAim Aim;
        /// <summary>
        /// Plain damage unless an element is chosen.
        /// </summary>
        public HitData.DamageType Element = HitData.DamageType.Damage;
        public float Damage;
        /// <summary>
        /// Defaults to a single projectile or hit.
        /// </summary>
        public int Count = 1;
        public string Prefab;
        public string Look;
        public float Speed = 30f;
        public float Spread;
        public float Range;
        public float Radius;
        public float Push;
        public float Delay;
        public float Scale = 1f;
        public float Stagger = 1f;
        public bool HitPlayers;
        public bool Seeking;
        public string StatusOnHit;
        public float Ahead = 1f;
        public float Height = 18f;
        public Skills.SkillType Skill;
    }

    /// <summary>What came of asking for a cast, down to the count of foes reached.</summary>
    public sealed class CastResult
    {
        public bool Fired;
        public int Hits;
        public string Problem = "";
    }

    /// <summary>
    /// An add-on's line to casts, the legendary items, their waking parts and the
    /// legend bar. Casts refuse any caster who is not the local player before
    /// they do anything.
    /// </summary>
    public static class PowerApi
    {
        public const string PartCast = "cast";
        public const string PartBar = "bar";
        public const string PartProjectile = "projectile";
        public const string PartArea = "area";
        public const string PartSecondary = "secondary";
        public const string PartCombo = "combo";
        public const string PartSpecial = "special";
        public const string PartElement = "element";

        /// <summary>The 0.5 to 1.5 range a part's scale is clamped into on every read.</summary>
        private const float LeastScale = 0.5f;
        /// <summary>
        /// Kept at 1.5 so scales multiply to at most 1.5 even with many add-ons.
        /// </summary>
        private const float MostScale = 1.5f;

        public static bool LegendBarReady => MidgardApi.Active && Content.LegendCharge.Ready;
        public static event Action<string, bool> FinisherLoosed;
        public static event Action<Player, ItemDrop.ItemData, string, Character, Vector3> Triggered;

        /// <summary>Casts for the local player's own character: at a foe, at a point, or around them.</summary>
        public static CastResult Cast(Player caster, CastSpec spec, Character target = null, Vector3 point = default)
        {
            if (!MidgardApi.Active) return new CastResult { Problem = "no add-on is registered" };
            return CastOwn(caster, spec, target, point);
        }

        internal static CastResult CastOwn(Player caster, CastSpec spec, Character target = null, Vector3 point = default)
        {
            var result = new CastResult();
            if (spec == null) { result.Problem = "no cast given"; return result; }
            // Any other player, including a remote copy of the local one, is refused.
            if (caster == null || caster != Player.m_localPlayer) { result.Problem = "only the local player can cast"; return result; }
            if (caster.IsDead()) { result.Problem = "the caster is dead"; return result; }
            if (Content.LegendKit.Busy(caster)) { result.Problem = "a menu is open"; return result; }
            // Zero damage is allowed; negative, NaN and infinite damage are refused before
            // anything is cast.
            if (spec.Damage < 0f || float.IsNaN(spec.Damage) || float.IsInfinity(spec.Damage))
            {
                result.Problem = "the damage is not a plain number of zero or more";
                return result;
            }
            return Content.LegendCasts.Free(caster, spec, target, point);
        }

        /// <summary>
        /// Whether the caster may hit the target: never itself, a player only when
        /// asked for and both have PvP on, and then only in a duel or outside the
        /// caster's party and guild; never a tamed creature or one on the players' side.
        /// </summary>
        public static bool CanHit(Character caster, Character target, bool hitPlayers = true)
        {
            if (target == null || target == caster) return false;
            if (target.IsPlayer())
            {
                var victim = target as Player;
                var attacker = caster as Player;
                if (!hitPlayers || victim == null || attacker == null || !attacker.IsPVPEnabled() || !victim.IsPVPEnabled()) return false;
                long attackerId = attacker.GetPlayerID();
                long victimId = victim.GetPlayerID();
                // The duel is looked up by the other party's id from the local player's side, the
                // attacker's when the local player is the victim.
                if (Content.Parties.InDuelWith(victim == Player.m_localPlayer ? attackerId : victimId)) return true;
                // Outside a duel, sharing either a party or a guild is enough to refuse the hit.
                return !Content.Parties.SameParty(attackerId, victimId) && !Content.Guilds.SameGuild(attackerId, victimId);
            }
            // Tamed creatures and the players' own faction are never hit, whoever casts.
            if (target.IsTamed() || target.m_faction == Character.Faction.Players) return false;
            return Content.LegendPowers.Foe(caster, target);
        }

        /// <summary>The prefab a cast of this kind and element uses when it names none.</summary>
        public static string DefaultPrefab(CastKind kind, HitData.DamageType element) => Content.ApiShapes.Default(kind, element);

        /// <summary>True when the prefab can be used by a cast.</summary>
        public static bool PrefabKnown(string prefab) => Content.ApiShapes.Known(prefab);

        /// <summary>The power of the caster's weapon as the casts read it.</summary>
        public static float WeaponMight(ItemDrop.ItemData item) => Content.LegendCasts.Might(item);

        /// <summary>
        /// The Jarl legendary an item is, by its catalog id, or empty when it is none.
        /// </summary>
        public static string LegendId(ItemDrop.ItemData item) => Content.SupporterLegendaries.Of(item)?.Id ?? "";

        /// <summary>True when the item is a Jarl legendary, in any form.</summary>
        public static bool IsJarl(ItemDrop.ItemData item) => Content.SupporterLegendaries.Of(item) != null;

        /// <summary>The element an item's finishers strike with, or plain damage when it is none.</summary>
        public static HitData.DamageType LegendElement(ItemDrop.ItemData item)
            => Content.SupporterLegendaries.Of(item)?.Element ?? HitData.DamageType.Damage;

        /// <summary>
        /// The power classes a legendary grants, so an add-on can show them. Empty for anything
        /// that is not a Jarl legendary.
        /// </summary>
        public static IReadOnlyList<string> PowerClasses(ItemDrop.ItemData item)
        {
            var legend = Content.SupporterLegendaries.Of(item);
            // The shared empty array is returned rather than a new list, so callers must not cast
            // it and change it.
            return legend == null || legend.Classes.Count == 0 ? NoClasses : new List<string>(legend.Classes.Keys);
        }

        private static readonly string[] NoClasses = new string[0];

        /// <summary>
        /// Whether one of a legendary's waking parts is open. True for any part
        /// that is not a waking part.
        /// </summary>
        public static bool Woken(ItemDrop.ItemData item, string part)
        {
            switch (part)
            {
                // The waking parts open in the order projectile 1, secondary 2, combo 3, area 4,
                // special 5, not the order the constants are declared in.
                case PartProjectile: return Content.LegendWaking.Opens(item, 1);
                case PartSecondary: return Content.LegendWaking.Opens(item, 2);
                case PartCombo: return Content.LegendWaking.Opens(item, 3);
                case PartArea: return Content.LegendWaking.Opens(item, 4);
                case PartSpecial: return Content.LegendWaking.Opens(item, 5);
                // Cast, bar and element, and any unknown name, are always open.
                default: return true;
            }
        }

        /// <summary>
        /// Earns <paramref name="by"/> points of whichever legendary resource the player's
        /// equipped legendaries use. Does nothing when no add-on is registered.
        /// </summary>
        public static void FillLegendBar(Player player, int by)
        {
            if (MidgardApi.Active) Content.LegendCharge.FillAny(player, by);
        }

        /// <summary>
        /// Sets a registered add-on's calibration of a part's scale; null removes it.
        /// </summary>
        public static void SetPartScale(string guid, Func<Player, ItemDrop.ItemData, string, float> scale)
        {
            // Only a GUID that registered may set a scale, so an unregistered one does nothing.
            if (string.IsNullOrEmpty(guid) || !MidgardApi.Knows(guid)) return;
            if (scale == null) Scales.Remove(guid);
            else Scales[guid] = scale;
            // A new array each time, so PartScale reading the old one during a change is not
            // disturbed.
            _scales = new Func<Player, ItemDrop.ItemData, string, float>[Scales.Count];
            Scales.Values.CopyTo(_scales, 0);
        }

        private static readonly Dictionary<string, Func<Player, ItemDrop.ItemData, string, float>> Scales =
            new Dictionary<string, Func<Player, ItemDrop.ItemData, string, float>>(StringComparer.Ordinal);
        private static Func<Player, ItemDrop.ItemData, string, float>[] _scales = new Func<Player, ItemDrop.ItemData, string, float>[0];

        /// <summary>
        /// The product of every registered calibration on the part, each clamped to
        /// the 0.5 to 1.5 range. None registered is exactly 1, and a callback that
        /// throws is reported once and left out of the product.
        /// </summary>
        internal static float PartScale(Player player, ItemDrop.ItemData item, string part)
        {
            var calls = _scales;
            if (calls.Length == 0) return 1f;
            float scale = 1f;
            foreach (var call in calls)
                try
                {
                    float one = call(player, item, part);
                    // NaN or infinite results are skipped, counting as 1.
                    if (!float.IsNaN(one) && !float.IsInfinity(one))
                        scale *= Mathf.Clamp(one, LeastScale, MostScale);
                }
                catch (Exception ex) { MidgardApi.Tripped("a part scale", ex); }
            // The product is clamped too; for example 1.5 from two add-ons gives 2.25, returned as
            // 1.5.
            return Mathf.Clamp(scale, LeastScale, MostScale);
        }

        /// <summary>Tells every add-on that a trigger fired on an item.</summary>
        internal static void RaiseTriggered(Player player, ItemDrop.ItemData item, string trigger, Character target, Vector3 point)
        {
            var handlers = Triggered;
            if (handlers == null) return;
            foreach (Action<Player, ItemDrop.ItemData, string, Character, Vector3> one in handlers.GetInvocationList())
                try { one(player, item, trigger, target, point); } catch (Exception ex) { MidgardApi.Tripped("the " + trigger + " trigger", ex); }
        }

        internal static void RaiseLoosed(string name, bool done)
        {
            var handlers = FinisherLoosed;
            if (handlers == null) return;
            foreach (Action<string, bool> one in handlers.GetInvocationList())
                try { one(name, done); } catch (Exception ex) { MidgardApi.Tripped("a loosed finisher", ex); }
        }
    }
}
