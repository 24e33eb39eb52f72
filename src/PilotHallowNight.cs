using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CysaRa.Content
{
    // The Hallow night suite: dark hours, a horde that rises and is put back down at dawn, and a King who stands a
    // night's walk away from where the player stands, with a boss bar.
    //
    // It never waits a full night. The fast clock is stepped to the hours that matter: dusk for the horde and the
    // King, and the golden hour for one picture. Every check reads the config, the HUD or the scene.
    internal static class PilotHallowNight
    {
        private const string S = "hallownight";
        private const float Dusk = 0.8f;
        private const float Golden = 0.76f;
        private static Character _king;
        private static int _shots;

        // Every centre message seen while the suite runs, so a later check can prove who was told.
        private static readonly HashSet<string> Said = new HashSet<string>();

        internal static void Register()
        {
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            // These fields are static and outlive a run, so they are cleared each time. Otherwise
            // the shot count and the heard messages would carry over from an earlier run.
            _shots = 0;
            _king = null;
            Said.Clear();

            yield return t.Run(S, "dry land, Hallow Hunt and Hallow night on", c => Setup(c), 150f);
            yield return t.Run(S, "nothing with Hallow night off", c => Off(c), 30f);
            yield return t.Run(S, "dusk brings the horde near the player", c => Horde(c), 60f);
            yield return t.Run(S, "the King rises 80 to 160 m out with his boss bar", c => King(c), 90f);

            // Shots, OneKing and Cooldown all dereference _king, so they run only when the King
            // step found him. Dawn and Done run either way, so the horde is put down and the
            // switches go back off even after a failed King step.
            if (_king != null)
            {
                yield return t.Run(S, "shots of the King and the horde", c => Shots(c), 120f);
                yield return t.Run(S, "one King at a time, even from the admin command", c => OneKing(c), 60f);
                yield return t.Run(S, "he falls and rests a day", c => Cooldown(c), 60f);
            }

            yield return t.Run(S, "the dead crumble at dawn", c => Dawn(c), 40f);
            yield return t.Run(S, "tidy up and count the shots", c => Done(c), 30f);
        }

        // ----- shared helpers ---------------------------------------------------------------------------------

        // Turns the clock to the given time of day.
        private static void Clock(float at)
        {
            // Before the environment exists, the call does nothing.
            if (EnvMan.instance == null)
            {
                return;
            }

            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = at;
        }

        private static string Center()
        {
            var mhud = MessageHud.instance;
            // The field is private, so it is read by reflection. A missing HUD or text gives an
            // empty string, which Listen skips.
            var text = mhud != null ? Traverse.Create(mhud).Field("m_messageCenterText").GetValue<TMP_Text>() : null;
            return text != null ? PilotKit.Plain(text.text) : "";
        }

        private static void Listen()
        {
            var text = Center();
            if (!string.IsNullOrEmpty(text))
            {
                // A set, so a message shown for many frames is kept once.
                Said.Add(text);
            }
        }

        private static List<Character> Dead(Vector3 at, float radius)
        {
            return Character.GetAllCharacters()
                .Where(ch => ch != null && !ch.IsDead() && HallowHorde.Is(ch) && Utils.DistanceXZ(ch.transform.position, at) <= radius)
                .ToList();
        }

        private static List<Character> Kings(Vector3 at, float radius)
        {
            return Character.GetAllCharacters()
                .Where(ch => ch != null && !ch.IsDead() && HallowKing.Is(ch) && Utils.DistanceXZ(ch.transform.position, at) <= radius)
                .ToList();
        }

        private static string ShotFile(string name)
        {
            // The directory is a sibling of OutDir: with OutDir ending in out, files land in
            // shots/hallownight beside it.
            var dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "hallownight_" + name + ".png");
        }

        private static IEnumerator Shot(TestPilot.Check c, string name, Vector3 focus, float turn, float far, float up,
            Transform follow = null, float lift = 1.25f, Transform subject = null)
        {
            var shot = ShotFile(name);
            yield return PilotSoak.Vista(name, focus, turn, far, up, c, follow, lift, shot, true, subject);
            // Only a file that really exists on disk is counted, so a failed capture does not
            // reach the total of 4.
            if (File.Exists(shot))
            {
                _shots++;
            }
        }

        // ----- the steps --------------------------------------------------------------------------------------

        // Mods up, dry land below the player, and every feature that reads the night switched on.
        private static IEnumerator Setup(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            yield return PilotDev5.OnLand(c);
            PilotKit.ClearBag();
            PilotKit.Heal(p);

            c.Put("hunt_cfg", PilotKit.Cfg("0 - Features", "Hallow Hunt", true));
            c.Put("night_cfg", PilotKit.Cfg("0 - Features", "Hallow night", true));
            c.Put("always_cfg", PilotKit.Cfg("6 - World", "Hallow night always", true));
            PilotKit.Cfg("6 - World", "Hallow King minion limit", 6);

            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");

            HallowLoot.Apply();
            HallowShrine.Apply();
            HallowKingSummon.Clear(p.transform.position);
            HallowHorde.Dawn();
            HallowNight.Reset();
            PilotDev5.ClearAround(p.transform.position, 60f, p);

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
            // The day must pass Settled, or the night features will not act in this world.
            c.Expect(HallowNightMath.Settled(EnvMan.instance.GetDay()),
                "this world is in its first 3 days, so nothing will come");
        }

        // Puts Hallow night off. At dusk nothing may come, then it is switched back on.
        private static IEnumerator Off(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Cfg("0 - Features", "Hallow night", false);
            Clock(Dusk);
            yield return new WaitForSeconds(5f);

            c.Put("on_off", HallowNight.On);
            c.Put("horde_off", Dead(p.transform.position, 80f).Count);
            c.Put("raised_off", HallowHorde.Count);

            c.Expect(!HallowNight.On, "Hallow night stayed on with the switch off");
            c.Expect(HallowHorde.Count == 0, "the horde rose with Hallow night off");

            // This is only recorded, not checked.
            c.Put("date_only_today", HallowNightMath.Active(true, true, false, HallowNight.Date));
            // Back to daylight before switching on again, so the next step starts from day and its
            // own dusk.
            PilotDev5.Day();
            yield return new WaitForSeconds(3f);
            PilotKit.Cfg("0 - Features", "Hallow night", true);
            HallowNight.Reset();
            c.Put("on_again", HallowNight.On);
        }

        // Dusk: the dead rise near the player, within the minion limit, and wear pumpkin heads. The centre messages
        // are read while they rise so the player's warning is caught.
        private static IEnumerator Horde(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // Kept on until Done, so the horde cannot kill the player while steps wait. Done turns
            // it off even when the King steps were skipped.
            Traverse.Create(p).Field("m_godMode").SetValue(true);
            // Snapshot before dusk, so the difference below counts only warnings given during this
            // step.
            var told = HallowHorde.Told;

            Clock(Dusk);
            var w = 0f;
            while (w < 10f && !EnvMan.IsNight())
            {
                yield return new WaitForSeconds(0.25f);
                w += 0.25f;
            }
            c.Put("night", EnvMan.IsNight());

            w = 0f;
            while (w < 20f && HallowHorde.Count == 0)
            {
                Listen();
                yield return new WaitForSeconds(0.25f);
                w += 0.25f;
            }

            // 12 quarter seconds, 3 s in all, of listening after the first rise, so a warning
            // shown just after it is still caught.
            for (var i = 0; i < 12; i++)
            {
                Listen();
                yield return new WaitForSeconds(0.25f);
            }

            var near = Dead(p.transform.position, 80f);
            c.Put("raised", HallowHorde.Count);
            c.Put("near", near.Count);
            c.Put("kinds", string.Join(", ", near.Select(ch => Utils.GetPrefabName(ch.gameObject)).ToArray()));
            c.Put("distances", string.Join(", ", near.Select(ch => Utils.DistanceXZ(ch.transform.position, p.transform.position).ToString("0")).ToArray()));
            c.Put("told", HallowHorde.Told - told);
            c.Put("pumpkins", near.Count(ch => ch.GetComponentsInChildren<Transform>(true).Any(x => x.name == "HallowMinionHead")) + " of " + near.Count);
            c.Put("said", string.Join(" | ", Said.ToArray()));

            c.Expect(near.Count > 0, "no horde rose at dusk");
            c.Expect(near.Count <= HallowKing.MinionLimit, near.Count + " rose, over the minion limit of " + HallowKing.MinionLimit);
            c.Expect(HallowHorde.Told > told, "nobody was told the dead are rising");
            c.Expect(near.Any(ch => ch.GetComponentsInChildren<Transform>(true).Any(x => x.name == "HallowMinionHead")),
                "none of the horde wears a pumpkin");
        }

        // At dusk he rises a night's walk away, with no ward in the way. The player is taken close to him to read his
        // name, his boss bar and who was told.
        private static IEnumerator King(TestPilot.Check c)
        {
            var p = PilotKit.Me;

            Clock(Dusk);
            var w = 0f;
            while (w < 30f && HallowNight.KingId.IsNone())
            {
                Listen();
                yield return new WaitForSeconds(0.25f);
                w += 0.25f;
            }

            // 2 s more of listening after he is known to stand.
            for (var i = 0; i < 8; i++)
            {
                Listen();
                yield return new WaitForSeconds(0.25f);
            }

            c.Put("why_not", HallowNight.LastKing);
            // Expect returns whether it held. Without a King, nothing after this has anything to
            // read, so the step stops.
            if (!c.Expect(!HallowNight.KingId.IsNone(), "no King rose: " + HallowNight.LastKing))
            {
                yield break;
            }

            // The ring is measured from LastHome, the point the spawn was worked out from, not
            // from where the player stands now.
            var away = Utils.DistanceXZ(HallowNight.LastSpot, HallowNight.LastHome);
            c.Put("rose_from_player_m", away.ToString("0"));
            // The bounds passed are a metre wider on each side than the 80 to 160 m named in the
            // step.
            c.Expect(HallowNightMath.InRing(away, 79d, 161d), "he rose " + away.ToString("0") + " m out");
            c.Expect(!ServerFar.WardNear(HallowNight.LastSpot, 0f), "he rose inside a ward");

            // Close to him, so what is checked below is that he is there and named, not that he fits on the screen.
            var at = Vector3.MoveTowards(HallowNight.LastSpot, p.transform.position, 20f);
            // The point above lies 20 m from his spot toward the player. A King 120 m out puts the
            // player 100 m from where they stood. The height is taken from the ground plus half a
            // metre, because the spot's own height is not trusted for a teleport.
            at.y = ServerFar.Ground(at) + 0.5f;
            p.TeleportTo(at, p.transform.rotation, false);
            yield return PilotKit.Settle(20f);

            w = 0f;
            while (w < 20f && _king == null)
            {
                Listen();
                yield return new WaitForSeconds(0.5f);
                // He is searched for by prefab name within 120 m, every half second for up to 20
                // s, because he appears only once his area loads near the player.
                _king = PilotLegend.FindNear("MP_HallowKing", p.transform.position, 120f);
                w += 0.5f;
            }
            if (!c.Expect(_king != null, "the King never loaded near the player"))
            {
                yield break;
            }

            PilotKit.Aim(_king.transform.position - p.transform.position);
            yield return new WaitForSeconds(3f);
            Listen();

            // The boss bar lives under the EnemyHud on its own canvas, so the whole of it is searched rather than one
            // place that may or may not be where the game puts it.
            var hud = new List<string>();
            // Only texts active in the hierarchy are kept, so a hidden bar left from earlier does
            // not count.
            if (EnemyHud.instance != null)
            {
                foreach (var tx in EnemyHud.instance.GetComponentsInChildren<TextMeshProUGUI>(false))
                {
                    if (tx != null && tx.gameObject.activeInHierarchy && !string.IsNullOrEmpty(tx.text))
                    {
                        hud.Add(tx.text);
                    }
                }
            }

            var name = PilotKit.Plain(Loc.T("hallow_night_king"));
            c.Put("boss", _king.IsBoss());
            c.Put("name", PilotKit.Plain(_king.GetHoverName()));
            c.Put("enemy_hud_texts", string.Join(" | ", hud.Take(10).ToArray()));
            c.Put("said", string.Join(" | ", Said.ToArray()));
            // This comes out as 0 when he has no view or no ZDO.
            c.Put("from", _king.GetComponent<ZNetView>()?.GetZDO()?.GetInt("MP_HallowKingFrom", 0) ?? 0);
            c.Put("ground_fire", _king.transform.Find("HallowKingGround") != null);
            c.Put("scale", _king.transform.localScale.x.ToString("0.00"));

            c.Expect(_king.IsBoss(), "he is not a boss");
            // A case-insensitive substring, so any bar text containing the name passes.
            c.Expect(hud.Any(b => b.IndexOf("Hallow King", StringComparison.OrdinalIgnoreCase) >= 0), "no boss bar reading The Hallow King");
            var where = PilotKit.Plain(HallowKingWhere.LastText);
            c.Put("where", where);
            // Either the King's localized name or the last where-text having been shown counts as
            // the player being told.
            c.Expect(Said.Contains(name) || (where.Length > 0 && Said.Contains(where)), "nobody was told the Hallow King walks tonight");
            c.Expect(Kings(p.transform.position, 400f).Count == 1, "more than one King stands");
        }

        // The yaw of his body turned onto the ground, so a camera pointed along it looks at him and not at the sky.
        private static float FaceYaw(Transform head)
        {
            // This reads _king, so it is only valid while he is set, which holds inside Shots.
            var f = head != null ? head.forward : _king.transform.forward;
            f.y = 0f;
            // A head looking nearly straight up or down flattens to almost nothing. For example,
            // (0, 0.999, 0.045) leaves a squared length of about 0.002, under 0.01, so the body's
            // facing is used instead.
            if (f.sqrMagnitude < 0.01f)
            {
                f = _king.transform.forward;
                f.y = 0f;
            }

            // If even the body gives no usable direction, a yaw of 0 is returned rather than a
            // rotation built from a zero vector.
            return f.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(f.normalized).eulerAngles.y : 0f;
        }

        // The King and the horde, from near and far, and once in the golden hour. Movement is held so the pictures
        // are him standing, not him walking off between takes.
        private static IEnumerator Shots(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var ai = _king.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // AI is held off for every take and switched back on at the end of this step. Both
                // ends must stay around all the shots.
                ai.enabled = false;
            }
            // Camera lifts scale with his x scale, so a scale of 1.5 gives a lift of 9 instead of
            // 6.
            var scale = _king.transform.localScale.x;

            Clock(Dusk);
            yield return new WaitForSeconds(1f);

            yield return Shot(c, "king_night_front", Vector3.zero, 10f, 22f, 5f, _king.transform, 6f * scale);
            yield return Shot(c, "king_night_three_quarter", Vector3.zero, 45f, 20f, 4f, _king.transform, 6f * scale);
            var head = _king.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "HeadMain");
            c.Put("head_found", head != null);
            // The camera is pulled back enough to fit his whole height, and turned onto where his face points.
            yield return Shot(c, "king_night_far", _king.transform.position + Vector3.up * 5f * scale, FaceYaw(head) + 35f, 30f, 7f, null, 0f, _king.transform);
            if (head != null)
            {
                yield return Shot(c, "king_head_close", head.position, FaceYaw(head) + 25f, 7f, 0.5f, null, 0f, _king.transform);
            }

            Clock(Golden);
            yield return new WaitForSeconds(1.5f);
            yield return Shot(c, "king_golden", Vector3.zero, 30f, 18f, 3f, _king.transform, 6f * scale);
            // Back to dusk after the golden take, so the horde shots and the steps after them run
            // at the same hour as the rest.
            Clock(Dusk);
            yield return new WaitForSeconds(1f);

            var dead = Dead(p.transform.position, 120f);
            // The horde may have wandered or died by now. A wave is forced only when none stand
            // within 120 m, then counted again.
            if (dead.Count == 0)
            {
                HallowHorde.Waves(Time.time, true, ZNet.GetUID());
                yield return new WaitForSeconds(3f);
                dead = Dead(p.transform.position, 120f);
            }
            c.Put("horde_for_shots", dead.Count);
            if (dead.Count > 0)
            {
                // The mean of their positions. Two bodies at x 0 and x 10 give x 5.
                var centre = dead.Aggregate(Vector3.zero, (sum, ch) => sum + ch.transform.position) / dead.Count;
                yield return Shot(c, "horde_far", centre + Vector3.up, 30f, 14f, 4f);
                yield return Shot(c, "horde_one", Vector3.zero, 30f, 4.5f, 1.2f, dead[0].transform, 1.1f);
            }

            if (ai != null)
            {
                ai.enabled = true;
            }
        }

        // The admin command does not loosen the count, and a second ask while one stands is refused as standing.
        private static IEnumerator OneKing(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            Clock(Dusk);

            // Asked directly, not through the command. While one stands, the answer must be
            // "standing".
            var again = HallowNight.King(false, null);
            c.Put("second_try", again);
            c.Expect(again == "standing", "a second King was not refused as standing but answered '" + again + "'");

            c.Put("admin_answer", PilotLegend.Ask(new[] { "hallow", "night" }));
            // The command's effect is given 3 s before the Kings are counted.
            yield return new WaitForSeconds(3f);
            c.Put("admin_why", HallowNight.LastKing);
            var stood = Kings(p.transform.position, 400f).Count;
            c.Put("kings", stood);
            c.Expect(stood == 1, stood + " Kings stand after the admin command");
            c.Expect(HallowNight.LastKing == "standing", "the admin command did not stop at one King: " + HallowNight.LastKing);
        }

        // The player puts him down, the fall is waited on, and a new ask must answer with the rest.
        private static IEnumerator Cooldown(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotDev5.Kill(_king, p);

            // GoneAt stays negative until his fall is recorded. It is polled for up to 10 s, then
            // 2 s more pass before the new ask.
            for (var w = 0f; w < 10f && HallowNight.GoneAt < 0; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(2f);

            c.Put("gone_at", HallowNight.GoneAt.ToString("0"));
            c.Put("standing", HallowNight.Standing());
            var next = HallowNight.King(false, null);
            c.Put("next_try", next);
            c.Expect(HallowNight.GoneAt >= 0, "his fall was not seen");
            c.Expect(next == "cooldown", "right after he fell the answer was '" + next + "', not the rest");
            c.Expect(Kings(p.transform.position, 400f).Count == 0, "a King still stands after the kill");
            // Cleared so nothing after this step touches the dead King.
            _king = null;
        }

        // Sunrise puts the dead back down. A body standing after the clock reads dawn fails the step.
        private static IEnumerator Dawn(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var before = Dead(p.transform.position, 150f).Count;

            PilotDev5.Day();
            // This exits early as soon as no dead remain within 150 m. The count is read again
            // below either way.
            for (var w = 0f; w < 15f && Dead(p.transform.position, 150f).Count > 0; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            var after = Dead(p.transform.position, 150f).Count;

            c.Put("before", before);
            c.Put("after", after);
            c.Put("raised_left", HallowHorde.Count);
            c.Expect(after == 0, after + " of the dead still stand by day");
        }

        private static IEnumerator Done(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            HallowKingSummon.Clear(p.transform.position);
            HallowHorde.Dawn();
            // Both switches go off, since "always" alone would keep the night on.
            PilotKit.Cfg("6 - World", "Hallow night always", false);
            PilotKit.Cfg("0 - Features", "Hallow night", false);
            HallowNight.Reset();
            Traverse.Create(p).Field("m_godMode").SetValue(false);
            yield return PilotLegend.ClearArea(150f);
            PilotDev5.Day();

            c.Put("shots", _shots);
            // The shots are counted only inside the King branch, so a run where no King rose ends
            // with 0 and fails here too. A full run can save up to 7.
            c.Expect(_shots >= 4, "only " + _shots + " shots were saved");
        }
    }
}
