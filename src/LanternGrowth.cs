/*
 * Tracks growth points on a Lantern Ring item and turns them into a level from 1 to 10. That level
 * scales the ring's power, healing, size, cost and which power slots open. Points come from kills,
 * priced by whichever client ran the damage and sent to the killer by routed call, and from the
 * player's own hits. Outside Fast, hits only pay by drawing on a budget filled by spending charge.
 * Every source ends in Gain, which buffers points in _pending and writes them into the item's
 * custom data on Flush. Outside Fast, growth is held below a cap set by how many bosses the world
 * has beaten, and a half-second watcher announces level changes that Gain did not.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The Lantern Ring begins as an ordinary ring. What it gives back grows.
    [HarmonyPatch]
    internal static class LanternGrowth
    {
        /// <summary>
        /// Custom-data key holding the ring's total points as an invariant-culture number with at
        /// most one decimal.
        /// </summary>
        internal const string XpKey = "mp_lr_growth";
        // The key built in the first pass. A ring made before the change still carries it,
        // and is read at the new curve rather than thrown away.
        internal const string OldXpKey = "mp_lr_xp";
        /// <summary>
        /// Highest level; also the length of Need, OldNeed and Might, so level minus one indexes
        /// them.
        /// </summary>
        internal const int Most = 10;
        internal const string VanillaPace = "Vanilla feel";
        internal const string FastPace = "Fast";
        internal static Synced<bool> Enabled;
        internal static Synced<string> Pace;

        /// <summary>
        /// Name of the routed call that carries an encoded kill worth to the killing player's
        /// client; registered in RegisterRpc.
        /// </summary>
        internal const string KillCall = "MP_LanternRing_Kill";

        /// <summary>
        /// Seconds after spending charge during which hits earn their full share; later hits earn
        /// LateShare of it.
        /// </summary>
        private const float FreshFor = 2.5f;
        /// <summary>
        /// Ceiling on the hit budget, so spent charge can bank at most this many points for later
        /// hits.
        /// </summary>
        private const float MostBudget = 30f;
        /// <summary>
        /// Budget added per point of charge spent.
        /// </summary>
        private const float BudgetPerCharge = 0.6f;
        /// <summary>
        /// Fraction paid for late hits, and also the share of a level's step that a boss kill
        /// grants.
        /// </summary>
        private const float LateShare = 0.25f;
        /// <summary>
        /// Land value marking a boss kill in an encoded worth; LandOf only yields 0 to 6, so it
        /// cannot collide.
        /// </summary>
        private const int BossCode = 9;
        /// <summary>
        /// Offset marking an encoded worth: values at or above it carry land times 1000 plus worth;
        /// values below are a bare worth.
        /// </summary>
        private const float Coded = 10000f;

        /// <summary>
        /// The ring that _pending belongs to; Gain flushes before switching rings, so pending
        /// points never land on the wrong one.
        /// </summary>
        private static ItemDrop.ItemData _item;
        private static float _pending;
        private static float _budget;
        /// <summary>
        /// _seenRing and _seenLevel are the last ring and level recorded by Check, Rose or
        /// SetLevel; a difference from them is what Check announces.
        /// </summary>
        private static ItemDrop.ItemData _seenRing;
        private static int _seenLevel;
        /// <summary>
        /// Earliest time Watch runs again.
        /// </summary>
        private static float _watchAt;
        /// <summary>
        /// _readText and _read cache the last parsed XpKey string by reference, so repeated reads
        /// skip reparsing while the stored string is unchanged.
        /// </summary>
        private static string _readText;
        private static float _read;

        /// <summary>
        /// Growth runs only when the synced setting is bound and true and the ring feature is on.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value && LanternRing.On;
        /// <summary>
        /// Any Pace other than exactly FastPace, including an unbound one, runs the slower,
        /// boss-capped rules.
        /// </summary>
        internal static bool Fast => Pace != null && Pace.Value == FastPace;

        /// <summary>
        /// Reads only flushed points, without _pending. A ring with no custom data, or with neither
        /// key, has 0.
        /// </summary>
        private static float StoredOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null)
            {
                return 0f;
            }

            string text;
            if (item.m_customData.TryGetValue(XpKey, out text))
            {
                // A reference compare: Flush stores a new string, so any write forces a reparse. A
                // string that will not parse reads as 0.
                if ((object) text != (object) _readText)
                {
                    _readText = text;
                    if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _read))
                    {
                        _read = 0f;
                    }
                }

                return Mathf.Max(0f, _read);
            }

            // The first-pass key is used only when XpKey is absent; once Flush writes XpKey, the
            // old value is no longer read.
            string old;
            float oldXp;
            if (item.m_customData.TryGetValue(OldXpKey, out old)
                && float.TryParse(old, NumberStyles.Float, CultureInfo.InvariantCulture, out oldXp))
            {
                return FromOld(Mathf.Max(0f, oldXp));
            }

            return 0f;
        }

        /// <summary>
        /// Maps an old-curve total to the same position on the new curve by finding its old level
        /// and keeping the fraction through it. Example: 300 old points lie halfway between
        /// OldNeed[1]=120 and OldNeed[2]=480, so level 2, giving 300 + 0.5 × 700 = 650. At or past
        /// OldNeed[9] it returns Need[9].
        /// </summary>
        internal static float FromOld(float old)
        {
            int level = 1;
            while (level < Most && old >= OldNeed[level])
            {
                level++;
            }

            if (level >= Most)
            {
                return Need[Most - 1];
            }

            float through = Mathf.Clamp01((old - OldNeed[level - 1]) / (OldNeed[level] - OldNeed[level - 1]));
            return Need[level - 1] + through * (Need[level] - Need[level - 1]);
        }

        /// <summary>
        /// Flushed plus pending points, with pending counted only for the ring it was gained on.
        /// </summary>
        internal static float XpOf(ItemDrop.ItemData item)
        {
            float xp = StoredOf(item);
            if (item != null && item == _item)
            {
                xp += _pending;
            }

            return Mathf.Max(0f, xp);
        }

        /// <summary>
        /// Counts Need thresholds reached, from 1 up to Most, with no cap. Example: 1000 points
        /// pass Need[1]=300 and Need[2]=1000 but not Need[3]=2200, giving level 3.
        /// </summary>
        internal static int LevelOfXp(float xp)
        {
            int level = 1;
            while (level < Most && xp >= Need[level])
            {
                level++;
            }

            return level;
        }

        /// <summary>
        /// Points at which a level begins; the level clamps to 1..Most first, so XpFor(11) is
        /// Need[9].
        /// </summary>
        internal static float XpFor(int level)
        {
            return Need[Mathf.Clamp(level, 1, Most) - 1];
        }

        // Which of the seven bosses are down, read from the world's own sets.
        internal static int Beaten()
            => LegendGrowth.Beaten();

        /// <summary>
        /// Fast has no cap. Otherwise the cap is CapByBosses at the count of beaten bosses,
        /// recomputed at most every two seconds and only once ZoneSystem exists. Between refreshes,
        /// or before the world loads, the cached _cap is returned, starting at 1. Example: four
        /// bosses down gives CapByBosses[4] = 5.
        /// </summary>
        internal static int Cap()
        {
            if (Fast)
            {
                return Most;
            }

            if (Time.time - _capAt > 2f
                && (UnityEngine.Object) ZoneSystem.instance != (UnityEngine.Object) null)
            {
                _capAt = Time.time;
                int beaten = Beaten();
                int cap = CapByBosses[Mathf.Clamp(beaten, 0, CapByBosses.Length - 1)];
                if (cap != _cap)
                {
                    Plugin.Log.LogInfo("Lantern Ring level cap went from " + _cap + " to " + cap + " with " + beaten + " boss(es) down.");
                }

                _cap = cap;
            }

            return _cap;
        }

        /// <summary>
        /// Fewest beaten bosses whose cap admits the level. Example: level 6 first fits
        /// CapByBosses[5]=7, so five bosses; level 1 needs none.
        /// </summary>
        internal static int BossesFor(int level)
        {
            for (int boss = 0; boss < CapByBosses.Length; boss++)
            {
                if (CapByBosses[boss] >= level)
                {
                    return boss;
                }
            }

            return CapByBosses.Length - 1;
        }

        /// <summary>
        /// Names the boss whose defeat opens the level: the BossesFor count, clamped to 1..7, minus
        /// one indexes BossNames. Level 6 names BossNames[4]; level 1 needs no boss but still
        /// clamps to the first name. The token is localized only when Localization exists.
        /// </summary>
        internal static string BossFor(int level)
        {
            int beings = Mathf.Clamp(BossesFor(level), 1, BossNames.Length) - 1;
            string name = BossNames[beings];
            return Localization.instance == null ? name : Localization.instance.Localize(name);
        }

        /// <summary>
        /// Point where growth stops under a cap: one below the next level's threshold, so the level
        /// cannot pass the cap. Cap 5 holds at Need[5] - 1 = 6499; at Most there is no hold.
        /// </summary>
        private static float HoldAt(int cap)
            => cap < Most
                ? Need[cap] - 1f
                : float.MaxValue;

        /// <summary>
        /// Points set past the hold, as SetLevel can do, still read no higher than the cap.
        /// </summary>
        private static int Capped(int level)
            => Fast ? level : Mathf.Min(level, Cap());

        /// <summary>
        /// With the ring feature off, every ring is level 1. In Fast, growth switched off also
        /// means level 1. In the slower pace, growth switched off makes every ring sit at the boss
        /// cap, so its level follows world progress instead of points.
        /// </summary>
        internal static int LevelOf(ItemDrop.ItemData item)
        {
            if (!LanternRing.On)
            {
                return 1;
            }

            if (Fast)
            {
                return On ? LevelOfXp(XpOf(item)) : 1;
            }

            if (!On)
            {
                return Cap();
            }

            return Capped(LevelOfXp(XpOf(item)));
        }

        /// <summary>
        /// Level of the ring this player wears, or 1 without a player or with the feature off. A
        /// single cache serves every caller.
        /// </summary>
        internal static int Level(Player player)
        {
            if (!LanternRing.On || (UnityEngine.Object) player == (UnityEngine.Object) null)
            {
                return 1;
            }

            // Asked several times a frame once a ring is worn, and never more than a half second stale.
            if (Time.time - _cachedAt > 0.5f)
            {
                // Rose, SetLevel and Check set _cachedAt to -10, forcing the next call to reread.
                _cachedAt = Time.time;
                _cachedLevel = LevelOf(LanternRing.WornRing(player));
            }

            return _cachedLevel;
        }

        /// <summary>
        /// Fast grows linearly at 7% per level, so level 10 gives 1.63; otherwise Might runs from
        /// 0.35 at level 1 to 1.5 at level 10.
        /// </summary>
        internal static float Power(Player player)
        {
            int level = Level(player);
            return Fast
                ? 1f + 0.07f * (level - 1)
                : Might[Mathf.Clamp(level, 1, Most) - 1];
        }

        /// <summary>
        /// In the slower pace, healing rises half as steeply and starts higher: level 1 gives 0.5 +
        /// 0.5 × 0.35 = 0.675.
        /// </summary>
        internal static float Mend(Player player)
            => Fast ? Power(player) : 0.5f + 0.5f * Power(player);

        /// <summary>
        /// Five percent per level above 1: level 10 gives 1.45.
        /// </summary>
        internal static float Size(Player player)
        {
            return 1f + 0.05f * (Level(player) - 1);
        }

        /// <summary>
        /// Four percent less per level above 1: level 10 gives 0.64, still positive at Most.
        /// </summary>
        internal static float Thrift(Player player)
        {
            return 1f - 0.04f * (Level(player) - 1);
        }

        /// <summary>
        /// Level at which a power slot opens. In Fast every slot opens at level 1, as does any slot
        /// outside the Opens table.
        /// </summary>
        internal static int OpensAt(int slot)
            => Fast || slot < 0 || slot >= Opens.Length
                ? 1
                : Opens[slot];

        internal static bool Opened(Player player, int slot)
            => OpensAt(slot) <= Level(player);

        /// <summary>
        /// Same test against a given ring rather than the worn one, without the half-second cache.
        /// </summary>
        internal static bool Opened(ItemDrop.ItemData ring, int slot)
            => OpensAt(slot) <= LevelOf(ring);

        /// <summary>
        /// Lock text for a slot: if enough bosses are already down, only the level is named;
        /// otherwise the boss that must fall is named too.
        /// </summary>
        internal static string Locked(int slot)
        {
            int at = OpensAt(slot);
            string level = at.ToString(CultureInfo.InvariantCulture);

            if (Beaten() >= BossesFor(at))
            {
                return Loc.T("lantern_ring_locked", level);
            }

            return Loc.T("lantern_ring_locked_boss", level, BossFor(at));
        }

        /// <summary>
        /// At most one message per 1.5 seconds; a call inside that window is dropped.
        /// </summary>
        internal static void SayLocked(Player player, LanternPower power, int slot)
        {
            if ((UnityEngine.Object) player == (UnityEngine.Object) null
                || power == null
                || Time.time - _lockedSaidAt < 1.5f)
            {
                return;
            }

            _lockedSaidAt = Time.time;
            int at = OpensAt(slot);
            string level = at.ToString(CultureInfo.InvariantCulture);
            string beyond = Beaten() < BossesFor(at)
                ? Loc.T("lantern_ring_locked_say_boss", power.Name, level, BossFor(at))
                : Loc.T("lantern_ring_locked_say", power.Name, level);

            ((Character) player).Message(MessageHud.MessageType.TopLeft, beyond);
        }

        /// <summary>
        /// Width of the current level's step on the new curve over its width on the old one; Fast
        /// scales every gain by it. Level 1 gives 300 / 120 = 2.5, level 2 gives 700 / 360 ≈ 1.94,
        /// and Most gives 1.
        /// </summary>
        private static float Ratio(ItemDrop.ItemData ring)
        {
            int level = LevelOfXp(XpOf(ring));
            if (level >= Most)
            {
                return 1f;
            }

            return (Need[level] - Need[level - 1]) / (OldNeed[level] - OldNeed[level - 1]);
        }

        /// <summary>
        /// Ranks the biome at a position from 0 to 6. Swamp and Ocean share 2, and any biome not
        /// listed, or no world generator, gives 6.
        /// </summary>
        internal static int LandOf(Vector3 at)
        {
            Heightmap.Biome biome = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(at)
                : Heightmap.Biome.None;
            switch (biome)
            {
                case Heightmap.Biome.Meadows:
                    return 0;
                case Heightmap.Biome.BlackForest:
                    return 1;
                case Heightmap.Biome.Swamp:
                case Heightmap.Biome.Ocean:
                    return 2;
                case Heightmap.Biome.Mountain:
                    return 3;
                case Heightmap.Biome.Plains:
                    return 4;
                case Heightmap.Biome.Mistlands:
                    return 5;
                default:
                    return 6;
            }
        }

        /// <summary>
        /// Scales gains by comparing the land with the boss count the ring's level calls for,
        /// capped at 6. Land at or past that count pays in full, one short pays 0.35, and further
        /// short pays 0.05. Example: level 4 calls for three bosses, so Mountain (3) gives 1, Swamp
        /// (2) gives 0.35 and Meadows (0) gives 0.05.
        /// </summary>
        internal static float Fit(int land, int level)
        {
            int next = Mathf.Min(BossesFor(level), 6) - land;
            if (next <= 0)
            {
                return 1f;
            }

            return next == 1 ? 0.35f : 0.05f;
        }

        internal static void Gain(Player player, ItemDrop.ItemData ring, float amount)
        {
            Gain(player, ring, amount, 0);
        }

        /// <summary>
        /// Only the local player's own ring gains, and only with a valid colour. beyond lets the
        /// hold sit that many levels past the current cap; boss kills pass 1.
        /// </summary>
        private static void Gain(Player player, ItemDrop.ItemData ring, float amount, int beyond)
        {
            if (!On || ring == null || amount <= 0f
                || (UnityEngine.Object) player != (UnityEngine.Object) Player.m_localPlayer
                || !LanternRing.Valid(LanternRing.ColourOf(ring)))
            {
                return;
            }

            // Switching rings flushes the old ring's pending points before _pending starts
            // counting for the new one.
            if (_item != ring)
            {
                Flush();
                _item = ring;
            }

            float xp = XpOf(ring);
            if (!Fast)
            {
                int cap = Mathf.Min(Most, Cap() + beyond);
                float hold = HoldAt(cap);
                // At or past the hold nothing is added, and the held message shows instead.
                if (xp >= hold)
                {
                    SayHeld(player, cap);
                    return;
                }

                // A gain that would cross the hold is trimmed to land exactly on it. Example: cap
                // 2 holds at 999, so with 990 points a gain of 50 is cut to 9.
                if (xp + amount >= hold)
                {
                    amount = hold - xp;
                    SayHeld(player, cap);
                }
            }

            // Levels are compared after capping, so a rise only counts once it shows.
            int before = Capped(LevelOfXp(xp));
            _pending += amount;
            int after = Capped(LevelOfXp(XpOf(ring)));
            // Writes to the item every 5 points or on any level change, so between writes _pending
            // stays below 5.
            if (_pending >= 5f || after != before)
            {
                Flush();
            }

            if (after > before)
            {
                Rose(player, ring, before, after);
            }
        }

        /// <summary>
        /// Said once per cap value: _heldSaid remembers the last cap announced, and Check clears it
        /// after a rise so the next cap can be announced.
        /// </summary>
        private static void SayHeld(Player player, int cap)
        {
            if (cap >= Most || _heldSaid == cap || Fast)
            {
                return;
            }

            _heldSaid = cap;
            ((Character) player).Message(MessageHud.MessageType.TopLeft,
                Loc.T("lantern_ring_held_say", BossFor(cap + 1)));
        }

        /// <summary>
        /// Recording _seenRing and _seenLevel first stops Check from announcing the same rise
        /// again; resetting _cachedAt makes Level show the new value at once.
        /// </summary>
        private static void Rose(Player player, ItemDrop.ItemData ring, int before, int after)
        {
            _seenRing = ring;
            _seenLevel = after;
            _cachedAt = -10f;
            LanternCharge.Grew(ring, before, after);
            ((Character) player).Message(MessageHud.MessageType.Center,
                Loc.T("lantern_ring_level_up", after.ToString(CultureInfo.InvariantCulture)));
            string opened = OpenedBetween(ring, before, after);
            if (opened.Length > 0)
            {
                ((Character) player).Message(MessageHud.MessageType.TopLeft, Loc.T("lantern_ring_opens", opened));
            }

            LanternPowers.Fx(1, LanternRing.ColourOf(ring), ((Character) player).GetCenterPoint(), Vector3.zero);
        }

        /// <summary>
        /// Comma-joined names of the ring's powers whose slots open above before and at or below
        /// after. Example: a rise from 2 to 4 lists slots 1 and 2, which open at 3 and 4. Empty in
        /// Fast, where every slot is already open, or when powers are off.
        /// </summary>
        private static string OpenedBetween(ItemDrop.ItemData ring, int before, int after)
        {
            if (Fast || !LanternPowers.On)
            {
                return "";
            }

            LanternPower[] powers = LanternPowers.SetOf(LanternRing.ColourOf(ring));
            if (powers == null)
            {
                return "";
            }

            StringBuilder text = new StringBuilder();
            for (int slot = 0; slot < powers.Length; slot++)
            {
                int at = OpensAt(slot);
                if (powers[slot] != null && at > before && at <= after)
                {
                    if (text.Length > 0)
                    {
                        text.Append(", ");
                    }

                    text.Append(powers[slot].Name);
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// Fast turns spent charge straight into points, scaled by Ratio. The slower pace instead
        /// banks cost × 0.6 into the hit budget, up to 30, and restarts the fresh window. Flight
        /// spending banks nothing. Example: spending 10 charge adds 6 to the budget.
        /// </summary>
        internal static void Spent(Player player, ItemDrop.ItemData ring, float cost, bool flight)
        {
            if (!On || ring == null || cost <= 0f
                || (UnityEngine.Object) player != (UnityEngine.Object) Player.m_localPlayer)
            {
                return;
            }

            if (Fast)
            {
                Gain(player, ring, cost * Ratio(ring));
                return;
            }

            if (flight)
            {
                return;
            }

            _budget = Mathf.Min(MostBudget, _budget + cost * BudgetPerCharge);
            _spentAt = Time.time;
        }

        /// <summary>
        /// Extra points count only in Fast; the slower pace ignores them.
        /// </summary>
        internal static void Bonus(Player player, ItemDrop.ItemData ring, float amount)
        {
            if (Fast && ring != null)
            {
                Gain(player, ring, amount * Ratio(ring));
            }
        }

        /// <summary>
        /// Adds _pending to the stored total and writes it under XpKey, rounded to one decimal, so
        /// 312.46 is stored as 312.5. With no ring, or nothing positive pending, pending is simply
        /// set to 0.
        /// </summary>
        internal static void Flush()
        {
            if (_item == null || _pending <= 0f)
            {
                _pending = 0f;
                return;
            }

            float stored = StoredOf(_item);
            if (_item.m_customData == null)
            {
                _item.m_customData = new Dictionary<string, string>();
            }

            // A ring read through OldXpKey gains an XpKey here, and StoredOf reads that key from
            // then on.
            _item.m_customData[XpKey] = (stored + _pending).ToString("0.#", CultureInfo.InvariantCulture);
            _pending = 0f;
        }

        /// <summary>
        /// Sets the ring to the start of a level, clamped to 1..Most, and returns the level it then
        /// shows, which outside Fast can be below the level asked for because of the boss cap.
        /// Flushing first empties _pending, so none is added on top of the new total. The seen
        /// fields are updated so Check does not announce the change, and no message is shown.
        /// </summary>
        internal static int SetLevel(ItemDrop.ItemData ring, int level)
        {
            Flush();
            int before = LevelOf(ring);
            int wanted = Mathf.Clamp(level, 1, Most);
            if (ring.m_customData == null)
            {
                ring.m_customData = new Dictionary<string, string>();
            }

            ring.m_customData[XpKey] = XpFor(wanted).ToString("0.#", CultureInfo.InvariantCulture);
            _cachedAt = -10f;
            int after = LevelOf(ring);
            LanternCharge.Grew(ring, before, after);
            _seenRing = ring;
            _seenLevel = after;
            return after;
        }

        /// <summary>
        /// Builds the level line for a ring. Fast shows the points left or the maximum. The slower
        /// pace also names the boss for the next level when growth is off, when points sit at the
        /// hold, or when the level already equals the cap.
        /// </summary>
        internal static string Told(ItemDrop.ItemData item)
        {
            if (!LanternRing.On)
            {
                return "";
            }

            string most = Most.ToString(CultureInfo.InvariantCulture);
            int level = LevelOf(item);
            string shown = level.ToString(CultureInfo.InvariantCulture);
            if (Fast)
            {
                if (!On)
                {
                    return "";
                }

                if (level >= Most)
                {
                    return Loc.T("lantern_ring_level_most", shown);
                }

                int toGo = Mathf.CeilToInt(XpFor(level + 1) - XpOf(item));
                return Loc.T("lantern_ring_level", shown, most, toGo.ToString(CultureInfo.InvariantCulture));
            }

            if (level >= Most)
            {
                return Loc.T("lantern_ring_level_most", shown);
            }

            if (!On)
            {
                return Loc.T("lantern_ring_level_world", shown, most, BossFor(level + 1));
            }

            float xp = XpOf(item);
            int cap = Cap();
            // Points within half a point of the hold count as held.
            if (level >= cap && xp >= HoldAt(cap) - 0.5f)
            {
                return Loc.T("lantern_ring_level_held", shown, most, BossFor(level + 1));
            }

            // When capped points already pass the next threshold, the difference is zero or
            // negative; the floor of 1 keeps the count positive.
            int left = Mathf.Max(1, Mathf.CeilToInt(XpFor(level + 1) - xp));
            string text = Loc.T("lantern_ring_level", shown, most, left.ToString(CultureInfo.InvariantCulture));
            // At the cap but short of the hold, points still count down and the needed boss is
            // added.
            if (level >= cap)
            {
                text = text + " " + Loc.T("lantern_ring_level_needs", BossFor(level + 1));
            }

            return text;
        }

        /// <summary>
        /// Catches level changes that Gain did not make, such as the cap rising after a boss falls
        /// or growth being switched off. A newly seen ring is only recorded, and a drop is recorded
        /// silently. A rise clears _heldSaid so the next cap can be announced, then announces
        /// through Rose.
        /// </summary>
        internal static void Check(Player player)
        {
            ItemDrop.ItemData ring = LanternRing.AwakeRing(player);
            if (ring == null)
            {
                return;
            }

            int level = LevelOf(ring);
            if (ring != _seenRing)
            {
                _seenRing = ring;
                _seenLevel = level;
                return;
            }

            if (level == _seenLevel)
            {
                return;
            }

            int before = _seenLevel;
            _seenLevel = level;
            _cachedAt = -10f;
            if (level > before)
            {
                _heldSaid = -1;
                Rose(player, ring, before, level);
            }
        }

        /// <summary>
        /// Runs Check for the local player at most every half second; any exception from it is
        /// swallowed so Player.Update carries on.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Watch(Player __instance)
        {
            if ((UnityEngine.Object) __instance != (UnityEngine.Object) Player.m_localPlayer
                || !LanternRing.On
                || Time.time < _watchAt)
            {
                return;
            }

            _watchAt = Time.time + 0.5f;
            try
            {
                Check(__instance);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// At each game start, clears the seen ring, the held message and the hit budget, so the
        /// first Check of a session records rather than announces; then registers the kill call.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterRpc()
        {
            _seenRing = null;
            _heldSaid = -1;
            _budget = 0f;
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            try
            {
                ZRoutedRpc.instance.Register<float>(KillCall, new Action<long, float>(Killed));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Lantern Ring growth could not hear about kills this session: " + e.Message);
            }
        }

        /// <summary>
        /// Receives a kill worth, either from After on this client with sender 0 or through the
        /// routed call. Encoded values split into land and worth: 13012.5 gives rest 3012.5, land 3
        /// and worth 12.5. Values below Coded keep land -1 and get full fit.
        /// </summary>
        private static void Killed(long sender, float said)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData ring = (UnityEngine.Object) player != (UnityEngine.Object) null
                ? LanternRing.AwakeRing(player)
                : null;
            if (ring == null)
            {
                return;
            }

            int land = -1;
            float worth = said;
            if (said >= Coded)
            {
                float rest = said - Coded;
                land = Mathf.FloorToInt(rest / 1000f);
                worth = rest - land * 1000f;
            }

            // Fast ignores land and caps a kill at 200 before Ratio.
            if (Fast)
            {
                Gain(player, ring, Mathf.Clamp(worth, 0f, 200f) * Ratio(ring));
                return;
            }

            // A boss kill grants a quarter of the current level's step, at least 300, and may pass
            // the current cap by one level. Example: at level 6 the step is 9500 - 6500 = 3000,
            // giving 750; at level 3 the step is 1200, giving 300.
            if (land == BossCode)
            {
                int level = LevelOfXp(XpOf(ring));
                float step = level >= Most ? 0f : Need[level] - Need[level - 1];
                Gain(player, ring, Mathf.Max(300f, step * LateShare), 1);
                return;
            }

            // Ordinary kills cap at 50 before Fit.
            float fit = land < 0 ? 1f : Fit(land, LevelOf(ring));
            Gain(player, ring, Mathf.Clamp(worth, 0f, 50f) * fit);
        }

        /// <summary>
        /// Prices a kill on the client that ran the damage and packs it with the victim's land for
        /// Killed. Fast: bosses give 150, others 6 × level with level at least 1. Slower pace: hits
        /// with any skill other than None give -1 and no reward, bosses send only BossCode, and
        /// others give max health / 20 within 1..50, so 200 health is worth 10.
        /// </summary>
        private static float Worth(Character who, HitData hit)
        {
            if (Fast)
            {
                float fast = who.IsBoss() ? 150f : 6f * Mathf.Max(1, who.GetLevel());
                return Coded + LandOf(who.transform.position) * 1000f + fast;
            }

            if (hit.m_skill != Skills.SkillType.None)
            {
                return -1f;
            }

            if (who.IsBoss())
            {
                return Coded + BossCode * 1000f;
            }

            float worth = Mathf.Clamp(who.GetMaxHealth() / 20f, 1f, 50f);
            return Coded + LandOf(who.transform.position) * 1000f + worth;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Before(Character __instance, out bool __state)
        {
            // Records whether the target was a living non-player before the hit, so After can tell
            // that this hit killed it.
            __state = (UnityEngine.Object) __instance != (UnityEngine.Object) null
                      && !__instance.IsPlayer()
                      && __instance.GetHealth() > 0f;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void After(Character __instance, HitData hit, bool __state)
        {
            // Counts a kill only when the target was alive before this hit and is at or below zero
            // after, is not tamed, and has an attacker. A local killer is credited directly.
            // Otherwise the attacker's ZDO must carry a player ID, and the worth goes by routed
            // call to that ZDO's owner. Exceptions are swallowed.
            try
            {
                if (!__state || !On || hit == null
                    || (UnityEngine.Object) __instance == (UnityEngine.Object) null
                    || __instance.IsTamed()
                    || __instance.GetHealth() > 0f
                    || hit.m_attacker.IsNone()
                    || ZRoutedRpc.instance == null)
                {
                    return;
                }

                float worth = Worth(__instance, hit);
                if (worth < 0f)
                {
                    return;
                }

                Player player = Player.m_localPlayer;
                if ((UnityEngine.Object) player != (UnityEngine.Object) null
                    && hit.m_attacker == ((Character) player).GetZDOID())
                {
                    Killed(0L, worth);
                    return;
                }

                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(hit.m_attacker) : null;
                if (zdo == null || zdo.GetLong(ZDOVars.s_playerID, 0L) == 0L)
                {
                    return;
                }

                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), KillCall, worth);
            }
            catch (Exception)
            {
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
        private static void SaveFirst()
        {
            // Flushes before the profile is saved, so pending points reach the item's custom data
            // in the save.
            Flush();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Struck(Character __instance, HitData hit)
        {
            // Pays the local player's own hits on untamed non-players, and only while an awake
            // ring is worn.
            try
            {
                Player player = Player.m_localPlayer;
                if (!On || (UnityEngine.Object) __instance == (UnityEngine.Object) null || hit == null
                    || (UnityEngine.Object) player == (UnityEngine.Object) null
                    || __instance.IsPlayer()
                    || __instance.IsTamed()
                    || !GameAccess.ByLocal(hit, player))
                {
                    return;
                }

                ItemDrop.ItemData ring = LanternRing.AwakeRing(player);
                if (ring == null)
                {
                    return;
                }

                // Fast pays damage / 25, capped at 20 per hit, scaled by Ratio.
                if (Fast)
                {
                    Gain(player, ring, Mathf.Clamp(hit.GetTotalDamage() / 25f, 0f, 20f) * Ratio(ring));
                    return;
                }

                // The slower pace pays only hits with skill None, and only while charge spending
                // has left some budget.
                if (hit.m_skill != Skills.SkillType.None || _budget <= 0f)
                {
                    return;
                }

                // Each hit is worth damage / 25 + 0.5, scaled by Fit, and drops to a quarter more
                // than 2.5 seconds after the last spend. Example: 50 damage in a fitting land
                // gives 2.5, or 0.625 late.
                float gain = (hit.GetTotalDamage() / 25f + 0.5f)
                             * Fit(LandOf(__instance.transform.position), LevelOf(ring));
                if (Time.time - _spentAt > FreshFor)
                {
                    gain *= LateShare;
                }

                // A hit takes no more than the budget holds, so points earned from hits never
                // exceed what spending has banked.
                float taken = Mathf.Min(gain, _budget);
                if (taken <= 0f)
                {
                    return;
                }

                _budget -= taken;
                Gain(player, ring, taken);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Points at which each level starts, indexed by level minus one; Need[0] is 0, so every
        /// ring is at least level 1.
        /// </summary>
        private static readonly float[] Need = { 0f, 300f, 1000f, 2200f, 4000f, 6500f, 9500f, 13500f, 18500f, 25000f };
        /// <summary>
        /// The first-pass thresholds, read only by FromOld and Ratio.
        /// </summary>
        private static readonly float[] OldNeed = { 0f, 120f, 480f, 1080f, 1920f, 3000f, 4320f, 5880f, 7680f, 9720f };
        /// <summary>
        /// Level cap by number of bosses beaten, indexed 0 to 7.
        /// </summary>
        private static readonly int[] CapByBosses = { 1, 2, 3, 4, 5, 7, 9, 10 };
        /// <summary>
        /// Power by level in the slower pace.
        /// </summary>
        private static readonly float[] Might = { 0.35f, 0.45f, 0.6f, 0.8f, 1f, 1.1f, 1.2f, 1.3f, 1.4f, 1.5f };
        /// <summary>
        /// Level at which each power slot opens in the slower pace, by slot index.
        /// </summary>
        private static readonly int[] Opens = { 1, 3, 4, 2, 1, 5, 7, 6, 8, 9, 10 };

        /// <summary>
        /// Localization tokens; BossFor indexes them by required boss count minus one.
        /// </summary>
        private static readonly string[] BossNames =
        {
            "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass", "$enemy_dragon",
            "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader",
        };

        /// <summary>
        /// Start values of -10 and -100 put the first checks outside every time window, so the
        /// first reads refresh at once; _spentAt also makes hits before any spend count as late.
        /// </summary>
        private static float _cachedAt = -10f;
        private static int _cachedLevel = 1;
        private static float _capAt = -10f;
        private static int _cap = 1;
        private static float _spentAt = -100f;
        /// <summary>
        /// -1 means no held message has been given yet.
        /// </summary>
        private static int _heldSaid = -1;
        private static float _lockedSaidAt = -10f;
    }
}
