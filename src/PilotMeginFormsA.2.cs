/*
 * Registers a test suite that drives the lodge plugin through reflection and checks each Megin
 * form end to end. The first step finds the plugin, stores its assembly in _asm and switches on
 * the lodge and every form setting; every later reflective helper depends on that field. The suite
 * then waits for the network layer and admin rank, raises the boss count and records the camera
 * distance. Next, for each row of Powers, it swears a single-slot power set, waits for server
 * approval, casts and checks the shape-specific outcome with screenshots. A final step checks that
 * disabling Fylgja makes the server refuse a wolf, and a finally block restores the boss count and
 * camera distance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The first of the Megin forms. One module at a time is turned on, a form is sworn
    /// through the real request, the thing is cast, and it is watched to the end.
    /// </summary>
    internal static class PilotMeginFormsA
    {
        /// <summary>
        /// Key under which Suite is registered and the suite name passed to every t.Run call.
        /// </summary>
        const string S = "meginforms_a";
        /// <summary>
        /// Config section holding the five toggles in Settings; Off writes the Fylgja toggle in the
        /// same section.
        /// </summary>
        const string Section = "Lodge - Forms";

        internal static void Register()
        {
            // The method group is cast to a Func delegate so it can be stored in the Suites table;
            // assigning by key replaces any earlier entry under the same name.
            TestPilot.Suites[S] = (Func<TestPilot, IEnumerator>)Suite;
        }

        /// <summary>
        /// Filled only in the first step of Suite; until then T returns null, so the other
        /// reflective helpers have no type to look in.
        /// </summary>
        static Assembly _asm;
        /// <summary>
        /// Config keys under Section; the first step requires each one to exist and to default to
        /// false, then switches it on.
        /// </summary>
        static readonly string[] Settings = { "Fylgja", "Hollow hall", "Bifrost gate", "Fetch", "Nid curse" };

        /// <summary>
        /// Each row holds the shape, "foe" when a Troll target is spawned, and the spawn distance
        /// as an invariant-culture number, e.g. {"fylgja_raven","foe","14"} gives foe true and 14
        /// metres ahead. Rows run in this order.
        /// </summary>
        static readonly string[][] Powers =
        {
            new[] { "fylgja_raven", "foe", "14" },
            new[] { "fylgja_wolf", "foe", "10" },
            new[] { "fylgja_bear", "foe", "10" },
            new[] { "hollow_stash", "none", "0" },
            new[] { "hollow_hall", "none", "0" },
            new[] { "hollow_great", "none", "0" },
            new[] { "bifrost_blink", "none", "0" },
            new[] { "bifrost_gate", "none", "0" },
            new[] { "bifrost_call", "none", "0" },
            new[] { "fetch_decoy", "foe", "12" },
            new[] { "fetch_twin", "foe", "12" },
            new[] { "nid_flee", "foe", "9" },
            new[] { "nid_hand", "foe", "9" },
            new[] { "nid_great", "foe", "9" },
        };

        static Type T(string name)
        {
            // Types are looked up under the CysaRa.Lodge namespace, e.g. T("LodgeNet") resolves
            // "CysaRa.Lodge.LodgeNet".
            return _asm?.GetType("CysaRa.Lodge." + name);
        }

        static object Prop(string type, string name)
        {
            // Only static properties are read, hence GetValue(null); a missing property yields
            // null.
            var p = AccessTools.Property(T(type), name);
            return p?.GetValue(null);
        }

        static object Invoke(string type, string method, params object[] args)
        {
            var m = AccessTools.Method(T(type), method);
            // A missing method throws here, naming the type and method, instead of returning null
            // to the caller.
            if (m == null) { throw new MissingMethodException(type, method); }
            return m.Invoke(null, args);
        }

        static BepInEx.Configuration.ConfigFile Cfg()
        {
            // The indexer requires the plugin to be loaded; the first step checks this with
            // TryGetValue before any Set call.
            var info = BepInEx.Bootstrap.Chainloader.PluginInfos["cysara.lodge"];
            return info.Instance.Config;
        }

        static void Set(string section, string key, object value)
        {
            var d = new BepInEx.Configuration.ConfigDefinition(section, key);
            // Keys that are not registered are skipped silently, so Set on an absent setting
            // changes nothing.
            if (Cfg().ContainsKey(d)) { Cfg()[d].BoxedValue = value; }
        }

        static IEnumerator Suite(TestPilot t)
        {
            BepInEx.PluginInfo info = null;
            yield return t.Run(S, "Megin loaded with the forms on", c =>
            {
                BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
                // Returning here leaves _asm null, and the check after this step then ends the
                // whole suite.
                if (!c.Expect(info?.Instance != null, "Lodge not loaded")) { return; }
                _asm = info.Instance.GetType().Assembly;
                // The master lodge switch is turned on before the individual forms.
                Set("Lodge", "The Lodge", true);
                var missing = new List<string>();
                foreach (var key in Settings)
                {
                    var d = new BepInEx.Configuration.ConfigDefinition(Section, key);
                    if (!Cfg().ContainsKey(d)) { missing.Add(key); continue; }
                    // Spaces become underscores in the recorded key, e.g. "Hollow hall" is stored
                    // as "default_Hollow_hall".
                    c.Put("default_" + key.Replace(' ', '_'), Cfg()[d].DefaultValue);
                    // A default that is not false is recorded as a failure, but the setting is
                    // still forced on below.
                    c.Expect(Equals(Cfg()[d].DefaultValue, false), key + " starts on");
                    Cfg()[d].BoxedValue = true;
                }
                c.Expect(missing.Count == 0, "settings missing: " + string.Join(", ", missing.ToArray()));
            });
            if (_asm == null) { yield break; }

            yield return t.Run(S, "Lodge ready and admin max", c => Ready(c), 90f);

            // The boss count is held risen for the showcase and put back afterwards.
            var bosses = AccessTools.Field(T("PowerRules"), "Bosses");
            // The old value is kept so the finally block can restore it; the replacement delegate
            // always returns 7.
            var kept = bosses?.GetValue(null);
            bosses?.SetValue(null, new Func<int>(() => 7));
            // The camera is pulled in so each cast reads against the thing itself. The
            // distance is wound back afterwards so the next suite starts as it found it.
            float far = GameCamera.instance != null
                ? Traverse.Create(GameCamera.instance).Field("m_distance").GetValue<float>() : 4f;

            // The finally block puts the boss count and camera distance back when the loop ends or
            // the iterator is disposed.
            try
            {
                foreach (var defn in Powers)
                {
                    // Each lambda captures its own row, so every step sees the shape it was built
                    // for.
                    var one = defn;
                    yield return t.Run(S, "form " + one[0], c => Showcase(c, one[0],
                        one[1] == "foe", float.Parse(one[2], System.Globalization.CultureInfo.InvariantCulture)), 75f);
                }
                // Runs last because it turns Fylgja off before restoring it and also drops god
                // mode.
                yield return t.Run(S, "fylgja off refuses the wolf", c => Off(c), 30f);
            }
            finally
            {
                bosses?.SetValue(null, kept);
                if (GameCamera.instance != null)
                {
                    Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(far);
                }
            }
        }

        static IEnumerator Ready(TestPilot.Check c)
        {
            float waited = 0f;
            // Polls every half second; waited sums the requested waits, so this gives up after 80
            // polls, about 40 seconds.
            while (!(bool)Prop("LodgeNet", "Ready") && waited < 40f) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            if (!c.Expect((bool)Prop("LodgeNet", "Ready"), "LodgeNet never got ready")) { yield break; }
            c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max"), 300));
            var me = PilotKit.Me;
            waited = 0f;
            // Rank 4 is the level the failure message calls Meistari; polling stops after 40
            // half-second waits.
            while (Convert.ToInt32(Invoke("Lodge", "RankOf", me)) < 4 && waited < 20f)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            c.Put("rank", Invoke("Lodge", "RankOf", me));
            c.Expect(Convert.ToInt32(Invoke("Lodge", "RankOf", me)) == 4, "rank did not reach Meistari");
        }

        /// <summary>
        /// Builds a key-triggered megin PowerDef for one slot; every caller uses slot 0.
        /// </summary>
        static object Def(int slot, string shape)
        {
            var d = Activator.CreateInstance(T("PowerDef"));
            Traverse.Create(d).Field("slot").SetValue(slot);
            Traverse.Create(d).Field("trigger").SetValue("key");
            Traverse.Create(d).Field("shape").SetValue(shape);
            Traverse.Create(d).Field("element").SetValue("megin");
            return d;
        }

        /// <summary>
        /// Swears the form through the real request: the player sends it, the server
        /// checks it, and only then is the slot there to be cast from.
        /// </summary>
        static IEnumerator Swear(object def)
        {
            var me = PilotKit.Me;
            // A fresh PowerSet holding only this def is saved, so each form replaces whatever was
            // sworn before.
            var set = Activator.CreateInstance(T("PowerSet"));
            var slots = Traverse.Create(set).Field("slots").GetValue<System.Collections.IList>();
            slots.Add(def);
            Invoke("Lodge", "SavePowers", me, set);
            // The hello cooldown is released so the swearing is sent now rather than later.
            Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
            Invoke("LodgeNet", "SendHello");
            // Polls slot 0 every 0.25 seconds for up to 5 seconds and ends either way; callers
            // read Approved again to learn the result.
            for (float w = 0f; w < 5f && !(bool)Invoke("LodgeNet", "Approved", 0); w += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }
        }

        static void Fill(Player p)
        {
            var st = Invoke("Lodge", "State", p);
            // Megin is topped up to MeginMax before every cast so that cost never blocks it;
            // errors from clearing cooldowns are ignored.
            Traverse.Create(st).Field("megin").SetValue(Convert.ToSingle(Invoke("Lodge", "MeginMax", p)));
            try { Invoke("Cooldowns", "Clear", p, 0); } catch (Exception) { }
        }

        static void Frame(Player p)
        {
            if (GameCamera.instance != null)
            {
                // The distance is capped at the camera's own maximum, e.g. 8 when the maximum is
                // 10, or 6 when the maximum is 6.
                Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(
                    Mathf.Min(8f, GameCamera.instance.m_maxDistance));
            }
            // God mode stays on for all showcases and is only turned off at the end of Off.
            p.SetGodMode(true);
        }

        static void Aim(Player p, Vector3 at)
        {
            PilotDev5.Face(p, at);
            var look = at - p.GetEyePoint();
            // Look vectors shorter than 0.1 units are skipped, since normalizing them would give
            // an unreliable direction.
            if (look.sqrMagnitude > 0.01f) { p.SetLookDir(look.normalized, 0); }
        }

        static int Beings(string shape)
        {
            // Counts characters whose networked data carries this shape under the hashed form key;
            // characters without a valid ZNetView are skipped.
            int key = "MPL_FA_Form".GetStableHashCode();
            var all = Character.GetAllCharacters();
            int n = 0;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                var v = c != null ? c.GetComponent<ZNetView>() : null;
                if (v != null && v.IsValid() && v.GetZDO().GetString(key, "") == shape) { n++; }
            }
            return n;
        }

        static int Named(string prefix)
        {
            int n = 0;
            // Counts every Transform found whose name starts with the prefix, compared ordinally.
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                if (t != null && t.name.StartsWith(prefix, StringComparison.Ordinal)) { n++; }
            }
            return n;
        }

        static bool Cast(TestPilot.Check c, Player p, string label)
        {
            Fill(p);
            // Casts slot 0; when the cast is refused, the reason from Blocked is stored under
            // label plus "_blocked".
            bool took = (bool)Invoke("Caster", "Cast", 0);
            c.Put(label, took);
            if (!took) { c.Put(label + "_blocked", Invoke("Caster", "Blocked", 0)); }
            return took;
        }

        static IEnumerator Showcase(TestPilot.Check c, string shape, bool foe, float ahead)
        {
            var me = PilotKit.Me;
            Frame(me);
            yield return Swear(Def(0, shape));
            // Read again after Swear, because Swear also returns when the 5-second wait runs out.
            bool approved = (bool)Invoke("LodgeNet", "Approved", 0);
            c.Put("approved", approved);
            if (!c.Expect(approved, shape + " was not approved by the server")) { yield break; }

            // Foe rows spawn a Troll the given distance ahead, e.g. 14 metres for the raven; other
            // rows have no target.
            Character target = foe ? PilotDev5.Foe("Troll", ahead, 0f) : null;
            yield return new WaitForSeconds(0.6f);
            // Aims at the Troll's centre, or at a point 10 metres ahead when there is none.
            Aim(me, target != null ? target.GetCenterPoint() : PilotKit.Ahead(10f, 0f));
            // Recorded before the cast; the blink, hall and gate checks measure distances from
            // this point.
            var start = me.transform.position;

            bool took = Cast(c, me, "cast");
            if (shape == "bifrost_call")
            {
                // Alone in the lodge, no hunter of the hunt is here to call, so the call is
                // refused.
                c.Expect(!took, "the call cast with no other hunter near");
            }
            else
            {
                c.Expect(took, shape + " would not cast");
            }
            yield return new WaitForSeconds(0.15f);
            yield return PilotDev5.Shot("meginforms_a_" + shape + "_cast", c);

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
                    c.Put("height", me.transform.position.y);
                    // A height above 4100 is taken as being inside the hall.
                    c.Expect(me.transform.position.y > 4100f, "you did not reach the hall");
                    yield return PilotDev5.Shot("meginforms_a_" + shape + "_inside", c);
                    Invoke("HollowHall", "Leave", me);
                    yield return new WaitForSeconds(3.5f);
                    c.Put("back_gap", Vector3.Distance(me.transform.position, start));
                    // Returning within 3 metres of the starting point counts as being sent back.
                    c.Expect(Vector3.Distance(me.transform.position, start) < 3f, "the hall did not send you back");
                    break;
                case "bifrost_blink":
                    c.Put("moved", Vector3.Distance(me.transform.position, start));
                    c.Expect(Vector3.Distance(me.transform.position, start) > 2f, "the blink did not move you");
                    yield return PilotDev5.Shot("meginforms_a_" + shape + "_after", c);
                    break;
                case "bifrost_gate":
                    yield return new WaitForSeconds(1f);
                    // Walked off, then the mark is called back.
                    me.transform.position = start + me.transform.forward * 25f;
                    yield return new WaitForSeconds(1f);
                    Cast(c, me, "cast_back");
                    yield return new WaitForSeconds(0.2f);
                    yield return PilotDev5.Shot("meginforms_a_" + shape + "_cross", c);
                    yield return new WaitForSeconds(3f);
                    c.Put("back_gap", Vector3.Distance(me.transform.position, start));
                    c.Expect(Vector3.Distance(me.transform.position, start) < 3f,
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
            // The Troll is removed so the next row starts without a leftover target.
            if (target != null) { PilotKit.Remove(target.gameObject); }
        }

        static IEnumerator Off(TestPilot.Check c)
        {
            // The module is switched off before swearing, so the wolf request goes to the server
            // while Fylgja is disabled.
            Set(Section, "Fylgja", false);
            // The form is sworn again with the module off and the refusal is what comes back.
            yield return Swear(Def(0, "fylgja_wolf"));
            bool approved = (bool)Invoke("LodgeNet", "Approved", 0);
            c.Put("approved_with_fylgja_off", approved);
            c.Expect(!approved, "the wolf was approved with Fylgja off");
            // The setting is restored after the check, and the god mode left on by Frame is turned
            // off.
            Set(Section, "Fylgja", true);
            PilotKit.Me.SetGodMode(false);
        }
    }
}
