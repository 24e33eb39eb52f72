/*
 * Runs a test suite registered under "megincasts" that drives the Lodge plugin through reflection,
 * resolving its types by name from the plugin's own assembly. The first check finds the plugin,
 * stores its assembly in _asm and turns it on; if that fails, the suite stops there. Ready then
 * waits for LodgeNet and raises the player to rank 4. CastAll saves each shape as a one-slot power
 * set, waits for server approval and casts it at a spawned foe, while a Warnings listener collects
 * log lines. DeathRule last kills the player under the "Small" death setting and compares the
 * Megin skill before and after.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    // Every shape Lodge approves is cast once against a planted foe, and each must end
    // with its power having fired. Any warning Lodge or the game gives while it runs
    // is noted against the shape being cast.
    internal static class PilotMeginCasts
    {
        /// <summary>
        /// Collects log lines for the whole casting run; CastAll remembers the count before each
        /// shape so later lines can be charged to that shape.
        /// </summary>
        private sealed class Warnings : ILogListener
        {
            internal readonly List<string> Lines = new List<string>();

            public void LogEvent(object sender, LogEventArgs e)
            {
                // Level is a flag set, so a line passes if it carries any one of the three levels;
                // Info and Debug lines are dropped here.
                if ((e.Level & (LogLevel.Warning | LogLevel.Error | LogLevel.Fatal)) == 0) return;
                // Anything Lodge or the game says while a cast is being judged.
                var data = Convert.ToString(e.Data) ?? "";
                // Lines with this prefix are never kept; the check is ordinal and case-sensitive.
                if (data.StartsWith("[MPTEST]", StringComparison.Ordinal)) return;
                var source = e.Source?.SourceName ?? "";
                // Kept if the source name contains "Lodge" in any case, the text contains "Megin"
                // exactly, or the text contains "power" in any case, so a game warning about
                // "Power" counts too.
                if (source.IndexOf("Lodge", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    data.IndexOf("Megin", StringComparison.Ordinal) >= 0 ||
                    data.IndexOf("power", StringComparison.OrdinalIgnoreCase) >= 0)
                    Lines.Add(source + ": " + data);
            }

            /// <summary>
            /// The listener holds nothing that needs releasing.
            /// </summary>
            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Key of the suite in TestPilot.Suites and the first argument of every t.Run in it.
        /// </summary>
        private const string S = "megincasts";

        internal static void Register()
        {
            // An indexer assignment, so registering again replaces the earlier entry instead of
            // throwing.
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Null until the first check finds the plugin; T and everything built on it depend on it
        /// being set.
        /// </summary>
        private static Assembly _asm;

        /// <summary>
        /// Returns null when _asm is unset or the type is not in that namespace.
        /// </summary>
        private static Type T(string name) => _asm?.GetType("CysaRa.Lodge." + name);

        private static object Prop(string type, string name) =>
            AccessTools.Property(T(type), name)?.GetValue(null);

        /// <summary>
        /// Calls a static member of a Lodge type; a missing method throws MissingMethodException
        /// instead of quietly returning null.
        /// </summary>
        private static object Invoke(string type, string method, params object[] args)
        {
            var m = AccessTools.Method(T(type), method);
            if (m == null) throw new MissingMethodException(type, method);
            return m.Invoke(null, args);
        }

        /// <summary>
        /// The checks run in order, each yielded until done; the warning listener is attached only
        /// around the casting check.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            PluginInfo info = null;
            yield return t.Run(S, "Lodge 0.4.8 loaded and on", c =>
            {
                Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
                if (!c.Expect(info?.Instance != null, "Lodge not loaded")) return;
                _asm = info.Instance.GetType().Assembly;
                c.Put("version", info.Metadata.Version.ToString());
                // Passes only when the plugin's public static Version field equals its metadata
                // version; a missing field gives null and fails.
                c.Expect(info.Instance != null &&
                         info.Metadata.Version.ToString() ==
                         info.Instance.GetType().GetField("Version",
                             BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string,
                    "Lodge version " + info.Metadata.Version);
                var conf = info.Instance.Config;
                // Switches the plugin's "The Lodge" setting on before anything else is tested.
                conf[new ConfigDefinition("Lodge", "The Lodge")].BoxedValue = true;
                // Matched by key name alone, in whichever section it sits.
                var death = conf.Keys.FirstOrDefault(k => k.Key == "Megin lost on death");
                c.Put("death_setting", death != null ? death.Section + "/" + death.Key + " = " + conf[death].BoxedValue : "missing");
                c.Expect(death != null, "no Megin lost on death setting");
            });
            // Nothing below can resolve Lodge types without the assembly.
            if (_asm == null) yield break;

            yield return t.Run(S, "Lodge ready and admin max", c => Ready(c), 90f);

            var watch = new Warnings();
            BepInEx.Logging.Logger.Listeners.Add(watch);
            yield return t.Run(S, "cast every shape the server approves", c => CastAll(t, c, watch), 600f);
            BepInEx.Logging.Logger.Listeners.Remove(watch);

            yield return t.Run(S, "Megin lost on death Small keeps most of the skill", c => DeathRule(c), 120f);
        }

        /// <summary>
        /// Polls LodgeNet.Ready every half second for up to 40 s, then grants admin and polls
        /// RankOf for up to 20 s more.
        /// </summary>
        private static IEnumerator Ready(TestPilot.Check c)
        {
            float waited = 0;
            while (!(bool)Prop("LodgeNet", "Ready") && waited < 40f)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            c.Put("ready_after", waited);
            if (!c.Expect((bool)Prop("LodgeNet", "Ready"), "LodgeNet never got ready: " + Prop("LodgeNet", "Problem")))
                yield break;
            var admin = PilotMore.Cmd("mpl_admin max");
            c.Put("admin_max", TestPilot.Short(admin));
            var p = PilotKit.Me;
            waited = 0;
            // If the rank is still 3 after 20 s, the loop ends anyway and the Expect below fails.
            while (Convert.ToInt32(Invoke("Lodge", "RankOf", p)) < 4 && waited < 20f)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            c.Put("rank", Invoke("Lodge", "RankOf", p));
            c.Put("affinity", Invoke("Lodge", "AffinityOf", p));
            c.Put("megin_level", Invoke("Lodge", "MeginLevel", p));
            c.Expect(Convert.ToInt32(Invoke("Lodge", "RankOf", p)) == 4, "rank did not reach Meistari");
        }

        // Tops the player's Megin up to its maximum.
        private static void Fill(Player p)
        {
            // Writes the state object's "megin" field straight to MeginMax, so a cast never fails
            // for lack of Megin.
            var state = Invoke("Lodge", "State", p);
            var max = Convert.ToSingle(Invoke("Lodge", "MeginMax", p));
            Traverse.Create(state).Field("megin").SetValue(max);
        }

        /// <summary>
        /// Cast in this order, one shape per loop pass, each on slot 0.
        /// </summary>
        private static readonly string[] Shapes =
        {
            "strike", "quake", "ironhide", "mend", "rush",
            "coat", "brand", "skin", "slip", "mist", "bolt", "volley", "lance", "hail",
            "orb", "blades", "snare", "stake", "bulwark",
            "fetter", "pull", "shove", "mark", "hush", "thrall", "echo", "thread",
            "foresight", "hendr"
        };

        // Shapes that need a target in their sights; a miss gets one more try on a fresh foe.
        private static readonly HashSet<string> Holds =
            new HashSet<string> { "pull", "fetter", "mark", "hush", "thread" };

        /// <summary>
        /// Spawns each kind in Targets ahead of the player and returns the first that
        /// PowerApi.CanHit accepts; a rejected spawn is noted and removed. Returns null when no
        /// kind qualifies.
        /// </summary>
        private static Character HittableFoe(Player p, float ahead, TestPilot.Check c)
        {
            // Each kind is tried in turn until one can be hit by this player.
            foreach (var prefab in Targets)
            {
                var foe = PilotDev5.Foe(prefab, ahead, 0f);
                if (foe == null) continue;
                if (PowerApi.CanHit(p, foe, false)) return foe;
                c.Note(prefab + " is no foe to this player here (enemy " +
                       BaseAI.IsEnemy(p, foe) + ", tamed " + foe.IsTamed() + ", faction " + foe.m_faction +
                       "), so the next kind stands in");
                PilotKit.Remove(foe.gameObject);
            }
            return null;
        }

        /// <summary>
        /// Order of preference for HittableFoe.
        /// </summary>
        private static readonly string[] Targets =
            { "Troll", "Draugr", "Skeleton", "Greydwarf_Elite" };

        // Moves the foe round the player towards the sun's side, unless it already stands there.
        private static void SunSide(Player p, Character foe)
        {
            // Without the directional light there is no sun direction, so the foe stays where it
            // is.
            var light = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (light == null) return;
            var sun = light.transform.forward;
            sun.y = 0;
            var to = foe.transform.position - p.transform.position;
            to.y = 0;
            // Skips when the sun is nearly straight overhead, leaving almost no flat direction, or
            // when the foe is within 0.5 m.
            if (sun.sqrMagnitude < 1e-4f || to.sqrMagnitude < 0.25f) return;
            // A dot above 0.5 means the foe already lies within 60° of the sun's flat heading.
            if (Vector3.Dot(to.normalized, sun.normalized) > 0.5f) return;
            // Keeps the foe's distance but turns its bearing to 25° off the sun: a foe 6 m away
            // lands 6 m out along that line.
            var spot = p.transform.position + Quaternion.Euler(0, 25f, 0) * sun.normalized * to.magnitude;
            // Drops the spot onto solid ground where a height is found.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out var gh))
                spot.y = gh;
            foe.transform.position = spot;
            // The rigidbody is moved and stilled too, and SyncTransforms makes physics queries see
            // the new spot at once.
            var rb = foe.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = spot;
                rb.linearVelocity = Vector3.zero;
            }
            Physics.SyncTransforms();
        }

        private static void Aim(Player p, Character foe)
        {
            PilotDev5.Face(p, foe.transform.position);
            // Aims from the eye at the foe's centre; closer than 0.1 m there is no usable
            // direction.
            var to = foe.GetCenterPoint() - p.GetEyePoint();
            if (to.sqrMagnitude <= 0.01f) return;
            p.SetLookDir(to.normalized, 0f);
            var flat = new Vector2(to.x, to.z).magnitude;
            // Pitch is minus atan2(height, flat distance) in degrees: a centre 1 m below the eye
            // at 6 m gives about +9.5°.
            Traverse.Create(p).Field("m_lookPitch")
                .SetValue(-Mathf.Atan2(to.y, Mathf.Max(0.01f, flat)) * Mathf.Rad2Deg);
            // Zeroing mouse look stops the pending look input from turning the aim away again.
            p.SetMouseLook(Vector2.zero);
        }

        // Why a Megin power would not cast.
        private static string Why(Player p)
        {
            // Each gate that holds is added in turn, and the current Megin is always appended, so
            // the string is never empty.
            var hit = new List<string>();
            var blocked = Convert.ToString(Invoke("Caster", "Blocked", 0));
            if (!string.IsNullOrEmpty(blocked)) hit.Add(blocked);
            if (p.IsEncumbered()) hit.Add("encumbered " + PilotKit.F(p.GetInventory().GetTotalWeight()) +
                                          " of " + PilotKit.F(p.GetMaxCarryWeight()));
            if (p.IsAttached()) hit.Add("attached");
            if (p.IsSwimming()) hit.Add("swimming");
            if (!p.IsOnGround()) hit.Add("in the air");
            if (p.IsTeleporting()) hit.Add("teleporting");
            var wait = Convert.ToSingle(Invoke("Caster", "CooldownLeft", 0));
            if (wait > 0) hit.Add("cooldown " + PilotKit.F(wait));
            hit.Add("megin " + PilotKit.F(Convert.ToSingle(Prop("Lodge", "Megin"))));
            return string.Join(" ", hit.ToArray());
        }

        // What the foe and the shot are at, when a cast did not fire, so a reason says what
        // was wrong instead of repeating the gate it failed.
        private static string Sights(Player p, Character foe)
        {
            // Distance and angle between the look direction and the line to the foe's centre.
            var to = foe.GetCenterPoint() - p.GetEyePoint();
            return "distance " + PilotKit.F(to.magnitude) +
                   " angle " + PilotKit.F(Vector3.Angle(p.GetLookDir(), to)) +
                   " can hit " + PowerApi.CanHit(p, foe, false);
        }

        // Waits up to three seconds for the player to be on the ground, detached, out of
        // the water and not attacking.
        private static IEnumerator Settle(Player p)
        {
            // Ticks every 0.1 s, about 30 ticks at most; the loop ends early once every condition
            // is met.
            for (float w = 0; w < 3f && (!p.IsOnGround() || p.IsAttached() || p.IsSwimming() || p.InAttack());
                w += 0.1f)
            {
                // Detaching is forced, since an attached player cannot cast.
                if (p.IsAttached()) p.AttachStop();
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// Sets the death rule to "Small", kills the player, then compares the Megin skill level
        /// two seconds later.
        /// </summary>
        private static IEnumerator DeathRule(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var cfg = Chainloader.PluginInfos["cysara.lodge"].Instance.Config;
            var death = cfg.Keys.FirstOrDefault(k => k.Key == "Megin lost on death");
            if (death == null) { c.Skip("no setting"); yield break; }
            cfg[death].BoxedValue = "Small";
            var before = Convert.ToSingle(Invoke("Lodge", "MeginSkillLevel", p));
            // m_timeSinceDeath is set to a large value and god mode is turned off before the
            // lethal hit.
            Traverse.Create(p).Field("m_timeSinceDeath").SetValue(999999f);
            p.SetGodMode(false);
            var h = new HitData();
            h.m_damage.m_damage = 99999f;
            h.m_point = p.transform.position;
            p.Damage(h);
            yield return new WaitForSeconds(2f);
            var after = Convert.ToSingle(Invoke("Lodge", "MeginSkillLevel", p));
            c.Put("before", before);
            c.Put("after", after);
            c.Put("dead", p.IsDead());
            c.Expect(p.IsDead(), "did not die");
            // The allowed loss is the larger of 0.5 and a tenth: before 20 needs after ≥ 18;
            // before 3 needs after ≥ 2.5.
            c.Expect(after >= before - Mathf.Max(0.5f, before * 0.1f), "Small lost " + (before - after) + " of " + before);
            // The setting is written as "As now" afterwards, not the value read at the start.
            cfg[death].BoxedValue = "As now";
        }

        /// <summary>
        /// Sets up carry weight, staging, weather, time of day and wind, then casts every shape and
        /// restores the settings before reporting.
        /// </summary>
        private static IEnumerator CastAll(TestPilot t, TestPilot.Check c, Warnings watch)
        {
            var p = PilotKit.Me;
            var defType = T("PowerDef");
            var setType = T("PowerSet");
            var approved = new List<string>();
            var refused = new List<string>();
            var cast = new List<string>();
            var failed = new List<string>();
            // One foe is reused across shapes until it dies or a retry replaces it.
            Character held = null;

            // Raised so the carried weight cannot block a cast; put back at the end.
            var encumbrance = p.m_maxCarryWeight;
            c.Put("weight", PilotKit.F(p.GetInventory().GetTotalWeight()) + " of " + PilotKit.F(p.GetMaxCarryWeight()));
            // A 300 weight load with a 300 limit gets a limit of 1300.
            p.m_maxCarryWeight = Mathf.Max(encumbrance, p.GetInventory().GetTotalWeight() + 1000f);

            yield return PilotMeginShowcase.Stage(c);
            var env = EnvMan.instance;
            // The earlier debug time settings are kept so they can be put back after the loop.
            var astro = env != null && env.m_debugTimeOfDay;
            var astroTime = env != null ? env.m_debugTime : 0.5f;
            if (env != null)
            {
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.64f;
                env.SetForceEnvironment("Clear");
            }
            // Clear weather, a fixed time of day and calm wind for the whole run.
            PilotMeginShowcase.Sharp(true);
            PilotStrays.CalmWind();
            PilotMeginShowcase.SunBehind(p);
            // Paired with StopMeasure after the loop, whose values are stored in the check.
            t.StartMeasure();
            foreach (var shape in Shapes)
            {
                // A fresh foe is spawned 6 m ahead only when none is held or it has died.
                if (held == null || held.IsDead())
                {
                    held = HittableFoe(p, 6f, c);
                    yield return new WaitForSeconds(0.5f);
                }

                // These shapes get the foe moved to the sun side and a screenshot when they fire.
                bool body = shape == "stake" || shape == "mend" || shape == "hail"
                            || shape == "quake";
                if (held != null && body) SunSide(p, held);
                if (held != null) Aim(p, held);
                // The new set holds only this one definition on slot 0, so each cast on slot 0
                // uses only this shape.
                var a = Activator.CreateInstance(defType);
                Traverse.Create(a).Field("slot").SetValue(0);
                Traverse.Create(a).Field("trigger").SetValue("key");
                Traverse.Create(a).Field("shape").SetValue(shape);
                Traverse.Create(a).Field("element").SetValue("megin");
                var set = Activator.CreateInstance(setType);
                Traverse.Create(set).Field("slots").GetValue<IList>().Add(a);
                Invoke("Lodge", "SavePowers", p, set);
                // Said to the server the way the client does, and read back. The server grants
                // or refuses every shape, so this is the decision made out loud.
                Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
                Invoke("LodgeNet", "SendHello");
                // Polls approval of slot 0 every 0.25 s for up to 4 s; still unapproved means
                // refused, and the shape is skipped.
                for (float w = 0; !(bool)Invoke("LodgeNet", "Approved", 0) && w < 4f; w += 0.25f)
                    yield return new WaitForSeconds(0.25f);
                if (!(bool)Invoke("LodgeNet", "Approved", 0))
                {
                    refused.Add(shape);
                    continue;
                }
                approved.Add(shape);
                PilotMeginCasts.Fill(p);
                // Any exception is swallowed, including MissingMethodException from Invoke, so
                // clearing cooldowns can never stop the run.
                try { Invoke("Cooldowns", "Clear", p, 0); } catch (Exception) { }
                // Lines past this index were logged while this shape was being handled.
                var warnedAt = watch.Lines.Count;
                yield return Settle(p);
                bool fired = (bool)Invoke("Caster", "Cast", 0);
                // The gate named when the cast did not happen, so a refusal by the runner's
                // movement reads as that rather than as another rejected shape.
                var gate = fired ? "" : Why(p);
                // The retry removes the old foe, spawns one at 5 m and aims twice across a 0.3 s
                // wait; Settle is not run again.
                if (!fired && Holds.Contains(shape))
                {
                    // No target in the cone to open on is a miss rather than a fault, so get
                    // one and try once more before naming the shape as broken.
                    if (held != null) PilotKit.Remove(held.gameObject);
                    held = HittableFoe(p, 5f, c);
                    yield return new WaitForSeconds(0.5f);
                    if (held != null) Aim(p, held);
                    yield return new WaitForSeconds(0.3f);
                    if (held != null) Aim(p, held);
                    PilotMeginCasts.Fill(p);
                    fired = (bool)Invoke("Caster", "Cast", 0);
                    // What held it is named, so an honest no-target reads as that rather than
                    // as the picker having failed.
                    gate = fired ? "" : Why(p);
                    c.Note(shape + " had no target in its sights, tried again on a fresh " +
                           (held != null ? held.name.Replace("(Clone)", "") : "foe") + " in front: " +
                           fired + (held != null ? ", " + Sights(p, held) : ""));
                }
                // The photo wait is taken out of the linger, so each shape waits the same total:
                // hail holds 0.9 s, then lingers 1.6 s.
                var linger = shape == "hendr" ? 6f : 2.5f;
                if (fired && body)
                {
                    // Photographing the cast.
                    PilotMeginSigs.ThreeQuarter(p, held != null ? held.transform.position : PilotKit.Ahead(6f, 0f));
                    if (GameCamera.instance != null)
                        Traverse.Create(GameCamera.instance).Field("m_distance")
                            .SetValue(Mathf.Min(6f, GameCamera.instance.m_maxDistance));
                    var hold = shape == "hail" ? 0.9f : 0.45f;
                    yield return new WaitForSeconds(hold);
                    yield return PilotDev5.Shot("megin_" + shape, c);
                    linger -= hold;
                }
                yield return new WaitForSeconds(linger);
                if (fired) cast.Add(shape);
                else failed.Add(shape + "(" + gate + ")");
                // Only this shape's warnings are noted, each cut short to 300 characters.
                foreach (var line in watch.Lines.GetRange(warnedAt, watch.Lines.Count - warnedAt))
                    c.Note(shape + ": " + TestPilot.Short(line, 300));
            }
            // The camera, wind, time of day and weather are restored before the results are
            // stored.
            PilotMeginShowcase.Sharp(false);
            PilotStrays.End();
            if (env != null)
            {
                env.m_debugTimeOfDay = astro;
                env.m_debugTime = astroTime;
                env.SetForceEnvironment("");
            }
            foreach (var kv in t.StopMeasure()) c.Put(kv.Key, kv.Value);
            p.m_maxCarryWeight = encumbrance;
            if (held != null) PilotKit.Remove(held.gameObject);
            c.Put("approved", string.Join(",", approved.ToArray()));
            c.Put("refused", string.Join(",", refused.ToArray()));
            c.Put("cast", string.Join(",", cast.ToArray()));
            c.Put("failed", string.Join(",", failed.ToArray()));
            c.Put("warnings", watch.Lines.Count);
            // Passes with at least three shapes approved, none that failed to cast, and no warning
            // containing "could not be cast".
            c.Expect(approved.Count >= 3, "only " + approved.Count + " shapes approved");
            c.Expect(failed.Count == 0, "approved shapes that would not cast: " + string.Join(",", failed.ToArray()));
            c.Expect(!watch.Lines.Any(l => l.Contains("could not be cast")), "a power threw while casting");
        }
    }
}
