/*
 * Runs in-game test suites for the Hallow King boss. Each suite is a coroutine registered with
 * TestPilot that runs named checks in order, and each check records values with Put and results
 * with Expect. The main suite turns the feature's settings on and checks that nothing arrives with
 * it off. It then calls the King by admin command, drives him through health-based stages, kills
 * him and reads his drops, calls him again from a shrine, waits for him to leave, and tries calls
 * from open water. The King found by one check is kept in the shared _king field, so the checks
 * depend on this order: Admin and Shrine set it, later checks read it, and Kill, Leave and Wet
 * reset it. Shot and Screen write images into a per-run folder and count them in _shots, while
 * Fight and Sky gather weapon and sky names into sets that are read at the end.
 */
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

namespace CysaRa.Content
{
    /// <summary>
    /// A static class with no instance: all state lives in the static fields below. Suite and
    /// Server reset that state when they start, but nothing resets it between checks.
    /// </summary>
    internal static class PilotHallowKing
    {
        /// <summary>
        /// Name of the main suite and prefix of the other two suite keys; it is also passed to
        /// every t.Run as the check group.
        /// </summary>
        private const string S = "hallowking";
        /// <summary>
        /// Settings that Switch flips together, each under the "6 - World" section. Hallow Hunt
        /// itself is under "0 - Features" and is set separately.
        /// </summary>
        private static readonly string[] Switches = { "Hallow King stages", "Hallow King roots", "Hallow King minions", "Boss scaling" };
        /// <summary>
        /// Weapon names seen during attacks, gathered across every Fight call in a run and reported
        /// by the "shots taken" check.
        /// </summary>
        private static readonly HashSet<string> Swings = new HashSet<string>();
        /// <summary>
        /// Environment names that Sky samples during fights; Cinema fails if the Elder's sky is
        /// among them.
        /// </summary>
        private static readonly HashSet<string> Skies = new HashSet<string>();
        /// <summary>
        /// The King the current checks work on. Admin and Shrine set it; Bar, Stage, Fight, Kill
        /// and Leave read it; Kill, Leave and Wet set it back to null. A null here after Admin ends
        /// both suites early.
        /// </summary>
        private static Character _king;
        /// <summary>
        /// Number of images written by Shot and Screen; Screen also counts its fallback shot.
        /// </summary>
        private static int _shots;

        internal static void Register()
        {
            // Registers the keys "hallowking", "hallowkingoff" and "hallowkingserver". Assigning
            // by index replaces any suite already stored under the same key.
            TestPilot.Suites[S] = Suite;
            TestPilot.Suites[S + "off"] = Off;
            TestPilot.Suites[S + "server"] = Server;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // The sets and the shot count are emptied first so values from an earlier run do not
            // leak into the "shots taken" report.
            HallowSeason.TestOpen = true;
            _shots = 0;
            Swings.Clear();
            Skies.Clear();
            // Nothing turns Hallow Hunt off by itself, so the second Switch is what restores the
            // setting for the rest of the run.
            yield return t.Run(S, "switches on", c => Switch(c, true));
            yield return t.Run(S, "nothing with the setting off", c => Nothing(c), 30f);
            yield return t.Run(S, "switches back on", c => Switch(c, true));
            yield return t.Run(S, "admin call and look", c => Admin(c), 90f);
            // Every later check uses _king, so without a King from Admin the run sets daylight
            // back, clears the area and stops.
            if (_king == null)
            {
                Day(night: false);
                yield return PilotLegend.ClearArea(120f);
                yield break;
            }
            yield return t.Run(S, "boss bar and banner", c => Bar(c), 40f);
            // Stage one is fought at full health. The two Stage calls then drop him to 60 and 25
            // percent of max health and expect stage 2 with 2 heads, then stage 3 with 5.
            yield return t.Run(S, "stage one fight", c => Fight(c, 1, 30f), 60f);
            yield return t.Run(S, "stage two: second head, lob and minions", c => Stage(c, 0.6f, 2, 2), 120f);
            yield return t.Run(S, "stage three: five heads", c => Stage(c, 0.25f, 3, 5), 120f);
            // Kill sets _king to null; Shrine then calls a fresh King, and Leave needs that one.
            yield return t.Run(S, "kill, drops and minions crumble", c => Kill(c), 90f);
            yield return t.Run(S, "shrine call with a Lost Head", c => Shrine(c), 90f);
            yield return t.Run(S, "he leaves when nobody is near", c => Leave(c), 120f);
            // Wet runs twice: once swimming, then standing on a spawned Karve.
            yield return t.Run(S, "call while swimming", c => Wet(c, false), 90f);
            yield return t.Run(S, "call from a boat near shore", c => Wet(c, true), 90f);
            yield return t.Run(S, "shots taken", c =>
            {
                c.Put("saved", _shots);
                c.Put("swings_seen", string.Join(", ", Swings.ToArray()));
            });
            // Cinema runs after every fight, so Skies holds the sky names from all of them.
            yield return t.Run(S, "cinema keeps the world's sky", c => Cinema(c));
            // Debug time is turned off and the area cleared so the world is left as it was before
            // the run.
            Day(night: false);
            yield return PilotLegend.ClearArea(120f);
        }

        // The same fight from a client joined to a dedicated server: the
        // stages still follow the damage.
        private static IEnumerator Server(TestPilot t)
        {
            // Same resets as Suite, but HallowSeason.TestOpen is not set and no settings are
            // switched; the check below expects Hallow Hunt to be on already.
            _shots = 0;
            Swings.Clear();
            Skies.Clear();
            yield return t.Run(S, "joined a dedicated server", c =>
            {
                c.Put("is_server", ZNet.instance.IsServer());
                c.Put("dedicated", ZNet.instance.IsDedicated());
                c.Put("hunt_on", HallowHunt.On);
                c.Put("stages_on", HallowKing.StagesOn);
                c.Put("minions_on", HallowKing.MinionsOn);
                // Both expectations must hold, or the later checks would be testing a host rather
                // than a client joined to a server.
                c.Expect(!ZNet.instance.IsServer(), "this client is the server, not joined to one");
                c.Expect(HallowHunt.On, "Hallow Hunt did not come on from the server");
            });
            yield return t.Run(S, "admin call and look", c => Admin(c), 90f);
            if (_king == null)
            {
                yield return PilotLegend.ClearArea(120f);
                yield break;
            }
            yield return t.Run(S, "boss bar and banner", c => Bar(c), 40f);
            // This run has no stage one, shrine, leave or water checks. Stage claims ownership of
            // the King's ZNetView before it sets his health.
            yield return t.Run(S, "stage two: second head, lob and minions", c => Stage(c, 0.6f, 2, 2), 120f);
            yield return t.Run(S, "stage three: five heads", c => Stage(c, 0.25f, 3, 5), 120f);
            yield return t.Run(S, "kill, drops and minions crumble", c => Kill(c), 90f);
            yield return t.Run(S, "cinema keeps the world's sky", c => Cinema(c));
            yield return t.Run(S, "shots taken", c =>
            {
                c.Put("saved", _shots);
                c.Put("swings_seen", string.Join(", ", Swings.ToArray()));
            });
            yield return PilotLegend.ClearArea(120f);
        }

        /// <summary>
        /// Runs one check. Nothing forces the setting off on its own, then asks for the King and
        /// waits.
        /// </summary>
        private static IEnumerator Off(TestPilot t)
        {
            // The loaded config has the setting off before this suite switches
            // anything: no King arrives on its own.
            yield return t.Run(S, "off at load", c => Nothing(c), 30f);
        }

