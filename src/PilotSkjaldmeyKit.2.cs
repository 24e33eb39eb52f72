/*
 * Drives a scripted in-game check of the Skjaldmey armour kit and its sword. It dresses the local
 * player, records what the equipped pieces put on the body, and saves screenshots to a shots
 * folder. Suite runs the steps in a fixed order. Stage records the original body model in
 * _bodyWas, turns on god mode and hides the grass. Restore reads _bodyWas back and undoes those
 * changes, so it must come last. Powers fires the sword's attacks and decides whether each power
 * went off by watching projectiles and the `_readyAt` and `_landed` fields read from the legend's
 * class states.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotSkjaldmeyKit
    {
        /// <summary>
        /// Suite key under which this kit is registered with TestPilot, and the first argument to
        /// each Run call in Suite.
        /// </summary>
        private const string S = "skjaldmeykit";
        private const string Sword = "MP_Legend_Slot08";
        /// <summary>
        /// Name prefix shared by the kit's LOD groups and textures; Inspect counts only objects
        /// whose names start with it.
        /// </summary>
        private const string Stem = "MP_LegendModel_Skjaldmey_";

        /// <summary>
        /// Kit and Vanilla line up slot by slot (helm, chest, legs, cape), so the two Worn runs
        /// dress the same four slots and their shots can be compared.
        /// </summary>
        private static readonly string[] Kit = { "MP_Vault_Helm08", "MP_Vault_Chest08", "MP_Vault_Legs08", "MP_Vault_Cape08" };
        private static readonly string[] Vanilla = { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh" };
        /// <summary>
        /// Output folder, built by Dir on its first call and reused after that.
        /// </summary>
        private static string _dir;
        /// <summary>
        /// Body model found at Stage; -1 means Stage never recorded one, and Restore then leaves
        /// the body as it is.
        /// </summary>
        private static int _bodyWas = -1;
        /// <summary>
        /// Shared stop flag for the Run coroutine: Run loops while it is true, and Shots clears it
        /// to end the run early.
        /// </summary>
        private static bool _moving;
        /// <summary>
        /// Renderers that Grassless(true) turned off, kept so Grassless(false) turns back on only
        /// those and not ones that were already off.
        /// </summary>
        private static readonly List<Renderer> Grass = new List<Renderer>();

        /// <summary>
        /// Hides or shows the clutter (grass) under ClutterSystem. When hiding it records each
        /// renderer it turns off. When showing it turns those back on and forgets them.
        /// InstanceRenderer components are switched by the flag directly, with no record kept.
        /// </summary>
        internal static void Grassless(bool hide)
        {
            if (ClutterSystem.instance == null)
            {
                return;
            }
            if (hide)
            {
                foreach (Renderer r in ClutterSystem.instance.GetComponentsInChildren<Renderer>())
                {
                    // Only renderers that are on now are recorded, so calling hide twice does not
                    // add the same renderer again.
                    if (r.enabled)
                    {
                        r.enabled = false;
                        Grass.Add(r);
                    }
                }
            }
            else
            {
                foreach (Renderer r in Grass)
                {
                    // Skips renderers destroyed since they were hidden, for example clutter
                    // unloaded while the player moved.
                    if (r != null)
                    {
                        r.enabled = true;
                    }
                }
                Grass.Clear();
            }
            foreach (InstanceRenderer ir in ClutterSystem.instance.GetComponentsInChildren<InstanceRenderer>())
            {
                // Runs on both paths, so showing the grass turns every InstanceRenderer on, even
                // one that was off before hide.
                ir.enabled = !hide;
            }
        }

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Builds the folder as `../shots/skjaldmey-&lt;Tag&gt;` next to TestPilot's OutDir and
        /// creates it. Because the result is cached, a later change to OutDir or Tag does not move
        /// it.
        /// </summary>
        private static string Dir()
        {
            if (_dir == null)
            {
                _dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", "skjaldmey-" + TestPilot.Instance.Tag));
                Directory.CreateDirectory(_dir);
            }
            return _dir;
        }

        /// <summary>
        /// Full path of a PNG for one shot name. For example, "skjaldmey_front" gives
        /// `&lt;Dir&gt;/skjaldmey_front.png`.
        /// </summary>
        private static string File(string name)
        {
            return Path.Combine(Dir(), name + ".png");
        }

        /// <summary>
        /// Runs the six checks one after another. Each later check relies on the state the earlier
        /// ones leave behind: the staged spot, the female body, god mode and the hidden grass.
        /// PilotShowcase.On is set around the whole run.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            PilotShowcase.On = true;
            PilotDev5.Day();
            yield return new WaitForSeconds(2f);
            yield return t.Run(S, "stage on the female body at golden hour", Stage, 180f);
            yield return t.Run(S, "skjaldmey worn on the female body", c => Worn(c, "skjaldmey", Kit, true), 240f);
            yield return t.Run(S, "vanilla flametal worn on the same body", c => Worn(c, "vanilla", Vanilla, false), 240f);
            // Male switches the body to model 0 and back to 1 when it ends, so Powers runs on the
            // female body again.
            yield return t.Run(S, "skjaldmey worn on the male body", c => Male(c), 200f);
            yield return t.Run(S, "hringmaekir held and its powers fired", Powers, 300f);
            yield return t.Run(S, "put the body back", Restore, 60f);
            PilotShowcase.On = false;
        }

        /// <summary>
        /// Moves the player to land, strips the gear, clears the area, sets clear golden-hour light
        /// and turns the body female. It records where it staged and which body was there before.
        /// </summary>
        private static IEnumerator Stage(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            yield return PilotDev5.TeleportNear(PilotSoak.LandNear(3), c, 0f);
            c.Put("staged_at", p.transform.position.ToString("F0"));
            // Must be read before the SetPlayerModel(1) below; otherwise Restore would put back
            // the female body rather than the original.
            _bodyWas = p.GetPlayerModel();
            c.Put("body_was", _bodyWas);
            // God mode stays on until Restore turns it off, so the foes spawned in Powers cannot
            // kill the player mid-suite.
            p.SetGodMode(true);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            if (EnvMan.instance != null)
            {
                EnvMan.instance.SetForceEnvironment("Clear");
            }
            PilotSoak.Golden();

            p.SetPlayerModel(1);
            Grassless(true);
            // Gives the model change time to take effect before the check reads the body back.
            yield return new WaitForSeconds(1.5f);
            c.Put("body_now", p.GetPlayerModel());
            c.Expect(p.GetPlayerModel() == 1, "the body did not turn female");
        }

        /// <summary>
        /// Turns the player toward the sun. The direction is the directional light's forward,
        /// negated and flattened onto the ground. If that leaves almost nothing, for example a sun
        /// pointing straight down (0,-1,0) that flattens to (0,0,0), it uses world forward. The
        /// target point is 5 units away in that direction.
        /// </summary>
        private static void FaceSun(Player p)
        {
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            Vector3 fwd = sun != null ? -sun.transform.forward : Vector3.forward;
            fwd.y = 0f;
            // 0.01 is a squared length, so this catches horizontal lengths below 0.1, where
            // normalizing would give an unstable direction.
            if (fwd.sqrMagnitude < 0.01f)
            {
                fwd = Vector3.forward;
            }
            PilotDev5.Face(p, p.transform.position + fwd.normalized * 5f);
        }

        /// <summary>
        /// Stops and clears every particle system within 40 units of the player, children included,
        /// so leftover effects do not show in the shots.
        /// </summary>
        private static void Quiet(Player p)
        {
            foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
            {
                if (ps != null && Vector3.Distance(ps.transform.position, p.transform.position) < 40f)
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
        }

        /// <summary>
        /// Empties the player's gear and bag, then gives and equips each listed prefab. It returns
        /// how many equipped, and records that as "equipped". A prefab that cannot be given fails
        /// its expectation and is skipped, so the rest of the kit is still tried.
        /// </summary>
        private static int Dress(TestPilot.Check c, Player p, string[] pieces, bool legend)
        {
            p.UnequipAllItems();
            PilotKit.ClearBag();
            int equipped = 0;
            foreach (string prefab in pieces)
            {
                ItemDrop.ItemData item = PilotKit.Give(prefab, 1, 1);
                if (!c.Expect(item != null, "could not give " + prefab))
                {
                    continue;
                }
                // Only when legend is true and the item resolves to a legend: it is woken and its
                // growth set to 1 before equipping, so the item is worn at full growth.
                if (legend && SupporterLegendaries.Of(item) != null)
                {
                    try
                    {
                        LegendWaking.Wake(p, item);
                        LegendGrowth.Set(item, 1f);
                    }
                    catch (Exception e)
                    {
                        c.Note("wake " + prefab + ": " + e.Message);
                    }
                }
                if (p.EquipItem(item))
                {
                    equipped++;
                }
            }
            c.Put("equipped", equipped);
            return equipped;
        }

        /// <summary>
        /// Looks at what the worn kit put on the body and returns the number of prefixed LOD
        /// groups. It records each part name with the prefix removed and the highest LOD count
        /// among them. Through `painted` it also returns how many active materials use a prefixed
        /// main texture. It also records the largest such texture width, the brightest emission
        /// channel, and which chest and leg textures the body material carries.
        /// </summary>
        private static int Inspect(TestPilot.Check c, Player p, out int painted)
        {
            int parts = 0;
            int lods = 0;
            List<string> names = new List<string>();
            // Passing false skips inactive objects, so only parts that are showing count.
            foreach (LODGroup g in p.GetComponentsInChildren<LODGroup>(false))
            {
                if (g.name.StartsWith(Stem, StringComparison.Ordinal))
                {
                    parts++;
                    lods = Mathf.Max(lods, g.lodCount);
                    names.Add(g.name.Replace(Stem, ""));
                }
            }
            c.Put("parts_on_body", parts);
            c.Put("parts", string.Join(" ", names.ToArray()));
            c.Put("lod_levels", lods);

            painted = 0;
            int biggest = 0;
            float hotEmission = 0f;
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(false))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null)
                    {
                        continue;
                    }
                    Texture main = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                    if (main != null && main.name.StartsWith(Stem, StringComparison.Ordinal))
                    {
                        painted++;
                        biggest = Mathf.Max(biggest, main.width);
                    }
                    if (m.HasProperty("_EmissionColor"))
                    {
                        Color e = m.GetColor("_EmissionColor");
                        // Keeps the largest single channel across all materials. For example,
                        // emissions (0.2,0.9,0.1) and (0.5,0.5,0.5) give 0.9.
                        hotEmission = Mathf.Max(hotEmission, Mathf.Max(e.r, Mathf.Max(e.g, e.b)));
                    }
                }
            }

            VisEquipment vis = p.GetComponent<VisEquipment>();
            // The body model's own material is checked apart from the kit renderers, because the
            // chest and leg paint is set on the body's `_ChestTex` and `_LegsTex` slots.
            Material body = vis != null && vis.m_bodyModel != null ? vis.m_bodyModel.sharedMaterial : null;
            string bodyTex = "";
            if (body != null)
            {
                foreach (string slot in new[] { "_ChestTex", "_LegsTex" })
                {
                    if (body.HasProperty(slot) && body.GetTexture(slot) != null)
                    {
                        bodyTex += slot + "=" + body.GetTexture(slot).name + " ";
                    }
                }
            }

            c.Put("painted_materials", painted);
            c.Put("largest_painted_texture", biggest);
            c.Put("hottest_emission", hotEmission.ToString("0.###", CultureInfo.InvariantCulture));
            c.Put("body_paint", bodyTex.Trim());
            return parts;
        }

        /// <summary>
        /// Writes one entry per material on the shoulder and helmet instances held by VisEquipment.
        /// Each entry gives the renderer, the material and shader names, and any of the listed
        /// colours, textures and floats the material has. Keys run `&lt;key&gt;_mat_0`,
        /// `&lt;key&gt;_mat_1` and so on, numbered across both fields together.
        /// </summary>
        private static void Dump(TestPilot.Check c, Player p, string key)
        {
            VisEquipment vis = p.GetComponent<VisEquipment>();
            if (vis == null)
            {
                return;
            }
            int n = 0;
            foreach (string field in new[] { "m_shoulderItemInstances", "m_helmetItemInstance" })
            {
                // Both fields are read by reflection through Traverse. The shoulder one holds a
                // list and the helmet one a single object, so both forms are handled below.
                object v = Traverse.Create(vis).Field(field).GetValue();
                List<GameObject> list = new List<GameObject>();
                GameObject single = v as GameObject;
                if (single != null)
                {
                    list.Add(single);
                }
                else if (v is List<GameObject> many)
                {
                    list.AddRange(many);
                }
                foreach (GameObject g in list)
                {
                    if (g == null)
                    {
                        continue;
                    }
                    foreach (Renderer r in g.GetComponentsInChildren<Renderer>(false))
                    {
                        foreach (Material m in r.sharedMaterials)
                        {
                            if (m == null)
                            {
                                continue;
                            }
                            string desc = r.name + " | " + m.name + " | " + m.shader.name;
                            foreach (string cp in new[] { "_Color", "_EmissionColor", "_MetalColor" })
                            {
                                if (m.HasProperty(cp))
                                {
                                    desc += " | " + cp + "=" + m.GetColor(cp).ToString("F2");
                                }
                            }
                            foreach (string tp in new[] { "_MainTex", "_EmissionMap", "_MetallicGlossMap", "_BumpMap" })
                            {
                                if (m.HasProperty(tp))
                                {
                                    desc += " | " + tp + "=" + (m.GetTexture(tp) != null ? m.GetTexture(tp).name : "none");
                                }
                            }
                            foreach (string fp in new[] { "_Metallic", "_MetalGloss", "_GlossMapScale", "_Glossiness" })
                            {
                                if (m.HasProperty(fp))
                                {
                                    desc += " | " + fp + "=" + m.GetFloat(fp).ToString("0.##", CultureInfo.InvariantCulture);
                                }
                            }
                            desc += " | emission " + m.IsKeywordEnabled("_EMISSION");
                            c.Put(key + "_mat_" + (n++), desc);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes the player forward at a run every frame until the time is up, the player is gone,
        /// or something clears _moving, then stops the movement. It is started as its own
        /// coroutine, so the caller keeps going while the player runs.
        /// </summary>
        private static IEnumerator Run(Player p, float seconds)
        {
            _moving = true;
            float end = Time.time + seconds;
            while (Time.time < end && _moving && p != null)
            {
                p.SetMoveDir(p.transform.forward);
                p.SetRun(true);
                yield return null;
            }
            // Movement is reset even when the loop ends early through _moving, so the player does
            // not keep running.
            if (p != null)
            {
                p.SetMoveDir(Vector3.zero);
                p.SetRun(false);
            }
            _moving = false;
        }

        /// <summary>
        /// Takes the shot series for one outfit around the player: three front-side angles, two
        /// back angles with the player turned around, and one back shot with the extra renderers
        /// hidden. It then takes two close-ups and two shots while running, and ends with the
        /// player facing the way it first did.
        /// </summary>
        private static IEnumerator Shots(TestPilot.Check c, Player p, string key)
        {
            Transform watch = p.transform;
            yield return PilotSoak.Vista(key + "_front", Vector3.zero, 0f, 2.7f, 0.2f, c, watch, 1f, File(key + "_front"));
            yield return PilotSoak.Vista(key + "_three", Vector3.zero, 40f, 2.7f, 0.25f, c, watch, 1f, File(key + "_three"));
            yield return PilotSoak.Vista(key + "_side", Vector3.zero, 90f, 2.7f, 0.2f, c, watch, 1f, File(key + "_side"));

            // The starting forward is stored before turning, so the later Face call can turn the
            // player back to this same direction.
            Vector3 facing = watch.forward;
            PilotDev5.Face(p, watch.position - facing * 5f);
            yield return new WaitForSeconds(0.4f);
            yield return PilotSoak.Vista(key + "_back", Vector3.zero, 180f, 2.7f, 0.25f, c, watch, 1f, File(key + "_back"));
            yield return PilotSoak.Vista(key + "_back_three", Vector3.zero, 215f, 2.7f, 0.25f, c, watch, 1f, File(key + "_back_three"));

            Dump(c, p, key);

            // The bare back shot turns off each active renderer whose name starts with "MP_" but
            // not "MP_LegendModel", leaving only the legend model pieces visible. The same list is
            // used right after to turn them back on.
            List<Renderer> off = new List<Renderer>();
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(false))
            {
                if (r.enabled && r.name.StartsWith("MP_", StringComparison.Ordinal) && !r.name.StartsWith("MP_LegendModel", StringComparison.Ordinal))
                {
                    r.enabled = false;
                    off.Add(r);
                }
            }
            c.Put(key + "_extra_renderers_off", off.Count);
            yield return PilotSoak.Vista(key + "_back_bare", Vector3.zero, 180f, 2.7f, 0.25f, c, watch, 1f, File(key + "_back_bare"));
            foreach (Renderer r in off)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }

            PilotDev5.Face(p, watch.position + facing * 5f);
            yield return new WaitForSeconds(0.4f);
            yield return PilotSoak.Vista(key + "_helm", Vector3.zero, 25f, 0.95f, 0.1f, c, watch, 1.68f, File(key + "_helm"));
            yield return PilotSoak.Vista(key + "_chest", Vector3.zero, 20f, 1.35f, 0.05f, c, watch, 1.3f, File(key + "_chest"));

            // Run(p, 3f) goes on alongside this coroutine. The 1.2 s wait lets the run get going
            // before the moving shots.
            TestPilot.Instance.StartCoroutine(Run(p, 3f));
            yield return new WaitForSeconds(1.2f);
            yield return PilotSoak.Vista(key + "_moving", Vector3.zero, 145f, 3f, 0.4f, c, watch, 1f, File(key + "_moving"));
            yield return PilotSoak.Vista(key + "_moving_side", Vector3.zero, 70f, 3f, 0.3f, c, watch, 1f, File(key + "_moving_side"));
            // Stops the run if it is still going after the two moving shots, then waits so the
            // player settles before the next check.
            _moving = false;
            yield return new WaitForSeconds(0.6f);
        }

        /// <summary>
        /// Dresses the player in one outfit in golden light, faces the sun, quiets the particles
        /// and takes the shot series under `key`. Only the legend outfit is inspected, and it needs
        /// at least 9 prefixed parts and 4 painted materials to pass. The vanilla outfit is only
        /// photographed.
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
                int painted;
                int parts = Inspect(c, p, out painted);
                c.Expect(parts >= 9, "fewer than 9 skjaldmey parts on the body");
                c.Expect(painted >= 4, "the vanilla bases are not wearing the skjaldmey paint");
            }
            yield return Shots(c, p, key);
        }

        /// <summary>
        /// Takes three shots of the legend kit on body model 0. Inspect's numbers are recorded with
        /// no expectations attached. The body is set back to model 1 at the end, whatever Stage
        /// recorded.
        /// </summary>
        private static IEnumerator Male(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            p.SetPlayerModel(0);
            yield return new WaitForSeconds(1f);
            Dress(c, p, Kit, true);
            yield return new WaitForSeconds(2.5f);
            FaceSun(p);
            Quiet(p);
            int painted;
            Inspect(c, p, out painted);

            Transform t = p.transform;
            yield return PilotSoak.Vista("male_front", Vector3.zero, 0f, 2.7f, 0.2f, c, t, 1f, File("male_front"));
            yield return PilotSoak.Vista("male_three", Vector3.zero, 40f, 2.7f, 0.25f, c, t, 1f, File("male_three"));
            yield return PilotSoak.Vista("male_back", Vector3.zero, 180f, 2.7f, 0.25f, c, t, 1f, File("male_back"));
            p.SetPlayerModel(1);
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Reads a float or int instance field, public or not, from a state object and returns it
        /// as a float. It returns NaN when the state is null, the field is missing or the value is
        /// some other type. NaN fails every `&lt;` and `&gt;` comparison, so a missing field cannot
        /// count as a change in Powers.
        /// </summary>
        private static float Field(object state, string name)
        {
            if (state == null)
            {
                return float.NaN;
            }
            FieldInfo f = state.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f == null)
            {
                return float.NaN;
            }
            object v = f.GetValue(state);
            if (v is float)
            {
                return (float)v;
            }
            if (v is int)
            {
                return (int)v;
            }
            return float.NaN;
        }

        /// <summary>
        /// Looks up one of the legend's class states by key. It returns null for a null legend or a
        /// key it does not have, and Field then turns that null into NaN.
        /// </summary>
        private static object State(Legend legend, string key)
        {
            object state;
            return legend != null && legend.Classes.TryGetValue(key, out state) ? state : null;
        }

        /// <summary>
        /// Counts collected by Track while the attacks run. Seen holds projectile instance ids
        /// already counted, so each projectile is counted once however many frames it lives.
        /// </summary>
        private sealed class Watch
        {
            internal int Feathers;
            internal int Embers;
            internal int Landed;
            internal bool EmberFired;
            internal float LastLanded;
            internal readonly HashSet<int> Seen = new HashSet<int>();
        }

        /// <summary>
        /// Each frame for the given seconds, counts new projectiles within 40 units whose
        /// lowercased name contains "feather" or "fireball". It also follows the ember state's
        /// `_landed` value. A drop in that value marks the ember as fired, for example 3 then 0.
        /// Landed keeps the highest value seen.
        /// </summary>
        private static IEnumerator Track(Watch w, Player p, object ember, float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                Projectile[] ps = UnityEngine.Object.FindObjectsOfType<Projectile>();
                foreach (Projectile pr in ps)
                {
                    if (pr == null || !w.Seen.Add(pr.GetInstanceID()))
                    {
                        continue;
                    }
                    if (Vector3.Distance(pr.transform.position, p.transform.position) > 40f)
                    {
                        continue;
                    }
                    string n = pr.name.ToLowerInvariant();
                    if (n.Contains("feather"))
                    {
                        w.Feathers++;
                    }
                    else if (n.Contains("fireball"))
                    {
                        w.Embers++;
                    }
                }
                float lv = Field(ember, "_landed");
                if (!float.IsNaN(lv))
                {
                    // When Powers seeds LastLanded with NaN (no ember state), this comparison is
                    // false. A first real reading then sets a baseline rather than marking a fire.
                    if (lv < w.LastLanded)
                    {
                        w.EmberFired = true;
                    }
                    w.LastLanded = lv;
                    w.Landed = Mathf.Max(w.Landed, (int)lv);
                }
                yield return null;
            }
        }

        /// <summary>
        /// Spawns a Greydwarf_Elite at the given offsets and raises its health to a million, so the
        /// attacks in Powers do not kill the main dummy before the later steps.
        /// </summary>
        private static Character Dummy(float ahead, float side = 0f)
        {
            Character d = PilotDev5.Foe("Greydwarf_Elite", ahead, side);
            if (d != null)
            {
                d.SetMaxHealth(1e6f);
                d.SetHealth(1e6f);
            }
            return d;
        }

        /// <summary>
        /// Dresses the legend kit, gives the player the legend sword at full growth and takes three
        /// held-sword shots. It then sets off each power in turn and checks that it fired. Six
        /// primary swings should give hawk feathers and the ember, a secondary attack should reset
        /// the thrust ready time, a kill on a decoy should reset starfall, and holding the turn key
        /// with a full bar should spend the hoard. The held sword's LOD count is recorded too.
        /// </summary>
        private static IEnumerator Powers(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            p.UnequipAllItems();
            PilotKit.ClearBag();
            Dress(c, p, Kit, true);
            PilotDev5.ClearAround(p.transform.position, 30f, p);

            ItemDrop.ItemData sword = PilotKit.Give(Sword, 1, 1);
            if (!c.Expect(sword != null, "could not give " + Sword))
            {
                // Without the sword none of the later power checks can run, so the check ends
                // here.
                yield break;
            }
            LegendWaking.Wake(p, sword);
            LegendGrowth.Set(sword, 1f);
            p.EquipItem(sword);
            Legend legend = SupporterLegendaries.Of(sword);
            if (!c.Expect(legend != null, "MP_Legend_Slot08 is not a legend"))
            {
                yield break;
            }
            c.Put("legend", legend.Id);
            c.Put("classes", string.Join(" ", new List<string>(legend.Classes.Keys).ToArray()));
            c.Put("casts", legend.Casts.Count);

            yield return new WaitForSeconds(2f);
            FaceSun(p);
            Quiet(p);
            yield return new WaitForSeconds(0.5f);

            int held = 0;
            VisEquipment vis = p.GetComponent<VisEquipment>();
            // The held sword instance is read from VisEquipment's private field, and its highest
            // LOD count, inactive children included, is recorded.
            GameObject prefab = vis != null ? Traverse.Create(vis).Field("m_rightItemInstance").GetValue<GameObject>() : null;
            if (prefab != null)
            {
                foreach (LODGroup g in prefab.GetComponentsInChildren<LODGroup>(true))
                {
                    held = Mathf.Max(held, g.lodCount);
                }
                c.Put("held", prefab.name);
            }
            c.Put("held_lod_levels", held);

            Transform watch = p.transform;
            yield return PilotSoak.Vista("sword_front_three", Vector3.zero, 35f, 2.4f, 0.2f, c, watch, 1.1f, File("sword_front_three"));
            yield return PilotSoak.Vista("sword_right_three", Vector3.zero, 70f, 2f, 0.15f, c, watch, 1.1f, File("sword_right_three"));
            yield return PilotSoak.Vista("sword_front_three_right", Vector3.zero, 325f, 2.2f, 0.2f, c, watch, 1.1f, File("sword_front_three_right"));

            object thrust = State(legend, "bare_the_blade");
            object ember = State(legend, "hearth_ember");
            object starfall = State(legend, "starfall");
            object hoard = State(legend, "kraki_hoard");
            c.Put("has_thrust", thrust != null);
            c.Put("has_ember", ember != null);
            c.Put("has_starfall", starfall != null);
            c.Put("has_hoard", hoard != null);

            // The dummy stands straight ahead and takes the swings. The decoy stands off to the
            // side so it can be killed alone for the starfall check.
            Character dummy = Dummy(3.2f, 0f);
            Character decoy = Dummy(5f, 2.5f);
            yield return new WaitForSeconds(0.8f);

            Watch w = new Watch();
            // Seeding with the current `_landed` means only a drop after this point counts as the
            // ember firing.
            w.LastLanded = Field(ember, "_landed");
            // Tracking runs for 14 s as a separate coroutine, alongside the attacks below.
            TestPilot.Instance.StartCoroutine(Track(w, p, ember, 14f));

            for (int i = 0; i < 6 && dummy != null; i++)
            {
                // Stamina is topped up before each swing so no attack fails for lack of it.
                p.AddStamina(999f);
                p.SetLookDir((dummy.GetCenterPoint() - p.GetCenterPoint()).normalized);
                p.StartAttack(dummy, false);
                // The second swing waits only 0.35 s so the cast_swing shot comes soon after that
                // swing.
                yield return new WaitForSeconds(i == 1 ? 0.35f : 0.85f);
                if (i == 1)
                {
                    yield return PilotSoak.Vista("cast_swing", Vector3.zero, 50f, 6f, 1.6f, c, watch, 1.1f, File("cast_swing"));
                }
            }
            yield return new WaitForSeconds(1f);

            // Ready times are read before and after each trigger. A larger value afterwards is
            // taken as the power having fired.
            float thrustBefore = Field(thrust, "_readyAt");
            if (dummy != null)
            {
                p.AddStamina(999f);
                p.SetLookDir((dummy.GetCenterPoint() - p.GetCenterPoint()).normalized);
                p.StartAttack(dummy, true);
                yield return new WaitForSeconds(0.55f);
                yield return PilotSoak.Vista("cast_secondary", Vector3.zero, 55f, 6f, 1.6f, c, watch, 1.1f, File("cast_secondary"));
                yield return new WaitForSeconds(1.5f);
            }
            float thrustAfter = Field(thrust, "_readyAt");
            float starBefore = Field(starfall, "_readyAt");

            if (decoy != null)
            {
                PilotDev5.Kill(decoy, p);
                yield return new WaitForSeconds(0.5f);
                yield return PilotSoak.Vista("cast_kill", Vector3.zero, 55f, 9f, 3f, c, watch, 1.1f, File("cast_kill"));
                yield return new WaitForSeconds(1.5f);
            }
            float starAfter = Field(starfall, "_readyAt");
            float hoardBefore = Field(hoard, "_readyAt");

            // Fills the legend's charge bar, stamina and eitr before the hold. The bar value is
            // recorded and LoosedCount kept as a second sign of the special firing.
            LegendCharge.Fill(p, legend, 999);
            p.AddStamina(999f);
            p.AddEitr(999f);
            c.Put("bar", LegendCharge.FillHeld());
            int loosedBefore = LegendHold.LoosedCount;
            yield return new WaitForSeconds(0.3f);

            if (dummy != null)
            {
                p.SetLookDir((dummy.GetCenterPoint() - p.GetCenterPoint()).normalized);
            }
            // Sets TestHeld to the turn key's main key, or Mouse2 when no turn key is set, for 1.8
            // s, then back to None.
            Shortcuts.TestHeld = LegendForms.TurnKey != null ? LegendForms.TurnKey.Value.MainKey : KeyCode.Mouse2;
            yield return new WaitForSeconds(1.8f);
            Shortcuts.TestHeld = KeyCode.None;
            yield return new WaitForSeconds(0.5f);
            yield return PilotSoak.Vista("cast_special", Vector3.zero, 55f, 9f, 3f, c, watch, 1.1f, File("cast_special"));
            yield return new WaitForSeconds(1.5f);
            yield return PilotSoak.Vista("cast_special_late", Vector3.zero, 120f, 9f, 3f, c, watch, 1.1f, File("cast_special_late"));

            float hoardAfter = Field(hoard, "_readyAt");
            c.Put("special_loosed", LegendHold.LoosedCount - loosedBefore);
            yield return new WaitForSeconds(1f);

            c.Put("hawk_feathers_seen", w.Feathers);
            c.Put("ember_projectiles_seen", w.Embers);
            c.Put("ember_landed_most", w.Landed);
            c.Put("thrust_ready", thrustBefore.ToString("0.##", CultureInfo.InvariantCulture) + " to " + thrustAfter.ToString("0.##", CultureInfo.InvariantCulture));
            c.Put("starfall_ready", starBefore.ToString("0.##", CultureInfo.InvariantCulture) + " to " + starAfter.ToString("0.##", CultureInfo.InvariantCulture));
            c.Put("hoard_ready", hoardBefore.ToString("0.##", CultureInfo.InvariantCulture) + " to " + hoardAfter.ToString("0.##", CultureInfo.InvariantCulture));

            bool strike = w.Feathers > 0;
            bool launched = w.EmberFired || w.Embers > 0;
            // Sweep also counts when no ready time existed before but one does after, for example
            // NaN before and 12.5 after.
            bool sweep = thrustAfter > thrustBefore || (float.IsNaN(thrustBefore) && !float.IsNaN(thrustAfter));
            bool meteor = starAfter > starBefore;
            // The hoard counts as spent if its ready time grew or LoosedCount went up since the
            // hold began.
            bool hoardSpent = hoardAfter > hoardBefore || LegendHold.LoosedCount > loosedBefore;
            c.Put("fired_hawk_strike", strike);
            c.Put("fired_aringlod", launched);
            c.Put("fired_valkyrjulag", sweep);
            c.Put("fired_hringfall", meteor);
            c.Put("fired_hringasad", hoardSpent);
            c.Expect(strike, "Hawk Strike loosed no feather on a swing");
            c.Expect(launched, "Aringlod loosed no ember after the landed blows");
            c.Expect(sweep, "Valkyrjulag did not fire on the secondary");
            c.Expect(meteor, "Hringfall did not fire on the kill");
            c.Expect(hoardSpent, "Hringasad did not fire on the full bar");

            // Spends the charge and removes both foes before clearing the gear, so the next check
            // starts without a charged bar or leftover enemies.
            LegendCharge.Spend();
            PilotKit.Remove(dummy != null ? dummy.gameObject : null);
            PilotKit.Remove(decoy != null ? decoy.gameObject : null);
            p.UnequipAllItems();
            PilotKit.ClearBag();
        }

        /// <summary>
        /// Undoes Stage: gear off, the original body back if Stage recorded one, grass shown again
        /// and god mode off. The shot folder is recorded so the run's output can be found.
        /// </summary>
        private static IEnumerator Restore(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            p.UnequipAllItems();
            PilotKit.ClearBag();
            if (_bodyWas >= 0)
            {
                p.SetPlayerModel(_bodyWas);
            }
            Grassless(false);
            p.SetGodMode(false);
            c.Put("shots", Dir());
            yield return null;
        }
    }
}
