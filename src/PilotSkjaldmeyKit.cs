using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The walkabout for skjaldmeykit. A golden-hour shoreline, the body turned female,
    // Skjaldmey's kit on it, and the camera walking around it -- front, three-quarter,
    // side, back, three-quarter back -- followed by a short run so the moving frames
    // are captured as well.
    //
    // The legend is then held and its powers are fired against standing dummies, each
    // one checked by its own reading.
    internal static class PilotSkjaldmeyKit
    {
        /// <summary>
        /// The suite key under which the pilot registers this suite, and the first argument of
        /// every check it runs.
        /// </summary>
        private const string S = "skjaldmeykit";

        // Skjaldmey's kit, and the vanilla flametal set it is compared against.
        private static readonly string[] Kit = { "MP_Vault_Helm08", "MP_Vault_Chest08",
                                                 "MP_Vault_Legs08", "MP_Vault_Cape08" };
        private static readonly string[] Vanilla = { "HelmetFlametal", "ArmorFlametalChest",
                                                     "ArmorFlametalLegs", "CapeAsh" };

        // The legend's item and the name stem of its model parts.
        private const string Sword = "MP_Legend_Slot08";
        private const string Stem = "MP_LegendModel_Skjaldmey_";

        private static string _dir;

        private static string Dir()
        {
            if (_dir == null)
            {
                // Computed once per run, so every shot of the suite lands in one folder;
                // GetFullPath resolves the "..", so an OutDir of "run/out" gives
                // "run/shots/skjaldmey-" plus the tag.
                _dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..",
                    "shots", "skjaldmey-" + TestPilot.Instance.Tag));
                // Creating a folder that already exists does nothing.
                Directory.CreateDirectory(_dir);
            }
            return _dir;
        }

        /// <summary>
        /// Inside this class the name File means this method, not System.IO.File.
        /// </summary>
        private static string File(string name) => Path.Combine(Dir(), name + ".png");

        /// <summary>
        /// -1 means no body was recorded, and Restore then leaves the body as it is.
        /// </summary>
        private static int _bodyWas = -1;
        /// <summary>
        /// Shared between Run and Shots: clearing it ends a run early.
        /// </summary>
        private static bool _moving;

        // The clutter system's renderers, switched off for the shots and switched back on
        // afterwards.
        private static readonly List<Renderer> Grass = new List<Renderer>();

        internal static void Grassless(bool hide)
        {
            // Without a clutter system nothing is hidden or shown, and the list keeps what it
            // held.
            if (ClutterSystem.instance == null) return;
            if (hide)
            {
                foreach (var r in ClutterSystem.instance.GetComponentsInChildren<Renderer>())
                {
                    // Only renderers that were enabled are recorded, so showing again re-enables
                    // just those switched off here; a second hide finds nothing new to record.
                    if (r.enabled) { r.enabled = false; Grass.Add(r); }
                }
            }
            else
            {
                // A recorded renderer may have been destroyed in the meantime, which Unity reports
                // as null.
                foreach (var r in Grass) if (r != null) r.enabled = true;
                Grass.Clear();
            }
            // Instance-drawn foliage is drawn from their own components, not as renderers.
            foreach (var clutter in ClutterSystem.instance.GetComponentsInChildren<InstanceRenderer>())
                clutter.enabled = !hide;
        }

        internal static void Register()
            => TestPilot.Suites[S] = Suite;

        private static IEnumerator Suite(TestPilot t)
        {
            PilotShowcase.On = true;
            PilotDev5.Day();
            yield return new WaitForSeconds(2f);

            // The order matters: Stage records the body and makes it female, Worn relies on that
            // body, Male switches to the male body and back, and Restore runs last to undo it all.
            yield return t.Run(S, "stage on the female body at golden hour", Stage, 180f);
            yield return t.Run(S, "skjaldmey worn on the female body", c => Worn(c, "skjaldmey", Kit, true), 240f);
            yield return t.Run(S, "vanilla flametal worn on the same body", c => Worn(c, "vanilla", Vanilla, false), 240f);
            yield return t.Run(S, "skjaldmey worn on the male body", c => Male(c), 200f);
            yield return t.Run(S, "hringmaekir held and its powers fired", Powers, 300f);
            yield return t.Run(S, "put the body back", Restore, 60f);

            PilotShowcase.On = false;
        }

        // ---- staging ----

        private static IEnumerator Stage(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);

            var p = PilotKit.Me;
            yield return PilotDev5.TeleportNear(PilotSoak.LandNear(3), c);
            c.Put("staged_at", p.transform.position.ToString("F0"));
            // Read before SetPlayerModel(1) below; Restore puts this value back, and it stays -1
            // if staging never got this far.
            _bodyWas = p.GetPlayerModel();
            c.Put("body_was", _bodyWas);

            p.SetGodMode(true);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
            PilotSoak.Golden();

            // Then the body. Two sculpts, the same wiring; the female one is the point.
            p.SetPlayerModel(1);
            Grassless(true);
            // The model swap is read back only after a wait.
            yield return new WaitForSeconds(1.5f);
            c.Put("body_now", p.GetPlayerModel());
            c.Expect(p.GetPlayerModel() == 1, "the body did not turn female");
        }

        // Face the direction the sun comes from, flattened to the ground plane.
        private static void FaceSun(Player p)
        {
            var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            // The light's forward points away from the sun, so its negation points towards it.
            Vector3 towards = sun != null ? -sun.transform.forward : Vector3.forward;
            towards.y = 0f;
            // A light aimed almost straight down leaves next to nothing after flattening: a
            // forward of (0.05, -0.99, 0.05) gives (-0.05, 0, -0.05), sqrMagnitude 0.005, so the
            // body faces world forward instead of an unstable direction.
            if (towards.sqrMagnitude < 0.01f) towards = Vector3.forward;
            PilotDev5.Face(p, p.transform.position + towards.normalized * 5f);
        }

        // Stop and clear every particle system within 40 metres of the body.
        private static void Quiet(Player p)
        {
            // The scan covers the whole scene; only systems within the radius are stopped.
            foreach (var ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
                if (ps != null && Vector3.Distance(ps.transform.position, p.transform.position) < 40f)
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        // ---- wearing ----

        // Strip, give, equip -- and for a legend, wake it and grow it fully before it is
        // equipped.
        private static int Dress(TestPilot.Check c, Player p, string[] pieces, bool legend)
        {
            p.UnequipAllItems();
            PilotKit.ClearBag();
            int worn = 0;
            foreach (var id in pieces)
            {
                var it = PilotKit.Give(id, 1, 1);
                // A piece that cannot be given fails its expectation and is skipped; the rest are
                // still handed out.
                if (!c.Expect(it != null, "could not give " + id)) continue;
                // Only items that are legends are woken and grown, and before EquipItem; a failure
                // there is noted but the piece is still equipped.
                if (legend && SupporterLegendaries.Of(it) != null)
                {
                    try { LegendWaking.Wake(p, it); LegendGrowth.Set(it, 1f); }
                    catch (Exception e) { c.Note("wake " + id + ": " + e.Message); }
                }
                // Only pieces the player actually equips are counted.
                if (p.EquipItem(it)) worn++;
            }
            c.Put("equipped", worn);
            return worn;
        }

        // What is actually on the body, counted from the body: the legend's LOD groups on
        // it, the levels those carry, and the painted materials beside the vanilla bases.
        private static int Inspect(TestPilot.Check c, Player p, out int painted)
        {
            int groups = 0, levels = 0;
            var names = new List<string>();
            // Inactive objects are left out, so only parts actually shown on the body are counted;
            // levels is the highest LOD count of any matching group.
            foreach (var lg in p.GetComponentsInChildren<LODGroup>(false))
            {
                if (!lg.name.StartsWith(Stem, StringComparison.Ordinal)) continue;
                groups++;
                levels = Mathf.Max(levels, lg.lodCount);
                names.Add(lg.name.Replace(Stem, ""));
            }
            c.Put("parts_on_body", groups);
            c.Put("parts", string.Join(" ", names.ToArray()));
            c.Put("lod_levels", levels);

            painted = 0;
            int biggest = 0;
            float hottest = 0f;
            foreach (var r in p.GetComponentsInChildren<Renderer>(false))
            {
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    var tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                    if (tex != null && tex.name.StartsWith(Stem, StringComparison.Ordinal))
                    {
                        // Counted per material slot, so one material on two renderers counts
                        // twice.
                        painted++;
                        biggest = Mathf.Max(biggest, tex.width);
                    }
                    if (m.HasProperty("_EmissionColor"))
                    {
                        Color em = m.GetColor("_EmissionColor");
                        // The brightest channel of any emission colour on the body, painted or
                        // not; an HDR value such as (2.0, 0.5, 0.1) records 2.
                        hottest = Mathf.Max(hottest, Mathf.Max(em.r, Mathf.Max(em.g, em.b)));
                    }
                }
            }
            c.Put("painted_materials", painted);
            c.Put("largest_painted_texture", biggest);
            c.Put("hottest_emission", hottest.ToString("0.###", CultureInfo.InvariantCulture));

            // The body paint: the chest and legs textures on the vanilla rig's own material.
            var visEq = p.GetComponent<VisEquipment>();
            var rig = visEq != null && visEq.m_bodyModel != null ? visEq.m_bodyModel.sharedMaterial : null;
            // Each found texture is written as name=texture followed by a space, trimmed at the
            // end.
            string states = "";
            if (rig != null)
                foreach (var tex in new[] { "_ChestTex", "_LegsTex" })
                    if (rig.HasProperty(tex) && rig.GetTexture(tex) != null)
                        states += tex + "=" + rig.GetTexture(tex).name + " ";
            // Empty when the body material is missing or carries neither texture.
            c.Put("body_paint", states.Trim());
            return groups;
        }

        // The paint's recipe, on every worn part: which shader, which textures, which
        // colours and scalars, and whether its emission keyword is on.
        private static readonly string[] DumpColours = { "_Color", "_EmissionColor", "_MetalColor" };
        private static readonly string[] DumpTextures = { "_MainTex", "_EmissionMap", "_MetallicGlossMap", "_BumpMap" };
        private static readonly string[] DumpScalars = { "_Metallic", "_MetalGloss", "_GlossMapScale", "_Glossiness" };

        private static void Dump(TestPilot.Check c, Player p, string key)
        {
            var visEq = p.GetComponent<VisEquipment>();
            if (visEq == null) return;
            // The row counter runs across both fields, so shoulder rows come first and helm rows
            // follow without reusing a key, for example "skjaldmey_mat_0", "skjaldmey_mat_1".
            int row = 0;
            foreach (var field in new[] { "m_shoulderItemInstances", "m_helmetItemInstance" })
            {
                // One GameObject for the helm; the shoulder instances come as a List.
                var value = Traverse.Create(visEq).Field(field).GetValue();
                var roots = new List<GameObject>();
                // A null or unexpected field value matches neither pattern and the field is
                // skipped.
                if (value is GameObject g) roots.Add(g);
                else if (value is List<GameObject> list) roots.AddRange(list);
                else continue;

                foreach (var root in roots)
                {
                    if (root == null) continue;
                    foreach (var r in root.GetComponentsInChildren<Renderer>(false))
                    {
                        foreach (var m in r.sharedMaterials)
                        {
                            if (m == null) continue;
                            var line = r.name + " | " + m.name + " | " + m.shader.name;
                            foreach (var pr in DumpColours)
                                if (m.HasProperty(pr)) line += " | " + pr + "=" + m.GetColor(pr).ToString("F2");
                            foreach (var pr in DumpTextures)
                                if (m.HasProperty(pr))
                                    line += " | " + pr + "=" + (m.GetTexture(pr) != null
                                        ? m.GetTexture(pr).name : "none");
                            foreach (var pr in DumpScalars)
                                if (m.HasProperty(pr)) line += " | " + pr + "=" + m.GetFloat(pr).ToString("0.##", CultureInfo.InvariantCulture);
                            line += " | emission " + m.IsKeywordEnabled("_EMISSION");
                            c.Put(key + "_mat_" + row++, line);
                        }
                    }
                }
            }
        }

        // Hold forward movement until the run wants to stop, the way a player's key does.
        private static IEnumerator Run(Player p, float seconds)
        {
            _moving = true;
            float end = Time.time + seconds;
            // Movement is set again every frame, like a held key; the loop also stops if the
            // player is gone, and the exit always clears the movement and the flag.
            while (Time.time < end && _moving && p != null)
            {
                p.SetMoveDir(p.transform.forward);
                p.SetRun(true);
                yield return null;
            }
            if (p != null) { p.SetMoveDir(Vector3.zero); p.SetRun(false); }
            _moving = false;
        }

        // ---- the complete walkabout ----

        // The camera circles the body and stares at it: the front, a three-quarter, the
        // side, the back and a three-quarter back, the back again with the extra renderers
        // switched off, close-ups of the helm and the chest, and two frames on the run.
        private static IEnumerator Shots(TestPilot.Check c, Player p, string key)
        {
            var t = p.transform;

            yield return PilotSoak.Vista(key + "_front", Vector3.zero, 0f, 2.7f, 0.2f, c, t, 1.0f, File(key + "_front"));
            yield return PilotSoak.Vista(key + "_three", Vector3.zero, 40f, 2.7f, 0.25f, c, t, 1.0f, File(key + "_three"));
            yield return PilotSoak.Vista(key + "_side", Vector3.zero, 90f, 2.7f, 0.2f, c, t, 1.0f, File(key + "_side"));
            // Turn the body round before the back shots, and back again after them.
            var facing = t.forward;
            PilotDev5.Face(p, t.position - facing * 5f);
            yield return new WaitForSeconds(0.4f);
            yield return PilotSoak.Vista(key + "_back", Vector3.zero, 180f, 2.7f, 0.25f, c, t, 1.0f, File(key + "_back"));
            yield return PilotSoak.Vista(key + "_back_three", Vector3.zero, 215f, 2.7f, 0.25f, c, t, 1.0f, File(key + "_back_three"));
            Dump(c, p, key);
            var off = new List<Renderer>();
            foreach (var r in p.GetComponentsInChildren<Renderer>(false))
            {
                // Only enabled MP_ renderers that are not legend model parts are switched off, and
                // exactly those are switched back on after the bare shot, so renderers that were
                // already off stay off.
                if (!r.enabled || !r.name.StartsWith("MP_", StringComparison.Ordinal)
                               || r.name.StartsWith("MP_LegendModel", StringComparison.Ordinal)) continue;
                r.enabled = false; off.Add(r);
            }
            c.Put(key + "_extra_renderers_off", off.Count);
            yield return PilotSoak.Vista(key + "_back_bare", Vector3.zero, 180f, 2.7f, 0.25f, c, t, 1.0f, File(key + "_back_bare"));
            foreach (var r in off) if (r != null) r.enabled = true;
            PilotDev5.Face(p, t.position + facing * 5f);
            yield return new WaitForSeconds(0.4f);
            yield return PilotSoak.Vista(key + "_helm", Vector3.zero, 25f, 0.95f, 0.1f, c, t, 1.68f, File(key + "_helm"));
            yield return PilotSoak.Vista(key + "_chest", Vector3.zero, 20f, 1.35f, 0.05f, c, t, 1.3f, File(key + "_chest"));

            // Then walk: the moving frames follow the stationary ones.
            TestPilot.Instance.StartCoroutine(Run(p, 3f));
            yield return new WaitForSeconds(1.2f);
            yield return PilotSoak.Vista(key + "_moving", Vector3.zero, 145f, 3.0f, 0.4f, c, t, 1.0f, File(key + "_moving"));
            yield return PilotSoak.Vista(key + "_moving_side", Vector3.zero, 70f, 3.0f, 0.3f, c, t, 1.0f, File(key + "_moving_side"));
            _moving = false;

            yield return new WaitForSeconds(0.6f);
        }

        // A set worn on the current body. Only the legend run is inspected for parts and
        // paint; the vanilla run is only photographed.
        private static IEnumerator Worn(TestPilot.Check c, string key, string[] pieces, bool legend)
        {
            var p = PilotKit.Me;
            PilotSoak.Golden();
            Dress(c, p, pieces, legend);
            // The equipped kit needs time to appear on the body before it is faced and inspected.
            yield return new WaitForSeconds(2.5f);
            FaceSun(p);
            Quiet(p);
            yield return new WaitForSeconds(0.6f);

            if (legend)
            {
                // Inspect runs inside the first Expect and fills painted before the second Expect
                // reads it.
                c.Expect(Inspect(c, p, out int painted) >= 9,
                    "fewer than 9 skjaldmey parts on the body");
                c.Expect(painted >= 4, "the vanilla bases are not wearing the skjaldmey paint");
            }
            yield return Shots(c, p, key);
        }

        // And the other sculpt: the same kit on the male body, front, three-quarter and back.
        private static IEnumerator Male(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // The body needs a moment to rebuild before it is dressed.
            p.SetPlayerModel(0);
            yield return new WaitForSeconds(1f);
            Dress(c, p, Kit, true);
            yield return new WaitForSeconds(2.5f);
            FaceSun(p);
            Quiet(p);
            Inspect(c, p, out _);
            var t = p.transform;
            yield return PilotSoak.Vista("male_front", Vector3.zero, 0f, 2.7f, 0.2f, c, t, 1.0f, File("male_front"));
            yield return PilotSoak.Vista("male_three", Vector3.zero, 40f, 2.7f, 0.25f, c, t, 1.0f, File("male_three"));
            yield return PilotSoak.Vista("male_back", Vector3.zero, 180f, 2.7f, 0.25f, c, t, 1.0f, File("male_back"));
            // Returned to the female body here; the body from before the suite is restored only by
            // Restore.
            p.SetPlayerModel(1);
            yield return new WaitForSeconds(1f);
        }

        // The legend held with the kit on, and its powers fired against two dummies: the
        // swings, the secondary attack, the kill of the second dummy and the turn key on a
        // full bar, each checked by its own reading.
        private static IEnumerator Powers(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            p.UnequipAllItems();
            PilotKit.ClearBag();
            Dress(c, p, Kit, true);
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            var sword = PilotKit.Give(Sword, 1, 1);
            if (!c.Expect(sword != null, "could not give MP_Legend_Slot08")) yield break;
            LegendWaking.Wake(p, sword);
            LegendGrowth.Set(sword, 1f);
            p.EquipItem(sword);
            var legend = SupporterLegendaries.Of(sword);
            if (!c.Expect(legend != null, "MP_Legend_Slot08 is not a legend")) yield break;
            c.Put("legend", legend.Id);
            c.Put("classes", string.Join(" ", new List<string>(legend.Classes.Keys).ToArray()));
            c.Put("casts", legend.Casts.Count);
            yield return new WaitForSeconds(2f);
            FaceSun(p);
            Quiet(p);
            yield return new WaitForSeconds(0.5f);

            // The held model and the most LOD levels any of its groups carries.
            var visEquipment = p.GetComponent<VisEquipment>();
            var held = visEquipment != null
                ? Traverse.Create(visEquipment).Field("m_rightItemInstance").GetValue<GameObject>() : null;
            int heldLevels = 0;
            if (held != null)
            {
                foreach (var lg in held.GetComponentsInChildren<LODGroup>(true))
                    heldLevels = Mathf.Max(heldLevels, lg.lodCount);
                c.Put("held", held.name);
            }
            c.Put("held_lod_levels", heldLevels);

            var t = p.transform;
            yield return PilotSoak.Vista("sword_front_three", Vector3.zero, 35f, 2.4f, 0.2f, c, t, 1.1f, File("sword_front_three"));
            yield return PilotSoak.Vista("sword_right_three", Vector3.zero, 70f, 2.0f, 0.15f, c, t, 1.1f, File("sword_right_three"));
            yield return PilotSoak.Vista("sword_front_three_right", Vector3.zero, 325f, 2.2f, 0.2f, c, t, 1.1f, File("sword_front_three_right"));

            object thrust = State(legend, "bare_the_blade");
            object ember  = State(legend, "hearth_ember");
            object stars  = State(legend, "starfall");
            object hoard  = State(legend, "kraki_hoard");
            c.Put("has_thrust", thrust != null);
            c.Put("has_ember", ember != null);
            c.Put("has_starfall", stars != null);
            c.Put("has_hoard", hoard != null);

            // Two dummies: the front one takes the swings and the secondary attack, the
            // second one is killed to trigger the starfall.
            var dummy = Dummy(3.2f);
            var spare = Dummy(5f, 2.5f);
            // The casts that follow need the dummies' colliders in place.
            yield return new WaitForSeconds(0.8f);   // the dummies resolve their colliders

            // The projectile watcher runs alongside the casts below.
            var watch = new Watch();
            // Seeded from the current landed count, so the first drop Track sees is measured
            // against the count from before the swings. With no ember state this is NaN and Track
            // never sets EmberFired.
            watch.LastLanded = Field(ember, "_landed");
            TestPilot.Instance.StartCoroutine(Track(watch, p, ember, 14f));

            // A dummy that has been destroyed compares equal to null in Unity, which ends the
            // swings early.
            for (int i = 0; i < 6 && dummy != null; i++)
            {
                p.AddStamina(999f);
                p.SetLookDir((dummy.GetCenterPoint() - p.GetCenterPoint()).normalized);
                p.StartAttack(dummy, false);
                // The second swing is photographed sooner so the frame catches it mid-swing.
                yield return new WaitForSeconds(i == 1 ? 0.35f : 0.85f);
                if (i == 1) yield return PilotSoak.Vista("cast_swing", Vector3.zero, 50f, 6f, 1.6f, c, t, 1.1f, File("cast_swing"));
            }
            yield return new WaitForSeconds(1f);

            // The thrust's ready time before and after the secondary attack.
            float thrustPeak = Field(thrust, "_readyAt");
            if (dummy != null)
            {
                p.AddStamina(999f);
                p.SetLookDir((dummy.GetCenterPoint() - p.GetCenterPoint()).normalized);
                p.StartAttack(dummy, true);
                yield return new WaitForSeconds(0.55f);
                yield return PilotSoak.Vista("cast_secondary", Vector3.zero, 55f, 6f, 1.6f, c, t, 1.1f, File("cast_secondary"));
                yield return new WaitForSeconds(1.5f);
            }
            float thrustAfter = Field(thrust, "_readyAt");
            float starsBefore = Field(stars, "_readyAt");

            if (spare != null)
            {
                PilotDev5.Kill(spare, p);
                yield return new WaitForSeconds(0.5f);
                yield return PilotSoak.Vista("cast_kill", Vector3.zero, 55f, 9f, 3f, c, t, 1.1f, File("cast_kill"));
                yield return new WaitForSeconds(1.5f);
            }
            // Read after the kill; a rise over starsBefore shows the kill fired the starfall.
            float starsRun = Field(stars, "_readyAt");
            float hoardBefore = Field(hoard, "_readyAt");

            LegendCharge.Fill(p, legend, 999);
            p.AddStamina(999f);
            p.AddEitr(999f);
            c.Put("bar", LegendCharge.FillHeld());
            int heldBefore = LegendHold.LoosedCount;
            yield return new WaitForSeconds(0.3f);

            // The third power keeps its own key: face the dummy first, then hold the key.
            if (dummy != null) p.SetLookDir((dummy.GetCenterPoint() - p.GetCenterPoint()).normalized);
            // The turn key is read from its config entry, falling back to the middle mouse button
            // when that entry is absent. It is held by setting TestHeld for 1.8 seconds and
            // released by setting it back to None.
            Shortcuts.TestHeld = LegendForms.TurnKey != null ? LegendForms.TurnKey.Value.MainKey : KeyCode.Mouse2;
            yield return new WaitForSeconds(1.8f);
            Shortcuts.TestHeld = KeyCode.None;
            yield return new WaitForSeconds(0.5f);
            yield return PilotSoak.Vista("cast_special", Vector3.zero, 55f, 9f, 3f, c, t, 1.1f, File("cast_special"));
            yield return new WaitForSeconds(1.5f);
            yield return PilotSoak.Vista("cast_special_late", Vector3.zero, 120f, 9f, 3f, c, t, 1.1f, File("cast_special_late"));
            float hoardAfter = Field(hoard, "_readyAt");
            c.Put("special_loosed", LegendHold.LoosedCount - heldBefore);
            yield return new WaitForSeconds(1f);

            c.Put("hawk_feathers_seen", watch.Feathers);
            c.Put("ember_projectiles_seen", watch.Embers);
            c.Put("ember_landed_most", watch.Landed);
            c.Put("thrust_ready", thrustPeak.ToString("0.##", CultureInfo.InvariantCulture)
                + " to " + thrustAfter.ToString("0.##", CultureInfo.InvariantCulture));
            c.Put("starfall_ready", starsBefore.ToString("0.##", CultureInfo.InvariantCulture)
                + " to " + starsRun.ToString("0.##", CultureInfo.InvariantCulture));
            c.Put("hoard_ready", hoardBefore.ToString("0.##", CultureInfo.InvariantCulture)
                + " to " + hoardAfter.ToString("0.##", CultureInfo.InvariantCulture));

            bool feathers = watch.Feathers > 0;
            bool embers = watch.EmberFired || watch.Embers > 0;
            // A thrust ready time that was NaN before and numeric after also counts as fired;
            // every other check needs two numeric readings that rise, because any comparison with
            // NaN is false.
            bool throwerM = thrustAfter > thrustPeak || (float.IsNaN(thrustPeak) && !float.IsNaN(thrustAfter));
            bool thunderM = starsRun > starsBefore;
            // Either the ready time moved on or LegendHold counted a new loose since the bar was
            // filled.
            bool hoardM = hoardAfter > hoardBefore || LegendHold.LoosedCount > heldBefore;
            c.Put("fired_hawk_strike", feathers);
            c.Put("fired_aringlod", embers);
            c.Put("fired_valkyrjulag", throwerM);
            c.Put("fired_hringfall", thunderM);
            c.Put("fired_hringasad", hoardM);
            c.Expect(feathers, "Hawk Strike loosed no feather on a swing");
            c.Expect(embers, "Aringlod loosed no ember after the landed blows");
            c.Expect(throwerM, "Valkyrjulag did not fire on the secondary");
            c.Expect(thunderM, "Hringfall did not fire on the kill");
            c.Expect(hoardM, "Hringasad did not fire on the full bar");

            // Empties the bar filled above; Remove is given null for a dummy that is already gone.
            LegendCharge.Spend();
            PilotKit.Remove(dummy != null ? dummy.gameObject : null);
            PilotKit.Remove(spare != null ? spare.gameObject : null);
            p.UnequipAllItems();
            PilotKit.ClearBag();
        }

        private static object State(Legend legend, string key)
            => legend != null && legend.Classes.TryGetValue(key, out var st) ? st : null;

        /// <summary>
        /// Returns NaN when the state is null, the field is missing or its value is neither float
        /// nor int, so every "fired" check that compares with it comes out false. An int field is
        /// widened to float.
        /// </summary>
        private static float Field(object state, string name)
        {
            if (state == null) return float.NaN;
            var f = state.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f == null) return float.NaN;
            object v = f.GetValue(state);
            return v is float x ? x : v is int n ? n : float.NaN;
        }

        // A standing elite greydwarf with enough health to survive the test.
        private static Character Dummy(float ahead, float side = 0f)
        {
            var d = PilotDev5.Foe("Greydwarf_Elite", ahead, side);
            // A million health keeps the swings from killing it; the second dummy dies only
            // through the explicit kill below.
            if (d != null) { d.SetMaxHealth(1000000f); d.SetHealth(1000000f); }
            return d;
        }

        private sealed class Watch
        {
            internal int Feathers, Embers, Landed;
            internal bool EmberFired;
            internal float LastLanded;
            internal readonly HashSet<int> Seen = new HashSet<int>();
        }

        // Every projectile within 40 metres of the body during the watch, counted once by
        // name, and the ember's landed counter: a drop in it means the ember was loosed.
        private static IEnumerator Track(Watch w, Player p, object ember, float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                foreach (var pr in UnityEngine.Object.FindObjectsOfType<Projectile>())
                {
                    // The instance id is recorded before the distance test, so a projectile first
                    // seen beyond 40 metres is never counted, even if it comes closer later.
                    if (pr == null || !w.Seen.Add(pr.GetInstanceID())) continue;
                    if (Vector3.Distance(pr.transform.position, p.transform.position) > 40f) continue;
                    var n = pr.name.ToLowerInvariant();
                    if (n.Contains("feather")) w.Feathers++;
                    else if (n.Contains("fireball")) w.Embers++;
                }
                float landed = Field(ember, "_landed");
                if (!float.IsNaN(landed))
                {
                    // The landed counter falling, for example from 3 to 0, is read as the ember
                    // having been loosed; Landed keeps the highest count seen.
                    if (landed < w.LastLanded) w.EmberFired = true;
                    w.LastLanded = landed;
                    w.Landed = Mathf.Max(w.Landed, (int)landed);
                }
                yield return null;
            }
        }

        private static IEnumerator Restore(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            p.UnequipAllItems();
            PilotKit.ClearBag();
            // The body is put back only if Stage recorded one.
            if (_bodyWas >= 0) p.SetPlayerModel(_bodyWas);
            Grassless(false);
            p.SetGodMode(false);
            c.Put("shots", Dir());
            yield return null;
        }
    }
}
