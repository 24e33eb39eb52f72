/*
 * Decides which stages of a growing legendary's powers are open, from a "woke" flag in the item's
 * custom data and the kill count LegendGrowth reports. Level and Early turn that state into a
 * stage number, which Opens, Lets, Mark and the StartAttack postfix compare against each power's
 * stage from Roles or RoleOfCast. A dormant item wakes when its boss fight is recorded by Struck
 * and later resolved by Tick, when Slain sees a boss die, or through Command. Wake also clears the
 * per-frame cache of held-item levels that Lets reads, so the next query rebuilds it. The status
 * text and tooltip marks are built by BaseLine, StagesFrom and Mark, and Burst shows the wake
 * effect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class LegendWaking
    {
        /// <summary>
        /// Key in item.m_customData whose presence alone marks the item as awakened; Wake stores
        /// "1", but only ContainsKey is checked.
        /// </summary>
        internal const string Woke = "MP_legend_woke";

        /// <summary>
        /// When null, On treats the feature as enabled; when set, its value alone decides it.
        /// </summary>
        internal static Synced<bool> StartDormant;
        /// <summary>
        /// Percent at which the Special stage may open early; read only through SpecialPercent.
        /// </summary>
        internal static Synced<float> SpecialAt;

        /// <summary>
        /// Percent thresholds indexed by the stage constants below (Always, Projectile, Secondary,
        /// Combo, Area, Special). The first two are 0 because those stages need no progress.
        /// </summary>
        internal static readonly int[] OpensAt = { 0, 0, 25, 50, 75, 100 };
        /// <summary>
        /// Localisation keys indexed the same way; index 0 (Always) is empty and is never looked
        /// up, since stage lists start at Projectile.
        /// </summary>
        private static readonly string[] StageWords = { "", "legend_stage_projectile", "legend_stage_secondary", "legend_stage_combo", "legend_stage_area", "legend_stage_special" };

        /// <summary>
        /// Rounded and clamped into 25..100; for example 62.6 gives 63 and 10 gives 25. An unset
        /// sync value gives 100, which Early and FinisherWhy read as "no early Special".
        /// </summary>
        internal static int SpecialPercent
        {
            get { return SpecialAt != null ? Mathf.RoundToInt(Mathf.Clamp(SpecialAt.Value, 25f, 100f)) : 100; }
        }

        /// <summary>
        /// False only when the synced switch exists and is false; every gate here then lets
        /// everything through.
        /// </summary>
        internal static bool On
        {
            get { return StartDormant == null || StartDormant.Value; }
        }

        /// <summary>
        /// Stage numbers are ordered, so "stage &lt;= level" is the test for whether a power is
        /// open; Always is open on any item.
        /// </summary>
        internal const int Always = 0;
        internal const int Projectile = 1;
        internal const int Secondary = 2;
        internal const int Combo = 3;
        internal const int Area = 4;
        internal const int Special = 5;

        /// <summary>
        /// Maps each power name to the stage that unlocks it, using ordinal (case-sensitive)
        /// matching. Names missing from the table fall back to Projectile in RoleOf.
        /// </summary>
        private static readonly Dictionary<string, int> Roles = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "charge_bar", Always }, { "kill_growth", Always }, { "glow_and_element", Always },
            { "storm_passive", Always }, { "form_switch", Always }, { "arrowless_bolts", Always },
            { "returning_throw", Always }, { "throw_carrier", Always }, { "worthy_lift", Always },
            { "twin_blades", Always }, { "twin_throw", Always }, { "raven_pair", Always },
            { "moon_pair", Always }, { "bound_blades", Always }, { "swift_blades", Always },
            { "galdr_hands", Always }, { "storm_bar", Always }, { "norn_spear", Always },
            { "norn_greatsword", Always }, { "norn_bow", Always }, { "norn_staff", Always },
            { "norn_jester", Always }, { "skulds_ladle", Always }, { "blood_draw", Always },
            { "fire_name", Always }, { "blood_thirst", Always }, { "awakening", Always },
            { "sun_on_the_hilt", Always }, { "ulfhednar_wear", Always },
            { "wolf_sight", Projectile }, { "pack_hide", Projectile }, { "hunters_stride", Projectile }, { "red_mantle", Projectile },
            { "pack_embers", Secondary }, { "ulfhedinn_fury", Combo },
            { "hugin_munin", Projectile }, { "svalinn_ward", Projectile }, { "gangleri_road", Projectile }, { "baldrs_light", Projectile },
            { "runatal", Secondary }, { "hlidskjalf", Combo },
            { "hati_gaze", Projectile }, { "skolls_ember", Projectile }, { "ember_tracks", Projectile }, { "rime_pelt", Projectile },
            { "twin_fangs", Secondary }, { "sky_swallowed", Combo },
            { "jords_fist", Projectile }, { "stone_skin", Projectile }, { "tremor", Projectile }, { "moss_mend", Projectile },
            { "rootbind", Secondary }, { "heart_of_jord", Combo },
            { "ground_surge", Special },
            { "admin_regalia", Always },
            { "spear_of_jord", Combo },
            { "root_parry", Projectile },
            { "drekis_glare", Projectile }, { "molten_scales", Projectile }, { "wyrm_stride", Projectile }, { "ashen_wings", Projectile },
            { "dragonfire", Secondary }, { "hoard_wrath", Combo }, { "wyrmfall", Special },
            { "nidhoggs_kin", Combo },
            { "jade_seed", Projectile },
            { "taproot", Secondary },
            { "ratatoskr_run", Combo },
            { "askr_bloom", Area },
            { "yggdrasil_rises", Special },
            { "wardens_kin", Always },
            { "sky_spear", Projectile },
            { "wingsweep", Secondary },
            { "wyrm_thunder", Combo },
            { "skyfall", Area },
            { "sky_wyrm", Special },
            { "sky_kin", Always },
            { "brow_gem", Projectile },
            { "coiled_wyrm", Projectile },
            { "talon_step", Projectile },
            { "dragon_wingbeat", Projectile },
            { "spirit_and_flame", Secondary },
            { "sky_dragon", Combo },
            { "soap_bubble", Projectile },
            { "sweep_the_leg", Secondary },
            { "elbow_grease", Combo },
            { "spring_cleaning", Area },
            { "tea_time", Special },
            { "swept_off_their_feet", Always },
            { "tidy_mind", Projectile },
            { "spotless", Projectile },
            { "swift_service", Projectile },
            { "dust_off", Projectile },
            { "house_proud", Secondary },
            { "head_maid", Combo },
            { "gravewind", Projectile },
            { "moon_bleed", Projectile },
            { "fatecleaver", Combo },
            { "garmrs_judgment", Special },
            { "night_the_moon_bled", Always },
            { "hels_gaze", Projectile },
            { "hels_bargain", Projectile },
            { "relentless_hunt", Projectile },
            { "forgotten_shroud", Projectile },
            { "moonfang_thread", Secondary },
            { "bloodmoon_fury", Combo },
            { "ember_heart", Always },
            { "ember_scales", Projectile },
            { "dragons_bite", Secondary },
            { "root_gnaw", Combo },
            { "nidhoggs_breath", Area },
            { "wyrm_wakes", Special },
            { "look_at_me", Projectile },
            { "short_and_stout", Projectile },
            { "glitter_trail", Projectile },
            { "unbothered", Projectile },
            { "ponies_of_doom", Secondary },
            { "laugh_it_off", Combo },
            { "hornswoggle", Secondary },
            { "unicorn_stampede", Area },
            { "big_shiny_finish", Special },
            { "no_encore", Combo },
            { "glitter_storm", Combo },
            { "fourth_wall_poke", Combo },
            { "name_in_lights", Always },
            { "allfather_look", Always },
            { "allfather_gifts", Always },
            { "allfather_thunder", Combo },
            { "sleipnir_charge", Combo },
            { "hugins_storm", Combo },
            { "garmsgin", Combo },
            { "helsjon", Secondary },
            { "manaandi", Combo },
            { "jardarhnefi", Secondary },
            { "fafnisfall", Special },
            { "eldbrot", Combo },
            { "leiftrskref", Area },
            { "thrumuskjalfti", Area },
            { "glodarauga", Combo },
            { "feigdareldr", Combo },
            { "laevahringr", Combo },
            { "helvegr", Combo },
            { "kappasokn", Combo },
            { "hnikarsskur", Combo },
            { "mistildrifa", Combo },
            { "draugagnyr", Combo },
            { "benbrestr", Combo },
            { "blodregn", Combo },
            { "hamarsgja", Combo },
            { "tvisvipr", Combo },
            { "fjotrahrid", Combo },
            { "naudbond", Combo },
            { "reidarthruma", Area },
            { "hornblastr", Secondary },
            { "laudrbylgja", Combo },
            { "logahauss", Secondary },
            { "bolt_on_swing", Projectile },
            { "night_crescent", Projectile },
            { "channel_beam", Projectile },
            { "parry_feathers", Projectile },
            { "raven_feathers", Projectile },
            { "gungnir_spark", Projectile },
            { "chain_dart", Projectile },
            { "frost_arrows", Projectile },
            { "galdr_bolt", Projectile },
            { "aurora_crescent", Projectile },
            { "twin_bolt", Projectile },
            { "vans_flow", Projectile },
            { "thunder_slug", Projectile },
            { "blood_arc", Projectile },
            { "vein_bolt", Projectile },
            { "nine_locks", Projectile },
            { "wayfarers_bolt", Projectile },
            { "berserkr_shade", Projectile },
            { "overthrow_bolt", Projectile },
            { "heart_seeker", Projectile },
            { "shard_burst", Projectile },
            { "unsworn_sprig", Projectile },
            { "mound_call", Projectile },
            { "unclosing_cut", Projectile },
            { "rune_spark", Projectile },
            { "sparks_off_the_boss", Projectile },
            { "hrungnirs_bane", Projectile },
            { "glod_lot", Projectile },
            { "soul_volley", Projectile },
            { "norns_wheel", Projectile },
            { "shockwave_secondary", Secondary },
            { "raven_scatter", Secondary },
            { "moon_turn", Secondary },
            { "wing_beat", Secondary },
            { "shadow_step", Secondary },
            { "chain_hook", Secondary },
            { "frost_wolves", Secondary },
            { "elivagar_torrent", Secondary },
            { "ghost_pass", Secondary },
            { "gagged_jaws", Secondary },
            { "stock_smash", Secondary },
            { "bare_the_blade", Secondary },
            { "runecut", Secondary },
            { "pole_vault", Secondary },
            { "skofnungs_stone", Secondary },
            { "brace_and_crank", Secondary },
            { "regins_cut", Secondary },
            { "overtax", Secondary },
            { "barrow_bough", Secondary },
            { "grave_spike", Secondary },
            { "hognis_oath", Secondary },
            { "whetting", Secondary },
            { "shield_rush", Secondary },
            { "thjalfis_stride", Secondary },
            { "egg_lot", Secondary },
            { "herfjoturr", Secondary },
            { "soul_chain", Secondary },
            { "night_leeches", Secondary },
            { "all_in", Secondary },
            { "wolf_leap", Combo },
            { "vein_rupture", Combo },
            { "beam_every_nth", Combo },
            { "full_moon", Combo },
            { "hearth_ember", Combo },
            { "hall_horn", Combo },
            { "twin_beam", Combo },
            { "twin_burst", Combo },
            { "rolling_thunder", Combo },
            { "blood_marks", Combo },
            { "knife_flurry", Combo },
            { "anvil_strike", Combo },
            { "chain_whip", Combo },
            { "hoarfrost", Combo },
            { "rune_flurry", Combo },
            { "untouched", Combo },
            { "quick_cadence", Combo },
            { "thviti_anchor", Combo },
            { "haglskot", Combo },
            { "three_evils", Combo },
            { "vidofnirs_fall", Combo },
            { "nine_worlds", Combo },
            { "twelve_names", Combo },
            { "sighting", Combo },
            { "taking_the_heart", Combo },
            { "reforge", Combo },
            { "grafting", Combo },
            { "the_dead_march", Combo },
            { "wound_ledger", Combo },
            { "anguish_stream", Combo },
            { "watch_rotation", Combo },
            { "thrudr_palms", Combo },
            { "hlaut_reading", Combo },
            { "volvas_weight", Combo },
            { "eirs_chain", Combo },
            { "fates_thread", Combo },
            { "marked_prey", Combo },
            { "soul_tap", Combo },
            { "blood_debt", Combo },
            { "life_slash", Combo },
            { "storm_howl", Area },
            { "blood_bloom", Area },
            { "starfall", Area },
            { "eclipse", Area },
            { "mead_toast", Area },
            { "echo_spike", Area },
            { "storm_nova", Area },
            { "pack_aegis", Area },
            { "murder_of_crows", Area },
            { "thunder_answer", Area },
            { "storm_call", Area },
            { "chain_reel", Area },
            { "blizzard_volley", Area },
            { "ymir_fall", Area },
            { "aurora_whirl", Area },
            { "lyngvi_mire", Area },
            { "lantern_flare", Area },
            { "dvalins_ransom", Area },
            { "sinmaras_chest", Area },
            { "roads_end", Area },
            { "mound_wake", Area },
            { "flat_calm", Area },
            { "opened", Area },
            { "hondgemot", Area },
            { "greenwood", Area },
            { "hanged_mans_words", Area },
            { "hjadningavig", Area },
            { "war_weather", Area },
            { "painted_ward", Area },
            { "megingjord", Area },
            { "steinn_lot", Area },
            { "norn_scythe", Area },
            { "norn_maul", Area },
            { "quick_as_thought", Area },
            { "dulled_edges", Area },
            { "raise_the_morgen", Area },
            { "sky_rain_on_full_bar", Area },
            { "wild_hunt", Special },
            { "red_feast", Special },
            { "eye_beam", Special },
            { "thunderclap", Special },
            { "ravens_flight", Special },
            { "thunder_wrath", Special },
            { "gleipnir", Special },
            { "ice_lance", Special },
            { "ginnungagap", Special },
            { "shade_dance", Special },
            { "loose_the_wolf", Special },
            { "gjallarskot", Special },
            { "twin_cast", Special },
            { "svafrlamis_doom", Special },
            { "gates_of_death", Special },
            { "hel_gate_ride", Special },
            { "kraki_hoard", Special },
            { "cliff_hail", Special },
            { "fafnirs_blood", Special },
            { "wyrm_head", Special },
            { "baldrs_bane", Special },
            { "valfodrs_muster", Special },
            { "dains_legacy", Special },
            { "fridthjofs_answer", Special },
            { "hall_of_the_slain", Special },
            { "bilskirnir", Special },
            { "lot_is_cast", Special },
            { "forsetis_judgment", Special },
            { "orlog", Special },
            { "blood_ritual", Special },
            { "fenrir_breath", Special },
            { "bloodstorm", Special },
        };

        /// <summary>
        /// A null or unlisted name gives Projectile, so an unknown power still needs at least the
        /// first stage.
        /// </summary>
        internal static int RoleOf(string power)
        {
            int role;
            return power != null && Roles.TryGetValue(power, out role) ? role : Projectile;
        }

        /// <summary>
        /// Maps a cast trigger to a stage. A null or unknown trigger falls to the default and gives
        /// Projectile.
        /// </summary>
        internal static int RoleOfCast(string trigger)
        {
            switch (trigger)
            {
                case "swing": return Projectile;
                case "parry": case "block": case "secondary": return Secondary;
                case "every_nth": case "hit": case "link": return Combo;
                case "held_draw": case "kill": return Area;
                case "full_bar": case "moonrise_star": case "moonrise_arrow": return Special;
                case "hurt": return Secondary;
                case "while_worn": return Always;
                default: return Projectile;
            }
        }

        /// <summary>
        /// Nesting depth of Begin/EndForge calls. While it is above zero, Lets opens every power.
        /// </summary>
        private static int _forging;

        internal static void BeginForge() { _forging++; }

        /// <summary>
        /// Clamped at zero, so an extra EndForge cannot push the count negative and block a later
        /// BeginForge.
        /// </summary>
        internal static void EndForge() { _forging = Mathf.Max(0, _forging - 1); }

        /// <summary>
        /// Yields null both for items that are not supporter legendaries and for legendaries
        /// without growth data; legend is set in either case so callers can reuse it.
        /// </summary>
        private static LegendGrow GrowOf(ItemDrop.ItemData item, out Legend legend)
        {
            legend = item == null || item.m_shared == null ? null : SupporterLegendaries.Of(item.m_shared);
            return legend == null ? null : legend.Grow;
        }

        /// <summary>
        /// Items that cannot grow, or any item while the feature is off, count as awake. A growable
        /// item is awake once flagged or once it has any recorded kills.
        /// </summary>
        internal static bool Awake(ItemDrop.ItemData item)
        {
            Legend legend;
            if (!On || GrowOf(item, out legend) == null) return true;
            return Flagged(item) || LegendGrowth.Fed(item) > 0;
        }

        private static bool Flagged(ItemDrop.ItemData item)
        {
            return item.m_customData != null && item.m_customData.ContainsKey(Woke);
        }

        /// <summary>
        /// Checks run in order. Feature off or no growth data gives Special (everything open). An
        /// unflagged item with no kills gives Always. An unflagged item with kills gives Special. A
        /// flagged item at or past grow.Kills gives Special. Otherwise the woken fraction picks the
        /// stage. The +0.001 keeps a fraction such as 0.25 from landing just under 25 after float
        /// rounding. Example: Woken 0.6 gives 60.001, which passes 50 but not 75, so the result is
        /// Combo.
        /// </summary>
        internal static int Level(ItemDrop.ItemData item)
        {
            if (!On) return Special;
            Legend legend;
            var grow = GrowOf(item, out legend);
            if (grow == null) return Special;
            int kills = LegendGrowth.Fed(item);
            if (!Flagged(item) && kills <= 0) return Always;
            if (!Flagged(item)) return Special;
            if (kills >= grow.Kills) return Special;
            float percent = LegendGrowth.Woken(grow, kills) * 100f + 0.001f;
            if (percent >= OpensAt[Area]) return Area;
            if (percent >= OpensAt[Combo]) return Combo;
            return percent >= OpensAt[Secondary] ? Secondary : Projectile;
        }

        /// <summary>
        /// A null item opens everything. Special can also open before Level reaches it through
        /// Early.
        /// </summary>
        internal static bool Opens(ItemDrop.ItemData item, int role)
        {
            return role <= Always || item == null || role <= Level(item) || (role == Special && Early(item));
        }

        /// <summary>
        /// True only when the feature is on, the early threshold is below 100, the item is flagged
        /// and its woken percent has reached that threshold. Example: with SpecialPercent 60 and
        /// Woken 0.62, 62.001 &gt;= 60 gives true.
        /// </summary>
        internal static bool Early(ItemDrop.ItemData item)
        {
            if (!On || item == null || SpecialPercent >= 100 || !Flagged(item)) return false;
            Legend legend;
            var grow = GrowOf(item, out legend);
            if (grow == null) return false;
            int kills = LegendGrowth.Fed(item);
            return LegendGrowth.Woken(grow, kills) * 100f + 0.001f >= SpecialPercent;
        }

        /// <summary>
        /// Works from the Legend rather than the item, so it relies on the held-item cache. A
        /// legend the local player is not holding or throwing gets Special from HeldLevel and is
        /// never blocked.
        /// </summary>
        internal static bool Lets(Legend legend, string power)
        {
            if (_forging > 0 || legend == null || legend.Grow == null || !On) return true;
            int role = RoleOf(power);
            return role <= Always || role <= HeldLevel(legend) || (role == Special && HeldSoon(legend));
        }

        /// <summary>
        /// HeldLevel is called first only to refresh the cache for this frame; its return value is
        /// ignored.
        /// </summary>
        private static bool HeldSoon(Legend legend)
        {
            HeldLevel(legend);
            for (int i = 0; i < HeldLegends.Length; i++)
            {
                if (ReferenceEquals(HeldLegends[i], legend)) return HeldEarly[i];
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the three slots at most once per rendered frame: right hand, left hand, then
        /// the item in flight from ReturningThrow. If one legend fills several slots, the first
        /// slot's level wins. Wake sets _heldFrame to -1 to force a rebuild.
        /// </summary>
        private static int HeldLevel(Legend legend)
        {
            if (_heldFrame != Time.frameCount)
            {
                _heldFrame = Time.frameCount;
                Player player = Player.m_localPlayer;
                Remember(0, player != null ? player.RightItem : null);
                Remember(1, player != null ? player.LeftItem : null);
                Remember(2, player != null ? ReturningThrow.Flying(player) : null);
            }
            for (int i = 0; i < HeldLegends.Length; i++)
            {
                if (ReferenceEquals(HeldLegends[i], legend)) return HeldLevels[i];
            }
            return Special;
        }

        /// <summary>
        /// Empty or non-legendary slots store a null legend with Special and no early flag, so they
        /// never match and never block.
        /// </summary>
        private static void Remember(int slot, ItemDrop.ItemData item)
        {
            Legend legend = item == null || item.m_shared == null ? null : SupporterLegendaries.Of(item.m_shared);
            HeldLegends[slot] = legend;
            HeldLevels[slot] = legend == null ? Special : Level(item);
            HeldEarly[slot] = legend != null && Early(item);
        }

        /// <summary>
        /// Returns the grown value for awake items and the fixed dormant value (0.25) otherwise.
        /// </summary>
        internal static float Loud(ItemDrop.ItemData item, float grown)
        {
            return Awake(item) ? grown : DormantLoud;
        }

        /// <summary>
        /// Appends the late-growth and heirloom lines only when they are non-empty, each on its own
        /// line.
        /// </summary>
        internal static string Line(ItemDrop.ItemData item, Legend legend)
        {
            string line = BaseLine(item, legend);
            string late = LegendGrowth.LateLine(item);
            string heirloom = LegendHeirloom.Line(item);
            line = late.Length == 0 ? line : line + "\n" + late;
            return heirloom.Length == 0 ? line : line + "\n" + heirloom;
        }

        /// <summary>
        /// The ripeness percent from Ripe is formatted once with the invariant culture and reused
        /// below.
        /// </summary>
        private static string BaseLine(ItemDrop.ItemData item, Legend legend)
        {
            int kills = LegendGrowth.Fed(item);
            string pct = LegendGrowth.Ripe(legend, kills).ToString(CultureInfo.InvariantCulture);
            // With the feature off, shows plain growth; here the percent gets a "%" suffix, which
            // the awake line below does not add.
            if (!On)
            {
                return Loc.T("legend_grown_line", pct + "%", kills.ToString(CultureInfo.InvariantCulture));
            }
            // A dormant item lists every stage: the Projectile word is passed on its own and the
            // rest come from StagesFrom(Secondary).
            if (!Awake(item))
            {
                return Loc.T("legend_dormant_line") + "\n"
                    + Loc.T("legend_dormant_stages", Loc.T(StageWords[Projectile]), StagesFrom(Secondary));
            }
            int level = Level(item);
            if (level >= Special)
            {
                return Loc.T("legend_awake_whole", kills.ToString(CultureInfo.InvariantCulture));
            }
            // An awake, unfinished item sits between Projectile and Area, so need is Secondary
            // through Special. The Special threshold shown is the lower of SpecialPercent and 100.
            // Example: level Combo gives need Area at 75, then the "after" line lists Special.
            int need = level + 1;
            string line = Loc.T("legend_awake_line", pct, kills.ToString(CultureInfo.InvariantCulture),
                Loc.T(StageWords[need]), (need >= Special ? Mathf.Min(SpecialPercent, OpensAt[Special]) : OpensAt[need]).ToString(CultureInfo.InvariantCulture));
            if (need < Special)
            {
                line += "\n" + Loc.T("legend_awake_after", StagesFrom(need + 1));
            }
            return line;
        }

        /// <summary>
        /// Lists stages from first (never below Projectile) through Special, joined with ", ".
        /// Special shows the early threshold when it is lower. Example: first Secondary with
        /// SpecialPercent 60 gives the entries 25, 50, 75 and 60 in that order.
        /// </summary>
        private static string StagesFrom(int first)
        {
            var stages = new List<string>();
            for (int stage = Mathf.Max(first, Projectile); stage <= Special; stage++)
            {
                stages.Add(Loc.T("legend_stage_at", Loc.T(StageWords[stage]),
                    (stage >= Special ? Mathf.Min(SpecialPercent, OpensAt[Special]) : OpensAt[stage]).ToString(CultureInfo.InvariantCulture)));
            }
            return string.Join(", ", stages.ToArray());
        }

        private const string AsleepColour = "#8a8f99";

        /// <summary>
        /// Open powers and empty lines pass through unchanged. Otherwise the reason is an asleep
        /// message with the stage's threshold for an awake item, or a dormant message. role is
        /// clamped into the table's range before indexing OpensAt.
        /// </summary>
        internal static string Mark(string line, ItemDrop.ItemData item, int role)
        {
            if (string.IsNullOrEmpty(line) || item == null || Opens(item, role)) return line;
            string reason = Awake(item)
                ? Loc.T("legend_power_asleep", (role >= Special ? Mathf.Min(SpecialPercent, OpensAt[Special]) : OpensAt[Mathf.Clamp(role, Always, Special)]).ToString(CultureInfo.InvariantCulture))
                : Loc.T("legend_power_dormant");
            // Each non-empty line gets its own colour tag so the markup stays balanced across
            // newlines. The reason goes inside the last line's tag, and empty lines keep their
            // newline without a tag.
            string[] lines = line.Split('\n');
            // The extra 40 characters of capacity leave room for the added tags.
            var text = new StringBuilder(line.Length + reason.Length + 40);
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) text.Append('\n');
                if (lines[i].Length == 0) continue;
                text.Append("<color=").Append(AsleepColour).Append('>').Append(lines[i]);
                if (i == lines.Length - 1) text.Append(' ').Append(reason);
                text.Append("</color>");
            }
            return text.ToString();
        }

        /// <summary>
        /// Explains why the finisher is closed: a dormant item comes first. Otherwise the message
        /// depends on whether an early Special threshold below 100 is configured, and reports what
        /// FinisherLeft says is still needed.
        /// </summary>
        internal static string FinisherWhy(ItemDrop.ItemData item)
        {
            if (On && !Awake(item))
            {
                return Loc.T("legend_finisher_dormant");
            }
            if (SpecialPercent >= 100)
            {
                return Loc.T("legend_finisher_unearned", LegendGrowth.FinisherLeft(item));
            }
            return Loc.T("legend_finisher_soon", LegendGrowth.FinisherLeft(item), SpecialPercent.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Callers pass the level read before growth. A message is shown only when the level rose
        /// past Projectile, and only Special goes to the top-left feed. Example: wasLevel Secondary
        /// and now Combo gives a centre message naming the Combo stage.
        /// </summary>
        internal static void Grew(Player player, ItemDrop.ItemData item, int wasLevel)
        {
            if (player == null || item == null || !On) return;
            int now = Level(item);
            if (now <= wasLevel || now <= Projectile) return;
            Legend legend = SupporterLegendaries.Of(item.m_shared);
            string name = legend != null ? SupporterLegendaries.NameOf(legend) : item.m_shared.m_name;
            player.Message(now >= Special ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center,
                Loc.T("legend_stage_woke", name, Loc.T(StageWords[now])));
            Plugin.Detail("Supporter legendaries: " + (legend != null ? legend.Prefab : "a legendary") + " grew into stage " + now + ".");
        }

        /// <summary>
        /// Returns false without change for items that lack custom data or cannot grow. The flag is
        /// written and the growth version bumped even when the item was already awake.
        /// </summary>
        internal static bool Wake(Player player, ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null) return false;
            Legend legend;
            if (GrowOf(item, out legend) == null) return false;
            bool awake = Awake(item);
            item.m_customData[Woke] = "1";
            LegendGrowth.Version++;
            // Forces HeldLevel to rebuild its cache on the next query, so Lets sees the new level
            // in the same frame.
            _heldFrame = -1;
            // Already-awake items with the feature on return false with no log or effects; with
            // the feature off, waking is still logged and reported as new.
            if (awake && On) return false;
            Plugin.Log.LogInfo("Supporter legendaries: " + legend.Prefab + " was awakened and grows from here.");
            // Only the local player sees the message and burst; for anyone else the result is
            // still true.
            if (player == null || player != Player.m_localPlayer) return true;
            player.Message(MessageHud.MessageType.Center, Loc.T("legend_awakened", SupporterLegendaries.NameOf(legend)));
            Flash(player, legend);
            return true;
        }

        /// <summary>
        /// Uses the legend's Lit colour unless its alpha is zero, in which case the halo colour is
        /// used.
        /// </summary>
        private static void Flash(Player player, Legend legend)
        {
            Burst(player, legend.Lit.a > 0f ? legend.Lit : legend.HaloColour, 1f);
        }

        /// <summary>
        /// Effect prefab names plus scale, lifetime, tint and brightness caps shared by Burst and
        /// Hush.
        /// </summary>
        private const string BurstRing = "fx_DvergerMage_Nova_ring";
        private const string BurstSpark = "vfx_HitSparks";
        private const float BurstRingSize = 0.55f;
        private const float BurstSparkSize = 0.6f;
        private const float BurstLife = 1.4f;
        private const float BurstPuffLife = 0.9f;
        private const float BurstGlow = 1.2f;
        private const float BurstScreen = 0.08f;
        private const float BurstLamp = 0.5f;
        private const string WakeSound = "sfx_staffspiritcaller_cast";

        /// <summary>
        /// Holds the objects spawned by the most recent Burst; each Burst clears it before
        /// spawning.
        /// </summary>
        internal static readonly List<GameObject> LastBurst = new List<GameObject>(2);

        /// <summary>
        /// Spawns a ground ring at the feet and sparks at the chest, both scaled by size, and plays
        /// the wake sound. Any exception is logged as a warning, so a failed effect never
        /// interrupts the caller.
        /// </summary>
        internal static void Burst(Player player, Color tone, float size)
        {
            if (player == null) return;
            try
            {
                Vector3 chest = player.GetCenterPoint();
                LastBurst.Clear();
                Hush(LegendFx.Steady(BurstRing, player.transform.position, Quaternion.identity, BurstRingSize * size, BurstLife, FxNear.Ground), tone);
                Hush(LegendFx.Steady(BurstSpark, chest, Quaternion.identity, BurstSparkSize * size, BurstLife, FxNear.Hand), tone);
                OdinsTwinBlades.Show(WakeSound, chest);
            }
            catch (Exception caught)
            {
                LegendKit.Warn("the awakening could not be shown", caught);
            }
        }

        /// <summary>
        /// Null spawns are skipped. The particle and light settings include inactive children, and
        /// every change only lowers a value: looping is turned off, particle lifetime is capped at
        /// 0.9, maximum particle size at 0.08 and light intensity at 0.5.
        /// </summary>
        private static void Hush(GameObject made, Color tone)
        {
            if (made == null) return;
            LastBurst.Add(made);
            LegendKit.Drench(made, tone, BurstGlow);
            foreach (ParticleSystem puff in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = puff.main;
                main.loop = false;
                main.startLifetimeMultiplier = Mathf.Min(main.startLifetimeMultiplier, BurstPuffLife);
                ParticleSystemRenderer capped = puff.GetComponent<ParticleSystemRenderer>();
                // Unity measures maxParticleSize as a fraction of the viewport, so this keeps
                // particles from filling the screen near the camera.
                if (capped != null) capped.maxParticleSize = Mathf.Min(capped.maxParticleSize, BurstScreen);
            }
            foreach (Light lamp in made.GetComponentsInChildren<Light>(true))
            {
                lamp.intensity = Mathf.Min(lamp.intensity, BurstLamp);
            }
        }

        /// <summary>
        /// Postfix on attack start, for the local player only. It runs only when the attack
        /// actually began and the accessor to the current attack field exists.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void Hush(Humanoid __instance, bool __result, bool secondaryAttack)
        {
            if (!__result || !On || CurrentAttack == null) return;
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            Legend legend = weapon == null || weapon.m_shared == null ? null : SupporterLegendaries.Of(weapon.m_shared);
            if (legend == null || legend.Grow == null) return;
            Attack attack = CurrentAttack(player);
            if (attack == null || attack.m_spawnOnTrigger == null) return;
            // Only the legend's own projectile is stripped: the bolt on a primary attack when
            // Projectile is closed, or the wave on a secondary attack when Secondary is closed.
            // The swing itself still happens; setting m_spawnOnTrigger to null means nothing
            // spawns on the trigger.
            bool bolt = !secondaryAttack && legend.Bolt != null && attack.m_spawnOnTrigger == legend.Bolt.Made
                && !Opens(weapon, Projectile);
            bool wave = secondaryAttack && legend.Wave != null && attack.m_spawnOnTrigger == legend.Wave.Made
                && !Opens(weapon, Secondary);
            if (bolt || wave) attack.m_spawnOnTrigger = null;
        }

        /// <summary>
        /// Reflective reference to the humanoid's private current-attack field; Hush checks it for
        /// null before use.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack
            = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");

        /// <summary>
        /// Records a fight only for a dormant, growable item hitting a boss. Each boss and item
        /// pair has one record, refreshed on every hit with the time, position and lowest health
        /// fraction seen. When 8 records exist, the oldest is dropped to make room.
        /// </summary>
        internal static void Struck(Player player, ItemDrop.ItemData item, Character boss)
        {
            if (!On || player == null || item == null || boss == null || !boss.IsBoss()) return;
            Legend legend;
            if (GrowOf(item, out legend) == null || Awake(item)) return;
            Fight fight = null;
            foreach (Fight open in Fights)
            {
                if (open.Boss == boss && open.Item == item) { fight = open; break; }
            }
            if (fight == null)
            {
                if (Fights.Count >= 8) Fights.RemoveAt(0);
                fight = new Fight { Boss = boss, Item = item };
                Fights.Add(fight);
                Plugin.Detail("Supporter legendaries: a dormant legendary tasted " + boss.m_name + " and waits for it to fall.");
            }
            fight.Last = Time.time;
            fight.At = boss.transform.position;
            fight.Low = Mathf.Min(fight.Low, boss.GetHealthPercentage());
        }

        /// <summary>
        /// Any boss death credited to the item wakes it directly, without the fight checks in Tick;
        /// Wake itself rejects items that cannot grow.
        /// </summary>
        internal static void Slain(Player player, ItemDrop.ItemData item, Character victim)
        {
            if (!On || victim == null || !victim.IsBoss()) return;
            Wake(player, item);
        }

        /// <summary>
        /// Low starts at 1, full health, and only ever decreases.
        /// </summary>
        private sealed class Fight
        {
            internal Character Boss;
            internal ItemDrop.ItemData Item;
            internal float Last;
            internal Vector3 At;
            internal float Low = 1f;
        }

        private static readonly List<Fight> Fights = new List<Fight>(8);
        /// <summary>
        /// Limits for Tick: the last hit must be within 120 seconds, the player within 64 units of
        /// the boss's last position, and the boss must have dropped to half health or below.
        /// </summary>
        private const float FightFor = 120f;
        private const float FightNear = 64f;
        private const float FightLow = 0.5f;
        private const int MostFights = 8;
        private const float DormantLoud = 0.25f;
        /// <summary>
        /// Parallel per-slot cache (right hand, left hand, thrown item) rebuilt by HeldLevel.
        /// </summary>
        private static readonly Legend[] HeldLegends = new Legend[3];
        private static readonly int[] HeldLevels = new int[3];
        private static readonly bool[] HeldEarly = new bool[3];
        private static int _heldFrame = -1;

        /// <summary>
        /// Walks the list backwards so RemoveAt does not skip entries. A destroyed boss reads as
        /// null through Unity's equality and counts as down. A live boss only has its position and
        /// lowest health refreshed, and is dropped once 120 seconds pass without a hit. A downed
        /// boss's record is always removed; it wakes the item only if every limit holds and the
        /// item is still in the player's inventory. Example: last hit 10 seconds ago, boss brought
        /// to 0.3, player 40 units away gives a wake.
        /// </summary>
        internal static void Tick()
        {
            if (Fights.Count == 0) return;
            Player player = Player.m_localPlayer;
            for (int i = Fights.Count - 1; i >= 0; i--)
            {
                Fight fight = Fights[i];
                bool down = fight.Boss == null;
                if (!down)
                {
                    fight.At = fight.Boss.transform.position;
                    fight.Low = Mathf.Min(fight.Low, fight.Boss.GetHealthPercentage());
                    down = fight.Boss.GetHealth() <= 0f || fight.Boss.IsDead();
                }
                if (!down)
                {
                    if (Time.time - fight.Last > FightFor) Fights.RemoveAt(i);
                    continue;
                }
                Fights.RemoveAt(i);
                if (player == null || Time.time - fight.Last > FightFor
                    || fight.Low > FightLow || Vector3.Distance(player.transform.position, fight.At) > FightNear) continue;
                Inventory inventory = player.GetInventory();
                if (inventory != null && inventory.ContainsItem(fight.Item)) Wake(player, fight.Item);
            }
        }

        /// <summary>
        /// Wakes the held item regardless of its state and reports its ripeness; items that cannot
        /// grow get a "none" message instead.
        /// </summary>
        internal static string Command(Player player, ItemDrop.ItemData held)
        {
            Legend legend;
            if (held == null || GrowOf(held, out legend) == null) return Loc.T("legend_command_awaken_none");
            Wake(player, held);
            return Loc.T("legend_command_awakened", SupporterLegendaries.NameOf(legend),
                LegendGrowth.Ripe(legend, LegendGrowth.Fed(held)).ToString(CultureInfo.InvariantCulture));
        }

    }
}
