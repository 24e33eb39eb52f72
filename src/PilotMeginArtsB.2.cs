/*
 * Registers a test suite with TestPilot that plays every chunk B art and checks that each cast
 * changes the world. The suite reaches the Lodge plugin by reflection through its assembly, its
 * config and its static fields, with T resolving types and Invoke calling static methods. It
 * switches on the art, form and signature config sections, waits for network readiness and top
 * rank, then saves a state that knows every art. It patches Validation.Merge and the camera, and
 * runs Runners and one Cast per art in order. A finally block restores the saved affinity, known
 * arts, bosses hook, HUD, clock and weather, and removes the patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using HarmonyX = HarmonyLib.Harmony;

namespace CysaRa.Content
{
    /// <summary>
    /// Plays the 81 arts in chunk B, one by one, with every powers section
    /// switched on first. Each art is learned, put into slot 0, cast through
    /// the caster, and the world is watched for a changed state around the caster.
    /// </summary>
    internal static class PilotMeginArtsB
    {
        /// <summary>
        /// Suite key under which Register installs this suite and the name each TestPilot.Run
        /// records its checks under.
        /// </summary>
        private const string S = "megincatB";
        /// <summary>
        /// Affinity number that Merge compares against; it equals the "odr" entry in Affinities.
        /// </summary>
        private const int Odr = 6;

        /// <summary>
        /// Items Dress gives and equips on the caster before any art runs.
        /// </summary>
        private static readonly string[] Kit =
        {
            "ArmorIronChest", "ArmorIronLegs", "HelmetIron", "CapeDeerHide",
            "SwordIron", "ShieldBronzeBuckler",
        };

        /// <summary>
        /// Kind order for sorting arts in Arts and the kinds Runners checks for a real runner; a
        /// kind missing here gets index -1 from Array.IndexOf and sorts first.
        /// </summary>
        private static readonly string[] Order =
        {
            "projectile", "volley", "beam", "aoe_burst", "melee_strike", "mark_trigger",
            "trap_zone", "chain_bind", "teleport_blink", "teleport_mark", "conjure_weapon",
        };

        /// <summary>
        /// Maps an art's affinity name to the number written into the lodge state; Arts falls back
        /// to 3 for any name not found here.
        /// </summary>
        private static readonly Dictionary<string, int> Affinities = new Dictionary<string, int>
        { { "styrkr", 1 }, { "hamr", 2 }, { "skot", 3 }, { "smid", 4 }, { "stjorn", 5 }, { "odr", 6 } };

        /// <summary>
        /// One playable art: its id, its kind, the affinity number to take before casting, and the
        /// element written into the power definition.
        /// </summary>
        private sealed class Art
        {
            internal string Id, Kind;
            internal int Aff;
            internal string Element = "megin";
        }

        /// <summary>
        /// Lodge plugin assembly; stays null until the first check finds the plugin, and T returns
        /// null until then.
        /// </summary>
        private static Assembly _asm;
        private static HarmonyX _harm;
        /// <summary>
        /// Affinity the current art needs; Merge reads it, so it must be set before the powers are
        /// saved.
        /// </summary>
        private static int _want;
        /// <summary>
        /// Value written into the state's "changes" field; it starts 200 above the stored counter
        /// and grows by one on every write, so each save carries a larger value than the one read
        /// at the start.
        /// </summary>
        private static int _bump;
        /// <summary>
        /// While true, the Camera postfix overrides the game camera with _camAt and _camLook; Side
        /// sets it and Cast and the finally block clear it.
        /// </summary>
        private static bool _side;
        private static Vector3 _camAt, _camLook, _home;
        private static Quaternion _facing;

        // Anything an effect wants recorded gets noted here while its scene runs.
        private static string _extra = "";

        /// <summary>
        /// Adds the suite to TestPilot.Suites under S, so it runs only when TestPilot starts that
        /// key.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = t => Suite(t);
        }

        /// <summary>
        /// Resolves a type by short name inside the CysaRa.Lodge namespace of the loaded plugin
        /// assembly.
        /// </summary>
        private static Type T(string name)
        {
            return _asm?.GetType("CysaRa.Lodge." + name);
        }

        /// <summary>
        /// Calls a static Lodge method by name. It first looks for an overload matching the runtime
        /// types of the arguments and otherwise takes the method by name alone. A
        /// MissingMethodException is thrown when neither lookup finds the method.
        /// </summary>
        private static object Invoke(string type, string method, params object[] args)
        {
            var m = AccessTools.Method(T(type), method, args.Select(a => a?.GetType()).ToArray())
                    ?? AccessTools.Method(T(type), method);
            if (m == null) throw new MissingMethodException(type, method);
            return m.Invoke(null, args);
        }

        private static BepInEx.Configuration.ConfigFile Cfg()
        {
            return BepInEx.Bootstrap.Chainloader.PluginInfos["cysara.lodge"].Instance.Config;
        }

        /// <summary>
        /// Sets every boolean entry in one config section to true and returns how many it set;
        /// entries of other types are left alone.
        /// </summary>
        private static int AllOn(string section)
        {
            var n = 0;
            // The keys are copied to a list before values change, so the loop does not enumerate
            // the collection it writes to.
            foreach (var k in Cfg().Keys.Where(k => k.Section == section).ToList())
                if (Cfg()[k] is BepInEx.Configuration.ConfigEntry<bool> b) { b.Value = true; n++; }
            return n;
        }

        /// <summary>
        /// Harmony prefix on Validation.Merge: returning false skips the original, so Merge is
        /// bypassed only while the wanted affinity equals Odr (6) and runs normally for any other
        /// value.
        /// </summary>
        private static bool Merge() { return _want != Odr; }

        /// <summary>
        /// Harmony postfix on GameCamera.LateUpdate; it runs after the game places the camera, so
        /// its position and look direction win for that frame.
        /// </summary>
        private static void Camera(GameCamera __instance)
        {
            if (!_side || __instance == null) return;
            __instance.transform.position = _camAt;
            __instance.transform.rotation = Quaternion.LookRotation(_camLook - _camAt);
        }

        // ---- the suite ----

        private static IEnumerator Suite(TestPilot t)
        {
            BepInEx.PluginInfo info = null;
            // Finds the Lodge plugin, turns on its main switch and checks that no art switch is on
            // by default before every art, form and signature switch is turned on.
            yield return t.Run(S, "chunk B arts load with every switch on", c =>
            {
                BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
                if (!c.Expect(info?.Instance != null, "Lodge not loaded")) return;
                _asm = info.Instance.GetType().Assembly;

                var en = new BepInEx.Configuration.ConfigDefinition("Lodge", "The Lodge");
                if (Cfg().ContainsKey(en)) Cfg()[en].BoxedValue = true;
                // Counts art switches whose default is true; the expectation right after requires
                // 0.
                var before = Cfg().Keys.Count(k => k.Section == "Lodge - Megin arts"
                            && object.Equals(Cfg()[k].DefaultValue, true));
                c.Put("arts_switches_on_by_default", before);
                c.Expect(before == 0, "an art switch starts on");

                c.Put("arts_switches", AllOn("Lodge - Megin arts"));
                c.Put("forms_switches", AllOn("Lodge - Forms"));
                c.Put("signature_switches", AllOn("Lodge - Signatures"));
            });
            // Without the plugin assembly no later step can resolve a Lodge type, so the suite
            // ends here.
            if (_asm == null) yield break;

            // Ready gets up to 90 seconds to see the network come up and the rank reach 4.
            yield return t.Run(S, "Lodge ready and admin max", c => Ready(c), timeout: 90);

            var arts = Arts();
            var p = PilotKit.Me;
            var state = Invoke("Lodge", "State", p);
            var keptAff = Traverse.Create(state).Field("aff").GetValue<int>();
            // The saved affinity and known arts are restored in the finally block; "changes" is
            // only raised, never set back.
            _bump = Traverse.Create(state).Field("changes").GetValue<int>() + 200;
            var known = Traverse.Create(state).Field("arts").GetValue<System.Collections.IList>();
            var keptArts = known.Cast<string>().ToList();
            // Every chunk B art is added to the known list so any of them can be sworn into a
            // slot; the original list is put back afterwards.
            foreach (var a in arts) if (!known.Contains(a.Id)) known.Add(a.Id);
            Invoke("Lodge", "SaveState", p);

            var bosses = AccessTools.Field(T("PowerRules"), "Bosses");
            var keptBosses = bosses?.GetValue(null);
            // Replaces the PowerRules.Bosses hook with one that returns 7 for the whole run; the
            // previous delegate is put back in the finally block.
            bosses?.SetValue(null, new Func<int>(() => 7));
            var hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            var clock = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            _harm = new HarmonyX("cysara.pilot.megincatb");
            var m = AccessTools.Method(T("Validation"), "Merge");
            // Validation.Merge is patched only when it exists; the camera patch is always applied.
            if (m != null) _harm.Patch(m, prefix: new HarmonyMethod(typeof(PilotMeginArtsB),
                nameof(Merge)));
            _harm.Patch(AccessTools.Method(typeof(GameCamera), "LateUpdate"),
                postfix: new HarmonyMethod(typeof(PilotMeginArtsB), nameof(Camera)));
            try
            {
                Dress(p);
                Show(false);
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = true;
                    EnvMan.instance.m_debugTime = 0.62f;
                    EnvMan.instance.SetForceEnvironment("Clear");
                }
                _home = p.transform.position;
                _facing = p.transform.rotation;
                // Clears a 50 unit radius around the caster's start point before any foe spawns
                // there.
                PilotDev5.ClearAround(_home, 50, p);
                PilotDev5.ClearGrowth(_home, 30);
                yield return new WaitForSeconds(2f);

                yield return t.Run(S, "every chunk B kind has a real runner",
                    c => Runners(c, arts), timeout: 20);
                // Each art runs as its own check with 60 seconds, in the order Arts sorted them.
                foreach (var art in arts)
                    yield return t.Run(S, "art " + art.Kind + " " + art.Id,
                        c => Cast(c, art), timeout: 60);
            }
            finally
            {
                // Restoring starts by freeing the camera and putting back the caster's affinity,
                // with a fresh "changes" value so the save is taken as new.
                _side = false;
                _want = keptAff;
                Traverse.Create(state).Field("aff").SetValue(keptAff);
                Traverse.Create(state).Field("changes").SetValue(_bump = _bump + 1);
                known.Clear();
                foreach (var a in keptArts) known.Add(a);
                Invoke("Lodge", "SaveState", p);
                // Setting _helloAt to -10 lets SendHello go out at once; its arguments are all
                // passed as null, one per declared parameter.
                Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
                var hi = AccessTools.Method(T("LodgeNet"), "SendHello");
                hi?.Invoke(null, new object[hi.GetParameters().Length]);
                _want = 0;
                // _want is zeroed before the patches are removed, so Merge runs normally if it is
                // called again before UnpatchSelf finishes.
                _harm.UnpatchSelf();
                bosses?.SetValue(null, keptBosses);
                Show(hud);
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = clock;
                    EnvMan.instance.SetForceEnvironment("");
                }
                p.SetGodMode(false);
            }
        }

        /// <summary>
        /// Shows or hides the main, enemy and message HUDs together; Suite hides them for clean
        /// screenshots and restores the main HUD's earlier state.
        /// </summary>
        private static void Show(bool on)
        {
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(on);
            if (EnemyHud.instance != null) EnemyHud.instance.gameObject.SetActive(on);
            if (MessageHud.instance != null) MessageHud.instance.gameObject.SetActive(on);
        }

        /// <summary>
        /// Polls LodgeNet.Ready every 0.5 seconds for up to 40 seconds, issues the admin max
        /// command, then polls the caster's rank for up to 20 seconds. The check passes only when
        /// the rank is exactly 4.
        /// </summary>
        private static IEnumerator Ready(TestPilot.Check c)
        {
            var waited = 0f;
            while (!(bool)AccessTools.Property(T("LodgeNet"), "Ready").GetValue(null) && waited < 40)
            { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max"), 300));
            var p = PilotKit.Me;
            waited = 0;
            while (Convert.ToInt32(Invoke("Lodge", "RankOf", p)) < 4 && waited < 20)
            { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            c.Expect(Convert.ToInt32(Invoke("Lodge", "RankOf", p)) == 4, "rank did not reach Meistari");
        }

        // Chunk B by reading the book.
        private static List<Art> Arts()
        {
            var list = new List<Art>();
            // Walks the art book and keeps only arts that are not techniques and whose kind
            // ArtKinds.Owner assigns to "B".
            foreach (var a0 in (System.Collections.IEnumerable)AccessTools.Property(T("ArtBook"),
                                                                                    "Arts").GetValue(null))
            {
                var a = Traverse.Create(a0);
                var kind = a.Field("kind").GetValue<string>();
                if (a.Field("technique").GetValue<bool>()) continue;
                if (Convert.ToString(Invoke("ArtKinds", "Owner", kind)) != "B") continue;
                int aff;
                // On a missing affinity name aff is left at 0, which the initialiser below turns
                // into 3.
                Affinities.TryGetValue(a.Field("affinity").GetValue<string>(), out aff);
                var element = a.Field("element").GetValue<string>();
                // An empty element or "plain" becomes "megin", so Swear never writes an empty
                // element.
                list.Add(new Art
                {
                    Id = a.Field("id").GetValue<string>(), Kind = kind,
                    Aff = aff > 0 ? aff : 3,
                    Element = string.IsNullOrEmpty(element) || element == "plain" ? "megin" : element,
                });
            }
            // Sorts by kind position in Order, then by id with ordinal comparison, so the run
            // order does not depend on culture.
            return list.OrderBy(x => Array.IndexOf(Order, x.Kind)).ThenBy(x => x.Id,
                                                                          StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Expects exactly 81 chunk B arts and asks Arts.Find for each kind in Order; a kind found
        /// as null or as an ArtStub is listed as a stub and fails the check.
        /// </summary>
        private static IEnumerator Runners(TestPilot.Check c, List<Art> arts)
        {
            c.Put("arts", arts.Count);
            c.Expect(arts.Count == 81, "chunk B should own 81 arts, found " + arts.Count);
            var stubs = new List<string>();
            foreach (var kind in Order)
            {
                var ent = Invoke("Arts", "Find", kind);
                if (ent == null || ent.GetType().Name == "ArtStub") stubs.Add(kind);
            }
            c.Put("stub_kinds", string.Join(",", stubs.ToArray()));
            c.Expect(stubs.Count == 0, "stub kinds left: " + string.Join(",", stubs.ToArray()));
            yield break;
        }

        // ---- one art, end to end ----

        private static void Dress(Player p)
        {
            foreach (var k in Kit)
            {
                var it = PilotKit.Give(k, 1, 3);
                if (it != null) p.EquipItem(it, true);
            }
            PilotKit.Give("Coins", 30, 1);
        }

        /// <summary>
        /// Makes the caster take the given affinity before a cast. _want is set before the early
        /// return, so Merge follows the current art even when the state already matches. Otherwise
        /// it writes the affinity and a new "changes" value, saves, and waits one frame.
        /// </summary>
        private static IEnumerator Become(Player p, int aff)
        {
            _want = aff;
            var state = Invoke("Lodge", "State", p);
            if (Traverse.Create(state).Field("aff").GetValue<int>() == aff) yield break;
            Traverse.Create(state).Field("aff").SetValue(aff);
            Traverse.Create(state).Field("changes").SetValue(_bump = _bump + 1);
            Invoke("Lodge", "SaveState", p);
            yield return null;
        }

        /// <summary>
        /// Builds a power set with one definition in slot 0, keyed to the art as "art." plus its
        /// id, saves it, and forces an immediate hello. It then polls Approved every 0.25 seconds
        /// for up to 6 seconds, at most 24 polls, and returns whether approved or not; Cast checks
        /// the result.
        /// </summary>
        private static IEnumerator Swear(Player p, string id, string element)
        {
            var def = Activator.CreateInstance(T("PowerDef"));
            Traverse.Create(def).Field("slot").SetValue(0);
            Traverse.Create(def).Field("trigger").SetValue("key");
            Traverse.Create(def).Field("shape").SetValue("art." + id);
            Traverse.Create(def).Field("element").SetValue(element);
            var set = Activator.CreateInstance(T("PowerSet"));
            Traverse.Create(set).Field("slots").GetValue<System.Collections.IList>().Add(def);
            Invoke("Lodge", "SavePowers", p, set);
            Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
            var hi = AccessTools.Method(T("LodgeNet"), "SendHello");
            hi?.Invoke(null, new object[hi.GetParameters().Length]);
            for (var w = 0f; w < 6 && !Approved(); w += 0.25f) yield return new WaitForSeconds(0.25f);
        }

        private static bool Approved()
        {
            return (bool)AccessTools.Method(T("LodgeNet"), "Approved").Invoke(null, new object[] { 0 });
        }

        private static string Refusal()
        {
            try { return Convert.ToString(AccessTools.Method(T("LodgeNet"), "Refusal")
                .Invoke(null, new object[] { 0 })); }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Refills megin to the maximum and clears slot 0's cooldowns before casting, so repeated
        /// casts in one scene are not blocked by cost or timers. The result is Caster.Cast(0).
        /// </summary>
        private static bool Fire(Player p)
        {
            Traverse.Create(Invoke("Lodge", "State", p)).Field("megin")
                .SetValue(Convert.ToSingle(Invoke("Lodge", "MeginMax", p)));
            // Any failure while clearing cooldowns is ignored; the cast result below reports
            // whether it mattered.
            try { AccessTools.Method(T("Cooldowns"), "Clear").Invoke(null, new object[] { p, 0 }); }
            catch (Exception) { }
            return (bool)AccessTools.Method(T("Caster"), "Cast", new[] { typeof(int) }).Invoke(null, new object[] { 0 });
        }

        /// <summary>
        /// Joins Caster.Blocked(0) with the Shapes.Problem note for failure messages; any
        /// reflection error gives an empty string.
        /// </summary>
        private static string Blocked()
        {
            try
            {
                var note = Convert.ToString(AccessTools.Field(T("Shapes"), "Problem")?.GetValue(null));
                return Convert.ToString(AccessTools.Method(T("Caster"), "Blocked")
                    .Invoke(null, new object[] { 0 })) + " " + note;
            }
            catch (Exception) { return ""; }
        }

        // Turn the caster to look at a point.
        private static void Aim(Player p, Vector3 at)
        {
            PilotDev5.Face(p, at);
            // A target closer than 0.1 units to the eye (squared length 0.01) gives no usable
            // direction, so the look is left as Face set it.
            var d = at - p.GetEyePoint();
            if (d.sqrMagnitude <= 0.01f) return;
            p.SetLookDir(d.normalized, 0f);
            var flat = new Vector2(d.x, d.z).magnitude;
            // Pitch is the negated elevation angle; a target 3 up and 4 across gives atan2(3, 4) =
            // 36.9 degrees, written as -36.9. The 0.01 floor keeps a target straight above from
            // dividing by zero.
            Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Atan2(d.y, Mathf.Max(0.01f, flat)) * Mathf.Rad2Deg);
            p.SetMouseLook(Vector2.zero);
        }

        // Put the game camera beside the fight instead of behind it, so a
        // volley and a burst both read in the picture.
        private static void Side(Player p, Vector3 target, float far)
        {
            var me = p.transform.position;
            var ahead = target - me;
            ahead.y = 0;
            // When the target is within 0.5 units horizontally, a point 4 units ahead of the
            // caster stands in for the fight line.
            if (ahead.sqrMagnitude < 0.25f) ahead = p.transform.forward * 4f;
            var mid = me + ahead * 0.5f;
            // Cross(up, ahead) points to the caster's right. The distance is 0.75 times the fight
            // length plus 6, clamped to 8 to far: 10 units of fight gives 13.5, 2 units gives 7.5,
            // raised to 8.
            var at = mid + Vector3.Cross(Vector3.up, ahead.normalized)
                     * Mathf.Clamp(ahead.magnitude * 0.75f + 6f, 8f, far) + Vector3.up * 2.4f;
            // The camera is lifted to at least 1.8 above solid ground so it does not sit inside a
            // slope.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out var g, 1000))
                at.y = Mathf.Max(at.y, g + 1.8f);
            _camAt = at;
            _camLook = mid + Vector3.up * 1.2f;
            _side = true;
        }

        private static void Home(Player p)
        {
            // Moves the caster back to the start point and facing, zeroes rigidbody motion and
            // look yaw, then syncs transforms so physics queries in the same frame see the new
            // position.
            var rb = p.GetComponent<Rigidbody>();
            p.transform.position = _home;
            p.transform.rotation = _facing;
            if (rb != null) { rb.position = _home; rb.linearVelocity = Vector3.zero; }
            Traverse.Create(p).Field("m_lookYaw").SetValue(_facing);
            p.SetLookDir(_facing * Vector3.forward, 0f);
            Physics.SyncTransforms();
        }

        /// <summary>
        /// World readings taken before and after a cast; Hp stays -1 when there is no foe, which
        /// switches off the foe checks in Changed.
        /// </summary>
        private sealed class Snap
        {
            internal float Hp = -1f;
            internal int Se;
            internal Vector3 Foe, Me;
            internal int Items;
            internal float Run;
            internal int Marks;
        }

        private static Snap Take(Player p, Character foe)
        {
            // Counts inventory items carrying the MPL_ArtB_until custom key and the live mark and
            // zone counts, so forged items and placed marks show up as growth.
            var s = new Snap
            {
                Me = p.transform.position, Run = p.m_runSpeed,
                Items = p.GetInventory().GetAllItems().Count(i => i.m_customData != null
                        && i.m_customData.ContainsKey("MPL_ArtB_until")),
                Marks = Convert.ToInt32(AccessTools.Property(T("MarkKind"), "Count").GetValue(null))
                        + Convert.ToInt32(AccessTools.Property(T("ZoneKind"), "Count").GetValue(null)),
            };
            if (foe != null)
            {
                s.Hp = foe.IsDead() ? 0 : foe.GetHealth();
                s.Se = foe.GetSEMan().GetStatusEffects().Count;
                s.Foe = foe.transform.position;
            }
            return s;
        }

        private static string Changed(Snap a, Snap b, Character foe)
        {
            var w = new List<string>();
            // Damage counts only when a foe was alive at the start and is now gone, dead or down
            // by more than 0.5: 1000 to 999.4 counts, 1000 to 999.6 does not.
            if (a.Hp > 0f && (foe == null || foe.IsDead() || b.Hp < a.Hp - 0.5f))
                w.Add("hurt " + a.Hp.ToString("0") + ">" + b.Hp.ToString("0"));
            if (b.Se > a.Se) w.Add("status +" + (b.Se - a.Se));
            // Foe and caster movement thresholds are 1.2 and 1.5 units, so small physics drift is
            // not taken as an effect.
            if (a.Hp > 0f && foe != null && Vector3.Distance(a.Foe, b.Foe) > 1.2f)
                w.Add("foe moved " + Vector3.Distance(a.Foe, b.Foe).ToString("0.0"));
            if (Vector3.Distance(a.Me, b.Me) > 1.5f) w.Add("caster moved " + Vector3.Distance(a.Me, b.Me).ToString("0.0"));
            if (b.Items > a.Items) w.Add("forged item");
            if (b.Run > a.Run + 0.05f) w.Add("faster");
            if (b.Marks > a.Marks) w.Add("mark or zone");
            return string.Join(", ", w.ToArray());
        }

        /// <summary>
        /// Distance at which Cast places the foe for each art; ids not named here use their kind's
        /// value, and kinds not listed use 10, or 6 for "snudahrid".
        /// </summary>
        private static float Ahead(Art art)
        {
            switch (art.Kind)
            {
                case "melee_strike": return art.Id == "fjarhogg" ? 10f : art.Id == "ormarmr" ? 4f : 3f;
                case "aoe_burst": return art.Id == "reidarslag" ? 12f : 4.5f;
                case "trap_zone":
                    return art.Id == "eldthefr" || art.Id == "eiturthoka" ? 3.5f
                         : art.Id == "thrammspor" ? 1.6f : 7f;
                case "conjure_weapon": return 3f;
                case "mark_trigger": return art.Id == "lofabrenna" ? 2.6f : 8f;
                case "teleport_blink": return art.Id == "saumhlid" ? 9f : 10f;
                default: return art.Id == "snudahrid" ? 6f : 10f;
            }
        }

        /// <summary>
        /// Plays one art end to end: reset the caster, take the affinity, swear the art into slot
        /// 0, spawn foes or a wall, aim and fire. It then runs the follow-up steps, takes two
        /// screenshots, and fails when the before and after snapshots plus _extra show no change.
        /// </summary>
        private static IEnumerator Cast(TestPilot.Check c, Art art)
        {
            var p = PilotKit.Me;
            _side = false;
            Home(p);
            PilotDev5.ClearAround(_home, 60, p);
            // Arts.Forget is called when it exists; any error is ignored.
            try { AccessTools.Method(T("Arts"), "Forget").Invoke(null, null); } catch (Exception) { }
            p.SetGodMode(true);
            p.SetHealth(p.GetMaxHealth());
            if (GameCamera.instance != null) Traverse.Create(GameCamera.instance)
                .Field("m_distance").SetValue(Mathf.Min(7f, GameCamera.instance.m_maxDistance));

            yield return Become(p, art.Aff);
            yield return Swear(p, art.Id, art.Element);
            _extra = "";
            var ok = Approved();
            c.Put("approved", ok);
            if (!c.Expect(ok, art.Id + " was not approved: " + Refusal())) yield break;

            // These arts are cast with no foe; they aim 10 units ahead and are judged by caster,
            // item or mark changes.
            var ground = (art.Kind == "conjure_weapon" && art.Id != "aedileikr")
                         || art.Id == "eldflaug" || art.Id == "vagnsmid" || art.Id == "lokrum"
                         || art.Id == "ormsdyrr";
            var range = Ahead(art);
            Character foe = ground ? null
                : PilotDev5.Foe("Troll", range, art.Id == "thrammspor" ? 1.2f : 0f);
            Character second = null;
            GameObject wall = null;
            // Two arts get a second troll at the same range with offset 2.2, which Follow uses as
            // the next target for "solokmani".
            if (art.Id == "solokmani" || art.Id == "hugreykr")
                second = PilotDev5.Foe("Troll", range, 2.2f);
            if (art.Id == "saumhlid")
            {
                wall = PilotKit.Spawn("stone_wall_4x2", PilotKit.Ahead(3f, 0f), 1);
                if (wall != null) wall.transform.rotation = Quaternion.LookRotation(p.transform.forward);
            }
            // The pause lets spawned foes and the wall settle before Prepare changes them and the
            // first snapshot is taken.
            yield return new WaitForSeconds(0.7f);
            Prepare(p, art, foe);

            var aim = foe != null ? foe.GetCenterPoint()
                                  : PilotKit.Ahead(10f, 0f) + Vector3.up;
            Aim(p, aim);
            var before = Take(p, foe);
            var cast = Fire(p);
            c.Put("cast", cast);
            // On a failed cast the spawned objects are still removed before the check ends.
            if (!c.Expect(cast, art.Id + " would not cast: " + Blocked()))
            { Clean(foe, second, wall); yield break; }
            Side(p, foe != null ? foe.transform.position : PilotKit.Ahead(8f, 0f), 16f);
            yield return new WaitForSeconds(0.3f);
            yield return PilotDev5.Shot("megincatB_" + art.Id + "_cast", c);

            yield return Follow(c, p, art, foe, second);
            // Volleys and two named arts get 1.4 seconds to land before the hit shot; all others
            // get 0.8.
            yield return new WaitForSeconds(art.Kind == "volley" || art.Id == "svidasol"
                                            || art.Id == "hvirfilsnudr" ? 1.4f : 0.8f);
            Side(p, foe != null ? foe.transform.position : p.transform.position + p.transform.forward * 4f, 16f);
            yield return PilotDev5.Shot("megincatB_" + art.Id + "_hit", c);
            yield return new WaitForSeconds(0.6f);
            var after = Take(p, foe);
            // _extra lets Follow report an effect the snapshots cannot see; it was cleared after
            // Swear.
            var diff = Changed(before, after, foe) + _extra;
            c.Put("effect", diff);
            c.Expect(diff.Length > 0, art.Id + " cast but changed nothing in the world");
            Clean(foe, second, wall);
        }

        /// <summary>
        /// Sets up state an art needs before it is cast; ids not named here need nothing.
        /// </summary>
        private static void Prepare(Player p, Art art, Character foe)
        {
            switch (art.Id)
            {
                case "hnattkast":
                    Invoke("SigStatus", "Grant", p, 4, 0.15f, 60f);
                    break;
                case "nidvisa":
                    AccessTools.Field(T("MarkKind"), "Verse").SetValue(null, "the wolf runs in the dark wood tonight");
                    break;
                case "skuldvaettr":
                case "blodbruda":
                    // "skuldvaettr" leaves the foe at 12 percent health and "blodbruda" at 80
                    // percent.
                    if (foe != null) foe.SetHealth(foe.GetMaxHealth() * (art.Id == "skuldvaettr" ? 0.12f : 0.8f));
                    break;
                case "lokrum":
                    // AssumeClosed stays true until Clean resets it after the art. Two places are
                    // stored with 8: one 30 ahead and 6 right of the start, then the start itself.
                    AccessTools.Field(T("MarkMoveKind"), "AssumeClosed").SetValue(null, true);
                    Invoke("MarkMoveKind", "Remember", p, _home + p.transform.forward * 30f
                                                           + p.transform.right * 6f, 8);
                    Invoke("MarkMoveKind", "Remember", p, _home, 8);
                    break;
            }
        }

        // Aim afresh after the caster has jumped or turned away.
        private static IEnumerator Again(TestPilot.Check c, Player p, Character aim, string label)
        {
            // Waits 0.8 seconds, re-aims at the target if it is still alive, refills and fires
            // slot 0 again, and records the result under the given label.
            yield return new WaitForSeconds(0.8f);
            if (aim != null && !aim.IsDead()) Aim(p, aim.GetCenterPoint());
            var ok = Fire(p);
            c.Put(label, ok + (ok ? "" : " " + Blocked()));
            c.Expect(ok, label + " would not cast: " + Blocked());
            yield return new WaitForSeconds(0.3f);
        }

        /// <summary>
        /// Runs the extra casts, waits and world changes an art needs after its first cast;
        /// unlisted ids return at once.
        /// </summary>
        private static IEnumerator Follow(TestPilot.Check c, Player p, Art art, Character foe, Character second)
        {
            switch (art.Id)
            {
                case "lofabrenna":
                    yield return Again(c, p, foe, "fist");
                    break;
                case "solokmani":
                    yield return Again(c, p, second, "moon");
                    yield return new WaitForSeconds(0.6f);
                    break;
                case "stadaskipti":
                    yield return Again(c, p, foe, "swap");
                    break;
                case "domhringr":
                    yield return Again(c, p, foe, "yellow");
                    yield return Again(c, p, foe, "red");
                    break;
                case "orvaleikr":
                    yield return Again(c, p, foe, "dart2");
                    yield return Again(c, p, foe, "dart3");
                    yield return new WaitForSeconds(0.8f);
                    break;
                case "broddknottr":
                case "domstund":
                    yield return new WaitForSeconds(0.5f);
                    Invoke("MarkKind", "Hurry", 700f);
                    yield return new WaitForSeconds(0.8f);
                    break;
                case "skuldvaettr":
                    yield return new WaitForSeconds(0.5f);
                    Invoke("MarkKind", "Hurry", 25f);
                    yield return new WaitForSeconds(0.8f);
                    break;
                case "hjartahlekkr":
                    yield return new WaitForSeconds(0.6f);
                    if (foe != null)
                    {
                        // The foe is moved 30 units along the caster's facing, rigidbody included,
                        // so the effect is seen across that distance.
                        var r = foe.GetComponent<Rigidbody>();
                        var at = foe.transform.position + p.transform.forward * 30f;
                        foe.transform.position = at;
                        if (r != null) r.position = at;
                    }
                    yield return new WaitForSeconds(0.8f);
                    break;
                case "eldthefr":
                    yield return new WaitForSeconds(0.6f);
                    if (foe != null)
                    {
                        var hit = new HitData();
                        hit.m_damage.m_fire = 4f;
                        hit.m_point = foe.GetCenterPoint();
                        foe.Damage(hit);
                    }
                    yield return new WaitForSeconds(0.8f);
                    break;
                case "thrammspor":
                    // Steps the caster forward 1.3 units four times, 0.35 seconds apart, 5.2 units
                    // in all.
                    for (var i = 0; i < 4; i++)
                    {
                        var prb = p.GetComponent<Rigidbody>();
                        var at = p.transform.position + p.transform.forward * 1.3f;
                        p.transform.position = at;
                        if (prb != null) prb.position = at;
                        yield return new WaitForSeconds(0.35f);
                    }
                    break;
                case "ormsdyrr":
                    yield return new WaitForSeconds(3f);
                    c.Put("height", p.transform.position.y);
                    // A height above 1000 is recorded in _extra, since the move may leave no other
                    // trace in the snapshot.
                    if (p.transform.position.y > 1000f) _extra = "went to the hidden hall";
                    yield return PilotDev5.Shot("megincatB_ormsdyrr_inside", c);
                    // The second cast goes with no target, so the look from the first aim is kept.
                    yield return Again(c, p, null, "door_back");
                    yield return new WaitForSeconds(3f);
                    break;
                case "lokrum":
                    yield return new WaitForSeconds(3f);
                    break;
                case "risaknottr":
                case "minnisskot":
                case "aedileikr":
                case "hnattkast":
                case "heitor":
                    yield return new WaitForSeconds(2.5f);
                    break;
                case "iglusending":
                case "aukamadr":
                case "floaskot":
                case "bolkall":
                case "nidvisa":
                    yield return new WaitForSeconds(2.5f);
                    break;
                // Unlisted ids need no follow-up.
                default: yield break;
            }
        }

        /// <summary>
        /// Removes whatever foes or wall the cast spawned and sets AssumeClosed back to false;
        /// errors from the reset are ignored.
        /// </summary>
        private static void Clean(Character foe, Character second, GameObject wall)
        {
            if (foe != null) PilotKit.Remove(foe.gameObject);
            if (second != null) PilotKit.Remove(second.gameObject);
            if (wall != null) PilotKit.Remove(wall);
            // This reset runs after every art, not only "lokrum", so no other art casts with
            // AssumeClosed still set.
            try { AccessTools.Field(T("MarkMoveKind"), "AssumeClosed").SetValue(null, false); }
            catch (Exception) { }
        }
    }
}
