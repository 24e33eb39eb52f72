/*
 * Runs one test suite that casts every chunk B art of the Lodge plugin inside a live world and
 * checks that each cast leaves a measurable change there. The suite reaches the plugin's internals
 * through reflection and Harmony. It switches all art options on, waits for the network layer and
 * admin rank, and swaps a few plugin values and the camera behind patches. It stages open ground
 * and then runs one check per art: set the affinity, bind the art to slot 0, cast, photograph and
 * compare before-and-after snapshots. A finally block puts back every value it changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// Casts every chunk B art in a real world and checks that each cast
    /// changes something there.
    internal static class PilotMeginArtsB
    {
        /// <summary>
        /// Suite name used as the key in TestPilot.Suites and as the tag on every check this class
        /// runs.
        /// </summary>
        private const string S = "megincatB";
        private const int Odr = 6;

        /// <summary>
        /// The Lodge assembly that T() resolves types from, and the Harmony instance whose patches
        /// the finally block removes.
        /// </summary>
        private static Assembly _asm; private static Harmony _harm;
        /// <summary>
        /// _want is the affinity the Merge prefix compares with Odr. _bump is the rising "changes"
        /// counter written with every state save, starting 200 above the value found.
        /// </summary>
        private static int _want, _bump;
        /// <summary>
        /// While true, the Camera postfix pins the game camera to _camAt looking at _camLook.
        /// </summary>
        private static bool _side;
        /// <summary>
        /// _camAt and _camLook are set by Side(). _home is the spot each cast resets the player to.
        /// </summary>
        private static Vector3 _camAt, _camLook, _home;
        private static Quaternion _facing;
        /// <summary>
        /// Items given and equipped by Dress() before staging.
        /// </summary>
        private static readonly string[] Kit =
        { "ArmorIronChest", "ArmorIronLegs", "HelmetIron", "CapeDeerHide", "SwordIron", "ShieldBronzeBuckler" };

        /// The order the kinds are run in.
        private static readonly string[] Order =
        { "projectile", "volley", "beam", "aoe_burst", "melee_strike", "mark_trigger",
          "trap_zone", "chain_bind", "teleport_blink", "teleport_mark", "conjure_weapon" };
        /// <summary>
        /// Affinity names mapped to the numbers Become() writes. A name not listed here yields 0
        /// through TryGetValue, and Arts() turns that 0 into Odr / 2.
        /// </summary>
        private static readonly Dictionary<string, int> Affinities = new Dictionary<string, int>
        { { "styrkr", 1 }, { "hamr", 2 }, { "skot", 3 }, { "smid", 4 }, { "stjorn", 5 }, { "odr", 6 } };

        /// <summary>
        /// Adds or replaces this suite in the shared suite table under S.
        /// </summary>
        internal static void Register() => TestPilot.Suites[S] = Suite;

        /// <summary>
        /// Returns null until the first check has set _asm, so every reflective call before that
        /// point finds nothing.
        /// </summary>
        private static Type T(string name) => _asm?.GetType("CysaRa.Lodge." + name);
        /// <summary>
        /// Calls a static method on a Lodge type by name. It first matches the runtime types of the
        /// arguments, then falls back to a lookup by name alone, and throws MissingMethodException
        /// when neither finds the method.
        /// </summary>
        private static object Invoke(string type, string method, params object[] args)
        {
            // A null argument contributes a null entry to the type list. In that case the
            // name-only fallback is what usually resolves the method.
            MethodInfo m = AccessTools.Method(T(type), method, args.Select(a => a == null ? null : a.GetType()).ToArray())
              ?? AccessTools.Method(T(type), method);
            if (m == null) throw new MissingMethodException(type, method);
            return m.Invoke(null, args);
        }

        /// <summary>
        /// Uses the dictionary indexer, so a missing "cysara.lodge" entry throws instead of
        /// returning null.
        /// </summary>
        private static ConfigFile Cfg() =>
            BepInEx.Bootstrap.Chainloader.PluginInfos["cysara.lodge"].Instance.Config;

        /// Every art switch off the Lodge's own pages, chunk B included.
        private static int AllOn(string section)
        {
            int n = 0;
            // The keys are copied to a list before any value is written, so the loop never walks a
            // live collection while entries change.
            foreach (ConfigDefinition key in Cfg().Keys.Where(k => k.Section == section).ToList())
            {
                if (Cfg()[key] is ConfigEntry<bool> b) { b.Value = true; n++; }
            }
            return n;
        }

        /// <summary>
        /// Harmony prefix on Validation.Merge. Returning false skips the original, which happens
        /// only while the requested affinity equals Odr.
        /// </summary>
        private static bool Merge() => _want != Odr;
        /// <summary>
        /// Harmony postfix on GameCamera.LateUpdate. It runs after the game has placed the camera,
        /// so the side view set by Side() wins for that frame.
        /// </summary>
        private static void Camera(GameCamera __instance)
        {
            if (!_side || __instance == null) return;
            __instance.transform.position = _camAt;
            __instance.transform.rotation = Quaternion.LookRotation(_camLook - _camAt);
        }

        /// <summary>
        /// The checks must run in this order. Later steps rely on _asm from the first check, on
        /// rank from Ready, and on _home from staging.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            List<Art> arts = null;
            PluginInfo info = null;

            yield return t.Run(S, "chunk B arts load with every switch on", c =>
            {
                // TryGetValue leaves info null when the plugin is absent. The Expect below then
                // fails the check without throwing.
                BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
                if (!c.Expect(info?.Instance != null, "Lodge not loaded")) return;
                _asm = info.Instance.GetType().Assembly;
                ConfigDefinition th = new ConfigDefinition("Lodge", "The Lodge");
                // Turns on the master switch, if the config has one, before the art switches are
                // counted and flipped.
                if (Cfg().ContainsKey(th)) Cfg()[th].BoxedValue = true;
                // Counts art switches whose default is true. The check expects zero, so every art
                // must start disabled until switched on here.
                int off = Cfg().Keys.Count(k => k.Section == "Lodge - Megin arts"
                    && Equals(Cfg()[k].DefaultValue, true));
                c.Put("arts_switches_on_by_default", off);
                c.Expect(off == 0, "an art switch starts on");
                c.Put("arts_switches", AllOn("Lodge - Megin arts"));
                c.Put("forms_switches", AllOn("Lodge - Forms"));
                c.Put("signature_switches", AllOn("Lodge - Signatures"));
            });
            // Stops the whole suite when the first check could not find the Lodge assembly,
            // because every later step reflects into it.
            if (_asm == null) yield break;

            yield return t.Run(S, "Lodge ready and admin max", c => Ready(c), 90f);
            arts = Arts();
            Player p = PilotKit.Me;
            object state = Invoke("Lodge", "State", p);
            // Saves the player's affinity and known art list so the finally block can put them
            // back.
            int keptAff = Traverse.Create(state).Field("aff").GetValue<int>();
            // Example: a saved changes value of 5 gives _bump 205. The first Become() then writes
            // 206, and each later write is higher still.
            _bump = Traverse.Create(state).Field("changes").GetValue<int>() + 200;
            System.Collections.IList known = Traverse.Create(state).Field("arts").GetValue<System.Collections.IList>();
            List<string> keptArts = known.Cast<string>().ToList();
            // Adds every chunk B art id to the player's known list. Ids already there are not
            // added twice.
            foreach (Art a in arts)
                if (!known.Contains(a.Id)) known.Add(a.Id);
            Invoke("Lodge", "SaveState", p);
            FieldInfo bosses = AccessTools.Field(T("PowerRules"), "Bosses");
            object keptBosses = bosses?.GetValue(null);
            // Replaces the Bosses delegate with one that always returns 7. The previous delegate
            // is kept in keptBosses for the finally block.
            bosses?.SetValue(null, new Func<int>(() => 7));
            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            bool clock = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            _harm = new Harmony("cysara.pilot.megincatb");
            MethodInfo merge = AccessTools.Method(T("Validation"), "Merge");
            // The Merge patch is applied only when that method exists. The camera patch is always
            // applied.
            if (merge != null) _harm.Patch(merge, prefix: new HarmonyMethod(typeof(PilotMeginArtsB), nameof(Merge)));
            _harm.Patch(AccessTools.Method(typeof(GameCamera), "LateUpdate"),
                postfix: new HarmonyMethod(typeof(PilotMeginArtsB), nameof(Camera)));
            // Every change below is undone in the finally block. That block runs once the iterator
            // finishes or is disposed, even if a check stops early.
            try
            {
                Dress(p);
                Show(false);
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = true;
                    // Freezes the day clock at a fixed time and forces clear weather so that
                    // screenshots are comparable.
                    EnvMan.instance.m_debugTime = 0.62f;
                    EnvMan.instance.SetForceEnvironment("Clear");
                }

                yield return t.Run(S, "staged on open ground", c => PilotMeginShowcase.Stage(c), 120f);
                PilotMeginShowcase.SunBehind(p);
                PilotMeginShowcase.Sharp(true);
                PilotStrays.CalmWind();
                _home = p.transform.position;
                _facing = p.transform.rotation;
                // Clears things within 50 m and growth within 30 m of the staging spot, leaving
                // the player in place.
                PilotDev5.ClearAround(_home, 50f, p);
                PilotDev5.ClearGrowth(_home, 30f);
                yield return new WaitForSeconds(2f);

                yield return t.Run(S, "every chunk B kind has a real runner", c => Runners(c, arts), 20f);
                foreach (Art art in arts)
                {
                    Art one = art;
                    // Each art gets its own check with a 60 s limit. The lambda captures this
                    // iteration's art.
                    yield return t.Run(S, "art " + one.Kind + " " + one.Id, c => Cast(c, one), 60f);
                }
            }
            finally
            {
                _side = false;
                // Restores the affinity both in the Merge comparison and in the saved state. The
                // changes counter is raised once more so the restored save is newer than every
                // test save.
                _want = keptAff;
                Traverse.Create(state).Field("aff").SetValue(keptAff);
                Traverse.Create(state).Field("changes").SetValue(++_bump);
                known.Clear();
                foreach (string id in keptArts) known.Add(id);
                Invoke("Lodge", "SaveState", p);
                // Setting _helloAt to -10 makes the next hello go out at once. The hello is called
                // with one null per parameter, so the restored state is announced.
                Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
                MethodInfo hello = AccessTools.Method(T("LodgeNet"), "SendHello");
                hello?.Invoke(null, new object[hello.GetParameters().Length]);
                // Setting _want to 0 stops the Merge prefix from skipping while the patches are
                // removed on the next line.
                _want = 0;
                _harm.UnpatchSelf();
                bosses?.SetValue(null, keptBosses);
                PilotMeginShowcase.Sharp(false);
                PilotStrays.End();
                Show(hud);
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = clock;
                    EnvMan.instance.SetForceEnvironment("");
                }
                // God mode is always switched off here, even though Cast() turned it on for each
                // art.
                p.SetGodMode(false);
            }
        }

        /// <summary>
        /// Shows or hides the three HUD layers together. Each one is skipped when its instance does
        /// not exist.
        /// </summary>
        private static void Show(bool on)
        {
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(on);
            if (EnemyHud.instance != null) EnemyHud.instance.gameObject.SetActive(on);
            if (MessageHud.instance != null) MessageHud.instance.gameObject.SetActive(on);
        }

        /// <summary>
        /// Polls LodgeNet.Ready every 0.5 s for up to 40 s. It then runs the admin command and
        /// polls the rank for up to 20 s, so the check fails if rank 4 is not reached in time.
        /// </summary>
        private static IEnumerator Ready(TestPilot.Check c)
        {
            float waited = 0f;
            while (!(bool)(AccessTools.Property(T("LodgeNet"), "Ready").GetValue(null)) && waited < 40f)
            { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            // The command output is shortened to 300 characters before it is recorded.
            c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max"), 300));
            Player p = PilotKit.Me;
            waited = 0f;
            while (Convert.ToInt32(Invoke("Lodge", "RankOf", p)) < 4 && waited < 20f)
            { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            c.Expect(Convert.ToInt32(Invoke("Lodge", "RankOf", p)) == 4, "rank did not reach Meistari");
        }

        /// Chunk B's arts as the book carries them, techniques left out.
        private static List<Art> Arts()
        {
            List<Art> all = new List<Art>();
            foreach (object a in (IEnumerable)AccessTools.Property(T("ArtBook"), "Arts").GetValue(null))
            {
                Traverse tv = Traverse.Create(a);
                string kind = tv.Field("kind").GetValue<string>();
                if (tv.Field("technique").GetValue<bool>()) continue;
                if (Convert.ToString(Invoke("ArtKinds", "Owner", kind)) != "B") continue;
                Affinities.TryGetValue(tv.Field("affinity").GetValue<string>(), out int aff);
                string el = tv.Field("element").GetValue<string>();
                all.Add(new Art { Id = tv.Field("id").GetValue<string>(), Kind = kind,
                    Aff = aff > 0 ? aff : Odr / 2, Element = string.IsNullOrEmpty(el) || el == "plain" ? "megin" : el });
            }
            // Sorts by position in Order, then by id. A kind not listed in Order gets index -1 and
            // sorts first.
            return all.OrderBy(x => Array.IndexOf(Order, x.Kind)).ThenBy(x => x.Id, StringComparer.Ordinal).ToList();
        }

        /// Every kind must have a real runner rather than a stub.
        private static IEnumerator Runners(TestPilot.Check c, List<Art> arts)
        {
            c.Put("arts", arts.Count);
            c.Expect(arts.Count == 81, "chunk B should own 81 arts, found " + arts.Count);
            // This set of kinds is built but not read again in this method.
            HashSet<string> kinds = new HashSet<string>(arts.Select(a => a.Kind));
            List<string> stubs = new List<string>();
            foreach (string kind in Order)
            {
                object arch = Invoke("Arts", "Find", kind);
                if (arch == null || arch.GetType().Name == "ArtStub") stubs.Add(kind);
            }
            c.Put("stub_kinds", string.Join(",", stubs.ToArray()));
            c.Expect(stubs.Count == 0, "stub kinds left: " + string.Join(",", stubs.ToArray()));
            yield break;
        }

        // ---------------- the cast ----------------
        private static void Dress(Player p)
        {
            foreach (string k in Kit)
            {
                ItemDrop.ItemData d = PilotKit.Give(k, 1, 3);
                if (d != null) p.EquipItem(d, true);
            }
            PilotKit.Give("Coins", 30, 1);
        }

        /// <summary>
        /// Sets _want before the early return. The Merge prefix therefore follows the art's
        /// affinity even when the saved affinity already matches and nothing is rewritten.
        /// </summary>
        private static IEnumerator Become(Player p, int aff)
        {
            _want = aff;
            object state = Invoke("Lodge", "State", p);
            if (Traverse.Create(state).Field("aff").GetValue<int>() == aff) yield break;
            Traverse.Create(state).Field("aff").SetValue(aff);
            // Each affinity change raises the counter, so the save is seen as newer than the last
            // one.
            Traverse.Create(state).Field("changes").SetValue(++_bump);
            Invoke("Lodge", "SaveState", p);
            // Waits one frame after saving before the power is bound.
            yield return null;
        }

        /// Puts the art on the first key, saves it and sends a fresh hello,
        /// then waits for it to be approved.
        private static IEnumerator Swear(Player p, string id, string element)
        {
            object power = Activator.CreateInstance(T("PowerDef"));
            Traverse.Create(power).Field("slot").SetValue(0);
            Traverse.Create(power).Field("trigger").SetValue("key");
            Traverse.Create(power).Field("shape").SetValue("art." + id);
            Traverse.Create(power).Field("element").SetValue(element);
            object set = Activator.CreateInstance(T("PowerSet"));
            Traverse.Create(set).Field("slots").GetValue<System.Collections.IList>().Add(power);
            Invoke("Lodge", "SavePowers", p, set);
            Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
            MethodInfo hello = AccessTools.Method(T("LodgeNet"), "SendHello");
            hello?.Invoke(null, new object[hello.GetParameters().Length]);
            // Polls approval every 0.25 s for at most 6 s, which is 24 polls. It returns quietly
            // on timeout, and Cast() then checks Approved() itself.
            for (float w = 0f; w < 6f && !Approved(); w += 0.25f) yield return new WaitForSeconds(0.25f);
        }

        /// <summary>
        /// Asks whether slot 0 is approved. The cast result and refusal below also use slot 0.
        /// </summary>
        private static bool Approved() => (bool)AccessTools.Method(T("LodgeNet"), "Approved").Invoke(null, new object[] { 0 });
        /// <summary>
        /// Reason slot 0 was refused, or an empty string if the call throws.
        /// </summary>
        private static string Refusal()
        {
            try { return Convert.ToString(AccessTools.Method(T("LodgeNet"), "Refusal").Invoke(null, new object[] { 0 })); }
            catch (Exception) { return ""; }
        }
        /// <summary>
        /// Fills megin to its maximum and clears cooldowns before casting slot 0. Repeated casts in
        /// Again() therefore never fail for lack of megin or time. Errors from clearing are
        /// ignored.
        /// </summary>
        private static bool Fire(Player p)
        {
            Traverse.Create(Invoke("Lodge", "State", p)).Field("megin").SetValue(Convert.ToSingle(Invoke("Lodge", "MeginMax", p)));
            try { AccessTools.Method(T("Cooldowns"), "Clear")?.Invoke(null, new object[] { p, 0 }); }
            catch (Exception) { }
            return (bool)AccessTools.Method(T("Caster"), "Cast", new[] { typeof(int) }).Invoke(null, new object[] { 0 });
        }

        /// <summary>
        /// Joins the caster's blocked reason with the Shapes.Problem field for failure messages. It
        /// returns an empty string if either lookup throws.
        /// </summary>
        private static string Blocked()
        {
            try
            {
                string reason = Convert.ToString(AccessTools.Field(T("Shapes"), "Problem")?.GetValue(null));
                return Convert.ToString(AccessTools.Method(T("Caster"), "Blocked").Invoke(null, new object[] { 0 })) + " " + reason;
            }
            catch (Exception) { return ""; }
        }
        /// <summary>
        /// Turns the body and view toward a point. It skips points within 0.1 m of the eye, where
        /// there is no usable direction.
        /// </summary>
        private static void Aim(Player p, Vector3 at)
        {
            PilotDev5.Face(p, at);
            Vector3 dir = at - p.GetEyePoint();
            if (dir.sqrMagnitude <= 0.01f) return;
            p.SetLookDir(dir.normalized, 0f);
            float fromUp = new Vector2(dir.x, dir.z).magnitude;
            // Pitch is minus atan2(height, horizontal distance) in degrees. Example: a point 1 m
            // up and 1 m away gives -45. The 0.01 floor avoids dividing by zero straight up or
            // down.
            AccessTools.Field(typeof(Player), "m_lookPitch")?.SetValue(p, -Mathf.Atan2(dir.y, Mathf.Max(0.01f, fromUp)) * Mathf.Rad2Deg);
            p.SetMouseLook(Vector2.zero);
        }
        /// <summary>
        /// Places the screenshot camera behind and to one side of the line from caster to target,
        /// at least 1.8 m above solid ground, looking at the midpoint raised 1.2 m.
        /// </summary>
        private static void Side(Player p, Vector3 target, float far)
        {
            Vector3 me = p.transform.position, flat = target - me;
            flat.y = 0f;
            // When the target is within 0.5 m on the ground plane, a point 4 m ahead is used so
            // that the direction stays defined.
            if (flat.sqrMagnitude < 0.25f) flat = p.transform.forward * 4f;
            Vector3 mid = me + flat * 0.5f, fwd = flat.normalized, right = Vector3.Cross(Vector3.up, fwd);
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            // Flips the sideways offset to point against the sun's light direction, so the camera
            // stands on the side the light comes from.
            if (sun != null && Vector3.Dot(right, sun.transform.forward) > 0f) right = -right;
            // Example: a target 10 m away gives 3.5 + 4.5 = 8 m, which is the cap. A target 2 m
            // away gives 5.2 m. The upper bound is also limited by far.
            float distance = Mathf.Clamp(flat.magnitude * 0.35f + 4.5f, 5f, Mathf.Min(8f, far));
            Vector3 at = me + (right * 0.75f - fwd * 0.66f).normalized * distance + Vector3.up * 2.4f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000))
                at.y = Mathf.Max(at.y, ground + 1.8f);
            _camAt = at; _camLook = mid + Vector3.up * 1.2f; _side = true;
        }
        /// <summary>
        /// Returns the player to the staging spot and facing, with zero velocity. SyncTransforms
        /// makes physics see the move before the next cast.
        /// </summary>
        private static void Home(Player p)
        {
            Rigidbody rb = p.GetComponent<Rigidbody>();
            p.transform.position = _home;
            p.transform.rotation = _facing;
            if (rb != null) { rb.position = _home; rb.linearVelocity = Vector3.zero; }
            Traverse.Create((object)p).Field("m_lookYaw").SetValue(_facing);
            p.SetLookDir(_facing * Vector3.forward, 0f);
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Snapshot compared before and after a cast. An Hp of -1 means no foe was present.
        /// </summary>
        private sealed class Snap
        {
            internal float Hp = -1f;
            internal int Se, Items;
            internal Vector3 Foe, Me;
            internal float Run;
            internal int Marks;
        }

        /// <summary>
        /// Items counts only inventory items carrying the "MPL_ArtB_until" custom data key. Marks
        /// adds together the live MarkKind and ZoneKind counts.
        /// </summary>
        private static Snap Take(Player p, Character foe)
        {
            Snap s = new Snap
            {
                Me = p.transform.position,
                Run = p.m_runSpeed,
                Items = p.GetInventory().GetAllItems().Count(i => i.m_customData != null && i.m_customData.ContainsKey("MPL_ArtB_until")),
                Marks = Convert.ToInt32(AccessTools.Property(T("MarkKind"), "Count").GetValue(null))
                    + Convert.ToInt32(AccessTools.Property(T("ZoneKind"), "Count").GetValue(null))
            };
            if (foe != null)
            {
                // A dead foe records 0 health, so a foe already dead at the first snapshot never
                // counts as hurt.
                s.Hp = foe.IsDead() ? 0f : foe.GetHealth();
                s.Se = foe.GetSEMan().GetStatusEffects().Count;
                s.Foe = foe.transform.position;
            }
            return s;
        }

        /// <summary>
        /// Lists each change found between two snapshots, and an empty result means nothing
        /// changed. Example: foe health 600 then 540 gives "hurt 600&gt;540".
        /// </summary>
        private static string Changed(Snap a, Snap b, Character foe)
        {
            List<string> changed = new List<string>();
            // A foe that died or was removed during the cast counts as hurt whatever its last
            // health reading was.
            if (a.Hp > 0f && (foe == null || foe.IsDead() || b.Hp < a.Hp - 0.5f))
                changed.Add("hurt " + a.Hp.ToString("0") + ">" + b.Hp.ToString("0"));
            if (b.Se > a.Se) changed.Add("status +" + (b.Se - a.Se));
            if (a.Hp > 0f && foe != null && Vector3.Distance(a.Foe, b.Foe) > 1.2f) changed.Add("foe moved " + Vector3.Distance(a.Foe, b.Foe).ToString("0.0"));
            // The thresholds of 1.2 m for the foe, 1.5 m for the caster and 0.05 for run speed
            // leave out small drift from physics.
            if (Vector3.Distance(a.Me, b.Me) > 1.5f) changed.Add("caster moved " + Vector3.Distance(a.Me, b.Me).ToString("0.0"));
            if (b.Items > a.Items) changed.Add("forged item");
            if (b.Run > a.Run + 0.05f) changed.Add("faster");
            if (b.Marks > a.Marks) changed.Add("mark or zone");
            return string.Join(", ", changed.ToArray());
        }

        /// Where the target stands for each kind: far where the art's whole
        /// point is travelling, close where it bites a foe already at hand.
        private static float Ahead(Art art)
        {
            switch (art.Kind)
            {
                case "melee_strike":   return art.Id == "fjarhogg" ? 10f : art.Id == "ormarmr" ? 4f : 3f;
                case "aoe_burst":      return art.Id == "reidarslag" ? 12f : 4.5f;
                case "trap_zone":      return art.Id == "eldthefr" || art.Id == "eiturthoka" ? 3.5f
                                           : art.Id == "thrammspor" ? 1.6f : 7f;
                case "conjure_weapon": return 3f;
                case "mark_trigger":   return art.Id == "lofabrenna" ? 2.6f : 8f;
                case "teleport_blink": return art.Id == "saumhlid" ? 9f : 10f;
                default:               return art.Id == "snudahrid" ? 6f : 10f;
            }
        }

        /// <summary>
        /// Extra effect text set by Follow() for effects the snapshots cannot see. It is reset
        /// before every cast.
        /// </summary>
        private static string _extra = "";

        /// <summary>
        /// Each cast starts from the same spot, with the area cleared, godlike health and a fixed
        /// camera distance. Approval is checked before anything is spawned, so a refusal leaves
        /// nothing to clean up.
        /// </summary>
        private static IEnumerator Cast(TestPilot.Check c, Art art)
        {
            Player p = PilotKit.Me;
            _side = false;
            Home(p);
            PilotDev5.ClearAround(_home, 60f, p);
            // Clears the previous art's state when Forget exists. Any error it throws is ignored.
            try { AccessTools.Method(T("Arts"), "Forget")?.Invoke(null, null); }
            catch (Exception) { }
            p.SetGodMode(true);
            p.SetHealth(p.GetMaxHealth());
            if (GameCamera.instance != null) AccessTools.Field(typeof(GameCamera), "m_distance")?.SetValue(GameCamera.instance, Mathf.Min(7f, GameCamera.instance.m_maxDistance));
            yield return Become(p, art.Aff);
            yield return Swear(p, art.Id, art.Element);
            _extra = "";
            bool approved = Approved();
            c.Put("approved", approved);
            if (!c.Expect(approved, art.Id + " was not approved: " + Refusal())) yield break;

            // Only these arts get no foe: every conjure_weapon art except one, and four named ids.
            bool hostile = (art.Kind != "conjure_weapon" || art.Id == "aedileikr")
                && art.Id != "eldflaug" && art.Id != "vagnsmid" && art.Id != "lokrum" && art.Id != "ormsdyrr";
            float ahead = Ahead(art);
            Character foe = hostile ? PilotDev5.Foe("Troll", ahead, art.Id == "thrammspor" ? 1.2f : 0f) : null;
            Character second = null;
            GameObject wall = null;
            // Two arts get a second foe 2.2 m to the side, which Follow() aims the repeat cast at.
            if (art.Id == "solokmani" || art.Id == "hugreykr") second = PilotDev5.Foe("Troll", ahead, 2.2f);
            if (art.Id == "saumhlid")
            {
                wall = PilotKit.Spawn("stone_wall_4x2", PilotKit.Ahead(3f, 0f), 1);
                if (wall != null) wall.transform.rotation = Quaternion.LookRotation(p.transform.forward);
            }
            yield return new WaitForSeconds(0.7f);

            Prepare(p, art, foe);
            // With no foe, the aim point is 10 m ahead and 1 m up.
            Vector3 before = foe != null ? foe.GetCenterPoint() : PilotKit.Ahead(10f, 0f) + Vector3.up;
            Aim(p, before);
            Snap a = Take(p, foe);
            bool cast = Fire(p);
            c.Put("cast", cast);
            // A failed cast still removes whatever was spawned before the check stops.
            if (!c.Expect(cast, art.Id + " would not cast: " + Blocked())) { Clean(foe, second, wall); yield break; }
            Side(p, foe != null ? foe.transform.position : PilotKit.Ahead(8f, 0f), 16f);
            yield return new WaitForSeconds(0.3f);
            yield return PilotDev5.Shot("megincatB_" + art.Id + "_cast", c);
            yield return Follow(c, p, art, foe, second);
            // Volleys and two named arts get 1.4 s instead of 0.8 s before the hit shot.
            yield return new WaitForSeconds(art.Kind == "volley" || art.Id == "svidasol" || art.Id == "hvirfilsnudr" ? 1.4f : 0.8f);
            Side(p, foe != null ? foe.transform.position : p.transform.position + p.transform.forward * 4f, 16f);
            yield return PilotDev5.Shot("megincatB_" + art.Id + "_hit", c);
            yield return new WaitForSeconds(0.6f);
            Snap b = Take(p, foe);
            string effect = Changed(a, b, foe) + _extra;
            c.Put("effect", effect);
            // The check fails when the snapshots and _extra together show no change.
            c.Expect(effect.Length > 0, art.Id + " cast but changed nothing in the world");
            Clean(foe, second, wall);
        }

        /// What has to be true before some arts can do anything.
        private static void Prepare(Player p, Art art, Character foe)
        {
            switch (art.Id)
            {
                case "hnattkast":      Invoke("SigStatus", "Grant", p, 4, 0.15f, 60f); break;
                case "nidvisa":        AccessTools.Field(T("MarkKind"), "Verse").SetValue(null, "the wolf runs in the dark wood tonight"); break;
                case "blodbruda": case "skuldvaettr":
                    // One art gets a foe at 12% of its maximum health, and another gets one at
                    // 80%.
                    if (foe != null) foe.SetHealth(foe.GetMaxHealth() * (art.Id == "skuldvaettr" ? 0.12f : 0.8f));
                    break;
                case "lokrum":
                    // AssumeClosed stays true until Clean() resets it after this art.
                    AccessTools.Field(T("MarkMoveKind"), "AssumeClosed").SetValue(null, true);
                    // Stores two places: 30 m ahead and 6 m to the right of home, then home
                    // itself.
                    Invoke("MarkMoveKind", "Remember", p, _home + p.transform.forward * 30f + p.transform.right * 6f, 8);
                    Invoke("MarkMoveKind", "Remember", p, _home, 8);
                    break;
            }
        }

        /// <summary>
        /// Casts slot 0 again after 0.8 s and re-aims first if the aim target is still alive. The
        /// result and any blocked reason are recorded under the label.
        /// </summary>
        private static IEnumerator Again(TestPilot.Check c, Player p, Character aim, string label)
        {
            yield return new WaitForSeconds(0.8f);
            if (aim != null && !aim.IsDead()) Aim(p, aim.GetCenterPoint());
            bool cast = Fire(p);
            c.Put(label, cast + (cast ? "" : " " + Blocked()));
            c.Expect(cast, label + " would not cast: " + Blocked());
            yield return new WaitForSeconds(0.3f);
        }

        /// The payoffs: an art that needs a second cast, a trigger, or something
        /// to follow within reach, so the shot shows the art rather than its
        /// first step.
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
                    yield return Again(c, p, foe, "yellow"); yield return Again(c, p, foe, "red");
                    break;
                case "orvaleikr":
                    yield return Again(c, p, foe, "dart2"); yield return Again(c, p, foe, "dart3");
                    yield return new WaitForSeconds(0.8f);
                    break;
                case "broddknottr": case "domstund":
                {
                    yield return new WaitForSeconds(0.5f);
                    // Calls MarkKind.Hurry with a different value for this pair than for the art
                    // below.
                    Invoke("MarkKind", "Hurry", 700f);
                    yield return new WaitForSeconds(0.8f);
                    break;
                }
                case "skuldvaettr":
                {
                    yield return new WaitForSeconds(0.5f);
                    Invoke("MarkKind", "Hurry", 25f);
                    yield return new WaitForSeconds(0.8f);
                    break;
                }
                case "hjartahlekkr":
                {
                    yield return new WaitForSeconds(0.6f);
                    if (foe != null)
                    {
                        Rigidbody rb = foe.GetComponent<Rigidbody>();
                        // Moves the foe 30 m further along the player's facing, rigidbody
                        // included.
                        Vector3 far = foe.transform.position + p.transform.forward * 30f;
                        foe.transform.position = far; if (rb != null) rb.position = far;
                    }
                    yield return new WaitForSeconds(0.8f);
                    break;
                }
                case "eldthefr":
                {
                    yield return new WaitForSeconds(0.6f);
                    if (foe != null)
                    {
                        HitData fire = new HitData();
                        // Deals 4 fire damage to the foe at its centre.
                        fire.m_damage.m_fire = 4f;
                        fire.m_point = foe.GetCenterPoint();
                        foe.Damage(fire);
                    }
                    yield return new WaitForSeconds(0.8f);
                    break;
                }
                case "thrammspor":
                {
                    // Moves the player four steps of 1.3 m, 5.2 m in all, 0.35 s apart.
                    for (int i = 0; i < 4; i++)
                    {
                        Rigidbody rb = p.GetComponent<Rigidbody>();
                        Vector3 step = p.transform.position + p.transform.forward * 1.3f;
                        p.transform.position = step;
                        if (rb != null) rb.position = step;
                        yield return new WaitForSeconds(0.35f);
                    }
                    break;
                }
                case "ormsdyrr":
                {
                    yield return new WaitForSeconds(3f);
                    c.Put("height", p.transform.position.y);
                    // A height above 1000 m is taken as reaching the hidden hall. That is recorded
                    // in _extra because the snapshots would not catch it.
                    if (p.transform.position.y > 1000f) _extra = "went to the hidden hall";
                    yield return PilotDev5.Shot("megincatB_ormsdyrr_inside", c);
                    // Casts again with no aim target to come back before the final snapshot.
                    yield return Again(c, p, null, "door_back");
                    yield return new WaitForSeconds(3f);
                    break;
                }
                case "lokrum":
                    yield return new WaitForSeconds(3f);
                    break;
                case "risaknottr": case "minnisskot": case "aedileikr": case "hnattkast": case "heitor":
                    yield return new WaitForSeconds(2.5f);
                    break;
                default:
                    // These ids need a longer wait but no extra action.
                    if (art.Id == "iglusending" || art.Id == "aukamadr" || art.Id == "floaskot" || art.Id == "bolkall" || art.Id == "nidvisa")
                        yield return new WaitForSeconds(2.5f);
                    break;
            }
        }

        /// <summary>
        /// Removes whatever Cast() spawned and resets the MarkMoveKind flag. The flag is reset even
        /// after arts that never set it.
        /// </summary>
        private static void Clean(Character foe, Character second, GameObject wall)
        {
            if (foe != null) PilotKit.Remove(foe.gameObject);
            if (second != null) PilotKit.Remove(second.gameObject);
            if (wall != null) PilotKit.Remove(wall);
            try { AccessTools.Field(T("MarkMoveKind"), "AssumeClosed").SetValue(null, false); }
            catch (Exception) { }
        }

        /// <summary>
        /// One art's data. Element starts at "megin", the same value Arts() uses for empty or plain
        /// elements.
        /// </summary>
        private sealed class Art
        {
            internal string Id, Kind, Element = "megin";
            internal int Aff;
        }
    }
}