        /// <summary>
        /// Drives time of day through EnvMan's debug fields: night:true sets m_debugTimeOfDay and
        /// night:false clears it, and m_debugTime is zeroed either way. Does nothing while EnvMan
        /// has no instance.
        /// </summary>
        private static void Day(bool night)
        {
            if (EnvMan.instance == null)
                return;
            EnvMan.instance.m_debugTimeOfDay = night;
            EnvMan.instance.m_debugTime = 0f;
        }

        private static void SetGodMode(Player p, bool on)
        {
            // The private m_godMode field is reached through Harmony's Traverse by name, so the
            // name is only checked when this runs.
            Traverse.Create(p).Field("m_godMode").SetValue(on);
        }

        /// <summary>
        /// Writes the given value to Hallow Hunt and the four world switches. It calls
        /// HallowLoot.Apply and HallowShrine.Apply before reading any state back, in the same order
        /// Nothing uses before checking the Lost Head recipe.
        /// </summary>
        private static void Switch(TestPilot.Check c, bool on)
        {
            c.Put("hunt_cfg", PilotKit.Cfg("0 - Features", "Hallow Hunt", on));
            foreach (string k in Switches)
                c.Put(k, PilotKit.Cfg("6 - World", k, on));
            HallowLoot.Apply();
            HallowShrine.Apply();
            c.Put("hunt_on", HallowHunt.On);
            c.Put("king_prefab", PilotKit.Prefab("MP_HallowKing") != null);
            c.Put("king_ready", HallowKing.Ready);
            c.Put("king_dressed", HallowKing.Dressed);
            c.Put("shrine_prefab", PilotKit.Prefab("MP_HallowShrine") != null);
            c.Put("lost_head_item", ObjectDB.instance.GetItemPrefab("MP_HallowLostHead") != null);
            // Every value is recorded with Put before any expectation runs, so the report holds
            // all of them even when one fails.
            c.Expect(HallowHunt.On == on, "Hallow Hunt did not follow the setting");
            c.Expect(HallowKing.Ready, "the Hallow King prefab is not ready");
            c.Expect(HallowKing.Dressed, "the King has no model from mp_hallow");
        }

        private static Recipe RecipeOf(string item)
        {
            // Returns the first recipe whose output item's GameObject has exactly this name,
            // skipping null entries and recipes with no item. Returns null when there is none.
            return ObjectDB.instance.m_recipes.FirstOrDefault(r =>
                r != null && r.m_item != null && r.m_item.gameObject.name == item);
        }

        // Switch off at once, ask for him anyway and wait: nothing must come.
        private static IEnumerator Nothing(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Turns off only Hallow Hunt, leaving the four world switches as they were, then
            // applies loot and shrine again.
            PilotKit.Cfg("0 - Features", "Hallow Hunt", false);
            HallowLoot.Apply();
            HallowShrine.Apply();
            // Half a second passes before anything is read.
            yield return new WaitForSeconds(0.5f);
            c.Put("hunt_on", HallowHunt.On);
            Recipe recipe = RecipeOf("MP_HallowLostHead");
            c.Put("lost_head_recipe_enabled", recipe != null && recipe.m_enabled);
            // A missing recipe also passes; only an enabled one fails.
            c.Expect(recipe == null || !recipe.m_enabled, "the Lost Head recipe shows with Hallow Hunt off");

            string said = PilotLegend.Ask("hallow", "king");
            c.Put("admin_answer", said);
            // Decide is called twice with the same arguments: once to record its answer, once to
            // test it. ZDOID.None passes no shrine object, and 1 is the answer this check expects
            // with the hunt off.
            c.Put("decide", HallowKingSummon.Decide(ZDOMan.GetSessionID(), ZDOID.None, p.transform.position));
            c.Expect(HallowKingSummon.Decide(ZDOMan.GetSessionID(), ZDOID.None, p.transform.position) == 1,
                "the shrine answer is not off");
            // Four seconds for any King to appear, then a search within 200 m of the player.
            yield return new WaitForSeconds(4f);
            Character k = PilotLegend.FindNear("MP_HallowKing", p.transform.position, 200f);
            c.Put("king_came", k != null);
            c.Expect(k == null, "a King came with the setting off");
        }

        // The spot is chosen in open ground but a tree or two can still stand
        // there; knock the nearest ones out of the way.
        private static void Clearing(Player p, float radius)
        {
            // Removes every TreeBase within the radius, then every Destructible that is not also a
            // Character, so creatures carrying a Destructible stay.
            foreach (TreeBase tree in PilotKit.Near<TreeBase>(p.transform.position, radius))
                PilotKit.Remove(tree.gameObject);
            foreach (Destructible rock in PilotKit.Near<Destructible>(p.transform.position, radius))
                if (rock.GetComponent<Character>() == null)
                    PilotKit.Remove(rock.gameObject);
        }

