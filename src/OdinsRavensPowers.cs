/*
 * Sets up three powers for a legendary weapon and keeps the state each one needs between hits.
 * Each RavenClass subclass reads its tuning from a parameter dictionary in Attach, clamps it to a
 * fixed range and returns a state object. Forget, Forge and Describe get that object back as a
 * plain object and only pass the call on when it has the expected type. HuginEye learns, per
 * creature name, which damage the creature stands worst and adds that damage to later hits.
 * MuninRoad records the places the player struck from and later cuts at each of them in a
 * coroutine. RavenDebt banks a share of the damage taken and adds it as pierce to the next hit;
 * Forge and Forget both clear what is learned or banked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // Hugin's Eye: reads the kind of blow a creature is weakest to and
    // adds a share of the hit as that kind.
    internal sealed class HuginsEyeClass : RavenClass
    {
        internal const string Key = "hugins_eye";

        internal override string Name
        {
            get { return Key; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Each reader gets the HuginEye field default as its fallback, so a parameter missing
            // from p keeps that default; Weak is clamped to at least 1 so a weakness never lowers
            // the added damage.
            HuginEye state = new HuginEye();
            state.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", state.Share), 0f, 3f);
            state.Weak = Mathf.Clamp(LegendDefinitions.Num(p, "weak", state.Weak), 1f, 4f);
            state.Fall = LegendDefinitions.Str(p, "fall", state.Fall);
            state.Learn = LegendDefinitions.Str(p, "learn", state.Learn);
            state.Hit = LegendDefinitions.Str(p, "hit", state.Hit);

            // Bite gets Blunt as its fallback, so Blunt coming back for any name other than the
            // exact lowercase "blunt" is treated as an unknown name. The problem is reported, but
            // the state is still returned with that Fall in place.
            if (LegendDefinitions.Bite(state.Fall, HitData.DamageType.Blunt) == HitData.DamageType.Blunt
                && state.Fall != "blunt")
            {
                problems.Add("legend " + legend.Id + " hugins_eye does not know the damage " + state.Fall + " to fall back on");
            }
            return state;
        }

        internal override void Forget(Legend legend, object state)
        {
            // A state of another type, or null, is ignored; Forge and Describe below return an
            // empty string in that case.
            HuginEye eye = state as HuginEye;
            if (eye != null)
            {
                eye.Forget();
            }
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state)
        {
            HuginEye eye = state as HuginEye;
            // Forge on the state also clears every learned creature, so a reforged weapon starts
            // knowing nothing.
            return eye == null ? "" : eye.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            HuginEye eye = state as HuginEye;
            return eye == null ? "" : eye.Describe(item);
        }
    }

    // Munin's Road: remembers up to Marks places the player struck from
    // for Life seconds, and later cuts at each of them in turn.
    internal sealed class MuninsRoadClass : RavenClass
    {
        internal const string Key = "munins_road";

        internal override string Name
        {
            get { return Key; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Parameters fall back to the MuninRoad defaults and are clamped; Marks is at least 1
            // and Gap at least 0.02 s, so the walk always waits between cuts.
            MuninRoad state = new MuninRoad();
            state.Marks = Mathf.Clamp(LegendDefinitions.Int(p, "marks", state.Marks), 1, 12);
            state.Life = Mathf.Clamp(LegendDefinitions.Num(p, "life", state.Life), 1f, 60f);
            state.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", state.Share), 0f, 3f);
            state.Radius = Mathf.Clamp(LegendDefinitions.Num(p, "radius", state.Radius), 0.5f, 20f);
            state.Push = Mathf.Clamp(LegendDefinitions.Num(p, "push", state.Push), 0f, 500f);
            state.Gap = Mathf.Clamp(LegendDefinitions.Num(p, "gap", state.Gap), 0.02f, 2f);
            state.Apart = Mathf.Clamp(LegendDefinitions.Num(p, "apart", state.Apart), 0.2f, 10f);
            state.Look = LegendDefinitions.Str(p, "look", state.Look);
            state.Cut = LegendDefinitions.Str(p, "cut", state.Cut);
            return state;
        }

        internal override void Forget(Legend legend, object state)
        {
            MuninRoad road = state as MuninRoad;
            if (road != null)
            {
                road.Forget();
            }
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state)
        {
            MuninRoad road = state as MuninRoad;
            // Clears the remembered road as well as building the text.
            return road == null ? "" : road.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            MuninRoad road = state as MuninRoad;
            return road == null ? "" : road.Describe(item);
        }
    }

    // The ravens' debt: remembers Keep of every wound taken and pays it
    // back on the next landed hit as a single blow of pierce.
    internal sealed class RavensDebtClass : RavenClass
    {
        internal const string Key = "ravens_debt";

        internal override string Name
        {
            get { return Key; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            RavenDebt state = new RavenDebt();
            // Life is clamped to 1–60 s, so a debt always expires within a minute of the last
            // wound that counted.
            state.Keep = Mathf.Clamp(LegendDefinitions.Num(p, "keep", state.Keep), 0f, 3f);
            state.Cap = Mathf.Clamp(LegendDefinitions.Num(p, "cap", state.Cap), 0f, 8f);
            state.Life = Mathf.Clamp(LegendDefinitions.Num(p, "life", state.Life), 1f, 60f);
            state.Floor = Mathf.Clamp(LegendDefinitions.Num(p, "floor", state.Floor), 0f, 200f);
            state.Mark = LegendDefinitions.Str(p, "mark", state.Mark);
            state.Pay = LegendDefinitions.Str(p, "pay", state.Pay);
            return state;
        }

        internal override void Forget(Legend legend, object state)
        {
            RavenDebt debt = state as RavenDebt;
            if (debt != null)
            {
                debt.Forget();
            }
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state)
        {
            RavenDebt debt = state as RavenDebt;
            // Forge zeroes the debt before returning its text.
            return debt == null ? "" : debt.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            RavenDebt debt = state as RavenDebt;
            return debt == null ? "" : debt.Describe(item);
        }
    }

    // What Hugin knows of a thing: the kind of blow it cannot stand,
    // and whether that blow is worth chasing.
    internal sealed class HuginSight
    {
        /// <summary>
        /// The damage type Read picked; it is the Fall type only when every modifier scored zero.
        /// </summary>
        internal HitData.DamageType Kind;
        /// <summary>
        /// True when the best modifier was Weak or VeryWeak (score 4 or 5).
        /// </summary>
        internal bool Soft;
    }

    // Hugin. The first time a real swing meets a kind of thing, it reads
    // which damage that kind stands worst and remembers it. Every later
    // hit adds Share of the weapon's might as that damage, Weak times as
    // much when the thing is weak to it.
    internal sealed class HuginEye
    {
        internal float Share = 0.30f;
        /// <summary>
        /// Extra factor for a soft sight; Give and Describe floor it at 1 again.
        /// </summary>
        internal float Weak = 1.45f;
        /// <summary>
        /// Damage type name parsed by Bite and used when no modifier scores above zero.
        /// </summary>
        internal string Fall = "slash";
        internal string Learn = "vfx_greydwarf_shaman_pray";
        internal string Hit = "fx_bloodweapon_hit";

        // Keyed by the creature's name, capped at 256 kinds.
        private readonly Dictionary<string, HuginSight> _known =
            new Dictionary<string, HuginSight>(StringComparer.Ordinal);

        /// <summary>
        /// Scan order for Read. Read only switches on a strictly higher score, so earlier entries
        /// win ties: a creature Normal to everything gets Fire, and one weak to both Frost and
        /// Slash gets Frost.
        /// </summary>
        private static readonly HitData.DamageType[] Order =
        {
            HitData.DamageType.Fire,
            HitData.DamageType.Frost,
            HitData.DamageType.Lightning,
            HitData.DamageType.Poison,
            HitData.DamageType.Spirit,
            HitData.DamageType.Slash,
            HitData.DamageType.Pierce,
            HitData.DamageType.Blunt
        };

        internal string Forge(Legend legend)
        {
            _known.Clear();
            // The percentage is Share × 100 rounded, so the default 0.30 reads as 30%.
            return ", Hugin reads what a kind of thing cannot stand and both knives carry it for "
                + Mathf.RoundToInt(Share * 100f).ToString(CultureInfo.InvariantCulture) + "% of the blow";
        }

        internal void Forget()
        {
            _known.Clear();
        }

        /// <summary>
        /// Ranks how badly a modifier hurts the creature; any other modifier value scores 0 and can
        /// never be chosen.
        /// </summary>
        private static int Score(HitData.DamageModifier how)
        {
            switch (how)
            {
                case HitData.DamageModifier.VeryWeak: return 5;
                case HitData.DamageModifier.Weak: return 4;
                case HitData.DamageModifier.Normal: return 3;
                case HitData.DamageModifier.Resistant: return 2;
                case HitData.DamageModifier.VeryResistant: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// Any type not listed here, Blunt included, reads m_blunt.
        /// </summary>
        private static HitData.DamageModifier How(HitData.DamageModifiers of, HitData.DamageType kind)
        {
            switch (kind)
            {
                case HitData.DamageType.Fire: return of.m_fire;
                case HitData.DamageType.Frost: return of.m_frost;
                case HitData.DamageType.Lightning: return of.m_lightning;
                case HitData.DamageType.Poison: return of.m_poison;
                case HitData.DamageType.Spirit: return of.m_spirit;
                case HitData.DamageType.Slash: return of.m_slash;
                case HitData.DamageType.Pierce: return of.m_pierce;
                default: return of.m_blunt;
            }
        }

        /// <summary>
        /// worst starts at 0, so if every type scores 0 the kind stays the parsed Fall. Example:
        /// Frost VeryResistant (1), Fire Weak (4), the rest Normal (3). Fire is seen first with 4
        /// and nothing scores higher, so Kind is Fire and Soft is true.
        /// </summary>
        private HuginSight Read(Character who)
        {
            HitData.DamageModifiers of = who.m_damageModifiers;
            HitData.DamageType kind = LegendDefinitions.Bite(Fall, HitData.DamageType.Slash);
            int worst = 0;
            for (int i = 0; i < Order.Length; i++)
            {
                int score = Score(How(of, Order[i]));
                if (score > worst)
                {
                    worst = score;
                    kind = Order[i];
                }
            }
            return new HuginSight { Kind = kind, Soft = worst >= 4 };
        }

        // The kind as the game names it, read off the localiser so the
        // message matches the inventory's own wording.
        private static string Named(HitData.DamageType kind)
        {
            // Builds a key such as $inventory_fire from the enum name; with no localiser yet, the
            // raw key is shown.
            string key = "$inventory_" + kind.ToString().ToLowerInvariant();
            return Localization.instance == null ? key : Localization.instance.Localize(key);
        }

        // Only a hit with hugin set may read a new kind of thing.
        // Returns the damage added.
        internal float Give(Player player, ItemDrop.ItemData item, Character target, HitData hit, bool hugin)
        {
            // A target with no name can't be keyed, so it gets no bonus.
            if (player == null || item == null || target == null || hit == null || string.IsNullOrEmpty(target.m_name))
            {
                return 0f;
            }

            HuginSight sight;
            // Hits without hugin only use what is already known. The hugin hit that reads an
            // unknown name still gets its bonus further down.
            if (!_known.TryGetValue(target.m_name, out sight))
            {
                if (!hugin)
                {
                    return 0f;
                }
                sight = Read(target);
                // Once 256 names are stored, new reads are not kept. Every hugin hit on an
                // unstored kind then reads it again and repeats the effect and message.
                if (_known.Count < 256)
                {
                    _known[target.m_name] = sight;
                }
                OdinsTwinBlades.Show(Learn, target.GetCenterPoint());
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("legend_odins_ravens_learned",
                        Localization.instance == null ? target.m_name : Localization.instance.Localize(target.m_name),
                        Named(sight.Kind)),
                    0, null);
                Plugin.Detail("Supporter legendaries: Hugin learned that " + target.m_name
                    + " cannot stand " + sight.Kind + ".");
            }

            // Example: Share 0.30 and Weak 1.45 on a soft sight pass 0.435 to Roll; a sight that
            // isn't soft passes 0.30.
            float rolled = ZeroTwinAxes.Roll(player, item,
                Share * (sight.Soft ? Mathf.Max(1f, Weak) : 1f));
            if (rolled <= 0f)
            {
                return 0f;
            }
            // The rolled amount goes into this same hit's damage, at the index of the learned
            // kind.
            LootRarity.AddKind(ref hit.m_damage, LootRarity.KindIndex(sight.Kind), rolled);
            // The hit effect shows only on soft targets; the damage is added either way.
            if (sight.Soft)
            {
                OdinsTwinBlades.Show(Hit, target.GetCenterPoint());
            }
            return rolled;
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Shows the figures before any roll. With might 80 and the defaults that is 24, and 35
            // against a soft target (80 × 0.30 × 1.45 = 34.8).
            float might = OdinsRavens.Might(item);
            return Loc.T("legend_power_hugins_eye",
                Mathf.RoundToInt(might * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * Share * Mathf.Max(1f, Weak)).ToString(CultureInfo.InvariantCulture));
        }
    }

    // One place Munin's weapon has struck from, and how long the road
    // it left behind lasts.
    internal sealed class RoadMark
    {
        /// <summary>
        /// Position of the strike, snapped to the ground when close to it.
        /// </summary>
        internal Vector3 At;
        /// <summary>
        /// Time.time after which Sweep drops the mark.
        /// </summary>
        internal float Until;
    }

    // Munin's Road. Keeps up to Marks places the player struck from,
    // each for Life seconds; a mark closer than Apart to an old one
    // renews it. When loosed, each place is cut in turn, Gap seconds
    // apart, in the order they were left.
    internal sealed class MuninRoad
    {
        /// <summary>
        /// Most marks kept at once; Keep drops the oldest to stay within it.
        /// </summary>
        internal int Marks = 4;
        internal float Life = 10f;
        internal float Share = 0.34f;
        internal float Radius = 3.2f;
        internal float Push = 30f;
        internal float Gap = 0.09f;
        /// <summary>
        /// Distance within which a new strike renews an existing mark instead of adding one.
        /// </summary>
        internal float Apart = 1.4f;
        internal string Look = "vfx_DraugrSpawn";
        internal string Cut = "fx_DvergerMage_Nova_ring";

        /// <summary>
        /// Oldest mark first: Keep appends at the end and evicts from index 0, and Walk cuts in
        /// this order.
        /// </summary>
        private readonly List<RoadMark> _road = new List<RoadMark>(8);

        internal string Forge(Legend legend)
        {
            _road.Clear();
            return ", Munin keeps up to "
                + Marks.ToString(CultureInfo.InvariantCulture) + " of the places you struck from for "
                + Life.ToString("0.#", CultureInfo.InvariantCulture) + " s and the step makes them all cut";
        }

        internal void Forget()
        {
            _road.Clear();
        }

        private void Sweep()
        {
            // Walks backwards so RemoveAt never shifts an unvisited mark into the index just
            // checked.
            for (int i = _road.Count - 1; i >= 0; i--)
            {
                if (Time.time > _road[i].Until)
                {
                    _road.RemoveAt(i);
                }
            }
        }

        internal void Keep(Player player)
        {
            if (player == null)
            {
                return;
            }
            Sweep();
            Vector3 at = player.transform.position;
            if (ZoneSystem.instance != null)
            {
                float ground = ZoneSystem.instance.GetGroundHeight(at);
                // A player less than 4 m above the ground leaves the mark on the ground; higher
                // up, the mark stays in the air.
                if (at.y - ground < 4f)
                {
                    at.y = ground;
                }
            }
            // Apart is floored at 0.2 and compared squared. With 1.4, a mark within 1.4 m is moved
            // to the new spot and given a fresh Life, and nothing is added or shown.
            float apart = Mathf.Max(0.2f, Apart);
            for (int i = 0; i < _road.Count; i++)
            {
                if ((_road[i].At - at).sqrMagnitude < apart * apart)
                {
                    _road[i].At = at;
                    _road[i].Until = Time.time + Life;
                    return;
                }
            }
            // With Marks 4 and four live marks, the first is removed before the fifth is added.
            while (_road.Count >= Mathf.Max(1, Marks))
            {
                _road.RemoveAt(0);
            }
            _road.Add(new RoadMark { At = at, Until = Time.time + Life });
            OdinsTwinBlades.Show(Look, at);
            Plugin.Detail("Supporter legendaries: Munin remembers " + _road.Count + " place(s) you struck from.");
        }

        internal void Loose(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
            {
                return;
            }
            // Expired marks are removed first, so only live ones are cut.
            Sweep();
            if (_road.Count == 0)
            {
                return;
            }

            // Clear it before the walk, so a second call starts a new
            // road rather than running this one twice.
            List<Vector3> road = new List<Vector3>(_road.Count);
            for (int i = 0; i < _road.Count; i++)
            {
                road.Add(_road[i].At);
            }
            _road.Clear();

            // The message reports the count at once, before the coroutine has cut anything.
            Supporters.Run(Walk(player, item, road));
            player.Message(MessageHud.MessageType.TopLeft,
                Loc.T("legend_odins_ravens_road", road.Count.ToString(CultureInfo.InvariantCulture)), 0, null);
        }

        private IEnumerator Walk(Player player, ItemDrop.ItemData item, List<Vector3> road)
        {
            // Reach and slash are worked out once, so every mark on this road is cut for the same
            // damage and radius.
            float reach = LegendGrowth.Reach(item);
            HitData.DamageTypes bite = default(HitData.DamageTypes);
            bite.m_slash = ZeroTwinAxes.Roll(player, item, Share);

            int struck = 0;
            for (int i = 0; i < road.Count; i++)
            {
                // Stop once the player is gone or dead.
                if (player == null || player.IsDead() || item == null)
                {
                    yield break;
                }
                Vector3 where = road[i];
                OdinsTwinBlades.Show(Cut, where);
                // Each cut is centred 0.9 m above its mark with radius Radius × reach, e.g. 3.2 ×
                // 1.5 = 4.8 m. Sphere's return is added to struck.
                struck += OdinsTwinBlades.Sphere(player, item, bite, where + Vector3.up * 0.9f,
                    Radius * reach, Push, Vector3.zero, null);
                // The wait also follows the last cut, so the log line comes Gap seconds after it.
                yield return new WaitForSeconds(Gap);
            }
            Plugin.Detail("Supporter legendaries: Munin's road cut from " + road.Count + " place(s), striking " + struck + ".");
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Radius and damage are shown scaled by the current item's reach and might.
            return Loc.T("legend_power_munins_road",
                Marks.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Life).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsRavens.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
        }
    }

    // The ravens' debt. Every wound of at least Floor adds Keep of it to
    // the debt, up to Cap of the weapon's might, and the debt lasts Life
    // seconds from the last wound. The next landed hit pays the whole of
    // it back as a single blow of pierce.
    internal sealed class RavenDebt
    {
        /// <summary>
        /// Fraction of each wound that counts and is added to the debt.
        /// </summary>
        internal float Keep = 0.6f;
        /// <summary>
        /// Ceiling on the debt, as a multiple of the weapon's might.
        /// </summary>
        internal float Cap = 1.6f;
        internal float Life = 12f;
        /// <summary>
        /// Smallest wound that counts.
        /// </summary>
        internal float Floor = 5f;
        internal string Mark = "fx_TickBloodHit";
        internal string Pay = "fx_QueenPierceGround";

        /// <summary>
        /// The debt only counts while Time.time is at most _until.
        /// </summary>
        private float _owed;
        private float _until;

        internal string Forge(Legend legend)
        {
            _owed = 0f;
            _until = 0f;
            return ", and the ravens write down "
                + Mathf.RoundToInt(Keep * 100f).ToString(CultureInfo.InvariantCulture)
                + "% of every wound you take and pay it back on the next throat";
        }

        internal void Forget()
        {
            _owed = 0f;
            _until = 0f;
        }

        internal void Took(Player player, ItemDrop.ItemData item, float amount)
        {
            // A wound under the floor neither adds to the debt nor extends its life.
            if (player == null || item == null || amount < Mathf.Max(0f, Floor))
            {
                return;
            }
            // A debt past its life is wiped before the new wound is added, so an old amount never
            // comes back.
            if (Time.time > _until)
            {
                _owed = 0f;
            }
            // Example: might 50 and Cap 1.6 give a ceiling of 80. With Keep 0.6 a 30-point wound
            // adds 18; once the debt reaches 80, further wounds only renew the timer.
            float ceiling = OdinsRavens.Might(item) * Mathf.Max(0f, Cap);
            _owed = Mathf.Min(ceiling, _owed + amount * Mathf.Max(0f, Keep));
            _until = Time.time + Life;
            OdinsTwinBlades.Show(Mark, player.GetCenterPoint());
            player.Message(MessageHud.MessageType.TopLeft,
                Loc.T("legend_odins_ravens_owed", Mathf.RoundToInt(_owed).ToString(CultureInfo.InvariantCulture)), 0, null);
        }

        // Returns the pierce added.
        internal float Give(Player player, ItemDrop.ItemData item, Character target, HitData hit)
        {
            // An expired debt pays nothing; the next Took wipes it.
            if (player == null || item == null || target == null || hit == null || _owed <= 0f || Time.time > _until)
            {
                return 0f;
            }
            // Debt and timer are cleared before the zero check, so a debt under 0.5 rounds to 0
            // and is lost without paying.
            float rolled = Mathf.Round(_owed);
            _owed = 0f;
            _until = 0f;
            if (rolled <= 0f)
            {
                return 0f;
            }
            // Added straight to this hit's pierce with no further roll, so the payment is exactly
            // the rounded debt.
            hit.m_damage.m_pierce += rolled;
            OdinsTwinBlades.Show(Pay, target.GetCenterPoint());
            player.Message(MessageHud.MessageType.TopLeft,
                Loc.T("legend_odins_ravens_paid", Mathf.RoundToInt(rolled).ToString(CultureInfo.InvariantCulture)), 0, null);
            Plugin.Detail("Supporter legendaries: the ravens paid back "
                + Mathf.RoundToInt(rolled) + " on " + target.m_name + ".");
            return rolled;
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Shows the cap as might × Cap; Attach has already clamped Cap to at least 0.
            return Loc.T("legend_power_ravens_debt",
                Mathf.RoundToInt(Keep * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsRavens.Might(item) * Cap).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Life).ToString(CultureInfo.InvariantCulture));
        }
    }
}
