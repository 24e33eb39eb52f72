/*
 * Registers three in-game test suites with TestPilot and checks legendary items through them. The
 * suites equip each legendary, judge the renderers it shows on the body and the effects it spawns
 * when its triggers fire, test the name-in-lights and name-in-fire writers, and save screenshots.
 * The checks share the cached troll dummy, the simulated held key in Shortcuts.TestHeld and
 * EnvMan's forced weather and time. Each check calls Settle and Arm before firing anything, and
 * takes a renderer Snapshot before Gather so that only newly made effects are judged. Each suite
 * ends with Clean and then turns god mode off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Checks that every legendary's looks and effects draw.
    /// Everything in it runs with the god-mode pilot.
    /// </summary>
    internal static class PilotLegendFx1130
    {
        /// <summary>
        /// The suite key under which Register files Suite. ShotFile also uses it as the name of the
        /// shot folder.
        /// </summary>
        const string S = "legendfx1130";
        const string Names = "namelights1201";
        const string Powers = "kitpowers1206";
        /// <summary>
        /// Dusk and Night are written to EnvMan.m_debugTime after m_debugTimeOfDay is switched on.
        /// They pin the time of day used for the light shots.
        /// </summary>
        const float Dusk = 0.75f;
        const float Night = 0.02f;

        /// <summary>
        /// The dummy target that Troll() shares across checks. Troll() spawns it again when it is
        /// missing or dead, and Clean removes it and clears this field.
        /// </summary>
        static Character _troll;

        /// <summary>
        /// Seconds after the last firing at which Showcase records a moment. Each beat also names
        /// its shot: 0.3 becomes RoundToInt(3) and gives "swing_3ds".
        /// </summary>
        static readonly float[] Beats = { 0.1f, 0.3f, 0.8f };

        /// <summary>The creators the name is written for when the tests are not asked who (mptest-names, then MP_KIT_NAMES, then these).</summary>
        static readonly string[] Creators = { "zendarex_drekahrid", "daldaza_beinskeyti" };

        /// <summary>
        /// The order in which One fires triggers through LegendCasts. Before "full_bar" is fired,
        /// the charge bar is filled and one frame passes.
        /// </summary>
        static readonly string[] Triggers = { "swing", "secondary", "hit", "every_nth", "block", "parry", "dodge", "hurt", "while_worn", "kill", "full_bar" };

        /// <summary>
        /// Getters for VisEquipment's private instance fields. Shown checks each one for null
        /// before calling it, so a field that cannot be reached just leaves its slot out.
        /// </summary>
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightShown = SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftShown = SafeAccess.FieldRef<VisEquipment, GameObject>("m_leftItemInstance");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetShown = SafeAccess.FieldRef<VisEquipment, GameObject>("m_helmetItemInstance");
        static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestShown = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_chestItemInstances");
        static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegsShown = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_legItemInstances");
        static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> CapeShown = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_shoulderItemInstances");

        /// <summary>
        /// The only prefabs that Picture takes screenshots of. Matching is ordinal, so the case
        /// must be exact.
        /// </summary>
        static readonly HashSet<string> Pictured = new HashSet<string>(StringComparer.Ordinal)
        {
            "MP_Legend_Stormgrinder",
            "MP_Legend_Stormwing",
            "MP_Legend_Nornahjol",
            "MP_Legend_Naudfjotrar",
            "MP_Legend_Hornbearer",
            "MP_Legend_OdinsRavens"
        };

        /// <summary>
        /// Maps each suite key to its coroutine. Registering again under the same key replaces the
        /// earlier entry.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
            TestPilot.Suites[Names] = NamesSuite;
            TestPilot.Suites[Powers] = PowersSuite;
        }

        /// <summary>
        /// Puts the player on land, turns god mode on, then runs one creator-name check per asked
        /// id with a 60 s limit each. It cleans up before god mode is turned off again.
        /// </summary>
        static IEnumerator NamesSuite(TestPilot t)
        {
            yield return t.Run(Names, "on dry land", c => PilotDev5.OnLand(c), 60f);
            var p = PilotKit.Me;
            p.SetGodMode(true);
            foreach (var who in AskedNames())
            {
                // The lambda captures this copy of the id.
                var name = who;
                yield return t.Run(Names, name + " writes its creator name in light", c => CreatorLights(c, name), 60f);
            }
            Clean();
            p.SetGodMode(false);
        }

        /// <summary>
        /// Works the same way as NamesSuite, but runs Showcase with a 240 s limit, because a
        /// showcase fires many triggers and takes many shots.
        /// </summary>
        static IEnumerator PowersSuite(TestPilot t)
        {
            yield return t.Run(Powers, "on dry land", c => PilotDev5.OnLand(c), 60f);
            var p = PilotKit.Me;
            p.SetGodMode(true);
            foreach (var who in AskedNames())
            {
                var name = who;
                yield return t.Run(Powers, name + " shows each power", c => Showcase(c, name), 240f);
            }
            Clean();
            p.SetGodMode(false);
        }

        /// <summary>
        /// Wears the legendary with the rest of its set, fires each trigger
        /// and pictures what shows at a few beats after it.
        /// </summary>
        static IEnumerator Showcase(TestPilot.Check c, string id)
        {
            // Expect reports a failure and returns false, so the showcase stops when the id
            // matches no loaded legendary.
            Player p = PilotKit.Me;
            Legend legend = ById(id);
            if (!c.Expect(legend != null, "no legendary with the id " + id + " is loaded"))
            {
                yield break;
            }

            // Waits out any running attack or dodge before anything is equipped. Arm records
            // in_attack when equipping fails.
            yield return Settle(c, p);
            // Arm returns null when the item could not be given or equipped, and it has already
            // reported why.
            var it = Arm(c, legend.Prefab);
            if (it == null)
            {
                yield break;
            }

            // The set's other pieces sit by the same id.
            var kin = id.Split('_')[0];
            // The set pieces are found as the text before the first underscore plus a suffix. For
            // example, "abc_def" gives ids "abc_helm", "abc_chest" and so on. An id without an
            // underscore keeps its whole text as the prefix.
            var pieces = 0;
            foreach (var piece in new[] { "_helm", "_chest", "_legs", "_cape" })
            {
                var more = ById(kin + piece);
                // A piece that is not loaded, or that could not be given, is skipped without a
                // failure.
                var worn = more != null ? PilotKit.Give(more.Prefab, 1, 1) : null;
                if (worn != null)
                {
                    if (worn.m_customData == null)
                    {
                        worn.m_customData = new Dictionary<string, string>();
                    }
                    // Marks the piece woke and fully grown in the same way Arm does, so the piece
                    // shows its full look.
                    worn.m_customData["MP_legend_woke"] = "1";
                    LegendGrowth.Set(worn, 1f);
                    // Only pieces that actually equip are counted in set_pieces_worn. The
                    // localized name below is still recorded when equipping fails.
                    if (p.EquipItem(worn, true))
                    {
                        pieces++;
                    }
                    c.Put("name" + piece,
                        Localization.instance != null ? Localization.instance.Localize(worn.m_shared.m_name) : worn.m_shared.m_name);
                }
            }
            c.Put("set_pieces_worn", pieces);

            // Forces clear weather and pins dusk for the rest of the showcase, so every shot is
            // taken in the same light.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.SetForceEnvironment("Clear");
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = Dusk;
            }

            // Lets the forced light settle before the dummy is spawned and given half a second to
            // appear.
            yield return new WaitForSeconds(2f);
            Character troll = Troll();
            yield return new WaitForSeconds(0.5f);

            // "set_full_bar" is never passed to LegendCasts. It only reaches VaultWorn as
            // "full_bar", which tests the worn set's full-bar power on its own.
            foreach (var trigger in new[] { "swing", "secondary", "every_nth", "hit", "block", "hurt", "kill", "full_bar", "set_full_bar" })
            {
                // Fetches the dummy again for every trigger, because a kill may have replaced it.
                // Troll() also refills its health.
                troll = Troll();
                // The aim point is the dummy's centre, or 3 m in front of the player and 1 m up
                // when there is no dummy.
                var point = troll != null ? troll.GetCenterPoint() : p.transform.position + p.transform.forward * 3f + Vector3.up;
                if (troll != null)
                {
                    p.SetLookDir((troll.GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
                }
                // every_nth is fired four times, 0.08 s apart, so that it reaches its count. Every
                // other trigger fires once.
                var times = trigger == "every_nth" ? 4 : 1;
                if (trigger == "full_bar")
                {
                    // Fills the charge far past its cap, then waits one frame before the full_bar
                    // trigger fires.
                    LegendCharge.Fill(p, legend, 10000);
                    yield return null;
                }
                var fired = 0f;
                for (var i = 0; i < times; i++)
                {
                    if (trigger != "set_full_bar")
                    {
                        LegendCasts.Fire(p, it, legend, trigger, troll, point);
                    }
                    // Hurt, kill and the set's full bar also go to VaultWorn, so the worn set
                    // pieces react to them as well.
                    if (trigger == "hurt" || trigger == "kill" || trigger == "set_full_bar")
                    {
                        VaultWorn.Fire(p, trigger == "set_full_bar" ? "full_bar" : trigger, troll, point, it);
                    }
                    // fired keeps the time of the last firing, and the beats are measured from it.
                    fired = Time.time;
                    if (i + 1 < times)
                    {
                        yield return new WaitForSeconds(0.08f);
                    }
                }
                foreach (var beat in Beats)
                {
                    // Each wait runs from the firing, not from the previous shot, so the time
                    // spent taking shots does not add up. Fired at 10.0, the 0.1 beat waits until
                    // 10.1. If the first shot ends after 10.3, the 0.3 beat does not wait at all.
                    var wait = fired + beat - Time.time;
                    if (wait > 0f)
                    {
                        yield return new WaitForSeconds(wait);
                    }
                    // The moment name is the trigger plus the beat in tenths of a second. For
                    // example, hit at 0.8 gives "hit_8ds".
                    var moment = trigger + "_" + Mathf.RoundToInt(beat * 10f) + "ds";
                    // Records how late the shot actually was, relative to the firing.
                    c.Put("late_" + moment, (Time.time - fired).ToString("0.00"));
                    // Particles near the player are listed only at the first beat, while the
                    // effects are freshest.
                    if (beat == Beats[0])
                    {
                        Seen(c, moment, p);
                    }
                    // Swing gets a side view from 13 m. Hurt gets a close view at 4.5 m and 1 m
                    // up. Every other trigger uses the default 9 m and 2.2 m.
                    if (trigger == "swing")
                    {
                        yield return Side(c, legend, moment, 13f);
                    }
                    else if (trigger == "hurt")
                    {
                        yield return Peak(c, legend, moment, 4.5f, 1f);
                    }
                    else
                    {
                        yield return Peak(c, legend, moment, 9f, 2.2f);
                    }
                }
                // Fires the swing twice more and catches it at 0.2 s and 0.35 s. Six smoothed
                // frames are taken off each wait to allow for the shot's own delay. At 60 fps, 0.2
                // − 6 × 0.0167 leaves about 0.1 s. The moments are named in hundredths, for
                // example "swing_20cs".
                if (trigger == "swing")
                {
                    foreach (var beat in new[] { 0.2f, 0.35f })
                    {
                        yield return new WaitForSeconds(1.5f);
                        LegendCasts.Fire(p, it, legend, trigger, troll, point);
                        var at = Time.time;
                        var rest = beat - 6f * Time.smoothDeltaTime;
                        if (rest > 0f)
                        {
                            yield return new WaitForSeconds(rest);
                        }
                        var moment = "swing_" + Mathf.RoundToInt(beat * 100f) + "cs";
                        c.Put("late_" + moment, (Time.time - at).ToString("0.00"));
                        yield return Side(c, legend, moment, 6f);
                    }
                }
                // Lets the effects fade out, and heals the player, before the next trigger.
                yield return new WaitForSeconds(1.5f);
                PilotKit.Heal(p);
            }

            // The form shots need a bound turn key. Without one, this whole part is skipped.
            if (LegendForms.TurnKey != null)
            {
                var target = Troll();
                if (target != null)
                {
                    p.SetLookDir((target.GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
                }
                LegendCharge.Fill(p, legend, 10000);
                // Setting TestHeld presses the key for the test until it is set back to None. The
                // key is held for 1.2 s, a shot is taken while it is held, and more shots follow
                // after it is released.
                Shortcuts.TestHeld = LegendForms.TurnKey.Value.MainKey;
                yield return new WaitForSeconds(1.2f);
                yield return Peak(c, legend, "special_hold", 9f, 2.2f);
                yield return new WaitForSeconds(0.6f);
                Shortcuts.TestHeld = KeyCode.None;
                yield return new WaitForSeconds(0.5f);
                yield return Peak(c, legend, "special_after", 9f, 2.2f);
                yield return new WaitForSeconds(1.5f);
                yield return Peak(c, legend, "special_late", 9f, 2.2f);

                // Dim enough for the flames to have something to cast off.
                if (EnvMan.instance != null)
                {
                    // Drops the time to night and waits for the light to follow, then repeats the
                    // held special in the dark.
                    EnvMan.instance.m_debugTime = Night;
                }
                yield return new WaitForSeconds(2.5f);
                target = Troll();
                if (target != null)
                {
                    p.SetLookDir((target.GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
                }
                // Fills the bar again, because the first special may have spent it.
                LegendCharge.Fill(p, legend, 10000);
                Shortcuts.TestHeld = LegendForms.TurnKey.Value.MainKey;
                yield return new WaitForSeconds(1.2f);
                yield return Peak(c, legend, "special_night_hold", 9f, 2.2f);
                yield return new WaitForSeconds(0.6f);
                Shortcuts.TestHeld = KeyCode.None;
                yield return new WaitForSeconds(0.5f);
                yield return Peak(c, legend, "special_night_after", 9f, 2.2f);
            }
            // Heals the player and takes everything off, so the next showcase starts bare.
            PilotKit.Heal(p);
            p.UnequipAllItems();
            yield return null;
        }

        /// <summary>
        /// Saves a view of the player at the given distance and height under a kitpowers file name.
        /// The file path is recorded as shot_&lt;moment&gt;.
        /// </summary>
        static IEnumerator Peak(TestPilot.Check c, Legend legend, string moment, float far = 9f, float up = 2.2f)
        {
            var shot = ShotFile("kitpowers_" + legend.Id + "_" + moment);
            yield return PilotSoak.Vista("kitpowers1206_" + moment, Vector3.zero, 120f, far, up, c, PilotKit.Me.transform, 1.2f, shot, false, null);
            c.Put("shot_" + moment, shot);
        }

        /// <summary>
        /// Lists up to 12 distinct root names of playing particle systems within 20 m. Systems
        /// under the player are left out. Only roots whose name contains "(Clone)" count, which
        /// keeps spawned effects and drops scenery.
        /// </summary>
        static void Seen(TestPilot.Check c, string moment, Player p)
        {
            var seen = new List<string>();
            foreach (ParticleSystem one in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
            {
                if (one == null || !one.isPlaying || one.transform.root == p.transform
                    || Vector3.Distance(one.transform.position, p.transform.position) > 20f)
                {
                    continue;
                }
                var root = one.transform.root.name;
                if (root.IndexOf("(Clone)", StringComparison.Ordinal) >= 0 && !seen.Contains(root))
                {
                    seen.Add(root);
                    if (seen.Count >= 12)
                    {
                        break;
                    }
                }
            }
            c.Put("seen_" + moment, string.Join(", ", seen.ToArray()));
        }

        /// <summary>
        /// Puts the view point 8 m in front of the player along the flattened forward, 1.2 m up.
        /// The view is turned 90 degrees from that forward, so the swing is seen side-on.
        /// </summary>
        static IEnumerator Side(TestPilot.Check c, Legend legend, string moment, float far)
        {
            Player p = PilotKit.Me;
            var ahead = JarlPowers.Flat(p.transform.forward, Vector3.forward);
            var from = p.transform.position + ahead * 8f + Vector3.up * 1.2f;
            var yaw = Quaternion.LookRotation(ahead).eulerAngles.y + 90f;
            var shot = ShotFile("kitpowers_" + legend.Id + "_" + moment + "_side");
            yield return PilotSoak.Vista("kitpowers1206_" + moment + "_side", from, yaw, far, 1.5f, c, null, 1.2f, shot, false, null);
            c.Put("shot_" + moment, shot);
        }

        /// <summary>
        /// Frames the written name by growing a bounds box from its position over every child
        /// renderer. The width is the larger horizontal extent of that box.
        /// </summary>
        static IEnumerator NameShots(TestPilot.Check c, Legend legend, Player p, GameObject name, string when)
        {
            var bounds = new Bounds(name.transform.position, Vector3.zero);
            foreach (Renderer one in name.GetComponentsInChildren<Renderer>())
            {
                if (one != null)
                {
                    bounds.Encapsulate(one.bounds);
                }
            }
            var wide = Mathf.Max(bounds.size.x, bounds.size.z);
            c.Put("name_wide_" + when, wide.ToString("0.0"));
            var ahead = JarlPowers.Flat(p.transform.forward, Vector3.forward);
            var yaw = Quaternion.LookRotation(ahead).eulerAngles.y + 180f;
            // The distance grows with the name's width and is kept between 11 and 30 m. A width of
            // 5 gives 14 m, a width of 1 gives 8.4 m and is raised to 11 m, and a width of 20
            // gives 35 m and is cut to 30 m.
            var far = Mathf.Clamp(wide * 1.4f + 7f, 11f, 30f);
            // Aims 40% of the way from the name's centre toward the player's chest, so both are in
            // frame.
            var both = Vector3.Lerp(bounds.center, p.transform.position + Vector3.up, 0.4f);
            var side = ShotFile("namelights_" + legend.Id + "_" + when + "_side");
            yield return PilotSoak.Vista("namelights1201_" + legend.Id + "_" + when + "_side", both, yaw + 35f, far, 1.4f, c, null, 1.25f, side, false, null);
            c.Put("shot_" + when + "_side", side);
            // The back view, from higher up, is only taken at dusk. At night only the side view is
            // taken.
            if (when == "dusk")
            {
                var back = ShotFile("namelights_" + legend.Id + "_" + when + "_back");
                yield return PilotSoak.Vista("namelights1201_" + legend.Id + "_" + when + "_back", both, yaw, far, 2.8f, c, null, 1.25f, back, false, null);
                c.Put("shot_" + when + "_back", back);
            }
        }

        /// <summary>
        /// Writes the name once and hands the result back through made[0], because an iterator
        /// cannot have out parameters. The _ready field is reset so the writer is not held back by
        /// its cooldown. The old name object is destroyed so that Find returns the new one.
        /// </summary>
        static IEnumerator Write(GungnirName rule, ConfigEntry<KeyboardShortcut> entry, GameObject[] made)
        {
            AccessTools.Field(typeof(OdinsGungnirName), "_ready").SetValue(null, 0f);
            Gone("MP_Gungnir_Name");
            yield return PilotKit.Frames(2);
            Shortcuts.TestHeld = entry.Value.MainKey;
            // The key is held 0.4 s longer than the rule's hold time. The writer then gets 1.2 s
            // to build the name before it is looked up.
            yield return new WaitForSeconds(rule.Hold + 0.4f);
            Shortcuts.TestHeld = KeyCode.None;
            yield return new WaitForSeconds(1.2f);
            made[0] = GameObject.Find("MP_Gungnir_Name");
        }

        /// <summary>
        /// Collects the command-line arguments plus the whitespace-separated tokens from the flag
        /// file. The value after -mptest-names wins. MP_KIT_NAMES is used only when that flag is
        /// absent. If both are missing, the default creator list is used.
        /// </summary>
        static string[] AskedNames()
        {
            var args = Environment.GetCommandLineArgs().ToList();
            var flag = Path.Combine(Paths.ConfigPath, "cysara-testpilot.flag");
            if (File.Exists(flag))
            {
                args.AddRange(File.ReadAllText(flag).Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            }
            var at = args.IndexOf("-mptest-names");
            var fromEnv = Environment.GetEnvironmentVariable("MP_KIT_NAMES") ?? "";
            if (fromEnv.Length > 0 && at < 0)
            {
                return fromEnv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            // A -mptest-names flag with no value after it also falls back to the default creators,
            // even when MP_KIT_NAMES is set. "-mptest-names a,b" gives ["a", "b"].
            if (at < 0 || at + 1 >= args.Count)
            {
                return Creators;
            }
            return args[at + 1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns the first legendary whose Id or Prefab matches exactly. Supporter legendaries
        /// are searched before vault gear, and null is returned when none matches.
        /// </summary>
        static Legend ById(string id)
        {
            foreach (var legend in SupporterLegendaries.All.Concat(VaultGear.Legends()))
            {
                if (legend != null
                    && (string.Equals(legend.Id, id, StringComparison.Ordinal) || string.Equals(legend.Prefab, id, StringComparison.Ordinal)))
                {
                    return legend;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the creator name that a legendary writes. It first validates the rule, the
        /// tooltip and the key binding, then writes the name at dusk and again at night and judges
        /// the letters each time.
        /// </summary>
        internal static IEnumerator CreatorLights(TestPilot.Check c, string id)
        {
            Player p = PilotKit.Me;
            Legend legend = ById(id);
            if (!c.Expect(legend != null, "no legendary with the id " + id + " is loaded"))
            {
                yield break;
            }
            c.Put("prefab", legend.Prefab);
            // The rule is taken directly from the legend. Lights() instead looks up a
            // "name_in_lights" state for the legend.
            GungnirName rule = legend.NameLights;
            if (!c.Expect(rule != null, id + " has no name_lights"))
            {
                yield break;
            }
            yield return Settle(c, p);
            var it = Arm(c, legend.Prefab);
            if (it == null)
            {
                yield break;
            }
            var entry = OdinsGungnirName.CreatorKey;
            c.Put("text", rule.Text);
            c.Put("colour", ColorUtility.ToHtmlStringRGB(rule.Tint));
            // Lets the equipped look finish before the hands are scanned for puffs and the
            // heirloom tier is read.
            yield return new WaitForSeconds(1.5f);
            Squares(c, p);
            var right = LegendHeirloomLook.TierShown(true);
            var left = LegendHeirloomLook.TierShown(false);
            c.Put("heirloom_tier_right", right);
            c.Put("heirloom_tier_left", left);
            // The tier recorded as shown is the higher of the two hands.
            c.Put("heirloom_tier_shown", Mathf.Max(right, left));
            c.Put("key", entry != null ? entry.Value.ToString() : "none");
            // A creator name must use the "creator" key, carry no blessing and have no second
            // line.
            c.Expect(rule.Key == "creator" && !rule.Bless && rule.Second.Length == 0, "the creator name carries Gungnir's extras");
            // The name must be between 1 and 16 characters long.
            c.Expect(rule.Text.Length > 0 && rule.Text.Length <= 16, "the name is " + rule.Text.Length + " letters long");
            var tooltip = LegendPowers.Describe(it, legend, out _);
            c.Put("tooltip", PilotKit.Plain(tooltip));
            c.Expect(tooltip.IndexOf(rule.Text, StringComparison.Ordinal) >= 0, "the tooltip does not say the weapon writes " + rule.Text);
            // Without a bound key nothing can be written, so the check ends here.
            if (!c.Expect(entry != null && entry.Value.MainKey != KeyCode.None, "the creator name key is not bound"))
            {
                yield break;
            }

            // Saves the debug-time state so it can be restored after the shots. Showcase does not
            // do this.
            var wasDebug = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            var wasTime = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0f;
            if (EnvMan.instance != null)
            {
                EnvMan.instance.SetForceEnvironment("Clear");
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = Dusk;
            }
            yield return new WaitForSeconds(2f);

            var made = new GameObject[1];
            yield return Write(rule, entry, made);
            var name = made[0];
            c.Put("written", name != null);
            // The letter, distance, light and column checks, and the shots, run only when
            // something was written.
            if (c.Expect(name != null, "holding the creator name key wrote nothing"))
            {
                int parts = 0;
                var bad = new List<string>();
                Judge(name, ref parts, bad);
                c.Put("letter_parts", parts);
                c.Expect(parts > 0 && bad.Count == 0, "the name has no letters that draw " + string.Join(", ", bad.ToArray()));
                // The name must appear within 20 m of the player.
                c.Expect(Vector3.Distance(name.transform.position, p.transform.position) < 20f, "the name is written far from the player");
                var light = name.GetComponent<Light>();
                c.Put("light_intensity", light != null ? light.intensity : 0f);
                // The creator flag makes Clear judge the whole name and also limit the column
                // width.
                Clear(c, name, true);
                // A missing light passes this check. Only a light brighter than 2.5 fails it.
                c.Expect(light == null || light.intensity <= 2.5f, "the name shines brighter than Gungnir's");
                var effects = p.GetSEMan();
                // The blessing status is looked up by the stable hash of its name. Writing a
                // creator name must not add it.
                c.Expect(effects == null || !effects.HaveStatusEffect("MP_AllfathersWitness".GetStableHashCode()), "the creator name gave the Allfather's blessing");
                yield return NameShots(c, legend, p, name, "dusk");

                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTime = Night;
                }
                // Waits for the night light, then writes the name again and shoots it at night.
                yield return new WaitForSeconds(2.5f);
                yield return Write(rule, entry, made);
                c.Put("written_night", made[0] != null);
                if (c.Expect(made[0] != null, "the creator name did not write a second time at night"))
                {
                    yield return NameShots(c, legend, p, made[0], "night");
                }
            }
            yield return new WaitForSeconds(1f);
            // Restores the time-of-day state saved before the shots.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = wasDebug;
                EnvMan.instance.m_debugTime = wasTime;
            }
        }

        /// <summary>
        /// Runs Lazy first, so the art counters are read before this suite equips anything. Then it
        /// checks every legendary, the five fixed name-in-lights items and every legendary that
        /// writes its name in fire.
        /// </summary>
        static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "legendary looks wait for their first use", c => Lazy(c));
            yield return t.Run(S, "on dry land", c => PilotDev5.OnLand(c), 60f);
            var p = PilotKit.Me;
            p.SetGodMode(true);
            // The list is built once here and shared by the count check and every per-item run.
            var all = Everyone();
            yield return t.Run(S, "every legendary is listed", c =>
            {
                c.Put("count", all.Count);
                // Weapons are the legendaries that are neither Worn nor Gear. Everything else is
                // counted as worn, so the two counts always add up to the total.
                c.Put("weapons", all.Count(l => !l.Worn && !l.Gear));
                c.Put("worn", all.Count(l => l.Worn || l.Gear));
                c.Expect(all.Count >= 70, "only " + all.Count + " legendaries found");
            });
            foreach (var legend in all)
            {
                var one = legend;
                yield return t.Run(S, one.Prefab + " shows and fires", c => One(c, one), 90f);
            }
            yield return t.Run(S, "Tordafen's Ember and Rime write TORDAFEN", c => Lights(c, "MP_Legend_ZeroTwinAxes"), 40f);
            yield return t.Run(S, "Tordafen's Skoll and Hati Helm writes TORDAFEN", c => Lights(c, "MP_Legend_DalrotiaSkollHatiHelm"), 40f);
            yield return t.Run(S, "Lanteno's Sassbreaker writes LANTENO", c => Lights(c, "MP_Legend_MelbelioSassbreaker"), 40f);
            yield return t.Run(S, "Lanteno's Unicorn Helm writes LANTENO", c => Lights(c, "MP_Legend_MelbelioSparkleguardHelm"), 40f);
            yield return t.Run(S, "Gungnir writes ODIN THE RED", c => Lights(c, "MP_Legend_OdinsGungnir"), 40f);
            // Only legendaries that have a "fire_name" state get a fire check.
            foreach (var legend in all.Where(l => LegendLibrary.StateOf<FireName>(l, "fire_name") != null).ToList())
            {
                var one = legend;
                yield return t.Run(S, one.Prefab + " writes its name in fire", c => Fire(c, one), 40f);
            }
            Clean();
            p.SetGodMode(false);
        }

        /// <summary>
        /// Builds the path OutDir/../shots/legendfx1130/legendfx1130_&lt;name&gt;.png.
        /// CreateDirectory does nothing if the folder already exists.
        /// </summary>
        static string ShotFile(string name)
        {
            var dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "legendfx1130_" + name + ".png");
        }

        /// <summary>
        /// Takes a close shot only for prefabs in Pictured. The file is named without the
        /// MP_Legend_ prefix, so "MP_Legend_Stormwing" with the moment "parry" becomes
        /// "Stormwing_parry".
        /// </summary>
        static IEnumerator Picture(TestPilot.Check c, Legend legend, string moment)
        {
            if (!Pictured.Contains(legend.Prefab))
            {
                yield break;
            }
            var shot = ShotFile(legend.Prefab.Replace("MP_Legend_", "") + "_" + moment);
            yield return PilotSoak.Vista("legendfx1130_" + moment, Vector3.zero, 135f, 5f, 1.4f, c, PilotKit.Me.transform, 1.1f, shot, false, null);
            c.Put("shot_" + moment, shot);
        }

        /// <summary>
        /// Waits until the player is neither attacking nor dodging, for at most 6 s. A wait longer
        /// than 0.05 s is recorded.
        /// </summary>
        static IEnumerator Settle(TestPilot.Check c, Player p)
        {
            var from = Time.time;
            while (p != null && (p.InAttack() || p.InDodge()) && Time.time - from < 6f)
            {
                yield return null;
            }
            if (Time.time - from > 0.05f)
            {
                c.Put("waited_for_last_attack", (Time.time - from).ToString("0.00"));
            }
        }

        /// <summary>
        /// Records how many legendaries are still waiting for their looks and how many are dressed.
        /// When all were dressed at the start, a note says the lazy path was not exercised.
        /// </summary>
        static void Lazy(TestPilot.Check c)
        {
            c.Put("waiting", LegendArt.Count);
            c.Put("dressed", LegendArt.DressedCount);
            c.Put("at_once", LegendArt.AtOnce);
            if (LegendArt.AtOnce)
            {
                c.Note("every legendary was dressed at the start, so this run checks the looks without the lazy path");
            }
        }

        /// <summary>
        /// Keeps each legendary that has a prefab, does not end in "_Test", has not been seen
        /// before and is known to ObjectDB.
        /// </summary>
        static List<Legend> Everyone()
        {
            var found = new List<Legend>();
            var prefabs = new HashSet<string>(StringComparer.Ordinal);
            foreach (var legend in SupporterLegendaries.All.Concat(VaultGear.Legends()))
            {
                // The conditions short-circuit in order. A prefab is claimed in the set before the
                // ObjectDB lookup, so a later duplicate is dropped even if the first one failed
                // that lookup.
                if (legend != null
                    && !string.IsNullOrEmpty(legend.Prefab)
                    && !legend.Prefab.EndsWith("_Test", StringComparison.Ordinal)
                    && prefabs.Add(legend.Prefab)
                    && ObjectDB.instance != null
                    && ObjectDB.instance.GetItemPrefab(legend.Prefab) != null)
                {
                    found.Add(legend);
                }
            }
            return found;
        }

        /// <summary>
        /// Returns the shared dummy at full health. A new one is spawned through PilotLoot.Dummy
        /// when the old one is gone or dead. The result is null if spawning failed.
        /// </summary>
        static Character Troll()
        {
            if (_troll == null || _troll.IsDead())
            {
                _troll = PilotLoot.Dummy("Troll", 4f);
            }
            if (_troll != null)
            {
                _troll.SetHealth(_troll.GetMaxHealth());
            }
            return _troll;
        }

        /// <summary>
        /// Undoes everything the checks may leave behind: the held key, the block hold, the crouch
        /// toggle, equipment, the bag, lost health and the dummy.
        /// </summary>
        static void Clean()
        {
            Player p = PilotKit.Me;
            Shortcuts.TestHeld = KeyCode.None;
            PilotLegendControls.BlockHold = false;
            // m_crouchToggled is private, so it is cleared through reflection. Fire() sets it to
            // crouch the player.
            Traverse.Create(p).Field("m_crouchToggled").SetValue(false);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            if (_troll != null)
            {
                PilotKit.Remove(_troll.gameObject);
                _troll = null;
            }
        }

        /// <summary>
        /// Resets the player, then gives one copy of the prefab, marks it woke and fully grown, and
        /// equips it. It returns null after reporting any failure to give or equip.
        /// </summary>
        static ItemDrop.ItemData Arm(TestPilot.Check c, string prefab)
        {
            Player p = PilotKit.Me;
            Shortcuts.TestHeld = KeyCode.None;
            Traverse.Create(p).Field("m_crouchToggled").SetValue(false);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            var it = PilotKit.Give(prefab, 1, 1);
            if (!c.Expect(it != null, "could not give " + prefab))
            {
                return null;
            }
            if (it.m_customData == null)
            {
                it.m_customData = new Dictionary<string, string>();
            }
            it.m_customData["MP_legend_woke"] = "1";
            LegendGrowth.Set(it, 1f);
            var equipped = p.EquipItem(it, true);
            // When equipping fails, the swimming and attacking states are recorded to help explain
            // why.
            if (!equipped)
            {
                c.Put("swimming", p.IsSwimming());
                c.Put("in_attack", p.InAttack());
            }
            c.Expect(equipped, "could not equip " + prefab);
            return equipped ? it : null;
        }

        static IEnumerator One(TestPilot.Check c, Legend legend)
        {
            Player p = PilotKit.Me;
            // Records whether the legendary's look was still waiting before it was equipped. After
            // equipping, it must no longer be waiting.
            var waited = legend.Made != null && LegendArt.Waits(legend.Made);
            c.Put("waited", waited);
            yield return Settle(c, p);
            var it = Arm(c, legend.Prefab);
            if (it == null)
            {
                yield break;
            }
            // Gives the look four frames to attach to the body before anything is inspected.
            yield return PilotKit.Frames(4);
            var drop = it.m_dropPrefab;
            c.Expect(drop == null || !LegendArt.Waits(drop), legend.Prefab + " still waits for its looks after being equipped");

            // Judges every part shown in a hand or on the body. At least one renderer must draw,
            // and none may be broken.
            var shown = Shown(p, legend);
            c.Put("shown_parts", shown.Count);
            int good = 0;
            var bad = new List<string>();
            foreach (var part in shown)
            {
                Judge(part, ref good, bad);
            }
            c.Put("shown_renderers", good);
            c.Expect(shown.Count > 0, legend.Prefab + " shows nothing on the body or in the hand");
            c.Expect(good > 0, legend.Prefab + " has no renderer with a loaded mesh and material where it is worn or held");
            // Only the first eight broken parts are listed in the message.
            c.Expect(bad.Count == 0, legend.Prefab + " shows broken parts: " + string.Join(", ", bad.Take(8).ToArray()));

            // Only shaped weapons with their own model must show it in the hand. A galdr_hands
            // state without a skin is an expected exception and is recorded as a note.
            if (legend.Shaped && !string.IsNullOrEmpty(legend.Model) && !legend.Worn && !legend.Gear)
            {
                var hands = LegendLibrary.StateOf<GaldrHands>(legend, "galdr_hands");
                var own = OwnLook(shown, legend.Model);
                c.Put("own_look", own ?? "none");
                if (own == null && hands != null && string.IsNullOrEmpty(hands.Skin))
                {
                    c.Note(legend.Prefab + " wears the plain " + legend.Base + " on the hands by design (galdr_hands has no skin); " + legend.Model + " is its dropped model");
                }
                else
                {
                    c.Expect(own != null, legend.Prefab + " does not wear " + legend.Model + " or any of its own meshes where it is held, only " + legend.Base + "'s");
                }
            }

            // A projectile prefab may be kept inactive, so JudgeKept is used, which still judges
            // it.
            if (legend.Throw != null && legend.Throw.Made != null && !string.IsNullOrEmpty(legend.Model))
            {
                int thrown = 0;
                var thrownBad = new List<string>();
                JudgeKept(legend.Throw.Made, ref thrown, thrownBad);
                c.Put("throw_renderers", thrown);
                c.Expect(thrown > 0 && thrownBad.Count == 0, legend.Prefab + " throws a projectile with no look of its own " + string.Join(", ", thrownBad.ToArray()));
            }

            // Counts the non-empty lines in the tooltip's power text.
            c.Put("tooltip_power_lines", LegendLibrary.Describe(it, legend).Split('\n').Count(l => l.Length > 0));

            Character troll = Troll();
            var point = troll != null ? troll.GetCenterPoint() : p.transform.position + p.transform.forward * 3f + Vector3.up;
            if (troll != null)
            {
                p.SetLookDir((troll.GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
            }
            // Every renderer that exists now is ignored, so only effects made by the firings below
            // are judged.
            var before = Snapshot();
            var fresh = new Dictionary<int, string>();
            var weapon = !legend.Worn && !legend.Gear;
            // Weapons with a shield are tested by blocking through Guard. Other weapons attack the
            // dummy twice, using both attack calls, and their effects are gathered after each.
            // Worn pieces skip both.
            if (weapon && troll != null && legend.Shield != null)
            {
                yield return Guard(c, p, legend, troll, before, fresh);
                troll = Troll();
            }
            else if (weapon && troll != null)
            {
                p.StartAttack(troll, false);
                yield return Gather(before, fresh, 0.9f);
                p.StartAttack(troll, true);
                yield return Gather(before, fresh, 1.2f);
            }

            foreach (var trigger in Triggers)
            {
                if (trigger == "full_bar")
                {
                    LegendCharge.Fill(p, legend, 10000);
                    yield return null;
                }
                // Each trigger fires at the same aim point, and its effects are gathered for 0.25
                // s. The dummy is fetched again afterwards in case a kill replaced it.
                LegendCasts.Fire(p, it, legend, trigger, troll, point);
                yield return Gather(before, fresh, 0.25f);
                if (trigger == "hit" && legend.Shield == null)
                {
                    yield return Picture(c, legend, "powers");
                }
                troll = Troll();
            }

            // Weapons also hold the turn key for 1.8 s on a full bar, then release it, gathering
            // effects during both phases.
            if (weapon && LegendForms.TurnKey != null)
            {
                LegendCharge.Fill(p, legend, 10000);
                Shortcuts.TestHeld = LegendForms.TurnKey.Value.MainKey;
                yield return Gather(before, fresh, 1.8f);
                Shortcuts.TestHeld = KeyCode.None;
                yield return Gather(before, fresh, 1.2f);
            }

            // In fresh, null marks a renderer that draws and "" marks one that was off. Off
            // renderers count in neither the drawn total nor the problems.
            var drawn = fresh.Values.Count(why => why == null);
            var problems = fresh.Values.Where(why => !string.IsNullOrEmpty(why)).Distinct().ToList();
            c.Put("effect_renderers", drawn);
            c.Put("effect_problems", string.Join(", ", problems.Take(10).ToArray()));
            // Only weapons must show an effect. A worn piece that shows none just gets a note.
            if (weapon)
            {
                c.Expect(drawn > 0, legend.Prefab + " fired its powers and no effect showed");
            }
            else if (drawn == 0)
            {
                c.Note("no effect showed for this worn piece");
            }
            c.Expect(problems.Count == 0, legend.Prefab + " made effects that cannot draw: " + string.Join(", ", problems.Take(8).ToArray()));
            PilotKit.Heal(p);
            p.UnequipAllItems();
            yield return null;
        }

        /// <summary>
        /// Holds the block against six blunt hits, the last with a full bar.
        /// </summary>
        static IEnumerator Guard(TestPilot.Check c, Player p, Legend legend, Character troll, HashSet<int> before, Dictionary<int, string> fresh)
        {
            // Takes a baseline so that only the blocks let loose during these six hits are
            // reported.
            var loosed = LegendHold.LoosedCount;
            for (var i = 0; i < 6; i++)
            {
                if (troll == null || troll.IsDead())
                {
                    troll = Troll();
                }
                if (troll == null)
                {
                    break;
                }
                // Tops up stamina so a block is never lost to an empty stamina bar. The player
                // also turns to face the dummy for every hit.
                p.AddStamina(999f);
                p.SetLookDir((troll.GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
                // Only the last of the six rounds fills the bar, so the full-bar block is tested
                // once.
                if (i == 5)
                {
                    StormwingPowers.FillForTest(legend);
                    LegendCharge.Fill(p, legend, 10000);
                }
                PilotLegendControls.BlockHold = true;
                // Even rounds raise the block 0.08 s before the hit and odd rounds 0.5 s before,
                // so both a freshly raised block and a held one are hit. The first round's shot is
                // filed as the parry.
                yield return new WaitForSeconds(i % 2 == 0 ? 0.08f : 0.5f);
                // A small blunt hit from the dummy that can be blocked and dodged, aimed from the
                // dummy at the player's centre.
                var hit = new HitData();
                hit.m_damage.m_blunt = 5f;
                hit.m_blockable = true;
                hit.m_dodgeable = true;
                hit.m_hitType = HitData.HitType.EnemyHit;
                hit.m_point = p.GetCenterPoint();
                hit.m_dir = (p.GetCenterPoint() - troll.GetCenterPoint()).normalized;
                hit.SetAttacker(troll);
                p.Damage(hit);
                yield return Gather(before, fresh, 0.4f);
                if (i == 0)
                {
                    yield return Picture(c, legend, "parry");
                }
                // Lowers the block between rounds, so the next round raises it again.
                PilotLegendControls.BlockHold = false;
                yield return Gather(before, fresh, 0.3f);
            }
            // Makes sure the block is released even when the loop stopped early because there was
            // no dummy.
            PilotLegendControls.BlockHold = false;
            c.Put("blocks_loosed", LegendHold.LoosedCount - loosed);
            c.Put("bar_after_blocks", StormwingPowers.Held);
        }

        /// <summary>
        /// Checks one of the fixed name-in-lights items. It works like Write, but the object is
        /// looked up inline and the tooltip, key and letters are checked.
        /// </summary>
        static IEnumerator Lights(TestPilot.Check c, string prefab)
        {
            Player p = PilotKit.Me;
            yield return Settle(c, p);
            var it = Arm(c, prefab);
            if (it == null)
            {
                yield break;
            }
            Legend legend = SupporterLegendaries.Of(it);
            GungnirName rule = LegendLibrary.StateOf<GungnirName>(legend, "name_in_lights");
            if (!c.Expect(rule != null, prefab + " has no name in lights"))
            {
                yield break;
            }
            var entry = OdinsGungnirName.Entry(rule.Key);
            c.Put("text", rule.Text);
            c.Put("key", entry != null ? entry.Value.ToString() : "none");
            string tooltip = LegendLibrary.Describe(it, legend);
            c.Put("tooltip", PilotKit.Plain(tooltip));
            c.Put("how_to_use", PilotKit.Plain(LegendUse.Block(it, legend)));
            // Items that carry "allfather_gifts" skip the tooltip text check.
            if (!legend.Classes.ContainsKey("allfather_gifts"))
            {
                c.Expect(tooltip.IndexOf(rule.Text, StringComparison.Ordinal) >= 0, "the tooltip does not say the name in lights writes " + rule.Text);
            }
            if (!c.Expect(entry != null && entry.Value.MainKey != KeyCode.None, "the name key is not bound"))
            {
                yield break;
            }
            AccessTools.Field(typeof(OdinsGungnirName), "_ready").SetValue(null, 0f);
            Gone("MP_Gungnir_Name");
            yield return PilotKit.Frames(2);
            Shortcuts.TestHeld = entry.Value.MainKey;
            yield return new WaitForSeconds(rule.Hold + 0.4f);
            Shortcuts.TestHeld = KeyCode.None;
            yield return new WaitForSeconds(1.2f);

            GameObject name = GameObject.Find("MP_Gungnir_Name");
            c.Put("written", name != null);
            if (!c.Expect(name != null, "holding the name key wrote nothing"))
            {
                yield break;
            }
            int parts = 0;
            var bad = new List<string>();
            Judge(name, ref parts, bad);
            c.Put("letter_parts", parts);
            c.Expect(parts > 0 && bad.Count == 0, "the name has no letters that draw " + string.Join(", ", bad.ToArray()));
            c.Expect(Vector3.Distance(name.transform.position, p.transform.position) < 20f, "the name is written far from the player");
            // With the creator flag off, Clear measures only the name's line child when it exists.
            Clear(c, name, false);
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Checks a name written in fire. The player crouches and holds the form key, or Mouse2
        /// when no form key is bound. The written object must have drawing letters and at least one
        /// particle system.
        /// </summary>
        static IEnumerator Fire(TestPilot.Check c, Legend legend)
        {
            Player p = PilotKit.Me;
            yield return Settle(c, p);
            var it = Arm(c, legend.Prefab);
            if (it == null)
            {
                yield break;
            }
            FireName rule = LegendLibrary.StateOf<FireName>(legend, "fire_name");
            if (!c.Expect(rule != null, legend.Prefab + " has no name in fire"))
            {
                yield break;
            }
            c.Put("text", rule.Text);
            c.Put("ember", rule.Ember != null ? rule.Ember.name : "none");
            c.Expect(rule.Ember != null, "there is no fire to write the name in");
            string mark = LegendLibrary.Describe(it, legend);
            c.Expect(
                mark.IndexOf(rule.Text, StringComparison.Ordinal) >= 0,
                "the tooltip does not say the name in fire writes " + rule.Text
            );

            // Resets the sign cooldown and removes any earlier fire name, so the one found
            // afterwards is new.
            AccessTools.Field(typeof(AllarixHrodvitnir), "_signReady").SetValue(null, 0f);
            Gone("MP_Hrodvitnir_Name");
            Traverse.Create(p).Field("m_crouchToggled").SetValue(true);
            // Gives the crouch 0.6 s to take effect before the key is held. Whether the player is
            // crouching is recorded.
            yield return new WaitForSeconds(0.6f);
            c.Put("crouching", p.IsCrouching());
            Shortcuts.TestHeld = LegendForms.TurnKey != null ? LegendForms.TurnKey.Value.MainKey : KeyCode.Mouse2;
            yield return new WaitForSeconds(rule.Hold + 0.4f);
            Shortcuts.TestHeld = KeyCode.None;
            yield return new WaitForSeconds(0.8f);
            // Stands the player back up, so the crouch does not carry into later checks.
            Traverse.Create(p).Field("m_crouchToggled").SetValue(false);

            GameObject stays = GameObject.Find("MP_Hrodvitnir_Name");
            c.Put("written", stays != null);
            if (!c.Expect(stays != null, "crouching and holding the form key wrote nothing"))
            {
                yield break;
            }
            int parts = 0;
            var bad = new List<string>();
            Judge(stays, ref parts, bad);
            int embers = stays.GetComponentsInChildren<ParticleSystem>().Length;
            c.Put("letter_parts", parts);
            c.Put("ember_systems", embers);
            c.Expect(parts > 0 && bad.Count == 0, "the name has no letters that draw " + string.Join(", ", bad.ToArray()));
            c.Expect(embers > 0, "the name is not on fire");
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Destroys at most eight objects with this name. DestroyImmediate removes each one at
        /// once, so the next Find moves on to the next copy.
        /// </summary>
        static void Gone(string name)
        {
            for (var i = 0; i < 8; i++)
            {
                var left = GameObject.Find(name);
                if (left == null)
                {
                    return;
                }
                UnityEngine.Object.DestroyImmediate(left);
            }
        }

        /// <summary>
        /// Gathers what the VisEquipment shows in the right and left hands, on the helmet, and in
        /// the chest, leg and shoulder lists. Each object appears once.
        /// </summary>
        static List<GameObject> Shown(Player p, Legend legend)
        {
            var found = new List<GameObject>();
            var vis = p.GetVisEquipment();
            if (vis == null)
            {
                return found;
            }
            Add(found, RightShown != null ? RightShown(vis) : null);
            Add(found, LeftShown != null ? LeftShown(vis) : null);
            Add(found, HelmetShown != null ? HelmetShown(vis) : null);
            foreach (var field in new[] { ChestShown, LegsShown, CapeShown })
            {
                var list = field != null ? field(vis) : null;
                if (list != null)
                {
                    foreach (var one in list)
                    {
                        Add(found, one);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Skips null entries and objects already in the list.
        /// </summary>
        static void Add(List<GameObject> found, GameObject one)
        {
            if (one != null && !found.Contains(one))
            {
                found.Add(one);
            }
        }

        /// <summary>
        /// First looks for a transform named after the model. If there is none, it accepts any
        /// enabled renderer with a non-empty mesh named MP_LegendModel_…, described as the renderer
        /// name plus the mesh name. It returns null when neither is found.
        /// </summary>
        static string OwnLook(List<GameObject> shown, string model)
        {
            foreach (var part in shown)
            {
                if (Wears(part.transform, model))
                {
                    return model;
                }
            }
            foreach (var part in shown)
            {
                foreach (Renderer one in part.GetComponentsInChildren<Renderer>(false))
                {
                    var filter = one.GetComponent<MeshFilter>();
                    var skin = one as SkinnedMeshRenderer;
                    Mesh mesh = skin != null ? skin.sharedMesh : filter != null ? filter.sharedMesh : null;
                    if (one.enabled && mesh != null && mesh.vertexCount > 0 && mesh.name.StartsWith("MP_LegendModel_", StringComparison.Ordinal))
                    {
                        return one.gameObject.name + " " + mesh.name;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Searches inactive children too. A name matches exactly or with a "(" suffix, so "Foo"
        /// matches "Foo(Clone)".
        /// </summary>
        static bool Wears(Transform under, string model)
        {
            foreach (Transform one in under.GetComponentsInChildren<Transform>(true))
            {
                if (one.name == model || one.name.StartsWith(model + "(", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans the player's active particle renderers. Those with an MP_LanternRingPuff material
        /// are listed, and any such puff fails the check. Those with an MP_LegendMote material are
        /// counted, in total and per hand. IsChildOf also counts the hand itself.
        /// </summary>
        internal static void Squares(TestPilot.Check c, Player p)
        {
            var square = new List<string>();
            int motes = 0;
            int leftMotes = 0;
            int rightMotes = 0;
            var vis = p.GetVisEquipment();
            Transform leftHand = vis != null ? vis.m_leftHand : null;
            Transform rightHand = vis != null ? vis.m_rightHand : null;
            foreach (ParticleSystemRenderer puff in p.GetComponentsInChildren<ParticleSystemRenderer>(false))
            {
                Material mat = puff != null ? puff.sharedMaterial : null;
                if (mat == null)
                {
                    continue;
                }
                bool inLeft = leftHand != null && puff.transform.IsChildOf(leftHand);
                bool inRight = rightHand != null && puff.transform.IsChildOf(rightHand);
                if (mat.name.StartsWith("MP_LanternRingPuff", StringComparison.Ordinal))
                {
                    square.Add((inLeft ? "left hand " : inRight ? "right hand " : "") + puff.transform.parent?.name + "/" + puff.name);
                }
                else if (mat.name.StartsWith("MP_LegendMote", StringComparison.Ordinal))
                {
                    motes++;
                    leftMotes += inLeft ? 1 : 0;
                    rightMotes += inRight ? 1 : 0;
                }
            }
            c.Put("soft_motes_left_hand", leftMotes);
            c.Put("soft_motes_right_hand", rightMotes);
            c.Put("soft_motes_on_player", motes);
            c.Put("square_puffs_on_player", string.Join(", ", square.ToArray()));
            c.Expect(square.Count == 0, "the player wears square puffs: " + string.Join(", ", square.ToArray()));
        }

        /// <summary>
        /// Compares the top of the column with the lowest letter, and fails when the column reaches
        /// into the letters. For example, a top of 3.10 and a lowest letter at 3.25 pass. Creator
        /// columns must also be at most 0.26 m wide.
        /// </summary>
        internal static void Clear(TestPilot.Check c, GameObject name, bool creator)
        {
            var column = GameObject.Find("MP_Gungnir_Column");
            if (!c.Expect(column != null, "the name has no column"))
            {
                return;
            }
            var body = column.GetComponent<Renderer>();
            // Without a renderer, the top is estimated as the column's position plus its y scale.
            var top = body != null ? body.bounds.max.y : column.transform.position.y + column.transform.localScale.y;
            var lowest = float.MaxValue;
            var line = name.transform.Find("MP_Gungnir_Line");
            foreach (Renderer one in (!creator && line != null ? line.gameObject : name).GetComponentsInChildren<Renderer>(false))
            {
                lowest = Mathf.Min(lowest, one.bounds.min.y);
            }
            c.Put("column_top", top.ToString("0.00"));
            c.Put("letters_lowest", lowest.ToString("0.00"));
            c.Put("column_wide", column.transform.localScale.x.ToString("0.00"));
            c.Expect(lowest > top, "the column reaches into the letters, top " + top.ToString("0.00") + " lowest letter " + lowest.ToString("0.00"));
            if (creator)
            {
                c.Expect(column.transform.localScale.x <= 0.26f, "the creator column is " + column.transform.localScale.x.ToString("0.00") + " m wide");
            }
        }

        /// <summary>
        /// Judges only the active renderers under root and adds their results to the good count and
        /// the bad list.
        /// </summary>
        static void Judge(GameObject root, ref int good, List<string> bad)
        {
            foreach (Renderer one in root.GetComponentsInChildren<Renderer>(false))
            {
                Count(Wrong(one), ref good, bad);
            }
        }

        /// <summary>
        /// Judges every renderer that is not switched off by one of its own
        /// parents below <paramref name="root"/>, even while the root itself is inactive.
        /// </summary>
        static void JudgeKept(GameObject root, ref int good, List<string> bad)
        {
            foreach (Renderer one in root.GetComponentsInChildren<Renderer>(true))
            {
                // Walks from the renderer up to root, but not including root. Any inactive object
                // on that path excludes the renderer, while root's own active state is ignored.
                bool kept = false;
                Transform in_anyway = one.transform;
                while (in_anyway != null && in_anyway != root.transform)
                {
                    kept |= !in_anyway.gameObject.activeSelf;
                    in_anyway = in_anyway.parent;
                }
                if (!kept)
                {
                    // Passing kept skips the activeInHierarchy test in Wrong, which an inactive
                    // root would otherwise fail.
                    Count(Wrong(one, true), ref good, bad);
                }
            }
        }

        /// <summary>
        /// A null result counts as good, a non-empty text goes to the bad list, and "" is ignored.
        /// </summary>
        static void Count(string why, ref int good, List<string> bad)
        {
            if (why == null)
            {
                good++;
            }
            else if (why.Length > 0)
            {
                bad.Add(why);
            }
        }

        /// <summary>
        /// A material that is still referenced but was destroyed.
        /// </summary>
        static bool Lost(Material one)
        {
            // The cast to object skips Unity's overloaded equality. The result is a live reference
            // to a material that Unity reports as destroyed.
            return (object)one != null && one == null;
        }

        /// <summary>
        /// A null material is not judged here and gives null. A material whose shader is missing,
        /// unsupported or Unity's error shader is reported as broken.
        /// </summary>
        static string Broken(Material one, string who)
        {
            if (one != null)
            {
                if (one.shader == null || !one.shader.isSupported || one.shader.name == "Hidden/InternalErrorShader")
                {
                    return who + " draws with a broken shader";
                }
            }
            return null;
        }

        /// <summary>
        /// A puff is fine if what it draws has a material; a puff that draws
        /// nothing of its own is only excused when the game ships it that way.
        /// </summary>
        static string Puff(ParticleSystemRenderer puff, string who, Material[] mats)
        {
            Material first = mats != null && mats.Length > 0 ? mats[0] : null;
            Material trail = puff.trailMaterial;
            ParticleSystem simulator = puff.GetComponent<ParticleSystem>();
            // same means the trails module is on. free means particles are drawn at all, that is,
            // the render mode is not None.
            bool same = simulator != null && simulator.trails.enabled;
            bool free = puff.renderMode != ParticleSystemRenderMode.None;

            // Broken shaders are checked first. The trail material is only judged when trails are
            // on.
            string state = Broken(first, who) ?? (same ? Broken(trail, who) : null);
            if (state != null)
            {
                return state;
            }

            bool particle_rot = free && first != null;
            bool trail_rot = same && trail != null;
            // Mesh particles that draw with a material still need a mesh.
            if (particle_rot && puff.renderMode == ParticleSystemRenderMode.Mesh && puff.mesh == null)
            {
                return who + " flies particles with no mesh";
            }

            // Fine when the particles draw with a material and any enabled trail has one too, or
            // when only the trail draws with a material. What is left is particles without a
            // material, or enabled trails without a trail material.
            if (particle_rot && (!same || trail_rot) || !particle_rot && trail_rot)
            {
                return null;
            }

            // A copy of a shipped effect is excused. If its particles have no material, it returns
            // "" so it is not judged. If only its trail material is missing, it counts as drawing.
            if (AsShipped(puff))
            {
                if (!particle_rot)
                {
                    return "";
                }
                return null;
            }
            if (!particle_rot)
            {
                return who + " has no material";
            }
            return who + " draws its trail with no material";
        }

        /// <summary>
        /// Whether the renderer copies one of the shipped game's own prefabs
        /// and carries a material wherever that prefab does.
        /// </summary>
        static bool AsShipped(Renderer one)
        {
            // Climbs from the renderer toward the root until a name resolves to a game prefab,
            // collecting the names passed on the way. For example, "spark" under "core" under
            // "Blast(Clone)" gives the path "core/spark" inside the Blast prefab.
            var down = new List<string>();
            Transform at = one.transform;
            GameObject source = Source(at.name);
            while (source == null && at.parent != null)
            {
                down.Insert(0, at.name);
                at = at.parent;
                source = Source(at.name);
            }
            if (source == null)
            {
                return false;
            }
            // An empty path means the matching prefab is the renderer's own object.
            Transform part = down.Count == 0 ? source.transform : source.transform.Find(string.Join("/", down.ToArray()));
            Renderer copy = part != null ? part.GetComponent<Renderer>() : null;
            if (copy == null)
            {
                return false;
            }
            var mine = one.sharedMaterials ?? new Material[0];
            var theirs = copy.sharedMaterials ?? new Material[0];
            // Every slot where the shipped renderer has a material must have one here too. Extra
            // slots on this side are not checked.
            for (var i = 0; i < theirs.Length; i++)
            {
                if (theirs[i] != null && (i >= mine.Length || mine[i] == null))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The game's own prefab a clone was made from, found by the clone's name.
        /// </summary>
        static GameObject Source(string top)
        {
            // Strips "(Clone)". For "_Fx_" names, it keeps the text after the marker and drops the
            // last underscore part, so "MP_Fx_Blast_3" becomes "Blast".
            string id = top.Replace("(Clone)", "").Trim();
            int at = id.IndexOf("_Fx_", StringComparison.Ordinal);
            if (at >= 0)
            {
                id = id.Substring(at + 4);
                int age = id.LastIndexOf('_');
                if (age > 0)
                {
                    id = id.Substring(0, age);
                }
            }
            // Names that still start with MP_ belong to this content rather than to the game, so
            // no source is returned.
            if (id.StartsWith("MP_", StringComparison.Ordinal) || ZNetScene.instance == null)
            {
                return null;
            }
            // Looks in the ZNetScene first and falls back to Jotunn's prefab cache.
            GameObject one = ZNetScene.instance.GetPrefab(id);
            if (one == null)
            {
                one = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(id);
            }
            // Keeps only objects that are not in a loaded scene, which means prefab assets rather
            // than live instances.
            return one != null && !one.scene.IsValid() ? one : null;
        }

        /// <summary>
        /// What is wrong with one renderer, <c>null</c> for one that draws,
        /// or <c>""</c> for one that is off and so not judged.
        /// </summary>
        static string Wrong(Renderer one, bool kept = false)
        {
            // Null, disabled and inactive renderers give "", so callers skip them. With kept set,
            // the inactive test is left out.
            if (one == null || !one.enabled || (!kept && !one.gameObject.activeInHierarchy))
            {
                return "";
            }
            string who = one.gameObject.name;
            Material[] mats = one.sharedMaterials;
            // A destroyed material is reported before anything else, because reading its shader
            // would fail.
            if (mats != null && mats.Any(Lost))
            {
                return who + " lost its material after it was made";
            }

            // Particle renderers are judged by Puff. Puff allows missing materials in some cases
            // where other renderers would fail.
            if (one is ParticleSystemRenderer puff)
            {
                return Puff(puff, who, mats);
            }

            // Every other renderer needs at least one material, and none of them may be null.
            if (mats == null || mats.Length == 0 || mats.Any(m => m == null))
            {
                return who + " has no material";
            }
            foreach (Material m in mats)
            {
                if (m.shader == null || !m.shader.isSupported || m.shader.name == "Hidden/InternalErrorShader")
                {
                    return who + " draws with a broken shader";
                }
            }

            // Mesh renderers need a non-empty mesh in their filter. A TextMesh is excused because
            // it builds its own mesh.
            if (one is MeshRenderer)
            {
                MeshFilter filter = one.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null || filter.sharedMesh.vertexCount == 0)
                {
                    // A text mesh builds its own mesh.
                    if (one.GetComponent<TextMesh>() != null)
                    {
                        return null;
                    }
                    return who + " has no mesh";
                }
            }
            else if (one is SkinnedMeshRenderer skin)
            {
                if (skin.sharedMesh == null || skin.sharedMesh.vertexCount == 0)
                {
                    return who + " has no skinned mesh";
                }
            }
            return null;
        }

        /// <summary>
        /// Collects the instance IDs of all renderers found at this moment. FindObjectsOfType
        /// returns only active objects.
        /// </summary>
        static HashSet<int> Snapshot()
        {
            HashSet<int> at = new HashSet<int>();
            foreach (Renderer one in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                at.Add(one.GetInstanceID());
            }
            return at;
        }

        /// <summary>
        /// Judges whatever was made after <paramref name="before"/>, while the
        /// effects are still on screen.
        /// </summary>
        static IEnumerator Gather(HashSet<int> before, Dictionary<int, string> fresh, float seconds)
        {
            // Scans at least once, even for zero seconds, then every 0.1 s until the time runs
            // out. Each new renderer is judged only the first time it is seen.
            float until = Time.time + seconds;
            while (true)
            {
                Vector3 near = PilotKit.Me.transform.position;
                foreach (Renderer one in UnityEngine.Object.FindObjectsOfType<Renderer>())
                {
                    int id = one.GetInstanceID();
                    if (before.Contains(id) || fresh.ContainsKey(id))
                    {
                        continue;
                    }
                    // Skips renderers under any Character, such as the player or the dummy, and
                    // renderers more than 60 m away, since 3600 is 60 squared.
                    if (one.GetComponentInParent<Character>() != null || (one.transform.position - near).sqrMagnitude > 3600f)
                    {
                        continue;
                    }
                    fresh[id] = Wrong(one);
                }
                if (Time.time >= until)
                {
                    break;
                }
                yield return new WaitForSeconds(0.1f);
            }
        }
    }
}
