/*
 * Puts legendary weapons through their powers in the running game and records what each one does.
 * Suite saves three config values, attaches a log listener and runs the Talon storm check. It then
 * runs Kit once for each row of Kits and Payoffs, and restores the config in its finally block.
 * Kit equips the weapon and checks each named rule's tooltip and startup line. It strikes a Troll
 * with real attacks, then drives each rule directly while Watch and Meter run beside it, sharing a
 * Peak so the wait ends once the snapshot is taken. Counters are sampled before and after each
 * step, so every result is a difference, not a running total.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotLegendPower1119
    {
        /// <summary>
        /// The suite's key in TestPilot.Suites, also the group name for every t.Run and the prefix
        /// of the log lines.
        /// </summary>
        private const string S = "legendpower1119";
        /// <summary>
        /// Config section holding both legendary-effect settings this suite changes and restores.
        /// </summary>
        private const string Section = "6 - World";
        /// <summary>
        /// Prefab name handed to the spawner in Fresh, the only kind of target this suite fights.
        /// </summary>
        private const string Foe = "Troll";

        /// <summary>
        /// Stores the suite under its key, replacing any suite already there; running it is left to
        /// TestPilot.
        /// </summary>
        internal static void Register() { TestPilot.Suites[S] = Suite; }

        /// <summary>
        /// Runs the storm check, then one test per kit row. Config is read before it is overwritten
        /// so the finally block can put it back; a null read falls back to Full, Server and false.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            PilotDev5.Day();
            // Read now, before the overrides below, so the finally block restores the player's own
            // values.
            object level = PilotKit.CfgGet(Section, "Legendary effects");
            object mine = PilotKit.CfgGet(Section, "My legendary effects");
            object detail = PilotKit.CfgGet("1 - Quality of Life", "Detailed log");
            // Wanted picks the level from the environment, defaulting to Full.
            PilotKit.Cfg(Section, "Legendary effects", Wanted());
            PilotKit.Cfg(Section, "My legendary effects", "Server");
            PilotKit.Cfg("1 - Quality of Life", "Detailed log", true);

            // Attached before any test runs, so only startup lines logged from here on can be
            // found by Kit; earlier ones show up as the written-before-the-suite-listened note.
            Ears ears = new Ears();
            BepInEx.Logging.Logger.Listeners.Add(ears);
            try
            {
                yield return t.Run(S, "the Talon storm is lighter at Light than at Full", c => Storm(c), 120f);

                foreach (string[] k in Kits)
                {
                    // Column 0 is the prefab, and the columns after it are the rule keys Kit looks
                    // up.
                    string[] kit = k;
                    // true lets Kit go on to the special once the rules are done.
                    yield return t.Run(S, kit[0] + " fires its new power", c => Kit(c, kit, ears, true), 200f);
                }
                foreach (string[] k in Payoffs)
                {
                    string[] kit = k;
                    // false makes Kit stop after the rules, with the special recorded as left out.
                    yield return t.Run(S, kit[0] + " fires its payoff", c => Kit(c, kit, ears, false), 200f);
                }
            }
            finally
            {
                // The finally block of an iterator also runs when the enumerator is disposed
                // early, so the listener and config are put back even if a test is cut short.
                BepInEx.Logging.Logger.Listeners.Remove(ears);
                PilotKit.ClearBag();
                PilotKit.Cfg(Section, "Legendary effects", level ?? "Full");
                PilotKit.Cfg(Section, "My legendary effects", mine ?? "Server");
                PilotKit.Cfg("1 - Quality of Life", "Detailed log", detail ?? false);
            }
        }

        /// <summary>
        /// Zero for a missing or dead character, so a before-minus-after damage count treats a kill
        /// as all the health it had left and never throws on a null foe.
        /// </summary>
        private static float Life(Character who) { return who == null || who.IsDead() ? 0f : who.GetHealth(); }

        // The Talon's storm, called once at Light and once at Full, has to be smaller at Light.
        private static IEnumerator Storm(TestPilot.Check c)
        {
            // God mode keeps the player alive through the storm; every early exit below turns it
            // off again.
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            if (!c.Expect(p != null, "no player")) { yield break; }
            p.SetGodMode(true);
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 40f, p);
            ItemDrop.ItemData it = PilotKit.Give("MP_Legend_DramevelTalon", 1, 1);
            if (!c.Expect(it != null, "could not give the Talon")) { p.SetGodMode(false); yield break; }
            // Growth 1 is full growth, so the storm is not held back by an immature weapon.
            LegendGrowth.Set(it, 1f);
            p.EquipItem(it);
            Legend legend = SupporterLegendaries.Of(it);
            // CallTheStorm needs the legend's Rain, so without it there is nothing to measure.
            if (!c.Expect(legend != null && legend.Rain != null, "the Talon has no rain")) { p.SetGodMode(false); yield break; }
            PilotKit.Aim(Vector3.forward);
            yield return new WaitForSeconds(1f);

            // Index 0 is Light and index 1 is Full, matching levels below.
            int[] planned = new int[2];
            int[] fell = new int[2];
            string[] levels = { "Light", "Full" };
            for (int i = 0; i < levels.Length; i++)
            {
                PilotKit.Cfg(Section, "Legendary effects", levels[i]);
                // The pause lets the new setting reach LegendFx.Level, which the next two lines
                // record and check.
                yield return new WaitForSeconds(0.5f);
                c.Put("level_" + levels[i], LegendFx.Level.ToString());
                c.Expect(LegendFx.Level.ToString() == levels[i], "Legendary effects did not turn " + levels[i] + ", it is " + LegendFx.Level.ToString());

                // Fallen is a running counter, so it is sampled before the call and subtracted
                // after, keeping earlier storms out of the count.
                int before = LegendRainfall.Fallen;
                bool called = LegendPowers.CallTheStorm(p, legend);
                c.Expect(called, "the storm was not called at " + levels[i]);
                // Planned is read straight after the call, before anything else can start a storm
                // and change it.
                planned[i] = LegendRainfall.Planned;
                yield return new WaitForSeconds(0.5f);
                yield return Snap("lp1119_talon_storm_" + levels[i] + "_peak", c, p);
                // The wait grows with the planned count, 0.16 s per shaft plus 1.2 s: 20 planned
                // waits 4.4 s.
                yield return new WaitForSeconds(planned[i] * 0.16f + 1.2f);
                fell[i] = LegendRainfall.Fallen - before;
                c.Put("planned_" + levels[i], planned[i]);
                c.Put("fell_" + levels[i], fell[i]);
                Plugin.Log.LogInfo("[MPTEST] legendpower1119 Talon storm at " + levels[i] + ": " + planned[i] + " planned, " + fell[i] + " fell.");
            }
            // Returns to the level the run asked for before the checks, so an early failure does
            // not leave the game at Full.
            PilotKit.Cfg(Section, "Legendary effects", Wanted());

            c.Expect(fell[0] > 0 && fell[1] > 0, "a storm let no shafts fall");
            // Light must plan under three quarters of Full: with 40 planned at Full, Light passes
            // only with 29 or fewer, since 30 is not below 30.
            c.Expect(planned[0] < planned[1] * 0.75f, "the storm at Light is not clearly smaller: " + planned[0] + " against " + planned[1]);
            c.Expect(fell[0] < fell[1], "fewer shafts did not fall at Light: " + fell[0] + " against " + fell[1]);

            p.UnequipItem(it);
            PilotKit.ClearBag();
            p.SetGodMode(false);
        }

        /// <summary>
        /// A view built around the player's own transform, used when there is no live foe to frame.
        /// </summary>
        private static IEnumerator Snap(string name, TestPilot.Check c, Player p)
        {
            yield return PilotSoak.Vista(name, Vector3.zero, 145f, 11f, 5f, c, p.transform, 1.2f);
        }

        /// <summary>
        /// Frames player and foe from the side, centred midway between them and 1.3 up, at 90
        /// degrees to the player's facing. The view flips to the far side only when the near side
        /// is blocked and the far side is clear. A dead or missing foe falls back to the player
        /// view.
        /// </summary>
        private static IEnumerator Snap(string name, TestPilot.Check c, Player p, Character foe)
        {
            if (foe == null || foe.IsDead()) { yield return Snap(name, c, p); yield break; }
            Vector3 mid = (p.transform.position + foe.transform.position) * 0.5f + Vector3.up * 1.3f;
            float yaw = p.transform.eulerAngles.y + 90f;
            if (Blocked(mid, yaw) && !Blocked(mid, yaw + 180f)) { yaw += 180f; }
            yield return PilotSoak.Vista(name, mid, yaw, 13f, 4.5f, c, null, 1.25f);
        }

        // Whether world stands between the viewpoint and that spot, ridge or cliff or trunk.
        private static bool Blocked(Vector3 mid, float yaw)
        {
            // The eye uses the same 13 distance and 4.5 height handed to Vista above, so the test
            // matches the view that is actually taken.
            Vector3 eye = mid + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 13f + Vector3.up * 4.5f;
            // Triggers are ignored, so only solid geometry on the Solid layers counts as blocking.
            return Physics.Linecast(mid, eye, Solid, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Layers treated as blocking the camera in Blocked.
        /// </summary>
        private static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock");

        // The level to test with: the one asked for, or Full.
        private static string Wanted()
        {
            // An unset variable becomes an empty string, which matches no level and ends at Full.
            string asked = Environment.GetEnvironmentVariable("MP_FXLEVEL") ?? "";
            foreach (string have in LegendFx.Levels)
            {
                // Trimmed and case-insensitive, but the spelling returned is the one from
                // LegendFx.Levels: " light " gives that list's own form of Light.
                if (string.Equals(asked.Trim(), have, StringComparison.OrdinalIgnoreCase)) { return have; }
            }
            return "Full";
        }

        /// <summary>
        /// Kits that also get the special checked; a row may name more than one rule key.
        /// </summary>
        private static readonly string[][] Kits = new string[][]
        {
            new[] { "MP_Legend_QuarizaMain", "garmsgin" },
            new[] { "MP_Legend_QuarizaSecond", "helsjon", "manaandi" },
            new[] { "MP_Legend_Naegling", "jardarhnefi" },
            new[] { "MP_Legend_Ridill", "fafnisfall" },
            new[] { "MP_Legend_Biflindi", "eldbrot" },
            new[] { "MP_Legend_WeltetiaWayfinder", "leiftrskref" },
            new[] { "MP_Legend_NorsarasFang", "thrumuskjalfti" },
            new[] { "MP_Legend_Angurvadall", "glodarauga" },
        };

        /// <summary>
        /// Kits checked only up to their rules, run with special false.
        /// </summary>
        private static readonly string[][] Payoffs = new string[][]
        {
            new[] { "MP_Legend_Tyrfing", "feigdareldr" },
            new[] { "MP_Legend_Laevateinn", "laevahringr" },
            new[] { "MP_Legend_Vegtamr", "helvegr" },
            new[] { "MP_Legend_Skofnung", "kappasokn" },
            new[] { "MP_Legend_Hnikarr", "hnikarsskur" },
            new[] { "MP_Legend_Mistilteinn", "mistildrifa" },
            new[] { "MP_Legend_Draugadrottinn", "draugagnyr" },
            new[] { "MP_Legend_Dainsleif", "benbrestr" },
            new[] { "MP_Legend_DraririoValgaldr", "blodregn" },
            new[] { "MP_Legend_Stormgrinder", "hamarsgja" },
            new[] { "MP_Legend_OdinsSwiftBlades", "tvisvipr" },
            new[] { "MP_Legend_Gelgja", "fjotrahrid" },
            new[] { "MP_Legend_Naudfjotrar", "naudbond" },
            new[] { "MP_Legend_Thrudhendr", "reidarthruma" },
            new[] { "MP_Legend_Hornbearer", "hornblastr" },
            new[] { "MP_Legend_Telroria", "laudrbylgja" },
            new[] { "MP_Legend_JacksReckoning", "logahauss" },
        };

        // How long after it fires each kind of power is at its peak.
        private static float PeakAfter(EchoRule rule)
        {
            // Seconds Watch waits after a rule fires before it snaps; any kind not listed gets 0.2
            // s.
            switch (rule.Kind)
            {
                case "cone": return 0.4f;
                case "fan": return 0.25f;
                case "lob": return 0.5f;
                case "leap": return 0.15f;
                case "ring": return 0.25f;
                case "fissure": return 0.5f;
                case "chain": return 0.35f;
                case "sky": return 0.8f;
                default: return 0.2f;
            }
        }

        /// <summary>
        /// Kinds that Kit judges by shots thrown; every other kind is judged by hits in its area.
        /// </summary>
        private static bool Throws(EchoRule rule)
        {
            return rule.Kind == "fan" || rule.Kind == "lob" || rule.Kind == "ring" || rule.Kind == "sky";
        }

        // Gives the rule the trigger it waits for.
        private static IEnumerator Drive(TestPilot.Check c, Player p, ItemDrop.ItemData it, Legend legend, EchoRule rule, Character foe, string tail)
        {
            // Counted triggers are fed Every times, 0.4 s apart: Every 3 takes 1.2 s, and Every 0
            // feeds nothing. Any other trigger is fired once through Fire, and its result is
            // recorded.
            if (rule.Trigger == "nth_hit")
            {
                for (int i = 0; i < rule.Every; i++)
                {
                    LegendEcho.Landed(p, it, legend, foe);
                    yield return new WaitForSeconds(0.4f);
                }
            }
            else if (rule.Trigger == "nth_block")
            {
                for (int i = 0; i < rule.Every; i++)
                {
                    LegendEcho.Blocked(p, it, legend, foe);
                    yield return new WaitForSeconds(0.4f);
                }
            }
            else if (rule.Trigger == "stack")
            {
                for (int i = 0; i < rule.Every; i++)
                {
                    LegendEcho.Stacked(p, it, legend, foe, 1f);
                    yield return new WaitForSeconds(0.4f);
                }
                // Recorded so the log shows how many stacks were fed.
                c.Put(rule.Key + tail + "_stacked", rule.Every);
            }
            else
            {
                c.Put(rule.Key + tail + "_forced", LegendEcho.Fire(p, it, legend, rule.Trigger, foe, 1f));
            }
        }

        // Waits for the rule to go off, then snaps its peak.
        private static IEnumerator Watch(TestPilot.Check c, Player p, string prefab, EchoRule rule, int fired, Peak peak, Character foe, string tail)
        {
            // fired is the count the caller took before driving, so any rise means this drive set
            // it off; it gives up after 8 s.
            float until = Time.time + 8f;
            while (rule.Fired <= fired && Time.time < until) { yield return null; }
            // A player lost during the wait gets no snapshot.
            if (rule.Fired > fired && p != null)
            {
                float after = PeakAfter(rule);
                yield return new WaitForSeconds(after);
                c.Put(rule.Key + tail + "_peak", after.ToString("0.00", CultureInfo.InvariantCulture) + " s after it fired at " + LegendFx.Level.ToString());
                yield return Snap("lp1119_" + prefab + "_" + rule.Key + tail + "_peak", c, p, foe);
            }
            // Set whether or not the rule fired, so the caller's wait loop ends as soon as Watch
            // is done or gives up.
            peak.Over = true;
        }

        // A foe that is still standing and somewhere in reach, a fresh one if not.
        private static Character Fresh(Character foe, Player p)
        {
            // Keeps a foe above 35% health and only turns the player to face it.
            if (foe != null && !foe.IsDead() && foe.GetHealthPercentage() > 0.35f)
            {
                PilotDev5.Face(p, foe.transform.position);
                return foe;
            }
            // A weakened or dead foe is removed before the spawn, so only one target stands at a
            // time.
            if (foe != null) { PilotKit.Remove(foe.gameObject); }
            // The spawn can come back null; callers check the foe before striking.
            Character fresh = PilotDev5.Foe(Foe, 5f, 0f);
            if (fresh != null) { PilotDev5.Face(p, fresh.transform.position); }
            return fresh;
        }

        // The frame time over a stretch of play.
        internal static IEnumerator Meter(TestPilot.Check c, string key, float span)
        {
            // Frame times in milliseconds over span seconds of real time.
            float sum = 0f;
            float worst = 0f;
            int frames = 0;
            string level = LegendFx.Level.ToString();
            // The step uses unscaled time, so the span does not change with the game's time scale.
            for (float t = 0f; t < span; t += Time.unscaledDeltaTime)
            {
                yield return null;
                float ms = Time.unscaledDeltaTime * 1000f;
                sum += ms;
                worst = Mathf.Max(worst, ms);
                frames++;
            }
            // An average of 0 means no frame was counted; at about 60 fps a 3 s span gives roughly
            // 180 frames.
            c.Put("frames_" + key, (frames > 0 ? sum / frames : 0f).ToString("0.0", CultureInfo.InvariantCulture) + " ms avg, "
                + worst.ToString("0.0", CultureInfo.InvariantCulture) + " ms worst, " + frames + " frames at " + level);
        }

        // The same rule once more with the legendary effects set to Tame, timed over the same stretch of play.
        private static IEnumerator Tame(TestPilot.Check c, Player p, ItemDrop.ItemData it, Legend legend, EchoRule rule, string prefab, Character foe)
        {
            // With no foe the Tame pass is skipped and the level is left where it is.
            if (foe == null) { yield break; }
            PilotKit.Cfg(Section, "Legendary effects", "Tame");
            yield return new WaitForSeconds(0.6f);
            PilotKit.Aim(foe.transform.position - p.transform.position);
            yield return null;
            p.AddStamina(999f);
            // Clears ReadyAt and Counted just as Kit does before each drive, so the earlier Full
            // pass does not hold the rule back.
            rule.ReadyAt = 0f;
            rule.Counted = 0;
            int fired = rule.Fired;
            Peak peak = new Peak();
            if (TestPilot.Instance != null)
            {
                TestPilot.Instance.StartCoroutine(Watch(c, p, prefab, rule, fired, peak, foe, "_tame"));
                TestPilot.Instance.StartCoroutine(Meter(c, rule.Key + "_tame", 3f));
            }
            else { peak.Over = true; }
            yield return Drive(c, p, it, legend, rule, foe, "_tame");
            // Delay plus 3.5 s for a leap, or 2.5 s for anything else; after that, up to 6 s more
            // until Watch sets Over.
            yield return new WaitForSeconds(rule.Delay + (rule.Kind == "leap" ? 3.5f : 2.5f));
            for (float w = 0f; w < 6f && !peak.Over; w += Time.unscaledDeltaTime) { yield return null; }
            // Only the firings during this Tame pass, measured from the count taken above.
            c.Put(rule.Key + "_tame_fired", rule.Fired - fired);
            // Back to Full for the next power.
            PilotKit.Cfg(Section, "Legendary effects", "Full");
            yield return new WaitForSeconds(0.4f);
        }

        private static IEnumerator Kit(TestPilot.Check c, string[] kit, Ears ears, bool special)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            if (!c.Expect(p != null, "no player")) { yield break; }
            string prefab = kit[0];
            // God mode keeps the player standing through every power and the special; each exit
            // below turns it off again.
            p.SetGodMode(true);
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 40f, p);
            ItemDrop.ItemData it = PilotKit.Give(prefab, 1, 1);
            if (!c.Expect(it != null, "could not give " + prefab)) { p.SetGodMode(false); yield break; }
            LegendGrowth.Set(it, 1.0f);
            // A failed equip is only recorded; the test goes on to look up the legend anyway.
            c.Expect(p.EquipItem(it), "could not equip " + prefab);
            Legend legend = SupporterLegendaries.Of(it);
            if (!c.Expect(legend != null, prefab + " is not a legend")) { p.SetGodMode(false); yield break; }
            c.Put("legend", legend.Id);
            c.Put("growth", PilotKit.F(LegendGrowth.Grown(it)));
            c.Put("level", LegendFx.Level.ToString());
            c.Put("classes", string.Join(",", legend.Classes.Keys.ToArray()));

            // Every new line on the tooltip, and each has to be on it, because a power that waits
            // somewhere hidden is one the player can never learn.
            string tip = PilotKit.Plain(PilotKit.Tooltip(it));
            // Keys the legend does not carry are reported and skipped, so rules and real stay in
            // step with each other but not with the kit's columns.
            List<EchoRule> rules = new List<EchoRule>();
            for (int i = 1; i < kit.Length; i++)
            {
                string key = kit[i];
                EchoRule rule = LegendEcho.Rule(legend, key);
                if (!c.Expect(rule != null, prefab + " does not carry " + key)) { continue; }
                rules.Add(rule);
                // Each power's role has to be open once growth is full.
                c.Expect(LegendWaking.Opens(it, LegendWaking.RoleOf(key)), key + " is still asleep at full growth");
                // A power that throws needs the thing it throws.
                if (!string.IsNullOrEmpty(rule.Source)) { c.Expect(rule.Made != null, key + " has no " + rule.Source + " of its own to throw"); }
                string line = PilotKit.Plain(rule.Describe(it, legend));
                c.Put(key + "_line", line);
                int colon = line.IndexOf(':');
                // The name is the text before the first colon, and the whole line when there is
                // none or it starts with one: "Name: effect" gives "Name".
                string name = colon > 0 ? line.Substring(0, colon) : line;
                // A line still beginning legend_power_ counts as missing.
                c.Expect(line.Length > 0 && !line.StartsWith("legend_power_", StringComparison.Ordinal), key + " has no tooltip line");
                c.Expect(name.Length > 0 && tip.Contains(name), key + " is not in the tooltip");
                // The startup log line tells whether the power was armed as well.
                string start = ears.Find(prefab + " is ");
                // True when the startup line lists the key followed by " (".
                c.Put(key + "_startup", start.Length > 0 ? start.Contains(key + " (").ToString() : "startup line was written before the suite listened");
            }
            p.AddStamina(999f);
            p.AddEitr(999f);
            // Passing null always removes nothing and spawns a new target.
            Character foe = Fresh(null, p);
            yield return new WaitForSeconds(0.8f);

            // The power strikes whatever the owner strikes with: the same attacks against the same
            // Troll, and how often each power fired from them.
            int[] real = rules.Select(r => r.Fired).ToArray();
            float hp = Life(foe);
            // false is the primary attack and true the secondary, with the foe checked in between.
            c.Put("primary_started", p.StartAttack(foe, false));
            yield return new WaitForSeconds(1.6f);
            p.AddStamina(999f);
            foe = Fresh(foe, p);
            c.Put("secondary_started", p.StartAttack(foe, true));
            yield return new WaitForSeconds(3f);
            c.Put("real_attacks_damage", PilotKit.F(hp - Life(foe)));
            for (int i = 0; i < rules.Count; i++)
            {
                c.Put(rules[i].Key + "_by_real_attacks", rules[i].Fired - real[i]);
            }

            // Each power, struck straight: does it fire, and does anything get where it should.
            foreach (EchoRule rule in rules)
            {
                foe = Fresh(foe, p);
                yield return new WaitForSeconds(0.6f);
                if (!c.Expect(foe != null, "no foe for " + rule.Key)) { continue; }
                PilotKit.Aim(foe.transform.position - p.transform.position);
                yield return null;
                // For aimed kinds, records the look direction against the direction to the foe's
                // centre, their dot product, and the rule's range and angle.
                if (rule.Kind == "cone" || rule.Kind == "fan")
                {
                    Vector3 head = p.GetHeadPoint();
                    Vector3 look = p.GetLookDir();
                    Vector3 to = foe.GetCenterPoint() - head;
                    c.Put(rule.Key + "_geometry", "look " + look.ToString("F2") + ", to foe " + to.ToString("F1") + ", far " + to.magnitude.ToString("0.0")
                        + ", dot " + Vector3.Dot(look.normalized, to.normalized).ToString("0.00")
                        + ", foe " + LegendPowers.Foe(p, foe).ToString() + ", range " + rule.Range.ToString("0.0") + ", angle " + rule.Angle.ToString("0"));
                }
                p.AddStamina(999f);
                rule.ReadyAt = 0f;
                rule.Counted = 0;
                int fired = rule.Fired;
                Peak peak = new Peak();
                if (TestPilot.Instance != null)
                {
                    TestPilot.Instance.StartCoroutine(Watch(c, p, prefab, rule, fired, peak, foe, ""));
                    TestPilot.Instance.StartCoroutine(Meter(c, rule.Key + "_full", 3f));
                }
                else { peak.Over = true; }
                // Shared counters across all rules, sampled so only this drive's shots and hits
                // are counted.
                int shots = LegendEcho.Shots;
                int hits = LegendEcho.Hits;
                float before = Life(foe);
                // A whole rule on a broken Naegling is not driven unless it counts hits or blocks;
                // only what it did on the real attacks is judged.
                if (rule.Whole && Naegling.Broken(legend) && rule.Trigger != "nth_hit" && rule.Trigger != "nth_block")
                {
                    c.Put(rule.Key + "_forced", "the hammer broke on the real secondary, so only that one counts");
                }
                else { yield return Drive(c, p, it, legend, rule, foe, ""); }
                yield return new WaitForSeconds(rule.Delay + (rule.Kind == "leap" ? 3.5f : 2.5f));
                for (float w = 0f; w < 6f && !peak.Over; w += Time.unscaledDeltaTime) { yield return null; }
                float after = Life(foe);
                c.Put(rule.Key + "_fired", rule.Fired - fired);
                c.Put(rule.Key + "_shots", LegendEcho.Shots - shots);
                c.Put(rule.Key + "_hits", LegendEcho.Hits - hits);
                c.Put(rule.Key + "_damage", PilotKit.F(before - after));
                c.Put(rule.Key + "_last", LegendEcho.Last);
                Plugin.Log.LogInfo("[MPTEST] legendpower1119 " + prefab + " " + rule.Key + ": fired " + (rule.Fired - fired) + ", "
                    + (LegendEcho.Shots - shots) + " shot(s), " + (LegendEcho.Hits - hits) + " hit(s), " + PilotKit.F(before - after) + " damage. " + LegendEcho.Last);
                // For that case, firing from the real attacks counts, and the shot and damage
                // checks are waived.
                bool dead = rule.Whole && Naegling.Broken(legend);
                // Position in rules, which is also its position in real.
                int at = rules.IndexOf(rule);
                c.Expect(rule.Fired > fired || (dead && rule.Fired > real[at]), rule.Key + " did not fire");
                if (Throws(rule)) { c.Expect(dead || LegendEcho.Shots > shots, rule.Key + " threw nothing"); }
                else { c.Expect(LegendEcho.Hits > hits, rule.Key + " struck nothing in its area"); }
                c.Expect(dead || after < before, rule.Key + " did no damage to the Troll");

                // A power that leaves a mark has to leave one the next hit can burst.
                if (rule.Mark > 0f && foe != null && !foe.IsDead())
                {
                    int bursts = LegendEcho.Bursts;
                    LegendEcho.Landed(p, it, legend, foe);
                    yield return new WaitForSeconds(0.3f);
                    c.Put(rule.Key + "_mark", LegendEcho.Last);
                    c.Expect(LegendEcho.Bursts > bursts, rule.Key + " left no mark to burst");
                }
                // At Full, the same power once more at Tame.
                if (Wanted() == "Full" && (!rule.Whole || !Naegling.Broken(legend)))
                {
                    foe = Fresh(foe, p);
                    yield return Tame(c, p, it, legend, rule, prefab, foe);
                }
            }

            // Payoff rows end here with the same clean-up as the special path.
            if (!special)
            {
                c.Put("special_way", "left out, this kit checks the payoff only");
                if (foe != null) { PilotKit.Remove(foe.gameObject); }
                p.UnequipItem(it);
                PilotKit.ClearBag();
                p.SetGodMode(false);
                yield break;
            }
            // And the special, as the player meets it.
            foe = Fresh(foe, p);
            yield return new WaitForSeconds(0.6f);
            float loosed = Life(foe);
            // A legend with full-bar casts fires them straight; the others hold the key.
            if (LegendCasts.Has(legend, "full_bar"))
            {
                c.Put("special_way", "full bar casts");
                // The cast aims at the foe's centre, or at a point ahead when there is no foe.
                LegendCasts.Fire(p, it, legend, "full_bar", foe, foe != null ? foe.GetCenterPoint() : PilotKit.Ahead(5f, 0f));
                // The peak is whichever of the staged effects lands last, measured from the cast.
                float last = 0f;
                // The wait is 0.3 s plus the longest full-bar delay: delays 0.5 and 1.2 give 1.5
                // s.
                foreach (LegendCast cast in legend.Casts) { if (cast.Trigger == "full_bar") { last = Mathf.Max(last, cast.Delay); } }
                c.Put("special_cast_delay", PilotKit.F(last));
                yield return new WaitForSeconds(0.3f + last);
                yield return Snap("lp1119_" + prefab + "_special_peak", c, p, foe);
                yield return new WaitForSeconds(0.5f);
                yield return Snap("lp1119_" + prefab + "_special_late", c, p, foe);
                yield return new WaitForSeconds(1.6f);
            }
            else
            {
                c.Put("special_way", "held key");
                yield return Held(c, p, it, legend, foe, prefab);
            }
            // Measured from the health taken just before the special.
            c.Put("special_damage", PilotKit.F(loosed - Life(foe)));
            // Spends what is left of the charge so the next kit starts empty.
            LegendCharge.Spend();
            if (foe != null) { PilotKit.Remove(foe.gameObject); }
            p.UnequipItem(it);
            PilotKit.ClearBag();
            p.SetGodMode(false);
        }

        // Holds the special open the way the player does, then releases it.
        private static IEnumerator Held(TestPilot.Check c, Player p, ItemDrop.ItemData it, Legend legend, Character foe, string prefab)
        {
            // A Wild Hunt that is not released by a held key is called straight.
            object heldHunt;
            // A Wild Hunt released some other way is filled and called through its non-public
            // Call, which has to answer true.
            if (legend.Classes.TryGetValue("wild_hunt", out heldHunt) && heldHunt is WildHunt hunt
                && (legend.Bar == null || legend.Bar.Release != "hold_key"))
            {
                LegendCharge.Fill(p, legend, 999);
                yield return new WaitForSeconds(0.3f);
                bool risen = (bool)AccessTools.Method(typeof(WildHunt), "Call").Invoke(hunt, new object[] { p, it });
                c.Put("special_loosed", risen ? 1 : 0);
                c.Expect(risen, prefab + ": the Wild Hunt did not rise");
                LegendCharge.Spend();
                yield return new WaitForSeconds(0.35f);
                yield return Snap("lp1119_" + prefab + "_special_peak", c, p, foe);
                yield return new WaitForSeconds(0.5f);
                yield return Snap("lp1119_" + prefab + "_special_late", c, p, foe);
                yield return new WaitForSeconds(1.6f);
                yield break;
            }
            // A legend without a heart cost gives null here, and the loop below is skipped.
            TakingTheHeart cost = Ridill.HeartsOf(legend);
            // The heart cost is paid up front, up to three times.
            for (int i = 0; i < 3 && cost != null; i++) { cost.Take(p); }
            LegendCharge.Fill(p, legend, 999);
            p.AddStamina(999f);
            p.AddEitr(999f);
            // Face the foe, so the shot is the same every run.
            if (foe != null)
            {
                PilotDev5.Face(p, foe.transform.position);
                p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
            }
            yield return new WaitForSeconds(0.3f);
            int before = LegendHold.LoosedCount;
            // The test key is the turn key's main key, or the middle mouse button when there is no
            // turn key.
            Shortcuts.TestHeld = LegendForms.TurnKey != null ? LegendForms.TurnKey.Value.MainKey : KeyCode.Mouse2;
            float at = Time.time;
            // Polls until the loosed count rises or 3 s have passed.
            while (LegendHold.LoosedCount == before && Time.time - at < 3f) { yield return null; }
            // Cleared at once so the key is not left held for the next test.
            Shortcuts.TestHeld = KeyCode.None;
            c.Put("special_loosed", LegendHold.LoosedCount - before);
            c.Put("special_held_for", PilotKit.F(Time.time - at));
            c.Expect(LegendHold.LoosedCount > before, prefab + ": the held special did not loose");
            yield return new WaitForSeconds(0.35f);
            yield return Snap("lp1119_" + prefab + "_special_peak", c, p, foe);
            yield return new WaitForSeconds(0.5f);
            yield return Snap("lp1119_" + prefab + "_special_late", c, p, foe);
            yield return new WaitForSeconds(1.6f);
        }

        // Keeps the startup log lines of the supporter legendaries.
        private sealed class Ears : ILogListener
        {
            /// <summary>
            /// Capped at 400; lines after that are dropped, so Find only sees the first 400
            /// matches.
            /// </summary>
            internal readonly List<string> Lines = new List<string>();

            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                // A null event or null data becomes an empty string and is then filtered out.
                string line = Convert.ToString(eventArgs?.Data, CultureInfo.InvariantCulture) ?? "";
                if (line.IndexOf("Supporter legendaries:", StringComparison.Ordinal) < 0) { return; }
                // Adding and Find take the same lock, so a write never overlaps a read.
                lock (Lines)
                {
                    if (Lines.Count < 400) { Lines.Add(line); }
                }
            }

            /// <summary>
            /// Holds nothing to release.
            /// </summary>
            public void Dispose() { }

            internal string Find(string part)
            {
                // The most recent matching line, or an empty string when none matches.
                lock (Lines) { return Lines.LastOrDefault(l => l.IndexOf(part, StringComparison.Ordinal) >= 0) ?? ""; }
            }
        }

        // One shared answer, so two snaps of one power can tell the other that it is done.
        private sealed class Peak { internal bool Over; }
    }
}