        private static IEnumerator Admin(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Empty bag and full health first. God mode only covers the drop from 30 m above the
            // chosen spot.
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            Day(night: true);
            // Starts 70 m along both x and z, about 99 m from the player, and lets Inland move the
            // point onto land at least 4 m above the water.
            Vector3 spot = Inland(p.transform.position + new Vector3(70f, 0f, 70f));
            c.Put("open", spot.ToString("F0"));
            // Ground height minus water level; for example, ground at 34.2 over water at 30.0
            // reads "4.2".
            c.Put("open_ground_over_water", (ServerFar.Ground(spot) - HallowKing.Water).ToString("0.0"));
            SetGodMode(p, true);
            // The player is teleported 30 m above the spot, then Settle(30f) and 4 more seconds
            // pass before god mode goes off.
            p.TeleportTo(spot + Vector3.up * 30f, p.transform.rotation, false);
            yield return PilotKit.Settle(30f);
            yield return new WaitForSeconds(4f);
            SetGodMode(p, false);
            c.Put("biome", Heightmap.FindBiome(p.transform.position));
            // Clearing runs after landing, so the 45 m radius is measured from where the player
            // actually stands.
            Clearing(p, 45f);
            yield return new WaitForSeconds(1f);
            c.Put("night", EnvMan.IsNight());

            // A clear sky for the shots.
            EnvMan.instance.m_debugEnv = "Clear";

            // The admin call sets no key, and he must not mark the Elder beaten.
            c.Put("elder_key_before", ZoneSystem.instance.GetGlobalKey("defeated_gdking"));

            // The answer text is only recorded; the check passes or fails on whether a King
            // appears.
            string said = PilotLegend.Ask("hallow", "king");
            c.Put("admin_answer", said);
            _king = null;
            // Polls every 0.5 s for up to 40 s, at most 80 searches within 120 m, and stops at the
            // first King found.
            for (float w = 0f; w < 40f && _king == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                _king = PilotLegend.FindNear("MP_HallowKing", p.transform.position, 120f);
            }
            // On failure the clear sky and the night are undone before leaving, because the suite
            // stops as soon as _king is null.
            if (!c.Expect(_king != null, "he never came"))
            {
                EnvMan.instance.m_debugEnv = "";
                Day(night: false);
                yield break;
            }
            // Ground-plane distance where he appeared, then again 6 s later, showing whether he
            // walked toward the player.
            c.Put("came_from_m", Utils.DistanceXZ(_king.transform.position, p.transform.position).ToString("0.0"));

            yield return new WaitForSeconds(6f);
            c.Put("walked_to_m", Utils.DistanceXZ(_king.transform.position, p.transform.position).ToString("0.0"));

            c.Put("name", PilotKit.Plain(_king.GetHoverName()));
            c.Put("boss", _king.IsBoss());
            c.Put("health", _king.GetMaxHealth().ToString("0"));
            c.Put("scale", _king.transform.localScale.x.ToString("0.00"));
            c.Put("defeat_key", _king.m_defeatSetGlobalKey);
            c.Put("boss_event", _king.m_bossEvent);
            // The hover name is compared after PilotKit.Plain. A null or empty
            // m_defeatSetGlobalKey is required so that killing him sets no global key.
            c.Expect(PilotKit.Plain(_king.GetHoverName()) == "The Hallow King", "his name reads " + PilotKit.Plain(_king.GetHoverName()));
            c.Expect(string.IsNullOrEmpty(_king.m_defeatSetGlobalKey), "he still marks the Elder beaten");

            // Look records renderers, lights and held items before any shot. Shot scales every
            // distance by his localScale.
            Look(c);
            // Shot's arguments are: yaw from his facing, distance, height above the focus, and
            // finally the focus height. For admin_front the focus is 6 m up (the default) and the
            // camera is 24 m straight in front of him and 5 m above that, all times his scale.
            yield return Shot("admin_front", _king, 0f, 24f, 5f, c);
            yield return Shot("admin_side", _king, 90f, 24f, 5f, c);
            yield return Shot("admin_three_quarter", _king, 40f, 20f, 4f, c);
            yield return Shot("admin_head_close", _king, 20f, 9f, 3f, c, 9.5f);

            // From below, looking up at him.
            yield return Shot("mock_front", _king, 12f, 25f, -4.6f, c, 6.4f);
            // In these mock shots the focus is 6.4 m up and the camera 4.6 m below it, so the
            // camera sits 1.8 m above his feet (times his scale) and looks up.
            yield return Shot("mock_three_quarter", _king, 40f, 25f, -4.6f, c, 6.4f);
            yield return Shot("mock_side", _king, 85f, 25f, -4.6f, c, 6.4f);

            // Hand's values are recorded once more here, after the shots.
            Hand(c);
            // Lamps restores the warm light's intensity and range, so the day shot below shows the
            // lamp as it was.
            yield return Lamps(c);

            // One shot of him lit by daylight.
            EnvMan.instance.m_debugEnv = "";
            // Debug time is turned off for one daylight shot, then set back to night. m_debugEnv
            // stays empty from here on.
            Day(night: false);
            yield return new WaitForSeconds(1.5f);
            yield return Shot("admin_day_front", _king, 25f, 24f, 5f, c);
            Day(night: true);
            yield return new WaitForSeconds(1f);
        }

        private static void Look(TestPilot.Check c)
        {
            // shown counts drawn renderers; dark counts those using Unity's error shader, which
            // draws magenta; wrongRoots counts those outside his HallowKingBody child.
            int shown = 0, dark = 0, wrongRoots = 0;
            foreach (var r in _king.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped, and so are renderers that are disabled, forced
                // off or inactive in the hierarchy.
                if (r is ParticleSystemRenderer) continue;
                if (!r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy) continue;
                shown++;
                if (r.sharedMaterial != null && r.sharedMaterial.shader != null
                    && r.sharedMaterial.shader.name == "Hidden/InternalErrorShader")
                    dark++;
                // Anything not under his own body is somebody else's part
                // drawn on him.
                Transform body = _king.transform.Find("HallowKingBody");
                // HallowKingBody is looked up for each renderer; if it is missing, every drawn
                // renderer counts toward wrongRoots.
                if (body == null || !r.transform.IsChildOf(body))
                    wrongRoots++;
            }
            c.Put("renderers_shown", shown);
            // wrongRoots is stored under the elder_renderers_shown key and only recorded, never
            // expected.
            c.Put("elder_renderers_shown", wrongRoots);
            c.Put("magenta", dark);
            c.Expect(dark == 0, dark + " parts draw magenta");
            Heads(c, "now");

            var lights = _king.GetComponentsInChildren<Light>(true).Where(l => l.enabled && l.gameObject.activeInHierarchy).ToList();
            c.Put("lights", string.Join(", ", lights.Select(l => l.gameObject.name
                + " r" + l.range.ToString("0.0") + " i" + l.intensity.ToString("0.00")).ToArray()));
            // Every active light must be at most 2.05 in intensity, and at least one must be warm
            // (red over blue) and one blue. With no lights, All passes but both Any checks fail.
            c.Expect(lights.All(l => l.intensity <= 2.05f), "a light on him is over 2");
            c.Expect(lights.Any(l => l.color.r > l.color.b), "no warm light on him");
            c.Expect(lights.Any(l => l.color.b > l.color.r), "no blue light on him");

            Hand(c);

            var fx = _king.GetComponentsInChildren<ParticleSystem>(true).Where(ps => ps.gameObject.activeInHierarchy).ToList();
            // At most 12 particle systems are listed, each with its maxParticles.
            c.Put("particles", string.Join(", ", fx.Select(ps => ps.gameObject.name + " max" + ps.main.maxParticles).Take(12).ToArray()));

            Humanoid h = _king as Humanoid;
            if (h != null)
            {
                // GetRightItem and GetLeftItem are called through Traverse; a null item or drop
                // prefab reads as "none".
                c.Put("right_item", Traverse.Create(h).Method("GetRightItem").GetValue<ItemDrop.ItemData>()?.m_dropPrefab?.name ?? "none");
                c.Put("left_item", Traverse.Create(h).Method("GetLeftItem").GetValue<ItemDrop.ItemData>()?.m_dropPrefab?.name ?? "none");
            }
            // His scythe model, and whether the mace is drawn.
            c.Put("scythe_shown", Shown("MP_HallowKingScythe"));
            // Shown matches on part names, so a renderer under a child of the mace still counts.
            c.Put("mace_shown", Shown("MP_HallowKingMace"));
        }

