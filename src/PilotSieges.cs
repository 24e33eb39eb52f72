/*
 * Registers three test suites that drive the siege and diplomacy systems through chat commands and
 * direct calls, recording what they see on each Check with Put and judging it with Expect. A
 * Harmony postfix on MessageHud.ShowMessage collects shown messages into Heard while a tester
 * instance exists. Say clears Heard and the console chat buffer, runs one command, waits, and
 * stores the merged replies under a label that later steps read back with Text. The sieges suite
 * runs Base, Raid and Envy in that order, so the raid and the threat readings fall on the base
 * Base has just built. The diplomacy suite saves two treaty end days to a file named for the
 * world, and diplocheck, run after a restart, compares them with the live values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Tests the raids and the treaties: a test base and its threat, a raid watched with a
    /// tester who does nothing, envy at dawn and tribute, and the treaties with a later check
    /// that they survive a restart.
    /// </summary>
    [HarmonyPatch]
    internal static class PilotSieges
    {
        /// <summary>
        /// Indexer assignment, so registering again replaces the earlier entries under the same
        /// suite names rather than throwing.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites["sieges"] = Sieges;
            TestPilot.Suites["diplomacy"] = Diplo;
            TestPilot.Suites["diplocheck"] = DiploCheck;
        }

        /// <summary>
        /// Shared by the postfix, Say and Raid: Say empties it before each command, and Raid drains
        /// it into its own list on every watch step.
        /// </summary>
        internal static readonly List<string> Heard = new List<string>();

        /// <summary>
        /// Runs after every ShowMessage, but keeps text only while a tester instance exists, so
        /// ordinary play fills nothing; empty messages are dropped and the rest are stored through
        /// PilotKit.Plain.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        private static void Saw(MessageHud.MessageType type, string text)
        {
            if (TestPilot.Instance != null && !string.IsNullOrEmpty(text)) Heard.Add(PilotKit.Plain(text));
        }

        private static List<string> Buffer()
        {
            // Reads the console's private chat buffer through Harmony's Traverse, which is where
            // replies to console-run commands land.
            return Traverse.Create(Console.instance).Field("m_chatBuffer").GetValue<List<string>>();
        }

        internal static IEnumerator Say(TestPilot.Check c, string label, float wait, params string[] args)
        {
            // The buffer and Heard are both emptied before the command runs, so the stored answer
            // holds only what this command produced during the wait.
            var buf = Buffer();
            buf?.Clear();
            Heard.Clear();
            //  Villages go through the game's console; every other command is answered directly.
            var direct = new List<string>();
            // Only "villages" goes through the game's console; its reply is picked up from the
            // chat buffer after the wait, while a null direct answer becomes an empty list.
            if (args[0] == "villages") ((Terminal)Console.instance).TryRunCommand(string.Join(" ", args), false, true);
            else direct = Diagnostics.Answer(args) ?? new List<string>();
            // A realtime wait, so the pause lasts the same however the game's time scale is set.
            yield return new WaitForSecondsRealtime(wait);
            var answer = new List<string>(direct);
            if (buf != null) answer.AddRange(buf);
            answer.AddRange(Heard);
            // Direct lines come first, then chat lines, then shown messages; Distinct keeps each
            // text once at its first place, and the joined result is cut down by TestPilot.Short
            // with a limit of 2500.
            c.Put(label, TestPilot.Short(PilotKit.Plain(string.Join(" | ", answer.Distinct().ToArray())), 2500));
        }

        private static string Text(TestPilot.Check c, string label)
        {
            string v;
            // An absent label reads as the empty string, so the Contains and IndexOf checks on it
            // come out false instead of throwing.
            return c.Data.TryGetValue(label, out v) ? v : "";
        }

        /// <summary>Stands a point on the land, so a wall raised there is under its own feet.</summary>
        private static Vector3 Ground(Vector3 at)
        {
            // Starts from the generated terrain height at this x and z.
            at.y = WorldGenerator.instance.GetHeight(at.x, at.z);
            float solid;
            // When the zone system reports a solid height here, that replaces the terrain height;
            // otherwise the terrain height stands.
            if (ZoneSystem.instance.GetSolidHeight(at, out solid, 1000)) at.y = solid;
            return at;
        }

        private static IEnumerator Go(Vector3 to)
        {
            var me = PilotKit.Me;
            // Polls every half second for up to 60 s until the teleport has finished and the zone
            // under the player is loaded, then waits 3 s more; after 60 s it carries on
            // regardless.
            me.TeleportTo(to, me.transform.rotation, true);
            for (var w = 0f; w < 60f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(me.transform.position)); w += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(3f);
        }

        private static IEnumerator Sieges(TestPilot t)
        {
            // The three checks run in order with 120, 330 and 240 as their Run limits, and each
            // later check acts where the earlier one left the tester.
            yield return t.Run("sieges", "test base and threat", c => Base(c), 120f);
            yield return t.Run("sieges", "raid 4 ulfhednar", c => Raid(t, c), 330f);
            yield return t.Run("sieges", "envy at dawn and tribute", c => Envy(c), 240f);
        }

        /// <summary>
        /// Builds a small base, a ring of walls, crafting stations, a bed and four chests of
        /// valuables, and asks for its threat rating.
        /// </summary>
        private static IEnumerator Base(TestPilot.Check c)
        {
            // Everything is placed around the tester's current spot, and every piece is given the
            // player's id and user id as creator.
            var me = PilotKit.Me;
            var home = me.transform.position;
            var id = me.GetPlayerID();
            var user = UserInfo.GetLocalUser().UserId;
            var made = 0;

            //  A ring of 24 walls seven meters out.
            for (var i = 0; i < 24; i++)
            {
                // Twenty-four steps of 15 degrees cover the full circle; for i = 6 the angle is 90
                // degrees and the wall sits 7 m out along +z.
                var ang = i * 15f * Mathf.Deg2Rad;
                var at = Ground(home + new Vector3(Mathf.Cos(ang) * 7f, 0f, Mathf.Sin(ang) * 7f));
                var wall = PilotKit.Spawn("woodwall", at);
                if (wall == null) continue;
                // The turn follows the wall's angle on the ring, so all 24 stand the same way to
                // the centre.
                wall.transform.rotation = Quaternion.Euler(0f, -i * 15f, 0f);
                wall.GetComponent<Piece>()?.SetCreator(id, user);
                // Only walls that actually spawned are counted, so "walls" can read less than 24.
                made++;
            }
            foreach (var name in new[] { "piece_workbench", "forge", "piece_bed02" })
            {
                // Workbench, forge and bed land at random spots within a 4 m square around the
                // tester; a failed spawn is skipped and not counted.
                PilotKit.Spawn(name, Ground(home + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, UnityEngine.Random.Range(-4f, 4f))))?.GetComponent<Piece>()?.SetCreator(id, user);
            }
            for (var i = 0; i < 4; i++)
            {
                // The chests sit in a row at x offsets -3, -1, 1 and 3, three meters out along +z.
                var chest = PilotKit.Spawn("piece_chest_wood", Ground(home + new Vector3(-3f + i * 2f, 0f, 3f)));
                if (chest == null) continue;
                chest.GetComponent<Piece>()?.SetCreator(id, user);
                // Three frames pass between spawning the chest and reading its Container.
                yield return PilotKit.Frames(3);
                var container = chest.GetComponent<Container>();
                // Each chest gets 999 coins, 10 necklaces and 20 rubies, so the four hold 3996
                // coins, 40 necklaces and 80 rubies.
                container.GetInventory().AddItem("Coins", 999, 1, 0, 0L, "", false, false);
                container.GetInventory().AddItem("SilverNecklace", 10, 1, 0, 0L, "", false, false);
                container.GetInventory().AddItem("Ruby", 20, 1, 0, 0L, "", false, false);
            }
            c.Put("walls", made);

            yield return new WaitForSeconds(4f);
            // Asks up to nine times, once plus eight retries, each retry 3 s after the last
            // answer's 3 s wait, stopping as soon as the answer contains "of 100".
            yield return Say(c, "threat_1", 3f, "siege", "threat");
            for (var i = 0; i < 8 && Text(c, "threat_1").IndexOf("of 100", StringComparison.Ordinal) < 0; i++)
            {
                yield return new WaitForSeconds(3f);
                yield return Say(c, "threat_1", 3f, "siege", "threat");
            }
            c.Expect(Text(c, "threat_1").Contains("of 100"), "siege threat never rated the base");
            c.Expect(!Text(c, "threat_1").Contains("is off"), "Sieges grow with your wealth reads off");
        }

        /// <summary>
        /// A raid of four Ulfhednar on a tester who stands still and does nothing; the raiders,
        /// their leader and the warnings shown are recorded.
        /// </summary>
        private static IEnumerator Raid(TestPilot t, TestPilot.Check c)
        {
            var me = PilotKit.Me;
            // God mode keeps the idle tester alive; Grounded ends the check early when the tester
            // has not settled on the ground.
            me.SetGodMode(true);
            yield return PilotKit.Settle(60f);
            if (!PilotKit.Grounded(c)) yield break;

            // An empty gate key means this land needs none; opened is true only when a key exists
            // and is not set yet, so the run sets it here and clears it again after the raid.
            var gate = SiegeGate.GateOf(SiegeGate.LandOf("Wolf"));
            var opened = gate.Length > 0 && !ZoneSystem.instance.GetGlobalKey(gate);
            c.Put("wolf_gate", gate + (opened ? " set for the raid" : " already set"));
            if (opened)
            {
                ZoneSystem.instance.SetGlobalKey(gate);
                // The key is set locally and again through a chat command.
                PilotMore.Cmd("setkey " + gate);
                yield return new WaitForSeconds(2f);
            }
            c.Put("wolf_allowed", SiegeGate.Allowed("Wolf"));

            yield return Say(c, "raid_answer", 3f, "siege", "raid", "4", "ulfhednar");
            var evt = RandEventSystem.instance?.GetActiveEvent();
            c.Put("event", evt != null ? evt.m_name : "none");
            // The time left before the event's spawner starts, never below zero; with no active
            // event it is zero.
            var delay = evt != null ? Mathf.Max(0f, evt.m_spawnerDelay - evt.GetTime()) : 0f;
            c.Put("spawner_delay_left", delay);

            // Watches 150 s plus the spawner delay, capped at 240; a delay of 30 gives 180, a
            // delay of 100 gives 240.
            var watch = Mathf.Min(150f + delay, 240f);
            t.StartMeasure();
            var warnings = new List<string>(Heard);
            var seen = new HashSet<Character>();
            var leaderSeen = false;
            var leaderAt = -1f;
            var looked = 0f;
            // Steps of 3 s: the loop keeps going until the first raider appears, then for 45 s
            // past the delay, and on to 140 s past it while no leader has shown; with no delay,
            // raiders at 9 s and a leader at 30 s, it stops when w reaches 45.
            for (var w = 0f; w < watch && (seen.Count == 0 || (w < delay + 45f || (!leaderSeen && w < delay + 140f))); w += 3f)
            {
                // Holds the step's start time, taken before the wait, so watched_s is about 3 s
                // short of the time actually spent.
                looked = w;
                yield return new WaitForSeconds(3f);
                warnings.AddRange(Heard);
                Heard.Clear();
                foreach (var ch in Character.GetAllCharacters())
                {
                    var z = ch != null ? ch.GetComponent<ZNetView>() : null;
                    // Only characters whose ZDO SiegeWatch marks as a raider are kept; the HashSet
                    // counts each raider once across steps.
                    if (z == null || !z.IsValid() || !SiegeWatch.IsRaider(z.GetZDO())) continue;
                    seen.Add(ch);
                    if (!leaderSeen && z.GetZDO().GetBool("MP_SiegeWarlord", false))
                    {
                        leaderSeen = true;
                        leaderAt = w;
                    }
                }
                // Healed every step so the raid cannot end the watch by wearing the tester down.
                PilotKit.Heal(me);
            }
            foreach (var p in t.StopMeasure()) c.Put("raid_" + p.Key, p.Value);
            // Unity's null check drops raiders destroyed during the watch, so every later count
            // covers survivors only.
            var alive = seen.Where(x => x != null).ToList();
            var starred = alive.Count(x => x.GetLevel() > 1);
            //  The event's own creatures near the tester, with their levels.
            var horde = Character.GetAllCharacters().Where(x =>
            {
                if (x == null || x is Player) return false;
                var z = x.GetComponent<ZNetView>();
                return z != null && z.IsValid() &&
                    z.GetZDO().GetBool(ZDOVars.s_eventCreature, false) &&
                    Vector3.Distance(x.transform.position, me.transform.position) < 80f;
            }).ToList();
            var hordeStarred = horde.Count(x => x.GetLevel() > 1);
            // Entries read prefab name, level and count, so three creatures of one prefab at level
            // 2 show as that name followed by *2x3.
            c.Put("event_creatures", string.Join(",", horde.GroupBy(x => Utils.GetPrefabName(x.gameObject) + "*" + x.GetLevel()).Select(g => g.Key + "x" + g.Count()).ToArray()));
            c.Put("event_starred", hordeStarred);
            // A raider counts for a faction when it belongs to one, or when its side mark is one
            // FactionBook.IsNew accepts.
            var factionRaiders = alive.Count(x => Factions.FactionOf(x) != 0 || FactionBook.IsNew(x.GetComponent<ZNetView>().GetZDO().GetInt("MP_FactionSide", 0)));
            var warlords = alive.Count(x => x.GetComponent<ZNetView>().GetZDO().GetBool("MP_SiegeWarlord", false));
            c.Put("scaled_leaders", alive.Count(x => x.GetComponent<ZNetView>().GetZDO().GetBool("MP_SiegeScaledLeader", false)));
            c.Put("grouped_raiders", alive.Count(x => Factions.FactionOf(x) != 0));
            c.Put("side_marked_raiders", alive.Count(x => x.GetComponent<ZNetView>().GetZDO().GetInt("MP_FactionSide", 0) != 0));
            // Reads SiegeScale's private plan through reflection; when none is held, "none" is
            // recorded.
            var plan = Traverse.Create(typeof(SiegeScale)).Field("_plan").GetValue();
            if (plan != null)
            {
                var p = Traverse.Create(plan);
                c.Put("plan_here", p.Field("Event").GetValue()?.ToString() + " faction " + p.Field("Faction").GetValue() + " escort " + p.Field("Escort").GetValue() + " leader " + p.Field("Leader").GetValue() + " chief " + p.Field("Chief").GetValue() + " bodies " + p.Field("Body1").GetValue() + "/" + p.Field("Body2").GetValue());
            }
            else c.Put("plan_here", "none");
            c.Put("tags_seen", string.Join(",", alive.Select(x => Utils.GetPrefabName(x.gameObject) + (x.GetComponent<ZNetView>().GetZDO().GetBool("MP_SiegeRaider", false) ? " raider" : "") + " side " + x.GetComponent<ZNetView>().GetZDO().GetInt("MP_FactionSide", 0) + " group " + x.m_group).Distinct().ToArray()));
            c.Put("warnings", TestPilot.Short(string.Join(" | ", warnings.Distinct().ToArray()), 1500));
            c.Put("raiders_seen", seen.Count);
            c.Put("base_value", me.GetBaseValue());
            c.Put("others_near", string.Join(",", Character.GetAllCharacters().Where(x => x != null && !(x is Player) && Vector3.Distance(x.transform.position, me.transform.position) < 80f).GroupBy(x => Utils.GetPrefabName(x.gameObject)).Select(g => g.Key + "x" + g.Count()).ToArray()));
            c.Put("starred", starred);
            c.Put("faction_raiders", factionRaiders);
            c.Put("warlords", warlords);
            c.Put("watched_s", looked);
            c.Put("leader_seen_at_s", leaderAt);
            c.Put("kinds", string.Join(",", alive.GroupBy(x => Utils.GetPrefabName(x.gameObject) + "*" + x.GetLevel()).Select(g => g.Key + "x" + g.Count()).ToArray()));
            c.Expect(seen.Count > 0, "no raiders came in 90 s");
            // A warning passes when it names faction 3 or contains "march".
            c.Expect(warnings.Any(s => s.Contains(FactionBook.Name(3)) || s.Contains("march")), "no warning naming the faction");
            c.Expect(starred + hordeStarred > 0, "no starred raiders");
            c.Expect(factionRaiders > 0, "no faction raiders");
            c.Expect(warlords > 0, "no raid leader");

            // The event is stopped before the survivors are removed.
            PilotMore.Cmd("stopevent");
            yield return new WaitForSeconds(4f);
            //  Take away what is still standing, or it fights the world that follows.
            foreach (var x in alive.Concat(horde)) if (x != null) PilotKit.Remove(x.gameObject);
            // The gate key is cleared only when this run set it, so a key that was already set
            // stays set.
            if (opened)
            {
                ZoneSystem.instance.RemoveGlobalKey(gate);
                PilotMore.Cmd("removekey " + gate);
            }
            yield return new WaitForSeconds(2f);
            var after = RandEventSystem.instance?.GetActiveEvent();
            c.Put("event_after_stop", after != null ? after.m_name : "none");
            // On a remote client only a note is written; elsewhere the event must be gone 2 s
            // after the stop.
            if (PilotKit.Remote) c.Note("stopevent on a client only clears the client's copy; the server's raid ends on its own timer");
            else c.Expect(after == null, "the raid did not end");
        }

        private static IEnumerator Standings(TestPilot.Check c, string label)
        {
            // Asks for fresh standings and waits 2.5 s for them to arrive before reading factions
            // 1 to 5; a faction with no record is left out of the line.
            Diplomacy.Ask();
            yield return new WaitForSeconds(2.5f);
            var parts = new List<string>();
            for (var i = 1; i < 6; i++)
            {
                var r = Diplomacy.Of(i);
                if (r != null)
                {
                    parts.Add(FactionBook.Name(i) + " " + r.Standing + " gifts " + r.GiftsLeft + " trade " + r.TradeUntil +
                              " pact " + r.PactUntil + " war " + r.WarUntil + " envy " + r.Hoard + "/" + r.EnvyLine);
                }
            }
            c.Put(label, string.Join("; ", parts.ToArray()));
        }

        private static int StandingOf(int faction)
        {
            // int.MinValue stands for a faction with no record.
            return Diplomacy.Of(faction)?.Standing ?? int.MinValue;
        }

        /// <summary>
        /// Three dawns in a row with the Ulfhednar standing read after each, then a tribute paid
        /// at an Ulfhednar village and the standing read again.
        /// </summary>
        private static IEnumerator Envy(TestPilot.Check c)
        {
            // Faction 3 is the one every standing in this check follows.
            yield return Standings(c, "standings_before");
            var before = StandingOf(3);
            var after = new List<int>();
            for (var i = 0; i < 3; i++)
            {
                yield return Say(c, "dawn_" + i, 3f, "siege", "dawn");
                yield return Standings(c, "standings_dawn_" + i);
                after.Add(StandingOf(3));
            }
            // Reads as the standing before, then after each of the three dawns, joined with
            // arrows.
            c.Put("ulfhednar_standing", before + " -> " + string.Join(" -> ", after.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray()));
            yield return Say(c, "threat_after", 3f, "siege", "threat");

            //  Coins for the tribute, and the nearest Ulfhednar village to pay it in.
            PilotKit.Give("Coins", 999);
            yield return Say(c, "villages", 3f, "villages", "list");
            var name = FactionBook.Name(3);
            // Takes the first line of the villages answer shaped as "x, z: distance m away,
            // something, faction name", with x and z caught by the two groups.
            var match = Regex.Matches(Text(c, "villages"), "(-?\\d+), (-?\\d+): \\d+ m away, [^,|]+, " + Regex.Escape(name))
                .Cast<Match>().FirstOrDefault();
            c.Put("ulfhednar_name", name);
            if (match == null)
            {
                c.Skip("no " + name + " village in the villages list to pay tribute in");
                yield break;
            }
            var home = PilotKit.Me.transform.position;
            // Parsed with the invariant culture, matching the numbers as the list writes them; the
            // height is terrain plus 2 m.
            var camp = new Vector3(float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), 0f, float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
            camp.y = WorldGenerator.instance.GetHeight(camp.x, camp.z) + 2f;
            yield return Go(camp);
            // The standing is read after arriving, so the tribute is judged only against where the
            // village leaves it.
            var s0 = StandingOf(3);
            yield return Say(c, "tribute", 3f, "siege", "tribute");
            yield return Standings(c, "standings_after_tribute");
            var e0 = StandingOf(3);
            c.Put("tribute_standing", s0 + " -> " + e0);
            c.Expect(e0 > s0, "tribute did not raise the standing");
            // Returns to the base so later checks start where this one began.
            yield return Go(home);
        }

        // -- treaties ------------------------------------------------------------------------

        private static string Persist(TestPilot t)
        {
            // One file per world, written by the diplomacy suite and read by diplocheck.
            return Path.Combine(t.OutDir, "diplo-" + t.WorldName + ".txt");
        }

        /// <summary>
        /// Tribute and its daily limit, a trade agreement, a pact, the pact broken by killing an
        /// Ulfhednar fighter, and a trade agreement with the sea raiders. The treaty state is
        /// written to a file for the check after a restart.
        /// </summary>
        private static IEnumerator Diplo(TestPilot t)
        {
            yield return t.Run("diplomacy", "tribute limit, trade, pact, betrayal", c => Treaties(t, c), 240f);
        }

        private static IEnumerator Treaties(TestPilot t, TestPilot.Check c)
        {
            var me = PilotKit.Me;
            const int ulf = 3;
            const int sea = 4;
            c.Put("diplomacy_on", Diplomacy.On);
            // The wallet and the loose coins in the bag are noted first so the finally block can
            // put both back after the run.
            var wallet = CoinWallet.Held(me);
            var raw = PilotKit.Bag.GetAllItems().Where(PilotKit.IsCoins).Sum(i => i.m_stack);
            try
            {
                // The finally block runs when this iterator finishes or is disposed, removing
                // every coin stack from the bag, giving back the noted loose coins and setting the
                // wallet through CoinWallet's private Set.
                yield return Treaties(t, c, me, ulf, sea);
            }
            finally
            {
                foreach (var i in PilotKit.Bag.GetAllItems().Where(PilotKit.IsCoins).ToList()) PilotKit.Bag.RemoveItem(i);
                if (raw > 0) PilotKit.Give("Coins", raw);
                Traverse.Create(typeof(CoinWallet)).Method("Set", me, wallet).GetValue();
                c.Put("coins_put_back", wallet + " in the wallet, " + raw + " in the bag");
            }
        }

        private static IEnumerator Treaties(TestPilot t, TestPilot.Check c, Player me, int ulf, int sea)
        {
            //  Coins for the tributes and the treaties.
            PilotKit.Give("Coins", 999);
            PilotKit.Give("Coins", 999);
            PilotKit.Give("Coins", 999);
            if (ZNet.instance.IsServer())
            {
                //  On the server, whatever an earlier run left behind is wiped and the standing
                //  reset before the tributes are measured.
                var before = Traverse.Create(typeof(Diplomacy)).Method("BondOf", Fame.KeyOf(me), ulf, true).GetValue<DiplomacyMath.Bond>();
                if (before != null)
                {
                    c.Put("left_from_earlier_runs", "broken " + before.Broken + " war " + before.WarUntil + " pact " + before.PactUntil + " trade " + before.TradeUntil);
                    before.Broken = 0;
                    before.WarUntil = -1;
                    before.PactUntil = -1;
                    before.TradeUntil = -1;
                    before.AllyUntil = -1;
                    Traverse.Create(typeof(Diplomacy)).Field("_dirty").SetValue(true);
                }
                var playerKey = Fame.KeyOf(me);
                var leftover = Fame.Standing(playerKey, ulf);
                // Cancels any leftover standing, so 7 left from before is met with -7 and the
                // tributes start from 0.
                if (leftover != 0) Fame.AwardStanding(playerKey, ulf, -leftover);
                c.Put("tributes_left_before", SiegeScale.TributesLeft(playerKey, ulf));
                //  No tribute already paid today counts against the run.
                var yesterday = Traverse.Create(typeof(SiegeScale)).Method("EnvyOf", playerKey, ulf).GetValue();
                if (yesterday != null)
                {
                    // Clearing the tribute day and the paid count lets today's daily limit start
                    // afresh.
                    Traverse.Create(yesterday).Field("TributeDay").SetValue(-1);
                    Traverse.Create(yesterday).Field("Paid").SetValue(0);
                }
                c.Put("standing_set_for_tribute", leftover + " -> " + Fame.Standing(playerKey, ulf) + ", tribute stops at " + 10 + " and adds " + 5 + " each");
                Diplomacy.Ask();
                yield return new WaitForSeconds(1.5f);
            }
            yield return Standings(c, "start");
            // -1 when the faction has no record.
            var giftsBefore = Diplomacy.Of(ulf)?.GiftsLeft ?? -1;
            //  Two tributes, and a third must not raise anything.
            var stBefore = StandingOf(ulf);
            // Room means one tribute of 5 still lands under the top of 10: from 0 it is 5 < 10,
            // true; from 5 it is 10 < 10, false.
            var room = stBefore + 5 < 10;
            // Action 3 is the tribute; each is given 1.5 s to come back before the next.
            Diplomacy.Act(ulf, 3);
            yield return new WaitForSeconds(1.5f);
            Diplomacy.Act(ulf, 3);
            yield return new WaitForSeconds(1.5f);
            yield return Standings(c, "after_two_gifts");
            var giftsAfter = Diplomacy.Of(ulf)?.GiftsLeft ?? -1;
            c.Put("gifts_left", giftsBefore + " -> " + giftsAfter);
            c.Put("standing_after_gifts", stBefore + " -> " + StandingOf(ulf));
            c.Put("siege_tributes_left", SiegeScale.TributesLeft(Fame.KeyOf(me), ulf));
            if (room)
            {
                c.Expect(giftsAfter == 0, "two window tributes left " + giftsAfter + " for today");
            }
            else
            {
                c.Note("standing " + stBefore + " left no room for two tributes under the top of " + 10 + ", and a joined player cannot lower it, so the daily limit is not checked here");
                // Without room only the ceiling is checked: the standing may not pass the larger
                // of its start and 10.
                c.Expect(StandingOf(ulf) <= Mathf.Max(stBefore, 10), "tribute raised standing past the top of " + 10);
            }
            var stBefore2 = StandingOf(ulf);
            Diplomacy.Act(ulf, 3);
            yield return new WaitForSeconds(2f);
            yield return Standings(c, "after_third_gift");
            // The third tribute must leave the standing exactly as it was.
            c.Expect(StandingOf(ulf) == stBefore2, "a third tribute in a day still raised standing");
            //  Raise the standing for the treaties that follow.
            if (ZNet.instance.IsServer() && StandingOf(ulf) < 15)
            {
                Fame.AwardStanding(Fame.KeyOf(me), ulf, 15 - StandingOf(ulf));
                Fame.AwardStanding(Fame.KeyOf(me), sea, 15);
            }

            //  A trade agreement, and the buy and sell scales before and after it.
            float buyBefore = 1f, sellBefore = 1f;
            // Both scales start at 1 and TradeTerms adjusts them by reference for this peer and
            // faction.
            Diplomacy.TradeTerms(ZNet.GetUID(), ulf, ref buyBefore, ref sellBefore);
            Diplomacy.Act(ulf, 0);
            yield return new WaitForSeconds(2f);
            yield return Standings(c, "after_trade");
            float buyAfter = 1f, sellAfter = 1f;
            Diplomacy.TradeTerms(ZNet.GetUID(), ulf, ref buyAfter, ref sellAfter);
            c.Put("trade_until", Diplomacy.Of(ulf)?.TradeUntil);
            c.Put("buy_scale", buyBefore + " -> " + buyAfter);
            c.Put("sell_scale", sellBefore + " -> " + sellAfter);
            c.Expect((Diplomacy.Of(ulf)?.TradeUntil ?? -1) >= VillageLife.Today(), "the trade agreement was not signed");
            if (ZNet.instance.IsServer())
            {
                // Checked only on the server: a buy scale of 1 must fall to about 0.85, within
                // 0.01.
                c.Expect(Mathf.Abs(buyBefore - buyAfter - 0.15f) < 0.01f, "trade did not drop buy prices by 15%");
            }

            //  Move out of the spawn's safe zone before the fight.
            if (ZoneSystem.instance.GetLocationIcon("StartTemple", out var spawnAt)
                && Utils.DistanceXZ(spawnAt, me.transform.position) < 340f)
            {
                // The way out points from the start temple to the tester; a tester within 1 m of
                // the temple uses +x instead.
                var outAt = me.transform.position - spawnAt;
                outAt.y = 0f;
                outAt = outAt.sqrMagnitude > 1f ? outAt.normalized : Vector3.right;
                var found = Vector3.zero;
                for (var spoke = 0; spoke < 12 && found == Vector3.zero; spoke++)
                {
                    // Twelve spokes 30 degrees apart, 380 m out, starting along the way out; the
                    // first point more than 2 m above water wins, and the zero vector means none
                    // was found.
                    var at = spawnAt + Quaternion.Euler(0f, spoke * 30f, 0f) * outAt * 380f;
                    var h = WorldGenerator.instance.GetHeight(at.x, at.z);
                    if (h > ZoneSystem.instance.m_waterLevel + 2f) found = new Vector3(at.x, h + 2f, at.z);
                }
                c.Put("moved_out_of_spawn_safe_zone", found != Vector3.zero ? found.ToString("F0") : "no dry land 380 m from the start");
                if (found != Vector3.zero) yield return Go(found);
            }

            //  An Ulfhednar fighter, grouped and marked with its faction, to be struck under the pact.
            Character wolf = PilotLoot.Dummy("Wolf", 4f);
            yield return PilotKit.Frames(5);
            // Expect returns its condition, so the check stops here when no fighter was made.
            if (!c.Expect(wolf != null, "no Wolf Clans fighter could be made")) yield break;
            wolf.m_group = FactionBook.Groups[ulf];
            // The group and the side mark make the fighter count as faction 3.
            wolf.GetComponent<ZNetView>().GetZDO().Set("MP_FactionSide", ulf);
            yield return new WaitForSeconds(1f);
            var enemyBefore = BaseAI.IsEnemy(wolf, me);
            // Action 1 is the pact; enmity is read before and 4 s after it.
            Diplomacy.Act(ulf, 1);
            yield return new WaitForSeconds(4f);
            yield return Standings(c, "after_pact");
            var enemyAfter = BaseAI.IsEnemy(wolf, me);
            c.Put("pact_until", Diplomacy.Of(ulf)?.PactUntil);
            c.Put("wolf_enemy", enemyBefore + " -> " + enemyAfter);
            c.Expect((Diplomacy.Of(ulf)?.PactUntil ?? -1) >= VillageLife.Today(), "the pact was not signed (will " + Diplomacy.Of(ulf)?.Will[1] + ")");
            c.Expect(!enemyAfter, "an Ulfhednar fighter still sees the player as an enemy under a pact");

            //  Break the pact by killing the fighter.
            var beforeKill = StandingOf(ulf);
            // The tester strikes with nothing equipped.
            me.UnequipAllItems();
            c.Put("holding_legend_test", LegendTest.Holding(me));
            c.Put("wolf_before_kill", wolf == null ? "gone" : "health " + wolf.GetHealth() + " dead " + wolf.IsDead() + " side " + wolf.GetComponent<ZNetView>().GetZDO().GetInt("MP_FactionSide", 0));
            c.Expect(wolf != null, "the Wolf Clans fighter was gone before the tester struck it");
            var vitalHit = false;
            var wolfId = wolf != null ? wolf.GetZDOID() : ZDOID.None;
            // Up to three blows of 5000, half a second apart, stopping once the fighter is dead,
            // at zero health or destroyed.
            for (var blow = 0; blow < 3 && wolf != null && !wolf.IsDead() && wolf.GetHealth() > 0f; blow++)
            {
                wolf.Damage(PilotKit.Hit(me, 5000f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
            }
            // A destroyed fighter counts as killed.
            vitalHit = wolf == null || wolf.IsDead() || wolf.GetHealth() <= 0f;
            c.Put("wolf_after_kill", wolf == null ? "gone" : "health " + wolf.GetHealth() + " dead " + wolf.IsDead());
            c.Put("wolf_zdo_after_kill", (ZDOMan.instance != null && ZDOMan.instance.GetZDO(wolfId) != null) ? "still there" : "gone");
            c.Expect(vitalHit, "the Wolf Clans fighter did not die from the tester's blows");
            yield return new WaitForSeconds(3.5f);
            yield return Standings(c, "after_kill");
            var afterKill = StandingOf(ulf);
            c.Put("kill_standing", beforeKill + " -> " + afterKill);
            c.Put("pact_after_kill", Diplomacy.Of(ulf)?.PactUntil);
            c.Put("war_after_kill", Diplomacy.Of(ulf)?.WarUntil);
            // The standing must fall by at least 25, as from 15 to -10 or lower.
            c.Expect(beforeKill - afterKill >= 25, "killing one under a pact dropped standing by " + (beforeKill - afterKill));
            c.Expect((Diplomacy.Of(ulf)?.WarUntil ?? -1) >= VillageLife.Today(), "the treaty did not break into war");

            //  A trade agreement with the sea raiders, saved with the war for the restart check.
            Diplomacy.Act(sea, 0);
            yield return new WaitForSeconds(2f);
            yield return Standings(c, "after_sea_trade");
            var seaTrade = Diplomacy.Of(sea)?.TradeUntil ?? -1;
            c.Put("sea_trade_until", seaTrade);
            // The first line holds the sea raiders' trade end day and the second the Ulfhednar war
            // end day, -1 where no record exists.
            File.WriteAllText(Persist(t), seaTrade + "\n" + (Diplomacy.Of(ulf)?.WarUntil ?? -1));
        }

        /// <summary>Run once later, after the game has been closed and opened again in the same world.</summary>
        private static IEnumerator DiploCheck(TestPilot t)
        {
            yield return t.Run("diplomacy", "treaties survive a restart", c => Check(t, c), 60f);
        }

        private static IEnumerator Check(TestPilot t, TestPilot.Check c)
        {
            // Standings are read first so the faction records are fresh before they are compared.
            yield return Standings(c, "after_restart");
            if (!File.Exists(Persist(t))) { c.Skip("no saved treaty state"); yield break; }
            var before = File.ReadAllLines(Persist(t));
            var sea = Diplomacy.Of(4)?.TradeUntil ?? -1;
            var ulf = Diplomacy.Of(3)?.WarUntil ?? -1;
            c.Put("sea_trade_until", before[0] + " -> " + sea);
            c.Put("ulf_war_until", before[1] + " -> " + ulf);
            // Compares as text with the invariant culture against the trimmed saved line, so "12"
            // saved must read back as 12.
            c.Expect(sea.ToString(CultureInfo.InvariantCulture) == before[0].Trim(), "the Saekonungar trade agreement did not survive the restart");
            c.Expect(ulf.ToString(CultureInfo.InvariantCulture) == before[1].Trim(), "the Ulfhednar war did not survive the restart");
        }
    }
}
