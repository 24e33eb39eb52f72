/*
 * Runs a coroutine test suite that reaches the "cysara.lodge" plugin's power forms only through
 * reflection and Harmony's access helpers. The first run finds the plugin, switches its master
 * setting and each form setting on, and stores its assembly in _asm. Every later lookup through T,
 * Prop and Invoke depends on _asm, so the suite stops if that run fails. It then waits for the
 * network and rank, stages the scene, and pins the bosses value, time of day and weather while
 * hiding the HUDs. Each Powers row is then sworn to the server, cast, checked and photographed. A
 * finally block puts the camera, bosses, HUD and environment back, and the last run checks that
 * turning Fylgja off gets the wolf refused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// Test suite for the Lodge's magic forms: each form is approved by the server,
// cast and checked, with screenshots along the way.
internal static class PilotMeginFormsA
{
    /// <summary>
    /// Key under which Register files the suite, and the suite name passed to every t.Run.
    /// </summary>
    private const string S = "meginforms_a";
    /// <summary>
    /// Config section holding the per-form switches; Settings lists its keys, and Off toggles only
    /// "Fylgja".
    /// </summary>
    private const string Section = "Lodge - Forms";
    private static readonly string[] Settings =
        new[] { "Fylgja", "Hollow hall", "Bifrost gate", "Fetch", "Nid curse" };

    // shape, target kind, distance ahead of the foe
    private static readonly string[][] Powers = new[]
    {
        new[] { "fylgja_raven", "foe",  "14" },
        new[] { "fylgja_wolf",  "foe",  "10" },
        new[] { "fylgja_bear",  "foe",  "10" },
        new[] { "hollow_stash", "none", "0" },
        new[] { "hollow_hall",  "none", "0" },
        new[] { "hollow_great", "none", "0" },
        new[] { "bifrost_blink","none", "0" },
        new[] { "bifrost_gate", "none", "0" },
        new[] { "bifrost_call", "none", "0" },
        new[] { "fetch_decoy",  "foe",  "12" },
        new[] { "fetch_twin",   "foe",  "12" },
        new[] { "nid_flee",     "foe",  "9" },
        new[] { "nid_hand",     "foe",  "9" },
        new[] { "nid_great",    "foe",  "9" },
    };

    /// <summary>
    /// Stays null until the first run finds the plugin; until then T returns null, so every
    /// reflective lookup fails.
    /// </summary>
    private static Assembly _asm;

    /// <summary>
    /// The dictionary indexer replaces any suite already stored under the same key instead of
    /// throwing.
    /// </summary>
    internal static void Register()
    {
        TestPilot.Suites[S] = Suite;
    }

    /// <summary>
    /// Looks types up by full name inside the plugin's assembly, so T("PowerDef") asks for
    /// CysaRa.Lodge.PowerDef.
    /// </summary>
    private static Type T(string name)
    {
        return _asm?.GetType("CysaRa.Lodge." + name);
    }

    /// <summary>
    /// Reads a static property; an unknown property gives null, and the callers' (bool) casts then
    /// throw instead of reading false.
    /// </summary>
    private static object Prop(string type, string name)
    {
        var p = AccessTools.Property(T(type), name);
        return p?.GetValue(null);
    }

    /// <summary>
    /// Calls static methods only, with a null target, and throws MissingMethodException so a
    /// renamed method fails with its name rather than a null.
    /// </summary>
    private static object Invoke(string type, string method, params object[] args)
    {
        var m = AccessTools.Method(T(type), method);
        if (m == null) throw new MissingMethodException(type, method);
        return m.Invoke(null, args);
    }

    /// <summary>
    /// Indexes PluginInfos directly, so it throws if the plugin is absent; Suite only calls it
    /// after the loaded check succeeds.
    /// </summary>
    private static ConfigFile Cfg()
    {
        return Chainloader.PluginInfos["cysara.lodge"].Instance.Config;
    }

    /// <summary>
    /// Writes only entries that already exist; an unknown section or key is ignored silently.
    /// </summary>
    private static void Set(string section, string key, object value)
    {
        var d = new ConfigDefinition(section, key);
        if (Cfg().ContainsKey(d))
            Cfg()[d].BoxedValue = value;
    }

    private static IEnumerator Suite(TestPilot t)
    {
        // Declared outside the lambda so TryGetValue can fill it from inside the first run.
        PluginInfo info = null;
        yield return t.Run(S, "Megin loaded with the forms on", c =>
        {
            Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
            // A failed check returns before _asm is set, and the test after this run then ends the
            // whole suite.
            if (!c.Expect(info?.Instance != null, "Lodge not loaded")) return;
            _asm = info.Instance.GetType().Assembly;
            // The master switch is turned on before the individual forms.
            Set("Lodge", "The Lodge", true);
            var missing = new List<string>();
            foreach (var s in Settings)
            {
                var d = new ConfigDefinition(Section, s);
                if (!Cfg().ContainsKey(d)) { missing.Add(s); continue; }
                // Spaces become underscores in the key, so "Hollow hall" is recorded as
                // default_Hollow_hall.
                c.Put("default_" + s.Replace(' ', '_'), Cfg()[d].DefaultValue);
                // Equals(object, object) compares the boxed default with boxed false by value, so
                // only a bool false default passes.
                c.Expect(Equals(Cfg()[d].DefaultValue, false), s + " starts on");
                Cfg()[d].BoxedValue = true;
            }
            // Lists every absent key at once, for example "settings missing: Fetch, Nid curse".
            c.Expect(missing.Count == 0, "settings missing: " + string.Join(", ", missing.ToArray()));
        });
        if (_asm == null) yield break;

        yield return t.Run(S, "Lodge ready and admin max",
            c => Ready(c), 90f);

        yield return t.Run(S, "staged on open ground",
            c => PilotMeginShowcase.Stage(c), 120f);

        // The static Bosses field is swapped for a delegate that always returns 7, and the old
        // value is kept so the finally block can restore it.
        var bosses = AccessTools.Field(T("PowerRules"), "Bosses");
        object kept = bosses?.GetValue(null);
        bosses?.SetValue(null, new Func<int>(() => 7));

        // Camera distance is saved for the finally block, with 4 used when no camera exists.
        var farAway = GameCamera.instance != null
            ? Traverse.Create(GameCamera.instance).Field("m_distance").GetValue<float>() : 4f;
        var env = EnvMan.instance;
        // The environment's own debug-time state is saved here so the finally block can give back
        // exactly what it found.
        var fixedDay = env != null && env.m_debugTimeOfDay;
        var fixedAt = env != null ? env.m_debugTime : 0.5f;
        // The HUD is hidden while the shots are taken, and restored to the state
        // the run found it in.
        var hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
        if (env != null)
        {
            // Time of day is pinned to 0.64 with clear weather so every shot is lit the same way.
            env.m_debugTimeOfDay = true;
            env.m_debugTime = 0.64f;
            env.SetForceEnvironment("Clear");
        }
        // The finally block runs when the iterator completes or is disposed, so an aborted run
        // still restores the scene.
        try
        {
            PilotMeginShowcase.Sharp(true);
            PilotStrays.CalmWind();
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(false);
            if (EnemyHud.instance != null) EnemyHud.instance.gameObject.SetActive(false);
        foreach (var row in Powers)
        {
            var one = row;
            // Column two decides whether a troll is spawned, and column three is parsed
            // invariantly, so "14" becomes 14f whatever the locale.
            yield return t.Run(S, "form " + one[0], c => Showcase(c, one[0],
                one[1] == "foe", float.Parse(one[2], System.Globalization.CultureInfo.InvariantCulture)), 75f);
        }

            // Runs inside the try block so the restoration still follows it.
            yield return t.Run(S, "fylgja off refuses the wolf", c => Off(c), 30f);
        }
        finally
        {
            // Bosses goes back to the kept value, which is null if the field was not found, since
            // the assignment is skipped too.
            bosses?.SetValue(null, kept);
            if (GameCamera.instance != null)
                Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(farAway);
            PilotMeginShowcase.Sharp(false);
            PilotStrays.End();
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(hud);
            // EnemyHud is set active without regard to its earlier state, while the HUD above gets
            // its saved value back.
            if (EnemyHud.instance != null) EnemyHud.instance.gameObject.SetActive(true);
            if (env != null)
            {
                env.m_debugTimeOfDay = fixedDay;
                env.m_debugTime = fixedAt;
                env.SetForceEnvironment("");
            }
        }
    }

    /// <summary>
    /// Polling adds 0.5 to w per wait, so it gives up after 80 polls, about 40 seconds.
    /// </summary>
    private static IEnumerator Ready(TestPilot.Check c)
    {
        float w = 0f;
        while (!(bool)Prop("LodgeNet", "Ready") && w < 40f)
        {
            w += 0.5f;
            yield return new WaitForSeconds(0.5f);
        }
        if (!c.Expect((bool)Prop("LodgeNet", "Ready"), "LodgeNet never got ready")) yield break;

        // The admin command's reply is recorded only as evidence; the rank poll below decides the
        // result.
        c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max"), 300));

        // The new rank may not show at once, so it is polled for a while.
        var me = PilotKit.Me;
        w = 0f;
        // Polls until RankOf returns at least 4 or 20 seconds pass, then expects exactly 4.
        while (Convert.ToInt32(Invoke("Lodge", "RankOf", me)) < 4 && w < 20f)
        {
            w += 0.5f;
            yield return new WaitForSeconds(0.5f);
        }
        c.Put("rank", Invoke("Lodge", "RankOf", me));
        c.Expect(Convert.ToInt32(Invoke("Lodge", "RankOf", me)) == 4, "rank did not reach Meistari");
    }

    /// <summary>
    /// Builds the definition by reflection, which needs a parameterless constructor, and fills its
    /// fields by name: the given slot and shape, a "key" trigger and the "megin" element.
    /// </summary>
    private static object Def(int slot, string shape)
    {
        var d = Activator.CreateInstance(T("PowerDef"));
        Traverse.Create(d).Field("slot").SetValue(slot);
        Traverse.Create(d).Field("trigger").SetValue("key");
        Traverse.Create(d).Field("shape").SetValue(shape);
        Traverse.Create(d).Field("element").SetValue("megin");
        return d;
    }

    /// <summary>
    /// Saves a one-slot PowerSet for the local player, forces a new hello, then waits up to 5
    /// seconds in 0.25 second steps for Approved(0). It never fails by itself; callers read
    /// Approved again and judge.
    /// </summary>
    private static IEnumerator Swear(object def)
    {
        var p = PilotKit.Me;
        var set = Activator.CreateInstance(T("PowerSet"));
        Traverse.Create(set).Field("slots").GetValue<System.Collections.IList>().Add(def);
        Invoke("Lodge", "SavePowers", p, set);
        // A fresh greeting, because the retry throttle would otherwise hold the answer.
        Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
        Invoke("LodgeNet", "SendHello");
        for (float w = 0f; w < 5f && !(bool)Invoke("LodgeNet", "Approved", 0); w += 0.25f)
            yield return new WaitForSeconds(0.25f);
    }

    /// <summary>
    /// Sets megin to its maximum and clears cooldowns, so casting is not blocked by either; errors
    /// from Cooldowns.Clear are swallowed so a cast can still follow.
    /// </summary>
    private static void Fill(Player p)
    {
        Traverse.Create(Invoke("Lodge", "State", p))
            .Field("megin").SetValue(Convert.ToSingle(Invoke("Lodge", "MeginMax", p)));
        try
        {
            Invoke("Cooldowns", "Clear", p, 0);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Camera distance is capped at 8 or the camera's maximum, whichever is smaller, so a maximum
    /// of 6 gives 6. God mode stays on until Off turns it off.
    /// </summary>
    private static void Frame(Player p)
    {
        if (GameCamera.instance != null)
            Traverse.Create(GameCamera.instance).Field("m_distance")
                .SetValue(Mathf.Min(8f, GameCamera.instance.m_maxDistance));
        p.SetGodMode(true);
    }

    private static void Aim(Player p, Vector3 at)
    {
        // The chest of the mark, which is what a caster names. Looking at the feet
        // would aim the ray underground and strike nothing.
        PilotDev5.Face(p, at);
        // The direction runs from the eye point, and is skipped when shorter than 0.1 units (a
        // squared length of 0.01) so a near-zero vector is never normalized.
        var dir = at - p.GetEyePoint();
        if (dir.sqrMagnitude > 0.01f) p.SetLookDir(dir.normalized, 0f);
    }

    /// <summary>
    /// Counts characters whose network data stores this exact shape under the hashed form key;
    /// characters without a valid ZNetView are skipped.
    /// </summary>
    private static int Beings(string shape)
    {
        int key = StringExtensionMethods.GetStableHashCode("MPL_FA_Form");
        int n = 0;
        foreach (var c in Character.GetAllCharacters())
        {
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv != null && nv.IsValid() && nv.GetZDO().GetString(key, "") == shape) n++;
        }
        return n;
    }

    private static int Dismiss()
    {
        // Removes every summoned form and returns the number taken down.
        int key = StringExtensionMethods.GetStableHashCode("MPL_FA_Form");
        int n = 0;
        // Iterates over a copy so removing characters cannot disturb the enumeration.
        foreach (var c in new List<Character>(Character.GetAllCharacters()))
        {
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            // Any non-empty form value counts, so forms of every shape are removed.
            if (nv != null && nv.IsValid() && nv.GetZDO().GetString(key, "") != "")
            {
                PilotKit.Remove(c.gameObject);
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// Counts scene transforms whose names start with the prefix, matched case-sensitively.
    /// </summary>
    private static int Named(string prefix)
    {
        int n = 0;
        foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(
                     FindObjectsSortMode.None))
            if (t != null && t.name.StartsWith(prefix, StringComparison.Ordinal)) n++;
        return n;
    }

    /// <summary>
    /// Refills before casting so megin and cooldowns never cause the result, and records the
    /// Blocked reason only when the cast fails.
    /// </summary>
    private static bool Cast(TestPilot.Check c, Player p, string label)
    {
        Fill(p);
        bool ok = (bool)Invoke("Caster", "Cast", 0);
        c.Put(label, ok);
        if (!ok) c.Put(label + "_blocked", Invoke("Caster", "Blocked", 0));
        return ok;
    }

    /// <summary>
    /// Each form gets the same sequence: approval, optional target, aim, cast, screenshots, then
    /// shape-specific checks, with the troll removed at the end.
    /// </summary>
    private static IEnumerator Showcase(TestPilot.Check c, string shape, bool foe, float ahead)
    {
        var p = PilotKit.Me;
        Frame(p);
        yield return Swear(Def(0, shape));
        bool ok = (bool)Invoke("LodgeNet", "Approved", 0);
        c.Put("approved", ok);
        if (!c.Expect(ok, shape + " was not approved by the server")) yield break;

        // Earlier forms are cleared before the gate so the count recorded reflects what was still
        // standing.
        if (shape == "bifrost_gate") c.Put("dismissed", Dismiss());

        PilotMeginShowcase.SunBehind(p);

        // Foe forms get a troll at the row's distance ahead; the others aim at a point 10 units
        // ahead.
        Character target = foe ? PilotDev5.Foe("Troll", ahead, 0f) : null;
        yield return new WaitForSeconds(0.6f);
        Aim(p, target != null ? target.GetCenterPoint() : PilotKit.Ahead(10f, 0f));
        var start = p.transform.position;
        bool cast = Cast(c, p, "cast");
        // bifrost_call is expected to fail, because no other hunter is near on this staged ground.
        if (shape != "bifrost_call")
            c.Expect(cast, shape + " would not cast");
        else
            c.Expect(!cast, "the call cast with no other hunter near");

        // Hollow forms skip the three-quarter framing that the other shapes get.
        if (!shape.StartsWith("hollow", StringComparison.Ordinal))
            PilotMeginSigs.ThreeQuarter(p, target != null
                ? target.transform.position : PilotKit.Ahead(10f, 0f));
        yield return new WaitForSeconds(0.15f);
        yield return PilotDev5.Shot("meginforms_a_" + shape + "_cast", c);
        if (shape == "bifrost_gate")
            yield return PilotDev5.Shot("meginforms_a_" + shape + "_open", c);
        if (shape.StartsWith("fetch", StringComparison.Ordinal))
            yield return PilotDev5.Shot("meginforms_a_" + shape + "_rune", c);

        switch (shape)
        {
            case "fylgja_raven":
                c.Put("raven_flying", Named("MPL_FA_Raven"));
                yield return new WaitForSeconds(1.2f);
                yield return PilotDev5.Shot("meginforms_a_" + shape + "_flight", c);
                yield return new WaitForSeconds(2.2f);
                c.Put("rune_marks", Named("MPL_FA_Rune"));
                c.Expect(Named("MPL_FA_Rune") > 0, "the raven marked nothing");
                break;
            case "fylgja_wolf":
            case "fylgja_bear":
            case "fetch_decoy":
            case "fetch_twin":
                yield return new WaitForSeconds(2f);
                c.Put("beings", Beings(shape));
                c.Expect(Beings(shape) > 0, shape + " brought nothing");
                if (shape.StartsWith("fetch", StringComparison.Ordinal))
                {
                    c.Put("doubles", Named("MPL_FA_Double"));
                    c.Expect(Named("MPL_FA_Double") > 0, "the fetch did not take your look");
                }
                yield return PilotDev5.Shot("meginforms_a_" + shape + "_beside", c);
                yield return new WaitForSeconds(3f);
                yield return PilotDev5.Shot("meginforms_a_" + shape + "_fight", c);
                break;
            case "hollow_stash":
                yield return new WaitForSeconds(0.8f);
                c.Put("chest_open", InventoryGui.IsVisible());
                c.Expect((bool)Prop("FormChest", "Open"), "the stash chest did not come");
                yield return PilotDev5.Shot("meginforms_a_" + shape + "_open", c);
                Invoke("FormChest", "Remove");
                break;
            case "hollow_great":
            case "hollow_hall":
                yield return new WaitForSeconds(3.5f);
                c.Put("height", p.transform.position.y);
                // The hall counts as reached only when the player's height is above 4100.
                c.Expect(p.transform.position.y > 4100f, "you did not reach the hall");
                yield return PilotDev5.Shot("meginforms_a_" + shape + "_inside", c);
                Invoke("HollowHall", "Leave", p);
                yield return new WaitForSeconds(3.5f);
                // After Leave, the player must be back within 3 units of where the cast began.
                c.Put("back_gap", Vector3.Distance(p.transform.position, start));
                c.Expect(Vector3.Distance(p.transform.position, start) < 3f,
                    "the hall did not send you back");
                break;
            case "bifrost_blink":
                c.Put("moved", Vector3.Distance(p.transform.position, start));
                c.Expect(Vector3.Distance(p.transform.position, start) > 2f,
                    "the blink did not move you");
                yield return PilotDev5.Shot("meginforms_a_" + shape + "_after", c);
                break;
            case "bifrost_gate":
                yield return new WaitForSeconds(1f);
                // The player is moved 25 units forward, and a second cast must bring them back
                // within 3 units of the start.
                p.transform.position = start + p.transform.forward * 25f;
                yield return new WaitForSeconds(1f);
                Cast(c, p, "cast_back");
                yield return new WaitForSeconds(0.2f);
                yield return PilotDev5.Shot("meginforms_a_" + shape + "_cross", c);
                yield return new WaitForSeconds(3f);
                c.Put("back_gap", Vector3.Distance(p.transform.position, start));
                c.Expect(Vector3.Distance(p.transform.position, start) < 3f,
                    "the gate mark did not bring you back");
                break;
            case "nid_flee":
            case "nid_hand":
            case "nid_great":
                yield return new WaitForSeconds(0.6f);
                c.Put("rune_marks", Named("MPL_FA_Rune"));
                c.Expect(Named("MPL_FA_Rune") > 0, "no rune mark on the foe");
                yield return PilotDev5.Shot("meginforms_a_" + shape + "_mark", c);
                break;
        }
        yield return new WaitForSeconds(1f);
        // Only the target is removed here; summoned forms stay until the gate case calls Dismiss.
        if (target != null) PilotKit.Remove(target.gameObject);
    }

    // -- fylgja off: the wolf must be refused while the setting is off

    private static IEnumerator Off(TestPilot.Check c)
    {
        Set(Section, "Fylgja", false);
        yield return Swear(Def(0, "fylgja_wolf"));
        bool ok = (bool)Invoke("LodgeNet", "Approved", 0);
        c.Put("approved_with_fylgja_off", ok);
        c.Expect(!ok, "the wolf was approved with Fylgja off");
        Set(Section, "Fylgja", true);
        PilotKit.Me.SetGodMode(false);
    }
}