        // How his right hand sits against him.
        private static void Hand(TestPilot.Check c)
        {
            // Takes the first transform named exactly r_hand that carries no ParticleSystem, which
            // skips an effect object that shares the name.
            Transform hand = _king.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(x => x.name == "r_hand" && x.GetComponent<ParticleSystem>() == null);
            if (hand == null)
            {
                c.Put("hand", "none");
                return;
            }
            // The hand's rotation relative to the King's root, so the values do not change as he
            // turns.
            Quaternion rel = Quaternion.Inverse(_king.transform.rotation) * hand.rotation;
            c.Put("hand_rot_king", rel.eulerAngles.ToString("F1"));
            c.Put("hand_quat_king", rel.ToString("F4"));
            // A fixed blade direction carried through the hand.
            var down = new Vector3(0.377f, -0.541f, 0.751f);
            // Carries the fixed vector from hand space into world space and back into the King's
            // space, then normalizes it.
            c.Put("blade_dir_king", _king.transform.InverseTransformDirection(hand.TransformDirection(down)).normalized.ToString("F3"));
            c.Put("hand_up_king", _king.transform.InverseTransformDirection(hand.up).ToString("F3"));
            c.Put("hand_pos_king", _king.transform.InverseTransformPoint(hand.position).ToString("F2"));
            c.Put("hand_scale", hand.lossyScale.ToString("F1"));
            c.Put("king_scale", _king.transform.lossyScale.ToString("F2"));

            // Where the scythe model he is given in hand sits.
            Transform scythe = _king.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(x => x.name.Contains("MP_HallowKingScythe"));
            // The scythe is the first transform whose name contains MP_HallowKingScythe, so names
            // with a suffix such as "(Clone)" also match.
            c.Put("scythe_local_rot", scythe != null ? scythe.localRotation.eulerAngles.ToString("F1") : "none");
            c.Put("scythe_lean", HallowKingLife.ScytheLean.ToString("F2"));
            c.Put("scythe_read", HallowKingLife.ScytheRead);
            if (scythe != null)
            {
                c.Put("scythe_blade_king", _king.transform.InverseTransformDirection(scythe.TransformDirection(HallowKingLife.ScytheHaft)).normalized.ToString("F3"));
                c.Put("scythe_pos_king", _king.transform.InverseTransformPoint(scythe.position).ToString("F2"));
                c.Put("scythe_lossy", scythe.lossyScale.ToString("F3"));
                c.Put("scythe_parent", scythe.parent != null ? scythe.parent.name : "none");
                Renderer mesh = scythe.GetComponentInChildren<Renderer>(true);
                // The bounds centre is given in the King's space; isVisible is Unity's flag for a
                // renderer seen by any camera.
                c.Put("scythe_bounds", mesh != null
                    ? _king.transform.InverseTransformPoint(mesh.bounds.center).ToString("F2") + " size " + mesh.bounds.size.ToString("F2") + " visible " + mesh.isVisible
                    : "none");
            }
            // What render path the camera is actually putting him through.
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            c.Put("render_path", cam != null ? cam.actualRenderingPath.ToString() : "none");
            c.Put("pixel_lights", QualitySettings.pixelLightCount);
            // The shader his head flames use, and the body fire's material.
            c.Put("flame_shader", HallowKingHeads.FlameShader);
            // The body fire is the first particle renderer whose name contains
            // HallowKingBody_Fire.
            var fland = _king.GetComponentsInChildren<ParticleSystemRenderer>(true)
                .FirstOrDefault(r => r.gameObject.name.Contains("HallowKingBody_Fire"));
            c.Put("flame_material", fland != null && fland.sharedMaterial != null
                ? fland.sharedMaterial.name + " / " + fland.sharedMaterial.shader.name : "none");
        }

        // The warm lamp as it is, off, and bright and wide, all from the same
        // angle below him.
        private static IEnumerator Lamps(TestPilot.Check c)
        {
            // The warm lamp is the first light whose name ends in "_Warm". Its intensity and range
            // are saved before the three shots (as is, off, then intensity 6 with range 30) and
            // put back after them.
            Light warm = _king.GetComponentsInChildren<Light>(true)
                .FirstOrDefault(l => l.gameObject.name.EndsWith("_Warm"));
            if (warm == null)
            {
                c.Put("warm", "none");
                yield break;
            }
            float strength = warm.intensity, reach = warm.range;
            yield return Shot("lamp_on", _king, 12f, 25f, -4.6f, c, 6.4f);
            warm.intensity = 0f;
            yield return Shot("lamp_off", _king, 12f, 25f, -4.6f, c, 6.4f);
            warm.intensity = 6f;
            warm.range = 30f;
            yield return Shot("lamp_bright", _king, 12f, 25f, -4.6f, c, 6.4f);
            warm.intensity = strength;
            warm.range = reach;
        }

        // Whether any model part with this name is turned on under him.
        private static bool Shown(string part)
        {
            // True when an enabled, active renderer has the part name in its own name or in any
            // ancestor's name, up to but not including the King's root.
            return _king.GetComponentsInChildren<Renderer>(true).Any(r =>
                r.enabled && r.gameObject.activeInHierarchy
                && Walk(r.transform).Any(n => n.Contains(part)));
        }

        private static IEnumerable<string> Walk(Transform t)
        {
            // Yields names from t upward and stops before _king's transform; for a transform not
            // under him, it walks on up to the scene root.
            for (Transform w = t; w != null && w != _king.transform; w = w.parent)
                yield return w.name;
        }

        private static int Heads(TestPilot.Check c, string when)
        {
            // Counts the five head objects by exact name. A head counts as shown only when it is
            // active and its lossy scale has magnitude above 0.05, so an active head shrunk to
            // near zero counts as hidden.
            int shown = 0;
            var detail = new List<string>();
            foreach (string name in new[] { "HeadMain", "HeadGrowth1", "HeadGrowth2", "HeadGrowth3", "HeadGrowth4" })
            {
                Transform head = _king.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == name);
                // A head that is not found is listed as missing and does not count.
                if (head == null) { detail.Add(name + " missing"); continue; }
                bool on = head.gameObject.activeInHierarchy && head.lossyScale.magnitude > 0.05f;
                detail.Add(name + (on ? " shown " : " hidden ") + head.lossyScale.x.ToString("0.00"));
                if (on) shown++;
            }
            var view = _king.GetComponent<ZNetView>();
            // The ZDO is read only when his ZNetView is valid; its head and phase ints default to
            // 0 and are recorded but not compared.
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            c.Put("heads_" + when, shown);
            c.Put("heads_detail_" + when, string.Join("; ", detail.ToArray()));
            if (zdo != null)
            {
                c.Put("zdo_heads_" + when, zdo.GetInt("MP_HallowKingHeads", 0));
                c.Put("zdo_phase_" + when, zdo.GetInt("MP_HallowKingPhase", 0));
            }
            return shown;
        }

        // The banner and bar are client screens; read them from in front of him.
        private static IEnumerator Bar(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.Heal(p);
            SetGodMode(p, true);
            // Subtracting forward times -22 puts the spot 22 m in front of him.
            Vector3 side = _king.transform.position - _king.transform.forward * -22f;
            // The player's height is the higher of the spot and his feet, plus 0.5 m, so the
            // player is never set below his feet.
            p.transform.position = new Vector3(side.x, Mathf.Max(side.y, _king.transform.position.y) + 0.5f, side.z);
            PilotKit.Aim(_king.transform.position - p.transform.position);
            yield return new WaitForSeconds(3f);

            // The banner is a child named MP_HallowKingBanner under the HUD root, read as a legacy
            // UI Text. Its alpha is recorded so a faded banner can be told apart from a missing
            // one.
            Transform banner = Hud.instance != null ? Hud.instance.m_rootObject.transform.Find("MP_HallowKingBanner") : null;
            Text text = banner != null ? banner.GetComponent<Text>() : null;
            c.Put("banner", banner != null && banner.gameObject.activeInHierarchy);
            c.Put("banner_text", text != null ? text.text : "");
            c.Put("banner_alpha", text != null ? text.color.a.ToString("0.00") : "");
            c.Expect(banner != null && banner.gameObject.activeInHierarchy, "no banner within 80 m of the King");

            // And the boss bar texts.
            var bar = new List<string>();
            // Collects the active, non-empty TextMeshPro texts under EnemyHud and records up to
            // 10; one must contain "Hallow King", in any case.
            if (EnemyHud.instance != null)
                foreach (var t in EnemyHud.instance.GetComponentsInChildren<TextMeshProUGUI>(false))
                    if (t != null && t.gameObject.activeInHierarchy && !string.IsNullOrEmpty(t.text))
                        bar.Add(t.text);
            c.Put("enemy_hud_texts", string.Join(" | ", bar.Take(10).ToArray()));
            c.Expect(bar.Any(b => b.IndexOf("Hallow King", System.StringComparison.OrdinalIgnoreCase) >= 0),
                "no boss bar reading The Hallow King");

            // The banner and the boss bar on screen, and again a second later.
            yield return Screen("hud_banner_bossbar", c);
            yield return new WaitForSeconds(1f);
            yield return Screen("hud_banner_bossbar_again", c);

            // And a front-on shot of him standing.
            Hand(c);
            yield return Shot("mock_front_standing", _king, 12f, 25f, -4.6f, c, 6.4f);

            // With the compass switched off, the banner once more.
            bool compass = PilotKit.Cfg("1 - Quality of Life", "Compass", false);
            yield return new WaitForSeconds(1.5f);
            yield return Screen("hud_banner_no_compass", c);
            if (compass) PilotKit.Cfg("1 - Quality of Life", "Compass", true);
        }

