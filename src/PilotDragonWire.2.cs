/*
 * A TestPilot suite filed under the key "dragonwire" that turns the dragon features on and checks
 * every dragon prefab. It then clears an open meadow stage, spawns and photographs each wild
 * dragon kind there, and grows a whelp through its stages with a shot at each. Finally it saddles,
 * rides, flies and dismounts the grown whelp, recording values with Put and judging them with
 * Expect. The steps hand state on through static fields: Field sets _field, which Adult and Whelp
 * spawn around, and Whelp leaves _whelp for Saddle, so later steps rely on earlier ones. Framing
 * helpers measure a dragon from its skinned bones, step the camera in until the body fills enough
 * of the frame, and swing or raise the camera when something is in the way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Holds no instances; the only state kept between steps is in the static fields _field, _whelp
    /// and the cached _mask, and it carries over into any later run until overwritten.
    /// </summary>
    internal static class PilotDragonWire
    {
        /// <summary>
        /// The suite's key in TestPilot.Suites and the first argument of every Run call below.
        /// </summary>
        private const string S = "dragonwire";

        // The shots are judged by the size of the dragon in the frame, as a fraction
        // of the frame height. Want is the floor a shot must reach, Aim the size the
        // camera is stepped in to when it falls short.
        internal const float Want = 0.30f;
        internal const float Aim = 0.45f;
        /// <summary>
        /// Used in two places: in Score it is the forest factor a site must beat, and in Adult it
        /// is the multiple of body length the first camera distance starts from.
        /// </summary>
        internal const float Forest = 1.15f;
        internal const float Girth = 1.0f;
        /// <summary>
        /// Radius in metres around _field that ClearStage clears and Standing counts.
        /// </summary>
        internal const float Stage = 80f;
        /// <summary>
        /// The most standing colliders Field accepts; at OpenEnough + 1 or more, it moves on to the
        /// next candidate.
        /// </summary>
        internal const int OpenEnough = 8;
        /// <summary>
        /// Default search radius for Candidates; Field widens to three times this when fewer than
        /// three picks come back.
        /// </summary>
        internal const float Reach = 400f;

        /// <summary>
        /// Ground point of the chosen stage, set by Field and used as the teleport and spawn centre
        /// by Adult and Whelp; until Field runs it keeps whatever an earlier run left, or zero.
        /// </summary>
        private static Vector3 _field;
        /// <summary>
        /// The whelp spawned by Whelp, which Saddle then rides and the end of All removes.
        /// </summary>
        private static GameObject _whelp;

        internal static void Register()
        {
            TestPilot.Suites[S] = All;
        }

        /// <summary>
        /// One Adult step runs for each entry in WildDragons.Kinds, while Whelp grows only the
        /// first kind. The Saddle step needs the whelp Whelp left behind, so the order here
        /// matters.
        /// </summary>
        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            yield return t.Run(S, "settings on and no sculpted bodies", Ready, 60f);
            yield return t.Run(S, "open land", Field, 150f);
            // The foreach variable is fresh on each pass, so each lambda keeps its own kind rather
            // than the last one.
            foreach (WildDragonKind kind in WildDragons.Kinds)
                yield return t.Run(S, kind.Key + " adult close up", c => Adult(c, kind), 150f);
            yield return t.Run(S, "the whelp at each growth stage", c => Whelp(c, WildDragons.Kinds[0]), 180f);
            yield return t.Run(S, "the grown dragon takes the saddle and flies", Saddle, 240f);

            // Put back what this turned.
            if (_whelp != null) { PilotKit.Remove(_whelp); _whelp = null; }
            // God and ghost mode were turned on in Field, and both go back off here.
            Player me = PilotKit.Me;
            me.SetGodMode(false);
            me.SetGhostMode(false);
            // Riding is turned back off, and WildDragonSculpt.Follow then re-reads the sculpt
            // state under the settings as they now stand.
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", false, () => !WildDragonRide.On);
            WildDragonSculpt.Follow();
        }

        /// <summary>
        /// Turns the needed features on and Dragon raising off, then checks each adult and baby
        /// prefab. Raising has to be off because Whelp sets the grown time directly and expects the
        /// quick-growth sizes. WildDragons.Follow and a one-second wait come after every setting,
        /// before any prefab or bundle state is read.
        /// </summary>
        private static IEnumerator Ready(TestPilot.Check c)
        {
            yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
            WildDragonSculpt.Follow();
            yield return new WaitForSeconds(1f);
            yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, () => WildDragonBabies.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, c);
            c.Expect(!DragonRaise.On, "Dragon raising is still on, so the whelp follows the raising stages and not the quick growth this suite steps through");
            yield return PilotKit.ServerCfg("0 - Features", "Mounts", true, () => Mounts.Enabled, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", true, () => WildDragonRide.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Pack dragons", true, () => WildDragonPack.On, c);
            WildDragons.Follow();
            yield return new WaitForSeconds(1f);
            c.Put("pack_bodies", WildDragonPack.On && WildDragonPack.HasBundle);
            c.Put("bundle_loaded", WildDragonSculpt.HasBundle);
            c.Expect(!WildDragonSculpt.On, "the sculpted dragon bodies can still go on");

            // Every adult and baby prefab, and how its figure reads against Moder's.
            foreach (WildDragonKind kind in WildDragons.Kinds)
            foreach (bool young in new[] { false, true })
            {
                // Each kind is checked twice, once as its adult prefab and once as its baby prefab
                // from WildDragonBabies.PrefabOf.
                string name = young ? WildDragonBabies.PrefabOf(kind) : kind.Prefab;
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                WildDragonFit fit = WildDragonSculpt.FitOf(kind.Key, young);
                // A missing prefab reads as not worn, so WildDragonSculpt.Worn is never handed
                // null.
                bool worn = prefab != null && WildDragonSculpt.Worn(prefab);
                // The fit figures are added only when FitOf returns one, and an empty Why adds
                // nothing.
                string read = (prefab != null ? "prefab" : "no prefab") + ", " + (worn ? "sculpted body" : "Moder look")
                    + (fit != null
                        ? ", " + fit.Parts + " parts, " + fit.Extras + " own bones, " + fit.Levels + " detail levels, "
                          + PilotKit.F(fit.OwnLength) + " m long against Moder's " + PilotKit.F(fit.ModerLength) + " m, wings "
                          + PilotKit.F(fit.OwnSpan) + " m against " + PilotKit.F(fit.ModerSpan) + " m"
                          + (string.IsNullOrEmpty(fit.Why) ? "" : ", " + fit.Why)
                        : "");
                c.Put(name, read);
                c.Expect(prefab != null, name + " is missing");
                // Ready expects the sculpted bodies to be off, so any prefab that still wears one
                // fails.
                c.Expect(!worn, name + " wears a sculpted body");
            }

            // The saddle and its recipe, for the suite that rides.
            GameObject saddle = ZNetScene.instance.GetPrefab("MP_SaddleDragon");
            c.Put("saddle_prefab", saddle != null);
            c.Expect(saddle != null, "no MP_SaddleDragon item");
            // The first riding mount kind, or null when there is none.
            MountKind ghostRider = WildDragonRide.Kinds.Count > 0 ? WildDragonRide.Kinds[0] : null;
            // The recipe reads "none" when there is no kind or no crafted recipe; otherwise it
            // reports whether the recipe is enabled.
            c.Put("recipe", ghostRider != null && ghostRider.Crafted != null
                ? (ghostRider.Crafted.m_enabled ? "in the forge" : "waiting for the Queen") : "none");
            c.Put("queen_beaten", BossGates.Beaten("defeated_queen"));
            c.Put("mount_kinds", WildDragonRide.Kinds.Count);
        }

        // ------------------------------------------------------------------ ground

        private static int _mask;
        /// <summary>
        /// Built on first use and cached. Zero marks it as not yet built, so if none of these
        /// layers exist the mask is rebuilt on every call. Terrain is not in it, so ground never
        /// counts as an object here.
        /// </summary>
        private static int Mask
        {
            get
            {
                if (_mask == 0)
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item", "vehicle");
                return _mask;
            }
        }

        /// <summary>
        /// Removes loose world objects within radius of at and returns how many networked objects
        /// went. Players and characters are skipped. What is kept for removal: static-physics
        /// objects outside locations, trees, logs, destructibles, pickables, mine rocks and
        /// building pieces.
        /// </summary>
        internal static int ClearStage(Vector3 at, float radius)
        {
            int removed = 0;
            // Several colliders can belong to one networked object; this set makes each one count
            // and get removed once.
            HashSet<ZNetView> seen = new HashSet<ZNetView>();
            Collider[] hits = Physics.OverlapSphere(at, radius, Mask);
            foreach (Collider hit in hits)
            {
                if (hit == null) continue;
                GameObject obj = Projectile.FindHitObject(hit);
                if (obj == null) continue;
                if (obj.GetComponentInParent<Player>() != null || obj.GetComponentInParent<Character>() != null) continue;
                // && binds tighter than ||, so the Location exclusion applies only to the
                // StaticPhysics case; a tree or rock inside a location is still removed.
                bool thing = obj.GetComponentInParent<StaticPhysics>() != null && obj.GetComponentInParent<Location>() == null
                    || obj.GetComponentInParent<TreeBase>() != null || obj.GetComponentInParent<TreeLog>() != null
                    || obj.GetComponentInParent<Destructible>() != null || obj.GetComponentInParent<Pickable>() != null
                    || obj.GetComponentInParent<MineRock5>() != null || obj.GetComponentInParent<MineRock>() != null
                    || obj.GetComponentInParent<WearNTear>() != null;
                if (!thing) continue;
                ZNetView view = obj.GetComponentInParent<ZNetView>();
                // Skips views that are invalid, that carry a player, or that were already removed;
                // HashSet.Add returns false on a repeat.
                if (view == null || !view.IsValid() || view.GetComponent<Player>() != null || !seen.Add(view)) continue;
                PilotKit.Remove(view.gameObject);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// Counts colliders rather than objects, so a tree with three colliders adds three. Unlike
        /// ClearStage, it also counts anything under a Location, which ClearStage leaves standing.
        /// A location at the stage can therefore keep the count above OpenEnough however many
        /// clearing rounds run.
        /// </summary>
        internal static int Standing(Vector3 at, float radius)
        {
            int n = 0;
            Collider[] hits = Physics.OverlapSphere(at, radius, Mask);
            foreach (Collider hit in hits)
            {
                GameObject obj = hit != null ? Projectile.FindHitObject(hit) : null;
                if (obj == null || obj.GetComponentInParent<Character>() != null) continue;
                if (obj.GetComponentInParent<TreeBase>() != null || obj.GetComponentInParent<Destructible>() != null
                    || obj.GetComponentInParent<WearNTear>() != null || obj.GetComponentInParent<StaticPhysics>() != null
                    || obj.GetComponentInParent<Location>() != null) n++;
            }
            return n;
        }

        // What still stands, by kind, with the nearest of each.
        internal static string StandingKinds(Vector3 at, float radius)
        {
            Dictionary<string, int> kinds = new Dictionary<string, int>();
            Dictionary<string, float> nearest = new Dictionary<string, float>();
            Collider[] hits = Physics.OverlapSphere(at, radius, Mask);
            foreach (Collider hit in hits)
            {
                GameObject obj = hit != null ? Projectile.FindHitObject(hit) : null;
                if (obj == null || obj.GetComponentInParent<Character>() != null) continue;
                if (obj.GetComponentInParent<TreeBase>() == null && obj.GetComponentInParent<Destructible>() == null
                    && obj.GetComponentInParent<WearNTear>() == null && obj.GetComponentInParent<StaticPhysics>() == null
                    && obj.GetComponentInParent<Location>() == null)
                    continue;
                Location loc = obj.GetComponentInParent<Location>();
                string name = (loc != null ? Utils.GetPrefabName(loc.gameObject) + "/" : "") + Utils.GetPrefabName(obj);
                float dist = Vector3.Distance(at, obj.transform.position);
                // A name's count starts at zero on its first sighting; later sightings keep the
                // smaller distance.
                kinds[name] = (kinds.TryGetValue(name, out int n) ? n : 0) + 1;
                nearest[name] = nearest.TryGetValue(name, out float d) ? Mathf.Min(d, dist) : dist;
            }
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> k in kinds)
                parts.Add(k.Key + " " + k.Value + " nearest " + PilotKit.F(nearest[k.Key]) + " m");
            return parts.Count > 0 ? string.Join(", ", parts) : "nothing";
        }

        // Meadows well above the water and not too uneven; the more forest, the
        // lower the score.
        internal static float Score(Vector3 at)
        {
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null || ZoneSystem.instance == null || wg.GetBiome(at) != Heightmap.Biome.Meadows)
                return -1f;
            float spread = PilotDev5.Spread(at, out float water);
            if (water < ZoneSystem.instance.m_waterLevel + 3f || spread > 4f) return -1f;
            return (WorldGenerator.GetForestFactor(at) - Forest) * 10f - spread;
        }

        /// <summary>
        /// Samples rings every 50 m out to reach, with 24 points 15 degrees apart on each ring.
        /// With the default 400 m that is 1 + 8*24 = 193 points, scored from WorldGenerator
        /// heights. The best positive scores are kept greedily, each at least 120 m from every
        /// earlier pick, up to four.
        /// </summary>
        internal static List<Vector3> Candidates(Vector3 near, float reach = Reach)
        {
            WorldGenerator wg = WorldGenerator.instance;
            List<KeyValuePair<float, Vector3>> all = new List<KeyValuePair<float, Vector3>>();
            for (float r = 0f; r <= reach; r += 50f)
            for (int i = 0; i < 24; i++)
            {
                float a = i * 15f * Mathf.Deg2Rad;
                Vector3 p = new Vector3(near.x + Mathf.Cos(a) * r, 0f, near.z + Mathf.Sin(a) * r);
                p.y = wg.GetHeight(p.x, p.z);
                float s = Score(p);
                if (s > 0f) all.Add(new KeyValuePair<float, Vector3>(s, p));
                // The centre ring is a single point, and without the break it would be scored 24
                // times.
                if (r == 0f) break;
            }
            // Sorted highest score first, which is why the comparison runs b against a.
            all.Sort(delegate(KeyValuePair<float, Vector3> a, KeyValuePair<float, Vector3> b) { return b.Key.CompareTo(a.Key); });
            List<Vector3> picks = new List<Vector3>();
            foreach (KeyValuePair<float, Vector3> c in all)
            {
                bool apart = true;
                foreach (Vector3 o in picks) if (Vector3.Distance(o, c.Value) < 120f) { apart = false; break; }
                if (apart) picks.Add(c.Value);
                if (picks.Count >= 4) break;
            }
            return picks;
        }

        // ------------------------------------------------------ the field and a stage

        private static IEnumerator Field(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            PilotKit.Heal(p);
            p.SetGodMode(true);
            p.SetGhostMode(true);

            List<Vector3> picks = Candidates(p.transform.position);
            if (picks.Count < 3)
            {
                // Look three times as far and add only picks far enough from every
                // one already kept to count as a different stage.
                foreach (Vector3 far in Candidates(p.transform.position, Reach * 3f))
                {
                    bool distinct = true;
                    // A point only counts as distinct if it is 120 m from every kept pick; the
                    // wider search repeats the near rings, so those points fall away here.
                    foreach (Vector3 kept in picks) distinct &= Vector3.Distance(kept, far) >= 120f;
                    if (distinct && picks.Count < 4) picks.Add(far);
                }
            }
            c.Put("candidates", picks.Count);
            if (picks.Count == 0) picks.Add(p.transform.position); // nothing good in reach: try where we stand

            int best = -1;
            int felled = 0;
            // picks can hold at most four, but the i < 4 bound keeps the loop at four tries even
            // so.
            for (int i = 0; i < picks.Count && i < 4; i++)
            {
                Vector3 at = picks[i];
                p.TeleportTo(at + Vector3.up * 2f, Quaternion.identity, true);
                yield return new WaitForSeconds(1f);
                // Waits up to 120 half-second steps, 60 s, until the teleport has finished and the
                // zone is loaded, then three fixed seconds more.
                for (float s = 0f; s < 60f; s += 0.5f)
                {
                    if (!p.IsTeleporting() && ZoneSystem.instance.IsZoneLoaded(at)) break;
                    yield return new WaitForSeconds(0.5f);
                }
                yield return new WaitForSeconds(3f);
                // The candidate height came from WorldGenerator.GetHeight; where a solid height is
                // found it replaces that.
                if (ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000)) at.y = ground;
                _field = at;
                PilotDev5.ClearAround(_field, 90f, p);
                // felled resets for each candidate, so the reported total covers only the last
                // site tried.
                felled = 0;
                // Three clearing rounds a second apart, summing what each one removes.
                for (int round = 0; round < 3; round++)
                {
                    felled += ClearStage(_field, Stage);
                    yield return new WaitForSeconds(1f);
                }
                best = Standing(_field, Stage);
                c.Put("try" + i, at.ToString("F0") + ", forest " + PilotKit.F(WorldGenerator.GetForestFactor(at))
                    + ", felled " + felled + ", standing " + best);
                // The leftover breakdown is only gathered for a site that fails.
                if (best > OpenEnough) c.Put("try" + i + "_left", StandingKinds(_field, Stage));
                if (best <= OpenEnough) break;
            }
            c.Put("field", _field.ToString("F0"));
            c.Put("felled", felled);
            c.Put("standing_within_" + Stage.ToString("0") + "m", best);
            c.Put("sun_from", Sun().ToString("F2"));
            c.Expect(best <= OpenEnough, "no open stage: " + best + " trees, rocks or walls still stand within "
                + Stage.ToString("0") + " m after three clearing rounds, " + OpenEnough + " is the most allowed");
        }

        // The flat direction the sunlight comes from.
        internal static Vector3 Sun()
        {
            Light a = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            // Minus the light's forward points back toward the light; with no light the answer is
            // world forward.
            Vector3 toward = a != null ? -a.transform.forward : Vector3.forward;
            toward.y = 0f;
            // A light pointing straight up or down leaves no flat direction, so world forward is
            // used.
            if (toward.sqrMagnitude <= 0.001f) return Vector3.forward;
            return toward.normalized;
        }

        /// <summary>
        /// Faces go along the flat part of forward and does nothing for a null object or a vertical
        /// direction.
        /// </summary>
        internal static void Turn(GameObject go, Vector3 forward)
        {
            forward.y = 0f;
            if (go == null || forward.sqrMagnitude < 0.001f) return;
            Quaternion turn = Quaternion.LookRotation(forward.normalized);
            go.transform.rotation = turn;
            Rigidbody body = go.GetComponent<Rigidbody>();
            // The rigidbody gets the same rotation with its spin zeroed, so physics does not carry
            // the old heading or keep turning it.
            if (body != null) { body.rotation = turn; body.angularVelocity = Vector3.zero; }
        }

        // ---------------------------------------------------------------- framing

        private static Bounds Box(GameObject go)
        {
            Bounds b = new Bounds(go.transform.position, Vector3.one);
            bool found = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || r is ParticleSystemRenderer || r.forceRenderingOff || !r.gameObject.activeInHierarchy) continue;
                if (!found) { b = r.bounds; found = true; }
                else b.Encapsulate(r.bounds);
            }
            return b;
        }

        /// <summary>
        /// Matches by substring, so any bone whose name merely contains one of these words counts
        /// as wing.
        /// </summary>
        private static bool Wing(string bone)
        {
            return bone.Contains("ForeArm") || bone.Contains("Hand") || bone.Contains("Arm.001") || bone.Contains("Shoulder");
        }

        // The points the dragon is actually made of, taken from the bones it is
        // skinned to rather than the meshes around it. The wings are left out.
        internal static Bounds Body(GameObject go)
        {
            // Falls back to Box when there is no host renderer or it has no bones.
            SkinnedMeshRenderer host = WildDragonBind.Host(go);
            Transform[] bones = host != null ? host.bones : null;
            if (bones == null || bones.Length == 0) return Box(go);
            // The first bone that is kept replaces this start, so the object's own position is not
            // part of the bound.
            Bounds b = new Bounds(go.transform.position, Vector3.zero);
            bool found = false;
            foreach (Transform bone in bones)
            {
                if (bone == null || Wing(bone.name)) continue;
                if (!found) { b = new Bounds(bone.position, Vector3.zero); found = true; }
                else b.Encapsulate(bone.position);
            }
            // If every bone is null or a wing bone, the renderer box is used instead.
            if (!found) return Box(go);
            // Bounds.Expand adds to the size, so each face moves out by half the amount. For a 10
            // x 4 x 3 bound, the size magnitude is about 11.2, and 8% of that is about 0.89, so
            // each face moves out about 0.45 m. Small bounds grow by at least 0.5 m in all.
            b.Expand(Mathf.Max(0.5f, b.size.magnitude * 0.08f)); // a joint is not a surface
            return b;
        }

        // The length of the bound along the body's flat forward.
        internal static float Along(GameObject go, Bounds body)
        {
            Vector3 fwd = go.transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = body.center + Vector3.Scale(body.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                float p = Vector3.Dot(corner - body.center, fwd);
                lo = Mathf.Min(lo, p);
                hi = Mathf.Max(hi, p);
            }
            return Mathf.Max(1f, hi - lo);
        }

        // The camera the game draws with.
        private static Camera Eye
        {
            // Falls back to Camera.main when the game camera is not there.
            get { return GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main; }
        }

        // How much of the frame the body fills, top of it minus the bottom of it:
        // the eight corners of the bound put through the camera, and the answer
        // taken as a fraction of the frame's height. Zero when nothing of it is
        // in front of the camera at all.
        internal static float Fraction(Camera cam, Vector3 at, Vector3 focus, Bounds box)
        {
            if (cam == null) return 0f;
            Vector3 pos = cam.transform.position;
            Quaternion rot = cam.transform.rotation;
            cam.transform.position = at;
            cam.transform.LookAt(focus);
            float lo = 1f, hi = 0f;
            int seen = 0;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = box.center + Vector3.Scale(box.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 v = cam.WorldToViewportPoint(corner);
                // Corners behind the camera are skipped, and heights are clamped to the frame, so
                // the answer never exceeds 1.
                if (v.z <= 0f) continue;
                seen++;
                lo = Mathf.Min(lo, Mathf.Clamp01(v.y));
                hi = Mathf.Max(hi, Mathf.Clamp01(v.y));
            }
            cam.transform.position = pos;
            cam.transform.rotation = rot;
            return seen == 0 ? 0f : Mathf.Max(0f, hi - lo);
        }

        /// <summary>
        /// A point far metres out from focus at bearing turn degrees about the vertical from world
        /// +z, raised by up. A turn of 90 puts it along +x. Passing a dragon's yaw as turn puts the
        /// camera out in front of it.
        /// </summary>
        internal static Vector3 Spot(Vector3 focus, float turn, float far, float up)
        {
            return focus + Quaternion.Euler(0f, turn, 0f) * Vector3.forward * far + Vector3.up * up;
        }

        // Something the body is made of, or a character.
        private static bool Own(Collider hit, GameObject subject)
        {
            if (hit == null) return true;
            if (subject != null && hit.transform.IsChildOf(subject.transform)) return true;
            return hit.GetComponentInParent<Player>() != null || hit.GetComponentInParent<Character>() != null;
        }

        // Something between the camera and the subject: the camera below the
        // ground, something around the camera itself, terrain across the line,
        // or anything a camera-sized sphere meets on its way to the focus.
        internal static bool Blocked(Vector3 focus, Vector3 at, GameObject subject)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000))
                if (at.y < ground + 1.5f) return true;
            foreach (Collider hit in Physics.OverlapSphere(at, 1f, Mask, QueryTriggerInteraction.Ignore))
                if (!Own(hit, subject)) return true;
            Vector3 seg = at - focus;
            float far = seg.magnitude;
            // A camera sitting on the focus has no line to test, so after the first two checks it
            // counts as clear.
            if (far < 0.01f) return false;
            // The terrain line starts up to 1.5 m above the focus, or a fifth of the distance when
            // closer, so the ground under a dragon's body does not cut it.
            if (Physics.Linecast(focus + Vector3.up * Mathf.Min(1.5f, far * 0.2f), at, LayerMask.GetMask("terrain")))
                return true;
            // A 1 m sphere is swept from the focus out to the camera over the full distance, so
            // anything fat enough to hide the line is caught.
            foreach (RaycastHit hit in Physics.SphereCastAll(focus, 1f, seg / far, far, Mask, QueryTriggerInteraction.Ignore))
                if (!Own(hit.collider, subject)) return true;
            return false;
        }

        /// <summary>
        /// Frames box from bearing turn and takes one picture through PilotSoak.Vista, then records
        /// fraction, distance and view and expects both to pass. The distance starts at far clamped
        /// to [least, most], and may move in but never below least.
        /// </summary>
        private static IEnumerator Shot(string name, Bounds box, float turn, float far, float up,
            float least, float most, TestPilot.Check c, GameObject subject, Transform follow = null)
        {
            Camera cam = Eye;
            Vector3 focus = box.center;
            float use = Mathf.Clamp(far, least, most);
            float fraction = 0f;
            // Stepped in toward Aim while the fraction stays under Want.
            for (int pass = 0; pass < 3; pass++)
            {
                // Each pass scales the distance by fraction/Aim, kept between 0.4 and 0.9, or by
                // 0.5 when almost nothing shows. For example, length 10 gives far 11.5 with least
                // 7; a fraction of 0.2 scales it by 0.44 to 5.1, which is raised to 7. The next
                // pass cannot get closer than 7, so it stops.
                fraction = Fraction(cam, Spot(focus, turn, use, up), focus, box);
                if (fraction >= Want) break;
                float grown = Mathf.Max(least, use * Mathf.Clamp(fraction > 0.01f ? fraction / Aim : 0.5f, 0.4f, 0.9f));
                // Stops once the step in would move less than 5 cm, which happens when least is
                // reached.
                if (grown >= use - 0.05f) break;
                use = grown;
            }
            bool blocked = Blocked(focus, Spot(focus, turn, use, up), subject);
            float swung = 0f, raised = 0f;
            // A blocked view is swung around and raised until one is clear.
            if (blocked)
            {
                bool answered = false;
                // Tries heights 0, 3, 6, 9 and 12 m above up, with twelve bearings 30 degrees
                // apart at each, so a level swing is tried before any rise. The first clear pair
                // wins and replaces turn and up.
                for (float r = 0f; r <= 12f && !answered; r += 3f)
                    for (int i = 0; i < 12 && !answered; i++)
                    {
                        float t = turn + i * 30f;
                        if (!Blocked(focus, Spot(focus, t, use, up + r), subject)) { swung = i * 30f; raised = r; turn = t; up += r; answered = true; }
                    }
                blocked = !answered;
            }
            // Measured again at the final pose, since the step-in loop measured before any swing
            // or rise.
            fraction = Fraction(cam, Spot(focus, turn, use, up), focus, box);
            Player p = PilotKit.Me;
            // Without a follow transform, the player is set 1.5 m beyond the camera on the same
            // bearing, 0.2 m above the ground when it is found.
            if (follow == null && p != null)
            {
                Vector3 spot = Spot(focus, turn, use + 1.5f, 0f);
                if (ZoneSystem.instance.GetSolidHeight(spot, out float y, 1000)) spot.y = y + 0.2f;
                p.transform.position = spot;
            }
            // With a follow transform, this is the focus's height above it; otherwise it is a
            // fixed 1.25.
            float eye = follow != null ? focus.y - follow.position.y : 1.25f;
            yield return PilotSoak.Vista("dragonwire_" + name, focus, turn, use, up, c, follow, eye);
            c.Put(name + "_fraction", PilotKit.F(fraction));
            c.Put(name + "_far_up", PilotKit.F(use) + " m, " + PilotKit.F(up) + " m up");
            c.Put(name + "_view", (blocked ? "still blocked" : "clear") + ", swung " + swung.ToString("0") + ", raised " + PilotKit.F(raised));
            c.Expect(fraction >= Want, name + " shows the dragon at " + PilotKit.F(fraction) + " of the frame height, under " + PilotKit.F(Want));
            c.Expect(!blocked, name + " has something between the camera and the dragon from every side");
        }

        // -------------------------------------------------------------- the bodies

        // A prefab's own parts are found by name.
        private static int Parts(GameObject go)
        {
            int n = 0;
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("MP_DragonPart", StringComparison.Ordinal)) n++;
            return n;
        }

        // Every renderer that is not one of the sculpted body's own.
        private static string Leftovers(GameObject go)
        {
            List<string> found = new List<string>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                if (WildDragonBind.Ours(r)) continue;
                bool drawing = r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy;
                found.Add(r.gameObject.name + ":" + r.GetType().Name + ":" + (drawing ? "drawing" : "off")
                    + (r.sharedMaterial != null ? ":" + r.sharedMaterial.name : ""));
            }
            return found.Count > 0 ? string.Join(" | ", found.ToArray()) : "none";
        }

        // The sculpted body's skinned renderers, found by name.
        private static int Worn(GameObject go)
        {
            int n = 0;
            foreach (SkinnedMeshRenderer r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.gameObject.name.StartsWith("MP_DragonOn_", StringComparison.Ordinal)) n++;
            return n;
        }

        /// <summary>
        /// Returns null when the prefab is unknown. Otherwise it places the copy half a metre above
        /// the solid ground when that is found, and faces it toward the sun.
        /// </summary>
        private static GameObject Spawn(string prefab, Vector3 at)
        {
            GameObject template = ZNetScene.instance.GetPrefab(prefab);
            if (template == null) return null;
            if (ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000)) at.y = ground + 0.5f;
            return UnityEngine.Object.Instantiate(template, at, Quaternion.LookRotation(Sun()));
        }

        /// <summary>
        /// The first transform in the hierarchy, inactive ones included, with exactly this name;
        /// null when none has it.
        /// </summary>
        private static Transform Bone(GameObject go, string name)
        {
            Transform[] all = go.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++) if (all[i].name == name) return all[i];
            return null;
        }

        /// <summary>
        /// Clears the stage again, then spawns this kind 12 m from it toward the sun. It lands the
        /// dragon if it is flying, freezes its AI, and moves it back if it has strayed more than 40
        /// m. It then turns it to face the sun, reports its make-up and sizes, and takes front,
        /// side and quarter shots, plus a face shot when it has a Head bone.
        /// </summary>
        private static IEnumerator Adult(TestPilot.Check c, WildDragonKind kind)
        {
            Player p = PilotKit.Me;
            p.TeleportTo(_field + Vector3.up * 0.5f, Quaternion.identity, false);
            yield return new WaitForSeconds(1.5f);
            PilotDev5.ClearAround(_field, 90f, p);
            ClearStage(_field, Stage);
            PilotSoak.Golden();
            yield return new WaitForSeconds(1.5f);

            Vector3 lean = Sun();
            GameObject dragon = Spawn(kind.Prefab, _field + lean * 12f);
            if (!c.Expect(dragon != null, kind.Key + " did not spawn")) yield break;

            Character body = dragon.GetComponent<Character>();
            yield return new WaitForSeconds(4f);
            // Gets four seconds to settle first, and five more to come down if it is still in the
            // air.
            if (body.IsFlying())
            {
                body.Land();
                yield return new WaitForSeconds(5f);
            }
            // Held still before anyone looks at it.
            MonsterAI held = dragon.GetComponent<MonsterAI>();
            if (held != null) held.enabled = false;
            // Landed too far from the stage: put back beside it.
            if (Vector3.Distance(dragon.transform.position, _field) > 40f)
            {
                Vector3 near = _field + lean * 12f;
                if (ZoneSystem.instance.GetSolidHeight(near, out float y, 1000)) near.y = y + 0.5f;
                dragon.transform.position = near;
            }
            Turn(dragon, lean);
            yield return new WaitForSeconds(1.5f);

            // The body alone and all of it: the first is what a shot frames and
            // judges against, the second the size reported.
            Bounds box = Body(dragon);
            Bounds whole = Box(dragon);
            float length = Along(dragon, box);
            // The camera height is 35% of the body's height, kept between 1.5 and 6 m; an 8 m tall
            // body gives 2.8 m.
            float up = Mathf.Clamp(box.size.y * 0.35f, 1.5f, 6f);
            LODGroup group = dragon.GetComponentInChildren<LODGroup>(true);

            c.Put("scale", PilotKit.F(dragon.transform.localScale.x));
            c.Put("bundle_loaded", WildDragonSculpt.HasBundle);
            c.Put("sculpted", WildDragonSculpt.Worn(dragon));
            c.Put("worn_renderers", Worn(dragon));
            c.Put("parts_floating", Parts(dragon));
            c.Put("lod_levels", group != null ? group.lodCount : 0);

            yield return new WaitForEndOfFrame();
            c.Put("leftover_renderers", Leftovers(dragon));
            c.Put("size", PilotKit.F(whole.size.x) + " x " + PilotKit.F(whole.size.y) + " x " + PilotKit.F(whole.size.z));
            c.Put("body_length", PilotKit.F(length));
            c.Put("stage_gap", PilotKit.F(Vector3.Distance(dragon.transform.position, _field)));
            c.Put("standing_near", Standing(box.center, length * 1.5f));
            // Vanilla parts only fail the check when the dragon is marked as sculpted.
            c.Expect(Parts(dragon) == 0 || !WildDragonSculpt.Worn(dragon),
                kind.Key + " still wears " + Parts(dragon) + " vanilla parts over its sculpted body");
            // A dragon marked as sculpted must have at least one MP_DragonOn_ renderer.
            c.Expect(!WildDragonSculpt.Worn(dragon) || Worn(dragon) > 0,
                kind.Key + " is marked sculpted but shows no sculpted renderer");

            float yaw = dragon.transform.eulerAngles.y;
            // The three shots differ only in bearing: yaw puts the camera in front, +90 at the
            // side and +45 between. Each starts at 1.15 lengths, allowed from 0.7 to 1.3.
            yield return Shot(kind.Lower + "_front", box, yaw, length * Forest, up, length * 0.7f, length * 1.3f, c, dragon);
            yield return Shot(kind.Lower + "_side", box, yaw + 90f, length * Forest, up, length * 0.7f, length * 1.3f, c, dragon);
            yield return Shot(kind.Lower + "_quarter", box, yaw + 45f, length * Forest, up, length * 0.7f, length * 1.3f, c, dragon);
            Transform head = Bone(dragon, "Head");
            if (head != null)
            {
                Transform jaw = Bone(dragon, "Jaw");
                // The skull cube's edge is 2.5 times the head-to-jaw distance, or 15% of the body
                // length with no jaw, and never under 1 m. A jaw 0.6 m from the head gives a 1.5 m
                // cube.
                float height = jaw != null ? Mathf.Max(1f, Vector3.Distance(head.position, jaw.position) * 2.5f)
                                           : Mathf.Max(1f, length * 0.15f);
                Vector3 facing = head.position - box.center;
                facing.y = 0f;
                // When the head sits within 0.1 m of the body centre on the flat, the dragon's own
                // forward is used instead.
                facing = facing.sqrMagnitude > 0.01f ? facing.normalized : dragon.transform.forward;
                Bounds skull = new Bounds(head.position, Vector3.one * height);
                float factor = Quaternion.LookRotation(facing).eulerAngles.y;
                // The face is taken 25 degrees off the head's direction, 4 m out within 3 to 5,
                // and 0.6 m up.
                yield return Shot(kind.Lower + "_face", skull, factor + 25f, 4f, 0.6f, 3f, 5f, c, dragon);
            }

            PilotDev5.Day();
            // Removed through ZNetScene, after lighting goes back to day.
            ZNetScene.instance.Destroy(dragon);
            yield return new WaitForSeconds(1f);
        }

        // ---------------------------------------------------------------- whelp

        private static ZDO WhelpZdo
        {
            // Null when there is no whelp or its view is not valid.
            get
            {
                ZNetView view = _whelp != null ? _whelp.GetComponent<ZNetView>() : null;
                return view != null && view.IsValid() ? view.GetZDO() : null;
            }
        }

        /// <summary>
        /// Each growth stage is shot from the whelp's right side.
        /// </summary>
        private static IEnumerator StageShot(TestPilot.Check c, string name)
        {
            // Side on rather than head on, and aimed at the height of the head
            // rather than the middle of the bound.
            Vector3 sun = Sun();
            // Turning the sun direction -90 degrees makes the whelp stand side-on to the light,
            // and the camera bearing of yaw + 90 below then sits on its lit side.
            Turn(_whelp, Quaternion.Euler(0f, -90f, 0f) * sun);
            yield return new WaitForSeconds(0.5f);
            Bounds b = Box(_whelp);
            Transform head = Bone(_whelp, "Head");
            Vector3 focus = b.center;
            // Without a Head bone, the focus sits three quarters of the way up the bound.
            focus.y = head != null ? Mathf.Clamp(head.position.y, b.min.y, b.max.y)
                                   : b.center.y + b.extents.y * 0.5f;
            b = new Bounds(focus, b.size);
            float span = Mathf.Max(new[] { b.size.x, b.size.y, b.size.z });
            c.Put("size_" + name, PilotKit.F(b.size.x) + " x " + PilotKit.F(b.size.y) + " x " + PilotKit.F(b.size.z));
            c.Put("scale_" + name, PilotKit.F(_whelp.transform.localScale.x));
            // The camera height is 1.6 m plus a quarter of the height, kept between 2 and 2.5 m; a
            // 1 m tall whelp gives 2 m.
            float up = Mathf.Clamp(1.6f + b.size.y * 0.25f, 2f, 2.5f);
            // Starts 2.5 m plus 0.6 of the largest side, allowed from 1.8 to 4 m; a 2 m span gives
            // 3.7 m.
            yield return Shot("whelp_" + name, b, _whelp.transform.eulerAngles.y + 90f, 2.5f + span * 0.6f, up, 1.8f, 4f, c, _whelp);
        }

        /// <summary>
        /// Spawns the baby of the given kind 6 m toward the sun, tames everything within 5 m of it,
        /// and freezes its AI. It then steps through every growth stage with a shot at each. The
        /// whelp is left in _whelp, tamed and fully grown, for Saddle.
        /// </summary>
        private static IEnumerator Whelp(TestPilot.Check c, WildDragonKind kind)
        {
            Player p = PilotKit.Me;
            p.TeleportTo(_field + Vector3.up * 0.5f, Quaternion.identity, false);
            yield return new WaitForSeconds(1.5f);
            PilotDev5.ClearAround(_field, 90f, p);
            ClearStage(_field, Stage);
            _whelp = Spawn(WildDragonBabies.PrefabOf(kind), _field + Sun() * 6f);
            if (!c.Expect(_whelp != null, "the whelp did not spawn")) yield break;
            yield return new WaitForSeconds(3f);

            Tameable.TameAllInArea(_whelp.transform.position, 5f);
            yield return new WaitForSeconds(1.5f);
            Character body = _whelp.GetComponent<Character>();
            MonsterAI ai = _whelp.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = false;
            c.Put("tamed", body.IsTamed());
            c.Put("raising_on", DragonRaise.On);
            c.Put("sculpted", WildDragonSculpt.Worn(_whelp));
            c.Put("parts_floating", Parts(_whelp));
            c.Put("bundle_loaded", WildDragonSculpt.HasBundle);
            yield return new WaitForEndOfFrame();
            c.Put("leftover_renderers", Leftovers(_whelp));
            c.Expect(body.IsTamed(), "the whelp did not take the tame");

            PilotSoak.Golden();
            yield return new WaitForSeconds(1.5f);

            // Straight through the stages: the grown time sets each one.
            ZDO zdo = WhelpZdo;
            for (int stage = 0; stage < WildDragonBabies.StageScales.Length; stage++)
            {
                // Each stage gets a grown time of 1800 s per stage (stage 2 gets 3600), except the
                // last, which gets the full GrowTime. The scale is then expected to match
                // ScaleOf(stage) within 0.01 after 2.5 s.
                zdo.Set(WildDragonBabies.GrownHash, stage == WildDragonBabies.StageScales.Length - 1
                    ? WildDragonBabies.GrowTime : 1800f * stage);
                yield return new WaitForSeconds(2.5f);
                c.Expect(Mathf.Abs(_whelp.transform.localScale.x - WildDragonBabies.ScaleOf(stage)) < 0.01f,
                    "stage " + stage + " is not at its size");
                yield return StageShot(c, "stage" + stage);
            }
            c.Put("state", WildDragonRide.State(body, _whelp.GetComponent<Tameable>()));

            PilotDev5.Day();
            // The AI is turned back on so the grown whelp acts normally in Saddle.
            if (ai != null) ai.enabled = true;
        }

        /// <summary>
        /// Puts the dragon saddle on the grown whelp and mounts it, then shoots it seated. It
        /// checks that jump does not throw the rider off, that a held climb flies, and that letting
        /// go stops the climb. It ends by dismounting in the air and checking where the rider comes
        /// down. Each failed key Expect ends the step early.
        /// </summary>
        private static IEnumerator Saddle(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Tameable tame = _whelp != null ? _whelp.GetComponent<Tameable>() : null;
            Character body = _whelp != null ? _whelp.GetComponent<Character>() : null;
            if (!c.Expect(tame != null && body != null, "no grown whelp")) yield break;
            c.Put("riding_on", WildDragonRide.On);
            c.Put("young", WildDragonRide.Young(tame));
            c.Expect(WildDragonRide.On, "Dragon riding is off");
            c.Expect(!WildDragonRide.Young(tame), "the whelp still counts as young");
            c.Expect(tame.m_saddle != null, "the whelp has no saddle seat");

            // Ghost mode, on since Field, goes off here, and the player is set 3 m to the whelp's
            // right, facing it.
            p.SetGhostMode(false);
            Vector3 beside = _whelp.transform.position + _whelp.transform.right * 3f;
            if (ZoneSystem.instance.GetSolidHeight(beside, out float y, 1000)) beside.y = y + 0.3f;
            p.TeleportTo(beside, Quaternion.LookRotation(_whelp.transform.position - beside), false);
            yield return new WaitForSeconds(1.5f);
            PilotKit.ClearBag();
            ItemDrop.ItemData saddle = PilotKit.Give("MP_SaddleDragon", 1, 1);
            if (!c.Expect(saddle != null, "could not give the dragon saddle")) yield break;
            tame.UseItem(p, saddle);
            yield return new WaitForSeconds(2f);
            ZDO zdo = WhelpZdo;
            // Reads the game's saddle flag from the whelp's ZDO; a missing ZDO reads as not
            // saddled.
            bool put = zdo != null && zdo.GetBool(ZDOVars.s_haveSaddleHash, false);
            c.Put("saddled", put);
            c.Put("state_saddled", WildDragonRide.State(body, tame));
            if (!c.Expect(put, "the saddle did not go on")) yield break;

            // Mounted the way any tameable is ridden: through the tame.
            string said;
            bool rode = Mounts.TryRide(p, tame, out said);
            yield return new WaitForSeconds(2.5f);
            c.Put("ride_said", said ?? "");
            c.Put("seated", p.IsAttached());
            c.Put("state_seated", WildDragonRide.State(body, tame));
            if (!c.Expect(rode && p.IsAttached(), "the player did not get into the saddle")) yield break;

            PilotSoak.Golden();
            yield return new WaitForSeconds(1f);
            Bounds box = Body(_whelp);
            float length = Along(_whelp, box);
            float yaw = _whelp.transform.eulerAngles.y;
            // Both shots follow the whelp's transform. The distance starts at 1.1 lengths, with at
            // least 3 m allowed.
            yield return Shot("saddled_seated", box, yaw + 60f, length * 1.1f, 2f, 3f, length * 1.3f, c, _whelp, _whelp.transform);
            yield return Shot("saddled_side", box, yaw + 90f, length * 1.1f, 2f, 3f, length * 1.3f, c, _whelp, _whelp.transform);
            // Close up on the saddle itself, from its "look" point.
            Transform seatLook = null;
            foreach (Transform t in _whelp.GetComponentsInChildren<Transform>())
                if (t.name == "look" && t.parent != null && t.parent.GetComponent<Sadle>() != null) seatLook = t;
            if (seatLook != null)
            {
                float near = Mathf.Max(3.5f, length * 0.35f);
                yield return PilotSoak.Vista("dragonwire_saddle_close_left", Vector3.zero, 90f, near, near * 0.25f, c, seatLook, Want);
                yield return PilotSoak.Vista("dragonwire_saddle_close_right", Vector3.zero, -90f, near, near * 0.25f, c, seatLook, Want);
                yield return PilotSoak.Vista("dragonwire_saddle_close_above", Vector3.zero, 160f, near, near * 0.7f, c, seatLook, Want);
            }

            DragonRide ride = _whelp.GetComponent<DragonRide>();
            c.Expect(ride != null, "the whelp has no ride part");

            // Jump pressed in the saddle must not throw the rider off, with the
            // reins held or lost.
            for (int i = 0; i < 5; i++)
            {
                // Only the jump flag is true, and it is held for five frames in a row.
                p.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
                yield return null;
            }
            c.Put("seated_after_jump", p.IsAttached());
            c.Expect(p.IsAttached(), "pressing jump in the saddle threw the rider off");
            // Clearing the player's private m_doodadController through reflection stands for
            // losing the reins while still attached.
            AccessTools.Field(typeof(Player), "m_doodadController").SetValue(p, null);
            for (int i = 0; i < 5; i++)
            {
                p.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
                yield return null;
            }
            c.Put("seated_after_jump_no_reins", p.IsAttached());
            c.Expect(p.IsAttached(), "pressing jump with the reins lost threw the rider off");
            // The reins are taken up again before the flight test, so the climb runs under
            // control.
            if (tame.m_saddle != null) p.StartDoodadControl(tame.m_saddle);
            yield return new WaitForSeconds(0.5f);

            DragonRide.TestClimb = true;
            float peak = 0f;
            bool flew = false;
            // Polls every half second for up to 12 s until the dragon is flying more than 3 m up.
            // peak is the last height read, not the highest.
            for (float s = 0f; s < 12f && !flew; s += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                peak = ride != null ? ride.Height : 0f;
                flew = body.IsFlying() && peak > 3f;
            }
            c.Put("flew", flew);
            c.Put("air_height", PilotKit.F(peak));
            c.Put("state_air", WildDragonRide.State(body, tame));
            c.Put("still_seated", p.IsAttached());
            c.Expect(flew, "the dragon never took off with jump held");
            c.Expect(p.IsAttached(), "the rider fell off in the air");
            box = Body(_whelp);
            yield return Shot("saddled_air", box, _whelp.transform.eulerAngles.y + 120f, 15f, 3f, 12f, 20f, c, _whelp, _whelp.transform);

            // Letting go makes it glide instead of climbing forever.
            DragonRide.TestClimb = false;
            // After three seconds to level out, the height is compared over the next three,
            // allowing a rise of up to 0.5 m.
            yield return new WaitForSeconds(3f);
            float before = ride != null ? ride.Height : 0f;
            yield return new WaitForSeconds(3f);
            float after = ride != null ? ride.Height : 0f;
            c.Put("glide_before", PilotKit.F(before));
            c.Put("glide_after", PilotKit.F(after));
            c.Expect(after <= before + 0.5f, "the dragon kept climbing with jump let go");

            // Getting off in the air puts the rider down on the floor below,
            // alive, and not on the dragon.
            p.StopDoodadControl();
            yield return new WaitForSeconds(2f);
            // The bool result is not checked; ground holds whatever the out parameter was set to.
            ZoneSystem.instance.GetSolidHeight(p.transform.position, out float ground, 1000);
            c.Put("off", !p.IsAttached());
            c.Put("rider_above_ground", PilotKit.F(p.transform.position.y - ground));
            c.Put("rider_alive", !p.IsDead());
            Collider under = p.GetLastGroundCollider();
            c.Put("rider_on", under == null ? "nothing"
                : under.name + " of " + under.transform.root.name + (under.transform.IsChildOf(_whelp.transform) ? " (the dragon)" : ""));
            c.Put("rider_on_ground", p.IsOnGround());
            float floor = ground;
            // The floor is the higher of the solid height and the first hit straight down from
            // just above the player, so landing on a building piece counts as down.
            if (Physics.Raycast(p.transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 50f,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"), QueryTriggerInteraction.Ignore))
                floor = Mathf.Max(ground, hit.point.y);
            c.Put("rider_above_floor", PilotKit.F(p.transform.position.y - floor));
            c.Put("state_off", WildDragonRide.State(body, tame));
            c.Expect(!p.IsAttached(), "the rider is still in the saddle");
            c.Expect(p.transform.position.y - floor < 2.5f, "the rider was left hanging in the air");
            c.Expect(under == null || !under.transform.IsChildOf(_whelp.transform), "the rider was left standing on the dragon");
            c.Expect(!p.IsDead(), "the rider died getting off");

            // The dragon's height above the ground after six seconds is only recorded, not judged.
            yield return new WaitForSeconds(6f);
            ZoneSystem.instance.GetSolidHeight(_whelp.transform.position, out float settled, 1000);
            c.Put("dragon_height_after", PilotKit.F(_whelp.transform.position.y - settled));
            c.Put("state_end", WildDragonRide.State(body, tame));

            PilotDev5.Day();
        }
    }
}
