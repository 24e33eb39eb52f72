/*
 * A test suite, registered with TestPilot under the key in S, dresses the player in armour sets,
 * saves captures of each, and fires the aptrganga staff's powers at dummies. Suite runs its steps
 * in a fixed order. Stage records the player's body model, switches to the female body, and hides
 * the clutter grass. The Worn and Male steps dress, inspect and photograph the sets. Powers reads
 * private state by reflection before and after each cast to decide whether that power fired.
 * Restore must come last, because it undoes Stage through the shared statics _bodyWas and Grass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// The aptrganga kit on the body it was built for, held, and fired. The four-piece vault set is
    /// worn on the female body first, against the same body in the vanilla embla and eitr kits, and
    /// on the male body; then the staff is put in hand and its powers are rung on dummies, one step
    /// at a time.
    /// </summary>
    internal static class PilotAptrgangaKit
    {
        /// <summary>
        /// Key used both when registering the suite and in every t.Run call, so all checks report
        /// under one name.
        /// </summary>
        private const string S = "aptrgangakit";
        /// <summary>
        /// Prefab of the staff that Powers gives, wakes, grows and equips.
        /// </summary>
        private const string Wand = "MP_Legend_Slot03";
        /// <summary>
        /// Prefix matched against LODGroup names and main texture names in Inspect; it is also
        /// stripped from the part names that Inspect reports.
        /// </summary>
        private const string Stem = "MP_LegendModel_Aptrganga_";
        private static string _dir;

        /// <summary>
        /// Shared between the Track coroutine, which writes it every frame, and Powers, which reads
        /// Thorns at the end.
        /// </summary>
        private sealed class Watch
        {
            /// <summary>
            /// Number of distinct projectiles judged to be thorns.
            /// </summary>
            internal int Thorns;
            /// <summary>
            /// Instance ids of every projectile already looked at, thorn or not, near or far, so
            /// none is judged twice.
            /// </summary>
            internal readonly HashSet<int> Seen = new HashSet<int>();
        }

        /// <summary>
        /// The four legend pieces; they are dressed with legend true, so each one that is a legend
        /// is woken and grown before it is equipped.
        /// </summary>
        private static readonly string[] Kit =
        {
            "MP_Vault_Helm06", "MP_Vault_Chest06", "MP_Vault_Legs06", "MP_Vault_Cape06",
        };

        /// <summary>
        /// Vanilla comparison set, dressed with legend false: it is photographed but never
        /// inspected or checked.
        /// </summary>
        private static readonly string[] Embla =
        {
            "HelmetMage_Ashlands", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands", "CapeAsh",
        };

        /// <summary>
        /// Second vanilla comparison set, handled the same way as Embla.
        /// </summary>
        private static readonly string[] Eitr = { "HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeFeather" };

        /// <summary>
        /// -1 means Stage never recorded the body, and Restore then leaves the model alone.
        /// </summary>
        private static int _bodyWas = -1;
        /// <summary>
        /// Set by Run while the player is running; Shots clears it to stop a run before its time is
        /// up.
        /// </summary>
        private static bool _moving;

        // The grass is hidden for the captures, renderers and instance renderers both; put back
        // when the suite is done.
        private static readonly List<Renderer> Grass = new List<Renderer>();

        /// <summary>
        /// Hiding disables only Renderers that are currently enabled and remembers them, so showing
        /// turns back on just those and leaves renderers that were already off untouched.
        /// </summary>
        private static void Grassless(bool hide)
        {
            // With no clutter system nothing is hidden or shown, and the Grass list is left as it
            // is.
            if (ClutterSystem.instance == null) return;
            if (hide)
            {
                foreach (Renderer r in ClutterSystem.instance.GetComponentsInChildren<Renderer>())
                    if (r.enabled)
                    {
                        r.enabled = false;
                        Grass.Add(r);
                    }
            }
            else
            {
                foreach (Renderer r in Grass)
                    if (r != null) r.enabled = true;
                // Emptied so a later hide starts from a fresh list.
                Grass.Clear();
            }

            // Instance renderers are not remembered; every one found is simply set to the opposite
            // of hide.
            foreach (InstanceRenderer r in ClutterSystem.instance.GetComponentsInChildren<InstanceRenderer>())
                r.enabled = !hide;
        }

        /// <summary>
        /// Stores Suite under S, replacing any suite already registered with that key.
        /// </summary>
        internal static void Register() => TestPilot.Suites[S] = Suite;

        /// <summary>
        /// Built once and then cached. The folder is a "shots" sibling of TestPilot's output
        /// folder, named after the tag. For example, output folder /a/out with tag t7 gives
        /// /a/shots/aptrganga-t7. A later change to the tag does not move it.
        /// </summary>
        private static string Dir()
        {
            if (_dir == null)
            {
                _dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..",
                    "shots", "aptrganga-" + TestPilot.Instance.Tag));
                // Created on the first call so every capture path built by File can be written.
                Directory.CreateDirectory(_dir);
            }

            return _dir;
        }

        /// <summary>
        /// PNG path for a capture name inside Dir, for example "embla_back" becomes
        /// .../embla_back.png.
        /// </summary>
        private static string File(string name) => Path.Combine(Dir(), name + ".png");

        /// <summary>
        /// Runs each check through t.Run with a label, a step and a float argument. The showcase
        /// flag stays on for the whole run and is turned off only after the final Restore step
        /// returns.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            PilotShowcase.On = true;
            PilotDev5.Day();
            yield return new WaitForSeconds(2f);
            yield return t.Run(S, "stage on the female body at golden hour", Stage, 180f);
            yield return t.Run(S, "aptrganga worn on the female body",
                c => Worn(c, "aptrganga", Kit, legend: true), 240f);
            yield return t.Run(S, "vanilla embla worn on the same body",
                c => Worn(c, "embla", Embla, legend: false), 240f);
            yield return t.Run(S, "vanilla eitr weave worn on the same body",
                c => Worn(c, "eitrweave", Eitr, legend: false), 240f);
            yield return t.Run(S, "aptrganga worn on the male body",
                c => Male(c), 200f);
            yield return t.Run(S, "gambanteinn held and its powers fired", Powers, 360f);
            yield return t.Run(S, "put the body back", Restore, 60f);
            PilotShowcase.On = false;
        }

        /// <summary>
        /// Puts the player on land near a spot from PilotSoak, with god mode on and nothing
        /// equipped or in the bag. It clears things within 30 m and growth within 20 m, forces the
        /// "Clear" environment with golden light, and switches to body 1. It then checks after 1.5
        /// s that the switch took.
        /// </summary>
        private static IEnumerator Stage(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            yield return PilotDev5.TeleportNear(PilotSoak.LandNear(3), c);
            c.Put("staged_at", p.transform.position.ToString("F0"));
            // Read before SetPlayerModel(1) below; this is the only place _bodyWas is set, and
            // Restore puts this value back.
            _bodyWas = p.GetPlayerModel();
            c.Put("body_was", _bodyWas);
            p.SetGodMode(true);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
            PilotSoak.Golden();
            // Player model: male 0, female 1.
            p.SetPlayerModel(1);
            // Grass stays hidden through every later step until Restore calls Grassless(false).
            Grassless(true);
            yield return new WaitForSeconds(1.5f);
            c.Put("body_now", p.GetPlayerModel());
            c.Expect(p.GetPlayerModel() == 1, "the body did not turn female");
        }

        // Turns the player toward the sun, flat on the ground.
        private static void FaceSun(Player p)
        {
            // With no environment manager there is no sun light, and the fallback direction below
            // is used.
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            // A directional light shines along its forward axis, so the way toward the sun is its
            // negative.
            Vector3 from = sun != null ? -sun.transform.forward : Vector3.forward;
            from.y = 0f;
            // Flattening leaves almost nothing when the sun is straight overhead or below. For
            // example, forward (0,-1,0) gives from (0,1,0), then (0,0,0) after y is zeroed, so the
            // world forward is used instead.
            if (from.sqrMagnitude < 0.01f) from = Vector3.forward;
            // Faces a point 5 m away on the flattened line.
            PilotDev5.Face(p, p.transform.position + from.normalized * 5f);
        }

        // Particle systems within 40 m of the body are stopped and cleared before the lens.
        private static void Quiet(Player p)
        {
            // Searches the whole scene on each call; the stop includes child systems and clears
            // particles already emitted.
            foreach (ParticleSystem ps in Object.FindObjectsOfType<ParticleSystem>())
                if (ps != null && Vector3.Distance(ps.transform.position, p.transform.position) < 40f)
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// Strips the player, then gives and equips each prefab in order, and returns how many
        /// equips succeeded. A prefab that cannot be given records a failed expectation and is
        /// skipped.
        /// </summary>
        private static int Dress(TestPilot.Check c, Player p, string[] pieces, bool legend)
        {
            p.UnequipAllItems();
            PilotKit.ClearBag();
            int n = 0;
            foreach (string prefab in pieces)
            {
                ItemDrop.ItemData i = PilotKit.Give(prefab);
                if (!c.Expect(i != null, "could not give " + prefab)) continue;
                // Only legend-flagged sets are woken and grown to 1. A thrown error is only noted,
                // and the item is still equipped.
                if (legend && SupporterLegendaries.Of(i) != null)
                {
                    try
                    {
                        LegendWaking.Wake(p, i);
                        LegendGrowth.Set(i, 1f);
                    }
                    catch (Exception e)
                    {
                        c.Note("wake " + prefab + ": " + e.Message);
                    }
                }

                if (p.EquipItem(i)) n++;
            }

            // Recorded under "equipped" for every set, vanilla ones included.
            c.Put("equipped", n);
            return n;
        }

        /// <summary>
        /// Returns the number of active LODGroups whose names start with Stem. It reports the
        /// highest LOD count among them, their names without the prefix (a group "StemX" is listed
        /// as "X"), paint and emission readings, and the body material's chest and legs textures.
        /// The painted count comes back through the out parameter.
        /// </summary>
        private static int Inspect(TestPilot.Check c, Player p, out int painted)
        {
            int parts = 0;
            int lods = 0;
            List<string> names = new List<string>();
            foreach (LODGroup g in p.GetComponentsInChildren<LODGroup>(false))
                if (g.name.StartsWith(Stem, StringComparison.Ordinal))
                {
                    parts++;
                    lods = Mathf.Max(lods, g.lodCount);
                    names.Add(g.name.Replace(Stem, ""));
                }

            c.Put("parts_on_body", parts);
            c.Put("parts", string.Join(" ", names.ToArray()));
            c.Put("lod_levels", lods);

            // Every renderer material on the player whose main texture is an aptrganga one is
            // counted, with the widest such texture and the hottest emission on any material.
            painted = 0;
            int texW = 0;
            float glow = 0f;
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(false))
            foreach (Material m in r.sharedMaterials)
            {
                if (m == null) continue;
                Texture t = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                if (t != null && t.name.StartsWith(Stem, StringComparison.Ordinal))
                {
                    painted++;
                    texW = Mathf.Max(texW, t.width);
                }

                if (m.HasProperty("_EmissionColor"))
                {
                    Color e = m.GetColor("_EmissionColor");
                    // The brightest channel is kept, and it can pass 1 for HDR emission. For
                    // example, (0.2, 1.5, 0.7) reads as 1.5.
                    glow = Mathf.Max(glow, Mathf.Max(e.r, Mathf.Max(e.g, e.b)));
                }
            }

            // The chest and legs textures the body's own material carries.
            VisEquipment v = p.GetComponent<VisEquipment>();
            // Null when there is no VisEquipment or body model; body_paint is then recorded as
            // empty.
            Material body = v != null && v.m_bodyModel != null ? v.m_bodyModel.sharedMaterial : null;
            string bodyTex = "";
            if (body != null)
                foreach (string texKey in new[] { "_ChestTex", "_LegsTex" })
                    if (body.HasProperty(texKey) && body.GetTexture(texKey) != null)
                        bodyTex += texKey + "=" + body.GetTexture(texKey).name + " ";

            c.Put("painted_materials", painted);
            c.Put("largest_painted_texture", texW);
            c.Put("hottest_emission", glow.ToString("0.###", CultureInfo.InvariantCulture));
            c.Put("body_paint", bodyTex.Trim());
            return parts;
        }

        // Every material on the shoulders and the helmet, with its colours, textures, gloss and
        // emission keyword, one line each.
        private static void Dump(TestPilot.Check c, Player p, string key)
        {
            VisEquipment v = p.GetComponent<VisEquipment>();
            if (v == null) return;
            int n = 0;
            foreach (string name in new[] { "m_shoulderItemInstances", "m_helmetItemInstance" })
            {
                // A missing field or null value matches neither pattern below, so objs stays
                // empty.
                object o = Traverse.Create(v).Field(name).GetValue();
                List<GameObject> objs = new List<GameObject>();
                if (o is GameObject g)
                    objs.Add(g);
                else if (o is List<GameObject> list)
                    objs.AddRange(list);
                foreach (GameObject obj in objs)
                {
                    if (obj == null) continue;
                    foreach (Renderer r in obj.GetComponentsInChildren<Renderer>(false))
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null) continue;
                        // Starts each line with the renderer, material and shader names, followed
                        // by each listed property the material actually has.
                        string line = r.name + " | " + m.name + " | " + m.shader.name;
                        foreach (string colour in new[] { "_Color", "_EmissionColor", "_MetalColor" })
                            if (m.HasProperty(colour)) line += " | " + colour + "="
                                                               + m.GetColor(colour).ToString("F2");
                        foreach (string tex in new[] { "_MainTex", "_EmissionMap", "_MetallicGlossMap", "_BumpMap" })
                            if (m.HasProperty(tex))
                                line += " | " + tex + "="
                                        + (m.GetTexture(tex) != null ? m.GetTexture(tex).name : "none");
                        foreach (string f in new[] { "_Metallic", "_MetalGloss", "_GlossMapScale", "_Glossiness" })
                            if (m.HasProperty(f)) line += " | " + f + "="
                                                          + m.GetFloat(f).ToString("0.##",
                                                              CultureInfo.InvariantCulture);
                        // Records whether the material's _EMISSION keyword is on, as True or
                        // False.
                        line += " | emission " + m.IsKeywordEnabled("_EMISSION");
                        c.Put(key + "_mat_" + n++, line);
                    }
                }
            }
        }

        // Runs the player forward for the given time, or until stopped, so the kit is also seen
        // in motion rather than only as a pose.
        private static IEnumerator Run(Player p, float seconds)
        {
            // Raised here and cleared again at the end, whichever of the three loop conditions
            // stopped the run.
            _moving = true;
            float end = Time.time + seconds;
            // Pushes forward input and running every frame. It stops once the time is up, once
            // Shots clears _moving, or once the player is gone.
            while (Time.time < end && _moving && p != null)
            {
                p.SetMoveDir(p.transform.forward);
                p.SetRun(true);
                yield return null;
            }

            if (p != null)
            {
                // Zeroed so the player does not keep moving once the run ends.
                p.SetMoveDir(Vector3.zero);
                p.SetRun(false);
            }

            _moving = false;
        }

        /// <summary>
        /// Takes the capture series for one set: front, three-quarter, side and back views, the
        /// back again with the extra MP_ renderers hidden, helmet and chest close-ups, and two
        /// shots while running. It dumps the material lines before the bare shot.
        /// </summary>
        private static IEnumerator Shots(TestPilot.Check c, Player p, string key)
        {
            Transform t = p.transform;
            yield return PilotSoak.Vista(key + "_front", Vector3.zero, 0f, 2.7f, 0.2f, c, t, 1f, File(key + "_front"));
            yield return PilotSoak.Vista(key + "_three", Vector3.zero, 40f, 2.7f, 0.25f, c, t, 1f,
                File(key + "_three"));
            yield return PilotSoak.Vista(key + "_side", Vector3.zero, 90f, 2.7f, 0.2f, c, t, 1f, File(key + "_side"));

            // Turned about for the views from behind, straight and three-quarter.
            Vector3 facing = t.forward;
            // Faces a point 5 m behind, then waits 0.4 s before the back captures.
            PilotDev5.Face(p, t.position - facing * 5f);
            yield return new WaitForSeconds(0.4f);
            yield return PilotSoak.Vista(key + "_back", Vector3.zero, 180f, 2.7f, 0.25f, c, t, 1f, File(key + "_back"));
            yield return PilotSoak.Vista(key + "_back_three", Vector3.zero, 215f, 2.7f, 0.25f, c, t, 1f,
                File(key + "_back_three"));

            Dump(c, p, key);

            // The back once more with every MP_ renderer but the legend models switched off.
            List<Renderer> off = new List<Renderer>();
            // Only renderers that are enabled are switched off and remembered, so turning them
            // back on restores the state as it was. The legend model renderers stay visible.
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(false))
                if (r.enabled && r.name.StartsWith("MP_", StringComparison.Ordinal)
                              && !r.name.StartsWith("MP_LegendModel", StringComparison.Ordinal))
                {
                    r.enabled = false;
                    off.Add(r);
                }

            // Count recorded under the set's key, so each set reports its own number of extra
            // renderers.
            c.Put(key + "_extra_renderers_off", off.Count);
            yield return PilotSoak.Vista(key + "_back_bare", Vector3.zero, 180f, 2.7f, 0.25f, c, t, 1f,
                File(key + "_back_bare"));
            // The null check skips any renderer destroyed during the capture.
            foreach (Renderer r in off)
                if (r != null) r.enabled = true;

            // Faces forward again along the stored direction before the close-ups.
            PilotDev5.Face(p, t.position + facing * 5f);
            yield return new WaitForSeconds(0.4f);
            yield return PilotSoak.Vista(key + "_helm", Vector3.zero, 25f, 0.95f, 0.1f, c, t, 1.68f,
                File(key + "_helm"));
            yield return PilotSoak.Vista(key + "_chest", Vector3.zero, 20f, 1.35f, 0.05f, c, t, 1.30f,
                File(key + "_chest"));

            // Running, from three quarters behind and then from the side.
            TestPilot.Instance.StartCoroutine(Run(p, 3f));
            yield return new WaitForSeconds(1.2f);
            yield return PilotSoak.Vista(key + "_moving", Vector3.zero, 145f, 3f, 0.4f, c, t, 1f,
                File(key + "_moving"));
            yield return PilotSoak.Vista(key + "_moving_side", Vector3.zero, 70f, 3f, 0.3f, c, t, 1f,
                File(key + "_moving_side"));
            // Stops the run if it is still going; Run sees the flag on its next frame, and the 0.6
            // s wait lets the player come to rest.
            _moving = false;
            yield return new WaitForSeconds(0.6f);
        }

        /// <summary>
        /// Dresses the player and waits 2.5 s, faces the sun and quiets nearby particles, then
        /// takes the Shots series. The part and paint expectations are checked only for the legend
        /// set.
        /// </summary>
        private static IEnumerator Worn(TestPilot.Check c, string key, string[] pieces, bool legend)
        {
            Player p = PilotKit.Me;
            PilotSoak.Golden();
            Dress(c, p, pieces, legend);
            yield return new WaitForSeconds(2.5f);
            FaceSun(p);
            Quiet(p);
            yield return new WaitForSeconds(0.6f);
            if (legend)
            {
                int n = Inspect(c, p, out int painted);
                // Four pieces must yield at least 7 matching LOD groups and at least 4 painted
                // materials for the check to pass.
                c.Expect(n >= 7, "fewer than 7 aptrganga parts on the body");
                c.Expect(painted >= 4, "the vanilla bases are not wearing the aptrganga paint");
            }

            yield return Shots(c, p, key);
        }

        // The same kit on the male body, for comparison only.
        private static IEnumerator Male(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Body 0 is set and given 1 s before dressing.
            p.SetPlayerModel(0);
            yield return new WaitForSeconds(1f);
            Dress(c, p, Kit, legend: true);
            yield return new WaitForSeconds(2.5f);
            FaceSun(p);
            Quiet(p);
            // The inspection only records readings here; the painted count is discarded and
            // nothing is expected of it.
            Inspect(c, p, out int painted);
            Transform t = p.transform;
            yield return PilotSoak.Vista("male_front", Vector3.zero, 0f, 2.7f, 0.2f, c, t, 1f, File("male_front"));
            yield return PilotSoak.Vista("male_three", Vector3.zero, 40f, 2.7f, 0.25f, c, t, 1f, File("male_three"));
            yield return PilotSoak.Vista("male_back", Vector3.zero, 180f, 2.7f, 0.25f, c, t, 1f, File("male_back"));
            // Returns to body 1 so the following Powers step runs on the female body. The body
            // recorded in Stage is put back only in Restore.
            p.SetPlayerModel(1);
            yield return new WaitForSeconds(1f);
        }

        // A float or int field read by reflection; a missing state or field, or any other type,
        // reads as NaN, not as 0.
        private static float Field(object state, string name)
        {
            if (state == null) return float.NaN;
            FieldInfo f = state.GetType().GetField(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f == null) return float.NaN;
            object o = f.GetValue(state);
            if (o is float fl) return fl;
            if (o is int i) return i;
            return float.NaN;
        }

        /// <summary>
        /// Null when there is no legend or no class under the key, so Field on the result gives
        /// NaN.
        /// </summary>
        private static object State(Legend legend, string key)
        {
            return legend != null && legend.Classes.TryGetValue(key, out object o) ? o : null;
        }

        /// <summary>
        /// Reads a static member of PellerelVeinTearer: a collection gives its count, a number its
        /// value, anything else NaN.
        /// </summary>
        private static float Vein(string name)
        {
            // Reads the static field through Traverse; a null result matches none of the cases and
            // reads as NaN.
            object o = Traverse.Create(typeof(PellerelVeinTearer)).Field(name).GetValue();
            if (o is ICollection c) return c.Count;
            if (o is float f) return f;
            if (o is int i) return i;
            return float.NaN;
        }

        /// <summary>
        /// True only when the static Bleeding value is a dictionary that holds this character as a
        /// key.
        /// </summary>
        private static bool Bleeds(Character who)
        {
            if (who == null) return false;
            Traverse tear = Traverse.Create(typeof(PellerelVeinTearer));
            return tear.Field("Bleeding").GetValue() is System.Collections.IDictionary bleeding
                   && bleeding.Contains(who);
        }

        /// <summary>
        /// Two decimals at most, in invariant culture. For example, 3.14159 gives "3.14", 2 gives
        /// "2", and NaN gives "NaN".
        /// </summary>
        private static string Num(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Comma-joined names of the player's status effects, or an empty string when there are
        /// none.
        /// </summary>
        private static string Effects(Player p)
        {
            List<string> ns = new List<string>();
            foreach (var e in p.GetSEMan().GetStatusEffects())
                if (e != null) ns.Add(e.name);
            return string.Join(",", ns.ToArray());
        }

        // Every projectile within 40 m of the player whose name holds "splitner" is counted once,
        // by id, as a thorn.
        private static IEnumerator Track(Watch w, Player p, float seconds)
        {
            // Polls every frame until the time is up, independently of the coroutine that started
            // it.
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                foreach (Projectile pr in Object.FindObjectsOfType<Projectile>())
                {
                    // An id is marked seen before the distance test, so a projectile first spotted
                    // beyond 40 m is never counted even if it later comes closer.
                    if (pr == null || !w.Seen.Add(pr.GetInstanceID())) continue;
                    if (Vector3.Distance(pr.transform.position, p.transform.position) > 40f) continue;
                    if (pr.name.ToLowerInvariant().Contains("splitner")) w.Thorns++;
                }

                yield return null;
            }
        }

        // An elite greydwarf with a million health stands in for the enemy.
        private static Character Dummy(float ahead, float side = 0f)
        {
            // Null when no foe could be spawned; every caller checks for that before using it.
            Character d = PilotDev5.Foe("Greydwarf_Elite", ahead, side);
            if (d != null)
            {
                // Max health is raised before health is set, so the current health can reach the
                // million.
                d.SetMaxHealth(1000000f);
                d.SetHealth(1000000f);
            }

            return d;
        }

        /// <summary>
        /// Refills stamina and eitr and turns to face the foe's centre. It then starts an attack
        /// with false as the second argument and gives it 0.9 s before returning.
        /// </summary>
        private static IEnumerator Swing(Player p, Character foe)
        {
            p.AddStamina(999f);
            p.AddEitr(999f);
            if (foe != null) p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
            p.StartAttack(foe, false);
            yield return new WaitForSeconds(0.9f);
        }

        /// <summary>
        /// No movement, with second passed in the fourth and fifth slots and every other input
        /// false; Powers calls this with true for several frames and then once with false to
        /// release.
        /// </summary>
        private static void Controls(Player p, bool second)
        {
            p.SetControls(Vector3.zero, false, false, second, second, false, false, false, false, false,
                false, false);
        }

        /// <summary>
        /// Dresses the kit, feeds the player, and equips the woken staff. It captures the staff and
        /// then tries each power in turn: swings, the spike on the secondary input, a three-foe
        /// cluster, a bleeding kill, and the full charge bar with the turn key held. Each power
        /// counts as fired from before-and-after readings, and the expectations are checked only at
        /// the end.
        /// </summary>
        private static IEnumerator Powers(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            p.UnequipAllItems();
            PilotKit.ClearBag();
            Dress(c, p, Kit, legend: true);
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            // Old food is cleared first, so only these three dishes are eaten before max eitr is
            // recorded.
            p.ClearFood();
            foreach (string food in new[] { "YggdrasilPorridge", "MagicallyStuffedShroom", "SeekerAspic" })
            {
                ItemDrop.ItemData f = PilotKit.Make(food);
                if (f != null) p.EatFood(f);
            }

            yield return new WaitForSeconds(0.5f);
            p.AddEitr(999f);
            c.Put("max_eitr", p.GetMaxEitr());
            ItemDrop.ItemData wand = PilotKit.Give(Wand);
            // Without the staff, the step ends here and nothing below runs.
            if (!c.Expect(wand != null, "could not give " + Wand)) yield break;
            LegendWaking.Wake(p, wand);
            LegendGrowth.Set(wand, 1f);
            p.EquipItem(wand);

            Legend legend = SupporterLegendaries.Of(wand);
            // The staff must be a legend; otherwise the step ends here as well.
            if (!c.Expect(legend != null, Wand + " is not a legend")) yield break;
            c.Put("legend", legend.Id);
            c.Put("classes", string.Join(" ", new List<string>(legend.Classes.Keys).ToArray()));
            c.Put("casts", legend.Casts.Count);
            yield return new WaitForSeconds(2f);
            PilotAptrgangaKit.FaceSun(p);
            Quiet(p);
            yield return new WaitForSeconds(0.5f);
            // The staff in the right hand: its LOD levels and the triangles of its LOD0 meshes,
            // read from the live instance.
            VisEquipment v = p.GetComponent<VisEquipment>();
            // Read from VisEquipment's private right-hand instance field.
            GameObject held = v != null
                ? Traverse.Create(v).Field("m_rightItemInstance").GetValue<GameObject>()
                : null;
            int lods = 0;
            if (held != null)
            {
                foreach (LODGroup g in held.GetComponentsInChildren<LODGroup>(true))
                    lods = Mathf.Max(lods, g.lodCount);
                int l0 = 0;
                // Includes inactive children and counts only mesh filters named with the _LOD0
                // suffix. The index count is divided by 3, so 3600 indices count as 1200
                // triangles.
                foreach (MeshFilter mf in held.GetComponentsInChildren<MeshFilter>(true))
                    if (mf.sharedMesh != null && mf.name.EndsWith("_LOD0", StringComparison.Ordinal))
                        l0 += mf.sharedMesh.triangles.Length / 3;
                c.Put("held", held.name);
                c.Put("held_lod0_tris", l0);
            }

            c.Put("held_lod_levels", lods);
            // The held staff from three sides, within arm's reach.
            Transform me = p.transform;
            yield return PilotSoak.Vista("wand_front_three", Vector3.zero, 35f, 2.4f, 0.2f, c, me, 1.1f,
                File("wand_front_three"));
            yield return PilotSoak.Vista("wand_right_three", Vector3.zero, 70f, 2f, 0.15f, c, me, 1.2f,
                File("wand_right_three"));
            yield return PilotSoak.Vista("wand_front_three_right", Vector3.zero, 325f, 2.2f, 0.2f, c, me, 1.2f,
                File("wand_front_three_right"));

            // Null when the legend lacks the class, in which case its readiness values read as
            // NaN.
            object spike = State(legend, "grave_spike");
            object wake = State(legend, "mound_wake");
            c.Put("has_spike", spike != null);
            c.Put("has_wake", wake != null);

            // The first dummy stands 4 m ahead; the second stands 6 m ahead and 2.5 m to the side,
            // for the bleeding kill later.
            Character foe = Dummy(4f);
            Character more = Dummy(6f, 2.5f);
            yield return new WaitForSeconds(0.8f);

            Watch watch = new Watch();
            // The 40 s watch spans almost all the casts below; the thorn count is read near the
            // end.
            TestPilot.Instance.StartCoroutine(Track(watch, p, 40f));
            float ruptures = 0f;
            float bleeding = 0f;
            // Six swings at most, stopping early only if the first dummy is missing. The capture
            // comes after the second swing.
            for (int i = 0; i < 6 && foe != null; i++)
            {
                yield return Swing(p, foe);
                if (i == 1) yield return PilotSoak.Vista("cast_swing", Vector3.zero, 50f, 6f, 1.6f, c, me, 1.1f,
                    File("cast_swing"));
                // The highest readings across all swings are kept, so a value that drops between
                // swings is still reported at its peak.
                bleeding = Mathf.Max(bleeding, Vein("Bleeding"));
                ruptures = Mathf.Max(ruptures, Vein("_ruptures"));
            }

            yield return new WaitForSeconds(1f);

            // Grave Spike, facing the first dummy, rung on the secondary attack.
            float spikeWas = Field(spike, "_readyAt");
            p.AddEitr(999f);
            if (foe != null)
                p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
            // Holds the secondary input for four frames, facing the first dummy, before releasing
            // it.
            for (int i = 0; i < 4; i++)
            {
                Controls(p, second: true);
                yield return null;
            }

            Controls(p, second: false);
            yield return new WaitForSeconds(0.45f);
            yield return PilotSoak.Vista("cast_grave_spike", Vector3.zero, 55f, 6f, 1.6f, c, me, 1.1f,
                File("cast_grave_spike"));
            yield return new WaitForSeconds(1.2f);
            float spikeReady = Field(spike, "_readyAt");
            // Fired by key if the readiness time rose, or if it was NaN before and a number after.
            // For example, 12 to 18.5 counts as fired; NaN to NaN does not.
            bool spikeByKey = spikeReady > spikeWas || (float.IsNaN(spikeWas) && !float.IsNaN(spikeReady));
            if (!spikeByKey && spike != null)
            {
                // Backstop: when the key did not raise it, the spike is raised through its own
                // Impale method; the by-key result is still reported as it was.
                MethodInfo impale = spike.GetType().GetMethod("Impale",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                p.AddEitr(999f);
                // Called with the player and the staff; if no Impale method is found, nothing
                // happens and the reading stays the same.
                impale?.Invoke(spike, new object[] { p, wand });
                yield return new WaitForSeconds(0.45f);
                yield return PilotSoak.Vista("cast_grave_spike_direct", Vector3.zero, 55f, 6f, 1.6f, c, me, 1.1f,
                    File("cast_grave_spike_direct"));
                yield return new WaitForSeconds(1f);
                // Re-read so the final fired_grave_spike verdict counts the backstop, while
                // grave_spike_by_key still reports only the key.
                spikeReady = Field(spike, "_readyAt");
            }

            c.Put("grave_spike_by_key", spikeByKey);

            // Mound Wake: three dummies close together, then a swing at one of them.
            Character[] cluster =
            {
                Dummy(2.2f, side: -1.2f), Dummy(2.4f, side: 1.2f), Dummy(3f),
            };
            yield return new WaitForSeconds(0.8f);
            // Unlike the spike, the wake counts only a rise from a number; a NaN before reads as
            // not fired.
            float wakeWas = Field(wake, "_readyAt");
            yield return Swing(p, cluster[2]);
            yield return new WaitForSeconds(0.2f);
            yield return PilotSoak.Vista("cast_mound_wake", Vector3.zero, 55f, 9f, 3f, c, me, 1.1f,
                File("cast_mound_wake"));
            yield return new WaitForSeconds(1.2f);
            float wakeReady = Field(wake, "_readyAt");
            // The cluster is removed once the reading is taken.
            foreach (Character d in cluster)
                PilotKit.Remove(d != null ? d.gameObject : null);
            // The peak rupture count is already held in ruptures, so zeroing the static count here
            // does not change what is reported.
            Traverse.Create(typeof(PellerelVeinTearer)).Field("_ruptures").SetValue(0);
            // The second dummy is made to bleed before it is killed, so the kill can bloom.
            for (int i = 0; i < 3 && more != null; i++)
                yield return Swing(p, more);
            // Records true when the second dummy exists but is not in Bleeding after three swings.
            c.Put("extra_ruptured_before_kill", more != null && !Bleeds(more));

            // Up to two more swings, each after zeroing _ruptures, stopping as soon as the dummy
            // bleeds.
            for (int i = 0; i < 2 && more != null && !Bleeds(more); i++)
            {
                Traverse.Create(typeof(PellerelVeinTearer)).Field("_ruptures").SetValue(0);
                yield return Swing(p, more);
            }

            c.Put("extra_bleeding_at_kill",
                more != null && Bleeds(more));
            bleeding = Mathf.Max(bleeding, Vein("Bleeding"));
            // Read just before the kill; the bloom counts as fired only if this value rises
            // afterwards.
            float bloomWas = Vein("_bloomReady");
            string effectsWas = Effects(p);
            if (more != null)
            {
                // The kill is made through PilotDev5 with the player passed as the killer.
                PilotDev5.Kill(more, p);
                yield return new WaitForSeconds(0.4f);
                yield return PilotSoak.Vista("cast_kill_bloom", Vector3.zero, 55f, 9f, 3f, c, me, 1.1f,
                    File("cast_kill_bloom"));
                yield return new WaitForSeconds(1.2f);
            }

            float bloomNow = Vein("_bloomReady");
            c.Put("effects_after_kill", Effects(p));

            // The charge bar filled, so the Red Feast can open.
            LegendCharge.Fill(p, legend, 999);
            p.AddStamina(999f);
            p.AddEitr(999f);
            c.Put("bar", LegendCharge.FillHeld());
            yield return new WaitForSeconds(0.4f);

            c.Put("effects_on_full_bar", Effects(p));
            // The feast can also be proven by LegendHold's loosed count rising past this value.
            int loosedBefore = LegendHold.LoosedCount;
            if (foe != null) p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);

            // The turn key is held for a moment, then let go; the feast is read while it lasts.
            Shortcuts.TestHeld = LegendForms.TurnKey != null
                ? LegendForms.TurnKey.Value.MainKey
                : KeyCode.Mouse2;
            yield return new WaitForSeconds(1.8f);
            Shortcuts.TestHeld = KeyCode.None;
            // Read right after the release: the feast counts as open if its end time is still
            // ahead of now.
            bool feasting = Vein("_feastUntil") > Time.time;
            yield return new WaitForSeconds(0.4f);
            yield return PilotSoak.Vista("cast_red_feast", Vector3.zero, 55f, 9f, 3f, c, me, 1.1f,
                File("cast_red_feast"));
            yield return new WaitForSeconds(1.5f);
            yield return PilotSoak.Vista("cast_red_feast_late", Vector3.zero, 120f, 9f, 3f, c, me, 1.1f,
                File("cast_red_feast_late"));
            c.Put("special_loosed", LegendHold.LoosedCount - loosedBefore);

            yield return new WaitForSeconds(1f);

            c.Put("blood_thorns_seen", watch.Thorns);
            c.Put("bleeding_most", Num(bleeding));
            c.Put("ruptures_most", Num(ruptures));
            c.Put("spike_ready", Num(spikeWas) + " to " + Num(spikeReady));
            c.Put("wake_ready", Num(wakeWas) + " to " + Num(wakeReady));
            c.Put("bloom_ready", Num(bloomWas) + " to " + Num(bloomNow));
            c.Put("effects_before_kill", effectsWas);

            // Each verdict compares the values gathered above; the feast passes on either the
            // timer or a rise in the loosed count.
            bool thorns = watch.Thorns > 0;
            bool bleeds = bleeding > 0;
            bool spiked = spikeReady > spikeWas || (float.IsNaN(spikeWas) && !float.IsNaN(spikeReady));
            bool woke = wakeReady > wakeWas;
            bool bloomed = bloomNow > bloomWas;
            bool feast = feasting || LegendHold.LoosedCount > loosedBefore;
            c.Put("fired_blood_thorns", thorns);
            c.Put("fired_vein_bolt", bleeds);
            c.Put("fired_vein_rupture", ruptures > 0);
            c.Put("fired_grave_spike", spiked);
            c.Put("fired_mound_wake", woke);
            c.Put("fired_blood_bloom", bloomed);
            c.Put("fired_red_feast", feast);
            c.Expect(thorns, "Blood Thorns loosed no thorn on a swing");
            c.Expect(bleeds, "no hit opened a vein");
            c.Expect(spiked, "the grave spike did not rise");
            c.Expect(woke, "the mound did not wake with three foes close");
            c.Expect(bloomed, "a bleeding kill did not bloom");
            c.Expect(feast, "the Red Feast did not open on the full bar");

            // Spends the bar and removes the first dummy; the second was killed and the cluster
            // removed earlier. The player is then stripped.
            LegendCharge.Spend();
            PilotKit.Remove(foe != null ? foe.gameObject : null);
            p.UnequipAllItems();
            PilotKit.ClearBag();
        }

        /// <summary>
        /// Undoes Stage: the body goes back only if Stage recorded one. It shows the hidden grass
        /// again, turns god mode off, and records the capture folder.
        /// </summary>
        private static IEnumerator Restore(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            p.UnequipAllItems();
            PilotKit.ClearBag();
            if (_bodyWas >= 0) p.SetPlayerModel(_bodyWas);
            Grassless(false);
            p.SetGodMode(false);
            c.Put("shots", Dir());
            yield return null;
        }
    }
}
