/*
 * Runs a screenshot test suite for the Lodge plugin's Megin powers, again by reflection into the
 * plugin assembly. The first step turns on the Lodge, the quests and the five pack switches, and
 * Ready then waits for the network and lifts the character to rank 4. Each row of Powers and
 * Combos is then sworn into the power set, cast at a spawned troll and photographed, and the
 * LineRenderer rings and streaks are counted. During those steps PowerRules.Bosses and the camera
 * distance are replaced, and a finally block restores them. The last steps check that the shapes
 * switch refuses a spear, turn the signature switches on and pass control to PilotMeginSigs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Screen shots of each new Megin shape and combination, at the cast, in flight and at
    /// the impact, with the rings and streaks on the ground counted.
    /// </summary>
    internal static class PilotMeginShowcase
    {
        /// <summary>
        /// Key under which Register files this suite in TestPilot.Suites.
        /// </summary>
        private const string S = "meginshow";

        /// <summary>
        /// Each row is a shape, an element and the distance of the foe ahead of the character, kept
        /// as text and parsed with the invariant culture.
        /// </summary>
        private static readonly string[][] Powers = new string[][]
        {
            new string[]{ "spear",  "lightning", "14" },
            new string[]{ "pillar", "fire",      "10" },
            new string[]{ "nova",   "frost",     "4" },
            new string[]{ "comet",  "fire",      "14" },
            new string[]{ "aurora", "spirit",    "9" }
        };
        /// <summary>
        /// Each row is a combo id used in shot names, then the elements of the first and the second
        /// bolt.
        /// </summary>
        private static readonly string[][] Combos = new string[][]
        {
            new string[]{ "thruma", "fire",   "lightning" },
            new string[]{ "eitrhrim", "frost", "poison" },
            new string[]{ "seidlogi", "spirit", "fire" }
        };
        /// <summary>
        /// Setting keys, found by key name in any section of the Lodge config.
        /// </summary>
        private static readonly string[] Packs = new string[]
        { "New Megin shapes", "New Megin oaths", "New Megin combos", "New hunter contracts", "Bounty chains" };

        /// <summary>
        /// Set in the first step; T and every helper built on it depend on it.
        /// </summary>
        private static Assembly _asm;

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private static Type T(string name)
        {
            return _asm?.GetType("CysaRa.Lodge." + name);
        }

        private static object Prop(string type, string name)
        {
            return AccessTools.Property(T(type), name)?.GetValue(null);
        }

        private static object Invoke(string type, string method, params object[] args)
        {
            MethodInfo m = AccessTools.Method(T(type), method);
            if (m == null) throw new MissingMethodException(type, method);
            return m.Invoke(null, args);
        }

        private static ConfigFile Cfg()
        {
            // Indexes the plugin table directly, so it throws if the plugin is not loaded; it is
            // first used after the load check has passed.
            return Chainloader.PluginInfos["cysara.lodge"].Instance.Config;
        }

        private static void Set(string section, string key, object value)
        {
            ConfigDefinition d = new ConfigDefinition(section, key);
            // A key the plugin does not define is skipped.
            if (Cfg().ContainsKey(d)) Cfg()[d].BoxedValue = value;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            PluginInfo info = null;
            yield return t.Run(S, "Megin loaded with the new packs on", c =>
            {
                Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
                if (!c.Expect(info?.Instance != null, "Lodge not loaded"))
                    return;
                _asm = info.Instance.GetType().Assembly;
                // these are off by default, the test turns them on
                Set("Lodge", "The Lodge", true);
                Set("Lodge - Quests", "Lodge quests", true);
                var missing = new List<string>();
                foreach (string key in Packs)
                {
                    // Searches by key alone, so a pack is found in whatever section it sits.
                    ConfigDefinition d = Cfg().Keys.FirstOrDefault(k => k.Key == key);
                    if (d == null) { missing.Add(key); continue; }
                    // Each pack's default is recorded and must be false, and then the switch is
                    // turned on.
                    c.Put("default_" + key.Replace(' ', '_'), Cfg()[d].DefaultValue);
                    c.Expect(Equals(Cfg()[d].DefaultValue, false), key + " starts on");
                    Cfg()[d].BoxedValue = true;
                }
                // All missing keys are reported together in one check.
                c.Expect(missing.Count == 0, "settings missing: " + string.Join(", ", missing.ToArray()));
            });
            if (_asm == null)
                yield break;

            yield return t.Run(S, "Lodge ready and admin max", c => Ready(c), 90f);

            // The Func<int> in PowerRules.Bosses is swapped for one that returns 7 during the
            // power steps, and the old delegate is kept for the finally block; if the field is
            // absent, both lines do nothing.
            FieldInfo bosses = AccessTools.Field(T("PowerRules"), "Bosses");
            object kept = bosses?.GetValue(null);
            bosses?.SetValue(null, new Func<int>(() => 7));
            // Current camera distance, or 4 without a camera, kept so it can be restored after
            // Frame changes it.
            float far = GameCamera.instance != null ? Traverse.Create(GameCamera.instance).Field("m_distance").GetValue<float>() : 4f;
            try
            {
                foreach (string[] p in Powers)
                {
                    // Copy of the row that the lambda captures.
                    string[] one = p;
                    yield return t.Run(S, "shot " + one[0], c =>
                        Showcase(c, one[0], one[1], float.Parse(one[2], CultureInfo.InvariantCulture)), 60f);
                }
                foreach (string[] co in Combos)
                {
                    string[] one = co;
                    yield return t.Run(S, "combo " + one[0], c => Combo(c, one[0], one[1], one[2]), 60f);
                }
                yield return t.Run(S, "shapes off hides the spear", c => Off(c), 30f);
                yield return t.Run(S, "signature switches are off at first and turn on", c => SignatureSettings(c), 20f);
                // PilotMeginSigs runs inside the try, so it also sees the replaced delegate.
                yield return PilotMeginSigs.Run(t, _asm);
            }
            finally
            {
                // Runs when the iterator finishes or is disposed and puts back the delegate and
                // the camera distance.
                bosses?.SetValue(null, kept);
                if (GameCamera.instance != null) Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(far);
            }
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            float waited = 0f;
            // Polls every half second for up to 40 seconds.
            while (!(bool)Prop("LodgeNet", "Ready") && waited < 40f)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            if (!c.Expect((bool)Prop("LodgeNet", "Ready"), "LodgeNet never got ready"))
                yield break;
            // After admin max, the loop below waits up to 20 seconds for the rank to reach 4.
            c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max"), 300));
            Player p = PilotKit.Me;
            waited = 0f;
            while (Convert.ToInt32(Invoke("Lodge", "RankOf", p)) < 4 && waited < 20f)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            c.Put("rank", Invoke("Lodge", "RankOf", p));
            c.Put("affinity", Invoke("Lodge", "AffinityOf", p));
            // Rank 4 is required before the power steps.
            c.Expect(Convert.ToInt32(Invoke("Lodge", "RankOf", p)) == 4, "rank did not reach Meistari");
        }

        private static object Def(int slot, string shape, string element)
        {
            // Builds a PowerDef by reflection with its slot, a key trigger, the shape and the
            // element.
            object d = Activator.CreateInstance(T("PowerDef"));
            Traverse.Create(d).Field("slot").SetValue(slot);
            Traverse.Create(d).Field("trigger").SetValue("key");
            Traverse.Create(d).Field("shape").SetValue(shape);
            Traverse.Create(d).Field("element").SetValue(element);
            return d;
        }

        private static IEnumerator Swear(TestPilot.Check c, params object[] defs)
        {
            Player p = PilotKit.Me;
            // A new PowerSet holding only the given defs is saved as the character's powers.
            object set = Activator.CreateInstance(T("PowerSet"));
            System.Collections.IList slots = Traverse.Create(set).Field("slots").GetValue<System.Collections.IList>();
            foreach (object d in defs) slots.Add(d);
            Invoke("Lodge", "SavePowers", p, set);
            // The stored hello time is set to -10 before SendHello. The loop then polls every 0.25
            // seconds, for up to 5 seconds, until the last def's slot is approved; e.g. two defs
            // wait on slot 1. A timeout is not reported, so callers read Approved again.
            Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
            Invoke("LodgeNet", "SendHello");
            for (float w = 0f; w < 5f && !(bool)Invoke("LodgeNet", "Approved", defs.Length - 1); w += 0.25f)
                yield return new WaitForSeconds(0.25f);
        }

        private static void Fill(Player p)
        {
            // Sets megin to MeginMax, converted to float for the field.
            Traverse.Create(Invoke("Lodge", "State", p)).Field("megin").SetValue(Convert.ToSingle(Invoke("Lodge", "MeginMax", p)));
            // Clears the cooldowns of slots 0 to 3; a failure on one slot is ignored so the others
            // are still cleared.
            for (int s = 0; s < 4; s++) { try { Invoke("Cooldowns", "Clear", p, s); } catch (Exception) { } }
        }

        private static void Frame(Player p)
        {
            if (GameCamera.instance != null)
                Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(Mathf.Min(7f, GameCamera.instance.m_maxDistance));
            // God mode stays on through the shots, and Off turns it off.
            p.SetGodMode(true);
        }

        private static void Aim(Player p, Vector3 at)
        {
            PilotDev5.Face(p, at);
            Vector3 to = at - p.GetEyePoint();
            // The look direction is set only when the target is more than 0.1 units from the eye
            // (0.01 squared), since a near-zero vector gives no usable direction.
            if (to.sqrMagnitude > 0.01f) p.SetLookDir(to.normalized, 0f);
        }

        private static int Rings()
        {
            // Counts every LineRenderer in the scene whose name starts with MPL_MeginRing or
            // MPL_MeginStreak, so lines left from earlier casts count too.
            return UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None)
                .Count(l => l != null && (l.name.StartsWith("MPL_MeginRing", StringComparison.Ordinal)
                    || l.name.StartsWith("MPL_MeginStreak", StringComparison.Ordinal)));
        }

        /// <summary>
        /// One shape, shot at the cast, in flight and at the impact.
        /// </summary>
        private static IEnumerator Showcase(TestPilot.Check c, string shape, string element, float ahead)
        {
            Player p = PilotKit.Me;
            Frame(p);
            // Only slot 0 is sworn, and the cast below uses it.
            yield return Swear(c, Def(0, shape, element));
            bool approved = (bool)Invoke("LodgeNet", "Approved", 0);
            c.Put("approved", approved);
            if (!c.Expect(approved, shape + " was not approved by the server"))
                yield break;

            // A troll is spawned at the row's distance; if none appears, the code aims at that
            // point ahead instead.
            Character foe = PilotDev5.Foe("Troll", ahead, 0f);
            yield return new WaitForSeconds(0.6f);
            // the character faces the foe and looks at it
            Aim(p, foe != null ? foe.GetCenterPoint() : PilotKit.Ahead(ahead, 0f));

            // Megin and cooldowns are refilled right before the cast, so an earlier cast does not
            // block it.
            Fill(p);
            bool cast = (bool)Invoke("Caster", "Cast", 0);
            c.Put("cast", cast);
            // Blocked gives the reason a refused cast gives.
            c.Expect(cast, shape + " would not cast: " + Invoke("Caster", "Blocked", 0));
            // the shots are taken from three quarters
            PilotMeginSigs.ThreeQuarter(p, foe != null ? foe.transform.position : PilotKit.Ahead(ahead, 0f));
            yield return new WaitForSeconds(0.08f);
            yield return PilotDev5.Shot("meginshow_" + shape + "_cast", c);
            // Comet waits longer before the travel shot.
            yield return new WaitForSeconds(shape == "comet" ? 0.25f : 0.12f);
            int flight = Rings();
            c.Put("lines_in_flight", flight);
            yield return PilotDev5.Shot("meginshow_" + shape + "_travel", c);
            // comet and aurora take longer to land
            yield return new WaitForSeconds(shape == "comet" ? 0.45f : shape == "aurora" ? 1.2f : 0.35f);
            yield return PilotDev5.Shot("meginshow_" + shape + "_impact", c);
            int impact = Rings();
            c.Put("lines_at_impact", impact);
            // Passes if rings or streaks were seen in flight or at impact.
            c.Expect(impact > 0 || flight > 0, shape + " drew no rings or streaks");
            // Aurora waits 5 seconds before the foe is removed, and the others wait 1.5.
            yield return new WaitForSeconds(shape == "aurora" ? 5f : 1.5f);
            if (foe != null) PilotKit.Remove(foe.gameObject);
        }

        /// <summary>
        /// Two bolts of two elements on one foe, shot after the second cast.
        /// </summary>
        private static IEnumerator Combo(TestPilot.Check c, string id, string first, string second)
        {
            Player p = PilotKit.Me;
            Frame(p);
            // Slots 0 and 1 hold bolts of the two elements.
            yield return Swear(c, Def(0, "bolt", first), Def(1, "bolt", second));
            // Approval of both slots is recorded, but the check below is on the casts.
            c.Put("approved", (bool)Invoke("LodgeNet", "Approved", 0) && (bool)Invoke("LodgeNet", "Approved", 1));
            Character foe = PilotDev5.Foe("Troll", 6f, 0f);
            yield return new WaitForSeconds(0.6f);
            if (foe != null) Aim(p, foe.GetCenterPoint());

            Fill(p);
            int before = Rings();
            bool first_cast = (bool)Invoke("Caster", "Cast", 0);
            yield return new WaitForSeconds(0.6f);
            // Refilled again, so the second cast has megin and a cleared cooldown after the first.
            Fill(p);
            bool second_cast = (bool)Invoke("Caster", "Cast", 1);
            c.Put("cast", first_cast + "," + second_cast);
            yield return new WaitForSeconds(0.45f);
            yield return PilotDev5.Shot("meginshow_combo_" + id, c);
            yield return new WaitForSeconds(0.35f);
            yield return PilotDev5.Shot("meginshow_combo_" + id + "_late", c);
            // The ring counts before and after are recorded without being checked.
            c.Put("lines_before", before);
            c.Put("lines_after", Rings());
            c.Expect(first_cast && second_cast, "the two bolts did not both cast");
            yield return new WaitForSeconds(1.5f);
            if (foe != null) PilotKit.Remove(foe.gameObject);
        }

        /// <summary>
        /// The signature switches default off and are turned on, Mimir's wheel with them.
        /// </summary>
        private static IEnumerator SignatureSettings(TestPilot.Check c)
        {
            var touched = new List<string>();
            // Every key in the Lodge - Signatures section must default to false and is then turned
            // on.
            foreach (ConfigDefinition d in Cfg().Keys.Where(k => k.Section == "Lodge - Signatures").ToList())
            {
                c.Expect(Equals(Cfg()[d].DefaultValue, false), d.Key + " starts on");
                Cfg()[d].BoxedValue = true;
                touched.Add(d.Key);
            }
            // Mimirs wheel is turned on together with the signature switches.
            Set("Lodge", "Mimirs wheel", true);
            c.Put("switches", touched.Count);
            // At least 22 signature switches are expected.
            c.Expect(touched.Count >= 22, "only " + touched.Count + " signature switches");
            yield return new WaitForSeconds(0.5f);
        }

        private static IEnumerator Off(TestPilot.Check c)
        {
            // With the shapes switch off, the server must refuse a spear.
            Set("Lodge", "New Megin shapes", false);
            yield return Swear(c, Def(0, "spear", "megin"));
            bool approved = (bool)Invoke("LodgeNet", "Approved", 0);
            c.Put("approved_with_shapes_off", approved);
            c.Expect(!approved, "the spear was approved with New Megin shapes off");
            // The switch is restored, and god mode is turned off after the last shape and combo
            // shots.
            Set("Lodge", "New Megin shapes", true);
            PilotKit.Me.SetGodMode(false);
        }
    }
}
