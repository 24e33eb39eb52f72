/*
 * Runs an in-game test suite, registered with TestPilot, that reaches a loaded plugin's assembly
 * through reflection and exercises its power forms. Steps run in order. The first step finds the
 * plugin, stores its assembly in _asm, and turns on five form settings. If that fails, the suite
 * stops, because every type lookup depends on _asm. Then the player is raised to rank 4, and each
 * of the fifteen rows in Powers is sworn, approved, cast and checked by its mode. A last step
 * turns bound will off and expects refusal. The Bosses field, camera distance and god mode are put
 * back in finally.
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

namespace CysaRa.Content
{
    /// <summary>Pilot half two: every form answers, including the five behind settings, and bound will releases when the setting goes off.</summary>
    internal static class PilotMeginFormsB
    {
        /// <summary>
        /// Key used both to register the suite and to tag every step.
        /// </summary>
        private const string S = "meginformsb";
        /// <summary>
        /// Null until the first step of Suite sets it, and until then T returns null.
        /// </summary>
        private static Assembly _asm;
        internal static void Register() { TestPilot.Suites[S] = Suite; }
        private static Type T(string name) { return _asm?.GetType("CysaRa.Lodge." + name); }
        /// <summary>
        /// Returns null if the type or property is missing, so callers that cast the result to bool
        /// would throw.
        /// </summary>
        private static object Prop(string type, string name) { return AccessTools.Property(T(type), name)?.GetValue(null); }
        /// <summary>
        /// Calls a static method and throws MissingMethodException when it is absent, so a missing
        /// hook fails its step loudly instead of returning null.
        /// </summary>
        private static object Invoke(string type, string method, params object[] args)
        {
            var m = AccessTools.Method(T(type), method);
            if (m == null) throw new MissingMethodException(type, method);
            return m.Invoke(null, args);
        }
        private static ConfigFile Cfg() { return Chainloader.PluginInfos["cysara.lodge"].Instance.Config; }
        /// <summary>
        /// Does nothing when the section and key pair is not defined, so a renamed setting is left
        /// unchanged without any error.
        /// </summary>
        private static void Set(string section, string key, object value)
        {
            var d = new ConfigDefinition(section, key);
            if (Cfg().ContainsKey(d)) { Cfg()[d].BoxedValue = value; }
        }
        private static readonly string[] Settings = { "Bound will forms", "Galdr song forms", "Draugr oath forms", "Vengeance store forms", "Cleansing fire forms" };
        // shape, mode, foe name
        private static readonly string[][] Powers =
        {
            new[] { "taumr", "bind", "Boar" }, new[] { "beizl", "bind", "Troll" }, new[] { "valtr", "roll", "Troll" },
            new[] { "graedi", "song", "" }, new[] { "vardlokkur", "song", "" }, new[] { "byrr", "song", "" },
            new[] { "andlat", "fall", "Greydwarf" }, new[] { "aptrgangr", "fall", "Greydwarf" }, new[] { "haugvord", "fall", "" },
            new[] { "hefnd", "store", "Greydwarf" }, new[] { "heipt", "store", "" }, new[] { "blodhefnd", "store", "Greydwarf" },
            new[] { "vigeldr", "cleanse", "Ghost" }, new[] { "hreinsun", "cleanse", "Draugr" }, new[] { "soleldr", "cleanse", "Wraith" },
        };

        private static IEnumerator Suite(TestPilot t)
        {
            BepInEx.PluginInfo info = null;
            // Records each setting's default and expects it to be false, but turns it on even when
            // that expectation fails. Keys that cannot be found are gathered into a single failure
            // message.
            yield return t.Run(S, "Megin loaded with the five form settings on", c =>
            {
                Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
                if (!c.Expect(info?.Instance != null, "Lodge not loaded")) return;
                _asm = info.Instance.GetType().Assembly;
                Set("Lodge", "The Lodge", true);
                var missing = new List<string>();
                foreach (var key in Settings)
                {
                    // Matches on the key alone in any section, while Set needs the exact "Lodge"
                    // section.
                    var d = Cfg().Keys.FirstOrDefault(k => k.Key == key);
                    if (d == null) { missing.Add(key); continue; }
                    c.Put("default_" + key.Replace(' ', '_'), Cfg()[d].DefaultValue);
                    c.Expect(Equals(Cfg()[d].DefaultValue, false), key + " starts on");
                    Cfg()[d].BoxedValue = true;
                }
                c.Expect(missing.Count == 0, "settings missing: " + string.Join(", ", missing.ToArray()));
            });
            // With no assembly, every later lookup would fail, so the suite ends here.
            if (_asm == null) yield break;
            yield return t.Run(S, "Lodge ready and admin max", c => Ready(c), 90f);
            // If the field is absent, field is null and the save, swap and restore below all do
            // nothing. Otherwise Bosses reads 7 for every form until finally puts the saved value
            // back.
            var field = AccessTools.Field(T("PowerRules"), "Bosses");
            var saved = field?.GetValue(null);
            field?.SetValue(null, new Func<int>(() => 7));
            // Saved here because Frame overwrites the camera distance for every form. 4f is used
            // when there is no camera.
            float distance = GameCamera.instance != null ? Traverse.Create(GameCamera.instance).Field("m_distance").GetValue<float>() : 4f;
            try
            {
                foreach (var one in Powers)
                {
                    // The foreach variable is fresh on each pass, so every lambda gets its own
                    // row.
                    yield return t.Run(S, "form " + one[0], c => Showcase(c, one[0], one[1], one[2]), 60f);
                }
                yield return t.Run(S, "bound will off refuses taumr", c => Off(c), 30f);
            }
            finally
            {
                field?.SetValue(null, saved);
                if (GameCamera.instance != null)
                {
                    Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(distance);
                }
                // Frame turns god mode on for every form, so it is switched off once here.
                PilotKit.Me?.SetGodMode(false);
            }
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            // Polls every 0.5 s and gives up after 80 polls, when waited reaches 40.
            float waited = 0f;
            while (!(bool)Prop("LodgeNet", "Ready") && waited < 40f)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            if (!c.Expect((bool)Prop("LodgeNet", "Ready"), "LodgeNet never got ready")) yield break;
            // Grants admin max through a console command, then waits up to 20 s for the rank to
            // reach 4.
            c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max"), 300));
            var p = PilotKit.Me;
            waited = 0f;
            while (Convert.ToInt32(Invoke("Lodge", "RankOf", p)) < 4 && waited < 20f)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            c.Put("rank", Invoke("Lodge", "RankOf", p));
            c.Put("affinity", Invoke("Lodge", "AffinityOf", p));
            // Rank 4 is the level the message calls Meistari.
            c.Expect(Convert.ToInt32(Invoke("Lodge", "RankOf", p)) == 4, "rank did not reach Meistari");
        }

        /// <summary>
        /// Builds a power definition in which only slot and shape vary. Trigger "key" and element
        /// "megin" are fixed.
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
        /// Replaces the saved powers with a fresh set whose only slot is def. It sets _helloAt to
        /// -10 before SendHello, then polls Approved(0) every 0.25 s for up to 5 s. It never fails
        /// on its own, so callers check Approved afterwards.
        /// </summary>
        private static System.Collections.IEnumerator Swear(object def)
        {
            var p = PilotKit.Me;
            var set = Activator.CreateInstance(T("PowerSet"));
            Traverse.Create(set).Field("slots").GetValue<System.Collections.IList>().Add(def);
            Invoke("Lodge", "SavePowers", p, set);
            Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
            Invoke("LodgeNet", "SendHello");
            for (float w = 0f; w < 5f && !(bool)Invoke("LodgeNet", "Approved", 0); w += 0.25f) yield return new WaitForSeconds(0.25f);
        }
        /// <summary>
        /// Sets megin to the value MeginMax returns, so the cast is not short of megin.
        /// </summary>
        private static void Fill(Player p)
        {
            var st = Invoke("Lodge", "State", p);
            Traverse.Create(st).Field("megin").SetValue(Convert.ToSingle(Invoke("Lodge", "MeginMax", p)));
            // Any failure here is swallowed, including a missing Cooldowns.Clear, so the cast goes
            // ahead and Blocked explains a refusal.
            try { Invoke("Cooldowns", "Clear", p, 0); } catch (Exception) { }
        }
        private static void Frame(Player p)
        {
            if (GameCamera.instance != null)
            {
                // Caps the distance at 8, or at the camera's own maximum if that is smaller.
                Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(Mathf.Min(8f, GameCamera.instance.m_maxDistance));
            }
            p.SetGodMode(true);
        }
        private static void Aim(Player p, Vector3 at)
        {
            PilotDev5.Face(p, at);
            var dir = at - p.GetEyePoint();
            // Turns the look direction only when the target is more than 0.1 units from the eye,
            // which avoids normalizing a near-zero vector.
            if (dir.sqrMagnitude > 0.01f) p.SetLookDir(dir.normalized, 0f);
        }
        private static int Lines()
        {
            // Counts ring and streak renderers by ordinal name prefix. Showcase records the count
            // without checking it.
            return UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).Count(l =>
                l != null && (l.name.StartsWith("MPL_MeginRing", StringComparison.Ordinal) || l.name.StartsWith("MPL_MeginStreak", StringComparison.Ordinal)));
        }
        private static bool Wears(Player p, string status)
        {
            // Compares the exact status name, so "Wet" does not match a longer name that contains
            // it.
            return p.GetSEMan().GetStatusEffects().Any(s => s != null && s.name == status);
        }

        /// <summary>
        /// Spawns what the mode needs, casts slot 0 at the target, and checks an outcome for each
        /// mode with screenshots. Spawned creatures are removed at the end, but an early break
        /// after a failed approval spawns nothing.
        /// </summary>
        private static IEnumerator Showcase(TestPilot.Check c, string shape, string mode, string foeName)
        {
            var p = PilotKit.Me;
            Frame(p);
            yield return Swear(Def(0, shape));
            var approved = (bool)Invoke("LodgeNet", "Approved", 0);
            c.Put("approved", approved);
            if (!c.Expect(approved, shape + " was not approved by the server")) yield break;
            var made = new List<GameObject>();
            Character bound = null;
            Character melee = null;
            // Bind spawns the named foe 6 ahead to be bound, plus a Greydwarf. Other modes spawn
            // only when a foe name is given, and roll rows pass 12f where the others pass 3.5f.
            if (mode == "bind") { var foe = PilotKit.Spawn(foeName, PilotKit.Ahead(6f, 0f), 1); bound = foe != null ? foe.GetComponent<Character>() : null; melee = PilotDev5.Foe("Greydwarf", 10f, 2f); }
            else if (foeName.Length > 0) { melee = PilotDev5.Foe(foeName, mode == "roll" ? 12f : 3.5f, 0f); }
            if (bound != null) made.Add(bound.gameObject);
            if (melee != null) made.Add(melee.gameObject);
            if (mode == "cleanse")
            {
                // Three ills are laid on so the cleanse branch can expect all of them gone.
                p.GetSEMan().AddStatusEffect("Wet".GetStableHashCode(), true, 0, 0f, -1);
                p.GetSEMan().AddStatusEffect("Poison".GetStableHashCode(), true, 0, 0f, -1);
                p.GetSEMan().AddStatusEffect("Smoked".GetStableHashCode(), true, 0, 0f, -1);
                c.Put("ills_before", string.Join(",", p.GetSEMan().GetStatusEffects().Select(s => s.name).ToArray()));
            }
            yield return new WaitForSeconds(0.6f);
            // Prefers the bound foe. With no creature at all, the player aims at a point 8 ahead.
            var target = bound ?? melee;
            Aim(p, target != null ? target.GetCenterPoint() : PilotKit.Ahead(8f, 0f));
            Fill(p);
            var fired = (bool)Invoke("Caster", "Cast", 0);
            c.Put("cast", fired);
            // On failure, the message adds Caster.Blocked(0).
            c.Expect(fired, shape + " would not cast: " + Invoke("Caster", "Blocked", 0));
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
                {
                    yield return new WaitForSeconds(0.5f);
                    // Capitalizes the first letter, so "graedi" is checked as "MPL_FB_SE_Graedi".
                    var song = shape[0].ToString().ToUpperInvariant() + shape.Substring(1);
                    c.Put("song_on_me", Wears(p, "MPL_FB_SE_" + song));
                    c.Expect(Wears(p, "MPL_FB_SE_" + song), shape + " did not reach the singer");
                    yield return PilotDev5.Shot("meginformsb_" + shape + "_song", c);
                    break;
                }
                case "fall":
                {
                    // The form must already have put Eidr on the player before Fell is called
                    // directly.
                    c.Put("armed", Wears(p, "MPL_FB_SE_Eidr"));
                    c.Expect(Wears(p, "MPL_FB_SE_Eidr"), shape + " was not sworn");
                    Invoke("DraugrOath", "Fell", p);
                    yield return new WaitForSeconds(0.4f);
                    yield return PilotDev5.Shot("meginformsb_" + shape + "_fall", c);
                    yield return new WaitForSeconds(1.5f);
                    yield return PilotDev5.Shot("meginformsb_" + shape + "_after", c);
                    break;
                }
                case "store":
                    // Banks 80 and records what Bank returns. The release shot comes 6 s later, or
                    // 8 s for blodhefnd.
                    c.Put("banked", Invoke("VengeanceStore", "Bank", 80f));
                    yield return new WaitForSeconds(0.3f);
                    yield return PilotDev5.Shot("meginformsb_" + shape + "_gather", c);
                    yield return new WaitForSeconds(shape == "blodhefnd" ? 8f : 6f);
                    yield return PilotDev5.Shot("meginformsb_" + shape + "_release", c);
                    break;
                case "cleanse":
                    yield return new WaitForSeconds(0.3f);
                    {
                        var after = string.Join(",", p.GetSEMan().GetStatusEffects().Select(s => s.name).ToArray());
                        c.Put("ills_after", after);
                        // Fails if any one of the three ills remains, and lists everything still
                        // worn.
                        c.Expect(!Wears(p, "Wet") && !Wears(p, "Poison") && !Wears(p, "Smoked"), shape + " left ills: " + after);
                    }
                    yield return PilotDev5.Shot("meginformsb_" + shape + "_fire", c);
                    break;
                case "bind":
                    yield return new WaitForSeconds(1.0f);
                    c.Put("bound_tamed", bound != null && bound.IsTamed());
                    c.Expect(bound != null && bound.IsTamed(), shape + " did not bind the " + foeName);
                    yield return PilotDev5.Shot("meginformsb_" + shape + "_bound", c);
                    // Waits 10 s for taumr and 12 s for beizl. A bound foe that is gone still
                    // passes the release check.
                    yield return new WaitForSeconds(shape == "taumr" ? 10f : 12f);
                    c.Put("released", bound != null && !bound.IsTamed());
                    c.Expect(bound == null || !bound.IsTamed(), shape + " did not let the " + foeName + " go");
                    break;
            }
            var lines = Lines();
            c.Put("lines", lines);
            yield return new WaitForSeconds(1.5f);
            // Creatures Unity has already destroyed compare equal to null and are skipped.
            foreach (var o in made) { if (o != null) PilotKit.Remove(o); }
        }

        /// <summary>
        /// Turns bound will off, swears taumr and expects refusal, which makes Swear wait its full
        /// 5 s. Expect does not stop the step, so the setting is turned back on after a failure as
        /// well.
        /// </summary>
        private static IEnumerator Off(TestPilot.Check c)
        {
            Set("Lodge", "Bound will forms", false);
            yield return Swear(Def(0, "taumr"));
            var approved = (bool)Invoke("LodgeNet", "Approved", 0);
            c.Put("approved_with_bind_off", approved);
            c.Expect(!approved, "taumr was approved with Bound will forms off");
            Set("Lodge", "Bound will forms", true);
        }
    }
}
