/*
 * Deed progress is checked for the local character from Tick, which loads that character's earned
 * ids into Earned, shows at most one queued announcement, and at most every four seconds runs each
 * unearned deed's measure against its target. Build fills the static deed table once, lazily, the
 * first time the list, a lookup or a check needs it. Earned deeds are saved back as one sorted,
 * comma-joined string in the saga record, paid through Gifts at the current reward strength, and
 * queued in Told for Announce. The cache in Earned, the queue and the timers belong to whichever
 * character Load saw last, and Reset drops them all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The deeds a character does, kept as one running account that never
    /// restarts. Each deed is measured against the game's statistics and the
    /// saga record's counts, and is written down once, the first time its
    /// measure reaches its target. The first check for a character records the
    /// day the saga starts. Deeds already done by then are written in without
    /// rewards. Later deeds pay their reward and are announced. Great deeds
    /// are told through Hugin, and the rest as a message.
    /// </summary>
    internal static class SagaDeeds
    {
        /// <summary>
        /// On is false while this is null, so deeds stay off until the setting is bound.
        /// </summary>
        internal static Synced<bool> Enabled;
        /// <summary>How strong the deeds' rewards are, 1 the amounts as they stand, 0 none. Synced.</summary>
        internal static Synced<float> RewardStrength;
        /// <summary>
        /// Clamps the synced strength to 0 through 5 and falls back to 1 when there is no setting,
        /// so 7 pays as 5 and -1 pays nothing.
        /// </summary>
        private static float Strength
        {
            get
            {
                return RewardStrength != null
                    ? Mathf.Clamp(RewardStrength.Value, 0f, 5f)
                    : 1f;
            }
        }

        /// <summary>
        /// One deed's fixed definition, made only through D inside Build and never changed
        /// afterwards.
        /// </summary>
        internal sealed class Deed
        {
            /// <summary>
            /// Keys both the localisation strings and the saved record entry, so it must not change
            /// once characters have earned it.
            /// </summary>
            public string Id;
            public string Group;
            /// <summary>
            /// Can throw for an odd character, so it is only called through Progress.
            /// </summary>
            public Func<Player, long> Measure;
            public long Target;
            /// <summary>
            /// Comma-separated Kind:amount pairs that Parse reads; an empty string pays nothing.
            /// </summary>
            public string Reward;
            /// <summary>
            /// D also sets Great whenever this is set, so every title deed is told through Hugin.
            /// </summary>
            public bool Title;
            /// <summary>Hugin tells this one; the rest are shown as a message.</summary>
            public bool Great;

            public string Name { get { return Loc.T("deed_" + Id + "_name"); } }
            /// <summary>
            /// The target goes in with invariant group separators, so 10000 shows as 10,000 in
            /// every language.
            /// </summary>
            public string Text { get { return Loc.T("deed_" + Id + "_desc", Target.ToString("N0", CultureInfo.InvariantCulture)); } }
            /// <summary>The name the deed is worn under, when it is one a deed gives.</summary>
            public string TitleText { get { return Title ? Loc.T("deed_" + Id + "_title") : ""; } }
        }

        /// <summary>The deed groups, in the order they are listed.</summary>
        internal static readonly string[] Groups = new string[]
            { "hunt", "lands", "bosses", "survive", "travel", "find", "work", "bounty", "kin" };

        /// <summary>
        /// Its order is the order deeds are checked and listed in, so deeds earlier in the list are
        /// marked before later ones in the same pass.
        /// </summary>
        private static readonly List<Deed> All = new List<Deed>();
        /// <summary>Deed ids the loaded character has written.</summary>
        private static readonly HashSet<string> Earned = new HashSet<string>(StringComparer.Ordinal);

        internal static bool On
        {
            get { return SagaBook.On && Enabled != null && Enabled.Value; }
        }

        internal static IReadOnlyList<Deed> List { get { Build(); return All; } }

        /// <summary>How many deeds the local character has done.</summary>
        internal static int EarnedCount { get { Load(Player.m_localPlayer); return Earned.Count; } }
        /// <summary>
        /// Loads the local character first; with no local character it answers from whatever
        /// character is already loaded.
        /// </summary>
        internal static bool Has(string id) { Load(Player.m_localPlayer); return Earned.Contains(id); }

        /// <summary>Forgets the loaded character's deeds, the queued announcements and the timers.</summary>
        internal static void Reset()
        {
            Earned.Clear();
            Told.Clear();
            // Clearing the loaded character makes the next Load read the record again, even for
            // the same character.
            _for = null;
            // Zero timers let the next Tick check and announce at once.
            _nextCheck = _nextTell = _nextHugin = 0f;
        }

        /// <summary>
        /// The numbers a deed is measured against, read from the saga record:
        /// a game statistic, the kills of one creature, or a named count.
        /// </summary>
        private static long St(PlayerStatType stat)
        {
            return (long)SagaRecord.Stat(stat);
        }
        private static long Kills(string prefab)
        {
            // Kills are looked up by the record's token for the prefab name, not by the raw name.
            return (long)SagaRecord.EnemyKills(SagaRecord.CreatureToken(prefab));
        }
        private static long T(string name)
        {
            return SagaRecord.Count(name);
        }

        /// <summary>
        /// Only Build calls this, so each deed is added once.
        /// </summary>
        private static void D(string id, string group, Func<Player, long> measure,
            long target, string reward, bool title = false, bool great = false)
        {
            All.Add(new Deed
            {
                Id = id,
                Group = group,
                Measure = measure,
                Target = target,
                Reward = reward,
                Title = title,
                Great = great || title,
            });
        }

        private static void Build()
        {
            // A filled table means it has been built, so later calls cost only this test.
            if (All.Count > 0) return;
            // hunt
            D("first_blood", "hunt", p => St(PlayerStatType.EnemyKills), 1, "Coins:10");
            D("hunter_100", "hunt", p => St(PlayerStatType.EnemyKills), 100, "Coins:50,ArrowFlint:40", title: true);
            D("hunter_1000", "hunt", p => St(PlayerStatType.EnemyKills), 1000, "Coins:200", title: true);
            D("hunter_5000", "hunt", p => St(PlayerStatType.EnemyKills), 5000, "Coins:500", title: true);
            D("star_breaker", "hunt", p => T("stars"), 1, "Coins:20");
            D("star_hunter", "hunt", p => T("stars"), 100, "Coins:150", title: true);
            D("jarls_hand", "hunt", p => T("legend"), 100, "Coins:200", title: true);
            D("ash_breaker", "hunt", p => T("ashen"), 25, "Coins:100", title: true);

            // lands
            D("meadows_warden", "lands", p => T(SagaRecord.LandKey(Heightmap.Biome.Meadows)), 50, "Coins:20,CookedMeat:5");
            D("forest_warden", "lands", p => T(SagaRecord.LandKey(Heightmap.Biome.BlackForest)), 50, "Coins:40,Resin:20");
            D("swamp_warden", "lands", p => T(SagaRecord.LandKey(Heightmap.Biome.Swamp)), 50, "Coins:60,MeadPoisonResist:2");
            D("mountain_warden", "lands", p => T(SagaRecord.LandKey(Heightmap.Biome.Mountain)), 50, "Coins:80,MeadFrostResist:2");
            D("plains_warden", "lands", p => T(SagaRecord.LandKey(Heightmap.Biome.Plains)), 50, "Coins:100,MeadHealthMedium:2");
            D("mist_warden", "lands", p => T(SagaRecord.LandKey(Heightmap.Biome.Mistlands)), 50, "Coins:150,MeadEitrMinor:2");
            D("ash_warden", "lands", p => T(SagaRecord.LandKey(Heightmap.Biome.AshLands)), 50, "Coins:200,MeadHealthMajor:2", title: true);
            D("sea_slayer", "lands", p => T(SagaRecord.LandKey(Heightmap.Biome.Ocean)), 5, "Coins:100", title: true);
            // Needs seven distinct lands as SagaRecord.LandsVisited counts them.
            D("worldwalker", "lands", p => SagaRecord.LandsVisited(p), 7, "Coins:250", title: true);

            // bosses
            D("eikthyr", "bosses", p => Kills("Eikthyr"), 1, "Coins:25");
            D("elder", "bosses", p => Kills("gd_king"), 1, "Coins:50");
            D("bonemass", "bosses", p => Kills("Bonemass"), 1, "Coins:75");
            D("moder", "bosses", p => Kills("Dragon"), 1, "Coins:100");
            D("yagluth", "bosses", p => Kills("GoblinKing"), 1, "Coins:150");
            D("queen", "bosses", p => Kills("SeekerQueen"), 1, "Coins:200");
            D("fader", "bosses", p => Kills("Fader"), 1, "Coins:300", title: true);
            D("mosskin", "bosses", p => T("mp_MP_Mosskin"), 1, "Coins:60", title: true);
            D("vordr", "bosses", p => T("mp_MP_Vordr"), 1, "Coins:90", title: true);
            D("gravejarl", "bosses", p => T("mp_MP_Gravejarl"), 1, "Coins:120", title: true);
            D("ulfarr", "bosses", p => T("mp_MP_Ulfarr"), 1, "Coins:150", title: true);
            D("hraevengr", "bosses", p => T("mp_MP_Hraevengr"), 1, "Coins:160", title: true);
            D("redone", "bosses", p => T("mp_MP_RedOne"), 1, "Coins:300", title: true);
            D("bokr", "bosses", p => T("mp_MP_Bokr"), 1, "Coins:180", title: true);
            D("thogn", "bosses", p => T("mp_MP_Thogn"), 1, "Coins:220", title: true);
            D("older_answer", "bosses", p => T("extra"), 1, "Coins:100");
            // Counts how many of the four extra kinds have been beaten at least once, not the
            // total number of kills.
            D("four_answered", "bosses", p => ExtraKinds(), 4, "Coins:400", title: true);

            // survive
            D("back_from_hel", "survive", p => St(PlayerStatType.Deaths), 1, "Coins:5");
            D("hel_regular", "survive", p => St(PlayerStatType.Deaths), 100, "Coins:50", title: true);
            D("unbroken", "survive", p => St(PlayerStatType.NoDeathsRun), 10, "Coins:100", title: true);
            // Integer division drops the remainder, so a count of 35999 gives 9 and falls short of
            // 10.
            D("hearth_warm", "survive", p => T("time") / 3600, 10, "Coins:50");
            D("old_soul", "survive", p => T("time") / 3600, 100, "Coins:300", title: true);

            // travel
            D("long_road", "travel", p => St(PlayerStatType.DistanceWalk) + St(PlayerStatType.DistanceRun), 10000, "Coins:30,MeadStaminaMinor:2");
            D("world_road", "travel", p => St(PlayerStatType.DistanceWalk) + St(PlayerStatType.DistanceRun), 100000, "Coins:200", title: true);
            D("whale_road", "travel", p => St(PlayerStatType.DistanceSail), 10000, "Coins:100", title: true);
            D("goat_legs", "travel", p => St(PlayerStatType.Jumps), 1000, "Coins:20");

            // find
            D("gatherer", "find", p => SagaRecord.MaterialsKnown(p), 100, "Coins:30");
            D("hoarder", "find", p => SagaRecord.MaterialsKnown(p), 300, "Coins:150");
            D("trophy_10", "find", p => p.GetTrophies().Count, 10, "Coins:40");
            D("trophy_30", "find", p => p.GetTrophies().Count, 30, "Coins:200", title: true);
            D("stone_reader", "find", p => SagaBook.StonesRead(p), 1, "Coins:10");
            // The target is read once, when the table is built, so it is whatever StonesTotal was
            // at that moment.
            D("skalds_ear", "find", p => SagaBook.StonesRead(p), SagaBook.StonesTotal, "Coins:150", title: true);
            D("rune_marked", "find", p => BestMark(p), 1, "Coins:20");
            D("rune_laden", "find", p => BestMark(p), 3, "Coins:100");
            // Pays no items, only the title that RewardText still lists.
            D("worthy", "find", p => CarriesLegend(p), 1, "", title: true);

            // work
            D("builder", "work", p => St(PlayerStatType.Builds), 1000, "Coins:50", title: true);
            D("smith", "work", p => St(PlayerStatType.Crafts), 100, "Coins:50");
            D("axe_song", "work", p => St(PlayerStatType.Tree), 500, "Coins:50,Resin:20");
            D("deep_delver", "work", p => St(PlayerStatType.Mines), 200, "Coins:50");
            D("net_caster", "work", p => St(PlayerStatType.Fishing), 25, "Coins:40,FishingBait:20");
            D("beast_friend", "work", p => St(PlayerStatType.CreatureTamed), 5, "Coins:40");
            D("adept", "work", p => BestSkill(p), 50, "Coins:50");
            D("master", "work", p => BestSkill(p), 100, "Coins:200", title: true);
            D("many_skilled", "work", p => SkillTotal(p), 500, "Coins:150");

            // bounty
            D("first_bounty", "bounty", p => T("bounties"), 1, "Coins:20");
            D("bounty_10", "bounty", p => T("bounties"), 10, "Coins:100", title: true);
            D("bounty_50", "bounty", p => T("bounties"), 50, "Coins:400", title: true);
            D("herald_end", "bounty", p => T("heralds"), 1, "Coins:150", title: true);
            D("shield_wall", "bounty", p => T("shieldwall"), 1, "Coins:50");

            // kin
            D("writ_bearer", "kin", p => T("writs"), 5, "Coins:150", title: true);
            // Standing gives int.MinValue when nothing is known, which is below any rank floor, so
            // the measure stays 0.
            D("hearth_friend", "kin", p => Standing(p) >= Renown.FloorOf(Rank.Friendly) ? 1 : 0, 1, "Coins:50");
            D("kinsworn", "kin", p => Standing(p) >= Renown.FloorOf(Rank.Kinsworn) ? 1 : 0, 1, "Coins:300", title: true);
            D("guest_saltvik", "kin", p => T("trades"), 1, "Coins:10");
            D("oath_sworn", "kin", p => !string.IsNullOrEmpty(Guilds.MyGuild) ? 1 : 0, 1, "Coins:25");
            // Reads Earned while the check loop is running, and since this is the last deed, deeds
            // marked earlier in the same pass count toward the 50.
            D("saga_worthy", "kin", p => Earned.Count, 50, "Coins:500", title: true);
        }

        /// <summary>
        /// For example, extra_1 at 3 and extra_3 at 1 give 2.
        /// </summary>
        private static long ExtraKinds()
        {
            long n = 0;
            for (int kind = 1; kind <= 4; kind++)
                if (T("extra_" + kind) > 0) n++;
            return n;
        }

        /// <summary>
        /// Takes the single highest skill level and truncates it, so 49.9 counts as 49 and falls
        /// short of 50.
        /// </summary>
        private static long BestSkill(Player player)
        {
            float best = 0f;
            Skills skills = ((Character)player).GetSkills();
            if (skills == null) return 0;
            foreach (Skills.Skill skill in skills.GetSkillList())
                best = Mathf.Max(best, skill.m_level);
            return (long)best;
        }
        /// <summary>
        /// Sums the levels as floats and truncates only once at the end, so fractions from
        /// different skills still add up.
        /// </summary>
        private static long SkillTotal(Player player)
        {
            float total = 0f;
            Skills skills = ((Character)player).GetSkills();
            if (skills == null) return 0;
            foreach (Skills.Skill skill in skills.GetSkillList()) total += skill.m_level;
            return (long)total;
        }

        /// <summary>The highest rarity tier among the items the character carries, supporter legendaries aside.</summary>
        private static long BestMark(Player player)
        {
            // Starts at zero, so an empty inventory or one holding no tiered item gives 0.
            int best = 0;
            Inventory inv = ((Humanoid)player).GetInventory();
            if (inv == null) return 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Supporter legendaries are left out of the tier count; CarriesLegend measures
                // them separately.
                if (item == null || SupporterLegendaries.Is(item)) continue;
                best = Mathf.Max(best, LootRarity.TierOf(item));
            }
            return best;
        }

        /// <summary>
        /// Gives 1 as soon as any carried item is a supporter legendary, test copies included.
        /// </summary>
        private static long CarriesLegend(Player player)
        {
            Inventory inv = ((Humanoid)player).GetInventory();
            if (inv == null) return 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (item != null && SupporterLegendaries.Is(item)) return 1;
            return 0;
        }

        /// <summary>True when the held weapon is a supporter legendary that is not a test copy.</summary>
        internal static bool WieldsLegend(Player player)
        {
            if (player == null) return false;
            ItemDrop.ItemData weapon = ((Humanoid)player).GetCurrentWeapon();
            // Unlike CarriesLegend, this also turns away test copies, and it looks only at the
            // held weapon.
            return weapon != null && SupporterLegendaries.Is(weapon) && !LegendTest.Is(weapon);
        }

        /// <summary>The character's standing, MinValue when there is no character, factions are off or no standing is known.</summary>
        private static int Standing(Player player)
        {
            int value;
            // Needs a character, factions on and a known standing; failing any of them gives
            // MinValue.
            return player != null && Factions.On && Factions.StandingOf(player.GetZDOID(), out value)
                ? value
                : int.MinValue;
        }

        private static void Load(Player player)
        {
            // Only a change of character rereads the record, so repeated calls for the same
            // character use the cached set.
            if (player == null || player == _for) return;
            _for = player;
            Earned.Clear();
            // The queue is cleared too, so one character's announcements are never shown to
            // another.
            Told.Clear();
            // Entries are split on commas with empty ones dropped and each trimmed, so "a, b,,c"
            // loads as a, b and c.
            string[] raw = SagaRecord.Get(player, "MP_Saga_Deeds").Split(
                new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < raw.Length; i++) Earned.Add(raw[i].Trim());
        }

        private static void Save(Player player)
        {
            // Ordinal sorting makes the saved string the same whatever order the set yields its
            // ids in.
            string[] ids = new List<string>(Earned)
                .OrderBy(e => e, StringComparer.Ordinal).ToArray();
            SagaRecord.Set(player, "MP_Saga_Deeds", string.Join(",", ids));
        }

        /// <summary>
        /// A deed's measure, run defensively: a derelict or odd character must
        /// not be able to throw the ticker, and the deed just waits then.
        /// </summary>
        internal static long Progress(Deed deed, Player player)
        {
            // A missing deed or character reads as no progress.
            if (deed == null || player == null) return 0;
            // Negative measures are raised to 0.
            try { return Math.Max(0, deed.Measure(player)); }
            catch (Exception ex)
            {
                // Only the first failure is logged; Reset does not clear this flag.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("A deed could not read its progress, so it waits. The rest carry on. " + deed.Id + ": " + ex.Message);
                }
                return 0;
            }
        }

        /// <summary>Deeds made while devcommands are on go uncounted while Keep achievements is off.</summary>
        internal static bool Counts()
        {
            // Deeds count whenever devcommands are off, or whenever Keep achievements is on.
            if (!Terminal.m_cheat || KeepAchievements.On) return true;
            // The explanation is logged once, not on every check.
            if (!_toldCheat)
            {
                _toldCheat = true;
                Plugin.Log.LogInfo("Deeds: devcommands are on and Keep achievements is off, so no deed is written down until devcommands are off again, the same rule Keep achievements sets for the game's own achievements.");
            }
            return false;
        }

        internal static void Tick(Player player)
        {
            if (!On || player == null || player.IsDead()) return;
            // Load has to run before Announce so the queue and the earned set belong to this
            // character.
            Load(player);
            // Announcements run on every call, outside the four-second check gate.
            Announce(player);
            if (Time.time < _nextCheck) return;
            // The timer moves on before the cheat test, so a blocked check still waits another
            // four seconds.
            _nextCheck = Time.time + 4f;
            if (!Counts()) return;
            Build();

            // Read before anything is written, so it decides whether this pass is the silent first
            // one.
            bool first = string.IsNullOrEmpty(SagaRecord.Get(player, "MP_Saga_Start"));
            List<Deed> done = new List<Deed>();
            foreach (Deed deed in All)
            {
                if (Earned.Contains(deed.Id)) continue;
                if (Progress(deed, player) < deed.Target) continue;
                done.Add(deed);
                // Marked at once so that later deeds in the same pass, such as saga_worthy, see
                // it.
                Earned.Add(deed.Id);
            }

            // On the first pass the start date and every deed already met are saved, without pay
            // and without queued announcements.
            if (first)
            {
                // The date is written in UTC as year-month-day, and a non-empty value marks later
                // passes as normal ones.
                SagaRecord.Set(player, "MP_Saga_Start", DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                Save(player);
                if (done.Count > 0)
                {
                    // A single centre message with a pluralised count stands in for the separate
                    // announcements.
                    player.Message(MessageHud.MessageType.Center, Loc.Plural("deed_already", done.Count));
                    Plugin.Log.LogInfo("Deeds: this character's saga starts today, and " + done.Count
                        + " deeds it had already done are written in without rewards: "
                        + string.Join(", ", done.Select(d => d.Id).ToArray()) + ".");
                }
                // The deed event is still raised for each deed written in on the first pass.
                if (CysaRa.Api.MidgardApi.Active)
                    foreach (Deed deed in done) CysaRa.Api.SagaApi.RaiseDeed(deed.Id);
                return;
            }
            if (done.Count == 0) return;

            // Saved once for the whole batch, before any pay is given.
            Save(player);
            foreach (Deed deed in done)
            {
                Pay(player, deed);
                // Queued to be told one at a time by later Ticks.
                Told.Enqueue(deed);
                Plugin.Log.LogInfo("Deeds: " + player.GetPlayerName() + " did " + deed.Id + ".");
                if (CysaRa.Api.MidgardApi.Active)
                    CysaRa.Api.SagaApi.RaiseDeed(deed.Id);
            }
        }

        /// <summary>One deed per few seconds, each in its own words.</summary>
        private static void Announce(Player player)
        {
            // Shows at most one deed every three seconds.
            if (Told.Count == 0 || Time.time < _nextTell) return;
            _nextTell = Time.time + 3f;
            // Dequeued before anything is shown, so a deed that fails to reach Hugin still falls
            // through to the message below.
            Deed deed = Told.Dequeue();
            string rewardText = RewardText(deed);
            string line = Loc.T("deed_done", deed.Name)
                + (rewardText.Length > 0 ? "\n" + rewardText : "");

            // A great deed is Hugin's to tell, at most once every twenty seconds.
            if (deed.Great && Time.time >= _nextHugin && !Ui.Busy())
            {
                // Set before Show is tried, so even a refused or failed attempt keeps Hugin quiet
                // for twenty seconds and the next great deed in that time is shown as a message.
                _nextHugin = Time.time + 20f;
                string body = Loc.T("deed_hugin_body", deed.Name, deed.Text,
                    deed.Title ? Loc.T("deed_hugin_title", deed.TitleText) : "", rewardText);
                try
                {
                    // Returns only when Hugin accepts; a false result or an exception leads to the
                    // plain message.
                    if (BossHugin.Show(player, "mp_deed_" + deed.Id, body,
                        Loc.T("deed_hugin_label"), deed.Name))
                        return;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Hugin could not carry the news of a deed, so it is shown as a message. " + ex.Message);
                }
            }
            // The plain message carries the deed name and, when there is one, the reward on a
            // second line.
            player.Message(MessageHud.MessageType.Center, line);
        }

        /// <summary>Parses a deed's reward text, "Coins:50,CookedMeat:5", into its kinds and quantities.</summary>
        internal static List<KeyValuePair<string, int>> Parse(string reward)
        {
            List<KeyValuePair<string, int>> parts = new List<KeyValuePair<string, int>>();
            // Null or empty text gives an empty list.
            if (string.IsNullOrEmpty(reward)) return parts;
            string[] pairs = reward.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pairs.Length; i++)
            {
                string[] kv = pairs[i].Split(':');
                int n;
                // Drops pairs without exactly one colon, with an amount that is not an integer, or
                // with an amount of zero or less, so "Resin", "a:b:c" and "Coins:0" are all
                // skipped.
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n <= 0)
                    continue;
                parts.Add(new KeyValuePair<string, int>(kv[0].Trim(), n));
            }
            return parts;
        }

        /// <summary>A deed's reward in words, "" when it pays nothing.</summary>
        internal static string RewardText(Deed deed)
        {
            List<string> parts = new List<string>();
            // Uses the same Scaled list as Pay, at the strength current when the announcement is
            // built.
            foreach (KeyValuePair<string, int> part in Scaled(deed.Reward, Strength)) parts.Add(Gifts.Label(part.Key, part.Value));
            // A title deed always names its title, even when it pays nothing at the current
            // strength.
            if (deed.Title) parts.Add(Loc.T("deed_reward_title", deed.TitleText));
            return parts.Count > 0 ? Loc.T("deed_reward", string.Join(", ", parts.ToArray())) : "";
        }

        /// <summary>A deed's pay at a given strength, only kinds that exist and amounts above zero.</summary>
        internal static List<KeyValuePair<string, int>> Scaled(string reward, float strength)
        {
            List<KeyValuePair<string, int>> paid = new List<KeyValuePair<string, int>>();
            foreach (KeyValuePair<string, int> part in Parse(reward))
            {
                // Rounds after scaling, so 50 at strength 1.5 pays 75, while 10 at strength 0.04
                // gives 0 and is dropped.
                int amount = Mathf.RoundToInt(part.Value * strength);
                // Kinds that Gifts does not know are left out of both pay and text.
                if (amount > 0 && Gifts.Exists(part.Key)) paid.Add(new KeyValuePair<string, int>(part.Key, amount));
            }
            return paid;
        }

        private static void Pay(Player player, Deed deed)
        {
            foreach (KeyValuePair<string, int> part in Scaled(deed.Reward, Strength)) Gifts.Give(player, part.Key, part.Value);
        }

        /// <summary>The deed a character has chosen to wear, when it is one that bore a name and they have done it.</summary>
        internal static string WornTitle(Player player)
        {
            string id = SagaRecord.Get(player, "MP_Saga_Title");
            // No stored title means nothing is worn.
            if (string.IsNullOrEmpty(id)) return "";
            Build();
            Deed deed = All.FirstOrDefault(d => d.Id == id && d.Title);
            // Needs the id to be a title deed and to be earned, so a stored id that fails either
            // check shows nothing.
            return deed != null && Has(id) ? deed.TitleText : "";
        }

        /// <summary>Wears a deed's title, or lays it down when it is the one already worn.</summary>
        internal static void Wear(Player player, string id)
        {
            if (player == null) return;
            // Choosing the worn title again clears it; any other id replaces it. The id is not
            // checked here, and WornTitle filters at read time.
            string next = SagaRecord.Get(player, "MP_Saga_Title") == id ? "" : id;
            SagaRecord.Set(player, "MP_Saga_Title", next);
            // The new choice, or an empty one, is published as well as saved.
            SagaRecord.PublishTitle(player, next);
        }

        /// <summary>
        /// The name a deed is worn under, "" while the deed bore none or is
        /// unknown.
        /// </summary>
        internal static string TitleFor(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            Build();
            // Unlike WornTitle, this does not check whether the deed was earned.
            Deed deed = All.FirstOrDefault(d => d.Id == id && d.Title);
            return deed != null ? deed.TitleText : "";
        }

        /// <summary>
        /// Compared by reference in Load to tell when the character has changed.
        /// </summary>
        private static Player _for;
        /// <summary>
        /// Times in Time.time seconds: next check, next announcement, next Hugin telling.
        /// </summary>
        private static float _nextCheck, _nextTell, _nextHugin;
        /// <summary>
        /// First in, first out, so deeds are told in the order they were checked.
        /// </summary>
        private static readonly Queue<Deed> Told = new Queue<Deed>();
        /// <summary>
        /// Once-per-session log flags; Reset leaves them as they are.
        /// </summary>
        private static bool _toldCheat, _warned;
    }
}
