/*
 * Runs a soak suite that dresses the local player in three armour sets, photographs each from
 * fixed angles, then equips a wand, drives each of its powers and records what each left behind.
 * Register stores Suite under its key; Suite turns the showcase on, forces day and yields seven
 * checks in a fixed order through TestPilot.Run. Stage must come first: it saves the body model in
 * _bodyWas and fills the Grass list, and Restore reads both back at the end. The shot folder is
 * built once and reused by every picture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// Soak suite for Aptrganga's Kit. The set is worn on the female body
    /// at golden hour and shot from several angles, beside two vanilla mage
    /// sets on the same body for comparison, then worn on the male body.
    /// Finally the wand is held and every power it carries is fired and
    /// read back.
    ///
    /// Soak suite: "aptrgangakit".
    internal static class PilotAptrgangaKit
    {
        /// <summary>
        /// Used both as the key in TestPilot.Suites and as the suite name passed to every Run call.
        /// </summary>
        const string S = "aptrgangakit";

        /// <summary>
        /// Four item prefab names per set, in the order helmet, chest, legs, cape. Kit is the only
        /// set dressed with legend true, so it is the only one woken, grown and inspected.
        /// </summary>
        static readonly string[] Kit = { "MP_Vault_Helm06", "MP_Vault_Chest06", "MP_Vault_Legs06", "MP_Vault_Cape06" };
        static readonly string[] Embla = { "HelmetMage_Ashlands", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands", "CapeAsh" };
        static readonly string[] Eitr = { "HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeFeather" };
        /// <summary>
        /// Wand is the item given in Powers. Stem is the name prefix Inspect uses to pick out the
        /// kit's own LOD groups and textures, and it is cut from part names before they are logged.
        /// </summary>
        const string Wand = "MP_Legend_Slot03";
        const string Stem = "MP_LegendModel_Aptrganga_";
        /// <summary>
        /// Set by Stage before the body is switched; while it is still -1, Restore leaves the body
        /// model as it is.
        /// </summary>
        static int _bodyWas = -1;
        /// <summary>
        /// Only renderers that Grassless itself switched off are kept here, so a restore turns back
        /// on exactly those.
        /// </summary>
        static readonly List<UnityEngine.Renderer> Grass = new List<UnityEngine.Renderer>();

        /// The grass and clutter hide while the body is shot: both the
        /// clutter's own renderers and its instance renderers.
        static void Grassless(bool hide)
        {
            // With no clutter system nothing is hidden or restored, and Grass keeps whatever it
            // held.
            if (ClutterSystem.instance == null) return;
            if (hide)
            {
                foreach (UnityEngine.Renderer r in
                    ClutterSystem.instance.GetComponentsInChildren<UnityEngine.Renderer>())
                {
                    // Only enabled renderers are switched off and recorded, so a restore never
                    // turns on one the game already had off; a second hide before a restore finds
                    // them disabled and adds nothing.
                    if (r.enabled)
                    {
                        r.enabled = false;
                        Grass.Add(r);
                    }
                }
            }
            else
            {
                // Renderers destroyed since they were hidden fail Unity's null check and are
                // skipped; clearing the list lets a later hide start fresh.
                foreach (UnityEngine.Renderer r in Grass) if (r != null) r.enabled = true;
                Grass.Clear();
            }
            // Instance renderers are toggled directly and not recorded, so a restore enables every
            // one of them whatever state it was in before.
            foreach (InstanceRenderer ir in ClutterSystem.instance.GetComponentsInChildren<InstanceRenderer>())
                ir.enabled = !hide;
        }

        internal static void Register()
        {
            // Assignment by key, so registering again replaces the entry instead of adding a
            // second.
            TestPilot.Suites[S] = Suite;
        }

        static string _dir;
        static string Dir()
        {
            // Built and created on first use only; later calls return the cached path. Example:
            // with OutDir "X/out" and tag "t1" the folder is the full path of
            // "X/shots/aptrganga-t1".
            if (_dir == null)
            {
                _dir = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(TestPilot.Instance.OutDir, "..", "shots", "aptrganga-" + TestPilot.Instance.Tag));
                System.IO.Directory.CreateDirectory(_dir);
            }
            return _dir;
        }
        static string File(string name)
        {
            // Each shot key becomes a .png file in the suite folder, and the first call creates
            // that folder through Dir.
            return System.IO.Path.Combine(Dir(), name + ".png");
        }

        static IEnumerator Suite(TestPilot t)
        {
            // Showcase mode stays on through every check, Restore included, and is turned off
            // after the last one.
            PilotShowcase.On = true;
            PilotDev5.Day();
            // Two seconds for the forced day to settle before the first check.
            yield return new WaitForSeconds(2f);

            // Each Run is yielded, so a check starts only once the one before it has ended.
            yield return t.Run(S, "stage on the female body at golden hour",
                Stage, 180f);
            // Worn runs three times on the same female body; only the first passes legend true, so
            // only the kit goes through waking, growth and Inspect's expectations.
            yield return t.Run(S, "aptrganga worn on the female body",
                c => Worn(c, "aptrganga", Kit, true), 240f);
            yield return t.Run(S, "vanilla embla worn on the same body",
                c => Worn(c, "embla", Embla, false), 240f);
            yield return t.Run(S, "vanilla eitr weave worn on the same body",
                c => Worn(c, "eitrweave", Eitr, false), 240f);
            // Male ends by switching back to the female body, so Powers runs on the same body as
            // the Worn checks.
            yield return t.Run(S, "aptrganga worn on the male body",
                c => Male(c), 200f);
            yield return t.Run(S, "gambanteinn held and its powers fired",
                Powers, 360f);
            // Last, so body model, grass and god mode are put back after all the other checks.
            yield return t.Run(S, "put the body back", Restore, 60f);

            PilotShowcase.On = false;
        }

        // ---- staging ----

        static IEnumerator Stage(TestPilot.Check c)
        {
            // The player is put on land first, then teleported near a land point; the new position
            // is logged rounded to whole units.
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            yield return PilotDev5.TeleportNear(PilotSoak.LandNear(3), c);
            c.Put("staged_at", p.transform.position.ToString("F0"));
            // Read before SetPlayerModel(1) below, so Restore can return the player to the body
            // they had.
            _bodyWas = p.GetPlayerModel();
            c.Put("body_was", _bodyWas);

            // God mode stays on through every later check, including the foes spawned in Powers,
            // and is switched off only in Restore.
            p.SetGodMode(true);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            // Objects within 30 units and growth within 20 units of the player are cleared so the
            // frame is empty around the body.
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
            PilotSoak.Golden();
            // Model 1 is what the check below expects for the female body.
            p.SetPlayerModel(1);
            Grassless(true);
            // 1.5 seconds for the model swap to take effect before the body is read back and
            // checked.
            yield return new WaitForSeconds(1.5f);
            c.Put("body_now", p.GetPlayerModel());
            c.Expect(p.GetPlayerModel() == 1, "the body did not turn female");
        }

        /// Face the way the light comes from, so the shot reads the paint.
        static void FaceSun(Player p)
        {
            // With no environment manager or light the player faces world forward; otherwise it
            // faces against the light's forward, toward where the light comes from.
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            Vector3 to = sun != null ? -sun.transform.forward : Vector3.forward;
            // Flattened onto the ground so the player turns without tilting.
            to.y = 0f;
            // A light pointing almost straight down leaves a near-zero vector: forward (0, -1,
            // 0.05) flattens to (0, 0, -0.05), squared length 0.0025, under 0.01, so plain forward
            // is used.
            if (to.sqrMagnitude < 0.01f) to = Vector3.forward;
            // The target point is 5 units out along the normalized direction.
            PilotDev5.Face(p, p.transform.position + to.normalized * 5f);
        }

        /// No particles in the frame: the paint is the evidence, not the
        /// magic over it. The powers are proven separately.
        static void Quiet(Player p)
        {
            // Searches every particle system in the scene, not only the player's own; those within
            // 40 units are stopped with their children and their live particles cleared.
            foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
                if (ps != null && Vector3.Distance(ps.transform.position, p.transform.position) < 40f)
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        // ---- worn on the bodies ----

        static int Dress(TestPilot.Check c, Player p, string[] pieces, bool legend)
        {
            // Everything is taken off and the bag emptied first, so the equipped count covers this
            // set only.
            p.UnequipAllItems();
            PilotKit.ClearBag();
            int on = 0;
            foreach (string name in pieces)
            {
                // A piece that cannot be given is recorded as a failed expectation and skipped;
                // the rest of the set is still dressed.
                ItemDrop.ItemData it = PilotKit.Give(name, 1, 1);
                if (!c.Expect(it != null, "could not give " + name)) continue;
                // Only with legend true and only for items SupporterLegendaries recognises; a
                // throw from either call is noted, not failed, and the piece is still equipped.
                if (legend && SupporterLegendaries.Of(it) != null)
                {
                    /// A legend piece is woken and fully grown before it is worn.
                    try { LegendWaking.Wake(p, it); LegendGrowth.Set(it, 1f); }
                    catch (Exception e) { c.Note("wake " + name + ": " + e.Message); }
                }
                // A piece counts only when EquipItem reports success.
                if (p.EquipItem(it)) on++;
            }
            c.Put("equipped", on);
            return on;
        }

        /// What is on the body: the legend parts and their LOD chain, the
        /// paint on the materials, the brightest emission, and the body
        /// model's own chest and legs textures.
        static int Inspect(TestPilot.Check c, Player p, out int painted)
        {
            // parts counts the kit's LOD groups; lods keeps the highest LOD count among them, not
            // a sum.
            int parts = 0;
            int lods = 0;
            List<string> names = new List<string>();
            // Inactive objects are excluded, so parts that are present but hidden are not counted.
            foreach (LODGroup lg in p.GetComponentsInChildren<LODGroup>(false))
            {
                if (lg.name.StartsWith(Stem, StringComparison.Ordinal))
                {
                    parts++;
                    lods = Mathf.Max(lods, lg.lodCount);
                    // The stem is stripped so only each part's suffix is logged, joined by spaces.
                    names.Add(lg.name.Replace(Stem, ""));
                }
            }
            c.Put("parts_on_body", parts);
            c.Put("parts", string.Join(" ", names.ToArray()));
            c.Put("lod_levels", lods);

            /// A material whose main texture is one of ours counts as painted.
            painted = 0;
            // biggest is the widest painted texture in pixels; hottest is the largest single
            // channel of any emission colour found, whether the material is painted or not.
            int biggest = 0;
            float hottest = 0f;
            foreach (UnityEngine.Renderer r in p.GetComponentsInChildren<UnityEngine.Renderer>(false))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    Texture t = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                    // Counted per material slot per renderer, so one shared material on two
                    // renderers counts twice.
                    if (t != null && t.name.StartsWith(Stem, StringComparison.Ordinal))
                    {
                        painted++;
                        biggest = Mathf.Max(biggest, t.width);
                    }
                    if (m.HasProperty("_EmissionColor"))
                    {
                        Color e = m.GetColor("_EmissionColor");
                        // Example: an emission colour of (0.2, 1.5, 0.4) gives 1.5.
                        hottest = Mathf.Max(hottest, Mathf.Max(e.r, Mathf.Max(e.g, e.b)));
                    }
                }
            }

            /// The chest and legs textures the body model itself wears.
            VisEquipment ve = p.GetComponent<VisEquipment>();
            // Missing VisEquipment, body model or material leaves bodyPaint empty.
            Material body = ve != null && ve.m_bodyModel != null ? ve.m_bodyModel.sharedMaterial : null;
            string bodyPaint = "";
            // Each present texture adds "prop=name " to the string, for example "_ChestTex=a
            // _LegsTex=b ", and the trailing space is trimmed when logged.
            if (body != null)
                foreach (string prop in new[] { "_ChestTex", "_LegsTex" })
                    if (body.HasProperty(prop) && body.GetTexture(prop) != null)
                        bodyPaint += prop + "=" + body.GetTexture(prop).name + " ";

            c.Put("painted_materials", painted);
            c.Put("largest_painted_texture", biggest);
            // Invariant culture with up to three decimals, so 1.5 logs as "1.5" in any locale.
            c.Put("hottest_emission", hottest.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            c.Put("body_paint", bodyPaint.Trim());
            // Returns the kit part count; painted carries the painted-material count out for
            // Worn's check.
            return parts;
        }

        /// Every material the shoulder and helmet items put on the body,
        /// with its colours, textures and gloss values, one line each.
        static void Dump(TestPilot.Check c, Player p, string key)
        {
            VisEquipment ve = p.GetComponent<VisEquipment>();
            if (ve == null) return;
            int n = 0;
            foreach (string field in new[] { "m_shoulderItemInstances", "m_helmetItemInstance" })
            {
                // Harmony's Traverse reads each private field by name; the shoulder field may hold
                // a list of objects and the helmet field a single object, and any other value
                // yields nothing to walk.
                object got = Traverse.Create(ve).Field(field).GetValue();
                var objs = new List<GameObject>();
                var single = got as GameObject;
                if (single != null) objs.Add(single);
                else if (got is List<GameObject> many) objs.AddRange(many);
                foreach (GameObject o in objs)
                {
                    if (o == null) continue;
                    foreach (UnityEngine.Renderer r in o.GetComponentsInChildren<UnityEngine.Renderer>(false))
                        foreach (Material m in r.sharedMaterials)
                        {
                            if (m == null) continue;
                            // One line per material: renderer, material and shader names, then
                            // every listed colour, texture and float property the material has,
                            // then whether the emission keyword is on.
                            string line = r.name + " | " + m.name + " | " + m.shader.name;
                            foreach (string prop in new[] { "_Color", "_EmissionColor", "_MetalColor" })
                                if (m.HasProperty(prop))
                                    line += " | " + prop + "=" + m.GetColor(prop).ToString("F2");
                            foreach (string prop in new[] { "_MainTex", "_EmissionMap", "_MetallicGlossMap", "_BumpMap" })
                                if (m.HasProperty(prop))
                                    line += " | " + prop + "=" + (m.GetTexture(prop) != null ? m.GetTexture(prop).name : "none");
                            foreach (string prop in new[] { "_Metallic", "_MetalGloss", "_GlossMapScale", "_Glossiness" })
                                if (m.HasProperty(prop))
                                    line += " | " + prop + "=" + m.GetFloat(prop).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                            line += " | emission " + m.IsKeywordEnabled("_EMISSION");
                            // The index runs on across both fields, giving keys key_mat_0,
                            // key_mat_1 and so on, shoulders before helmet.
                            c.Put(key + "_mat_" + (n++), line);
                        }
                }
            }
        }

        /// True while the body is being run forward; clearing it stops the run.
        static bool _moving;

        static IEnumerator Run(Player p, float seconds)
        {
            // The loop ends at the deadline, when _moving is cleared from outside, or when the
            // player is gone.
            _moving = true;
            float end = Time.time + seconds;
            while (Time.time < end && _moving && p != null)
            {
                // Direction and run are reapplied each frame until the loop ends.
                p.SetMoveDir(p.transform.forward);
                p.SetRun(true);
                yield return null;
            }
            // Movement is zeroed on exit so the body stops where it stands.
            if (p != null)
            {
                p.SetMoveDir(Vector3.zero);
                p.SetRun(false);
            }
            _moving = false;
        }

        // ---- shots, cut where the player looks ----

        static IEnumerator Shots(TestPilot.Check c, Player p, string key)
        {
            Transform t = p.transform;
            // The front, three-quarter and side shots differ only in the angle argument: 0, 40 and
            // 90.
            yield return PilotSoak.Vista(key + "_front", Vector3.zero, 0f, 2.7f, 0.2f, c, t, 1f, File(key + "_front"));
            yield return PilotSoak.Vista(key + "_three", Vector3.zero, 40f, 2.7f, 0.25f, c, t, 1f, File(key + "_three"));
            yield return PilotSoak.Vista(key + "_side", Vector3.zero, 90f, 2.7f, 0.2f, c, t, 1f, File(key + "_side"));
            /// The body turns away from the light for the back shots.
            Vector3 facing = t.forward;
            // facing is captured before the turn, so subtracting it turns the body to the opposite
            // side, and adding it later turns it back.
            PilotDev5.Face(p, t.position - facing * 5f);
            // 0.4 seconds for the turn to settle before the back shots.
            yield return new WaitForSeconds(0.4f);
            yield return PilotSoak.Vista(key + "_back", Vector3.zero, 180f, 2.7f, 0.25f, c, t, 1f, File(key + "_back"));
            yield return PilotSoak.Vista(key + "_back_three", Vector3.zero, 215f, 2.7f, 0.25f, c, t, 1f, File(key + "_back_three"));
            /// The back is shot once more with every extra MP_ renderer
            /// switched off, leaving only the legend model parts.
            Dump(c, p, key);
            // Dump has already logged the materials with every renderer on. Each renderer switched
            // off is kept in this list so exactly those are switched back on.
            var off = new List<UnityEngine.Renderer>();
            foreach (UnityEngine.Renderer r in p.GetComponentsInChildren<UnityEngine.Renderer>(false))
                if (r.enabled && r.name.StartsWith("MP_", StringComparison.Ordinal) &&
                    !r.name.StartsWith("MP_LegendModel", StringComparison.Ordinal))
                    { r.enabled = false; off.Add(r); }
            c.Put(key + "_extra_renderers_off", off.Count);
            yield return PilotSoak.Vista(key + "_back_bare", Vector3.zero, 180f, 2.7f, 0.25f, c, t, 1f, File(key + "_back_bare"));
            // Restored right after the bare shot; any destroyed in between are skipped.
            foreach (UnityEngine.Renderer r in off)
                if (r != null) r.enabled = true;
            /// Back to face the sun for the close shots of helm and chest.
            PilotDev5.Face(p, t.position + facing * 5f);
            // 0.4 seconds for the turn back before the close shots.
            yield return new WaitForSeconds(0.4f);
            yield return PilotSoak.Vista(key + "_helm", Vector3.zero, 25f, 0.95f, 0.1f, c, t, 1.68f, File(key + "_helm"));
            yield return PilotSoak.Vista(key + "_chest", Vector3.zero, 20f, 1.35f, 0.05f, c, t, 1.3f, File(key + "_chest"));
            /// Moving: the cape is looked at on the run as well.
            TestPilot.Instance.StartCoroutine(Run(p, 3f));
            yield return new WaitForSeconds(1.2f);
            yield return PilotSoak.Vista(key + "_moving", Vector3.zero, 145f, 3f, 0.4f, c, t, 1f, File(key + "_moving"));
            yield return PilotSoak.Vista(key + "_moving_side", Vector3.zero, 70f, 3f, 0.3f, c, t, 1f, File(key + "_moving_side"));
            // Clearing the flag stops Run after the two moving shots even if its 3 seconds are not
            // up.
            _moving = false;
            // Time for the body to come to rest before the next check.
            yield return new WaitForSeconds(0.6f);
        }

        static IEnumerator Worn(TestPilot.Check c, string key, string[] pieces, bool legend)
        {
            Player p = PilotKit.Me;
            // Golden light is set again for each set.
            PilotSoak.Golden();
            Dress(c, p, pieces, legend);
            // 2.5 seconds for the equipment to load before facing the light and clearing
            // particles.
            yield return new WaitForSeconds(2.5f);
            FaceSun(p);
            Quiet(p);
            yield return new WaitForSeconds(0.6f);
            if (legend)
            {
                int painted;
                int placed = Inspect(c, p, out painted);
                // Four kit pieces must produce at least 7 kit LOD groups and at least 4 painted
                // materials; vanilla sets skip these checks and are only shot.
                c.Expect(placed >= 7, "fewer than 7 aptrganga parts on the body");
                c.Expect(painted >= 4, "the vanilla bases are not wearing the aptrganga paint");
            }
            // Yielded, so the check ends only after every picture.
            yield return Shots(c, p, key);
        }

        /// The same kit on the male body, then back to female.
        static IEnumerator Male(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Model 0 is the male body; one second is given for the swap before dressing.
            p.SetPlayerModel(0);
            yield return new WaitForSeconds(1f);
            Dress(c, p, Kit, true);
            yield return new WaitForSeconds(2.5f);
            FaceSun(p);
            Quiet(p);

            int painted;
            // Inspected for the log only; unlike Worn, nothing is expected of the counts.
            Inspect(c, p, out painted);
            Transform t = p.transform;
            // Three shots with male_ keys instead of the full Shots sequence.
            yield return PilotSoak.Vista("male_front", Vector3.zero, 0f, 2.7f, 0.2f, c, t, 1f, File("male_front"));
            yield return PilotSoak.Vista("male_three", Vector3.zero, 40f, 2.7f, 0.25f, c, t, 1f, File("male_three"));
            yield return PilotSoak.Vista("male_back", Vector3.zero, 180f, 2.7f, 0.25f, c, t, 1f, File("male_back"));
            // Back to the female body, with a second to settle, before Powers.
            p.SetPlayerModel(1);
            yield return new WaitForSeconds(1f);
        }

        // ---- the wand: every power performed ----

        static float Field(object state, string name)
        {
            // Returns NaN for a null state, a missing field, or a value that is neither float nor
            // int; ints are widened to float. NaN marks unknown, and any comparison with it is
            // false.
            if (state == null) return float.NaN;
            FieldInfo f = state.GetType().GetField(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f == null) return float.NaN;
            object v = f.GetValue(state);
            if (v is float) return (float)v;
            if (v is int) return (int)v;
            return float.NaN;
        }

        /// <summary>
        /// Null when the legend is null or has no class under that key.
        /// </summary>
        static object State(Legend legend, string key)
        {
            object st;
            return legend != null && legend.Classes.TryGetValue(key, out st) ? st : null;
        }

        /// Vein state is private and static; read it by name rather than
        /// opening the tearer's API to this suite.
        static float Vein(string name)
        {
            // A collection reads as its count, so Bleeding gives how many are bleeding; numbers
            // come back as float and anything else as NaN.
            object v = Traverse.Create(typeof(PellerelVeinTearer)).Field(name).GetValue();
            if (v is ICollection) return ((ICollection)v).Count;
            if (v is float) return (float)v;
            if (v is int) return (int)v;
            return float.NaN;
        }

        static bool Bleeds(Character who)
        {
            if (who == null) return false;
            // A character bleeds only if it is a key of the Bleeding dictionary; if the field is
            // not a dictionary the answer is false.
            var dict = Traverse.Create(typeof(PellerelVeinTearer)).Field("Bleeding").GetValue() as System.Collections.IDictionary;
            return dict != null && dict.Contains(who);
        }

        static string Num(float v)
        {
            // Up to two decimals in invariant culture: 3.456 logs as "3.46", and NaN as "NaN".
            return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// The player's own status effects by name.
        static string Effects(Player p)
        {
            List<string> names = new List<string>();
            // Null entries are skipped; names are joined by commas in the order the manager
            // returns them.
            foreach (StatusEffect e in p.GetSEMan().GetStatusEffects())
                if (e != null) names.Add(e.name);
            return string.Join(",", names.ToArray());
        }

        /// Projectiles seen near the player, and how many of them were thorns.
        sealed class Watch
        {
            /// <summary>
            /// Instance ids, so each projectile is counted once however many frames it lives.
            /// </summary>
            public readonly HashSet<int> Seen = new HashSet<int>();
            public int Thorns;
        }

        static IEnumerator Track(Watch w, Player p, float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                foreach (Projectile pr in UnityEngine.Object.FindObjectsOfType<Projectile>())
                {
                    // Add returns false for an id already seen, which skips it.
                    if (pr == null || !w.Seen.Add(pr.GetInstanceID())) continue;
                    // A projectile first seen more than 40 units away is marked seen but never
                    // counted, even if it comes closer later.
                    if (Vector3.Distance(pr.transform.position, p.transform.position) > 40f) continue;
                    // Case-insensitive name match.
                    if (pr.name.ToLowerInvariant().Contains("splitner")) w.Thorns++;
                }
                // Scans once per frame until the time runs out; nothing stops it sooner.
                yield return null;
            }
        }

        /// A foe with health enough to outlast every power.
        static Character Dummy(float ahead, float side = 0f)
        {
            // side defaults to 0, straight ahead. A million health keeps it alive through repeated
            // swings until killed on purpose; a failed spawn returns null, and callers check for
            // it.
            Character c = PilotDev5.Foe("Greydwarf_Elite", ahead, side);
            if (c != null)
            {
                c.SetMaxHealth(1000000f);
                c.SetHealth(1000000f);
            }
            return c;
        }

        /// A real attack: the animation, the delayed hit, the on-hit events.
        static IEnumerator Swing(Player p, Character foe)
        {
            // Topped up before every swing so cost never blocks the attack.
            p.AddStamina(999f);
            p.AddEitr(999f);
            if (foe != null)
                p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
            p.StartAttack(foe, false);
            // 0.9 seconds for the animation and delayed hit to land before the caller reads any
            // state.
            yield return new WaitForSeconds(0.9f);
        }

        static void Controls(Player p, bool second)
        {
            // Only the secondary attack and its hold follow second; every other flag is off and
            // the move vector is zero.
            p.SetControls(Vector3.zero, false, false, second, second, false, false, false, false, false, false, false);
        }

        static IEnumerator Powers(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            p.UnequipAllItems();
            PilotKit.ClearBag();
            Dress(c, p, Kit, true);
            // Dress has already unequipped everything and emptied the bag; the area is cleared
            // again around the current position.
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            /// Eitr food first, so the casts below have a pool to run on.
            p.ClearFood();
            // A food that cannot be made is skipped.
            foreach (string food in new[] { "YggdrasilPorridge", "MagicallyStuffedShroom", "SeekerAspic" })
            {
                ItemDrop.ItemData f = PilotKit.Make(food, 1);
                if (f != null) p.EatFood(f);
            }
            yield return new WaitForSeconds(0.5f);
            // Eitr is filled after eating, once the food has raised the maximum.
            p.AddEitr(999f);
            c.Put("max_eitr", p.GetMaxEitr());

            ItemDrop.ItemData wand = PilotKit.Give(Wand, 1, 1);
            // Without the wand the check ends here and none of the later expectations run.
            if (!c.Expect(wand != null, "could not give " + Wand)) yield break;

            // Woken and grown before equipping; unlike Dress, a throw here is not caught.
            LegendWaking.Wake(p, wand);
            LegendGrowth.Set(wand, 1f);
            p.EquipItem(wand);

            Legend legend = SupporterLegendaries.Of(wand);
            // A wand that is not a legend also ends the check early.
            if (!c.Expect(legend != null, Wand + " is not a legend")) yield break;
            c.Put("legend", legend.Id);
            // Class keys are logged space-separated; grave_spike and mound_wake are looked up
            // among them below.
            c.Put("classes", string.Join(" ", new List<string>(legend.Classes.Keys).ToArray()));
            c.Put("casts", legend.Casts.Count);

            // Two seconds for the held wand to load before facing and shooting it.
            yield return new WaitForSeconds(2f);
            FaceSun(p);
            Quiet(p);
            yield return new WaitForSeconds(0.5f);

            /// The held wand: its LOD levels and first-level triangles, then
            /// three shots of it in the hand.
            VisEquipment ve = p.GetComponent<VisEquipment>();
            // The right-hand object is read from a private field by name; if it is missing,
            // lodLevels stays 0 and no triangle count is logged.
            GameObject held = ve != null ? Traverse.Create(ve).Field("m_rightItemInstance").GetValue<GameObject>() : null;
            int lodLevels = 0;
            if (held != null)
            {
                int lod0Tris = 0;
                // Inactive objects are included here, unlike Inspect, so every LOD level is found.
                foreach (LODGroup lg in held.GetComponentsInChildren<LODGroup>(true))
                    lodLevels = Mathf.Max(lodLevels, lg.lodCount);
                foreach (MeshFilter mf in held.GetComponentsInChildren<MeshFilter>(true))
                    /// Only meshes named "_LOD0" count, so the first level alone is summed.
                    if (mf.sharedMesh != null && mf.name.EndsWith("_LOD0", StringComparison.Ordinal))
                        lod0Tris += mf.sharedMesh.triangles.Length / 3;
                c.Put("held", held.name);
                c.Put("held_lod0_tris", lod0Tris);
            }
            c.Put("held_lod_levels", lodLevels);
            Transform t = p.transform;
            yield return PilotSoak.Vista("wand_front_three", Vector3.zero, 35f, 2.4f, 0.2f, c, t, 1.1f, File("wand_front_three"));
            yield return PilotSoak.Vista("wand_right_three", Vector3.zero, 70f, 2f, 0.15f, c, t, 1.2f, File("wand_right_three"));
            yield return PilotSoak.Vista("wand_front_three_right", Vector3.zero, 325f, 2.2f, 0.2f, c, t, 1.2f, File("wand_front_three_right"));

            // A missing class gives null, Field then reads NaN, and the comparisons that need it
            // come out false.
            object spike = State(legend, "grave_spike");
            object wake = State(legend, "mound_wake");
            c.Put("has_spike", spike != null);
            c.Put("has_wake", wake != null);

            /// One foe in front to swing at, and a second beside it that is
            /// later bled and killed.
            Character foe = Dummy(4f);
            // foe stands 4 units ahead; near1 6 ahead and 2.5 to the side.
            Character near1 = Dummy(6f, 2.5f);
            yield return new WaitForSeconds(0.8f);

            /// Thorns: real swings, so their own events fire.
            var w = new Watch();
            // Track runs 40 seconds alongside, so thorns thrown during the swings and the later
            // casts are all counted.
            TestPilot.Instance.StartCoroutine(Track(w, p, 40f));
            float peakBleed = 0f, peakRupt = 0f;
            // Six swings, ending early if foe is null. The highest bleeding count and rupture
            // value after any swing are kept, so a value that rises and then falls is still seen;
            // a shot is taken after the second swing.
            for (int i = 0; i < 6 && foe != null; i++)
            {
                yield return Swing(p, foe);
                if (i == 1)
                    yield return PilotSoak.Vista("cast_swing", Vector3.zero, 50f, 6f, 1.6f, c, t, 1.1f, File("cast_swing"));
                peakBleed = Mathf.Max(peakBleed, Vein("Bleeding"));
                peakRupt = Mathf.Max(peakRupt, Vein("_ruptures"));
            }
            yield return new WaitForSeconds(1f);

            /// The grave spike, from its own readiness field: the secondary
            /// attack is held for a few frames, then let go.
            float was = Field(spike, "_readyAt");
            p.AddEitr(999f);
            if (foe != null) p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
            // The secondary attack is held for four frames, then released.
            for (int i = 0; i < 4; i++)
            {
                Controls(p, true);
                yield return null;
            }
            Controls(p, false);
            yield return new WaitForSeconds(0.45f);
            yield return PilotSoak.Vista("cast_grave_spike", Vector3.zero, 55f, 6f, 1.6f, c, t, 1.1f, File("cast_grave_spike"));
            yield return new WaitForSeconds(1.2f);
            float now = Field(spike, "_readyAt");
            // A NaN before and a number after also counts: was NaN and now 12.5 gives true, was 10
            // and now 10 gives false.
            bool byKey = now > was || (float.IsNaN(was) && !float.IsNaN(now));
            if (!byKey && spike != null)
            {
                /// The key route did not fire it: call Impale directly.
                MethodInfo impale = spike.GetType().GetMethod("Impale",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                p.AddEitr(999f);
                if (impale != null) impale.Invoke(spike, new object[] { p, wand });
                yield return new WaitForSeconds(0.45f);
                yield return PilotSoak.Vista("cast_grave_spike_direct", Vector3.zero, 55f, 6f, 1.6f, c, t, 1.1f, File("cast_grave_spike_direct"));
                yield return new WaitForSeconds(1f);
                now = Field(spike, "_readyAt");
            }
            // Logs whether the key route alone fired the spike.
            c.Put("grave_spike_by_key", byKey);

            /// Mound's Wake, swung at with three foes close.
            Character[] three =
            {
                Dummy(2.2f, -1.2f), Dummy(2.4f, 1.2f), Dummy(3f, 0f)
            };
            yield return new WaitForSeconds(0.8f);
            float wasWake = Field(wake, "_readyAt");
            yield return Swing(p, three[2]);
            yield return new WaitForSeconds(0.2f);
            yield return PilotSoak.Vista("cast_mound_wake", Vector3.zero, 55f, 9f, 3f, c, t, 1.1f, File("cast_mound_wake"));
            yield return new WaitForSeconds(1.2f);
            float nowWake = Field(wake, "_readyAt");
            // All three are removed afterwards; a null foe passes null.
            foreach (Character f in three) PilotKit.Remove(f != null ? f.gameObject : null);

            /// Blood Bloom: the second foe is bled, then killed.
            Traverse.Create(typeof(PellerelVeinTearer)).Field("_ruptures").SetValue(0);
            for (int i = 0; i < 3 && near1 != null; i++)
                yield return Swing(p, near1);
            // True when near1 exists but is not bleeding after three swings.
            c.Put("extra_ruptured_before_kill", near1 != null && !Bleeds(near1));
            // Up to two more swings, stopping as soon as near1 bleeds.
            for (int i = 0; i < 2 && near1 != null && !Bleeds(near1); i++)
            {
                Traverse.Create(typeof(PellerelVeinTearer)).Field("_ruptures").SetValue(0);
                yield return Swing(p, near1);
            }
            c.Put("extra_bleeding_at_kill", near1 != null && Bleeds(near1));
            peakBleed = Mathf.Max(peakBleed, Vein("Bleeding"));
            // Read before the kill and again after, so a rise means the bloom fired.
            float bloomReady = Vein("_bloomReady");
            string bloomBefore = Effects(p);
            if (near1 != null)
            {
                // The player is passed as the killer; the shot is taken 0.4 seconds later.
                PilotDev5.Kill(near1, p);
                yield return new WaitForSeconds(0.4f);
                yield return PilotSoak.Vista("cast_kill_bloom", Vector3.zero, 55f, 9f, 3f, c, t, 1.1f, File("cast_kill_bloom"));
                yield return new WaitForSeconds(1.2f);
            }
            float bloomNow = Vein("_bloomReady");
            c.Put("effects_after_kill", Effects(p));

            /// Red Feast: the bar is filled, then the turn key is held
            /// through the same shortcut the player's key goes through.
            LegendCharge.Fill(p, legend, 999);
            p.AddStamina(999f);
            p.AddEitr(999f);
            // Logs the held fill after filling.
            c.Put("bar", LegendCharge.FillHeld());
            yield return new WaitForSeconds(0.4f);
            c.Put("effects_on_full_bar", Effects(p));
            // Compared with the count after the key hold to find how many specials were loosed in
            // this window.
            int loosedBefore = LegendHold.LoosedCount;
            if (foe != null) p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
            // The turn key's main key is held through Shortcuts.TestHeld, or Mouse2 when no turn
            // key is set, for 1.8 seconds, then released with KeyCode.None.
            Shortcuts.TestHeld = LegendForms.TurnKey != null
                ? LegendForms.TurnKey.Value.MainKey : KeyCode.Mouse2;
            yield return new WaitForSeconds(1.8f);
            Shortcuts.TestHeld = KeyCode.None;
            // The feast counts as open if its end time is still ahead right after the key is
            // released.
            bool feastActive = Vein("_feastUntil") > Time.time;
            yield return new WaitForSeconds(0.4f);
            yield return PilotSoak.Vista("cast_red_feast", Vector3.zero, 55f, 9f, 3f, c, t, 1.1f, File("cast_red_feast"));
            yield return new WaitForSeconds(1.5f);
            yield return PilotSoak.Vista("cast_red_feast_late", Vector3.zero, 120f, 9f, 3f, c, t, 1.1f, File("cast_red_feast_late"));
            c.Put("special_loosed", LegendHold.LoosedCount - loosedBefore);
            yield return new WaitForSeconds(1f);

            c.Put("blood_thorns_seen", w.Thorns);
            c.Put("bleeding_most", Num(peakBleed));
            c.Put("ruptures_most", Num(peakRupt));
            c.Put("spike_ready", Num(was) + " to " + Num(now));
            c.Put("wake_ready", Num(wasWake) + " to " + Num(nowWake));
            c.Put("bloom_ready", Num(bloomReady) + " to " + Num(bloomNow));
            c.Put("effects_before_kill", bloomBefore);
            /// "fired" is decided from what each cast left behind.
            bool firedThorns = w.Thorns > 0;
            bool firedBolt = peakBleed > 0f;
            bool firedRupture = peakRupt > 0f;
            // Same rule as byKey but with now read after any direct Impale, so the direct call can
            // still mark the spike fired.
            bool firedSpike = now > was || (float.IsNaN(was) && !float.IsNaN(now));
            // NaN on either side makes this and the bloom comparison false.
            bool firedWake = nowWake > wasWake;
            bool firedBloom = bloomNow > bloomReady;
            // Either the feast end time was ahead or LegendHold counted a loose.
            bool firedFeast = feastActive || LegendHold.LoosedCount > loosedBefore;
            c.Put("fired_blood_thorns", firedThorns);
            c.Put("fired_vein_bolt", firedBolt);
            c.Put("fired_vein_rupture", firedRupture);
            c.Put("fired_grave_spike", firedSpike);
            c.Put("fired_mound_wake", firedWake);
            c.Put("fired_blood_bloom", firedBloom);
            c.Put("fired_red_feast", firedFeast);

            // Six powers are expected to fire; the rupture result is logged only.
            c.Expect(firedThorns, "Blood Thorns loosed no thorn on a swing");
            c.Expect(firedBolt, "no hit opened a vein");
            c.Expect(firedSpike, "the grave spike did not rise");
            c.Expect(firedWake, "the mound did not wake with three foes close");
            c.Expect(firedBloom, "a bleeding kill did not bloom");
            c.Expect(firedFeast, "the Red Feast did not open on the full bar");

            // The charge is spent, the first foe removed and the wand unequipped so none of it
            // carries into Restore.
            LegendCharge.Spend();
            PilotKit.Remove(foe != null ? foe.gameObject : null);
            p.UnequipAllItems();
            PilotKit.ClearBag();
        }

        static IEnumerator Restore(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            p.UnequipAllItems();
            PilotKit.ClearBag();
            // Returns the player to the body Stage saved.
            if (_bodyWas >= 0) p.SetPlayerModel(_bodyWas);
            // Re-enables only the recorded grass renderers, plus every instance renderer.
            Grassless(false);
            p.SetGodMode(false);
            // Logs the shot folder path; Dir creates the folder if no shot made it earlier.
            c.Put("shots", Dir());
            // One frame, so Restore runs as a coroutine like the other checks.
            yield return null;
        }
    }
}
