/*
 * Runs scripted in-game checks of a boss that can be called by an admin command or from a shrine,
 * as coroutines the TestPilot harness steps through under the names Register gives them. Each
 * suite yields a chain of t.Run steps, each with its own time limit, and every step writes values
 * with Put and pass or fail results with Expect on the Check it is handed. The steps share static
 * state: _king is the boss the next step acts on, Called holds the network ids of every boss these
 * steps summoned, and _calledAt marks where the first call happened so Ready can walk back and
 * find or call him again. Order matters, because the admin call must yield a King before the bar,
 * stage and kill steps, and Fresh resets the shared state at the start of each suite. Pictures
 * come from Shot, which flies the game camera around a target and renders off-screen, and from
 * Screen, which grabs the whole screen with the HUD still shown.
 */
namespace CysaRa.Content
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using HarmonyLib;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// The Hallow King's suites. The first covers the setting off, the admin call and his look,
    /// the boss bar and banner, the stages, the kill and drops, the shrine, the leave and calls
    /// from the water. A second does the same from a client joined to a dedicated server.
    /// </summary>
    internal static class PilotHallowKing
    {
        /// <summary>
        /// Adds the three suites to TestPilot.Suites under the keys the harness is asked for; each
        /// key maps straight to one of the coroutines below.
        /// </summary>
        internal static void Register()
        {
            // The full suite, run on a host that owns the settings and can switch them.
            TestPilot.Suites["hallowking"]       = Suite;
            // Only checks that nothing answers when the feature starts switched off.
            TestPilot.Suites["hallowkingoff"]    = Off;
            TestPilot.Suites["hallowkingserver"] = Server;  // the same against somebody else's server
        }

        /// <summary>
        /// The group name every t.Run step in these suites reports under.
        /// </summary>
        private const string S = "hallowking";
        /// <summary>
        /// The boss the current step acts on. Admin, Ready and Shrine set it; Kill, Leave and Wet
        /// clear it, so the step after them must find or call one again.
        /// </summary>
        private static Character _king;
        // Where the tester stood when he was called.
        private static Vector3 _calledAt;
        /// <summary>
        /// True once Admin has stored _calledAt; Ready only walks back to that spot when it is set.
        /// </summary>
        private static bool _hasCall;
        /// <summary>
        /// Pictures saved so far, reported by the "shots taken" step; Shot adds one after writing
        /// its file and Screen adds one on either of its paths.
        /// </summary>
        private static int _shots;
        // The ids of the Kings this test called, so a King of ours is told from any other.
        private static readonly HashSet<ZDOID> Called = new HashSet<ZDOID>();
        // Every sky seen while he fought.
        private static readonly HashSet<string> Skies = new HashSet<string>();

        // The settings this edition owns, switched together with Hallow Hunt.
        private static readonly string[] Switches = new string[]
        {
            "Hallow King stages", "Hallow King roots", "Hallow King minions", "Boss scaling",
        };
        // Every weapon he was seen swinging.
        private static readonly HashSet<string> Swings = new HashSet<string>();

        private static string Dir()
        {
            // The folder is OutDir/shots-Tag, so each tagged run keeps its pictures apart.
            string d = Path.Combine(TestPilot.Instance.OutDir, "shots-" + TestPilot.Instance.Tag);
            // CreateDirectory does nothing when the folder already exists, so this runs on every
            // picture without harm.
            Directory.CreateDirectory(d);
            return d;
        }

        private static void Fresh()
        {
            // Clearing all shared state here keeps a King, call spot, seen weapons or skies from
            // one suite from leaking into the next suite run in the same session.
            _shots = 0;
            _king = null;
            _hasCall = false;
            Called.Clear();
            Swings.Clear();
            Skies.Clear();
        }

        // ----- the suite ------------------------------------------------------------

        private static IEnumerator Suite(TestPilot t)
        {
            // Only this suite sets TestOpen; the server and off suites leave it as it stands.
            HallowSeason.TestOpen = true;
            Fresh();

            // The settings are switched on first so that the next step starts from on and turns
            // Hallow Hunt off itself.
            yield return t.Run(S, "switches on", delegate (TestPilot.Check c) { Switch(c, true); });

            // Nothing removes stray Kings, turns Hallow Hunt off and checks that no recipe, shrine
            // answer or King follows, within 30 s.
            yield return t.Run(S, "nothing with the setting off", delegate (TestPilot.Check c)
            {
                return Nothing(c);
            }, 30f);

            // Puts Hallow Hunt back on after Nothing switched it off, and checks the prefab is
            // ready again.
            yield return t.Run(S, "switches back on", delegate (TestPilot.Check c) { Switch(c, true); });

            // The admin call is the step that sets _king; every fight step after it depends on it.
            yield return t.Run(S, "admin call and look", delegate (TestPilot.Check c)
            {
                return Admin(c);
            }, 90f);

            // With no King from the admin call, the fight steps are skipped: the clock is released
            // and the area cleared before the suite ends early.
            if (_king == null)
            {
                Day(false);
                yield return PilotLegend.ClearArea(120f);
                yield break;
            }

            yield return t.Run(S, "boss bar and banner", delegate (TestPilot.Check c)
            {
                return Bar(c);
            }, 130f);

            // Stage one is fought at full health, with no change to his life, for 30 s.
            yield return t.Run(S, "stage one fight", delegate (TestPilot.Check c)
            {
                return Fight(c, 1, 30f);
            }, 150f);

            // Drops him to 60 percent of his health and expects stage two with two heads shown,
            // then waits for his minions.
            yield return t.Run(S, "stage two: second head, lob and minions", delegate (TestPilot.Check c)
            {
                return Stage(c, 0.6f, 2, 2);
            }, 210f);

            // Drops him to 25 percent of his health and expects stage three with all five heads
            // shown.
            yield return t.Run(S, "stage three: five heads", delegate (TestPilot.Check c)
            {
                return Stage(c, 0.25f, 3, 5);
            }, 210f);

            // Kill clears _king at its end, so the shrine step below looks only for the King the
            // shrine brings.
            yield return t.Run(S, "kill, drops and minions crumble", delegate (TestPilot.Check c)
            {
                return Kill(c);
            }, 200f);

            // Shrine leaves _king set to the King it brought, which the leave step needs; if none
            // came, that step is skipped.
            yield return t.Run(S, "shrine call with a Lost Head", delegate (TestPilot.Check c)
            {
                return Shrine(c);
            }, 90f);

            // Walks 150 m away and waits for the shrine King to go.
            yield return t.Run(S, "he leaves when nobody is near", delegate (TestPilot.Check c)
            {
                return Leave(c);
            }, 120f);

            // Calls him while swimming; he must rise on land or the server must answer that there
            // is no ground.
            yield return t.Run(S, "call while swimming", delegate (TestPilot.Check c)
            {
                return Wet(c, false);
            }, 90f);

            // The same call, made while standing on a spawned Karve.
            yield return t.Run(S, "call from a boat near shore", delegate (TestPilot.Check c)
            {
                return Wet(c, true);
            }, 90f);

            yield return t.Run(S, "shots taken", delegate (TestPilot.Check c)
            {
                // Records the picture count and every weapon seen swinging across all fight steps.
                c.Put("saved", _shots);
                c.Put("swings_seen", string.Join(", ", Swings.ToArray()));
            });

            yield return t.Run(S, "cinema keeps the world's sky", delegate (TestPilot.Check c)
            {
                // Cinema reads the skies gathered by Sky on every tick of every Fight.
                Cinema(c);
            });

            // Lets the clock run again and clears everything within 120 m, the same cleanup the
            // early exit above does.
            Day(false);
            yield return PilotLegend.ClearArea(120f);
        }

        /// <summary>
        /// The same checks made from a client joined to a dedicated server: no switch, off, stage
        /// one, shrine, leave or water steps, and the settings must come from the server.
        /// </summary>
        private static IEnumerator Server(TestPilot t)
        {
            Fresh();
            yield return t.Run(S, "joined a dedicated server", delegate (TestPilot.Check c)
            {
                c.Put("is_server", ZNet.instance.IsServer());
                c.Put("dedicated", ZNet.instance.IsDedicated());
                c.Put("hunt_on", HallowHunt.On);
                c.Put("stages_on", HallowKing.StagesOn);
                c.Put("minions_on", HallowKing.MinionsOn);
                // Fails when this client is itself the host, since then nothing is being tested
                // against a remote server.
                c.Expect(!ZNet.instance.IsServer(), "this client is the server, not joined to one");
                // This suite never calls Switch, so Hallow Hunt has to be on already from the
                // server's settings.
                c.Expect(HallowHunt.On, "Hallow Hunt did not come on from the server");
            });

            yield return t.Run(S, "admin call and look", delegate (TestPilot.Check c)
            {
                return Admin(c);
            }, 90f);

            // Without a King from the admin call, the fight steps are skipped and only the area is
            // cleared.
            if (_king == null)
            {
                yield return PilotLegend.ClearArea(120f);
                yield break;
            }

            yield return t.Run(S, "boss bar and banner", delegate (TestPilot.Check c)
            {
                return Bar(c);
            }, 130f);

            yield return t.Run(S, "stage two: second head, lob and minions", delegate (TestPilot.Check c)
            {
                return Stage(c, 0.6f, 2, 2);
            }, 210f);

            yield return t.Run(S, "stage three: five heads", delegate (TestPilot.Check c)
            {
                return Stage(c, 0.25f, 3, 5);
            }, 210f);

            yield return t.Run(S, "kill, drops and minions crumble", delegate (TestPilot.Check c)
            {
                return Kill(c);
            }, 200f);

            yield return t.Run(S, "cinema keeps the world's sky", delegate (TestPilot.Check c)
            {
                Cinema(c);
            });

            // Here the picture count is reported after the cinema step, the reverse of the order
            // in Suite.
            yield return t.Run(S, "shots taken", delegate (TestPilot.Check c)
            {
                c.Put("saved", _shots);
                c.Put("swings_seen", string.Join(", ", Swings.ToArray()));
            });

            yield return PilotLegend.ClearArea(120f);
        }

        // ----- the set --------------------------------------------------------------

        private static IEnumerator Off(TestPilot t)
        {
            // For a session that loads with the setting off; Nothing also turns Hallow Hunt off,
            // so the check holds either way.
            Fresh();
            yield return t.Run(S, "off at load", delegate (TestPilot.Check c)
            {
                return Nothing(c);
            }, 30f);
        }

        /// <summary>
        /// Holds the clock at midnight, or lets it run again.
        /// </summary>
        private static void Day(bool night)
        {
            // Returns quietly when there is no EnvMan instance, so callers need no check of their
            // own.
            if (EnvMan.instance == null)
            {
                return;
            }

            // With night true the environment clock is held at m_debugTime; with false it runs
            // with the world again.
            EnvMan.instance.m_debugTimeOfDay = night;
            // The held value is 0, which the summary above calls midnight.
            EnvMan.instance.m_debugTime = 0f;
        }

        /// <summary>
        /// Writes the feature flag and each world setting in Switches through PilotKit.Cfg and
        /// records what Cfg returns, then checks the King prefab. Ready and Dressed are expected
        /// whatever on is.
        /// </summary>
        private static void Switch(TestPilot.Check c, bool on)
        {
            c.Put("hunt_cfg", PilotKit.Cfg("0 - Features", "Hallow Hunt", on));
            foreach (string name in Switches)
            {
                c.Put(name, PilotKit.Cfg("6 - World", name, on));
            }

            // Loot and shrine are reapplied after the settings change, so recipes and the shrine
            // piece follow the new values before they are read below.
            HallowLoot.Apply();
            HallowShrine.Apply();
            c.Put("hunt_on", HallowHunt.On);
            c.Put("king_prefab", PilotKit.Prefab("MP_HallowKing") != null);
            c.Put("king_ready", HallowKing.Ready);
            c.Put("king_dressed", HallowKing.Dressed);
            c.Put("shrine_prefab", PilotKit.Prefab("MP_HallowShrine") != null);
            // Records whether the Lost Head item is registered in ObjectDB under its prefab name.
            c.Put("lost_head_item", ObjectDB.instance.GetItemPrefab("MP_HallowLostHead") != null);
            c.Expect(HallowHunt.On == on, "Hallow Hunt did not follow the setting");
            c.Expect(HallowKing.Ready, "the Hallow King prefab is not ready");
            c.Expect(HallowKing.Dressed, "the King has no model from mp_hallow");
        }

        private static Recipe RecipeOf(string item)
        {
            // Returns the first recipe whose result item's GameObject name equals item exactly;
            // null entries and recipes without an item are skipped, and the result is null when
            // none match.
            return ObjectDB.instance.m_recipes.FirstOrDefault(
                delegate (Recipe r) { return r != null && r.m_item != null && r.m_item.gameObject.name == item; });
        }

        // The Kings this test called, ours by the id they were called under.
        private static bool Ours(Character king)
        {
            // A null King is never ours.
            if (king == null)
            {
                return false;
            }

            // The current King counts first by plain reference, before any network lookup.
            if (king == _king)
            {
                return true;
            }

            // Otherwise a King counts as ours when its network id was stored by Keep, so it stays
            // ours after _king has been pointed elsewhere or cleared. The view has to be valid
            // before GetZDO is read.
            ZNetView view = king.GetComponent<ZNetView>();
            return view != null && view.IsValid() && Called.Contains(view.GetZDO().m_uid);
        }

        private static void Keep(Character king)
        {
            // Does nothing for a null King or one without a valid view; the HashSet ignores an id
            // already stored, so Keep can run on every Ready.
            ZNetView view = king != null ? king.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid())
            {
                Called.Add(view.GetZDO().m_uid);
            }
        }

        private static Character Stranger(Vector3 at, float radius)
        {
            // Returns the first living King within radius of at that Ours does not claim, in the
            // order GetAllCharacters gives them, or null when there is none.
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other != null && !other.IsDead() && HallowKing.Is(other) && !Ours(other) && Vector3.Distance(other.transform.position, at) <= radius)
                {
                    return other;
                }
            }

            return null;
        }

        private static IEnumerator Nothing(TestPilot.Check c)
        {
            // Clears Kings left from earlier rounds, switches Hallow Hunt off, and checks that the
            // Lost Head recipe is off, that the shrine decision reads 1 and that no new King
            // arrives within 4 s.
            Player p = PilotKit.Me;
            // Anyone standing near from the last round would look like the one that just came when this one did not work.
            int left = 0;
            int kept = 0;
            // ToList takes a snapshot first, so removing characters inside the loop does not
            // change the sequence being walked.
            foreach (Character king in Character.GetAllCharacters().ToList())
            {
                if (king == null || !HallowKing.Is(king))
                {
                    continue;
                }
                // Kings this test called are left alone and counted as kept; Stranger ignores them
                // later, so they cannot pass for a new arrival.
                if (Ours(king))
                {
                    kept++;
                    continue;
                }
                // Any other King is removed and counted in left.
                PilotKit.Remove(king.gameObject);
                left++;
            }

            c.Put("kings_left_from_before", left);
            c.Put("suite_kings_kept", kept);

            yield return new WaitForSeconds(1f);

            // Only the feature flag is turned off here; the world switches keep their values, and
            // what Cfg returns is not recorded.
            PilotKit.Cfg("0 - Features", "Hallow Hunt", false);
            HallowLoot.Apply();
            HallowShrine.Apply();
            yield return new WaitForSeconds(0.5f);
            c.Put("hunt_on", HallowHunt.On);
            Recipe recipe = RecipeOf("MP_HallowLostHead");
            c.Put("lost_head_recipe_enabled", recipe != null && recipe.m_enabled);
            // Passes when the recipe is absent altogether or present but disabled.
            c.Expect(recipe == null || !recipe.m_enabled, "the Lost Head recipe shows with Hallow Hunt off");

            // Sends the admin call for the King and records the text it answers with.
            string why = PilotLegend.Ask(new string[] { "hallow", "king" });
            c.Put("admin_answer", why);
            c.Put("decide", HallowKingSummon.Decide(ZDOMan.GetSessionID(), ZDOID.None, p.transform.position));
            // Decide is run a second time with the same arguments for the check; it has to return
            // 1, which the failure message names the shrine's off answer.
            c.Expect(HallowKingSummon.Decide(ZDOMan.GetSessionID(), ZDOID.None, p.transform.position) == 1,
                "the shrine answer is not off");

            // Waits 4 s so a King called against the setting would have time to appear before the
            // search 200 m around the tester.
            yield return new WaitForSeconds(4f);
            Character came = Stranger(p.transform.position, 200f);
            c.Put("king_came", came != null);
            c.Expect(came == null, "a King came with the setting off");
        }

        private static void Clearing(Player p, float radius)
        {
            // Removes every tree within radius of the tester.
            foreach (TreeBase tree in PilotKit.Near<TreeBase>(p.transform.position, radius))
            {
                PilotKit.Remove(tree.gameObject);
            }

            foreach (Destructible wood in PilotKit.Near<Destructible>(p.transform.position, radius))
            {
                // Destructibles that are also Characters are kept, so living creatures carrying a
                // Destructible are not removed.
                if (wood.GetComponent<Character>() == null)
                {
                    PilotKit.Remove(wood.gameObject);
                }
            }
        }

        private static IEnumerator Admin(TestPilot.Check c)
        {
            // Moves the tester to open land at night, clears it, makes the admin call, waits for
            // the King and checks his name, defeat key, model, lights and weapons, then takes the
            // look pictures.
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            Day(true);
            // Starts from a point offset 70 m on both x and z and lets Inland move it onto land at
            // least 4 m above the water.
            Vector3 open = Inland(p.transform.position + new Vector3(70f, 0f, 70f));
            c.Put("open", open.ToString("F0"));
            // Records how far the chosen ground lies above the water level.
            c.Put("open_ground_over_water", (ServerFar.Ground(open) - HallowKing.Water).ToString("0.0"));

            // God mode is set straight on the private field and stays on until the end of this
            // step or the early exit.
            Traverse.Create(p).Field("m_godMode").SetValue(true);
            // Drops the tester from 30 m above the spot, then waits for the area to settle and
            // four more seconds.
            p.TeleportTo(open + Vector3.up * 30f, p.transform.rotation, false);
            yield return PilotKit.Settle(30f);
            yield return new WaitForSeconds(4f);
            c.Put("biome", Heightmap.FindBiome(p.transform.position));
            Clearing(p, 45f);
            yield return new WaitForSeconds(1f);
            c.Put("night", EnvMan.IsNight());
            // Forces the clear environment; both the early exit and the end of this step set it
            // back to empty.
            EnvMan.instance.m_debugEnv = "Clear";
            // Kept so Kill can show that beating this King does not set the Elder's key.
            c.Put("elder_key_before", ZoneSystem.instance.GetGlobalKey("defeated_gdking"));

            // Stores the call spot before the call, so Ready can come back here if the King is
            // lost later.
            _calledAt = p.transform.position;
            _hasCall = true;
            c.Put("admin_answer", PilotLegend.Ask(new string[] { "hallow", "king" }));
            _king = null;
            // Polls every 0.5 s for up to 40 s, eighty looks, for a King within 120 m of the
            // tester.
            for (float w = 0f; w < 40f && _king == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                _king = PilotLegend.FindNear("MP_HallowKing", p.transform.position, 120f);
            }

            // When he never comes, the forced environment, the held clock and god mode are undone
            // before leaving, since the suite then stops.
            if (!c.Expect(_king != null, "he never came"))
            {
                EnvMan.instance.m_debugEnv = "";
                Day(false);
                Traverse.Create(p).Field("m_godMode").SetValue(false);
                yield break;
            }

            // Stored as ours so later steps and Nothing can tell him from other Kings.
            Keep(_king);
            // The distance at arrival and again after 6 s shows whether he walks toward the
            // tester.
            c.Put("came_from_m", Utils.DistanceXZ(_king.transform.position, p.transform.position).ToString("0.0"));
            yield return new WaitForSeconds(6f);
            c.Put("walked_to_m", Utils.DistanceXZ(_king.transform.position, p.transform.position).ToString("0.0"));
            c.Put("name", PilotKit.Plain(_king.GetHoverName()));
            c.Put("boss", _king.IsBoss());
            c.Put("health", _king.GetMaxHealth().ToString("0"));
            c.Put("scale", _king.transform.localScale.x.ToString("0.00"));
            c.Put("defeat_key", _king.m_defeatSetGlobalKey);
            c.Put("boss_event", _king.m_bossEvent);
            c.Expect(PilotKit.Plain(_king.GetHoverName()) == "The Hallow King", "his name reads " + PilotKit.Plain(_king.GetHoverName()));
            // His defeat key must be null or empty, so killing him sets no global key.
            c.Expect(string.IsNullOrEmpty(_king.m_defeatSetGlobalKey), "he still marks the Elder beaten");

            Look(c);
            // Shot places the camera by turn in degrees around his facing, distance and height
            // offset, all times his scale, and aims at a point height times scale above his feet.
            yield return Shot("admin_front", _king, 0f, 24f, 5f, c, 6f);
            yield return Shot("admin_side", _king, 90f, 24f, 5f, c, 6f);
            yield return Shot("admin_three_quarter", _king, 40f, 20f, 4f, c, 6f);
            yield return Shot("admin_head_close", _king, 20f, 9f, 3f, c, 9.5f);
            // The mock shots use a negative height offset: at scale 1 the camera stands 25 m out
            // at 6.4 minus 4.6, 1.8 m above his feet, looking up at 6.4 m.
            yield return Shot("mock_front", _king, 12f, 25f, -4.6f, c, 6.4f);
            yield return Shot("mock_three_quarter", _king, 40f, 25f, -4.6f, c, 6.4f);
            yield return Shot("mock_side", _king, 85f, 25f, -4.6f, c, 6.4f);
            Hand(c);
            // Lamps changes the warm light for three pictures and puts its values back afterward.
            yield return Lamps(c);

            // Clears the forced sky and releases the clock, then waits 1.5 s so the day picture
            // shows him at the world's own time of day.
            EnvMan.instance.m_debugEnv = "";
            Day(false);
            yield return new WaitForSeconds(1.5f);
            yield return Shot("admin_day_front", _king, 25f, 24f, 5f, c, 6f);
            // Holds the clock at midnight again for the steps that follow.
            Day(true);
            yield return new WaitForSeconds(1f);
            Traverse.Create(p).Field("m_godMode").SetValue(false);
        }

        private static void Look(TestPilot.Check c)
        {
            // Counts his visible renderers, the ones drawing the error shader and the ones outside
            // his own body, then checks his lights and records heads, hand, particles and the
            // weapons he holds.
            int shown = 0;
            int magenta = 0;
            int elder = 0;
            foreach (Renderer part in _king.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers and anything disabled, forced off or inactive are skipped, so
                // only drawn meshes count.
                if (part is ParticleSystemRenderer || !part.enabled || part.forceRenderingOff || !part.gameObject.activeInHierarchy)
                {
                    continue;
                }

                shown++;
                // Unity draws Hidden/InternalErrorShader in magenta when a material's shader
                // cannot be used, so each hit here is a part drawn in error.
                if (part.sharedMaterial != null && part.sharedMaterial.shader != null && part.sharedMaterial.shader.name == "Hidden/InternalErrorShader")
                {
                    magenta++;
                }

                // Every shown renderer outside the HallowKingBody child counts as elder; if that
                // child is absent, all of them count.
                Transform body = _king.transform.Find("HallowKingBody");
                if (body == null || !part.transform.IsChildOf(body))
                {
                    elder++;
                }
            }

            c.Put("renderers_shown", shown);
            c.Put("elder_renderers_shown", elder);
            c.Put("magenta", magenta);
            c.Expect(magenta == 0, magenta + " parts draw magenta");
            // Records the head count as he first appears, before any stage changes.
            Heads(c, "now");

            // Only lights that are enabled and on active objects are checked.
            List<Light> lights = _king.GetComponentsInChildren<Light>(true)
                .Where(delegate (Light l) { return l.enabled && l.gameObject.activeInHierarchy; }).ToList();
            c.Put("lights", string.Join(", ", lights.Select(
                delegate (Light l) { return l.gameObject.name + " r" + l.range.ToString("0.0") + " i" + l.intensity.ToString("0.00"); }).ToArray()));
            // Each light's intensity must stay at or below 2.05. With no lights this passes, but
            // the two checks below then fail.
            c.Expect(lights.All(delegate (Light l) { return l.intensity <= 2.05f; }), "a light on him is over 2");
            // A light counts as warm when its red is greater than its blue, and as blue when blue
            // is greater than red; one light cannot pass both, so he needs at least two.
            c.Expect(lights.Any(delegate (Light l) { return l.color.r > l.color.b; }), "no warm light on him");
            c.Expect(lights.Any(delegate (Light l) { return l.color.b > l.color.r; }), "no blue light on him");
            Hand(c);

            List<ParticleSystem> particles = _king.GetComponentsInChildren<ParticleSystem>(true)
                .Where(delegate (ParticleSystem ps) { return ps.gameObject.activeInHierarchy; }).ToList();
            // Only the first twelve particle systems are listed, each with its particle limit.
            c.Put("particles", string.Join(", ", particles.Select(
                delegate (ParticleSystem ps) { return ps.gameObject.name + " max" + ps.main.maxParticles; }).Take(12).ToArray()));

            Humanoid humanoid = _king as Humanoid;
            if (humanoid != null)
            {
                // The held items are read through Traverse; a missing item or drop prefab records
                // "none".
                c.Put("right_item", Traverse.Create(humanoid).Method("GetRightItem").GetValue<ItemDrop.ItemData>()?.m_dropPrefab?.name ?? "none");
                c.Put("left_item", Traverse.Create(humanoid).Method("GetLeftItem").GetValue<ItemDrop.ItemData>()?.m_dropPrefab?.name ?? "none");
            }

            // True when any drawn renderer sits under a transform whose name contains the weapon's
            // prefab name.
            c.Put("scythe_shown", Shown("MP_HallowKingScythe"));
            c.Put("mace_shown", Shown("MP_HallowKingMace"));
        }

        private static void Hand(TestPilot.Check c)
        {
            // Takes the first r_hand transform that carries no ParticleSystem, so a particle
            // object with the same name is not picked.
            Transform hand = _king.GetComponentsInChildren<Transform>(true).FirstOrDefault(
                delegate (Transform x) { return x.name == "r_hand" && x.GetComponent<ParticleSystem>() == null; });
            if (hand == null)
            {
                c.Put("hand", "none");
                return;
            }

            Transform king = _king.transform;
            // Multiplying by the inverse of his rotation gives the hand's rotation in the King's
            // own space, so the value does not change as he turns.
            Quaternion local = Quaternion.Inverse(king.rotation) * hand.rotation;
            c.Put("hand_rot_king", local.eulerAngles.ToString("F1"));
            c.Put("hand_quat_king", local.ToString("F4"));
            // This fixed direction in hand space is taken to world space and then into the King's
            // space, normalized.
            Vector3 blade = new Vector3(0.377f, -0.541f, 0.751f);
            c.Put("blade_dir_king", king.InverseTransformDirection(hand.TransformDirection(blade)).normalized.ToString("F3"));
            c.Put("hand_up_king", king.InverseTransformDirection(hand.up).ToString("F3"));
            c.Put("hand_pos_king", king.InverseTransformPoint(hand.position).ToString("F2"));
            c.Put("hand_scale", hand.lossyScale.ToString("F1"));
            c.Put("king_scale", king.lossyScale.ToString("F2"));

            // Matched by Contains, so a name with a suffix such as Unity's "(Clone)" still
            // matches; the first match wins.
            Transform scythe = _king.GetComponentsInChildren<Transform>(true).FirstOrDefault(
                delegate (Transform x) { return x.name.Contains("MP_HallowKingScythe"); });
            c.Put("scythe_local_rot", scythe != null ? scythe.localRotation.eulerAngles.ToString("F1") : "none");
            c.Put("scythe_lean", HallowKingLife.ScytheLean.ToString("F2"));
            c.Put("scythe_read", HallowKingLife.ScytheRead);
            if (scythe != null)
            {
                // The same hand-to-King transform, applied to the scythe's haft direction as
                // HallowKingLife defines it.
                c.Put("scythe_blade_king", king.InverseTransformDirection(scythe.TransformDirection(HallowKingLife.ScytheHaft)).normalized.ToString("F3"));
                c.Put("scythe_pos_king", king.InverseTransformPoint(scythe.position).ToString("F2"));
                c.Put("scythe_lossy", scythe.lossyScale.ToString("F3"));
                c.Put("scythe_parent", scythe.parent != null ? scythe.parent.name : "none");
                // The first renderer under the scythe; its bounds centre is given in King space,
                // and isVisible reflects the last rendered frame.
                Renderer look = scythe.GetComponentInChildren<Renderer>(true);
                c.Put("scythe_bounds", look != null
                    ? king.InverseTransformPoint(look.bounds.center).ToString("F2") + " size " + look.bounds.size.ToString("F2") + " visible " + look.isVisible
                    : "none");
            }

            // Falls back to Camera.main when there is no game camera.
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            c.Put("render_path", cam != null ? cam.actualRenderingPath.ToString() : "none");
            c.Put("pixel_lights", QualitySettings.pixelLightCount);
            c.Put("flame_shader", HallowKingHeads.FlameShader);
            // The first particle renderer whose object name contains HallowKingBody_Fire, with its
            // material and shader recorded.
            ParticleSystemRenderer flame = _king.GetComponentsInChildren<ParticleSystemRenderer>(true).FirstOrDefault(
                delegate (ParticleSystemRenderer r) { return r.gameObject.name.Contains("HallowKingBody_Fire"); });
            c.Put("flame_material", flame != null && flame.sharedMaterial != null
                ? flame.sharedMaterial.name + " / " + flame.sharedMaterial.shader.name
                : "none");
        }

        private static IEnumerator Lamps(TestPilot.Check c)
        {
            // The first light whose object name ends in _Warm; without one nothing changes and
            // only "none" is recorded.
            Light warm = _king.GetComponentsInChildren<Light>(true).FirstOrDefault(
                delegate (Light l) { return l.gameObject.name.EndsWith("_Warm"); });
            if (warm == null)
            {
                c.Put("warm", "none");
                yield break;
            }

            // The original intensity and range are saved so they can be put back after the three
            // pictures.
            float strength = warm.intensity;
            float reach = warm.range;
            yield return Shot("lamp_on", _king, 12f, 25f, -4.6f, c, 6.4f);
            warm.intensity = 0f;
            yield return Shot("lamp_off", _king, 12f, 25f, -4.6f, c, 6.4f);
            // For the bright picture the light is raised to intensity 6 with a 30 m range.
            warm.intensity = 6f;
            warm.range = 30f;
            yield return Shot("lamp_bright", _king, 12f, 25f, -4.6f, c, 6.4f);
            warm.intensity = strength;
            warm.range = reach;
        }

        private static bool Shown(string part)
        {
            // True when any enabled, active renderer has its own transform or an ancestor below
            // the King whose name contains part.
            return _king.GetComponentsInChildren<Renderer>(true).Any(delegate (Renderer r)
            {
                return r.enabled && r.gameObject.activeInHierarchy && Walk(r.transform).Any(delegate (string n) { return n.Contains(part); });
            });
        }

        private static IEnumerable<string> Walk(Transform t)
        {
            // Yields the transform's own name and then each parent's, stopping before the King's
            // root; for a transform outside the King it walks to the scene root.
            for (Transform w = t; w != null && w != _king.transform; w = w.parent)
            {
                yield return w.name;
            }
        }

        private static int Heads(TestPilot.Check c, string label)
        {
            // Checks the five named head transforms; a head counts as shown when active and its
            // world scale has a magnitude above 0.05. A head scaled to 0.02 on all axes has a
            // magnitude of about 0.035, so it counts as hidden.
            int shown = 0;
            List<string> detail = new List<string>();
            foreach (string name in new string[] { "HeadMain", "HeadGrowth1", "HeadGrowth2", "HeadGrowth3", "HeadGrowth4" })
            {
                Transform head = _king.GetComponentsInChildren<Transform>(true).FirstOrDefault(
                    delegate (Transform x) { return x.name == name; });
                // A head missing from the hierarchy is noted and never counted.
                if (head == null)
                {
                    detail.Add(name + " missing");
                    continue;
                }

                bool on = head.gameObject.activeInHierarchy && head.lossyScale.magnitude > 0.05f;
                detail.Add(name + (on ? " shown " : " hidden ") + head.lossyScale.x.ToString("0.00"));
                if (on)
                {
                    shown++;
                }
            }

            // The phase and head counts from his network state are recorded next to the mesh
            // count, with 0 when a key is absent, so the two can be compared.
            ZNetView view = _king.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            c.Put("heads_" + label, shown);
            c.Put("heads_detail_" + label, string.Join("; ", detail.ToArray()));
            if (zdo != null)
            {
                c.Put("zdo_heads_" + label, zdo.GetInt("MP_HallowKingHeads", 0));
                c.Put("zdo_phase_" + label, zdo.GetInt("MP_HallowKingPhase", 0));
            }

            // Returns the mesh count; Stage compares it with the heads it expects.
            return shown;
        }

        private static bool Alive(Character king)
        {
            // A King is alive here only when he exists, is not dead and still has a valid network
            // view.
            if (king == null || king.IsDead())
            {
                return false;
            }

            ZNetView view = king.GetComponent<ZNetView>();
            return view != null && view.IsValid();
        }

        private static Character Nearest(Player p)
        {
            // Any King within 120 m of the tester, as PilotLegend finds it.
            return PilotLegend.FindNear("MP_HallowKing", p.transform.position, 120f);
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            // Keeps the current King when he is still alive.
            if (Alive(_king))
            {
                yield break;
            }

            Player p = PilotKit.Me;
            string how = "found near the tester";
            // Otherwise looks near the tester first, then goes back to the call spot, then calls
            // again, and records which of the three worked.
            _king = Nearest(p);
            // The walk back only happens after an admin call and when the tester stands more than
            // 10 m from that spot on the ground plane.
            if (_king == null && _hasCall && Utils.DistanceXZ(p.transform.position, _calledAt) > 10f)
            {
                how = "found back where he was called";
                // The tester's god mode is saved and put back after the search.
                bool god = p.InGodMode();
                p.SetGodMode(true);
                bool went = p.TeleportTo(_calledAt + Vector3.up * 2f, p.transform.rotation, true);
                // When the first teleport is refused, it is tried once more after 2.5 s; the
                // result is recorded either way.
                if (!went)
                {
                    yield return new WaitForSeconds(2.5f);
                    went = p.TeleportTo(_calledAt + Vector3.up * 2f, p.transform.rotation, true);
                }

                c.Put("went_back_to_the_call", went);
                yield return PilotKit.Settle(30f);
                // Searches for up to 10 s after arriving back at the call spot.
                for (float w = 0f; w < 10f && _king == null; w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    _king = Nearest(p);
                }

                p.SetGodMode(god);
            }

            if (_king == null)
            {
                how = "called again";
                // Clearing LastSaid first means the answer recorded below comes only from this
                // call.
                HallowKingSummon.LastSaid = "";
                c.Put("called_again_answer", PilotLegend.Ask(new string[] { "hallow", "king" }));
                for (float w = 0f; w < 40f && _king == null; w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    _king = Nearest(p);
                }

                c.Put("called_again_said", HallowKingSummon.LastSaid);
            }

            // Keep ignores null, so this also runs when nobody came back.
            Keep(_king);
            c.Put("king_was_gone", _king != null ? how : "none came back");
        }

        private static IEnumerator Bar(TestPilot.Check c)
        {
            // Makes sure there is a King, puts the tester 22 m in front of him, then checks the
            // banner and boss bar text and takes HUD screenshots, the last with the compass turned
            // off.
            yield return Ready(c);
            if (!c.Expect(_king != null, "no Hallow King to fight, he was gone and none came back"))
            {
                yield break;
            }

            Player p = PilotKit.Me;
            PilotKit.Heal(p);
            Traverse.Create(p).Field("m_godMode").SetValue(true);
            // The spot is 22 m along his facing, set straight on the transform and raised 0.5 m
            // above the higher of that ground point and his own height.
            Vector3 front = _king.transform.position + _king.transform.forward * 22f;
            p.transform.position = new Vector3(front.x, Mathf.Max(front.y, _king.transform.position.y) + 0.5f, front.z);
            PilotKit.Aim(_king.transform.position - p.transform.position);
            yield return new WaitForSeconds(3f);

            // The banner is looked up by name under the HUD root and read as a UI Text.
            Transform banner = Hud.instance != null ? Hud.instance.m_rootObject.transform.Find("MP_HallowKingBanner") : null;
            Text text = banner != null ? banner.GetComponent<Text>() : null;
            c.Put("banner", banner != null && banner.gameObject.activeInHierarchy);
            c.Put("banner_text", text != null ? text.text : "");
            c.Put("banner_alpha", text != null ? text.color.a.ToString("0.00") : "");
            // The message names 80 m; the tester is placed 22 m away, well inside it.
            c.Expect(banner != null && banner.gameObject.activeInHierarchy, "no banner within 80 m of the King");

            List<string> texts = new List<string>();
            if (EnemyHud.instance != null)
            {
                // Passing false leaves out labels on inactive objects; empty labels are skipped as
                // well.
                foreach (TextMeshProUGUI label in EnemyHud.instance.GetComponentsInChildren<TextMeshProUGUI>(false))
                {
                    if (label != null && label.gameObject.activeInHierarchy && !string.IsNullOrEmpty(label.text))
                    {
                        texts.Add(label.text);
                    }
                }
            }

            c.Put("enemy_hud_texts", string.Join(" | ", texts.Take(10).ToArray()));
            // Passes when any active enemy HUD label contains "Hallow King", ignoring case.
            c.Expect(texts.Any(delegate (string b) { return b.IndexOf("Hallow King", StringComparison.OrdinalIgnoreCase) >= 0; }),
                "no boss bar reading The Hallow King");
            yield return Screen("hud_banner_bossbar", c);
            // Two screens a second apart show whether the banner and bar hold steady.
            yield return new WaitForSeconds(1f);
            yield return Screen("hud_banner_bossbar_again", c);
            Hand(c);
            yield return Shot("mock_front_standing", _king, 12f, 25f, -4.6f, c, 6.4f);

            // Compass is switched off for the third screen and set back on only when Cfg returned
            // true.
            bool compass = PilotKit.Cfg("1 - Quality of Life", "Compass", false);
            yield return new WaitForSeconds(1.5f);
            yield return Screen("hud_banner_no_compass", c);
            if (compass)
            {
                PilotKit.Cfg("1 - Quality of Life", "Compass", true);
            }
        }

        private static IEnumerator Fight(TestPilot.Check c, int phase, float seconds)
        {
            // Stands the tester 6 m in front of him in god mode and watches him for seconds, in
            // 0.1 s passes, noting each weapon he swings and taking at most three pictures of
            // newly seen swings.
            yield return Ready(c);
            if (!c.Expect(_king != null, "no Hallow King to fight, he was gone and none came back"))
            {
                yield break;
            }

            Player p = PilotKit.Me;
            Traverse.Create(p).Field("m_godMode").SetValue(true);
            Vector3 near = _king.transform.position + _king.transform.forward * 6f;
            p.transform.position = near + Vector3.up * 0.5f;
            PilotKit.Aim(_king.transform.position - p.transform.position);

            Humanoid h = _king as Humanoid;
            HashSet<string> here = new HashSet<string>();
            // No swing picture is taken until the loop counter reaches 3.
            float shotAt = 3f;
            int shotsHere = 0;
            // w grows by 0.1 per pass, not by real time; 30 seconds means 300 passes, and a pass
            // that takes a picture skips the 0.1 s wait.
            for (float w = 0f; w < seconds; w += 0.1f)
            {
                Sky();
                if (h != null && h.InAttack())
                {
                    ItemDrop.ItemData weapon = h.GetCurrentWeapon();
                    // The weapon's name is its drop prefab's name, else its shared item name, else
                    // "?".
                    string swing = weapon != null && weapon.m_dropPrefab != null
                        ? weapon.m_dropPrefab.name
                        : (weapon != null ? weapon.m_shared.m_name : null) ?? "?";
                    // Add is true only the first time a weapon is seen in this call, so a weapon
                    // first swung before shotAt is noted without a picture and is not photographed
                    // later in the same call.
                    if (here.Add(swing))
                    {
                        Swings.Add(swing);
                        if (shotsHere < 3 && w >= shotAt)
                        {
                            shotsHere++;
                            yield return Shot("stage" + phase + "_" + swing, _king, 50f, 22f, 5f, c, 6f);
                            // The picture already spanned several frames, so the distance check
                            // and the wait are skipped this pass.
                            continue;
                        }
                    }
                }

                // When he has moved more than 14 m away on the ground plane, the tester is put
                // back 6 m in front of him.
                if (Utils.DistanceXZ(p.transform.position, _king.transform.position) > 14f)
                {
                    p.transform.position = _king.transform.position + _king.transform.forward * 6f + Vector3.up * 0.5f;
                }

                yield return new WaitForSeconds(0.1f);
            }

            // God mode is switched off and the tester healed before the fight picture.
            Traverse.Create(p).Field("m_godMode").SetValue(false);
            PilotKit.Heal(p);
            c.Put("swings_stage" + phase, string.Join(", ", here.ToArray()));
            // The step fails when he did not swing once in the given time.
            c.Expect(here.Count > 0, "he never swung in " + seconds + " s");
            yield return Shot("stage" + phase + "_fight", _king, 35f, 22f, 5f, c, 6f);
        }

        private static void Sky()
        {
            // Adds the name of the current environment, so Cinema can later see every sky that
            // showed during a fight.
            EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            if (env != null)
            {
                Skies.Add(env.m_name);
            }
        }

        private static void Cinema(TestPilot.Check c)
        {
            // Records the director's settings and every sky seen, and fails when the Elder's own
            // sky appeared.
            c.Put("cinematic", BossDirector.On);
            c.Put("intro_on", BossDirector.IntroOn);
            c.Put("set_pieces_on", BossDirector.SetPiecesOn);
            c.Put("supers_on", BossDirector.SupersOn);
            c.Put("skies_seen", string.Join(", ", Skies.ToArray()));
            c.Expect(!Skies.Contains("GDKing"), "the Elder's yellow green sky showed during his fight");
        }

        private static IEnumerator Stage(TestPilot.Check c, float share, int phase, int heads)
        {
            // Sets his health to share of his maximum, waits for his network phase to reach phase,
            // checks that exactly heads heads are shown, and fights for 25 s; at stage two it also
            // waits for minions and checks them.
            yield return Ready(c);
            if (!c.Expect(_king != null, "no Hallow King to fight, he was gone and none came back"))
            {
                yield break;
            }

            Player p = PilotKit.Me;
            PilotKit.Heal(p);
            ZNetView view = _king.GetComponent<ZNetView>();
            // Takes ownership of his network object before changing his health, so this client is
            // the one writing his state.
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }

            // With a maximum of 5000, a share of 0.6 sets him to 3000 and 0.25 to 1250.
            _king.SetHealth(_king.GetMaxHealth() * share);
            ZDO zdo = view.GetZDO();
            // Waits up to 8 s in 0.25 s steps for the phase stored on his network object, read as
            // 1 when absent, to reach the wanted stage.
            for (float w = 0f; w < 8f && zdo.GetInt("MP_HallowKingPhase", 1) < phase; w += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }

            c.Put("phase", zdo.GetInt("MP_HallowKingPhase", 1));
            c.Expect(zdo.GetInt("MP_HallowKingPhase", 1) >= phase,
                "at " + Mathf.RoundToInt(share * 100f) + " percent he is at stage " + zdo.GetInt("MP_HallowKingPhase", 1));
            // Short pauses let the heads grow before the growth picture and then finish before
            // they are counted.
            yield return new WaitForSeconds(0.6f);
            yield return Shot("stage" + phase + "_growing", _king, 15f, 14f, 6f, c, 9f);
            yield return new WaitForSeconds(1.6f);
            int shown = Heads(c, "stage" + phase);
            c.Expect(shown == heads, "he shows " + shown + " heads at stage " + phase + ", wanted " + heads);
            yield return Shot("stage" + phase + "_heads", _king, 0f, 20f, 5f, c, 6f);
            yield return Shot("stage" + phase + "_heads_side", _king, 70f, 20f, 5f, c, 6f);
            yield return Fight(c, phase, 25f);

            // Only stage two goes on to the minion checks.
            if (phase != 2)
            {
                yield break;
            }

            int count = 0;
            // For up to 45 one-second passes the tester is placed 10 m in front of him and healed,
            // until at least one minion is within 120 m.
            for (float w = 0f; w < 45f && count == 0; w++)
            {
                p.transform.position = _king.transform.position + _king.transform.forward * 10f + Vector3.up * 0.5f;
                PilotKit.Heal(p);
                yield return new WaitForSeconds(1f);
                count = Minions(_king.transform.position).Count;
            }

            // Three more seconds let further minions arrive before they are counted.
            yield return new WaitForSeconds(3f);
            List<Character> minions = Minions(_king.transform.position);
            c.Put("minions", minions.Count);
            c.Put("minion_kinds", string.Join(", ", minions.Select(delegate (Character m) { return Utils.GetPrefabName(m.gameObject); }).ToArray()));
            c.Put("minion_limit", HallowKing.MinionLimit);
            // Counts minions that have a BaseAI and treat him as an enemy; the check below needs
            // none of them to, whether or not they have a BaseAI.
            c.Put("minions_attack_king", minions.Count(delegate (Character m) { return m.GetComponent<BaseAI>() != null && BaseAI.IsEnemy(m, _king); }));
            c.Expect(minions.Count > 0, "no minions came at stage two");
            c.Expect(minions.Count <= HallowKing.MinionLimit, "more minions than the limit");
            c.Expect(minions.All(delegate (Character m) { return !BaseAI.IsEnemy(m, _king); }), "his minions count him as an enemy");

            // Greydwarf minions are checked for a HallowMinionHead child, reported as a count out
            // of all Greydwarfs.
            List<Character> greydwarfs = minions.Where(delegate (Character m) { return Utils.GetPrefabName(m.gameObject) == "Greydwarf"; }).ToList();
            int pumpkins = greydwarfs.Count(delegate (Character m)
            {
                return m.GetComponentsInChildren<Transform>(true).Any(delegate (Transform x) { return x.name == "HallowMinionHead"; });
            });
            c.Put("greydwarfs_with_pumpkin", pumpkins + " of " + greydwarfs.Count);

            // The picture is of the first Greydwarf, else of the first minion of any kind.
            Character one = greydwarfs.Count > 0 ? greydwarfs[0] : minions.Count > 0 ? minions[0] : null;
            if (one != null)
            {
                Vector3 toward = one.transform.position - _king.transform.position;
                toward.y = 0f;
                // The yaw of the line from him to the minion; when they are within 0.1 m on the
                // ground the turn is 0.
                float turn = toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward).eulerAngles.y : 0f;
                // With no Character, Shot aims at at plus 0.6 m, here 1.2 m above the minion's
                // feet, and faces from world forward turned by turn; the height argument is not
                // used.
                yield return Shot("minions", null, turn, 5f, 1.6f, c, 0f, one.transform.position + Vector3.up * 0.6f);
            }
        }

        private static List<Character> Minions(Vector3 at)
        {
            return Character.GetAllCharacters().Where(delegate (Character m)
            {
                return m != null && !m.IsDead() && !m.IsPlayer() && HallowKingHeads.Summoned(m) && Vector3.Distance(m.transform.position, at) < 120f;
            }).ToList();
        }

        private static IEnumerator Kill(TestPilot.Check c)
        {
            // Makes sure there is a King, hits him until he dies, waits for the trophy where he
            // fell, then checks minions, the Elder's key and the drops on the ground and in the
            // bag.
            yield return Ready(c);
            if (!c.Expect(_king != null, "no Hallow King to fight, he was gone and none came back"))
            {
                yield break;
            }

            Player p = PilotKit.Me;
            // The bag is emptied first, so every item in it afterwards counts as one of his drops.
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            Vector3 died = _king.transform.position;
            c.Put("minions_before", Minions(died).Count);
            c.Put("players", ZNet.instance.GetNrOfPlayers());

            // Up to 120 hits of 50000 damage, 0.5 s apart; died follows him, so the drop search
            // centres on where he fell.
            for (int i = 0; i < 120 && _king != null && !_king.IsDead(); i++)
            {
                died = _king.transform.position;
                _king.Damage(PilotKit.Hit(p, 50000f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
            }

            c.Expect(_king == null || _king.IsDead(), "he could not be killed");
            yield return new WaitForSeconds(4f);
            // Polls for up to 52 half-second checks, about 26 s, for his trophy within 25 m of
            // where he fell.
            for (int i = 0; i < 52 && !PilotKit.Near<ItemDrop>(died, 25f).Any(
                delegate (ItemDrop d) { return d != null && Utils.GetPrefabName(d.gameObject) == "MP_TrophyHallowKing"; }); i++)
            {
                yield return new WaitForSeconds(0.5f);
            }

            yield return new WaitForSeconds(1f);
            c.Put("minions_after", Minions(died).Count);
            // All of his summoned minions must be gone a second after the trophy wait.
            c.Expect(Minions(died).Count == 0, "his minions stayed after he fell");
            c.Put("elder_key_after", ZoneSystem.instance.GetGlobalKey("defeated_gdking"));
            c.Expect(!ZoneSystem.instance.GetGlobalKey("defeated_gdking"), "killing him marked the Elder beaten");

            // Counts stacks lying within 25 m by prefab name and then adds the bag's items, so an
            // item that went into the bag still counts.
            List<ItemDrop> lying = PilotKit.Near<ItemDrop>(died, 25f).Where(delegate (ItemDrop d) { return d.m_itemData != null; }).ToList();
            Dictionary<string, int> drops = new Dictionary<string, int>();
            foreach (ItemDrop drop in lying)
            {
                string key = Utils.GetPrefabName(drop.gameObject);
                int had;
                drops[key] = (drops.TryGetValue(key, out had) ? had : 0) + drop.m_itemData.m_stack;
            }

            foreach (ItemDrop.ItemData item in PilotKit.Bag.GetAllItems())
            {
                string key = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                int had;
                drops[key] = (drops.TryGetValue(key, out had) ? had : 0) + item.m_stack;
            }

            c.Put("drops", string.Join(", ", drops.Select(delegate (KeyValuePair<string, int> kv) { return kv.Key + " x" + kv.Value; }).ToArray()));
            c.Expect(drops.ContainsKey("MP_TrophyHallowKing"), "no trophy");
            int embers;
            // Embers must be exactly 3 per connected player, counting at least one: with 2
            // players, 6. When none dropped, embers stays 0 and the message says so.
            c.Expect(drops.TryGetValue("MP_HallowEmber", out embers) && embers == 3 * Mathf.Max(1, ZNet.instance.GetNrOfPlayers()), "embers were " + embers);
            int pumpkins;
            // Pumpkins must number from 3 to 6, both included.
            c.Expect(drops.TryGetValue("MP_HallowPumpkin", out pumpkins) && pumpkins >= 3 && pumpkins <= 6, "pumpkins were " + pumpkins);
            // Neither the Elder's trophy nor the crypt key may appear among the drops.
            c.Expect(!drops.ContainsKey("TrophyTheElder") && !drops.ContainsKey("CryptKey"), "he still drops the Elder's loot");

            ItemDrop trophy = lying.FirstOrDefault(delegate (ItemDrop d) { return Utils.GetPrefabName(d.gameObject) == "MP_TrophyHallowKing"; });
            if (trophy != null)
            {
                yield return Shot("drops", null, 30f, 4f, 2f, c, 0f, trophy.transform.position);
            }

            // Removes his lying drops so they do not lie around for the steps after.
            foreach (ItemDrop drop in lying)
            {
                PilotKit.Remove(drop.gameObject);
            }

            // He is dead, so the next step must find or call a King of its own.
            _king = null;
        }

        private static IEnumerator Shrine(TestPilot.Check c)
        {
            // Places a shrine 6 m ahead at night, uses one Lost Head on it, waits for a King,
            // checks that one head was spent, then asks the shrine's decision with the clock
            // running.
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            Day(true);
            yield return new WaitForSeconds(1f);

            // The shrine is turned to face the tester.
            GameObject made = PilotKit.Spawn("MP_HallowShrine", PilotKit.Ahead(6f, 0f), 1);
            if (!c.Expect(made != null, "no shrine to place"))
            {
                yield break;
            }

            made.transform.rotation = Quaternion.LookRotation(-p.transform.forward);
            yield return new WaitForSeconds(1f);
            HallowShrine.Altar altar = made.GetComponent<HallowShrine.Altar>();
            c.Put("altar", altar != null);
            c.Put("hover", altar != null ? PilotKit.Plain(altar.GetHoverText()) : "");
            yield return Shot("shrine", null, 200f, 6f, 2f, c, 0f, made.transform.position);

            // Gives two Lost Heads, so one is left after the use and the count drops by exactly
            // one.
            PilotKit.Give("MP_HallowLostHead", 2, 1);
            int before = PilotKit.CountOf("MP_HallowLostHead");
            ItemDrop.ItemData head = HallowLoot.FindHead(p);
            // UseItem is tried only when both the altar and a head were found; otherwise used is
            // false.
            bool used = altar != null && head != null && altar.UseItem(p, head);
            c.Put("used", used);

            _king = null;
            // Polls every 0.5 s for up to 40 s for a King within 120 m.
            for (float w = 0f; w < 40f && _king == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                _king = PilotLegend.FindNear("MP_HallowKing", p.transform.position, 120f);
            }

            yield return new WaitForSeconds(2f);
            int after = PilotKit.CountOf("MP_HallowLostHead");
            c.Put("heads_before", before);
            c.Put("heads_after", after);
            c.Expect(_king != null, "no King came from the shrine");
            // Exactly one Lost Head must have been spent.
            c.Expect(after == before - 1, "the Lost Head count went from " + before + " to " + after);
            if (_king != null)
            {
                Keep(_king);
                ZNetView view = _king.GetComponent<ZNetView>();
                // Records -1 when his view is not valid, and 0 when the value is not stored on
                // him.
                c.Put("from", view != null && view.IsValid() ? view.GetZDO().GetInt("MP_HallowKingFrom", 0) : -1);
                yield return new WaitForSeconds(4f);
                yield return Shot("shrine_arrival", _king, 160f, 26f, 6f, c, 6f);
            }

            Day(false);
            yield return new WaitForSeconds(1.5f);
            // The decision is asked with the clock released and is only recorded, not checked.
            c.Put("day_answer", HallowKingSummon.Decide(ZDOMan.GetSessionID(), made.GetComponent<ZNetView>().GetZDO().m_uid, made.transform.position));
            Day(true);
            // The shrine is removed but the King stays, for the leave step.
            PilotKit.Remove(made);
        }

        private static IEnumerator Leave(TestPilot.Check c)
        {
            // Moves the tester 150 m away and waits up to 80 s for the shrine King to leave the
            // area, then comes back and sends the clear command.
            Player p = PilotKit.Me;
            if (_king == null)
            {
                c.Skip("no King from the shrine to walk away from");
                yield break;
            }

            Vector3 home = p.transform.position;
            // The away point is 150 m along x, well past the 60 m radius that Standing watches.
            Vector3 away = home + new Vector3(150f, 0f, 0f);
            Traverse.Create(p).Field("m_godMode").SetValue(true);
            p.TeleportTo(away + Vector3.up * 30f, p.transform.rotation, false);
            yield return PilotKit.Settle(30f);
            // Polls once a second while a King still stands within 60 m of home, for up to 80 s.
            for (float w = 0f; w < 80f && HallowKing.Standing(home, 60f); w++)
            {
                yield return new WaitForSeconds(1f);
            }

            c.Put("still_there_after_80s", HallowKing.Standing(home, 60f));
            c.Expect(!HallowKing.Standing(home, 60f), "he did not leave with nobody near");
            // Teleports back home and turns god mode off once there.
            p.TeleportTo(home + Vector3.up * 2f, p.transform.rotation, false);
            yield return PilotKit.Settle(30f);
            Traverse.Create(p).Field("m_godMode").SetValue(false);
            yield return new WaitForSeconds(2f);
            // The clear command removes any King left, whether or not he left on his own.
            c.Put("clear_answer", PilotLegend.Ask(new string[] { "hallow", "king", "clear" }));
            _king = null;
        }

        private static Vector3 Inland(Vector3 from)
        {
            // Returns from unchanged, height included, when its ground lies at least 4 m above the
            // water and is not ocean; otherwise searches rings around it and returns the first
            // spot that qualifies, set on the ground.
            float water = HallowKing.Water;
            if (ServerFar.Ground(from) >= water + 4f && Heightmap.FindBiome(from) != Heightmap.Biome.Ocean)
            {
                return from;
            }

            // Twenty rings from 20 m to 400 m in 20 m steps, sixteen directions each, 320 spots in
            // all, near rings first.
            for (float far = 20f; far <= 400f; far += 20f)
            {
                for (int i = 0; i < 16; i++)
                {
                    // Directions are 22.5 degrees apart; i of 4 gives 90 degrees, where sin is 1
                    // and cos 0, so the step points along +x.
                    float a = i * 22.5f * Mathf.Deg2Rad;
                    Vector3 at = from + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * far;
                    if (ServerFar.Ground(at) >= water + 4f && Heightmap.FindBiome(at) != Heightmap.Biome.Ocean)
                    {
                        return new Vector3(at.x, ServerFar.Ground(at), at.z);
                    }
                }
            }

            // When no spot qualifies, the caller gets from back as it was.
            return from;
        }

        private static bool Sea(Vector3 from, out Vector3 spot)
        {
            // Searches the same rings as Inland, without testing from itself, for ground more than
            // 3 m below the water, and puts the spot at the water level.
            float water = HallowKing.Water;
            for (float far = 20f; far <= 400f; far += 20f)
            {
                for (int i = 0; i < 16; i++)
                {
                    float a = i * 22.5f * Mathf.Deg2Rad;
                    Vector3 at = from + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * far;
                    if (ServerFar.Ground(at) < water - 3f)
                    {
                        spot = new Vector3(at.x, water, at.z);
                        return true;
                    }
                }
            }

            // With no sea found, spot is from and the result is false.
            spot = from;
            return false;
        }

        private static IEnumerator Wet(TestPilot.Check c, bool boat)
        {
            // Goes to sea, either swimming or standing on a spawned Karve, makes the admin call,
            // and expects the King to rise on dry land above the water or the server to answer
            // that there is no ground.
            Player p = PilotKit.Me;
            Vector3 home = p.transform.position;
            Vector3 sea;
            if (!Sea(home, out sea))
            {
                c.Skip("no sea within 400 m to test from");
                yield break;
            }

            Day(true);
            Traverse.Create(p).Field("m_godMode").SetValue(true);
            c.Put("sea_spot", sea.ToString("F0"));
            c.Put("sea_ground", ServerFar.Ground(sea).ToString("0.0"));
            c.Put("water", HallowKing.Water.ToString("0.0"));

            GameObject ship = null;
            if (boat)
            {
                // For the boat, the tester goes out first so the sea area loads before the Karve
                // is spawned 0.5 m above the water.
                p.TeleportTo(sea + Vector3.up * 2f, p.transform.rotation, true);
                yield return PilotKit.Settle(30f);
                ship = PilotKit.Spawn("Karve", sea + Vector3.up * 0.5f, 1);
                c.Put("ship", ship != null);
                if (!c.Expect(ship != null, "no Karve to stand on"))
                {
                    yield break;
                }

                yield return new WaitForSeconds(2f);
                // Unity's equality makes a destroyed object compare equal to null, so this catches
                // the Karve being unloaded in those two seconds.
                if (ship == null)
                {
                    c.Put("first_ship_lost", "player " + p.transform.position.ToString("F0")
                        + ", teleporting " + p.IsTeleporting()
                        + ", zone loaded " + ZoneSystem.instance.IsZoneLoaded(sea)
                        + ", area ready " + ZNetScene.instance.IsAreaReady(sea));
                    // The second try teleports with the last flag false and waits 3 s more before
                    // spawning another Karve.
                    p.TeleportTo(sea + Vector3.up * 2f, p.transform.rotation, false);
                    yield return PilotKit.Settle(30f);
                    yield return new WaitForSeconds(3f);
                    ship = PilotKit.Spawn("Karve", sea + Vector3.up * 0.5f, 1);
                    yield return new WaitForSeconds(2f);
                }

                c.Put("ship_kept", ship != null);
                if (!c.Expect(ship != null, "the Karve was unloaded before the viking got on"))
                {
                    yield break;
                }

                // Stands the tester 1.6 m above the Karve's origin, facing the way it faces.
                p.TeleportTo(ship.transform.position + Vector3.up * 1.6f, ship.transform.rotation, false);
            }
            else
            {
                // Swimming puts the tester 0.3 m above the water level.
                p.TeleportTo(sea + Vector3.up * 0.3f, p.transform.rotation, false);
            }

            yield return PilotKit.Settle(30f);
            yield return new WaitForSeconds(3f);
            c.Put("swimming", p.IsSwimming());
            c.Put("stand_ground", ServerFar.Ground(p.transform.position).ToString("0.0"));

            // Cleared so the loop below can stop on any answer from the server.
            HallowKingSummon.LastSaid = "";
            c.Put("admin_answer", PilotLegend.Ask(new string[] { "hallow", "king" }));
            Character king = null;
            // Stops on a King within 200 m, on any answer in LastSaid, or after 30 s.
            for (float w = 0f; w < 30f && king == null && HallowKingSummon.LastSaid == ""; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                king = PilotLegend.FindNear("MP_HallowKing", p.transform.position, 200f);
            }

            // Two more seconds and one more look, since the answer can come before the King
            // appears.
            yield return new WaitForSeconds(2f);
            if (king == null)
            {
                king = PilotLegend.FindNear("MP_HallowKing", p.transform.position, 200f);
            }

            c.Put("said", HallowKingSummon.LastSaid);
            c.Put("king_came", king != null);
            if (king != null)
            {
                float ground = ServerFar.Ground(king.transform.position);
                c.Put("king_ground", ground.ToString("0.0"));
                c.Put("king_biome", Heightmap.FindBiome(king.transform.position).ToString());
                c.Put("king_y", king.transform.position.y.ToString("0.0"));
                // He must stand on ground at least 1.5 m above the water, with his own height at
                // least 1 m above it, and not in the ocean.
                c.Expect(ground >= HallowKing.Water + 1.5f, "he rose on ground only " + (ground - HallowKing.Water).ToString("0.0") + " m above the water");
                c.Expect(king.transform.position.y >= HallowKing.Water + 1f, "he stands in the water");
                c.Expect(Heightmap.FindBiome(king.transform.position) != Heightmap.Biome.Ocean, "he rose in the ocean");
            }
            else
            {
                // With no King, the only accepted outcome is the server's no-ground answer.
                c.Expect(HallowKingSummon.LastSaid == "hallow_king_cmd_noground", "no King and no solid ground answer, the server said " + HallowKingSummon.LastSaid);
            }

            // Back home first, then the ship is removed and, if a King came, the clear command
            // removes him.
            p.TeleportTo(home + Vector3.up * 2f, p.transform.rotation, false);
            yield return PilotKit.Settle(30f);
            if (ship != null)
            {
                PilotKit.Remove(ship);
            }

            if (king != null)
            {
                yield return new WaitForSeconds(1f);
                c.Put("clear_answer", PilotLegend.Ask(new string[] { "hallow", "king", "clear" }));
                yield return new WaitForSeconds(2f);
            }

            Traverse.Create(p).Field("m_godMode").SetValue(false);
            _king = null;
        }

        // ----- the pictures ---------------------------------------------------------

        private static IEnumerator Screen(string name, TestPilot.Check c)
        {
            // Waits for the end of the frame and grabs the whole screen with the HUD through a
            // reflected ScreenCapture call; a bright grab is saved, and a missing or dark one
            // falls back to PilotDev5.Shot.
            if (BossFx.NoScreen() || TestPilot.Instance == null)
            {
                yield break;
            }

            yield return new WaitForEndOfFrame();
            string file = Path.Combine(Dir(), name + ".png");
            float bright = -1f;
            try
            {
                // Reflection finds ScreenCapture at run time; when the type or method is absent,
                // tex stays null, bright stays -1 and the fallback runs.
                Type capture = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
                MethodInfo grab = capture != null ? capture.GetMethod("CaptureScreenshotAsTexture", Type.EmptyTypes) : null;
                Texture2D tex = grab != null ? grab.Invoke(null, null) as Texture2D : null;
                if (tex != null)
                {
                    Color32[] pixels = tex.GetPixels32();
                    long sum = 0L;
                    // Samples every 97th pixel and averages r+g+b over 765, giving brightness from
                    // 0 to 1. At 1920×1080, 2,073,600 pixels give 21,378 samples, and the divisor,
                    // 21,377 plus 1, matches that count.
                    for (int i = 0; i < pixels.Length; i += 97)
                    {
                        sum += pixels[i].r + pixels[i].g + pixels[i].b;
                    }

                    bright = (float)sum / (pixels.Length / 97 + 1) / 765f;
                    // Below 0.02 the grab counts as black and is not written.
                    if (bright >= 0.02f)
                    {
                        File.WriteAllBytes(file, ImageConversion.EncodeToPNG(tex));
                    }

                    // The grabbed texture is destroyed once read.
                    UnityEngine.Object.Destroy(tex);
                }
            }
            catch (Exception e)
            {
                c.Note("screen " + name + " failed: " + e.Message);
            }

            c.Put("bright_screen_" + name, bright.ToString("0.000"));
            // A bright grab is counted and its path recorded; otherwise PilotDev5.Shot takes the
            // picture and it is counted all the same.
            if (bright >= 0.02f)
            {
                _shots++;
                c.Put("screen_" + name, file);
                yield break;
            }

            yield return PilotDev5.Shot("hallow_" + name, c);
            _shots++;
        }

        private static IEnumerator Shot(string name, Character who, float turn, float far, float up, TestPilot.Check c, float height = 6f, Vector3 at = default(Vector3))
        {
            // Turns off the game camera and HUD, holds the camera on its point for twelve frames,
            // renders one 1280×720 frame off-screen to a PNG, records the brightness of its
            // middle, then puts the camera and HUD back.
            if (BossFx.NoScreen() || TestPilot.Instance == null)
            {
                yield break;
            }

            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (cam == null)
            {
                yield break;
            }

            // Distances scale with the target's x scale, so a larger King is framed the same way.
            float scale = who != null ? who.transform.localScale.x : 1f;
            Vector3 focus = who != null ? who.transform.position + Vector3.up * height * scale : at + Vector3.up * 0.6f;
            Vector3 facing = who != null ? who.transform.forward : Vector3.forward;
            // The camera's enabled state and the HUD's active state are saved here and restored
            // after the picture.
            bool was = GameCamera.instance != null && GameCamera.instance.enabled;
            if (GameCamera.instance != null)
            {
                GameCamera.instance.enabled = false;
            }

            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            if (Hud.instance != null)
            {
                Hud.instance.gameObject.SetActive(false);
            }

            if (CameraEffects.instance != null)
            {
                // Motion blur and depth of field are switched off through their private methods
                // and are not switched back on here.
                Traverse.Create(CameraEffects.instance).Method("SetMotionBlur", new Type[] { typeof(bool) }).GetValue(false);
                Traverse.Create(CameraEffects.instance).Method("SetDof", new Type[] { typeof(bool) }).GetValue(false);
            }

            // The camera is placed again on each of twelve frames, so it keeps its framing while
            // the target moves.
            for (int f = 0; f < 12; f++)
            {
                // With turn 0, far 24, up 5, height 6 and scale 1, the focus is 6 m above his feet
                // and the camera sits 24 m along his facing, 11 m above his feet.
                cam.transform.position = focus + Quaternion.Euler(0f, turn, 0f) * facing * far * scale + Vector3.up * up * scale;
                cam.transform.LookAt(focus);
                yield return null;
            }

            yield return new WaitForEndOfFrame();
            try
            {
                // Renders into a temporary 24-bit-depth target, puts the camera's own target back,
                // then reads the pixels from it and releases it.
                RenderTexture target = RenderTexture.GetTemporary(1280, 720, 24);
                RenderTexture old = cam.targetTexture;
                cam.targetTexture = target;
                cam.Render();
                cam.targetTexture = old;
                RenderTexture.active = target;
                Texture2D tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0f, 0f, 1280f, 720f), 0, 0);
                tex.Apply();
                RenderTexture.active = null;
                RenderTexture.ReleaseTemporary(target);
                File.WriteAllBytes(Path.Combine(Dir(), name + ".png"), ImageConversion.EncodeToPNG(tex));

                Color32[] pixels = tex.GetPixels32();
                long sum = 0L;
                int count = 0;
                // Averages every third pixel in the box from x 440 to 839 and y 180 to 539, 134 by
                // 120, so 16,080 samples.
                for (int y = 180; y < 540; y += 3)
                {
                    for (int x = 440; x < 840; x += 3)
                    {
                        Color32 px = pixels[y * 1280 + x];
                        sum += px.r + px.g + px.b;
                        count++;
                    }
                }

                // Unlike Screen, the brightness is only recorded; the file has already been
                // written whatever it reads.
                c.Put("bright_" + name, (sum / (765f * Mathf.Max(1, count))).ToString("0.000"));
                _shots++;
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception e)
            {
                c.Note("shot " + name + " failed: " + e.Message);
            }

            // The camera and HUD are restored after the try, so a failed picture also gives them
            // back.
            if (GameCamera.instance != null)
            {
                GameCamera.instance.enabled = was;
            }

            if (hud && Hud.instance != null)
            {
                Hud.instance.gameObject.SetActive(true);
            }

            // One more frame lets the restored camera and HUD take effect before the next step.
            yield return null;
        }
    }
}
