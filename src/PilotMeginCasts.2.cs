/*
 * Tests the Lodge plugin from inside a running game by reaching its internal types through
 * reflection and Harmony's AccessTools. It checks the loaded version, brings the player to full
 * rank, casts each known shape against a spawned foe and records any warnings this causes, then
 * checks how much Megin skill a death costs. Suite runs these checks in order. The first check
 * stores the plugin assembly in _asm, and every later helper resolves Lodge types from it, so the
 * rest of the suite is skipped when that check finds no plugin. The Warnings listener is attached
 * only while the casting check runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Checks Lodge 0.4.8: registers every shape the server approves, casts each one in the
/// world and watches the warnings it causes, and checks the death rule, which decides how
/// much Megin skill a death costs.
/// </summary>
internal static class PilotMeginCasts
{
    /// <summary>
    /// Key under which the suite is registered and the first argument given to each t.Run call.
    /// </summary>
    private const string S = "megincasts";

    // Shapes that are tried again on a fresh, closer foe when the first cast does not go off.
    private static readonly HashSet<string> Holds = new() { "pull", "fetter", "mark", "hush", "thread" };

    // Every shape Lodge knows, in the order it knows them.
    private static readonly string[] Shapes =
    {
        "strike", "quake", "ironhide", "mend", "rush", "coat", "brand", "skin",
        "slip", "mist", "bolt", "volley", "lance", "hail", "orb", "blades",
        "snare", "stake", "bulwark", "fetter", "pull", "shove", "mark", "hush",
        "thrall", "echo", "thread", "foresight", "hendr",
    };

    // Foes to practise on, in the order they are tried.
    private static readonly string[] Targets = { "Troll", "Draugr", "Skeleton", "Greydwarf_Elite" };

    /// <summary>
    /// Set by the first check in Suite. It stays null until then, and T returns null while it is.
    /// </summary>
    private static Assembly _asm;

    internal static void Register()
    {
        // Adds Suite to the shared suite table under S, replacing any suite already stored under
        // that key.
        TestPilot.Suites[S] = Suite;
    }

    /// <summary>
    /// Prefixes the Lodge namespace to the short type names used throughout this class, such as
    /// "LodgeNet" or "Caster".
    /// </summary>
    private static Type T(string name) => _asm?.GetType("CysaRa.Lodge." + name);

    /// <summary>
    /// Reads a static property. It yields null when the type or the property cannot be found.
    /// </summary>
    private static object Prop(string type, string name) => AccessTools.Property(T(type), name)?.GetValue(null);

    private static object Invoke(string type, string method, params object[] args)
    {
        // Passing null for the parameter types makes AccessTools look the method up by name alone.
        // A missing method then throws here rather than the check silently returning null.
        var m = AccessTools.Method(T(type), method, null, null);
        if (m == null)
        {
            throw new MissingMethodException(type, method);
        }
        return m.Invoke(null, args);
    }

    private static IEnumerator Suite(TestPilot t)
    {
        PluginInfo info = null;
        yield return t.Run(S, "Lodge 0.4.8 loaded and on", c =>
        {
            // TryGetValue leaves info null when the plugin id is absent, and the Expect below then
            // ends the check.
            Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
            if (!c.Expect(info?.Instance != null, "Lodge not loaded"))
            {
                return;
            }
            _asm = info.Instance.GetType().Assembly;
            c.Put("version", info.Metadata.Version.ToString());
            // The loaded metadata version must equal the plugin class's public static Version
            // string.
            c.Expect(info.Instance != null
                     && info.Metadata.Version.ToString() == (info.Instance.GetType()
                         .GetField("Version", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string),
                "Lodge version " + info.Metadata.Version);

            var cfgFile = info.Instance.Config;
            // Switches on the plugin's main setting so the later checks run with it enabled.
            cfgFile["Lodge", "The Lodge"].BoxedValue = true;
            // The setting is found by key name alone, whatever section it is in. Its section, key
            // and value are recorded, or "missing" if it is absent.
            var death = cfgFile.Keys.FirstOrDefault(k => k.Key == "Megin lost on death");
            c.Put("death_setting", death != null ? death.Section + "/" + death.Key + " = " + cfgFile[death].BoxedValue : "missing");
            c.Expect(death != null, "no Megin lost on death setting");
        });
        // Every later check reaches Lodge through _asm, so the suite stops here without it.
        if (_asm == null)
        {
            yield break;
        }

        yield return t.Run(S, "Lodge ready and admin max", c => Ready(c), 90f);

        // Only warnings logged while CastAll runs are collected. The listener is removed before
        // the death check.
        var watch = new Warnings();
        Logger.Listeners.Add(watch);
        yield return t.Run(S, "cast every shape the server approves", c => CastAll(t, c, watch), 600f);
        Logger.Listeners.Remove(watch);

        yield return t.Run(S, "Megin lost on death Small keeps most of the skill", c => DeathRule(c), 120f);
    }

    // Waits for Lodge to settle, then takes it to rank Meistari.
    private static IEnumerator Ready(TestPilot.Check c)
    {
        var waited = 0f;
        // Polls every half second for at most 40 seconds, which is about 80 polls.
        while (!(bool)Prop("LodgeNet", "Ready") && waited < 40f)
        {
            waited += 0.5f;
            yield return new WaitForSeconds(0.5f);
        }
        c.Put("ready_after", waited);
        if (!c.Expect((bool)Prop("LodgeNet", "Ready"), "LodgeNet never got ready: " + Prop("LodgeNet", "Problem")))
        {
            yield break;
        }

        // Issues the console command that raises the player's standing, then polls RankOf for up
        // to 20 seconds until it reaches 4.
        var now = PilotMore.Cmd("mpl_admin max");
        c.Put("admin_max", TestPilot.Short(now, 400));
        var p = PilotKit.Me;
        waited = 0f;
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

    // Spawns the first kind of foe this player can hit, removing each kind it cannot.
    private static Character HittableFoe(Player p, float ahead, TestPilot.Check c)
    {
        foreach (var foeName in Targets)
        {
            // Each kind is spawned the given distance ahead. If a spawn returns null, there is
            // nothing to remove and the next kind is tried. Null is returned only when no kind in
            // Targets can be hit.
            var foe = PilotDev5.Foe(foeName, ahead, 0f);
            if (foe == null)
            {
                continue;
            }
            if (PowerApi.CanHit(p, foe, false))
            {
                return foe;
            }
            c.Note(foeName + " is no foe to this player here (enemy " + BaseAI.IsEnemy(p, foe)
                + ", tamed " + foe.IsTamed() + ", faction " + foe.m_faction + "), "
                + "so the next kind stands in");
            // A kind that cannot be hit is despawned so that it does not linger beside the next
            // one.
            PilotKit.Remove(foe.gameObject);
        }
        return null;
    }

    // Looks from the caster's eyes at the middle of the target, pitch included.
    private static void Aim(Player p, Character foe)
    {
        PilotDev5.Face(p, foe.transform.position);
        // Vector from the eyes to the target's centre. Below 0.1 units of length the direction is
        // meaningless, so only the facing set above is kept.
        var d = foe.GetCenterPoint() - p.GetEyePoint();
        if (d.sqrMagnitude <= 0.01f)
        {
            return;
        }
        p.SetLookDir(d.normalized, 0f);
        var flat = new Vector2(d.x, d.z).magnitude;
        // Pitch is the negated elevation angle. For example, d = (3, -1.5, 4) gives flat = 5 and
        // atan2(-1.5, 5) ≈ -16.7°, so the pitch is set to +16.7 and the look tilts down. The floor
        // of 0.01 on flat keeps the division away from zero when the target is straight above or
        // below.
        Traverse.Create(p).Field("m_lookPitch").SetValue(-(Mathf.Atan2(d.y, Mathf.Max(0.01f, flat)) * Mathf.Rad2Deg));
        p.SetMouseLook(Vector2.zero);
    }

    /// <summary>
    /// Used in the retry note to show how far away the foe is, how far the look direction is off
    /// it, and whether it can be hit.
    /// </summary>
    private static string Sights(Player p, Character foe)
    {
        var d = foe.GetCenterPoint() - p.GetEyePoint();
        return "distance " + PilotKit.F(d.magnitude) + " angle " + PilotKit.F(Vector3.Angle(p.GetLookDir(), d))
            + " can hit " + PowerApi.CanHit(p, foe, false);
    }

    private static IEnumerator Settle(Player p)
    {
        // Waits in steps of 0.1 for up to about 3 seconds, or until the player is grounded,
        // unattached, not swimming and not attacking. Any attachment is released on each pass.
        for (var w = 0f; w < 3f && (!p.IsOnGround() || p.IsAttached() || p.IsSwimming() || p.InAttack()); w += 0.1f)
        {
            if (p.IsAttached())
            {
                p.AttachStop();
            }
            yield return new WaitForSeconds(0.1f);
        }
    }

    /// <summary>
    /// Gathers every visible reason a cast in slot 0 could fail. The current Megin is always
    /// appended, so the result is never empty.
    /// </summary>
    private static string Why(Player p)
    {
        var l = new List<string>();
        var refusal = Convert.ToString(Invoke("Caster", "Blocked", 0));
        if (!string.IsNullOrEmpty(refusal))
        {
            l.Add(refusal);
        }
        if (p.IsEncumbered())
        {
            l.Add("encumbered " + PilotKit.F(p.GetInventory().GetTotalWeight()) + " of " + PilotKit.F(p.GetMaxCarryWeight()));
        }
        if (p.IsAttached())
        {
            l.Add("attached");
        }
        if (p.IsSwimming())
        {
            l.Add("swimming");
        }
        if (!p.IsOnGround())
        {
            l.Add("in the air");
        }
        if (p.IsTeleporting())
        {
            l.Add("teleporting");
        }
        var cd = Convert.ToSingle(Invoke("Caster", "CooldownLeft", 0));
        if (cd > 0f)
        {
            l.Add("cooldown " + PilotKit.F(cd));
        }
        l.Add("megin " + PilotKit.F(Convert.ToSingle(Prop("Lodge", "Megin"))));
        return string.Join(" ", l.ToArray());
    }

    // One of everything. Holding the shape and telling the server it may be used is all
    // there is to putting it in reach, so a cast that does not land is a real fault.
    private static IEnumerator CastAll(TestPilot t, TestPilot.Check c, Warnings watch)
    {
        // One foe is reused across shapes until it dies or a retry replaces it.
        var p = PilotKit.Me;
        var defType = T("PowerDef");
        var setType = T("PowerSet");
        var approved = new List<string>();
        var refused = new List<string>();
        var cast = new List<string>();
        var failed = new List<string>();
        Character foe = null;
        var oldWeight = p.m_maxCarryWeight;
        c.Put("weight", PilotKit.F(p.GetInventory().GetTotalWeight()) + " of " + PilotKit.F(p.GetMaxCarryWeight()));
        // Raises the carry limit to at least 1000 above the current load so that encumbrance
        // cannot block a cast. The old limit is restored after the loop.
        p.m_maxCarryWeight = Mathf.Max(oldWeight, p.GetInventory().GetTotalWeight() + 1000f);

        t.StartMeasure();
        foreach (var shape in Shapes)
        {
            if (foe == null || foe.IsDead())
            {
                foe = HittableFoe(p, 6f, c);
                yield return new WaitForSeconds(0.5f);
            }
            if (foe != null)
            {
                Aim(p, foe);
            }
            // Builds a one-slot power set: slot 0, a key trigger, the current shape and the megin
            // element. Saving it replaces what the player had in that slot.
            var def = Activator.CreateInstance(defType);
            Traverse.Create(def).Field("slot").SetValue(0);
            Traverse.Create(def).Field("trigger").SetValue("key");
            Traverse.Create(def).Field("shape").SetValue(shape);
            Traverse.Create(def).Field("element").SetValue("megin");
            var set = Activator.CreateInstance(setType);
            Traverse.Create(set).Field("slots").GetValue<IList>().Add(def);
            Invoke("Lodge", "SavePowers", p, set);
            // Opens the hello's cooldown so the server is asked about the new set at once.
            Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
            Invoke("LodgeNet", "SendHello");
            // Asks about approval every 0.25 seconds, at most 16 times. A shape still unapproved
            // after 4 seconds is counted as refused and is never cast.
            for (var w = 0f; !(bool)Invoke("LodgeNet", "Approved", 0) && w < 4f; w += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }
            if (!(bool)Invoke("LodgeNet", "Approved", 0))
            {
                refused.Add(shape);
                continue;
            }
            approved.Add(shape);
            Fill(p);
            try
            {
                Invoke("Cooldowns", "Clear", p, 0);
            }
            catch (Exception)
            {
                // nothing to clear is fine
            }
            // Marks where this shape's warnings begin, so that only lines logged from here on,
            // including any during a retry, are reported under this shape.
            var before = watch.Lines.Count;
            yield return Settle(p);
            // Megin is filled and cooldowns cleared just before this, so a failure reflects the
            // shape itself and not spent resources.
            var ok = (bool)Invoke("Caster", "Cast", 0);
            var said = ok ? "" : Why(p);
            if (!ok && Holds.Contains(shape))
            {
                // A held shape that found nothing gets a fresh foe close in front and a second try.
                if (foe != null)
                {
                    PilotKit.Remove(foe.gameObject);
                }
                foe = HittableFoe(p, 5f, c);
                // Waits for the new foe to appear, aims, then aims again after a short pause
                // because the foe may have moved.
                yield return new WaitForSeconds(0.5f);
                if (foe != null)
                {
                    Aim(p, foe);
                }
                yield return new WaitForSeconds(0.3f);
                if (foe != null)
                {
                    Aim(p, foe);
                }
                Fill(p);
                ok = (bool)Invoke("Caster", "Cast", 0);
                said = ok ? "" : Why(p);
                c.Note(shape + " had no target in its sights, tried again on a fresh "
                    + (foe != null ? foe.name.Replace("(Clone)", "") : "foe") + " in front: " + ok
                    + (foe != null ? ", " + Sights(p, foe) : ""));
            }
            // Leaves time for the cast's effects and warnings to play out. Hendr is given 6
            // seconds and every other shape 2.5.
            yield return new WaitForSeconds(shape == "hendr" ? 6f : 2.5f);
            if (ok)
            {
                cast.Add(shape);
            }
            else
            {
                failed.Add(shape + "(" + said + ")");
            }
            for (var i = before; i < watch.Lines.Count; i++)
            {
                c.Note(shape + ": " + TestPilot.Short(watch.Lines[i], 300));
            }
            // These four shapes also get a screenshot named after them.
            if (shape == "stake" || shape == "mend" || shape == "hail" || shape == "quake")
            {
                yield return PilotDev5.Shot("megin_" + shape, c);
            }
        }
        foreach (var kv in t.StopMeasure())
        {
            c.Put(kv.Key, kv.Value);
        }
        p.m_maxCarryWeight = oldWeight;
        if (foe != null)
        {
            PilotKit.Remove(foe.gameObject);
        }
        c.Put("approved", string.Join(",", approved.ToArray()));
        c.Put("refused", string.Join(",", refused.ToArray()));
        c.Put("cast", string.Join(",", cast.ToArray()));
        c.Put("failed", string.Join(",", failed.ToArray()));
        c.Put("warnings", watch.Lines.Count);
        // At least three approved shapes, no approved shape failing, and no logged "could not be
        // cast" line are all required.
        c.Expect(approved.Count >= 3, "only " + approved.Count + " shapes approved");
        c.Expect(failed.Count == 0, "approved shapes that would not cast: " + string.Join(",", failed.ToArray()));
        c.Expect(!watch.Lines.Any(l => l.Contains("could not be cast")), "a power threw while casting");
    }

    // Dies to a heavy hit with the death rule set to Small and checks how much of the
    // Megin skill is left.
    private static IEnumerator DeathRule(TestPilot.Check c)
    {
        var p = PilotKit.Me;
        // Found by key alone, as in the first check. Without it the check is skipped.
        var cfg = Chainloader.PluginInfos["cysara.lodge"].Instance.Config;
        var death = cfg.Keys.FirstOrDefault(k => k.Key == "Megin lost on death");
        if (death == null)
        {
            c.Skip("no setting");
            yield break;
        }
        // The rule is set to Small before the hit and set to "As now" at the end.
        cfg[death].BoxedValue = "Small";
        var before = Convert.ToSingle(Invoke("Lodge", "MeginSkillLevel", p));
        // Sets the time since the last death far into the past and turns off god mode before the
        // killing hit.
        Traverse.Create(p).Field("m_timeSinceDeath").SetValue(999999f);
        p.SetGodMode(false);
        var hit = new HitData();
        hit.m_damage.m_damage = 99999f;
        hit.m_point = p.transform.position;
        p.Damage(hit);
        yield return new WaitForSeconds(2f);
        var after = Convert.ToSingle(Invoke("Lodge", "MeginSkillLevel", p));
        c.Put("before", before);
        c.Put("after", after);
        c.Put("dead", p.IsDead());
        c.Expect(p.IsDead(), "did not die");
        // The allowed loss is the larger of 0.5 and a tenth of the skill. With 20 before, at least
        // 18 must remain. With 3 before, the floor of 0.5 applies, so at least 2.5 must remain.
        c.Expect(after >= before - Mathf.Max(0.5f, before * 0.10f),
            "Small lost " + (before - after) + " of " + before);
        cfg[death].BoxedValue = "As now";
    }

    // Fills the player's Megin up to its maximum.
    private static void Fill(Player p)
    {
        // Writes the maximum straight into the state's megin field rather than going through any
        // regeneration path.
        var state = Invoke("Lodge", "State", p);
        var max = Convert.ToSingle(Invoke("Lodge", "MeginMax", p));
        Traverse.Create(state).Field("megin").SetValue(max);
    }

    // Collects warnings and errors from Lodge or about Megin and powers.
    private sealed class Warnings : ILogListener
    {
        internal readonly List<string> Lines = new();

        public void LogEvent(object sender, LogEventArgs e)
        {
            // LogLevel is a flags value, so any overlap with Warning, Error or Fatal keeps the
            // event. Everything lower is dropped.
            if ((e.Level & (LogLevel.Warning | LogLevel.Error | LogLevel.Fatal)) == LogLevel.None)
            {
                return;
            }
            // the test pilot's own lines
            var line = Convert.ToString(e.Data) ?? "";
            if (line.StartsWith("[MPTEST]", StringComparison.Ordinal))
            {
                return;
            }
            var source = e.Source?.SourceName ?? "";
            // A line is kept if its source name contains "Lodge" in any case, if its text contains
            // "Megin" with exactly that case, or if it contains "power" in any case.
            if (source.IndexOf("Lodge", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("Megin", StringComparison.Ordinal) >= 0
                || line.IndexOf("power", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Lines.Add(source + ": " + line);
            }
        }

        public void Dispose()
        {
        }
    }
}
