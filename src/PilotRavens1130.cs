using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // v1.13.0 proves the regrounded Odin set in one real run: the raven daggers in both hands and lying
    // on the ground, their feathers on the swing, a murder of crows from a marked foe, Hugin and Munin
    // hunting on a full bar, the Alfodr kit and the ravens its helm sends out, Gungnir's Huginn's
    // Thought, Megin's Huginn's eye, the Red One's ravens, Hugin at the spawn stones on a fresh start,
    // and Hugin and Munin bringing rumours.
    internal static class PilotRavens1130
    {
        private const string S = "ravens1130";

        private const string Daggers = "MP_Legend_OdinsRavens";
        private const string Helm = "MP_Legend_OdinsAlfodrHelm";
        private const string Spear = "MP_Legend_OdinsGungnir";
        private const string RumourKey = "mp_ravens1130_rumour";
        private const string MuninKey = "mp_ravens1130_munin";

        // The rank Huginn's eye is bought on.
        private const int HuginnRank = 4;

        // The four pieces of the Alfodr kit.
        private static readonly string[] AlfodrKit = new[] { "MP_Legend_OdinsAlfodrHelm", "MP_Legend_OdinsAlfodrChest", "MP_Legend_OdinsAlfodrLegs", "MP_Legend_OdinsAlfodrCape" };

        // None, early, mid, late, near the top, then the top stage.
        private static readonly float[] Shares = { 0f, 0.12f, 0.30f, 0.55f, 0.8f, 1f };

        private static Assembly _lodge;
        private static readonly MethodInfo SpawnedCall = AccessTools.Method(typeof(Raven), "IsSpawned");
        private static readonly FieldInfo TempTexts = AccessTools.Field(typeof(Raven), "m_tempTexts");
        /// <summary>
        /// May be null, and every use checks it first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> Seen = SafeAccess.FieldRef<Player, HashSet<string>>("m_shownTutorials");

        internal static void Register()
        {
            // Registration under "ravens1130" replaces any suite already stored under that key.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            PilotDev5.Day();
            // The previous value is kept so it can be restored at the end of the suite.
            object dormant = PilotKit.CfgGet("6 - World", "Legendaries start dormant");
            PilotKit.Cfg("6 - World", "Legendaries start dormant", true);
            yield return t.Run(S, "what this run loads", c => Loads(c));
            // Captured before the teleport, so the pilot can be returned here afterwards.
            Vector3 home = PilotKit.Me != null ? PilotKit.Me.transform.position : Vector3.zero;
            yield return t.Run(S, "a fresh start meets Hugin at the spawn stones", c => FreshStart(c), 180f);
            // FreshStart teleports the pilot to the spawn stones, into whatever a baked world holds there.
            // Put them back before the weapons are measured.
            yield return t.Run(S, "back from the spawn stones", c => PilotDev5.TeleportNear(home, c), 60f);
            for (int i = 0; i < Shares.Length; i++)
            {
                // The loop variable is copied because the lambda runs later, inside `t.Run`. Each
                // check then holds its own stage number.
                int stage = i;
                yield return t.Run(S, $"Hugin and Munin in both hands at stage {stage}", c => Held(c, stage), 120f);
            }
            yield return t.Run(S, "Hugin and Munin lying on the ground", c => Ground(c), 60f);
            yield return t.Run(S, "a marked foe bursts into a murder of crows", c => Murder(c), 90f);
            yield return t.Run(S, "Hugin and Munin hunt on a full bar", c => Flight(c), 90f);
            yield return t.Run(S, "the Alfodr kit wears its ravens on the helm and shoulders", c => AlfodrWorn(c), 120f);
            yield return t.Run(S, "the Alfodr helm sends Huginn and Muninn out", c => Alfodr(c), 120f);
            yield return t.Run(S, "Gungnir's Huginn's Thought", c => Gungnir(c), 90f);
            yield return t.Run(S, "Megin's Huginn's eye", c => Megin(c), 180f);
            yield return t.Run(S, "a rumour brings Hugin and Munin answers too", c => Rumour(c), 150f);
            yield return t.Run(S, "two ravens circle the Red One", c => RedOneRavens(c), 120f);
            if (PilotKit.Me != null) PilotKit.Me.SetGodMode(false);
            PilotKit.ClearBag();
            // A setting that read as null goes back as true.
            PilotKit.Cfg("6 - World", "Legendaries start dormant", dormant ?? true);
        }

        // What this run loads, and whether the three Odin pieces still wait in their bundles.
        private static void Loads(TestPilot.Check c)
        {
            c.Put("load_only_what_you_use", HookGate.On);
            c.Put("legends_later", HookGate.LegendsLater);
            c.Put("legend_art_at_once", LegendArt.AtOnce);
            c.Put("waiting", LegendArt.Count);
            foreach (string p in new[] { Daggers, Helm, Spear })
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(p) : null;
                c.Expect(prefab != null, p + " is not in the game");
                c.Put("waits_" + p, prefab != null && LegendArt.Waits(prefab));
            }
            c.Put("tutorials_on", Raven.m_tutorialsEnabled);
            c.Put("red_hugin", RedHugin.On);
            c.Put("rumours", LegendRumours.On);
            c.Put("game", Version.GetVersionString(false));
        }

        // MARK: shown, not built, and told apart from what was drawn before

        // Why a renderer that is being drawn would draw nothing. Empty means it shows.
        internal static string Shows(Renderer r)
        {
            if (r == null) return "gone";
            // Every answer names the object, so a run report says which one it was.
            string part = Root(r) + "/" + r.name;
            if (!r.gameObject.activeInHierarchy) return part + " is switched off";
            if (!r.enabled) return part + " has its renderer off";
            if (r.forceRenderingOff) return part + " is forced off";
            // Particles, lines and trails carry no mesh or main texture, so those checks are
            // skipped for them.
            bool particles = r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer;
            if (r is SkinnedMeshRenderer skin)
            {
                if (skin.sharedMesh == null || skin.sharedMesh.vertexCount == 0) return part + " has no mesh";
                // A skinned mesh with no bones has nothing to deform it.
                if (skin.bones == null || skin.bones.Length == 0) return part + " is not bound to any bones";
            }
            else if (!particles)
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || mf.sharedMesh.vertexCount == 0) return part + " has no mesh";
            }
            Material[] mats = r.sharedMaterials;
            if (mats == null || mats.Length == 0) return part + " has no material";
            foreach (Material m in mats)
            {
                if (m == null) return part + " has an empty material";
                // A shader the graphics card cannot run is treated the same as Unity's error
                // shader.
                if (m.shader == null || !m.shader.isSupported || m.shader.name == "Hidden/InternalErrorShader")
                    return part + " draws with a broken shader";
                if (!particles)
                {
                    Texture tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                    Color col = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
                    // An untextured material whose brightest channel is under 0.05 draws as near
                    // black.
                    if (tex == null && col.maxColorComponent < 0.05f) return part + " draws black";
                }
            }
            if (r is ParticleSystemRenderer)
            {
                ParticleSystem ps = r.GetComponent<ParticleSystem>();
                // A particle system counts as empty only when it has no particles and is not
                // playing. A playing system that has not emitted yet still passes.
                if (ps != null && ps.particleCount == 0 && !ps.isPlaying) return part + " has no particles";
            }
            return "";
        }

        private static string Root(Renderer r)
        {
            Transform t = r.transform;
            while (t.parent != null) t = t.parent;
            return t.name;
        }

        // Everything an object actually is, so a run report says what was drawn and not just that it was.
        private static string Describe(Renderer r)
        {
            if (r == null) return "none";
            SkinnedMeshRenderer skin = r as SkinnedMeshRenderer;
            // For a renderer with neither a skinned nor a filtered mesh, the mesh shows as "-".
            Mesh mesh = skin != null ? skin.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            Material mat = r.sharedMaterial;
            Texture tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
            return r.GetType().Name + " " + r.name
                + " on=" + r.enabled + "/" + r.gameObject.activeInHierarchy
                + " mesh=" + (mesh != null ? mesh.name + " v" + mesh.vertexCount : "-")
                + " mat=" + (mat != null ? mat.name : "-")
                + " shader=" + (mat != null && mat.shader != null ? mat.shader.name : "-")
                + " main=" + (tex != null ? tex.name + "@" + tex.width : "-")
                + " size=" + r.bounds.size.magnitude.ToString("0.00", CultureInfo.InvariantCulture);
        }

        // MARK: watching the world grow

        // Renderers are never destroyed quickly, so a count measures nothing; the set is remembered.
        private static HashSet<int> Snap()
        {
            var have = new HashSet<int>();
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r != null) have.Add(r.GetInstanceID());
            }
            return have;
        }

        // Whatever is on the scene now that the set had not got. Either where it spawned or where it
        // ended up has to be near, so the pre-loaded crows that circle somewhere else entirely cannot be
        // mistaken for this one.
        private static List<Renderer> Fresh(HashSet<int> had, Vector3 near, float radius, Func<string, bool> named)
        {
            var found = new List<Renderer>();
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r == null || had.Contains(r.GetInstanceID())) continue;
                // The nearer of the bounds centre and the pivot is used. A renderer whose pivot
                // stayed at the spawn point while its mesh moved away still counts, and so does
                // the reverse case.
                float at = Mathf.Min(Vector3.Distance(r.bounds.center, near),
                                     Vector3.Distance(r.transform.position, near));
                // A radius of zero or less turns the distance filter off.
                if (radius > 0f && at > radius) continue;
                // Either the root or the renderer's own name may match, so a child named
                // differently from its spawned root is still caught.
                if (named != null && !named(Root(r)) && !named(r.name)) continue;
                found.Add(r);
            }
            return found;
        }

        private static string Names(List<Renderer> found)
        {
            var count = new Dictionary<string, int>();
            foreach (Renderer r in found)
            {
                if (r == null) continue;
                string why = Shows(r);
                // A name is not enough: a report has to say what was drawn and whether it shows.
                string item = Root(r) + "/" + r.name + " (" + r.GetType().Name + (why.Length == 0 ? ", shows" : ", " + why.Substring(why.LastIndexOf(' ') + 1)) + ")";
                count.TryGetValue(item, out int n);
                count[item] = n + 1;
            }
            // Identical entries are folded into one with a count, e.g. three matching feathers
            // give "... x3". The whole text is cut to 1500 characters.
            return TestPilot.Short(string.Join("; ", count.Select(kv => kv.Key + (kv.Value > 1 ? " x" + kv.Value : ""))), 1500);
        }

        // How many of what was watched is drawn at all.
        private static int Showing(List<Renderer> found)
        {
            return found.Count(r => Shows(r).Length == 0);
        }

        // Anything appearing on the scene, with how long it takes to be drawn; stops once done or time runs out.
        private static IEnumerator Watch(List<Renderer> into, HashSet<int> had, Func<Vector3> near, float radius, Func<string, bool> named, float most)
        {
            float waited = 0f;
            while (waited < most)
            {
                foreach (Renderer r in Fresh(had, near(), radius, named))
                {
                    if (!into.Contains(r)) into.Add(r);
                }
                // A find in the very first frame does not end the wait at once. The watch keeps
                // gathering for at least 0.15 s, so pieces that spawn a frame or two later are
                // counted with it.
                if (Showing(into) > 0 && waited > 0.15f) yield break;
                yield return null;
                waited += Time.deltaTime;
            }
        }

        // The yaw the sunlight travels along, so every shot is lit the same way.
        private static float SunYaw()
        {
            return Quaternion.LookRotation(PilotKitMeter.SunWay()).eulerAngles.y;
        }

        private static IEnumerator Look(string name, Vector3 focus, float far, TestPilot.Check c, Transform subject = null)
        {
            PilotWeaponShot.Sharp(true);
            // The camera sits 35° off the sunlight, at height `far` × 0.3, e.g. 0.9 m for a 3 m
            // shot.
            yield return PilotSoak.Vista(name, focus, SunYaw() + 35f, far, far * 0.3f, c, lift: 1.25f, subject: subject);
            PilotWeaponShot.Sharp(false);
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            p.SetHealth(p.GetMaxHealth());
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 40f, p);
            PilotDev5.ClearSky();
            // The view is turned 35° off the sunlight, so shots are lit from the side.
            PilotKit.Aim(Quaternion.Euler(0f, -35f, 0f) * PilotKitMeter.SunWay());
            yield return new WaitForSeconds(0.3f);
        }

        // Gives a weapon, grows it to `share` of the way up when asked, and records the level it woke at.
        private static ItemDrop.ItemData Wake(TestPilot.Check c, string prefab, float share)
        {
            ItemDrop.ItemData it = PilotKit.Give(prefab, 1, 1);
            if (it == null) return null;
            // A share of zero leaves the item as given, with no growth applied.
            if (share > 0f) c.Put("grown_" + prefab, TestPilot.Short(LegendGrowth.Set(it, share), 200));
            c.Put("level_" + prefab, LegendWaking.Level(it));
            return it;
        }

        private static Renderer Part(Player p, string part)
        {
            // The raven is not always skinned, so the hand is looked for along both kinds of renderer
            // rather than SkinnedMeshRenderer only.
            foreach (SkinnedMeshRenderer s in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (s != null && s.name == part) return s;
            }
            foreach (MeshRenderer m in p.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (m != null && m.name == part) return m;
            }
            return null;
        }

        private static IEnumerator Held(TestPilot.Check c, int stage)
        {
            yield return Ready(c);
            Player p = PilotKit.Me;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Daggers);
            c.Put("waited_before", prefab != null && LegendArt.Waits(prefab));
            ItemDrop.ItemData it = Wake(c, Daggers, Shares[stage]);
            if (!c.Expect(it != null, "could not give " + Daggers)) yield break;
            p.EquipItem(it);
            yield return new WaitForSeconds(1.2f);
            // Worn, it should have taken its bundle from where it lay.
            c.Put("waits_after", prefab != null && LegendArt.Waits(prefab));
            c.Expect(prefab != null && !LegendArt.Waits(prefab), "MP_Legend_OdinsRavens still waits in its bundle while it is held");
            var broken = new List<string>();
            foreach (string whichHand in new[] { "Hugin", "Munin" })
            {
                Renderer part = Part(p, whichHand);
                c.Put(whichHand.ToLowerInvariant(), Describe(part));
                string why = part == null ? "no " + whichHand + " in the hands" : Shows(part);
                // A hand mesh drawn far from the body is not in the hand, however well it draws.
                if (why.Length == 0 && Vector3.Distance(part.bounds.center, p.GetCenterPoint()) > 2.5f)
                    why = whichHand + " is drawn " + Vector3.Distance(part.bounds.center, p.GetCenterPoint()).ToString("0.0", CultureInfo.InvariantCulture)
                        + " m from the body";
                if (why.Length > 0) broken.Add(why);
            }
            c.Expect(broken.Count == 0, string.Join("; ", broken));
            yield return PilotWeaponShot.SunHeld("ravens1130_held_s" + stage, p, c);
            VisEquipment vis = p.GetVisEquipment();
            // Only the first and the top stage get the close shot of both hands.
            if (stage == 0 || stage == Shares.Length - 1)
            {
                // Two hands at once, which is the designed shape: one raven in each.
                Transform left = vis != null ? vis.m_leftHand : null;
                Transform right = vis != null ? vis.m_rightHand : null;
                if (vis != null && left != null && right != null)
                {
                    Vector3 mid = Vector3.Lerp(left.position, right.position, 0.5f);
                    PilotWeaponShot.Sharp(true);
                    yield return PilotSoak.Vista("ravens1130_hands_s" + stage, mid, p.transform.eulerAngles.y + 35f,
                        1.35f, 0.25f, c, lift: 1.25f, subject: p.transform);
                    PilotWeaponShot.Sharp(false);
                }
            }
            // The feathers only fly once there is something to fly at.
            if (stage >= 1)
            {
                // A greyling 12 m away gives the swing a target.
                Character foe = PilotDev5.Foe("Greyling", 12f);
                yield return new WaitForSeconds(0.4f);
                // Faced square on, so the swing goes at the foe.
                if (foe != null)
                {
                    PilotDev5.Face(p, foe.transform.position);
                    PilotKit.Aim(foe.transform.position - p.transform.position);
                }
                HashSet<int> had = Snap();
                List<Renderer> feathers = new List<Renderer>();
                c.Put("swung", p.StartAttack(null, false));
                // Feathers are matched by their exact-case name, within 45 m of the player, for up
                // to 2.5 s.
                yield return Watch(feathers, had, () => p.transform.position, 45f,
                    n => n.IndexOf("Feather", StringComparison.Ordinal) >= 0, 2.5f);
                // Only feathers count: knives that happen to be on the scene are not what this swing threw.
                c.Put("feathers", Names(feathers));
                c.Expect(Showing(feathers) > 0, "no raven feather flew from the swing at stage " + stage);
                Renderer one = feathers.FirstOrDefault(r => r != null && Shows(r).Length == 0);
                // Only the top stage gets the close shot of a feather.
                if (stage == Shares.Length - 1 && one != null)
                {
                    yield return Look("ravens1130_feather", one.bounds.center, 3f, c, one.transform);
                }
                yield return new WaitForSeconds(1.2f);
                if (foe != null) PilotKit.Remove(foe.gameObject);
            }
            p.UnequipItem(it);
            PilotKit.ClearBag();
        }

        private static IEnumerator Ground(TestPilot.Check c)
        {
            yield return Ready(c);
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Daggers);
            // The legend is read from the prefab's shared data, so no item has to be given for
            // this check.
            Legend legend = SupporterLegendaries.Of(prefab.GetComponent<ItemDrop>().m_itemData.m_shared);
            GameObject made = UnityEngine.Object.Instantiate(prefab, PilotKit.Ahead(2.5f) + Vector3.up * 0.4f, Quaternion.identity);
            yield return new WaitForSeconds(1.5f);
            List<Renderer> shown = made != null
                ? made.GetComponentsInChildren<Renderer>(false).Where(r => !(r is ParticleSystemRenderer)).ToList()
                : new List<Renderer>();
            c.Put("drawn", Names(shown));
            c.Put("model", legend != null ? legend.Model : "-");
            // The daggers on the ground have to draw, and wear their own model.
            c.Expect(made != null && Showing(shown) > 0, "the daggers on the ground draw nothing");
            bool rightModel = made != null && legend != null
                && made.GetComponentsInChildren<Transform>(true).Any(x => x.name == legend.Model);
            c.Expect(rightModel, "the daggers on the ground do not wear " + (legend != null ? legend.Model : "their own model"));
            if (made != null)
            {
                yield return Look("ravens1130_ground", made.transform.position + Vector3.up * 0.2f, 1.6f, c, made.transform);
                PilotKit.Remove(made);
            }
        }

        // A foe marked by the daggers at their top stage bursts into a murder of crows when it dies.
        private static IEnumerator Murder(TestPilot.Check c)
        {
            yield return Ready(c);
            Player p = PilotKit.Me;
            ItemDrop.ItemData it = Wake(c, Daggers, 1f);
            if (!c.Expect(it != null, "could not give " + Daggers)) yield break;
            p.EquipItem(it);
            yield return new WaitForSeconds(1f);
            Legend legend = SupporterLegendaries.Of(it);
            BloodMarks marks = LegendLibrary.StateOf<BloodMarks>(legend, "blood_marks");
            MurderOfCrows murder = LegendLibrary.StateOf<MurderOfCrows>(legend, "murder_of_crows");
            c.Expect(marks != null && murder != null, "the daggers have no blood marks or murder of crows at their top stage");
            Character foe = PilotDev5.Foe("Greyling", 5f);
            yield return new WaitForSeconds(0.5f);
            if (!c.Expect(foe != null && marks != null, "no foe to mark")) yield break;
            PilotDev5.Face(p, foe.transform.position);
            marks.Lay(p, it, foe, 1);   // one hit is the most a blow lays, so one mark
            c.Put("marks", marks.Count(foe));
            Vector3 at = foe.GetCenterPoint();
            HashSet<int> had = Snap();
            // Killed the way a blow kills, so the on-death handlers are the ones that fire.
            PilotDev5.Kill(foe, p);
            List<Renderer> crows = new List<Renderer>();
            // Crows are matched within 8 m of where the foe's centre was at death, for up to 3 s.
            yield return Watch(crows, had, () => at, 8f,
                n => n.IndexOf("crow", StringComparison.OrdinalIgnoreCase) >= 0, 3f);
            c.Put("crows", Names(crows));
            c.Expect(Showing(crows) > 0, "no murder of crows burst from the marked foe");
            Renderer one = crows.FirstOrDefault(r => r != null && Shows(r).Length == 0);
            if (one != null) yield return Look("ravens1130_murder", at, 4f, c);
            yield return new WaitForSeconds(1f);
            p.UnequipItem(it);
            PilotKit.ClearBag();
        }

        // The daggers worn on a full bar: the bar spends and Hugin and Munin take wing.
        private static IEnumerator Flight(TestPilot.Check c)
        {
            yield return Ready(c);
            Player p = PilotKit.Me;
            ItemDrop.ItemData it = Wake(c, Daggers, 1f);
            if (!c.Expect(it != null, "could not give " + Daggers)) yield break;
            p.EquipItem(it);
            yield return new WaitForSeconds(1f);
            Legend legend = SupporterLegendaries.Of(it);
            RavensFlight flight = LegendLibrary.StateOf<RavensFlight>(legend, "ravens_flight");
            RavenFeathers feathers = LegendLibrary.StateOf<RavenFeathers>(legend, "raven_feathers");
            if (!c.Expect(flight != null && feathers != null, "the daggers have no ravens flight at their top stage")) yield break;
            Character foe = PilotDev5.Foe("Greyling", 9f, 3f);
            yield return new WaitForSeconds(0.5f);
            HashSet<int> had = Snap();
            Traverse held = Traverse.Create(flight);
            // Filled and ticked by hand, with the engagement made old and the last swing recent, until
            // the flight begins or four seconds are up.
            int tries = 0;
            // The loop runs at most 40 times, at 0.1 s steps over 4 s, and stops early once the
            // flight is up.
            for (float waited = 0f; waited < 4f && !RavensFlight.Flying; waited += 0.1f)
            {
                // The bar is refilled before every try, in case a failed tick spent it.
                LegendCharge.Fill(p, legend, 999);
                c.Put("bar_ready", LegendCharge.Ready);
                c.Put("busy", LegendKit.Busy(p));
                if (LegendCharge.Ready && !LegendKit.Busy(p))
                {
                    tries++;
                    // `_held` is set to 0.2 s past `Hold`. This makes the engagement count as old
                    // enough on the very next tick.
                    held.Field("_held").SetValue(flight.Hold + 0.2f);    // the engagement has to be old
                    // Marks the last swing as happening this frame.
                    held.Field("_seen").SetValue(Time.time);             // and the last swing recent
                    flight.Tick(p, it, feathers, LegendLibrary.StateOf<KnifeFlurry>(legend, "knife_flurry"),
                        LegendLibrary.StateOf<BloodMarks>(legend, "blood_marks"));
                }
                if (RavensFlight.Flying) break;
                yield return new WaitForSeconds(0.1f);
            }
            c.Put("tries", tries);
            c.Put("flying", RavensFlight.Flying);
            c.Expect(RavensFlight.Flying, "Hugin and Munin did not take wing on a full bar");
            // Crows, feathers and knives all count as something that flew.
            Func<string, bool> flew = n => n.IndexOf("crow", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Feather", StringComparison.Ordinal) >= 0
                || n.IndexOf("RavenKnife", StringComparison.Ordinal) >= 0;
            List<Renderer> birds = new List<Renderer>();
            yield return Watch(birds, had, () => p.transform.position, 30f, flew, 3f);
            yield return new WaitForSeconds(0.6f);
            // Swept once more for whatever took wing late.
            foreach (Renderer r in Fresh(had, p.transform.position, 30f, flew))
            {
                if (!birds.Contains(r)) birds.Add(r);
            }
            c.Put("birds", Names(birds));
            c.Expect(Showing(birds) > 0, "nothing flew while Hugin and Munin hunted");
            // Their visual has to fly as ravens. Read while they are still hunting.
            yield return Ravens(c, "flight", p.transform.position + Vector3.up * 3f, 8f, 2,
                "Hugin and Munin are not drawn as ravens while they hunt");
            yield return Look("ravens1130_flight", p.GetCenterPoint() + Vector3.up * 2.5f, 6f, c);
            // Waited out while they still fly, up to eight seconds.
            float sky = 0f;
            // The wait is capped at 8 s, in 0.5 s steps.
            while (sky < 8f && RavensFlight.Flying) { yield return new WaitForSeconds(0.5f); sky += 0.5f; }
            if (foe != null) PilotKit.Remove(foe.gameObject);
            p.UnequipItem(it);
            PilotKit.ClearBag();
        }

        // Odin's Alfodr kit, worn in full: every piece of it draws the ravens.
        private static IEnumerator AlfodrWorn(TestPilot.Check c)
        {
            yield return Ready(c);
            Player p = PilotKit.Me;
            var worn = new List<ItemDrop.ItemData>();
            foreach (string prefab in AlfodrKit)
            {
                ItemDrop.ItemData it = Wake(c, prefab, 1f);
                // A missing piece is reported and skipped, and the rest of the kit is still worn.
                if (c.Expect(it != null, "could not give " + prefab))
                {
                    p.EquipItem(it);
                    worn.Add(it);
                }
            }
            yield return new WaitForSeconds(1.5f);
            foreach (string prefab in AlfodrKit)
            {
                GameObject gear = ObjectDB.instance.GetItemPrefab(prefab);
                c.Expect(gear != null && !LegendArt.Waits(gear), prefab + " still waits in its bundle while it is worn");
            }
            // The two raven wings are the shoulder pieces; the crest is the helm.
            foreach (string part in new[] { "PauldronL", "PauldronR", "Crest" })
            {
                List<Renderer> kit = p.GetComponentsInChildren<Renderer>(true)
                    .Where(r => r != null && !(r is ParticleSystemRenderer) && Named(r.transform, "MP_LegendModel_OdinsAlfodr_" + part)).ToList();
                c.Put(part.ToLowerInvariant(), Names(kit));
                c.Expect(Showing(kit) > 0, "the Alfodr raven " + part + " is not drawn on the body");
            }
            yield return PilotWeaponShot.SunHeld("ravens1130_alfodr_worn", p, c);
            PilotWeaponShot.Sharp(true);
            yield return PilotSoak.Vista("ravens1130_alfodr_shoulders", p.GetHeadPoint() + Vector3.down * 0.25f,
                p.transform.eulerAngles.y + 35f, 1.7f, 0.35f, c, lift: 1.25f, subject: p.transform);
            PilotWeaponShot.Sharp(false);
            foreach (ItemDrop.ItemData it in worn) p.UnequipItem(it);
            PilotKit.ClearBag();
        }

        // ----- the ravens in flight

        // A raven is told by its name: a renderer counts when it or any of its parents is named so.
        private static bool Named(Transform part, string name)
        {
            // The match is by prefix, so numbered or suffixed copies of a name still count.
            for (Transform t = part; t != null; t = t.parent)
            {
                if (t.name.StartsWith(name, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static bool Sane(Renderer r, Vector3 near, float most)
        {
            Bounds b = r.bounds;
            float size = b.size.magnitude;
            // This is a plausibility check for one raven. Anything under 0.05 m or over 6 m
            // across, or farther than `most` from `near`, is rejected even if it draws.
            return size > 0.05f && size < 6f && Vector3.Distance(b.center, near) <= most;
        }

        // Where each found piece is, since `Shows` alone passes a raven drawn metres off to one
        // side as happily as one around the player.
        private static string Spots(List<Renderer> found, Vector3 near)
        {
            return TestPilot.Short(string.Join("; ", found.Where(r => r != null).Select(r =>
                Root(r) + "/" + r.name + " at " + r.bounds.center.ToString("F1")
                + " size " + r.bounds.size.magnitude.ToString("0.00", CultureInfo.InvariantCulture)
                + ", " + Vector3.Distance(r.bounds.center, near).ToString("0.0", CultureInfo.InvariantCulture) + " m off"
                + (r.isVisible ? ", seen" : ", unseen"))), 900);
        }

        private static IEnumerator Ravens(TestPilot.Check c, string tag, Vector3 near, float most, int want, string fail)
        {
            List<Renderer> found = new List<Renderer>();
            for (float waited = 0f; waited < 2.5f; waited += 0.25f)
            {
                found = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)
                    .Where(r => r != null && !(r is ParticleSystemRenderer) && Named(r.transform, "MP_RavenWings_")).ToList();
                // The search stops as soon as `want` sane, drawn ravens are found. Otherwise it
                // tries every 0.25 s for up to 2.5 s, which is ten tries.
                if (found.Count(r => Shows(r).Length == 0 && Sane(r, near, most)) >= want) break;
                yield return new WaitForSeconds(0.25f);
            }
            c.Put("ravens_" + tag, Names(found));
            c.Put("ravens_" + tag + "_at", Spots(found, near));
            // Only root transforms are counted here, so this reports how many raven objects exist,
            // not how many renderers they carry.
            c.Put("ravens_" + tag + "_count", UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Count(x => x != null && x.parent == null && x.name.StartsWith("MP_RavenWings_", StringComparison.Ordinal)));
            c.Expect(found.Count(r => Shows(r).Length == 0 && Sane(r, near, most)) >= want, fail);
            // Shown from close, framed on the raven's own root.
            Renderer raven = found.FirstOrDefault(r => Shows(r).Length == 0 && Sane(r, near, most));
            if (raven != null)
            {
                Transform host = raven.transform.root;
                PilotWeaponShot.Sharp(true);
                yield return PilotSoak.Vista("ravens1130_" + tag + "_raven", Vector3.zero,
                    SunYaw() + 35f - host.eulerAngles.y, 3.2f, 0.9f, c, host, 0f, subject: host);
                PilotWeaponShot.Sharp(false);
            }
        }

        private static IEnumerator Alfodr(TestPilot.Check c)
        {
            yield return Ready(c);
            Player p = PilotKit.Me;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Helm);
            ItemDrop.ItemData it = Wake(c, Helm, 1f);
            if (!c.Expect(it != null, "could not give " + Helm)) yield break;
            p.EquipItem(it);
            yield return new WaitForSeconds(1.2f);
            c.Put("waits_after", prefab != null && LegendArt.Waits(prefab));
            c.Expect(prefab != null && !LegendArt.Waits(prefab), "MP_Legend_OdinsAlfodrHelm still waits in its bundle while it is worn");
            // The helm's ravens switched on for the wearer.
            if (p.m_customData != null) p.m_customData["MP_AlfodrRavens"] = "1";
            // Whatever an earlier run marked is forgotten, so the ravens answer this foe alone.
            Traverse.Create(typeof(OdinsAlfodr)).Field("_ravensOf").SetValue(null);
            Traverse.Create(typeof(OdinsAlfodr)).Field("_scoutAt").SetValue(0f);
            c.Put("flying", OdinsAlfodr.Flying(p));
            HashSet<int> had = Snap();
            // A foe in sight; the helm finds and marks it by itself.
            Character foe = PilotDev5.Foe("Greyling", 8f, 2f);
            if (!c.Expect(foe != null, "no foe for the ravens to find")) yield break;
            List<Renderer> crows = new List<Renderer>();
            // The centre follows the foe while it lives and falls back to the player once it is
            // gone.
            yield return Watch(crows, had, () => foe != null ? foe.GetCenterPoint() : p.transform.position, 6f,
                n => n.IndexOf("crow", StringComparison.OrdinalIgnoreCase) >= 0, 16f);
            c.Put("crows", Names(crows));
            c.Expect(Showing(crows) > 0, "Huginn and Muninn never flew over the foe");
            yield return Ravens(c, "alfodr", foe != null ? foe.GetCenterPoint() + Vector3.up * 2.2f : p.transform.position, 9f, 1,
                "no raven flew out to the marked foe");
            // Shot while the ravens answer the mark, before the kit comes off.
            if (foe != null && Showing(crows) > 0)
            {
                yield return Look("ravens1130_alfodr", foe.GetCenterPoint() + Vector3.up * 1f, 4.5f, c);
            }
            // The wearer's switch is turned back off here. This step is skipped if the check stops
            // early.
            if (p.m_customData != null) p.m_customData["MP_AlfodrRavens"] = "0";
            Traverse.Create(typeof(OdinsAlfodr)).Field("_ravensOf").SetValue(null);
            if (foe != null) PilotKit.Remove(foe.gameObject);
            p.UnequipItem(it);
            PilotKit.ClearBag();
        }

        // Gungnir's Huginn's Thought, called in the air.
        private static IEnumerator Gungnir(TestPilot.Check c)
        {
            yield return Ready(c);
            Player p = PilotKit.Me;
            ItemDrop.ItemData it = Wake(c, Spear, 1f);
            if (!c.Expect(it != null, "could not give " + Spear)) yield break;
            p.EquipItem(it);
            yield return new WaitForSeconds(1.2f);
            // The spear's own model has to be drawn in the hand.
            List<Renderer> model = p.GetComponentsInChildren<Renderer>(true)
                .Where(r => r != null && !(r is ParticleSystemRenderer) && Named(r.transform, "MP_LegendModel_OdinsGungnir")).ToList();
            c.Put("spear_model", Names(model));
            c.Expect(Showing(model) > 0, "Gungnir's own model with its two ravens is not in the hand");
            yield return PilotWeaponShot.SunHeld("ravens1130_gungnir_held", p, c);
            // In the air, which is where Gungnir's combo is used.
            Rigidbody body = p.GetComponent<Rigidbody>();
            Vector3 air = p.transform.position + Vector3.up * 5f;
            if (body != null)
            {
                // Lifted with the body as well, moving upwards, so the physics agrees the player is aloft.
                body.velocity = Vector3.up * 2f;
                body.position = air;
                body.WakeUp();
            }
            // The transform is set after the rigidbody as well, so both agree on the lifted
            // position within this frame.
            p.transform.position = air;
            // Waited until the game no longer sees the ground; failing that, the last ground touch is made old.
            for (float waited = 0f; waited < 0.6f && p.IsOnGround(); waited += Time.fixedDeltaTime)
                yield return new WaitForFixedUpdate();
            if (p.IsOnGround())
            {
                // Setting the last ground touch to time 1 puts it far in the past, so the ground
                // check treats the player as airborne.
                Traverse.Create(p).Field("m_lastGroundTouch").SetValue(1f);
                body?.WakeUp();
            }
            c.Put("airborne", !p.IsOnGround());
            HashSet<int> had = Snap();
            int spears = OdinsGungnirCombos.Storm(p, it);
            c.Put("spears", spears);
            c.Expect(spears > 0, "Huginn's Thought did not answer in the air");
            List<Renderer> crows = new List<Renderer>();
            yield return Watch(crows, had, () => p.GetCenterPoint(), 5f,
                n => n.IndexOf("crow", StringComparison.OrdinalIgnoreCase) >= 0, 1.5f);
            c.Put("crows", Names(crows));
            c.Expect(Showing(crows) > 0, "no ravens rose with Huginn's Thought");
            yield return Ravens(c, "gungnir", p.GetCenterPoint() + Vector3.up * 2f, 12f, 1, "Hugin did not fly out with Huginn's Thought");
            yield return Look("ravens1130_gungnir", p.GetCenterPoint() + Vector3.up * 0.6f, 3.5f, c);
            yield return new WaitForSeconds(1.5f);
            p.UnequipItem(it);
            PilotKit.ClearBag();
        }

        // The Red One's ravens: raised as a battle raises him, then the birds are looked for around him.
        private static IEnumerator RedOneRavens(TestPilot.Check c)
        {
            yield return Ready(c);
            Player p = PilotKit.Me;
            object ravens = PilotKit.CfgGet("6 - World", "Red One ravens");
            // Written where the mod reads it, but only under this suite.
            PilotKit.Cfg("6 - World", "Red One ravens", true);
            Character boss = null;
            try
            {
                GameObject prefab = PilotKit.Prefab("MP_RedOne");
                // Where the Red One is not in the game there is nothing to prove, and that is said
                // rather than reported as ravens that failed to appear.
                if (!c.Expect(prefab != null && RedOne.On, "the Red One is not in this game")) yield break;
                Vector3 at = PilotKit.Ahead(14f);
                // The boss is placed 0.2 m above the ground height at a point 14 m ahead.
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
                // Raised the way a battle is, facing the player.
                BossOrigin.Raise(prefab, at, Quaternion.LookRotation(Vector3.ProjectOnPlane(p.transform.position - at, Vector3.up).normalized));
                float waited = 0f;
                // The boss is searched for every 0.5 s, within 120 m, for up to 20 s.
                while (waited < 20f && boss == null)
                {
                    yield return new WaitForSeconds(0.5f);
                    boss = PilotLegend.FindNear("MP_RedOne", p.transform.position, 120f);
                    waited += 0.5f;
                }
                if (!c.Expect(boss != null, "the Red One never stood up")) yield break;
                BaseAI ai = boss.GetComponent<BaseAI>();
                if (ai != null) ai.enabled = false;   // stood still to be looked at, as everywhere else
                List<Renderer> birds = new List<Renderer>();
                waited = 0f;
                // The birds are read again every 0.5 s for up to 20 s, until one of them draws.
                while (waited < 20f && Showing(birds) == 0)
                {
                    yield return new WaitForSeconds(0.5f);
                    birds = boss.GetComponentsInChildren<Renderer>(true)
                        .Where(r => r != null && r.transform.parent != null && HasParent(r.transform, "RedOneRaven")).ToList();
                    waited += 0.5f;
                }
                c.Put("ravens", Names(birds));
                c.Expect(Showing(birds) > 0, "no ravens circle the Red One");
                // The head height scales with the boss. At a scale of 1.5 this is 4.8 m above his
                // feet.
                Vector3 head = boss.transform.position + Vector3.up * (3.2f * boss.transform.localScale.y);
                c.Put("ravens_at", Spots(birds, head));
                // Drawing is not enough: at least one raven must also be of a sane size and within
                // 9 m of the head.
                c.Expect(birds.Any(r => Shows(r).Length == 0 && Sane(r, head, 9f)),
                    "the Red One's ravens are not drawn around him: " + Spots(birds, head));
                Renderer want = birds.FirstOrDefault(r => Shows(r).Length == 0 && Sane(r, head, 9f));
                Transform one = want != null ? want.transform : null;
                // Climbed by name to the raven's own group.
                while (one != null && one.name != "RedOneRaven") one = one.parent;
                if (one != null)
                {
                    PilotWeaponShot.Sharp(true);
                    yield return PilotSoak.Vista("ravens1130_redone_raven", Vector3.zero,
                        SunYaw() + 35f - one.eulerAngles.y, 4.5f, 1.2f, c, one, 0f, subject: one);
                    PilotWeaponShot.Sharp(false);
                }
                if (birds.FirstOrDefault(r => Shows(r).Length == 0) != null)
                    yield return Look("ravens1130_redone", boss.transform.position + Vector3.up * 3.4f, 9f, c);
            }
            finally
            {
                // The boss is removed before the setting it depended on is restored.
                if (boss != null) PilotKit.Remove(boss.gameObject);
                // The setting is restored even when the check stops early. A setting that read as
                // null goes back as off.
                PilotKit.Cfg("6 - World", "Red One ravens", ravens ?? false);
            }
        }

        private static bool HasParent(Transform part, string name)
        {
            // Unlike `Named`, this needs the exact name.
            for (Transform t = part; t != null; t = t.parent)
            {
                if (t.name == name) return true;
            }
            return false;
        }

        // Lodge types, looked up by name in its assembly.
        private static Type L(string name) => _lodge?.GetType("CysaRa.Lodge." + name);

        // Huginn's eye is cast through the Lodge addon as a player would cast it, with the Lodge and its
        // signatures switched on for the run, and what flew when it was cast is watched and shown.
        private static IEnumerator Megin(TestPilot.Check c)
        {
            // Without the addon the check is skipped, not failed.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("cysara.lodge", out BepInEx.PluginInfo plugin)
                || plugin?.Instance == null)
            {
                c.Skip("Megin (the Lodge addon) is not installed in this game, so Huginn's eye cannot be cast");
                yield break;
            }
            _lodge = plugin.Instance.GetType().Assembly;
            // Every setting switched on here is put back on the way out.
            var cfg = plugin.Instance.Config;
            var kept = new Dictionary<BepInEx.Configuration.ConfigDefinition, object>();
            foreach (var d in cfg.Keys.ToList())
            {
                // `&&` binds tighter than `||`. The rule matches the two named keys in "Lodge", or
                // any key in "Lodge - Signatures".
                if (d.Section == "Lodge" && (d.Key == "The Lodge" || d.Key == "Mimirs wheel")
                    || d.Section == "Lodge - Signatures")
                {
                    // The old value is saved before it is switched on, and the same key is
                    // restored in the finally block.
                    kept[d] = cfg[d].BoxedValue;
                    cfg[d].BoxedValue = true;
                }
            }
            // The boss count the powers are gated on is raised for the run.
            FieldInfo bosses = AccessTools.Field(L("PowerRules"), "Bosses");
            object bossesWere = bosses?.GetValue(null);
            // The count is replaced with a function that always returns 7. This satisfies the boss
            // gate however many bosses this world has beaten, and the original is put back in the
            // finally block.
            bosses?.SetValue(null, new Func<int>(() => 7));
            try
            {
                yield return Ready(c);
                PropertyInfo ready = AccessTools.Property(L("LodgeNet"), "Ready");
                float waited = 0f;
                // If the property is not found, the wait is skipped and the check just below
                // fails.
                while (waited < 40f && ready != null && !(bool)ready.GetValue(null))
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                if (!c.Expect(ready != null && (bool)ready.GetValue(null), "Megin never got ready")) yield break;
                // Admin, so the lessons cost nothing.
                c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max"), 200));
                MethodInfo rank = AccessTools.Method(L("Lodge"), "RankOf");
                waited = 0f;
                // The rank comes back boxed, so it is converted before the comparison. The wait
                // gives up after 20 s even if rank `HuginnRank` was never reached.
                while (waited < 20f && rank != null && Convert.ToInt32(rank.Invoke(null, new object[] { PilotKit.Me })) < HuginnRank)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                // The foe the cast supplies is not used. Only the player and the snapshot feed the
                // watch.
                Func<Player, Character, HashSet<int>, IEnumerator> show = (p, foe, had) => MeginWatch(c, p, had);
                yield return PilotMeginSigs.CastOnly(c, _lodge, "huginn", show);
            }
            finally
            {
                bosses?.SetValue(null, bossesWere);
                foreach (var kv in kept) cfg[kv.Key].BoxedValue = kv.Value;
            }
        }

        private static IEnumerator MeginWatch(TestPilot.Check c, Player p, HashSet<int> had)
        {
            List<Renderer> bird = new List<Renderer>();
            List<Renderer> raven = new List<Renderer>();
            float seenAt = -1f;
            string at = "";
            float waited = 0f;
            while (waited < 8f)
            {
                foreach (Renderer r in Fresh(had, p.transform.position, 40f, null))
                {
                    if (!bird.Contains(r)) bird.Add(r);
                }
                foreach (Renderer r in MeginRaven())
                {
                    if (!raven.Contains(r)) raven.Add(r);
                }
                if (seenAt < 0f && Showing(raven) > 0)
                {
                    seenAt = waited;
                    at = Spots(raven, p.transform.position);
                }
                // Once the raven is first drawn, the watch runs 0.3 s longer to gather its other
                // parts, then stops.
                if (seenAt >= 0f && waited > seenAt + 0.3f) break;
                yield return null;
                waited += Time.deltaTime;
            }
            c.Put("raven_seconds", seenAt < 0f ? "never" : seenAt.ToString("0.0", CultureInfo.InvariantCulture));
            c.Put("raven", Names(raven));
            c.Put("raven_at", at);
            // Shown from close, so the framing can take it rather than hoping for it.
            Renderer one = raven.Where(r => r != null && Shows(r).Length == 0).FirstOrDefault();
            // Without a raven, the highest new thing drawn is shown instead.
            if (one == null) one = bird.Where(r => r != null && Shows(r).Length == 0).OrderBy(r => -r.bounds.center.y).FirstOrDefault();
            if (one != null) yield return Look("ravens1130_megin", one.bounds.center, 7f, c);
            c.Put("bird", Names(bird));
            // Two checks are made. The first passes if anything at all flew. The second needs the
            // raven itself, so a cast that only threw effects is told apart from one that threw
            // nothing.
            c.Expect(Showing(bird) > 0 || seenAt >= 0f, "nothing flew when Huginn's eye was cast");
            c.Expect(seenAt >= 0f, "Huginn's eye flew without a raven");
        }

        // The Lodge's raven, found by its name.
        private static List<Renderer> MeginRaven()
        {
            var found = new List<Renderer>();
            GameObject raven = GameObject.Find("MPL_FA_Raven");
            if (raven == null) return found;
            foreach (Renderer r in raven.GetComponentsInChildren<Renderer>())
            {
                if (r != null && !(r is ParticleSystemRenderer)) found.Add(r);
            }
            return found;
        }

        private static IList Temps() => TempTexts?.GetValue(null) as IList;

        private static Raven Bird(bool munin) =>
            UnityEngine.Object.FindObjectsByType<Raven>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .FirstOrDefault(x => x != null && x.m_isMunin == munin);

        // Whether the game counts the bird as spawned; `Why` says which of its conditions failed.
        private static bool Up(Raven bird)
        {
            // Any failure of the reflected call counts as not spawned, so a report still gets
            // written.
            try { return bird != null && SpawnedCall != null && (bool)SpawnedCall.Invoke(bird, null); }
            catch (Exception) { return false; }
        }

        private static string Saying(Raven bird)
        {
            // Empty when either the bird or the mod's text reader is missing.
            var text = bird != null && RedHugin.CurrentText != null ? RedHugin.CurrentText(bird) : null;
            return text != null ? text.m_key : "";
        }

        private static string Why(Raven bird)
        {
            if (bird == null) return "no raven in the world";
            var shortfall = new List<string>();
            shortfall.Add("tutorials " + Raven.m_tutorialsEnabled);
            shortfall.Add("event " + RandEventSystem.InEvent());
            shortfall.Add("foe near " + LootSpawner.IsMonsterInRange(bird.transform.position, bird.m_enemyCheckDistance));
            shortfall.Add("camera " + (Utils.GetMainCamera() != null));
            shortfall.Add("away " + bird.IsAway());
            shortfall.Add("flying " + bird.IsFlying());
            shortfall.Add("at " + bird.transform.position.ToString("F0"));
            // What is still waiting to be said.
            var temps = Temps();
            // The waiting texts are listed by key, with "(m)" marking Munin's. "?" means the list
            // could not be read.
            shortfall.Add("waiting texts " + (temps == null ? "?" : string.Join(",", temps.Cast<Raven.RavenText>().Select(x => x.m_key + (x.m_munin ? "(m)" : "")))));
            return string.Join(", ", shortfall);
        }

        // What of the raven is drawn. `Shows` names what it can prove is broken; an empty answer on a
        // named bird is then data, and it is reported as data.
        private static string Body(Raven bird, out int shown)
        {
            shown = 0;
            if (bird == null) return "no raven";
            // The bird itself draws nothing; what is under its visual does.
            var renderers = (bird.m_visual != null ? bird.m_visual : bird.gameObject)
                .GetComponentsInChildren<Renderer>(true).Where(r => !(r is ParticleSystemRenderer)).ToList();
            shown = Showing(renderers);
            return TestPilot.Short(string.Join("; ", renderers.Select(r =>
                // What is being measured is named, so a report can be checked against the screenshot.
                Describe(r) + (Shows(r).Length == 0 ? "" : " [" + Shows(r) + "]"))), 1200);
        }

        // Waits for Hugin or Munin to be up, saying `want` when one is given, and records how it went.
        private static IEnumerator Await(TestPilot.Check c, bool munin, string want, float most, string tag)
        {
            float start = Time.time;
            Raven bird = null;
            while (Time.time - start < most)
            {
                bird = Bird(munin);
                // With no `want`, any spawned bird counts, whatever it says.
                if (Up(bird) && (want == null || Saying(bird) == want)) break;
                yield return new WaitForSeconds(0.25f);
            }
            // Checked again after the loop, because the loop also ends when time runs out.
            bool came = Up(bird) && (want == null || Saying(bird) == want);
            c.Put(tag + "_seconds", came ? (Time.time - start).ToString("0.0", CultureInfo.InvariantCulture) : "never");
            c.Put(tag + "_saying", Saying(bird));
            c.Put(tag + "_state", Why(bird));
        }

        // ----- a fresh start: the spawn stones, Hugin, then Odin's three stones

        // A world that has met Hugin already would switch all of this off, so what the player has been
        // shown is cleared for the run; the rows these write are kept and put back.
        private static IEnumerator FreshStart(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // The out variable declared inside the && condition is not definitely assigned once
            // the condition has passed, so the same lookup runs again on the next line to give
            // `start` a value the compiler accepts.
            if (!c.Expect(ZoneSystem.instance != null && ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out ZoneSystem.LocationInstance start),
                "this world has no spawn stones")) yield break;
            // Only reached when the lookup above found the spawn stones, so this call finds the
            // same location again.
            ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out start);
            HashSet<string> shown = Seen != null ? Seen(p) : null;
            var keptSeen = shown != null ? new List<string>(shown) : new List<string>();
            IList temps = Temps();
            var keptTemps = temps != null ? temps.Cast<object>().ToList() : new List<object>();
            p.SetGodMode(true);
            PilotKit.ClearBag();
            try
            {
                PilotDev5.Day();
                PilotDev5.ClearSky();
                yield return PilotDev5.TeleportNear(start.m_position, c, 18f);
                yield return new WaitForSeconds(3f);
                // The guide points around the spawn stones.
                List<GuidePoint> around = UnityEngine.Object.FindObjectsByType<GuidePoint>(FindObjectsSortMode.None)
                    .Where(g => g != null && Vector3.Distance(g.transform.position, start.m_position) < 60f).ToList();
                c.Put("guide_points", string.Join(", ", around.Select(g => g.m_text.m_key + (g.m_text.m_munin ? "(munin)" : "") + " p" + g.m_text.m_priority + (g.m_text.m_alwaysSpawn ? " always" : ""))));
                // The Hugin guide point nearest the stones.
                GuidePoint first = around.Where(g => !g.m_text.m_munin).OrderBy(g => Vector3.Distance(g.transform.position, start.m_position)).FirstOrDefault();
                if (!c.Expect(first != null, "no Hugin guide point at the spawn stones")) yield break;
                // Nothing shown yet, as on a fresh start.
                shown?.Clear();
                temps?.Clear();
                VillageTutorial.Reset();
                // Walked up to the guide point, stopping four metres short of it on the side of the stones.
                Vector3 to = first.transform.position + (start.m_position - first.transform.position).normalized * 4f;
                // When the guide point sits within a metre of the stones, the direction between
                // them has no usable length. A fixed four metres along world forward is used
                // instead.
                if ((start.m_position - first.transform.position).sqrMagnitude < 1f) to = first.transform.position + Vector3.forward * 4f;
                // The player is set on the higher of the terrain and the guide point, plus 0.3 m,
                // so the stand point is not below a raised platform.
                to.y = WorldGenerator.instance != null ? Mathf.Max(WorldGenerator.instance.GetHeight(to.x, to.z), first.transform.position.y) + 0.3f : first.transform.position.y + 0.3f;
                yield return PilotKit.MoveTo(to);
                PilotDev5.Face(p, first.transform.position);
                PilotKit.Aim(first.transform.position - p.transform.position);
                c.Put("guide_point", first.m_text.m_key + " at " + first.transform.position.ToString("F0") + ", stood " + Vector3.Distance(p.transform.position, first.transform.position).ToString("0.0", CultureInfo.InvariantCulture) + " m away");
                yield return Await(c, false, null, 30f, "hugin");
                Raven hugin = Bird(false);
                bool up = Up(hugin);
                c.Expect(up, "Hugin never came to the spawn stones on a fresh start: " + Why(hugin));
                // Must not be satisfied by one of the mod's own tips, which is a different pool entirely.
                c.Expect(!up || !RedHugin.Ours(Saying(hugin)), "a CysaRa tip took Hugin's place at the spawn stones: " + Saying(hugin));
                int drawn;
                string body = Body(hugin, out drawn);
                c.Put("hugin_body", body);
                c.Expect(!up || drawn > 0, "Hugin came but nothing of him is drawn: " + body);
                if (up) yield return Look("ravens1130_hugin_start", hugin.transform.position + Vector3.up * 0.4f, 2.8f, c, hugin.transform);
                // Left to talk a while, then what is still waiting is recorded.
                yield return new WaitForSeconds(14f);
                c.Put("later_texts", Why(hugin));
                // Odin's arrival at his three stones, once Hugin is done.
                if (OdinStones.On && OdinStones.Stones(out Vector3 stones))
                {
                    shown?.Clear();
                    temps?.Clear();
                    OdinArrival.Forget(p);
                    // The retry time is cleared so the arrival may start at once instead of
                    // waiting out a cooldown.
                    OdinArrival.RetryAt = 0f;
                    // Tried until it begins, for up to ten seconds.
                    bool began = false;
                    // The start is tried every 0.5 s, up to twenty times.
                    for (float waited = 0f; waited < 10f && !began; waited += 0.5f)
                    {
                        began = OdinArrival.Begin(p, stones);
                        if (!began) yield return new WaitForSeconds(0.5f);
                    }
                    c.Put("arrival", began);
                    // Watched while it runs, noting whether Hugin shows up during it.
                    float from = Time.time, during = -1f;
                    // The arrival is watched for at most 95 s, even if it is still running.
                    while (began && OdinArrival.Running != null && Time.time - from < 95f)
                    {
                        // Only the first time Hugin is up during the arrival is kept.
                        if (during < 0f && Up(Bird(false))) during = Time.time - from;
                        yield return new WaitForSeconds(0.5f);
                    }
                    c.Put("arrival_seconds", (Time.time - from).ToString("0.0", CultureInfo.InvariantCulture));
                    c.Put("odin_panel_open", OdinPanel.IsOpen);
                    OdinPanel.Close();
                    yield return new WaitForSeconds(0.5f);
                    c.Put("hugin_during_arrival", during < 0f ? "never" : during.ToString("0.0", CultureInfo.InvariantCulture));
                    yield return Await(c, false, null, 30f, "hugin_after_arrival");
                    Raven later = Bird(false);
                    c.Expect(!began || Up(later), "Hugin did not come once Odin's arrival at the spawn stones was over: " + Why(later));
                    if (began && Up(later)) yield return Look("ravens1130_hugin_arrival", later.transform.position + Vector3.up * 0.4f, 2.8f, c, later.transform);
                }
            }
            finally
            {
                // The saved entries are written back into the same set instance rather than a new
                // one. The player keeps its reference to this set, so a replacement set would not
                // be seen.
                if (shown != null) { shown.Clear(); foreach (string k in keptSeen) shown.Add(k); }
                // Same as above: the game's own list is refilled in its original order rather than
                // replaced.
                if (temps != null) { temps.Clear(); foreach (object x in keptTemps) temps.Add(x); }
            }
        }

        // Hugin and Munin, each given a rumour of their own: Hugin through the boss rumour, Munin
        // through a waiting text, and each is proved from what was said.
        private static IEnumerator Rumour(TestPilot.Check c)
        {
            yield return Ready(c);
            Player p = PilotKit.Me;
            IList temps = Temps();
            var keptTemps = temps != null ? temps.Cast<object>().ToList() : new List<object>();
            HashSet<string> shown = Seen != null ? Seen(p) : null;
            // Every lesson of the game is marked shown for the run, so the rumour is all Hugin has left
            // to say; the ones marked here are unmarked again on the way out.
            var hushed = new List<string>();
            try
            {
                if (shown != null && Tutorial.instance != null && Tutorial.instance.m_texts != null)
                {
                    foreach (Tutorial.TutorialText t in Tutorial.instance.m_texts)
                    {
                        // The mod's own tips and the two rumour keys are skipped, so the rumours
                        // stay sayable.
                        if (t == null || string.IsNullOrEmpty(t.m_name) || RedHugin.Ours(t.m_name) || t.m_name == RumourKey || t.m_name == MuninKey) continue;
                        // `HashSet.Add` returns false for a lesson that was already marked shown.
                        // Only lessons this run marks itself go into `hushed`, so only those are
                        // unmarked on the way out and the player's real history is kept.
                        if (shown.Add(t.m_name)) hushed.Add(t.m_name);
                    }
                }
                c.Put("lessons_held", hushed.Count);
                temps?.Clear();
                shown?.Remove(RumourKey);
                shown?.Remove(MuninKey);
                // A Hugin already up with the game's own words is sent off first.
                Raven settled = Bird(false);
                // A Hugin already showing one of the mod's own tips is left in place.
                if (Up(settled) && !RedHugin.Ours(Saying(settled)))
                {
                    c.Put("sent_off", Saying(settled));
                    // Looked up by name. If the method is absent, nothing is sent off and the run
                    // carries on.
                    AccessTools.Method(typeof(Raven), "FlyAway")?.Invoke(settled, new object[] { true });
                    yield return new WaitForSeconds(1f);
                }
                bool asked = BossHugin.Show(p, RumourKey, Loc.T("rumour_hugin_body", "Odin the Red's Hugin and Munin", "the test meadow"),
                    Loc.T("rumour_hugin_label", "Odin the Red's Hugin and Munin"), Loc.T("rumour_hugin_topic", "Odin the Red's Hugin and Munin"));
                c.Put("told", asked);
                c.Expect(asked, "Hugin could not be given the rumour");
                yield return Await(c, false, RumourKey, 30f, "hugin");
                Raven hugin = Bird(false);
                bool came = Up(hugin) && Saying(hugin) == RumourKey;
                c.Expect(came, "Hugin never came with the rumour: " + Why(hugin));
                int drawn;
                string body = Body(hugin, out drawn);
                c.Put("hugin_body", body);
                c.Expect(!came || drawn > 0, "Hugin came with the rumour but nothing of him is drawn: " + body);
                // Shown at his side, where the rumour is being given from, and not at a fixed height.
                if (came) { yield return new WaitForSeconds(0.6f); yield return Look("ravens1130_hugin_rumour", hugin.transform.position + Vector3.up * 0.4f, 2.8f, c, hugin.transform); }
                // Munin, with a waiting text of his own.
                shown?.Add(RumourKey);
                // The last argument marks the text as Munin's. That is what makes `Await` on Munin
                // below able to match it.
                Raven.AddTempText(MuninKey, "Munin", "Munin remembers the road home.", "", true);
                yield return Await(c, true, MuninKey, 30f, "munin");
                Raven munin = Bird(true);
                bool done = Up(munin) && Saying(munin) == MuninKey;
                c.Expect(done, "Munin never came: " + Why(munin));
                string mb = Body(munin, out drawn);
                c.Put("munin_body", mb);
                c.Expect(!done || drawn > 0, "Munin came but nothing of him is drawn: " + mb);
                if (done) { yield return new WaitForSeconds(0.6f); yield return Look("ravens1130_munin", munin.transform.position + Vector3.up * 0.4f, 2.8f, c, munin.transform); }
            }
            finally
            {
                // Both rumour keys are left marked shown on the way out, whether or not they were
                // shown before the run, so neither rumour comes back in normal play.
                shown?.Add(RumourKey);
                shown?.Add(MuninKey);
                foreach (string k in hushed) shown?.Remove(k);
                if (temps != null) { temps.Clear(); foreach (object x in keptTemps) temps.Add(x); }
            }
        }
    }
}
