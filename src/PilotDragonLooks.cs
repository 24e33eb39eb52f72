using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // The Midgard dragons: tamable, able to take off, and looking like ours.
    internal static class PilotDragonLooks
    {
        private const string S = "dragonlooks";

        private static Vector3 _field;   // open flat ground away from the village

        internal static void Register()
        {
            TestPilot.Suites[S] = All;
        }

        // ---- helpers -----------------------------------------------------

        private static string F(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);

        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();

            yield return t.Run(S, "settings and prefabs", c => Ready(c), 30f);
            yield return t.Run(S, "open flat ground",    c => Field(c), 180f);

            foreach (WildDragonKind kind in WildDragons.Kinds)
            {
                yield return t.Run(S, kind.Key + " stands and flies next to the player", c => One(c, kind), 150f);
            }
            yield return t.Run(S, "a whelp is tamed and follows", c => Baby(c, WildDragons.Kinds[0]), 120f);

            // God mode and ghost mode come off at the end, since One and Baby leave them switched
            // on.
            Player m = PilotKit.Me;
            m.SetGodMode(false);
            m.SetGhostMode(false);
        }

        // The dragon's own look: a Moder head and neck wherever the two bones meet.
        private static int Parts(GameObject go)
        {
            int n = 0;
            Transform[] all = go.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in all)
            {
                // Ordinal comparison, so the match does not depend on the culture's rules for the
                // prefix.
                if (t.name.StartsWith("MP_DragonPart", StringComparison.Ordinal)) n++;
            }
            return n;
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            c.Put("wild", WildDragons.On);
            c.Put("babies", WildDragonBabies.On);
            c.Expect(WildDragons.On, "Wild dragons is off");
            c.Expect(WildDragonBabies.On, "Baby dragons is off");

            // The sculpt runs on a timer. Press it now, and keep packing until
            // ours are all in, so a slow spawn does not count as a result.
            WildDragonSculpt.Follow();
            float t = 0f;
            while (t < 10f)
            {
                bool kept = true;
                foreach (WildDragonKind kind in WildDragons.Kinds)
                {
                    GameObject made = ZNetScene.instance.GetPrefab(kind.Prefab);
                    // While any registered prefab still reports Worn, the sculpt is pressed again
                    // and the wait goes on, for at most 10 seconds in half-second steps.
                    if (made != null && WildDragonSculpt.Worn(made)) kept = false;
                }
                if (kept) break;
                WildDragonSculpt.Follow();
                yield return new WaitForSeconds(0.5f);
                t += 0.5f;
            }
            c.Put("sculpted", WildDragonSculpt.On);
            // t is the time the sculpt took, or 10 if the loop ran out before every prefab was
            // done.
            c.Put("undressed_after", PilotKit.F(t));

            foreach (WildDragonKind kind in WildDragons.Kinds)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(kind.Prefab);
                GameObject baby = ZNetScene.instance.GetPrefab(WildDragonBabies.PrefabOf(kind));
                SkinnedMeshRenderer dress = prefab != null ? WildDragonLook.Host(prefab) : null;
                string mesh = dress != null && dress.sharedMesh != null ? dress.sharedMesh.name : "none";
                c.Put(kind.Key, (prefab != null ? "adult" : "no adult") + ", " +
                    (baby != null ? "whelp" : "no whelp") + ", mesh " + mesh + ", parts " +
                    (prefab != null ? Parts(prefab) : 0));
                c.Expect(prefab != null && baby != null, kind.Key + " is missing a prefab");

                // What it sits in needs no Moder dress. What it wears needs its own
                // body, or Moder's is seen through on every worn piece.
                bool pack = WildDragonPack.Worn(prefab);
                c.Put(kind.Key + "_pack_body", pack);
                if (!pack)
                {
                    // Without the pack body the thick Moder mesh must be in place, so a body still
                    // on the thin mesh fails here.
                    c.Expect(mesh.Contains("MPThick"), kind.Key + " kept Moder's thin body");
                }
                else
                {
                    // With the pack body there must be a body mesh of its own, and no thick Moder
                    // mesh or head parts under it.
                    c.Expect(dress != null && dress.sharedMesh != null && !mesh.Contains("MPThick"),
                        kind.Key + " wears its pack body over a Moder body (mesh " + mesh + ")");
                    c.Expect(Parts(prefab) == 0, kind.Key + " wears its pack body with Moder head parts still on");
                }
            }
        }

        // A spot away from the village that will hold a dragon: no cliff, not
        // the sea. Sits over a meadow, picked from a few probes around.
        private static IEnumerator Field(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Vector3 p = me.transform.position;

            WorldGenerator wg = WorldGenerator.instance;
            float best = 99f;
            Vector3 picked = p;

            // Rings out from the player, until a meadow turns up, and look at every
            // bit of it. A patch is only a field if it is big enough to hold the
            // dragon in every pose, not just a few metres either way.
            for (float ring = 100f; ring < 3000f && best > 2f; ring += 100f)
            {
                for (int step = 0; step < 24; step++)
                {
                    // 24 steps of 15 degrees make one full circle around the player at this
                    // radius.
                    float ang = step * 15f * Mathf.Deg2Rad;
                    float x = p.x + Mathf.Cos(ang) * ring;
                    float z = p.z + Mathf.Sin(ang) * ring;
                    if (wg.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Meadows) continue;

                    float h = wg.GetHeight(x, z);
                    float worst = 0f;
                    // Twelve directions at 30 degrees, each probed at 25 m and 55 m, so 24 heights
                    // per candidate. One low probe sets worst to 99 and stops the loop, which
                    // rules the spot out entirely.
                    for (int k = 0; k < 12 && worst < 99f; k++)
                    {
                        float a = k * 30f * Mathf.Deg2Rad;
                        foreach (float dist in new[] { 25f, 55f })
                        {
                            float hh = wg.GetHeight(x + Mathf.Cos(a) * dist, z + Mathf.Sin(a) * dist);
                            // Ground under 33 is treated as water or shore, so a spot near it can
                            // never win even if it is flat.
                            if (hh < 33f) { worst = 99f; }
                            else worst = Mathf.Max(worst, Mathf.Abs(hh - h));
                        }
                    }
                    // Strictly less, so on a tie the first spot found, the one nearest the player,
                    // is kept.
                    if (worst < best) { best = worst; picked = new Vector3(x, h, z); }
                }
            }
            c.Put("bumps", F(best));
            if (!c.Expect(best < 8f, "no open flat meadow within 3 km")) yield break;

            _field = picked;
            me.TeleportTo(_field + Vector3.up * 2f, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            float t = 0f;
            while (t < 90f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(_field)))
            {
                yield return new WaitForSeconds(0.5f);
                t += 0.5f;
            }
            yield return new WaitForSeconds(4f);

            float ground;
            if (ZoneSystem.instance.GetSolidHeight(_field, out ground)) _field.y = ground;
            Clear(160f);
            c.Put("field", _field);
        }

        // A boar, froster or fuling walking up in Evil 3 does not check whether
        // there is a dragon here. Take out whatever is standing where ours will go.
        private static void Clear(float radius)
        {
            foreach (ZNetView zv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (zv == null || !zv.IsValid()) continue;
                if (zv.GetComponent<Player>() != null) continue;
                if (Vector3.Distance(zv.transform.position, _field) > radius) continue;
                ZNetScene.instance.Destroy(zv.gameObject);
            }
        }

        // The body and everything it has put on, with the detail ones left out so a
        // loose quill or ember does not stretch the frame.
        private static Bounds Box(GameObject go)
        {
            // A zero-size box at the root, so a dragon with no visible renderer still gives its
            // position.
            Bounds box = new Bounds(go.transform.position, Vector3.zero);
            bool first = true;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                if (first) { box = r.bounds; first = false; }
                else box.Encapsulate(r.bounds);
            }
            return box;
        }

        // ---- frames ------------------------------------------------------

        // Shoots whatever is in front of him, framed wide enough to hold it.
        private static IEnumerator Frame(string tag, GameObject dragon, TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            GameCamera cam = GameCamera.instance;
            Component hold = cam != null ? cam.GetComponent<Camera>() : (Component)Camera.main;
            // The game camera is switched off so it does not move the Camera back during the shot.
            // It and the Hud are switched back on after the shot.
            if (cam != null) cam.enabled = false;
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(false);

            Bounds box = Box(dragon);
            box.Encapsulate(me.transform.position);
            box.Encapsulate(me.transform.position + Vector3.up * 2f);

            Vector3 toward = dragon.transform.position - me.transform.position;
            toward.y = 0f;
            // Turns the player-to-dragon direction a quarter turn about the vertical, so the
            // camera looks at both from the side. When the two stand on the same spot, forward is
            // used in place of a zero vector.
            Vector3 side = Vector3.Cross(Vector3.up, toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward);
            // For example, extents of magnitude 20 put the camera 25 m out and 7.5 m up. The
            // distance is held between 8 and 120 m.
            float dist = Mathf.Clamp(box.extents.magnitude * 1.25f, 8f, 120f);
            hold.transform.position = box.center + side * dist + Vector3.up * dist * 0.3f;
            hold.transform.LookAt(box.center);

            yield return new WaitForSeconds(0.5f);
            yield return PilotDev5.Shot("dragonlooks_" + tag, c);

            if (Hud.instance != null) Hud.instance.gameObject.SetActive(true);
            if (cam != null) cam.enabled = true;
        }

        // ---- the head close-up -------------------------------------------
        // One wide shot is too small to tell a worn head from a grafted one.
        // Look at the head close.

        private static Transform Bone(GameObject dragon, string name)
        {
            foreach (Transform t in dragon.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name) return t;
            }
            return null;
        }

        private static string Scale(GameObject dragon, string bone)
        {
            Transform t = Bone(dragon, bone);
            return t != null ? F(t.localScale.x) : "none";
        }

        // The bone on the vertex's largest weight, not its first one.
        private static int Top(BoneWeight w)
        {
            // Ties keep the lower slot, because only a strictly larger weight replaces the current
            // pick.
            int best = w.boneIndex0; float weight = w.weight0;
            if (w.weight1 > weight) { best = w.boneIndex1; weight = w.weight1; }
            if (w.weight2 > weight) { best = w.boneIndex2; weight = w.weight2; }
            if (w.weight3 > weight) best = w.boneIndex3;
            return best;
        }

        // The skin of the head, read off the dragon's own mesh and moved to where
        // it is drawn now.
        private static List<Vector3> Skull(GameObject dragon, Transform head, Transform jaw)
        {
            List<Vector3> skin = new List<Vector3>();
            SkinnedMeshRenderer body = WildDragonLook.Host(dragon);
            // A mesh that cannot be read gives no vertices. The empty list then makes Gap return 0
            // and lets the floating check pass.
            if (body == null || body.sharedMesh == null || !body.sharedMesh.isReadable) return skin;

            HashSet<int> used = new HashSet<int>();
            for (int i = 0; i < body.bones.Length; i++)
            {
                if (body.bones[i] == null) continue;
                if (body.bones[i] == head || body.bones[i] == jaw) used.Add(i);
            }

            BoneWeight[] weights = body.sharedMesh.boneWeights;
            Mesh posed = new Mesh();
            // The false flag bakes without the renderer's scale, so TransformPoint below applies
            // it once.
            body.BakeMesh(posed, false);
            Vector3[] at = posed.vertices;

            // BakeMesh reports vertices in the renderer's own coordinates. The
            // prefab keeps the root's scale on the body, not on its bones, so
            // those are world metres.
            if (weights.Length == at.Length)
            {
                for (int i = 0; i < at.Length; i++)
                {
                    if (used.Contains(Top(weights[i]))) skin.Add(body.transform.TransformPoint(at[i]));
                }
            }

            // The baked mesh is made fresh on every call and would stay behind if it were not
            // destroyed.
            UnityEngine.Object.Destroy(posed);
            return skin;
        }

        // How far anything in Moder's head is from the skull it should be on.
        private static float Gap(Bounds box, List<Vector3> skull)
        {
            // With no skull points there is nothing to measure against, so the gap is zero.
            if (skull.Count == 0) return 0f;
            float best = float.MaxValue;
            // SqrDistance is zero for a point inside the box, so a part resting on the skin counts
            // as no gap.
            foreach (Vector3 v in skull) best = Mathf.Min(best, box.SqrDistance(v));
            return Mathf.Sqrt(best);
        }

        private static IEnumerator Close(WildDragonKind kind, GameObject dragon, TestPilot.Check c)
        {
            Transform head = Bone(dragon, "Head");

            // Read off first, so a broken look shows us what is wrong.
            c.Put("neck_scale", Scale(dragon, "Neck"));
            c.Put("head_scale", Scale(dragon, "Head"));
            c.Put("tail_scale", Scale(dragon, "Hips.001"));
            c.Put("leg_scale", Scale(dragon, "LeftUpLeg"));
            c.Put("wing_scale", Scale(dragon, "LeftShoulder"));

            if (head == null)
            {
                c.Note(kind.Key + " has no Head bone, so no head shot");
                yield break;
            }

            Transform jaw = Bone(dragon, "Jaw");
            // With a jaw the head counts as twice the head-to-jaw distance. Without one it counts
            // as 2 m.
            float headLen = jaw != null
                ? Vector3.Distance(head.position, jaw.position) * 2f : 2f;

            // Where the skull is, from the dragon's own mesh, so a head part that
            // has not been laid onto it gets caught.
            List<Vector3> skull = Skull(dragon, head, jaw);

            // Is a head part actually on that head, lying on the skull, or did its
            // head bone go somewhere it is not drawn? Either kind counts: the root
            // scale, and the mesh offset a bone carries its parts to, sit on the
            // bone's Transform rather than its position.
            int seen = 0, floating = 0;
            float worstSide = 0f, worstGap = 0f;
            foreach (Transform under in new[] { head, jaw })
            {
                if (under == null) continue;
                // Only the direct children of the head and jaw bones are counted, not anything
                // deeper.
                foreach (Transform child in under)
                {
                    if (!child.name.StartsWith("MP_DragonPart", StringComparison.Ordinal)) continue;
                    seen++;

                    Renderer r = child.GetComponent<Renderer>();
                    if (r == null) continue;

                    // How far off to each side the part sits, in the dragon's own
                    // frame, so a part off to one side no longer shows as clean.
                    Vector3 off = r.bounds.center - head.position;
                    worstSide = Mathf.Max(worstSide, Mathf.Abs(Vector3.Dot(off, dragon.transform.right)));

                    float gap = Gap(r.bounds, skull);
                    worstGap = Mathf.Max(worstGap, gap);
                    c.Put("gap_" + child.name, F(gap) + " m, " + F(r.bounds.size.magnitude) + " m across");
                    // A part counts as floating when its gap is more than 5% of the head length,
                    // for example 0.3 m on a 6 m head.
                    if (gap > headLen * 0.05f) floating++;
                }
            }

            c.Put("head_len", F(headLen));
            c.Put("skull_points", skull.Count);
            c.Put("head_parts", seen);
            c.Put("head_part_sideways", F(worstSide));
            c.Put("head_parts_floating", floating);
            c.Put("worst_gap", F(worstGap));

            // If the look never landed at all, say that. Otherwise this whole block
            // passes on a dragon whose head has no parts on it.
            bool pack = WildDragonPack.Worn(dragon);
            c.Put("pack_body", pack);
            if (!pack)
            {
                c.Expect(seen > 0, kind.Key + " has nothing on its head");
            }
            else
            {
                c.Expect(seen == 0, kind.Key + " wears its pack body with " + seen + " Moder head parts on it");
            }
            // With an empty skull list the floating count cannot be measured, so this check passes
            // by default.
            c.Expect(skull.Count == 0 || floating == 0,
                kind.Key + " has " + floating + " head parts floating off the skull, worst gap " + F(worstGap) + " m");

            PilotSoak.Golden();
            yield return new WaitForSeconds(1.5f);

            // Front, side and over the head. The head is looked at from every way
            // round, because a part in the right place can still be wrong from one
            // side, and so can a part that is poking through.
            float yaw = dragon.transform.eulerAngles.y;
            // The front and side shots stand at least 7 m off, or two head lengths for a larger
            // head.
            float far = Mathf.Max(7f, headLen * 2f);
            yield return PilotSoak.Vista("dragonlooks_" + kind.Lower + "_head_front", head.position, yaw,       far,  headLen * 0.4f, c);
            yield return PilotSoak.Vista("dragonlooks_" + kind.Lower + "_head_side",  head.position, yaw + 90f, far,  headLen * 0.4f, c);
            yield return PilotSoak.Vista("dragonlooks_" + kind.Lower + "_head_top",   head.position, yaw,       headLen * 0.5f,
                                                                                      Mathf.Max(9f, headLen * 2.2f), c);

            // The whole body from the side.
            Bounds box = Box(dragon);
            yield return PilotSoak.Vista("dragonlooks_" + kind.Lower + "_side", box.center, yaw + 90f,
                Mathf.Clamp(box.extents.magnitude * 1.3f, 12f, 60f), 4f, c);

            // Have a full turn about the dragon. Deciding whether a dragon is
            // upside down needs it from more than one direction, because from the
            // front the body just reads as sideways.
            for (int step = 0; step < 8; step++)
            {
                // Eight shots at 45 degrees apart make one full turn.
                yield return PilotSoak.Vista("dragonlooks_" + kind.Lower + "_turn" + step.ToString(CultureInfo.InvariantCulture),
                    box.center, yaw + step * 45f,
                    Mathf.Clamp(box.extents.magnitude * 0.85f, 11f, 40f), 6f, c);
            }

            // Put the sky back, so the next screenshot is not one of these.
            PilotDev5.Day();
        }

        // ---- spawning ----------------------------------------------------

        private static int Count(string prefab)
        {
            int count = 0;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch != null && Utils.GetPrefabName(ch.gameObject) == prefab) count++;
            }
            return count;
        }

        private static GameObject Newest(string prefab)
        {
            GameObject got = null;
            float best = float.MaxValue;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || Utils.GetPrefabName(ch.gameObject) != prefab) continue;
                float d = Vector3.Distance(ch.transform.position, PilotKit.Me.transform.position);
                if (d < best) { best = d; got = ch.gameObject; }
            }
            return got;
        }

        // Through the spawn console command first, then the prefab itself if
        // Valheim's console is not there to ask or the command made none.
        private static IEnumerator Spawn(TestPilot.Check c, string prefab, Vector3 at, Action<GameObject> got)
        {
            // The count taken before the command lets a new console spawn be told apart from
            // dragons already here.
            int before = Count(prefab);
            bool viaConsole = false;

            if (Console.instance != null)
            {
                Console.instance.TryRunCommand("spawn " + prefab);
                yield return new WaitForSeconds(2f);
                if (Count(prefab) > before) viaConsole = true;
            }

            // Newest picks the dragon of this prefab nearest the player, which after the command
            // is taken to be the new one.
            GameObject made = viaConsole ? Newest(prefab) : null;
            if (made == null)
            {
                GameObject perfab = ZNetScene.instance.GetPrefab(prefab);
                if (perfab != null)
                {
                    made = UnityEngine.Object.Instantiate(perfab, at,
                        Quaternion.LookRotation(PilotKit.Me.transform.position - at));
                }
            }
            else made.transform.position = at;

            c.Put("spawned_by", viaConsole ? "spawn command" : "direct");
            // got may receive null when neither route produced anything.
            got(made);
        }

        private static IEnumerator One(TestPilot.Check c, WildDragonKind kind)
        {
            Player me = PilotKit.Me;
            PilotKit.Heal(me);
            me.SetGodMode(true);        // a real dragon bites
            me.SetGhostMode(true);      // nothing can wander up and kill it
            me.TeleportTo(_field + Vector3.up * 1f, Quaternion.identity, false);
            yield return new WaitForSeconds(2f);
            // Clearing after the teleport, once the area has loaded, also catches things that only
            // spawned on arrival.
            Clear(160f);

            // 40 m ahead leaves room for a full-size dragon inside the 160 m cleared circle.
            Vector3 at = _field + Vector3.forward * 40f;
            float ground;
            if (ZoneSystem.instance.GetSolidHeight(at, out ground)) at.y = ground + 1f;

            GameObject dragon = null;
            yield return Spawn(c, kind.Prefab, at, got => dragon = got);
            if (!c.Expect(dragon != null, kind.Key + " did not spawn")) yield break;

            Character body = dragon.GetComponent<Character>();
            yield return new WaitForSeconds(6f);    // let it land on the ground

            // Put it down properly, so "stands" means on its feet and not settled
            // into the slope someone tried to put it on.
            if (body.IsFlying())
            {
                body.Land();
                yield return new WaitForSeconds(6f);
            }

            float got2;
            ZoneSystem.instance.GetSolidHeight(dragon.transform.position, out got2);
            Bounds box = Box(dragon);
            c.Put("parts", Parts(dragon));
            c.Put("feet_above_ground", F(dragon.transform.position.y - got2));
            c.Put("lowest_above_ground", F(box.min.y - got2));
            c.Put("size", F(box.size.x) + " x " + F(box.size.y) + " x " + F(box.size.z));
            // Within 1.5 m below the solid height still passes, which allows for feet set into
            // uneven ground.
            c.Expect(dragon.transform.position.y > got2 - 1.5f, kind.Key + " sank into the ground");

            yield return Frame(kind.Lower + "_stand", dragon, c);

            yield return Close(kind, dragon, c);

            // Then up off the ground, and held there.
            bool up = false;
            float airHeight = 0f;
            for (float t = 0f; t < 45f && !up; t += 0.5f)
            {
                // TakeOff is asked for again roughly every 3 s while it stays on the ground. The
                // 0.5 s window matches the step so each 3 s mark is caught once.
                if (!body.IsFlying() && t % 3f < 0.5f) body.TakeOff();
                yield return new WaitForSeconds(0.5f);
                float g;
                ZoneSystem.instance.GetSolidHeight(dragon.transform.position, out g);
                airHeight = dragon.transform.position.y - g;
                // Flying alone is not enough. It must be more than 8 m above the solid ground to
                // count.
                up = body.IsFlying() && airHeight > 8f;
            }
            c.Put("flew", up);
            c.Put("air_height", F(airHeight));

            yield return Frame(kind.Lower + "_air", dragon, c);
            c.Expect(up, kind.Key + " never got up into the air");

            // Destroying the dragon keeps it out of the next kind's count and out of the Newest
            // search.
            ZNetScene.instance.Destroy(dragon);
            yield return new WaitForSeconds(1f);
        }

        // ---- whelps ------------------------------------------------------

        private static IEnumerator Baby(TestPilot.Check c, WildDragonKind kind)
        {
            Player me = PilotKit.Me;
            me.SetGhostMode(true);
            me.TeleportTo(_field + Vector3.up * 1f, Quaternion.identity, false);
            yield return new WaitForSeconds(2f);
            Clear(160f);

            string prefab = WildDragonBabies.PrefabOf(kind);
            Vector3 at = _field + Vector3.forward * 6f;
            float ground;
            if (ZoneSystem.instance.GetSolidHeight(at, out ground)) at.y = ground + 0.5f;

            GameObject baby = null;
            yield return Spawn(c, prefab, at, got => baby = got);
            if (!c.Expect(baby != null, "the whelp did not spawn")) yield break;

            yield return new WaitForSeconds(3f);

            Character body = baby.GetComponent<Character>();
            Tameable tame = baby.GetComponent<Tameable>();
            c.Put("tameable", tame != null);
            c.Put("flying", body.IsFlying());

            // TameAllInArea is what you get for standing next to one with the
            // command. Take it to make sure, without waiting out the timer.
            Tameable.TameAllInArea(baby.transform.position, 5f);
            yield return new WaitForSeconds(2f);
            c.Put("tamed", body.IsTamed());
            c.Expect(body.IsTamed(), "the whelp did not take the tame");

            yield return Frame("whelp_tamed", baby, c);

            // Then walk away, and watch it come after.
            me.SetGhostMode(false);
            // Interacting with a tamed creature switches its follow state, so the whelp starts to
            // follow before the player moves.
            if (tame != null) tame.Interact(me, false, false);
            yield return new WaitForSeconds(1f);

            Vector3 away = _field + Vector3.right * 18f;
            float got2;
            if (ZoneSystem.instance.GetSolidHeight(away, out got2)) away.y = got2 + 0.5f;
            me.TeleportTo(away, Quaternion.identity, false);

            // Both distances are taken to where the player stands now, so the whelp must end at
            // least 4 m nearer than when the player arrived.
            float start = Vector3.Distance(baby.transform.position, away);
            yield return new WaitForSeconds(9f);
            float end = Vector3.Distance(baby.transform.position, me.transform.position);
            c.Put("start_gap", F(start));
            c.Put("end_gap", F(end));
            c.Expect(end < start - 4f, "the whelp did not follow");

            yield return Frame("whelp_follows", baby, c);
        }
    }
}
