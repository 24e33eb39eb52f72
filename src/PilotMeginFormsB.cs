/*
 * Runs a scripted showcase suite against a lodge plugin that is reached only through reflection.
 * The first check finds the plugin by its BepInEx GUID, stores its assembly and switches on five
 * form settings. The next checks wait for the network and the top rank, and stage the scene. Then,
 * for each row of Powers, the suite saves a single-slot power, waits for server approval, casts
 * it, checks the effect for that row's mode and takes screenshots. Camera distance, time of day,
 * HUD visibility and the Bosses delegate are saved before the showcases and restored in a finally
 * block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

internal static class PilotMeginFormsB
{
    /// <summary>
    /// Key the suite is registered under, and the first argument to every t.Run, so each check is
    /// filed under it.
    /// </summary>
    private const string S = "meginformsb";

    /// <summary>
    /// Set by the first check in Suite; until then T returns null for every name.
    /// </summary>
    private static Assembly _asm;

    /// <summary>
    /// Matched against config keys by Key alone, in any section; each one must exist, must default
    /// to false, and is switched on before the showcases.
    /// </summary>
    private static readonly string[] Settings =
    {
        "Bound will forms", "Galdr song forms", "Draugr oath forms",
        "Vengeance store forms", "Cleansing fire forms"
    };

    /// <summary>
    /// Each row is shape, mode and foe prefab name. The mode chooses the Showcase branch that
    /// places foes and checks the result; an empty foe name places no foe, and every bind row names
    /// one.
    /// </summary>
    private static readonly string[][] Powers =
    {
        new[] { "taumr", "bind", "Boar" },
        new[] { "beizl", "bind", "Troll" },
        new[] { "valtr", "roll", "Troll" },
        new[] { "graedi", "song", "" },
        new[] { "vardlokkur", "song", "" },
        new[] { "byrr", "song", "" },
        new[] { "andlat", "fall", "Greydwarf" },
        new[] { "aptrgangr", "fall", "Greydwarf" },
        new[] { "haugvord", "fall", "" },
        new[] { "hefnd", "store", "Greydwarf" },
        new[] { "heipt", "store", "" },
        new[] { "blodhefnd", "store", "Greydwarf" },
        new[] { "vigeldr", "cleanse", "Ghost" },
        new[] { "hreinsun", "cleanse", "Draugr" },
        new[] { "soleldr", "cleanse", "Wraith" },
    };

    internal static void Register()
    {
        TestPilot.Suites[S] = Suite;
    }

    /// <summary>
    /// Prefixes the namespace, so callers pass short names such as "Lodge" or "LodgeNet".
    /// </summary>
    private static Type T(string name) { return _asm?.GetType("CysaRa.Lodge." + name); }
    /// <summary>
    /// Reads a static property and yields null when the property is not found.
    /// </summary>
    private static object Prop(string type, string name) { return AccessTools.Property(T(type), name)?.GetValue(null); }

    /// <summary>
    /// Throws MissingMethodException instead of returning null, so a missing method surfaces as an
    /// exception inside the running check.
    /// </summary>
    private static object Invoke(string type, string method, params object[] args)
    {
        MethodInfo m = AccessTools.Method(T(type), method);
        if (m == null) throw new MissingMethodException(type, method);
        return m.Invoke(null, args);
    }

    /// <summary>
    /// Looks the plugin up again on every call; the dictionary indexer throws KeyNotFoundException
    /// if the GUID is not loaded.
    /// </summary>
    private static ConfigFile Cfg()
    {
        var info = Chainloader.PluginInfos["cysara.lodge"];
        return info.Instance.Config;
    }

    /// <summary>
    /// Does nothing when the section and key pair is absent.
    /// </summary>
    private static void Set(string section, string key, object value)
    {
        var def = new ConfigDefinition(section, key);
        if (Cfg().ContainsKey(def)) Cfg()[def].BoxedValue = value;
    }

    private static IEnumerator Suite(TestPilot t)
    {
        PluginInfo info = null;
        yield return t.Run(S, "Megin loaded with the five form settings on", c =>
        {
            Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
            // Records each declared default, expects it to be false, then forces the value on;
            // absent keys are gathered and fail together in one expectation after the loop.
            if (!c.Expect(info?.Instance != null, "Lodge not loaded")) return;
            _asm = info.Instance.GetType().Assembly;
            Set("Lodge", "The Lodge", true);
            var missing = new List<string>();
            foreach (var key in Settings)
            {
                var def = Cfg().Keys.FirstOrDefault(k => k.Key == key);
                if (def == null) { missing.Add(key); continue; }
                c.Put("default_" + key.Replace(' ', '_'), Cfg()[def].DefaultValue);
                c.Expect(Equals(Cfg()[def].DefaultValue, false), key + " starts on");
                Cfg()[def].BoxedValue = true;
            }
            c.Expect(missing.Count == 0, "settings missing: " + string.Join(", ", missing));
        });
        // Without the assembly no reflected type can be resolved, so the suite ends after the
        // first check.
        if (_asm == null) yield break;

        yield return t.Run(S, "Lodge ready and admin max", c => Ready(c), 90f);
        yield return t.Run(S, "staged on open ground", c => PilotMeginShowcase.Stage(c), 120f);

        // Swaps the static Bosses delegate for one that returns 7 during the showcases; the old
        // value is put back in finally.
        var bosses = AccessTools.Field(T("PowerRules"), "Bosses");
        var kept = bosses?.GetValue(null);
        bosses?.SetValue(null, (Func<int>)(() => 7));
        // Fallbacks of 4 and 0.5 are saved when the camera or the environment manager is absent.
        float far = GameCamera.instance != null ? Traverse.Create(GameCamera.instance).Field("m_distance").GetValue<float>() : 4f;
        var env = EnvMan.instance;
        bool fixedDay = env != null && env.m_debugTimeOfDay;
        float fixedAt = env != null ? env.m_debugTime : 0.5f;
        bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
        // Suite is an iterator, so the finally block runs when the coroutine finishes, throws, or
        // is disposed early.
        try
        {
            // Pins the clock at 0.64 of the day and forces the Clear environment for every
            // showcase.
            if (env != null) { env.m_debugTimeOfDay = true; env.m_debugTime = 0.64f; env.SetForceEnvironment("Clear"); }
            PilotMeginShowcase.Sharp(true);
            PilotStrays.CalmWind();
            Huds(false);
            foreach (var p in Powers)
            {
                // p is the foreach variable, so each lambda captures its own row rather than the
                // last one.
                yield return t.Run(S, "form " + p[0], c => Showcase(c, p[0], p[1], p[2]), 60f);
            }
            // Runs after every showcase because it turns Bound will forms off; Off turns the
            // setting back on.
            yield return t.Run(S, "bound will off refuses taumr", c => Off(c), 30f);
        }
        finally
        {
            bosses?.SetValue(null, kept);
            if (GameCamera.instance != null) Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(far);
            PilotKit.Me?.SetGodMode(false);
            PilotMeginShowcase.Sharp(false);
            PilotStrays.End();
            Huds(hud);
            // Forces the enemy HUD active even if it was hidden before, after Huds(hud) has set it
            // to the saved player-HUD state.
            if (EnemyHud.instance != null) EnemyHud.instance.gameObject.SetActive(true);
            if (env != null) { env.m_debugTimeOfDay = fixedDay; env.m_debugTime = fixedAt; env.SetForceEnvironment(""); }
        }
    }

    private static void Huds(bool on)
    {
        if (Hud.instance != null) Hud.instance.gameObject.SetActive(on);
        if (EnemyHud.instance != null) EnemyHud.instance.gameObject.SetActive(on);
    }

    private static void Look(Player p, Character aimed)
    {
        // Turns the player three-quarter onto the target, or onto a point 6 ahead when there is
        // none. The camera distance is then capped at 6 with a target and 5 without.
        PilotMeginSigs.ThreeQuarter(p, aimed != null ? aimed.transform.position : PilotKit.Ahead(6f, 0f));
        Distance(aimed != null ? 6f : 5f);
    }

    private static void Distance(float most)
    {
        // Never exceeds the camera's own maximum: a request of 6 with m_maxDistance 4 sets 4.
        if (GameCamera.instance != null) Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(Mathf.Min(most, GameCamera.instance.m_maxDistance));
    }

    private static IEnumerator Ready(TestPilot.Check c)
    {
        // Polls every half second, up to 40 s for LodgeNet.Ready. After the admin command it polls
        // up to 20 s more for rank 4, then records rank and affinity.
        float waited = 0f;
        while (!(bool)Prop("LodgeNet", "Ready") && waited < 40f) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
        if (!c.Expect((bool)Prop("LodgeNet", "Ready"), "LodgeNet never got ready")) yield break;
        c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max"), 300));
        var p = PilotKit.Me;
        waited = 0f;
        while (Convert.ToInt32(Invoke("Lodge", "RankOf", p)) < 4 && waited < 20f) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
        c.Put("rank", Invoke("Lodge", "RankOf", p));
        c.Put("affinity", Invoke("Lodge", "AffinityOf", p));
        c.Expect(Convert.ToInt32(Invoke("Lodge", "RankOf", p)) == 4, "rank did not reach Meistari");
    }

    private static object Def(int slot, string shape)
    {
        // Sets the fields by name, so the power definition type needs no compile-time reference.
        var def = Activator.CreateInstance(T("PowerDef"));
        Traverse.Create(def).Field("slot").SetValue(slot);
        Traverse.Create(def).Field("trigger").SetValue("key");
        Traverse.Create(def).Field("shape").SetValue(shape);
        Traverse.Create(def).Field("element").SetValue("megin");
        return def;
    }

    private static IEnumerator Swear(object def)
    {
        // Saves a power set holding only def and sets _helloAt to -10 before SendHello. It then
        // polls Approved(0) every 0.25 s for at most 5 s and returns quietly either way, leaving
        // the caller to check approval.
        Player p = PilotKit.Me;
        object set = Activator.CreateInstance(T("PowerSet"));
        Traverse.Create(set).Field("slots").GetValue<System.Collections.IList>().Add(def);
        Invoke("Lodge", "SavePowers", p, set);
        Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
        Invoke("LodgeNet", "SendHello");
        for (float w = 0f; w < 5f && !(bool)Invoke("LodgeNet", "Approved", 0); w += 0.25f)
            yield return new WaitForSeconds(0.25f);
    }

    private static void Fill(Player p)
    {
        // Sets stored megin to MeginMax so every cast starts full; any exception from clearing
        // cooldowns is swallowed.
        Traverse.Create(Invoke("Lodge", "State", p)).Field("megin").SetValue(Convert.ToSingle(Invoke("Lodge", "MeginMax", p)));
        try { Invoke("Cooldowns", "Clear", p, 0); } catch (Exception) { }
    }

    private static void Frame(Player p)
    {
        // Pulls the camera to at most 8 and turns god mode on; god mode is turned off only in
        // Suite's finally.
        if (GameCamera.instance != null) Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(Mathf.Min(8f, GameCamera.instance.m_maxDistance));
        p.SetGodMode(true);
    }

    private static void Aim(Player p, Vector3 at)
    {
        PilotDev5.Face(p, at);
        Vector3 d = at - p.GetEyePoint();
        // A target within 0.1 m of the eye (squared distance 0.01) leaves the look direction
        // unchanged rather than normalizing a near-zero vector.
        if (d.sqrMagnitude > 0.01f) p.SetLookDir(d.normalized);
    }

    private static int Lines()
    {
        // Counts live line renderers whose names start with either prefix; Showcase records the
        // count without checking it.
        return UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).Count(l =>
            l != null && (l.name.StartsWith("MPL_MeginRing", StringComparison.Ordinal)
                          || l.name.StartsWith("MPL_MeginStreak", StringComparison.Ordinal)));
    }

    private static bool Wears(Player p, string status)
    {
        // Matches the status effect's object name exactly.
        return p.GetSEMan().GetStatusEffects().Any(s => s != null && s.name == status);
    }
    private static IEnumerator Showcase(TestPilot.Check c, string shape, string mode, string foeName)
    {
        // Flow for each power: frame the view, swear the power and require approval, place foes,
        // cast slot 0, run the mode's checks and shots, then remove the spawned foes.
        var p = PilotKit.Me;
        Frame(p);
        yield return Swear(Def(0, shape));
        bool approved = (bool)Invoke("LodgeNet", "Approved", 0);
        c.Put("approved", approved);
        if (!c.Expect(approved, shape + " was not approved by the server")) yield break;
        PilotMeginShowcase.SunBehind(p);

        var made = new List<GameObject>();
        Character aimed = null, hung = null;
        if (mode == "bind")
        {
            // The spawned foe is the bind target; a second foe, a Greydwarf, is added through
            // PilotDev5.Foe.
            var foe = PilotKit.Spawn(foeName, PilotKit.Ahead(6f, 0f), 1);
            aimed = foe != null ? foe.GetComponent<Character>() : null;
            hung = PilotDev5.Foe("Greydwarf", 10f, 2f);
        }
        else if (foeName.Length > 0)
        {
            hung = PilotDev5.Foe(foeName, mode == "roll" ? 12f : 3.5f, 0f);
        }
        if (aimed != null) made.Add(aimed.gameObject);
        if (hung != null) made.Add(hung.gameObject);
        // Adds three ills by stable hash so the cleanse branch can later expect all three gone.
        if (mode == "cleanse")
        {
            foreach (var name in new[] { "Wet", "Poison", "Smoked" })
                p.GetSEMan().AddStatusEffect(StringExtensionMethods.GetStableHashCode(name), true);
            c.Put("ills_before", string.Join(",", p.GetSEMan().GetStatusEffects().Select(s => s.name).ToArray()));
        }

        yield return new WaitForSeconds(0.6f);
        // Aims at the bind target first, then at the other foe, then at a point 8 ahead.
        Character aim = aimed ?? hung;
        Aim(p, aim != null ? aim.GetCenterPoint() : PilotKit.Ahead(8f, 0f));
        Fill(p);
        bool cast = (bool)Invoke("Caster", "Cast", 0);
        c.Put("cast", cast);
        // On failure the message carries Caster.Blocked(0).
        c.Expect(cast, shape + " would not cast: " + Invoke("Caster", "Blocked", 0));
        Look(p, aim);
        yield return new WaitForSeconds(0.1f);
        yield return PilotDev5.Shot("meginformsb_" + shape + "_cast", c);

        switch (mode)
        {
            case "roll":
                yield return new WaitForSeconds(0.4f);
                yield return PilotDev5.Shot("meginformsb_" + shape + "_roll", c);
                yield return new WaitForSeconds(0.6f);
                yield return PilotDev5.Shot("meginformsb_" + shape + "_impact", c);
                break;
            case "song":
                yield return new WaitForSeconds(0.5f);
                // The status name capitalises the shape's first letter: vardlokkur expects
                // MPL_FB_SE_Vardlokkur.
                c.Put("song_on_me", Wears(p, "MPL_FB_SE_" + char.ToUpperInvariant(shape[0]) + shape.Substring(1)));
                c.Expect(Wears(p, "MPL_FB_SE_" + char.ToUpperInvariant(shape[0]) + shape.Substring(1)),
                    shape + " did not reach the singer");
                yield return PilotDev5.Shot("meginformsb_" + shape + "_song", c);
                break;
            case "fall":
                c.Put("armed", Wears(p, "MPL_FB_SE_Eidr"));
                c.Expect(Wears(p, "MPL_FB_SE_Eidr"), shape + " was not sworn");
                // Calls Fell directly after checking for the Eidr status, then shoots twice, 0.4 s
                // and 1.9 s later.
                Invoke("DraugrOath", "Fell", p);
                yield return new WaitForSeconds(0.4f);
                yield return PilotDev5.Shot("meginformsb_" + shape + "_fall", c);
                yield return new WaitForSeconds(1.5f);
                yield return PilotDev5.Shot("meginformsb_" + shape + "_after", c);
                break;
            case "store":
                // Banks 80 and records the result; blodhefnd waits 8 s for its release shot, the
                // other store rows wait 6 s.
                c.Put("banked", Invoke("VengeanceStore", "Bank", 80f));
                yield return new WaitForSeconds(0.3f);
                yield return PilotDev5.Shot("meginformsb_" + shape + "_gather", c);
                yield return new WaitForSeconds(shape == "blodhefnd" ? 8f : 6f);
                yield return PilotDev5.Shot("meginformsb_" + shape + "_release", c);
                break;
            case "cleanse":
                yield return new WaitForSeconds(0.3f);
                c.Put("ills_after", string.Join(",", p.GetSEMan().GetStatusEffects().Select(s => s.name).ToArray()));
                c.Expect(!Wears(p, "Wet") && !Wears(p, "Poison") && !Wears(p, "Smoked"),
                    shape + " left ills: " + string.Join(",", p.GetSEMan().GetStatusEffects().Select(s => s.name).ToArray()));
                yield return PilotDev5.Shot("meginformsb_" + shape + "_fire", c);
                break;
            case "bind":
                yield return new WaitForSeconds(1f);
                c.Put("bound_tamed", aimed != null && aimed.IsTamed());
                c.Expect(aimed != null && aimed.IsTamed(), shape + " did not bind the " + foeName);
                yield return PilotDev5.Shot("meginformsb_" + shape + "_bound", c);
                // Waits 10 s for taumr and 12 s for beizl before expecting release. A destroyed
                // target compares equal to null, so it also counts as released.
                yield return new WaitForSeconds(shape == "taumr" ? 10f : 12f);
                c.Put("released", aimed != null && !aimed.IsTamed());
                c.Expect(aimed == null || !aimed.IsTamed(), shape + " did not let the " + foeName + " go");
                break;
        }
        int lines = Lines();
        c.Put("lines", lines);
        // Leaves 1.5 s before the spawned foes are removed.
        yield return new WaitForSeconds(1.5f);
        foreach (var o in made)
            if (o != null) PilotKit.Remove(o);
    }

    private static IEnumerator Off(TestPilot.Check c)
    {
        // Checks that the server refuses taumr while its setting is off, then restores the
        // setting.
        Set("Lodge", "Bound will forms", false);
        yield return Swear(Def(0, "taumr"));
        bool approved = (bool)Invoke("LodgeNet", "Approved", 0);
        c.Put("approved_with_bind_off", approved);
        c.Expect(!approved, "taumr was approved with Bound will forms off");
        Set("Lodge", "Bound will forms", true);
    }
}