        // Stands where he swings, so the moveset gets seen.
        private static IEnumerator Fight(TestPilot.Check c, int phase, float seconds)
        {
            Player p = PilotKit.Me;
            SetGodMode(p, true);
            // The player stands 6 m in front of him, aimed at him, with god mode on so his swings
            // cannot end the check.
            Vector3 out_ = _king.transform.position + _king.transform.forward * 6f;
            p.transform.position = out_ + Vector3.up * 0.5f;
            PilotKit.Aim(_king.transform.position - p.transform.position);

            var armed = _king as Humanoid;
            var here = new HashSet<string>();
            // Taking a shot waits until w reaches 3. There are at most three shots per call, each
            // only for a weapon name seen for the first time in this call.
            float nextShot = 3f;
            int shots = 0;
            // w advances by 0.1 per pass and does not track wall time: a pass that takes a shot
            // spends the shot's frames and skips the 0.1 s wait.
            for (float w = 0f; w < seconds; w += 0.1f)
            {
                Sky();
                if (armed != null && armed.InAttack())
                {
                    ItemDrop.ItemData held = armed.GetCurrentWeapon();
                    // The weapon name is its drop prefab's name, else the shared item name, else
                    // "?".
                    string swung = held != null && held.m_dropPrefab != null ? held.m_dropPrefab.name : (held != null ? held.m_shared.m_name : null) ?? "?";
                    // here.Add is true only the first time a name is seen in this call; Swings
                    // keeps names across calls.
                    if (here.Add(swung))
                    {
                        Swings.Add(swung);
                        if (shots < 3 && w >= nextShot)
                        {
                            shots++;
                            yield return Shot("stage" + phase + "_" + swung, _king, 50f, 22f, 5f, c);
                            continue;
                        }
                    }
                }
                // If he has moved more than 14 m away on the ground, the player is put back 6 m in
                // front of him.
                if (Utils.DistanceXZ(p.transform.position, _king.transform.position) > 14f)
                    p.transform.position = _king.transform.position + _king.transform.forward * 6f + Vector3.up * 0.5f;
                yield return new WaitForSeconds(0.1f);
            }
            SetGodMode(p, false);
            PilotKit.Heal(p);
            c.Put("swings_stage" + phase, string.Join(", ", here.ToArray()));
            // At least one distinct swing must have been seen. The closing shot is taken whether
            // or not this passes.
            c.Expect(here.Count > 0, "he never swung in " + seconds + " s");
            yield return Shot("stage" + phase + "_fight", _king, 35f, 22f, 5f, c);
        }

        // Sky names sampled over the fights, so the cinema check has something
        // to be false about.
        private static void Sky()
        {
            // Does nothing while EnvMan has no instance or no current environment.
            var e = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            if (e != null)
                Skies.Add(e.m_name);
        }

        // The cinema settings, and that the Elder's sky never showed while he
        // was fought.
        private static void Cinema(TestPilot.Check c)
        {
            c.Put("cinematic", BossDirector.On);
            c.Put("intro_on", BossDirector.IntroOn);
            c.Put("set_pieces_on", BossDirector.SetPiecesOn);
            c.Put("supers_on", BossDirector.SupersOn);
            c.Put("skies_seen", string.Join(", ", Skies.ToArray()));
            // "GDKing" is the environment name looked for; the flags above are only recorded.
            c.Expect(!Skies.Contains("GDKing"), "the Elder's yellow green sky showed during his fight");
        }

