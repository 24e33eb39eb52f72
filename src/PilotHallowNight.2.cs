/*
 * Runs a staged in-game suite for Hallow night. It is registered under one key in
 * TestPilot.Suites, and All yields each step through t.Run with its own time budget. The steps
 * share static state: the King found in the rising step, the centre-screen messages heard while
 * waiting, and the count of saved screenshots. The order matters. Setup switches the features on
 * and clears leftovers, Off proves nothing happens with the switch off, and dusk is then forced to
 * raise the horde and the King. The shots, the second-King refusal and the kill run only if a King
 * was found, and Dawn and Done return the world to day with the night switched off.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// StagingPilot-5: Hallow night, the dead rising and The Hallow King. The night is forced through
    /// EnvMan's debug clock, the minions are looked at rather than killed, the King is found through
    /// HallowNight.KingId and walked toward until 20 m from him, and a second King is asked for as the
    /// admin would and has to be refused. He is never killed until the kill itself is the thing under test.
    /// </summary>
    internal static class PilotHallowNight
    {
        /// <summary>
        /// The one key is used three ways: as the suite name in TestPilot.Suites, as the name
        /// passed to every Run, and as the subfolder for the shots.
        /// </summary>
        private const string S = "hallownight";
        private const float Dusk = 0.8f;     // the debug clock, 0..1, inside the night
        private const float Golden = 0.76f;  // a clear dusk colour, for one lit shot

        /// <summary>
        /// Distinct centre messages collected by Listen while steps wait. A set keeps a message
        /// that stays on screen across many polls only once.
        /// </summary>
        private static readonly HashSet<string> Said = new HashSet<string>();
        /// <summary>
        /// Set by the King step and read by Shots, OneKing and Cooldown; All runs those three only
        /// while it is non-null, and Cooldown clears it after the kill.
        /// </summary>
        private static Character _king;
        /// <summary>
        /// Counts only shots whose file exists after the save; Done expects at least 4.
        /// </summary>
        private static int _shots;

        /// <summary>
        /// Assigning by key replaces any suite already registered under the same name.
        /// </summary>
        internal static void Register() => TestPilot.Suites[S] = All;

        private static IEnumerator All(TestPilot t)
        {
            // Reset before the first step, so a second run of the suite does not inherit the last
            // one's King, messages or shot count.
            _shots = 0; _king = null; Said.Clear();
            yield return t.Run(S, "dry land, Hallow Hunt and Hallow night on", c => Setup(c), 150f);
            yield return t.Run(S, "nothing with Hallow night off", c => Off(c), 30f);
            yield return t.Run(S, "dusk brings the horde near the player", c => Horde(c), 60f);
            yield return t.Run(S, "the King rises 80 to 160 m out with his boss bar", c => King(c), 90f);
            // Read only after the King step has finished; if he was never found, the suite goes
            // straight to Dawn.
            if (_king != null)
            {
                yield return t.Run(S, "shots of the King and the horde", c => Shots(c), 120f);
                yield return t.Run(S, "one King at a time, even from the admin command", c => OneKing(c), 60f);
                yield return t.Run(S, "he falls and rests a day", c => Cooldown(c), 60f);
            }
            yield return t.Run(S, "the dead crumble at dawn", c => Dawn(c), 40f);
            yield return t.Run(S, "tidy up and count the shots", c => Done(c), 30f);
        }

        // True day turned off, so a clock given to EnvMan is the one the game reads. Quitting ends it.
        private static void Clock(float at)
        {
            // With no EnvMan, as when no world is loaded, the clock is left alone without error.
            if (EnvMan.instance == null) return;
            // The debug flag is set so the game takes its time of day from m_debugTime.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = at;
        }

        // The middle-screen message, read off the screen. It is not in the log for the rising.
        private static string Center()
        {
            var m = MessageHud.instance;
            // The text field is private, so it is read through Harmony's Traverse; a missing hud
            // or field gives the empty string.
            var tmp = m != null ? Traverse.Create(m).Field("m_messageCenterText").GetValue<TMP_Text>() : null;
            return tmp != null ? PilotKit.Plain(tmp.text) : "";
        }

        private static void Listen()
        {
            var line = Center();
            // Blank screens are skipped so Said never holds an empty entry.
            if (!string.IsNullOrEmpty(line)) Said.Add(line);
        }

        /// <summary>
        /// Living horde members within the radius, measured on the ground plane only so height does
        /// not count; each call builds a fresh list.
        /// </summary>
        private static List<Character> Dead(Vector3 at, float radius) =>
            Character.GetAllCharacters().Where(ch => ch != null && !ch.IsDead() && HallowHorde.Is(ch)
                && Utils.DistanceXZ(ch.transform.position, at) <= radius).ToList();

        /// <summary>
        /// Same filter as Dead, but for the King.
        /// </summary>
        private static List<Character> Kings(Vector3 at, float radius) =>
            Character.GetAllCharacters().Where(ch => ch != null && !ch.IsDead() && HallowKing.Is(ch)
                && Utils.DistanceXZ(ch.transform.position, at) <= radius).ToList();

        private static string ShotFile(string name)
        {
            // The shots sit beside the output directory: for an OutDir of run/out, GetFullPath
            // folds the ".." and gives run/shots/hallownight.
            var dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            // CreateDirectory does nothing if the folder is already there.
            Directory.CreateDirectory(dir);
            // A name such as king_golden becomes hallownight_king_golden.png.
            return Path.Combine(dir, "hallownight_" + name + ".png");
        }

        // A named shot, counted when its file was saved.
        private static IEnumerator Shot(TestPilot.Check c, string name, Vector3 focus, float turn, float far,
                                        float up, Transform follow = null, float lift = 1.25f)
        {
            var file = ShotFile(name);
            yield return PilotSoak.Vista(name, focus, turn, far, up, c, follow, lift, file);
            // The count comes from the file on disk after Vista finishes, not from Vista itself.
            if (File.Exists(file)) _shots++;
        }

        // ------------------------------------------------------------------

        private static IEnumerator Setup(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // The player is put on land before the bag, health and settings are touched.
            yield return PilotDev5.OnLand(c);
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            // What Cfg returns is recorded next to each switch it sets.
            c.Put("hunt_cfg", PilotKit.Cfg("0 - Features", "Hallow Hunt", true));
            c.Put("night_cfg", PilotKit.Cfg("0 - Features", "Hallow night", true));
            c.Put("always_cfg", PilotKit.Cfg("6 - World", "Hallow night always", true));
            // Horde later checks the number risen against HallowKing.MinionLimit, which this
            // setting is meant to bring to 6.
            PilotKit.Cfg("6 - World", "Hallow King minion limit", 6);
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            // Some soak ran before this and left the shop open, the King's slain count high and the night
            // already sealed today, so this suite starts the world again instead of inheriting its clutter.
            HallowLoot.Apply();
            HallowShrine.Apply();
            HallowKingSummon.Clear(p.transform.position);
            HallowHorde.Dawn();
            HallowNight.Reset();
            PilotDev5.ClearAround(p.transform.position, 60f, p);
            // A second passes before the flags below are read back.
            yield return new WaitForSeconds(1f);
            c.Put("unlocked", HallowHunt.Unlocked);
            c.Put("king_ready", HallowKing.Ready);
            c.Put("day", EnvMan.instance.GetDay());
            c.Put("date_is_hallow", HallowNight.Date);
            c.Put("on", HallowNight.On);
            c.Put("is_server", ZNet.instance.IsServer());
            c.Expect(HallowHunt.On, "Hallow Hunt did not come on");
            c.Expect(HallowNight.On, "Hallow night did not come on with always set");
            c.Expect(HallowKing.Ready, "the Hallow King prefab is not ready");
            // Settled is given today's day number; the failure text says it is false in a world's
            // first 3 days.
            c.Expect(HallowNightMath.Settled(EnvMan.instance.GetDay()), "this world is in its first 3 days, so nothing will come");
        }

        private static IEnumerator Off(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // Only the feature switch goes off; "Hallow night always" stays on, so this checks
            // that the switch wins over it.
            PilotKit.Cfg("0 - Features", "Hallow night", false);
            // Dusk is forced so that a horde would rise here if the switch were ignored.
            Clock(Dusk);
            yield return new WaitForSeconds(5f);
            c.Put("on_off", HallowNight.On);
            c.Put("horde_off", Dead(p.transform.position, 80f).Count);
            c.Put("raised_off", HallowHorde.Count);
            c.Expect(!HallowNight.On, "Hallow night stayed on with the switch off");
            c.Expect(HallowHorde.Count == 0, "the horde rose with Hallow night off");
            // Recorded, not expected: Active with fixed flags and today's Hallow date.
            c.Put("date_only_today", HallowNightMath.Active(true, true, false, HallowNight.Date));
            // Day comes back before the switch is turned on again and the night reset, so the
            // Horde step brings its own dusk.
            PilotDev5.Day();
            yield return new WaitForSeconds(3f);
            PilotKit.Cfg("0 - Features", "Hallow night", true);
            HallowNight.Reset();
            c.Put("on_again", HallowNight.On);
        }

        private static IEnumerator Horde(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            Traverse.Create(p).Field("m_godMode").SetValue(true);   // its swings cannot hurt it while judged
            // Baseline, so the check below counts only announcements made during this step.
            int told = HallowHorde.Told;
            Clock(Dusk);
            float w = 0f;
            // Up to 10 s in 0.25 s polls (40 in all) for the game to report night.
            while (w < 10f && !EnvMan.IsNight()) { yield return new WaitForSeconds(0.25f); w += 0.25f; }
            c.Put("night", EnvMan.IsNight());
            w = 0f;
            // Up to 20 s for the first of the dead to rise, listening to the screen on every poll.
            while (w < 20f && HallowHorde.Count == 0) { Listen(); yield return new WaitForSeconds(0.25f); w += 0.25f; }
            // A further 3 s (12 polls of 0.25 s) for the rest of the wave to rise and its message
            // to show.
            for (int k = 0; k < 12; k++) { Listen(); yield return new WaitForSeconds(0.25f); }
            var near = Dead(p.transform.position, 80f);
            c.Put("raised", HallowHorde.Count);
            c.Put("near", near.Count);
            c.Put("kinds", string.Join(", ", near.Select(ch => Utils.GetPrefabName(ch.gameObject)).ToArray()));
            c.Put("distances", string.Join(", ", near.Select(ch => Utils.DistanceXZ(ch.transform.position,
                p.transform.position).ToString("0")).ToArray()));
            c.Put("told", HallowHorde.Told - told);
            // The head is looked for among inactive children too; the result reads like "3 of 5".
            c.Put("pumpkins", near.Count(ch => ch.GetComponentsInChildren<Transform>(true)
                .Any(x => x.name == "HallowMinionHead")) + " of " + near.Count);
            c.Put("said", string.Join(" | ", Said.ToArray()));
            c.Expect(near.Count > 0, "no horde rose at dusk");
            // Upper bound against the limit Setup set to 6.
            c.Expect(near.Count <= HallowKing.MinionLimit, near.Count + " rose, over the minion limit of "
                + HallowKing.MinionLimit);
            c.Expect(HallowHorde.Told > told, "nobody was told the dead are rising");
            c.Expect(near.Any(ch => ch.GetComponentsInChildren<Transform>(true).Any(x => x.name == "HallowMinionHead")),
                "none of the horde wears a pumpkin");
        }

        private static IEnumerator King(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            Clock(Dusk);
            float w = 0f;
            // Up to 30 s (120 polls) for a King id to be recorded.
            while (w < 30f && HallowNight.KingId.IsNone()) { Listen(); yield return new WaitForSeconds(0.25f); w += 0.25f; }
            // Two more seconds, so the rising message has a chance to reach the screen.
            for (int k = 0; k < 8; k++) { Listen(); yield return new WaitForSeconds(0.25f); }
            c.Put("why_not", HallowNight.LastKing);
            // Expect returns whether it passed; on failure the step ends with _king still null, so
            // All skips the three King steps.
            if (!c.Expect(!HallowNight.KingId.IsNone(), "no King rose: " + HallowNight.LastKing)) yield break;
            float dist = Utils.DistanceXZ(HallowNight.LastSpot, HallowNight.LastHome);
            c.Put("rose_from_player_m", dist.ToString("0"));
            // The ring is one metre wider on each side than the 80 to 160 m in the step title.
            c.Expect(HallowNightMath.InRing(dist, 79d, 161d),
                "he rose " + dist.ToString("0") + " m out");
            c.Expect(!ServerFar.WardNear(HallowNight.LastSpot, 0f), "he rose inside a ward");
            // walk toward him to 20 m and look for the bar, the boss line and the white
            var at = Vector3.MoveTowards(HallowNight.LastSpot, p.transform.position, 20f);
            // Set 0.5 m above the ground height at that point.
            at.y = ServerFar.Ground(at) + 0.5f;
            p.TeleportTo(at, p.transform.rotation, false);
            yield return PilotKit.Settle(20f);
            w = 0f;
            while (w < 20f && _king == null) { Listen(); yield return new WaitForSeconds(0.5f);
                // Looks within 120 m every 0.5 s, for up to 20 s.
                _king = PilotLegend.FindNear("MP_HallowKing", p.transform.position, 120f); w += 0.5f; }
            if (!c.Expect(_king != null, "the King never loaded near the player")) yield break;
            // The view is turned toward him, and 3 s pass before the hud is read.
            PilotKit.Aim(_king.transform.position - p.transform.position);
            yield return new WaitForSeconds(3f);
            Listen();
            var texts = new List<string>();
            // The false argument leaves out inactive children, and empty texts are dropped, so
            // only what the hud shows is kept.
            if (EnemyHud.instance != null)
                foreach (var t in EnemyHud.instance.GetComponentsInChildren<TextMeshProUGUI>(false))
                    if (t != null && t.gameObject.activeInHierarchy && !string.IsNullOrEmpty(t.text)) texts.Add(t.text);
            var bossLine = PilotKit.Plain(Loc.T("hallow_night_king"));
            c.Put("boss", _king.IsBoss());
            c.Put("name", PilotKit.Plain(_king.GetHoverName()));
            c.Put("enemy_hud_texts", string.Join(" | ", texts.Take(10).ToArray()));
            c.Put("said", string.Join(" | ", Said.ToArray()));
            // Reads 0 when the King has no ZNetView or ZDO, as well as when the key is unset.
            c.Put("from", _king.GetComponent<ZNetView>()?.GetZDO()?.GetInt("MP_HallowKingFrom", 0) ?? 0);
            c.Put("ground_fire", _king.transform.Find("HallowKingGround") != null);
            c.Put("scale", _king.transform.localScale.x.ToString("0.00"));
            c.Expect(_king.IsBoss(), "he is not a boss");
            // A case-insensitive substring match, so extra words around the name still pass.
            c.Expect(texts.Any(b => b.IndexOf("Hallow King", System.StringComparison.OrdinalIgnoreCase) >= 0),
                "no boss bar reading The Hallow King");
            var where = PilotKit.Plain(HallowKingWhere.LastText);
            c.Put("where", where);
            // Passes if either the localised boss line or the last HallowKingWhere text was heard;
            // an empty where text never counts.
            c.Expect(Said.Contains(bossLine) || (where.Length > 0 && Said.Contains(where)),
                "nobody was told the Hallow King walks tonight");
            // Exactly one within 400 m: none also fails.
            c.Expect(Kings(p.transform.position, 400f).Count == 1, "more than one King stands");
        }

        private static IEnumerator Shots(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // CC10/5: the King is held still for his shots by turning his AI off and back on.
            var ai = _king.GetComponent<MonsterAI>();
            // Switched back on at the end of this step, after the horde shots.
            if (ai != null) ai.enabled = false;
            // The lift is multiplied by his scale so the framing grows with him: at scale 1.5, a
            // lift of 6 becomes 9.
            float scale = _king.transform.localScale.x;
            Clock(Dusk);                                                  // under the sky he was asked for
            yield return new WaitForSeconds(1f);                          // one fire frame by night
            yield return Shot(c, "king_night_front", Vector3.zero, 10f, 22f, 5f, _king.transform, 6f * scale);
            yield return Shot(c, "king_night_three_quarter", Vector3.zero, 45f, 20f, 4f, _king.transform, 6f * scale);
            yield return Shot(c, "king_night_far", Vector3.zero, 160f, 25f, 6f, _king.transform, 5f * scale);
            // the prefab's head bone is HeadMain
            var head = _king.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "HeadMain");
            c.Put("head_found", head != null);
            if (head != null)
                yield return Shot(c, "king_head_close", head.position, 15f, 5f, Dusk, null, 0f);
            Clock(Golden);                                                 // and once to show the look itself
            yield return new WaitForSeconds(1.5f);
            yield return Shot(c, "king_golden", Vector3.zero, 30f, 18f, 3f, _king.transform, 6f * scale);
            Clock(Dusk);
            // the horde, judged back near him; if his own have run off, raise a small test wave and keep it
            yield return new WaitForSeconds(1f);
            var bodies = Dead(p.transform.position, 120f);
            if (bodies.Count == 0)
            {
                // A wave is asked for now, for this peer's uid, and the dead are counted again
                // after 3 s.
                HallowHorde.Waves(Time.time, true, ZNet.GetUID());
                yield return new WaitForSeconds(3f);
                bodies = Dead(p.transform.position, 120f);
            }
            c.Put("horde_for_shots", bodies.Count);
            if (bodies.Count > 0)
            {
                // The average position of the bodies: two at x 0 and x 10 give x 5, and the shot
                // is aimed 1 m above it.
                var mid = bodies.Aggregate(Vector3.zero, (sum, ch) => sum + ch.transform.position) / bodies.Count;
                yield return Shot(c, "horde_far", mid + Vector3.up, 30f, 18f, 4f);
                // The close shot follows whichever body came first in the list.
                yield return Shot(c, "horde_one", Vector3.zero, 20f, 4f, 1f, bodies[0].transform, 1.4f);
            }
            if (ai != null) ai.enabled = true;                             // let him balk and fight on his suite
        }

        // CC10/5: one King at a time, whatever asks. The call the admin table makes is the same one made
        // here, so a second King answers as a second King would.
        private static IEnumerator OneKing(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            Clock(Dusk);
            // The same call the admin path makes; while a King stands, it should answer
            // "standing".
            var second = HallowNight.King(false, null);
            c.Put("second_try", second);
            c.Expect(second == "standing", "a second King was not refused as standing but answered '" + second + "'");
            // The admin answer is only recorded; the check reads LastKing and the number of Kings
            // after 3 s.
            var answer = PilotLegend.Ask("hallow", "night");
            c.Put("admin_answer", answer);
            yield return new WaitForSeconds(3f);
            c.Put("admin_why", HallowNight.LastKing);
            var kings = Kings(p.transform.position, 400f).Count;
            c.Put("kings", kings);
            c.Expect(kings == 1, kings + " Kings stand after the admin command");
            c.Expect(HallowNight.LastKing == "standing", "the admin command did not stop at one King: " + HallowNight.LastKing);
        }

        // A King brought to zero is seen falling, and then he rests a day.
        private static IEnumerator Cooldown(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // He is killed only here, after every other check of him is done.
            PilotDev5.Kill(_king, p);
            // GoneAt stays below zero until his fall is recorded; it is polled every 0.5 s for up
            // to 10 s.
            for (float w = 0f; w < 10f && HallowNight.GoneAt < 0d; w += 0.5f) yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(2f);
            c.Put("gone_at", HallowNight.GoneAt.ToString("0"));
            c.Put("standing", HallowNight.Standing());
            // Asked straight after the fall, while the day of rest should still be running.
            var again = HallowNight.King(false, null);
            c.Put("next_try", again);
            c.Expect(HallowNight.GoneAt >= 0, "his fall was not seen");
            c.Expect(again == "cooldown", "right after he fell the answer was '" + again + "', not the rest");
            c.Expect(Kings(p.transform.position, 400f).Count == 0, "a King still stands after the kill");
            // Nothing after this step reads the dead King.
            _king = null;
        }

        // Day comes: the dead he raised lie down again
        private static IEnumerator Dawn(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // The count before day is recorded so the report shows how many lay down.
            int before = Dead(p.transform.position, 150f).Count;
            PilotDev5.Day();
            // Polls every 0.5 s, for up to 15 s, until none of the dead stand within 150 m.
            for (float w = 0f; w < 15f && Dead(p.transform.position, 150f).Count > 0; w += 0.5f)
                yield return new WaitForSeconds(0.5f);
            int left = Dead(p.transform.position, 150f).Count;
            c.Put("before", before);
            c.Put("after", left);
            c.Put("raised_left", HallowHorde.Count);
            c.Expect(left == 0, left + " of the dead still stand by day");
        }

        private static IEnumerator Done(TestPilot.Check c)          // CC10/6: a green soak leaves what it found
        {
            var p = PilotKit.Me;
            // The teardown mirrors Setup: summons and horde cleared, both night switches off, then
            // the night reset.
            HallowKingSummon.Clear(p.transform.position);
            HallowHorde.Dawn();
            PilotKit.Cfg("6 - World", "Hallow night always", false);
            PilotKit.Cfg("0 - Features", "Hallow night", false);
            HallowNight.Reset();
            // God mode, switched on in Horde, stays on until here.
            Traverse.Create(p).Field("m_godMode").SetValue(false);
            yield return PilotLegend.ClearArea(150f);
            PilotDev5.Day();
            c.Put("shots", _shots);
            // At least 4 of the 7 shots Shots can ask for must be saved. When no King was found,
            // Shots never runs and this check fails.
            c.Expect(_shots >= 4, "only " + _shots + " shots were saved");
        }
    }
}
