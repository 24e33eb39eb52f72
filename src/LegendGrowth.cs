using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Supporter legendaries that wake stronger as you feed them: a slot with a growth road starts weak
    /// and climbs with every kill it is fed. Unset is a no-op.
    ///
    /// All of it lives in one ItemData.m_customData entry, because Valheim serialises that dictionary.
    /// SupporterLegendaries owns the slots, fights and drop routing; this owns only how far along a piece
    /// is, what reads it, and what the scaling does with that.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendGrowth
    {
        internal const string Tally = "MP_legend_fed";

        /// <summary>
        /// How many feedings have been written out. Not saved; readers watch it to know when a piece
        /// should be re-read.
        /// </summary>
        internal static int Version;

        private const string Counted = "MP_legend_fed_scale";
        private const int OldKills = 200;
        private const int BossWorth = 60;
        private const float Curve = 0.72f;

        // The size and area a grown projectile is given: the floor while it sleeps, the top once full.
        private const float LoudFloor = 0.45f;
        private const float LoudTop = 1.34f;
        private const float ReachFloor = 0.55f;
        private const float ReachTop = 1.26f;

        // The balance mode and the custom strength. Both are clamped where they are read, not where they
        // are saved.
        internal static Synced<string> Balance;
        internal static Synced<float> Strength;

        // Whether a growing weapon's finisher has to be earned by feeding it first.
        internal static Synced<bool> FinisherGrows;

        // Whether a weapon keeps growing past the top of its road, on a late road of its own.
        internal static Synced<bool> KeepsGrowing;

        // How much a copy is worth at the end of its late road, in percent. Unset is 10%; the floor is 1.
        internal static Synced<float> LateBonus;

        // The least a late road reaches to, in kills.
        private const int LateKills = 1200;

        // How far a late road climbs past its road's own top kill.
        private const int LateStretch = OldKills;

        private const float GateRipe = 0.75f;
        private const float GateTellEvery = 120f;
        private const int MostRecent = 16;

        private static readonly string[] Bosses =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        private static readonly float[] ByBosses = { 0.25f, 0.4f, 0.5f, 0.62f, 0.75f, 0.87f, 0.95f, 1f };

        private static float _gateToldAt = -1000f;
        private static float _mightAt = -10f;
        private static float _might = 1f;
        private static Player _wornBy;
        private static int _wornFrame = -1;
        private static readonly List<ItemDrop.ItemData> WornNow = new List<ItemDrop.ItemData>(4);

        private static bool LateOn
        {
            get { return KeepsGrowing != null && KeepsGrowing.Value; }
        }

        private static float LateMost
        {
            // The option is clamped to 1..25 percent when it is read. When the option is absent,
            // the late road is worth 10%.
            get { return LateBonus != null ? Mathf.Clamp(LateBonus.Value, 1f, 25f) / 100f : 0.1f; }
        }

        /// <summary>The most a late road holds, with Kills being what it starts from.</summary>
        private static int LateCap(LegendGrow grow)
        {
            // A road with Kills at or beyond 1000 gets exactly LateStretch more than its top. A
            // shorter road is stretched out to 1200.
            return grow == null ? 0 : Mathf.Max(grow.Kills + LateStretch, LateKills);
        }

        /// <summary>
        /// How far along a late road is, as a share of its whole. Everything up to the road's own top
        /// changes nothing here.
        /// </summary>
        private static float LateShare(LegendGrow grow, int fed)
        {
            return grow != null && fed > grow.Kills
                ? Mathf.Clamp01((fed - grow.Kills) / (float)Mathf.Max(1, LateCap(grow) - grow.Kills))
                : 0f;
        }

        /// <summary>
        /// The extra share of a hit owed to kills past a road's own top. Zero while the option is off,
        /// the piece does not grow, or its road is not yet ridden to the top.
        /// </summary>
        internal static float Late(ItemDrop.ItemData item)
        {
            if (!LateOn || item == null)
                return 0f;
            LegendGrow grow = GrowOf(item);
            return grow == null ? 0f : LateShare(grow, Fed(item)) * LateMost;
        }

        /// <summary>
        /// The row printed past the road: how much it adds, what it is worth at most, and how far along
        /// it is toward the late cap. Blank while there is nothing to say.
        /// </summary>
        internal static string LateLine(ItemDrop.ItemData item)
        {
            if (!LateOn || item == null)
                return "";
            LegendGrow grow = GrowOf(item);
            int fed = Fed(item);
            // The row is shown from the road's top onward, showing 0% at exactly the top, because
            // LateShare needs fed greater than Kills to move.
            return grow == null || fed < grow.Kills
                ? ""
                : Loc.T(
                    "legend_late_line",
                    Mathf.RoundToInt(LateShare(grow, fed) * LateMost * 100f).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(LateMost * 100f).ToString(CultureInfo.InvariantCulture),
                    fed.ToString(CultureInfo.InvariantCulture),
                    LateCap(grow).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The feed past the road's top: counted to the late cap, and announced whenever the whole
        /// percent it adds goes up.
        /// </summary>
        private static void FeedLate(
            Player player, ItemDrop.ItemData item, Legend legend, LegendGrow grow, int was, int worth)
        {
            int cap = LateCap(grow);
            if (was >= cap)
                return;

            // Every kill adds at least 1 and the tally never passes the late cap. For example, a
            // 200-kill road caps at max(400, 1200) = 1200, so its late share climbs over 1000
            // kills.
            int now = Mathf.Min(cap, was + Mathf.Max(1, worth));
            item.m_customData[Tally] = now.ToString(CultureInfo.InvariantCulture);
            Version++;
            item.m_customData[Counted] = "1";

            // Compares floored whole percents before and after, so the message fires only as a new
            // percent is crossed, never more than once per feed.
            int earlierPct = Mathf.FloorToInt(LateShare(grow, was) * LateMost * 100f);
            int newPct = Mathf.FloorToInt(LateShare(grow, now) * LateMost * 100f);
            if (newPct > earlierPct)
            {
                player.Message(
                    MessageHud.MessageType.TopLeft,
                    Loc.T("legend_late_step", SupporterLegendaries.NameOf(legend), newPct.ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Whether growth is held back: under Progression, until the owner has beaten the boss of the
        /// slot's tier.
        /// </summary>
        internal static bool Gated(Legend legend)
        {
            return Balance != null && Balance.Value == "Progression"
                && legend != null && !LegendRumours.TierBeaten(legend);
        }

        /// <summary>
        /// The balance mode's strength for supporter weapons, 1 being full, refreshed at most every two
        /// seconds.
        /// </summary>
        internal static float Might()
        {
            // Asked several times a frame, and every answer is a pass over the bosses beaten; the answer
            // moves only when one of those falls.
            if (Time.time - _mightAt < 2f)
                return _might;
            // Time is stamped before Work runs. Switching the mode can go unseen for up to 2
            // seconds.
            _mightAt = Time.time;
            _might = Work();
            return _might;
        }

        /// <summary>The share the owner's progress opens, full being the last boss.</summary>
        internal static float ProgressShare()
        {
            // Beaten can reach 7, which indexes the last entry, 1. ByBosses has one more entry
            // than Bosses so that "none beaten" has its own share of 0.25.
            return ByBosses[Mathf.Clamp(Beaten(), 0, ByBosses.Length - 1)];
        }

        internal static float Might(ItemDrop.ItemData item)
        {
            // Heirloom answers with its own reading.
            if (LegendHeirloom.On && item != null)
                return LegendHeirloom.Might(item);

            float floor = Might();
            // Only under Progression does a growing piece earn more than its mode's floor.
            if (Balance == null || Balance.Value != "Progression")
                return floor;
            LegendGrow grow = GrowOf(item);
            if (grow == null)
                return floor;

            // How far the piece has been fed, capped by the share of the next boss tier and never below
            // the current one.
            float next = ByBosses[Mathf.Clamp(Beaten() + 1, 0, ByBosses.Length - 1)];
            // Feeding can carry a piece at most to the next boss tier's share. For example, with 2
            // bosses beaten the floor is 0.5 and the cap is 0.62, whatever the step reads.
            return Mathf.Max(floor, Mathf.Min(Step(grow, Fed(item)), next));
        }

        /// <summary>How many of the bosses the world has beaten.</summary>
        internal static int Beaten()
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null)
                return 0;
            int beaten = 0;
            foreach (string key in Bosses)
                if (zone.GetGlobalKey(key))
                    beaten++;
            return beaten;
        }

        /// <summary>The balance mode's standing reading, without asking which piece it is for.</summary>
        private static float Work()
        {
            switch (Balance == null ? "As made" : Balance.Value)
            {
                case "Progression":
                    return ByBosses[Mathf.Clamp(Beaten(), 0, ByBosses.Length - 1)];
                case "Gentle":
                    return 0.6f;
                case "Mighty":
                    return 1.5f;
                case "Custom":
                    // The custom strength is read as a percent, clamped to 25..300, so Might lies
                    // between 0.25 and 3.
                    return Mathf.Clamp(Strength != null ? Strength.Value : 100f, 25f, 300f) / 100f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Whether a piece's finisher belongs to it yet. Always true unless this is switched on and the
        /// piece grows; a growing piece earns it at the top of its road.
        /// </summary>
        internal static bool FinisherEarned(ItemDrop.ItemData item)
        {
            // Under waking, the finisher opens at waking level 5.
            if (LegendWaking.On && GrowOf(item) != null)
                return LegendWaking.Opens(item, 5);
            // The waking rule is checked first and overrides the option. A non-growing piece
            // always has its finisher.
            if (item == null || FinisherGrows == null || !FinisherGrows.Value)
                return true;
            LegendGrow grow = GrowOf(item);
            return grow == null || Fed(item) >= grow.Kills;
        }

        /// <summary>What the finisher row prints: points fed over the points the finisher needs.</summary>
        internal static string FinisherLeft(ItemDrop.ItemData item)
        {
            LegendGrow grow = GrowOf(item);
            int need = grow != null ? grow.Kills : 0;
            if (grow != null && LegendWaking.On && LegendWaking.SpecialPercent < 100)
                need = Mathf.Min(
                    grow.Kills, Mathf.CeilToInt(grow.Kills * Mathf.Pow(LegendWaking.SpecialPercent / 100f, 1.3888888f)));
            return Fed(item).ToString(CultureInfo.InvariantCulture) + " / " + need.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>How far a piece has been fed, in the same currency a kill pays out in.</summary>
        internal static int Fed(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null)
                return 0;
            string raw;
            if (!item.m_customData.TryGetValue(Tally, out raw))
                return 0;

            int value;
            // A tally that is negative or cannot be parsed counts as 0. The Counted marker is left
            // alone, so the old-road rescale below still applies to what is read.
            value = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? Mathf.Max(0, value) : 0;
            // Only a tally never rewritten since the Counted marker existed is rescaled. For
            // example, 100 fed on a 400-kill road reads as 100 * 400 / 200 = 200. Every write sets
            // Counted, so the rescale happens at most once in effect.
            if (value > 0 && !item.m_customData.ContainsKey(Counted))
            {
                // A tally written against the old fixed road length is scaled to this road's length.
                LegendGrow old = GrowOf(item);
                if (old != null && old.Kills != OldKills)
                    value = Mathf.RoundToInt(value * (float)old.Kills / OldKills);
            }
            return value;
        }

        /// <summary>What killing this is worth: its level, or a fixed amount for a boss.</summary>
        internal static int Worth(Character victim)
        {
            // A null victim, such as a feed with no known killer, is worth one kill.
            if (victim == null)
                return 1;
            if (victim.IsBoss())
                return BossWorth;
            return Mathf.Max(1, victim.GetLevel());
        }

        /// <summary>
        /// Console: fill a piece to a share of its road. Any share above zero also marks the piece awake.
        /// </summary>
        internal static string Set(ItemDrop.ItemData item, float share)
        {
            LegendGrow grow = GrowOf(item);
            if (grow == null || item.m_customData == null)
                return Loc.T("legend_command_grow_none");

            float fraction = LegendWaking.On
                ? Mathf.Pow(Mathf.Clamp01(share), 1.3888888f)
                : Mathf.Clamp01(share);
            // Subtracting 0.0001 keeps a share that is already a whole number of kills from
            // rounding up by float error. Under waking, the share is inverted through the curve,
            // so it names the curve reading rather than the kill count.
            int value = Mathf.Min(grow.Kills, Mathf.CeilToInt(grow.Kills * fraction - 0.0001f));
            item.m_customData[Tally] = value.ToString(CultureInfo.InvariantCulture);
            Version++;
            item.m_customData[Counted] = "1";
            if (share > 0f)
                item.m_customData["MP_legend_woke"] = "1";

            return Loc.T(
                "legend_command_grown",
                item.m_shared.m_name,
                Mathf.RoundToInt(Mathf.Clamp01(share) * 100f).ToString(CultureInfo.InvariantCulture),
                value.ToString(CultureInfo.InvariantCulture),
                grow.Kills.ToString(CultureInfo.InvariantCulture));
        }

        private static LegendGrow GrowOf(ItemDrop.ItemData item)
        {
            Legend legend = item == null ? null : SupporterLegendaries.Of(item.m_shared);
            return legend == null ? null : legend.Grow;
        }

        /// <summary>How far along a legend is, 0 to 1.</summary>
        private static float Step(LegendGrow grow, int fed)
        {
            // A road with Kills at 0 or below divides by 1, so any feed reads as full.
            return grow == null ? 1f : Mathf.Clamp01(fed / (float)Mathf.Max(1, grow.Kills));
        }

        /// <summary>The damage share of a legend at a point along it.</summary>
        internal static float Share(Legend legend, int fed)
        {
            LegendGrow grow = legend == null ? null : legend.Grow;
            // The floor is the damage share at zero kills. The curve's 0.72 power makes early
            // kills count most. For example, halfway along a road with floor 0.4 gives 0.4 + 0.6 *
            // 0.5^0.72, about 0.77.
            return grow == null ? 1f : grow.Floor + (1f - grow.Floor) * Mathf.Pow(Step(grow, fed), Curve);
        }

        /// <summary>The curve's reading of a road without its floor, 0 to 1.</summary>
        internal static float Woken(LegendGrow grow, int fed)
        {
            return grow == null ? 1f : Mathf.Pow(Step(grow, fed), Curve);
        }

        /// <summary>How far along a piece is as a round number, for naming.</summary>
        internal static int Ripe(Legend legend, int fed)
        {
            return LegendWaking.On
                ? Mathf.RoundToInt(Woken(legend != null ? legend.Grow : null, fed) * 100f)
                : Mathf.RoundToInt(Share(legend, fed) * 100f);
        }

        /// <summary>Projectile size and area per step.</summary>
        internal static float Loud(Legend legend, int fed)
        {
            return legend != null && legend.Grow != null
                ? LoudFloor + (LoudTop - LoudFloor) * Step(legend.Grow, fed)
                : 1f;
        }

        internal static float Loud(ItemDrop.ItemData item)
        {
            return LegendWaking.Loud(item, Loud(SupporterLegendaries.Of(item), Fed(item)));
        }

        internal static float Reach(Legend legend, int fed)
        {
            return legend != null && legend.Grow != null
                ? ReachFloor + (ReachTop - ReachFloor) * Step(legend.Grow, fed)
                : 1f;
        }

        internal static float Reach(ItemDrop.ItemData item)
        {
            return Reach(SupporterLegendaries.Of(item), Fed(item));
        }

        /// <summary>How far along a growing piece is; full where it grows nothing.</summary>
        internal static float Grown(ItemDrop.ItemData item)
        {
            return Step(GrowOf(item), Fed(item));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static void GrownFlight(Projectile __instance, ItemDrop.ItemData item)
        {
            if (__instance == null || item == null)
                return;
            Legend legend = SupporterLegendaries.Of(item.m_shared);
            // Only this add-on's own projectiles, recognised by name prefix, are resized. Other
            // projectiles fired through a growing item keep the game's size.
            if (legend == null || legend.Grow == null || !__instance.gameObject.name.StartsWith("MP_Legend_", StringComparison.Ordinal))
                return;

            int fed = Fed(item);
            // Loud runs 0.45 to 1.34 times scale over the road, and Reach runs 0.55 to 1.26 times
            // area. These follow the plain step, not the curve.
            __instance.transform.localScale *= Loud(legend, fed);
            __instance.m_aoe *= Reach(legend, fed);
        }

        /// <summary>Count a kill into the piece that did it.</summary>
        internal static void Feed(Player player, ItemDrop.ItemData item)
        {
            Feed(player, item, null);
        }

        internal static void Feed(Player player, ItemDrop.ItemData item, Character victim)
        {
            Feed(player, item, victim, false);
        }

        /// <param name="quiet">Fewer messages. Used where more than one piece is fed for one kill -- the
        /// worn pieces -- so a step does not read once per piece.</param>
        internal static void Feed(Player player, ItemDrop.ItemData item, Character victim, bool quiet)
        {
            Feed(player, item, victim, Worth(victim), quiet);
        }

        /// <summary>Whether this piece has already been fed for this victim.</summary>
        internal static bool FedFor(ItemDrop.ItemData item, Character victim)
        {
            if (item == null || victim == null)
                return false;
            foreach (KeyValuePair<ItemDrop.ItemData, Character> seen in FedOn)
                if (ReferenceEquals(seen.Key, item) && seen.Value == victim)
                    return true;
            return false;
        }

        internal static void Feed(Player player, ItemDrop.ItemData item, Character victim, int worth, bool quiet)
        {
            if (player == null || item == null || item.m_customData == null)
                return;
            // One feed per piece per victim, whichever path gets there first.
            if (victim != null)
            {
                // FedOn compares pieces by reference and victims by equality. A victim that falls
                // out of the last 16 pairs could be fed again.
                if (FedFor(item, victim))
                    return;
                FedOn.Enqueue(new KeyValuePair<ItemDrop.ItemData, Character>(item, victim));
                while (FedOn.Count > MostRecent)
                    FedOn.Dequeue();
            }
            Legend legend = SupporterLegendaries.Of(item.m_shared);
            LegendGrow grow = legend != null ? legend.Grow : null;
            if (grow == null)
                return;

            // A piece that has not woken yet grows nothing; the kill goes to waking it instead.
            if (!LegendWaking.Awake(item))
            {
                LegendWaking.Slain(player, item, victim);
                return;
            }

            // The late road is checked before gating and before the waking level is read. A piece
            // at its top is never held back by the boss gate.
            int was = Fed(item);
            if (was >= grow.Kills)
            {
                // At the road's top, only the late road can take more.
                if (LateOn)
                    FeedLate(player, item, legend, grow, was, worth);
                return;
            }

            // Captured before the feed raises it.
            int level = LegendWaking.Level(item);
            int now = Mathf.Min(grow.Kills, was + Mathf.Max(1, worth));
            if (Gated(legend))
            {
                // How far a gated piece may grow before its tier's boss is beaten.
                int ripe = Mathf.Min(grow.Kills, Mathf.CeilToInt(grow.Kills * Mathf.Pow(GateRipe, 1.3888888f)));
                if (was >= ripe)
                {
                    // Said, because otherwise it reads as a dead button.
                    if (!quiet && Time.time - _gateToldAt > GateTellEvery)
                    {
                        _gateToldAt = Time.time;
                        player.Message(
                            MessageHud.MessageType.TopLeft,
                            Loc.T("legend_growth_gated", SupporterLegendaries.NameOf(legend), LegendRumours.TierBoss(legend)));
                    }
                    return;
                }
                // A gated piece below ripe can still land exactly on ripe with one big kill, such
                // as a boss worth 60, but never past it.
                now = Mathf.Min(now, ripe);
            }

            item.m_customData[Tally] = now.ToString(CultureInfo.InvariantCulture);
            Version++;
            item.m_customData[Counted] = "1";

            // Before the message, so the step can name the piece under its new name.
            LegendWaking.Grew(player, item, level);

            // A piece that reaches the top takes the full-road message, and the step and heirloom
            // notices are skipped for that feed.
            if (now >= grow.Kills)
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    quiet
                        ? Loc.T("legend_grown_full_worn", SupporterLegendaries.NameOf(legend))
                        : Loc.T("legend_grown_full"));
                return;
            }

            // Heirloom is told of every feed, quiet or not. Only the percent message is kept back
            // for worn pieces.
            LegendHeirloom.Stepped(player, item, legend, Ripe(legend, was), Ripe(legend, now));

            if (!quiet && Ripe(legend, now) != Ripe(legend, was))
            {
                player.Message(
                    MessageHud.MessageType.TopLeft,
                    string.Format(Loc.T("legend_grown_step"), (Ripe(legend, now).ToString(CultureInfo.InvariantCulture) + "%")));
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new[] { typeof(int), typeof(float) })]
        private static void GrownDamage(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            if (__instance == null)
                return;
            Legend legend = SupporterLegendaries.Of(__instance.m_shared);
            if (legend == null)
                return;
            // Under heirloom the growth step is withheld; heirloom's own reading comes in through Might.
            float growth = legend.Grow == null || LegendHeirloom.On ? 1f : Share(legend, Fed(__instance));
            // The late bonus multiplies on top of growth and mode strength. For example, full
            // growth, Might 1 and a 10% late share give a 1.1 times hit.
            __result.Modify(growth * Might(__instance) * (1f + Late(__instance)));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBaseBlockPower", new[] { typeof(int) })]
        private static void GrownBlock(ItemDrop.ItemData __instance, ref float __result)
        {
            if (__instance == null)
                return;
            Legend legend = SupporterLegendaries.Of(__instance.m_shared);
            if (legend == null)
                return;
            // A growing piece whose road leaves out blocking still scales its block with the
            // mode's Might.
            float growth = legend.Grow == null || !legend.Grow.Block || LegendHeirloom.On
                ? 1f : Share(legend, Fed(__instance));
            __result *= growth * Might(__instance) * (1f + Late(__instance));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDeflectionForce", new[] { typeof(int) })]
        private static void GrownForce(ItemDrop.ItemData __instance, ref float __result)
        {
            if (__instance == null)
                return;
            Legend legend = SupporterLegendaries.Of(__instance.m_shared);
            if (legend == null)
                return;
            float growth = legend.Grow == null || !legend.Grow.Block || LegendHeirloom.On
                ? 1f : Share(legend, Fed(__instance));
            // Deflection force has no late bonus, unlike block power.
            __result *= growth * Might(__instance);
        }

        /// <summary>The equipped worn pieces that grow.</summary>
        internal static List<ItemDrop.ItemData> Worn(Player player)
        {
            var worn = new List<ItemDrop.ItemData>(4);
            FillWorn(player, worn);
            return worn;
        }

        private static void FillWorn(Player player, List<ItemDrop.ItemData> into)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
                return;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || !item.m_equipped)
                    continue;
                Legend legend = SupporterLegendaries.Of(item.m_shared);
                if (legend != null && legend.Worn && legend.Grow != null)
                    into.Add(item);
            }
        }

        /// <summary>Worn, read at most once per frame and player.</summary>
        internal static List<ItemDrop.ItemData> WornCached(Player player)
        {
            // The cache is keyed on both frame and player. A different player in the same frame
            // refills it. Callers get the shared list, which the next refill clears.
            if (_wornFrame != Time.frameCount || _wornBy != player)
            {
                _wornFrame = Time.frameCount;
                _wornBy = player;
                WornNow.Clear();
                FillWorn(player, WornNow);
            }
            return WornNow;
        }

        /// <summary>
        /// A worn growing piece gives only its share of its armour: the missing share, less any late
        /// bonus, is taken off what the game reads.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new[] { typeof(int), typeof(float) })]
        private static void GrownArmour(ItemDrop.ItemData __instance, ref float __result)
        {
            if (__instance == null || __instance.m_shared == null)
                return;
            Legend legend = SupporterLegendaries.Of(__instance.m_shared);
            if (legend == null || !legend.Worn || legend.Grow == null)
                return;

            // Takes off the unearned share of base armour and gives back the late bonus. Once
            // Share is 1 and Late is above 0, the term goes negative and armour rises above base.
            __result -= __instance.m_shared.m_armor * (1f - Share(legend, Fed(__instance)) - Late(__instance));
        }

        /// <summary>
        /// Worn pieces grow from kills by the local player: a hit on a creature that still stands waits
        /// for its death, and a killing hit feeds the worn pieces at once, each victim only once.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void WornGrowth(Character __instance, HitData hit)
        {
            Player local = Player.m_localPlayer;
            if (__instance == null || hit == null || local == null || __instance.IsPlayer() || !GameAccess.ByLocal(hit, local))
                return;
            List<ItemDrop.ItemData> worn = WornCached(local);
            if (worn.Count == 0)
                return;

            // A boss hit is reported to each worn piece on its own.
            if (__instance.IsBoss())
                foreach (ItemDrop.ItemData piece in worn)
                    LegendWaking.Struck(local, piece, __instance);

            // The pieces are copied now, so a later death feeds what was worn at the moment of the
            // hit, not what is worn when it dies.
            ItemDrop.ItemData[] pieces = worn.ToArray();
            if (__instance.GetHealth() > 0f) // Still standing: feed when it dies
            {
                // Registered on every hit that leaves the creature standing. Recent and FedOn stop
                // the repeated callbacks from feeding twice.
                LegendSlain.When(__instance, "worn_growth", (who, __) => WornKill(local, pieces, who));
                return;
            }
            WornKill(local, pieces, __instance);
        }

        private static readonly Queue<Character> Recent = new Queue<Character>(17);

        /// <summary>The recent piece and victim pairs already fed, so one kill feeds a piece once.</summary>
        private static readonly Queue<KeyValuePair<ItemDrop.ItemData, Character>> FedOn =
            new Queue<KeyValuePair<ItemDrop.ItemData, Character>>(17);

        private static void WornKill(Player local, ItemDrop.ItemData[] pieces, Character victim)
        {
            // Recent is a separate guard from FedOn: it stops the whole kill pass, the Killed
            // calls included, from running twice for one victim. That can happen when a finishing
            // hit and the death callback both arrive. It keeps the last 16 victims.
            if (local == null || local != Player.m_localPlayer || ReferenceEquals(victim, null) || Recent.Contains(victim))
                return;
            Recent.Enqueue(victim);
            while (Recent.Count > MostRecent)
                Recent.Dequeue();

            // Quiet per piece, so one kill does not read as several steps.
            foreach (ItemDrop.ItemData piece in pieces)
                Feed(local, piece, victim, true);
            AllarixUlfhednar.Killed(local, victim);
            OdinsAlfodr.Killed(local, victim);
            DalrotiaSkollHati.Killed(local, victim);
            ZalrerexJardvordr.Killed(local, victim);
            JacksDrekarbrynja.Killed(local, victim);
            DalretorSet.Killed(local, victim);
            TelroriaSet.Killed(local, victim);
            WolfMoon.Killed(local, victim);
            MelbelioSparkleguard.Killed(local, victim);
        }
    }
}