        private static IEnumerator Stage(TestPilot.Check c, float share, int phase, int heads)
        {
            Player p = PilotKit.Me;
            PilotKit.Heal(p);
            var view = _king.GetComponent<ZNetView>();
            // Ownership is claimed first when this peer is not the owner, as can happen in the
            // Server run.
            if (view != null && view.IsValid() && !view.IsOwner())
                view.ClaimOwnership();
            _king.SetHealth(_king.GetMaxHealth() * share);
            ZDO zdo = view.GetZDO();
            // Checks every 0.25 s, for up to 8 s (32 checks).
            for (float w = 0f; w < 8f && zdo.GetInt("MP_HallowKingPhase", 1) < phase; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            c.Put("phase", zdo.GetInt("MP_HallowKingPhase", 1));
            c.Expect(zdo.GetInt("MP_HallowKingPhase", 1) >= phase,
                "at " + Mathf.RoundToInt(share * 100f) + " percent he is at stage " + zdo.GetInt("MP_HallowKingPhase", 1));

            // A short pause, a close shot from 14 m with the focus 9 m up while the new heads
            // grow, then 1.6 s more before the heads are counted.
            yield return new WaitForSeconds(0.6f);
            yield return Shot("stage" + phase + "_growing", _king, 15f, 14f, 6f, c, 9f);
            yield return new WaitForSeconds(1.6f);
            int shown = Heads(c, "stage" + phase);
            // The number of shown heads must match exactly; 2 at stage two and 5 at stage three in
            // both suites.
            c.Expect(shown == heads, "he shows " + shown + " heads at stage " + phase + ", wanted " + heads);
            yield return Shot("stage" + phase + "_heads", _king, 0f, 20f, 5f, c);
            yield return Shot("stage" + phase + "_heads_side", _king, 70f, 20f, 5f, c);
            // A 25 s fight at this stage, which also adds to Swings and Skies.
            yield return Fight(c, phase, 25f);

            // Phase two drags the minions in; give him time to call and for them
            // to land, then read them.
            if (phase == 2)
            {
                int found = 0;
                // Up to 45 passes of 1 s each. The player is held 10 m in front of him and healed
                // until at least one summoned minion is within 120 m.
                for (float w = 0f; w < 45f && found == 0; w++)
                {
                    p.transform.position = _king.transform.position + _king.transform.forward * 10f + Vector3.up * 0.5f;
                    PilotKit.Heal(p);
                    yield return new WaitForSeconds(1f);
                    found = Minions(_king.transform.position).Count;
                }
                // Three more seconds before the final read.
                yield return new WaitForSeconds(3f);
                List<Character> minions = Minions(_king.transform.position);
                c.Put("minions", minions.Count);
                c.Put("minion_kinds", string.Join(", ", minions.Select(m => Utils.GetPrefabName(m.gameObject)).ToArray()));
                c.Put("minion_limit", HallowKing.MinionLimit);
                // Records how many minions count him as an enemy. The expectations then need at
                // least one minion, no more than MinionLimit, and none hostile to him.
                c.Put("minions_attack_king", minions.Count(m => m.GetComponent<BaseAI>() != null && BaseAI.IsEnemy(m, _king)));
                c.Expect(minions.Count > 0, "no minions came at stage two");
                c.Expect(minions.Count <= HallowKing.MinionLimit, "more minions than the limit");
                c.Expect(minions.All(m => !BaseAI.IsEnemy(m, _king)), "his minions count him as an enemy");

                // How many of the Greydwarfs wear a pumpkin head.
                var greydwarfs = minions.Where(m => Utils.GetPrefabName(m.gameObject) == "Greydwarf").ToList();
                // Recorded as "x of y": Greydwarfs that have a HallowMinionHead child, out of all
                // Greydwarfs.
                c.Put("greydwarfs_with_pumpkin", greydwarfs.Count(m => m.GetComponentsInChildren<Transform>(true).Any(x => x.name == "HallowMinionHead")) + " of " + greydwarfs.Count);
                // Takes the first Greydwarf, else the first minion of any kind.
                Character rider = greydwarfs.Count > 0 ? greydwarfs[0] : (minions.Count > 0 ? minions[0] : null);
                if (rider != null)
                {
                    // A close shot of one minion, from the side away from the King.
                    Vector3 fromKing = rider.transform.position - _king.transform.position;
                    fromKing.y = 0f;
                    // Yaw of the flattened line from him to the minion, or 0 when they are under
                    // 0.1 m apart. With no character, Shot turns Vector3.forward by this yaw,
                    // which puts the camera on the minion's far side from him.
                    float face = fromKing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(fromKing).eulerAngles.y : 0f;
                    // With who null, distances are not scaled and Shot adds another 0.6 m, so the
                    // focus ends up 1.2 m above the minion, 5 m away and 1.6 m above that.
                    yield return Shot("minions", null, face, 5f, 1.6f, c, 0f, rider.transform.position + Vector3.up * 0.6f);
                }
            }
        }

        private static List<Character> Minions(Vector3 at)
        {
            // Living non-players flagged by HallowKingHeads.Summoned, within 120 m of the point in
            // full 3D distance.
            return Character.GetAllCharacters().Where(m =>
                m != null && !m.IsDead() && !m.IsPlayer() && HallowKingHeads.Summoned(m)
                && Vector3.Distance(m.transform.position, at) < 120f).ToList();
        }

        private static IEnumerator Kill(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            // died is updated before each hit, so it holds his last position for the drop search.
            Vector3 died = _king.transform.position;
            c.Put("minions_before", Minions(died).Count);
            c.Put("players", ZNet.instance.GetNrOfPlayers());
            // Up to 120 hits of 50000 damage, half a second apart, so 60 s at most.
            for (int i = 0; i < 120 && _king != null && !_king.IsDead(); i++)
            {
                died = _king.transform.position;
                _king.Damage(PilotKit.Hit(p, 50000f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
            }
            // A destroyed King compares equal to null under Unity's object rules, and that also
            // counts as killed.
            c.Expect(_king == null || _king.IsDead(), "he could not be killed");
            // Give the drops room to land.
            yield return new WaitForSeconds(4f);
            // Checks every 0.5 s, up to 52 times (26 s), for the trophy within 25 m of where he
            // fell.
            for (int i = 0; i < 52; i++)
            {
                if (PilotKit.Near<ItemDrop>(died, 25f).Any(d => d != null && Utils.GetPrefabName(d.gameObject) == "MP_TrophyHallowKing"))
                    break;
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(1f);
            c.Put("minions_after", Minions(died).Count);
            c.Expect(Minions(died).Count == 0, "his minions stayed after he fell");

            // No Elder beaten, and none of what he drops for it.
            c.Put("elder_key_after", ZoneSystem.instance.GetGlobalKey("defeated_gdking"));
            c.Expect(!ZoneSystem.instance.GetGlobalKey("defeated_gdking"), "killing him marked the Elder beaten");
            // What lies within 25 m, and what went into the bag.
            var lying = PilotKit.Near<ItemDrop>(died, 25f).Where(d => d.m_itemData != null).ToList();
            var counts = new Dictionary<string, int>();
            foreach (ItemDrop item in lying)
            {
                string prefab = Utils.GetPrefabName(item.gameObject);
                counts[prefab] = (counts.TryGetValue(prefab, out int n) ? n : 0) + item.m_itemData.m_stack;
            }
            foreach (ItemDrop.ItemData item in PilotKit.Bag.GetAllItems())
            {
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                counts[prefab] = (counts.TryGetValue(prefab, out int n) ? n : 0) + item.m_stack;
            }
            c.Put("drops", string.Join(", ", counts.Select(kv => kv.Key + " x" + kv.Value).ToArray()));
            c.Expect(counts.ContainsKey("MP_TrophyHallowKing"), "no trophy");
            // Embers must equal 3 per player, with at least one player counted; two players need
            // exactly 6. A missing entry reads as 0 in the message.
            c.Expect(counts.TryGetValue("MP_HallowEmber", out int embers) && embers == 3 * Mathf.Max(1, ZNet.instance.GetNrOfPlayers()),
                "embers were " + embers);
            // Pumpkins must total from 3 to 6.
            c.Expect(counts.TryGetValue("MP_HallowPumpkin", out int pumpkins) && pumpkins >= 3 && pumpkins <= 6,
                "pumpkins were " + pumpkins);
            c.Expect(!counts.ContainsKey("TrophyTheElder") && !counts.ContainsKey("CryptKey"),
                "he still drops the Elder's loot");

            ItemDrop trophy = lying.FirstOrDefault(d => Utils.GetPrefabName(d.gameObject) == "MP_TrophyHallowKing");
            // The drop shot is taken from 4 m away, with the focus 0.6 m above the trophy.
            if (trophy != null)
                yield return Shot("drops", null, 30f, 4f, 2f, c, 0f, trophy.transform.position);

            // Only drops lying on the ground are removed; the next check's ClearBag empties the
            // bag.
            foreach (ItemDrop item in lying)
                PilotKit.Remove(item.gameObject);
            _king = null;
        }

        // The shrine: a Lost Head spent on it at night calls the King, and the
        // same call is asked again at noon.
        private static IEnumerator Shrine(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            // Mark the first boss beaten before the shrine is used.
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            Day(night: true);
            yield return new WaitForSeconds(1f);
            // Spawned at PilotKit.Ahead(6f, 0f), then turned so its forward points back at the
            // player.
            GameObject made = PilotKit.Spawn("MP_HallowShrine", PilotKit.Ahead(6f, 0f), 1);
            if (!c.Expect(made != null, "no shrine to place"))
                yield break;
            made.transform.rotation = Quaternion.LookRotation(-p.transform.forward);
            yield return new WaitForSeconds(1f);
            var altar = made.GetComponent<HallowShrine.Altar>();
            c.Put("altar", altar != null);
            c.Put("hover", altar != null ? PilotKit.Plain(altar.GetHoverText()) : "");
            yield return Shot("shrine", null, 200f, 6f, 2f, c, 0f, made.transform.position);

            // Two Lost Heads are given, so a used head shows as a drop of exactly one in the
            // count, not a drop to zero.
            PilotKit.Give("MP_HallowLostHead", 2, 1);
            int before = PilotKit.CountOf("MP_HallowLostHead");
            ItemDrop.ItemData head = HallowLoot.FindHead(p);
            // UseItem is called only when both the altar and a head are found; otherwise used is
            // false.
            bool used = altar != null && head != null && altar.UseItem(p, head);
            c.Put("used", used);

            _king = null;
            // The same 40 s poll, every 0.5 s, as in Admin.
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
            c.Expect(after == before - 1, "the Lost Head count went from " + before + " to " + after);
            if (_king != null)
            {
                var view = _king.GetComponent<ZNetView>();
                // MP_HallowKingFrom from his ZDO (default 0), or -1 when his view is missing or
                // invalid.
                c.Put("from", view != null && view.IsValid() ? view.GetZDO().GetInt("MP_HallowKingFrom", 0) : -1);
                yield return new WaitForSeconds(4f);
                yield return Shot("shrine_arrival", _king, 160f, 26f, 6f, c);
            }

            // The same call at noon.
            Day(night: false);
            yield return new WaitForSeconds(1.5f);
            // Decide is asked with the shrine's ZDO id at noon. The answer is only recorded, then
            // night is set again.
            c.Put("day_answer", HallowKingSummon.Decide(ZDOMan.GetSessionID(), made.GetComponent<ZNetView>().GetZDO().m_uid, made.transform.position));
            Day(night: true);

            // Only the shrine is removed; the King stays for Leave.
            PilotKit.Remove(made);
        }

        // Go 150 m away and wait for him to leave with nobody near.
        private static IEnumerator Leave(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (_king == null)
            {
                c.Skip("no King from the shrine to walk away from");
                yield break;
            }
            Vector3 home = p.transform.position;
            // The player goes 150 m along +x, while his presence is checked within 60 m of the old
            // spot.
            Vector3 far = home + new Vector3(150f, 0f, 0f);
            SetGodMode(p, true);
            p.TeleportTo(far + Vector3.up * 30f, p.transform.rotation, false);
            yield return PilotKit.Settle(30f);
            // Checks once a second, for up to 80 s, whether HallowKing.Standing still finds him
            // within 60 m of home.
            for (float w = 0f; w < 80f && HallowKing.Standing(home, 60f); w++)
                yield return new WaitForSeconds(1f);
            c.Put("still_there_after_80s", HallowKing.Standing(home, 60f));
            c.Expect(!HallowKing.Standing(home, 60f), "he did not leave with nobody near");

            p.TeleportTo(home + Vector3.up * 2f, p.transform.rotation, false);
            yield return PilotKit.Settle(30f);
            SetGodMode(p, false);
            yield return new WaitForSeconds(2f);
            // Back at home the "clear" command is asked; its answer is only recorded.
            c.Put("clear_answer", PilotLegend.Ask("hallow", "king", "clear"));
            _king = null;
        }

        // A land spot: at least 4 m over the water and not in the ocean.
        private static Vector3 Inland(Vector3 from)
        {
            // Returns from unchanged when its ground is at least 4 m above the water and not in
            // the ocean. Otherwise it tries 16 directions, 22.5° apart, on rings from 20 m to 400
            // m in 20 m steps (320 points, nearest ring first), returns the first that qualifies
            // at its ground height, and falls back to from.
            float water = HallowKing.Water;
            if (ServerFar.Ground(from) >= water + 4f && Heightmap.FindBiome(from) != Heightmap.Biome.Ocean)
                return from;
            for (float r = 20f; r <= 400f; r += 20f)
            {
                for (int i = 0; i < 16; i++)
                {
                    // i = 0 points along +z and i = 4 along +x.
                    float ang = i * 22.5f * Mathf.Deg2Rad;
                    Vector3 p = from + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * r;
                    if (ServerFar.Ground(p) >= water + 4f && Heightmap.FindBiome(p) != Heightmap.Biome.Ocean)
                        return new Vector3(p.x, ServerFar.Ground(p), p.z);
                }
            }
            return from;
        }

        private static bool Sea(Vector3 from, out Vector3 spot)
        {
            // The same ring search, looking for ground more than 3 m below the water. The spot is
            // placed at water level. Returns false, with spot = from, when no such point lies
            // within 400 m.
            float water = HallowKing.Water;
            for (float r = 20f; r <= 400f; r += 20f)
            {
                for (int i = 0; i < 16; i++)
                {
                    float ang = i * 22.5f * Mathf.Deg2Rad;
                    Vector3 p = from + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * r;
                    if (ServerFar.Ground(p) < water - 3f)
                    {
                        spot = new Vector3(p.x, water, p.z);
                        return true;
                    }
                }
            }
            spot = from;
            return false;
        }

        // Called from the water or from a boat on it, he must rise only on
        // solid ground, or the server must answer that there is none.
        private static IEnumerator Wet(TestPilot.Check c, bool boat)
        {
            Player p = PilotKit.Me;
            Vector3 home = p.transform.position;
            Vector3 sea;
            // Skips the check rather than failing when no deep water is found within 400 m.
            if (!Sea(home, out sea))
            {
                c.Skip("no sea within 400 m to test from");
                yield break;
            }
            Day(night: true);
            SetGodMode(p, true);
            c.Put("sea_spot", sea.ToString("F0"));
            c.Put("sea_ground", ServerFar.Ground(sea).ToString("0.0"));
            c.Put("water", HallowKing.Water.ToString("0.0"));

            GameObject ship = null;
            if (boat)
            {
                // For the boat, the player first goes 2 m above the sea spot; this is the only
                // teleport in the file with true as its last argument. The Karve is spawned 0.5 m
                // above the water after settling.
                p.TeleportTo(sea + Vector3.up * 2f, p.transform.rotation, true);
                yield return PilotKit.Settle(30f);
                ship = PilotKit.Spawn("Karve", sea + Vector3.up * 0.5f, 1);
                c.Put("ship", ship != null);
                if (!c.Expect(ship != null, "no Karve to stand on")) yield break;
                // Go on only once the boat is seen to stay.
                yield return new WaitForSeconds(2f);
                // ship is checked again after 2 s, because a Unity object destroyed in the
                // meantime compares equal to null.
                c.Put("ship_kept", ship != null);
                if (!c.Expect(ship != null, "the Karve was unloaded before the viking got on")) yield break;
                p.TeleportTo(ship.transform.position + Vector3.up * 1.6f, ship.transform.rotation, false);
            }
            else
            {
                // Swimming case: placed 0.3 m above the water.
                p.TeleportTo(sea + Vector3.up * 0.3f, p.transform.rotation, false);
            }
            yield return PilotKit.Settle(30f);
            yield return new WaitForSeconds(3f);
            c.Put("swimming", p.IsSwimming());
            c.Put("stand_ground", ServerFar.Ground(p.transform.position).ToString("0.0"));

            // LastSaid is emptied so the poll can stop once the server answers anything, as well
            // as when a King is found within 200 m. That is at most 60 polls over 30 s.
            HallowKingSummon.LastSaid = "";
            c.Put("admin_answer", PilotLegend.Ask("hallow", "king"));
            Character king = null;
            for (float w = 0f; w < 30f && king == null && HallowKingSummon.LastSaid == ""; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                king = PilotLegend.FindNear("MP_HallowKing", p.transform.position, 200f);
            }
            yield return new WaitForSeconds(2f);

            // Look for him once more after the wait.
            if (king == null)
                king = PilotLegend.FindNear("MP_HallowKing", p.transform.position, 200f);

            c.Put("said", HallowKingSummon.LastSaid);
            c.Put("king_came", king != null);
            if (king != null)
            {
                float under = ServerFar.Ground(king.transform.position);
                c.Put("king_ground", under.ToString("0.0"));
                c.Put("king_biome", Heightmap.FindBiome(king.transform.position).ToString());
                c.Put("king_y", king.transform.position.y.ToString("0.0"));
                // A King that comes must stand on ground at least 1.5 m above the water, with his
                // feet at least 1 m above it, and outside the ocean biome.
                c.Expect(under >= HallowKing.Water + 1.5f, "he rose on ground only " + (under - HallowKing.Water).ToString("0.0") + " m above the water");
                c.Expect(king.transform.position.y >= HallowKing.Water + 1f, "he stands in the water");
                c.Expect(Heightmap.FindBiome(king.transform.position) != Heightmap.Biome.Ocean, "he rose in the ocean");
            }
            else
            {
                // With no King, the server must have answered that there is no
                // solid ground.
                c.Expect(HallowKingSummon.LastSaid == "hallow_king_cmd_noground",
                    "no King and no solid ground answer, the server said " + HallowKingSummon.LastSaid);
            }

            // The player goes home before the ship is removed and before "clear" is asked.
            p.TeleportTo(home + Vector3.up * 2f, p.transform.rotation, false);
            yield return PilotKit.Settle(30f);
            if (ship != null)
                PilotKit.Remove(ship);
            if (king != null)
            {
                yield return new WaitForSeconds(1f);
                c.Put("clear_answer", PilotLegend.Ask("hallow", "king", "clear"));
                yield return new WaitForSeconds(2f);
            }
            SetGodMode(p, false);
            _king = null;
        }

        // ---- shots ----

        private static string Dir()
        {
            // Images go into "shots-" plus the tag, under TestPilot's OutDir. CreateDirectory is
            // called every time and does nothing when the folder already exists.
            string dir = Path.Combine(TestPilot.Instance.OutDir, "shots-" + TestPilot.Instance.Tag);
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static IEnumerator Screen(string name, TestPilot.Check c)
        {
            // Returns at once, counting nothing, when BossFx.NoScreen() is true or TestPilot has
            // no instance.
            if (BossFx.NoScreen() || TestPilot.Instance == null)
                yield break;
            // A Camera.Render leaves out the screen-space canvases, so the boss
            // bar and the banner under test would be absent from it.
            // ScreenCapture takes the finished frame, Hud and all.
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(Dir(), name + ".png");
            float brightness = -1f;
            try
            {
                // ScreenCapture is found by reflection from its assembly-qualified name. If it is
                // not found, brightness stays -1 and the fallback shot is used.
                Type capture = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
                MethodInfo grab = capture != null ? capture.GetMethod("CaptureScreenshotAsTexture", Type.EmptyTypes) : null;
                // null where the capture is missing: no frame, no shot, never a test failure.
                Texture2D shot = grab != null ? grab.Invoke(null, null) as Texture2D : null;
                if (shot != null)
                {
                    // A frame this dark is taken as black and not kept.
                    Color32[] px = shot.GetPixels32();
                    long sum = 0;
                    // Samples every 97th pixel. A 1280x720 frame has 921600 pixels, giving 9502
                    // samples, which matches the divisor 921600/97 + 1. Dividing by 765 (three
                    // channels of 255) maps black to 0 and white to 1.
                    for (int q = 0; q < px.Length; q += 97)
                        sum += px[q].r + px[q].g + px[q].b;
                    brightness = sum / (float)(px.Length / 97 + 1) / 765f;
                    // Frames under 0.02, a mean channel sum of about 15 out of 765, are not
                    // written.
                    if (brightness >= 0.02f)
                        File.WriteAllBytes(path, shot.EncodeToPNG());
                    // The captured texture is destroyed whether or not it was kept.
                    MonoBehaviour.Destroy(shot);
                }
            }
            catch (Exception e)
            {
                c.Note("screen " + name + " failed: " + e.Message);
            }
            // Records -1.000 when no capture happened.
            c.Put("bright_screen_" + name, brightness.ToString("0.000"));
            if (brightness >= 0.02f)
            {
                _shots++;
                c.Put("screen_" + name, path);
                yield break;
            }
            // No usable frame, so fall back to the other shot.
            yield return PilotDev5.Shot("hallow_" + name, c);
            _shots++;
        }

        // A camera from the side, rendered and written out.
        private static IEnumerator Shot(string name, Character who, float turn, float far, float up, TestPilot.Check c, float height = 6f, Vector3 at = default)
        {
            if (BossFx.NoScreen() || TestPilot.Instance == null)
                yield break;
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (cam == null)
                yield break;
            // Distances scale by his x localScale. With no character, the scale is 1, the focus is
            // at plus 0.6 m, and facing is world forward.
            float size = who != null ? who.transform.localScale.x : 1f;
            Vector3 focus = who != null ? who.transform.position + Vector3.up * height * size : at + Vector3.up * 0.6f;
            Vector3 facing = who != null ? who.transform.forward : Vector3.forward;

            // Vanilla's own orbit keeps yanking the camera back between shots,
            // so it is switched off for the moment of the grab.
            bool was = GameCamera.instance != null && GameCamera.instance.enabled;
            if (GameCamera.instance != null)
                GameCamera.instance.enabled = false;
            // The HUD is switched off for the shot and back on after.
            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            // hud likewise remembers whether the HUD was active, so it is only turned back on if
            // it was.
            Hud.instance?.gameObject.SetActive(false);
            if (CameraEffects.instance != null)
            {
                // Motion blur and depth of field are turned off by calling private methods by name
                // through Traverse.
                Traverse.Create(CameraEffects.instance).Method("SetMotionBlur", new[] { typeof(bool) }).GetValue(false);
                Traverse.Create(CameraEffects.instance).Method("SetDof", new[] { typeof(bool) }).GetValue(false);
            }
            // Hold the camera in place for a few frames.
            for (int f = 0; f < 12; f++)
            {
                // Camera = focus + facing turned by the yaw × far × scale + up × scale. With turn
                // 90, far 24, up 5 and scale 1, the camera is 24 m to his side and 5 m above the
                // focus.
                cam.transform.position = focus + Quaternion.Euler(0f, turn, 0f) * facing * far * size + Vector3.up * up * size;
                cam.transform.LookAt(focus);
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            try
            {
                // Renders into a temporary 1280x720 target with a 24-bit depth buffer, restores
                // the camera's own target, reads the pixels into an RGB24 texture, and releases
                // the temporary target before writing the PNG.
                RenderTexture prev = RenderTexture.GetTemporary(1280, 720, 24);
                RenderTexture back = cam.targetTexture;
                cam.targetTexture = prev;
                cam.Render();
                cam.targetTexture = back;
                RenderTexture.active = prev;
                Texture2D tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
                tex.Apply();
                RenderTexture.active = null;
                RenderTexture.ReleaseTemporary(prev);
                File.WriteAllBytes(Path.Combine(Dir(), name + ".png"), tex.EncodeToPNG());
                // Averages every third pixel of a sampled block, divided by 765, into bright_ plus
                // the name. The PNG is written before this and kept whatever the value.
                Color32[] px = tex.GetPixels32();
                long sum = 0;
                int n = 0;
                for (int x = 180; x < 540; x += 3)
                    for (int y = 440; y < 840; y += 3)
                    {
                        Color32 q = px[x * 1280 + y];
                        sum += q.r + q.g + q.b;
                        n++;
                    }
                c.Put("bright_" + name, (sum / (765f * Mathf.Max(1, n))).ToString("0.000"));
                // Counted only after the PNG has been written.
                _shots++;
                MonoBehaviour.Destroy(tex);
            }
            catch (Exception e)
            {
                // A failure is noted and not counted; the camera and HUD are still restored below.
                c.Note("shot " + name + " failed: " + e.Message);
            }
            if (GameCamera.instance != null)
                GameCamera.instance.enabled = was;
            if (hud)
                Hud.instance?.gameObject.SetActive(true);
            // One more frame passes after the camera and HUD are restored.
            yield return null;
        }
    }
}
