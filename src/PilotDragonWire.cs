/*
 * Registers a test suite that switches server features on, finds and clears an open meadow stage,
 * then photographs each wild dragon kind's adult and one whelp at every growth stage, and ends by
 * saddling, riding and flying the grown whelp. The cases share static state. Field sets `_field`,
 * which Adult and Whelp teleport to and spawn around. Whelp sets `_whelp`, which Saddle rides and
 * All removes at the end. So Field must run before the adult and whelp cases, and Whelp before
 * Saddle, which is the order All runs them in. Each picture comes from Shot: it measures the body
 * from its bones or renderers, projects the box corners into the camera to get the share of frame
 * height, moves the camera in and swings or raises it past obstacles, then hands the final pose to
 * PilotSoak.Vista.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// Proves the dragon bodies fit their bone chains and that a grown whelp can be saddled and flown.
    /// This spawns each adult and the grown whelp on a cleared meadow, photographs them from several sides, and fails if a vanilla part is still drawn or the body no longer fills the camera's frame.
    internal static class PilotDragonWire
    {
        /// <summary>
        /// Used both as the key in TestPilot.Suites and as the suite name passed to every h.Run, so
        /// results and the registration line up.
        /// </summary>
        const string S = "dragonwire";
        // How much of the camera's frame, vertically, the dragon has to fill to pass.
        internal const float Want = 0.30f;
        /// <summary>
        /// Target share of the frame when Shot moves the camera in; the distance is scaled by
        /// fraction / Aim, e.g. a fraction of 0.27 gives 0.27 / 0.45 = 0.6, so the camera comes to
        /// 60% of its distance.
        /// </summary>
        internal const float Aim = 0.45f;
        /// <summary>
        /// Radius in metres around `_field` that ClearStage fells and Standing counts.
        /// </summary>
        internal const float Stage = 80f;
        /// <summary>
        /// Highest Standing count a stage may keep and still pass; Field stops trying spots at the
        /// first one at or under this.
        /// </summary>
        internal const int OpenEnough = 8;
        internal const float Reach = 400f;
        /// <summary>
        /// Score subtracts this from the forest factor, so a spot needs a forest factor above 1.15
        /// (plus a tenth of its slope) to score above zero. Adult also multiplies body length by it
        /// for the first camera distance.
        /// </summary>
        internal const float Forest = 1.15f;
        internal const float Girth = 1f;
        /// <summary>
        /// Stage position chosen by Field, snapped to solid ground; read by Adult and Whelp, and
        /// left at the last tried spot when no spot passes.
        /// </summary>
        static Vector3 _field;
        /// <summary>
        /// The tamed whelp spawned by Whelp and reused by Saddle; All removes it and sets it back
        /// to null.
        /// </summary>
        static GameObject _whelp;
        /// <summary>
        /// Cached layer mask for Mask; zero means not built yet.
        /// </summary>
        static int _mask;

        internal static void Register()
        {
            // Assigning by key replaces any suite already registered under the same name.
            TestPilot.Suites[S] = All;
        }

        static IEnumerator All(TestPilot h)
        {
            PilotDev5.Day();
            yield return h.Run(S, "settings on and no sculpted bodies", c => Ready(c), 60);
            yield return h.Run(S, "open land", c => Field(c), 150);
            // One case per dragon kind; since C# 5 the foreach variable is fresh on each pass, so
            // each lambda keeps its own kind.
            foreach (WildDragonKind kind in WildDragons.Kinds)
                yield return h.Run(S, kind.Key + " adult close up", c => Adult(c, kind), 150);
            // Only the first kind's whelp is grown, and the whelp left in `_whelp` is the one the
            // saddle case rides.
            yield return h.Run(S, "the whelp at each growth stage", c => Whelp(c, WildDragons.Kinds[0]), 180);
            yield return h.Run(S, "the grown dragon takes the saddle and flies", c => Saddle(c), 240);
            // Runs after Saddle even when Saddle stopped early, so the whelp never outlives the
            // suite.
            if (_whelp != null)
            {
                PilotKit.Remove(_whelp);
                _whelp = null;
            }
            Player me = PilotKit.Me;
            // Field turned god and ghost mode on; they are switched off here in case the cases
            // stopped early.
            me.SetGodMode(false);
            me.SetGhostMode(false);
            // Only Dragon riding is turned back off; the other features that Ready turned on stay
            // on after the suite.
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", false, () => !WildDragonRide.On);
            WildDragonSculpt.Follow();
        }

        /// <summary>
        /// Turns the needed features on, or Dragon raising off, waiting each time until the
        /// matching flag agrees. It then checks that every adult and whelp prefab exists without a
        /// sculpted body and records the saddle item and recipe state.
        /// </summary>
        static IEnumerator Ready(TestPilot.Check c)
        {
            yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
            // Called after Wild dragons is on and before the one-second wait, and called again in
            // All after riding is switched off.
            WildDragonSculpt.Follow();
            yield return new WaitForSeconds(1f);
            yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, () => WildDragonBabies.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, c);
            c.Expect(!DragonRaise.On, "Dragon raising is still on, so the whelp follows the raising stages and not the quick growth this suite steps through");
            yield return PilotKit.ServerCfg("0 - Features", "Mounts", true, () => Mounts.Enabled, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", true, () => WildDragonRide.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Pack dragons", true, () => WildDragonPack.On, c);
            // Called once all feature settings are in, followed by a second's wait before anything
            // is read.
            WildDragons.Follow();
            yield return new WaitForSeconds(1f);
            c.Put("pack_bodies", WildDragonPack.On && WildDragonPack.HasBundle);
            c.Put("bundle_loaded", WildDragonSculpt.HasBundle);
            // In its present form the suite wants WildDragonSculpt.On false and, below, no prefab
            // wearing a sculpted body.
            c.Expect(!WildDragonSculpt.On, "the sculpted dragon bodies can still go on");
            // Each kind is checked twice: `grown` false reads the adult prefab kind.Prefab, and
            // `grown` true reads the prefab WildDragonBabies.PrefabOf gives.
            foreach (WildDragonKind kind in WildDragons.Kinds)
                foreach (bool grown in new[] { false, true })
                {
                    string prefab = grown ? WildDragonBabies.PrefabOf(kind) : kind.Prefab;
                    GameObject go = ZNetScene.instance.GetPrefab(prefab);
                    // May be null, in which case the verdict holds only the prefab and look parts,
                    // e.g. "prefab, Moder look".
                    WildDragonFit fit = WildDragonSculpt.FitOf(kind.Key, grown);
                    bool sculpted = go != null && WildDragonSculpt.Worn(go);
                    string verdict = (go != null ? "prefab" : "no prefab") + ", " + (sculpted ? "sculpted body" : "Moder look") +
                        (fit != null
                            ? ", " + fit.Parts + " parts, " + fit.Extras + " own bones, " + fit.Levels + " detail levels, " + PilotKit.F(fit.OwnLength) + " m long against Moder's " + PilotKit.F(fit.ModerLength) + " m, wings " + PilotKit.F(fit.OwnSpan) + " m against " + PilotKit.F(fit.ModerSpan) + " m" + (string.IsNullOrEmpty(fit.Why) ? "" : ", " + fit.Why)
                            : "");
                    // Keyed by prefab name, so each kind gets two separate entries, one per
                    // prefab.
                    c.Put(prefab, verdict);
                    c.Expect(go != null, prefab + " is missing");
                    c.Expect(!sculpted, prefab + " wears a sculpted body");
                }
            GameObject saddle = ZNetScene.instance.GetPrefab("MP_SaddleDragon");
            c.Put("saddle_prefab", saddle != null);
            c.Expect(saddle != null, "no MP_SaddleDragon item");
            // The first mount kind is taken as the dragon one; with no kinds the recipe is
            // reported as "none".
            MountKind young = WildDragonRide.Kinds.Count > 0 ? WildDragonRide.Kinds[0] : null;
            // Reports "in the forge" when the crafted recipe is enabled and "waiting for the
            // Queen" when it is not.
            c.Put("recipe", young != null && young.Crafted != null ? (young.Crafted.m_enabled ? "in the forge" : "waiting for the Queen") : "none");
            c.Put("queen_beaten", BossGates.Beaten("defeated_queen"));
            c.Put("mount_kinds", WildDragonRide.Kinds.Count);
        }

        // ---------------- the land ----------------

        static int Mask
        {
            get
            {
                // Built on first use; if the call ever yielded 0 it would simply be rebuilt on the
                // next read.
                if (_mask == 0)
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item", "vehicle");
                return _mask;
            }
        }

        /// Destroys every tree, boulder and wall touching a stage, and says how many that was.
        internal static int ClearStage(Vector3 at, float radius)
        {
            int destroyed = 0;
            // One network object can own several colliders in the sphere; this set makes sure it
            // is removed and counted only once.
            HashSet<ZNetView> done = new HashSet<ZNetView>();
            foreach (Collider hit in Physics.OverlapSphere(at, radius, Mask))
            {
                if (hit == null)
                    continue;
                // Maps the collider to the object Projectile.FindHitObject reports for it; a null
                // result is skipped.
                GameObject go = Projectile.FindHitObject(hit);
                if (go == null || go.GetComponentInParent<Player>() != null || go.GetComponentInParent<Character>() != null)
                    continue;
                // Scenery is static physics outside a Location, trees, logs, destructibles,
                // pickables, mine rocks and building pieces. Static physics that belongs to a
                // Location stays in place.
                bool scenery =
                    (go.GetComponentInParent<StaticPhysics>() != null && go.GetComponentInParent<Location>() == null) ||
                    go.GetComponentInParent<TreeBase>() != null || go.GetComponentInParent<TreeLog>() != null ||
                    go.GetComponentInParent<Destructible>() != null || go.GetComponentInParent<Pickable>() != null ||
                    go.GetComponentInParent<MineRock5>() != null || go.GetComponentInParent<MineRock>() != null ||
                    go.GetComponentInParent<WearNTear>() != null;
                if (!scenery)
                    continue;
                ZNetView nview = go.GetComponentInParent<ZNetView>();
                // Skips objects without a valid network view, views on a player, and views already
                // removed in this pass.
                if (nview == null || !nview.IsValid() || nview.GetComponent<Player>() != null || !done.Add(nview))
                    continue;
                PilotKit.Remove(nview.gameObject);
                destroyed++;
            }
            return destroyed;
        }

        /// How many things big enough to hide a dragon still stand in a stage after clearing it.
        internal static int Standing(Vector3 at, float radius)
        {
            int n = 0;
            foreach (Collider hit in Physics.OverlapSphere(at, radius, Mask))
            {
                GameObject go = hit != null ? Projectile.FindHitObject(hit) : null;
                if (go == null || go.GetComponentInParent<Character>() != null)
                    continue;
                if (go.GetComponentInParent<TreeBase>() != null || go.GetComponentInParent<Destructible>() != null ||
                    go.GetComponentInParent<WearNTear>() != null || go.GetComponentInParent<StaticPhysics>() != null ||
                    go.GetComponentInParent<Location>() != null)
                    n++;
            }
            return n;
        }

        /// What is still standing in a stage, and how many of each.
        internal static string StandingKinds(Vector3 at, float radius)
        {
            // Same filter as Standing, grouped by prefab name and prefixed with the owning
            // location's prefab name and "/" when there is one.
            Dictionary<string, int> counts = new Dictionary<string, int>();
            Dictionary<string, float> nearest = new Dictionary<string, float>();
            foreach (Collider hit in Physics.OverlapSphere(at, radius, Mask))
            {
                GameObject go = hit != null ? Projectile.FindHitObject(hit) : null;
                if (go == null || go.GetComponentInParent<Character>() != null)
                    continue;
                if (go.GetComponentInParent<TreeBase>() == null && go.GetComponentInParent<Destructible>() == null &&
                    go.GetComponentInParent<WearNTear>() == null && go.GetComponentInParent<StaticPhysics>() == null &&
                    go.GetComponentInParent<Location>() == null)
                    continue;
                Location home = go.GetComponentInParent<Location>();
                string kind = (home != null ? Utils.GetPrefabName(home.gameObject) + "/" : "") + Utils.GetPrefabName(go);
                float d = Vector3.Distance(at, go.transform.position);
                int n;
                counts[kind] = counts.TryGetValue(kind, out n) ? n + 1 : 1;
                float best;
                // Keeps the smallest distance from the stage centre per group, so an entry reads
                // like "rock 3 nearest 41.2 m".
                nearest[kind] = nearest.TryGetValue(kind, out best) ? Mathf.Min(best, d) : d;
            }
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in counts)
                parts.Add(kv.Key + " " + kv.Value + " nearest " + PilotKit.F(nearest[kv.Key]) + " m");
            // Entries follow dictionary enumeration order; an empty result reads "nothing".
            return parts.Count > 0 ? string.Join(", ", parts) : "nothing";
        }

        /// How good a spot is to stage a dragon on: meadow land above the water, flat, with forest around.
        internal static float Score(Vector3 at)
        {
            WorldGenerator gen = WorldGenerator.instance;
            if (gen == null || ZoneSystem.instance == null || gen.GetBiome(at) != Heightmap.Biome.Meadows)
                return -1f;
            float slope, alt; slope = PilotDev5.Spread(at, out alt);
            if (alt < ZoneSystem.instance.m_waterLevel + 3f || slope > 4f)
                return -1f;
            return (WorldGenerator.GetForestFactor(at) - Forest) * 10f - slope;
        }

        /// Up to four well-scored spots within reach, at least 120 m apart, best first.
        internal static List<Vector3> Candidates(Vector3 near, float reach = 400f)
        {
            WorldGenerator gen = WorldGenerator.instance;
            List<KeyValuePair<float, Vector3>> all = new List<KeyValuePair<float, Vector3>>();
            for (float r = 0f; r <= reach; r += 50f)
                for (int i = 0; i < 24; i++)
                {
                    float a = i * 15f * Mathf.Deg2Rad;
                    Vector3 at = new Vector3(near.x + Mathf.Cos(a) * r, 0f, near.z + Mathf.Sin(a) * r);
                    at.y = gen.GetHeight(at.x, at.z);
                    float score = Score(at);
                    if (score > 0f)
                        all.Add(new KeyValuePair<float, Vector3>(score, at));
                    if (r == 0f)
                        break;
                }
            // Sorts highest score first, so greedy picking favours the best spots.
            all.Sort((a, b) => b.Key.CompareTo(a.Key));
            List<Vector3> picked = new List<Vector3>();
            foreach (KeyValuePair<float, Vector3> kv in all)
            {
                bool wide = true;
                // A spot is kept only if it is at least 120 m (3D distance) from every spot
                // already picked.
                foreach (Vector3 p in picked)
                    if (Vector3.Distance(p, kv.Value) < 120f)
                        wide = false;
                if (wide)
                    picked.Add(kv.Value);
                if (picked.Count >= 4)
                    break;
            }
            return picked;
        }

        static IEnumerator Field(TestPilot.Check c)
        {
            // PilotDev5.OnLand runs before anything here reads the player's position.
            yield return PilotDev5.OnLand(c);
            Player me = PilotKit.Me;
            PilotKit.Heal(me);
            // God and ghost mode stay on through the adult and whelp cases; Saddle turns ghost
            // mode off, and All turns both off.
            me.SetGodMode(true);
            me.SetGhostMode(true);
            List<Vector3> picks = Candidates(me.transform.position);
            // With fewer than three nearby spots, a 1200 m search is added. Its results include
            // the nearby spots again, but those fail the 120 m test against themselves, so nothing
            // is added twice and the list stops at four.
            if (picks.Count < 3)
            {
                foreach (Vector3 p in Candidates(me.transform.position, 1200f))
                {
                    bool wide = true;
                    foreach (Vector3 q in picks)
                        wide &= Vector3.Distance(q, p) >= 120f;
                    if (wide && picks.Count < 4)
                        picks.Add(p);
                }
            }
            c.Put("candidates", picks.Count);
            // With no candidate at all the stage becomes wherever the player stands.
            if (picks.Count == 0)
                picks.Add(me.transform.position);
            int standing = -1;
            int felled = 0;
            // Tries spots best first and stops at the first one whose Standing count is at or
            // under OpenEnough.
            for (int n = 0; n < picks.Count && n < 4; n++)
            {
                Vector3 at = picks[n];
                me.TeleportTo(at + Vector3.up * 2f, Quaternion.identity, true);
                yield return new WaitForSeconds(1f);
                // Waits up to 60 s in half-second steps for the teleport to finish and the zone to
                // load, with 1 s before and 3 s after.
                for (float w = 0f; w < 60f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(at)); w += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                yield return new WaitForSeconds(3f);
                float h;
                // Snaps the stage to solid ground when there is any; otherwise it keeps the height
                // the generator gave.
                if (ZoneSystem.instance.GetSolidHeight(at, out h, 1000))
                    at.y = h;
                _field = at;
                PilotDev5.ClearAround(_field, 90f, me);
                felled = 0;
                // Three clearing rounds a second apart; `felled` adds up all of them for the
                // current spot and restarts at zero for each new spot.
                for (int round = 0; round < 3; round++)
                {
                    felled += ClearStage(_field, Stage);
                    yield return new WaitForSeconds(1f);
                }
                standing = Standing(_field, Stage);
                c.Put("try" + n, at.ToString("F0") + ", forest " + PilotKit.F(WorldGenerator.GetForestFactor(at)) + ", felled " + felled + ", standing " + standing);
                // The breakdown of what still stands is recorded only for spots that fail.
                if (standing > OpenEnough)
                    c.Put("try" + n + "_left", StandingKinds(_field, Stage));
                if (standing <= OpenEnough)
                    break;
            }
            c.Put("field", _field.ToString("F0"));
            c.Put("felled", felled);
            c.Put("standing_within_" + Stage.ToString("0") + "m", standing);
            c.Put("sun_from", Sun().ToString("F2"));
            c.Expect(standing <= OpenEnough, "no open stage: " + standing + " trees, rocks or walls still stand within " + Stage.ToString("0") + " m after three clearing rounds, " + OpenEnough + " is the most allowed");
        }

        /// The world's sun direction, flattened, from the game's directional light.
        internal static Vector3 Sun()
        {
            // The negated light forward points toward the sun, and y is dropped. Without a light
            // the fallback (0, 1, 1) flattens to straight forward, and a light pointing straight
            // down also falls back to forward.
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            Vector3 from = sun != null ? -sun.transform.forward : new Vector3(0f, 1f, 1f);
            from.y = 0f;
            return from.sqrMagnitude > 0.001f ? from.normalized : Vector3.forward;
        }

        /// Turns a creature to face the given way, flat on the ground.
        internal static void Turn(GameObject go, Vector3 forward)
        {
            // Height is dropped so the creature stays level; a zero or near-zero direction leaves
            // it as it was.
            forward.y = 0f;
            if (go == null || forward.sqrMagnitude < 0.001f)
                return;
            Quaternion rot = Quaternion.LookRotation(forward.normalized);
            go.transform.rotation = rot;
            // The rigidbody gets the same rotation and loses its spin, so physics does not turn
            // the creature back.
            Rigidbody body = go.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.rotation = rot;
                body.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Union of the bounds of every enabled, drawing, active, non-particle renderer. With none
        /// of them, a 1 m cube at the object's position is returned.
        /// </summary>
        static Bounds Box(GameObject go)
        {
            Bounds b = new Bounds(go.transform.position, Vector3.one);
            bool first = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || r is ParticleSystemRenderer || r.forceRenderingOff || !r.gameObject.activeInHierarchy)
                    continue;
                if (!first) { b = r.bounds; first = true; }
                else b.Encapsulate(r.bounds);
            }
            return b;
        }

        static bool Wing(string bone)
        {
            // Substring match, so any bone whose name contains one of these four pieces counts as
            // wing.
            return bone.Contains("ForeArm") || bone.Contains("Hand") || bone.Contains("Arm.001") || bone.Contains("Shoulder");
        }

        /// The body's own bounds, from the bones that are part of it rather than the wings.
        internal static Bounds Body(GameObject go)
        {
            SkinnedMeshRenderer host = WildDragonBind.Host(go);
            Transform[] bones = host != null ? host.bones : null;
            if (bones == null || bones.Length == 0)
                return Box(go);
            Bounds b = new Bounds(go.transform.position, Vector3.zero);
            bool first = false;
            foreach (Transform bone in bones)
            {
                if (bone == null || Wing(bone.name))
                    continue;
                if (!first)
                {
                    b = new Bounds(bone.position, Vector3.zero);
                    first = true;
                }
                else
                    b.Encapsulate(bone.position);
            }
            if (!first)
                return Box(go);
            // Bounds.Expand grows the total size, so each side grows by half the amount, e.g. a 20
            // m diagonal gives 1.6 m, or 0.8 m per side; the 0.5 m floor covers small bodies.
            b.Expand(Mathf.Max(0.5f, b.size.magnitude * 0.08f));
            return b;
        }

        /// How long a body is along the way it faces.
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
                float d = Vector3.Dot(corner - body.center, fwd);
                lo = Mathf.Min(lo, d);
                hi = Mathf.Max(hi, d);
            }
            return Mathf.Max(1f, hi - lo);
        }

        static Camera Eye => GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;

        /// How much of the frame's height the body takes up from a given spot.
        internal static float Fraction(Camera cam, Vector3 at, Vector3 focus, Bounds box)
        {
            // Without a camera the share is 0, which fails any Want check.
            if (cam == null)
                return 0f;
            Vector3 was = cam.transform.position;
            Quaternion rot = cam.transform.rotation;
            // The camera is moved only for the measurement and put back where it was afterwards.
            cam.transform.position = at;
            cam.transform.LookAt(focus);
            float top = 1f, bottom = 0f;
            int seen = 0;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = box.center + Vector3.Scale(box.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 v = cam.WorldToViewportPoint(corner);
                // Corners behind the camera are skipped, and if none is in front the share is 0.
                if (v.z <= 0f)
                    continue;
                seen++;
                // Viewport y runs 0 at the bottom to 1 at the top and is clamped, so only the
                // on-screen span counts. Here `top` ends as the lowest y and `bottom` as the
                // highest, e.g. corners from 0.3 to 0.7 give 0.4.
                top = Mathf.Min(top, Mathf.Clamp01(v.y));
                bottom = Mathf.Max(bottom, Mathf.Clamp01(v.y));
            }
            cam.transform.position = was;
            cam.transform.rotation = rot;
            return seen == 0 ? 0f : Mathf.Max(0f, bottom - top);
        }

        /// Where to put the camera for a shot: `far` metres out along `turn` degrees, `up` above the focus.
        internal static Vector3 Spot(Vector3 focus, float turn, float far, float up)
        {
            // Turn 0 points along world +z, e.g. focus at the origin, turn 90, far 10 and up 2
            // give (10, 2, 0).
            return focus + (Quaternion.Euler(0f, turn, 0f) * Vector3.forward) * far + Vector3.up * up;
        }

        // Things the camera's own path is allowed to touch: the dragon, the rider, and other creatures.
        static bool Own(Collider hit, GameObject subject)
        {
            // A null collider is treated as not blocking.
            if (hit == null)
                return true;
            if (subject != null && hit.transform.IsChildOf(subject.transform))
                return true;
            return hit.GetComponentInParent<Player>() != null || hit.GetComponentInParent<Character>() != null;
        }

        /// <summary>
        /// The spot counts as blocked when it is less than 1.5 m above solid ground, when a
        /// non-subject collider is within 1 m of it, when terrain lies between it and the focus, or
        /// when a 1 m sphere swept from the focus hits anything but the subject and creatures.
        /// </summary>
        internal static bool Blocked(Vector3 focus, Vector3 at, GameObject subject)
        {
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out ground, 1000) && at.y < ground + 1.5f)
                return true;
            foreach (Collider hit in Physics.OverlapSphere(at, 1.0f, Mask, QueryTriggerInteraction.Ignore))
            {
                if (!Own(hit, subject))
                    return true;
            }
            Vector3 seg = at - focus;
            float len = seg.magnitude;
            // A camera on the focus itself is only tested by the ground and overlap checks above.
            if (len < 0.01f)
                return false;
            // The line starts just above the focus, by at most 1.5 m and 20% of the distance, so
            // the ground the body stands on does not count as terrain in the way.
            if (Physics.Linecast(focus + Vector3.up * Mathf.Min(1.5f, len * 0.2f), at, LayerMask.GetMask("terrain")))
                return true;
            // the whole route, and the body itself
            foreach (RaycastHit hit in Physics.SphereCastAll(focus, 1.0f, seg / len, len, Mask, QueryTriggerInteraction.Ignore))
            {
                if (!Own(hit.collider, subject))
                    return true;
            }
            return false;
        }

        /// Frames the body from `turn` degrees, moving in until it fills enough of the frame and swinging round and rising when something is in the way, then takes the picture.
        static IEnumerator Shot(string name, Bounds box, float turn, float far, float up, float least, float most, TestPilot.Check c, GameObject subject, Transform follow = null)
        {
            Camera camera = Eye;
            Vector3 focus = box.center;
            float use = Mathf.Clamp(far, least, most);
            float fraction = 0f;
            // Up to three tries to move in. A share of 0.18 gives a factor of 0.4, a share at or
            // below 0.01 uses 0.5, and factors are kept between 0.4 and 0.9. The distance never
            // goes under `least`.
            for (int tries = 0; tries < 3; tries++)
            {
                fraction = Fraction(camera, Spot(focus, turn, use, up), focus, box);
                if (fraction >= Want)
                    break;
                float next = Mathf.Max(least, use * Mathf.Clamp(fraction > 0.01f ? fraction / Aim : 0.5f, 0.4f, 0.9f));
                // Stops moving in once a step would gain less than 5 cm, which happens when the
                // distance is already at `least`.
                if (next >= use - 0.05f)
                    break;
                use = next;
            }
            bool blocked = Blocked(focus, Spot(focus, turn, use, up), subject);
            float swung = 0f, raised = 0f;
            // Searches lifts of 0 to 12 m in 3 m steps and, for each lift, twelve headings 30
            // degrees apart starting from the current one, keeping the distance. It takes the
            // first clear pose, so up to 60 poses are tried.
            if (blocked)
            {
                bool found = false;
                for (float lift = 0f; lift <= 12f && !found; lift += 3f)
                    for (int step = 0; step < 12 && !found; step++)
                    {
                        float next = turn + step * 30f;
                        if (Blocked(focus, Spot(focus, next, use, up + lift), subject))
                            continue;
                        swung = step * 30f;
                        raised = lift;
                        turn = next;
                        up += lift;
                        found = true;
                    }
                blocked = !found;
            }
            // Measured again because swinging or raising changes the view; this value decides the
            // frame check.
            fraction = Fraction(camera, Spot(focus, turn, use, up), focus, box);
            Player me = PilotKit.Me;
            if (follow == null && me != null)
            {
                // Without a follow target the player is put on the ground 1.5 m behind the camera
                // spot, 0.2 m above it.
                Vector3 view = Spot(focus, turn, use + 1.5f, 0f);
                float h;
                if (ZoneSystem.instance.GetSolidHeight(view, out h, 1000))
                    view.y = h + 0.2f;
                me.transform.position = view;
            }
            // With a follow target this is the focus height above that transform; otherwise it is
            // a fixed 1.25.
            float aboveFocus = follow != null ? focus.y - follow.position.y : 1.25f;
            yield return PilotSoak.Vista("dragonwire_" + name, focus, turn, use, up, c, follow, aboveFocus, null, false);
            c.Put(name + "_fraction", PilotKit.F(fraction));
            c.Put(name + "_far_up", PilotKit.F(use) + " m, " + PilotKit.F(up) + " m up");
            c.Put(name + "_view", (blocked ? "still blocked" : "clear") + ", swung " + swung.ToString("0") + ", raised " + PilotKit.F(raised));
            c.Expect(fraction >= Want, name + " shows the dragon at " + PilotKit.F(fraction) + " of the frame height, under " + PilotKit.F(Want));
            c.Expect(!blocked, name + " has something between the camera and the dragon from every side");
        }

        // ---------------- adults ----------------

        static int Parts(GameObject go)
        {
            // Counts transforms, inactive ones included, whose names start with the vanilla part
            // prefix.
            int n = 0;
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith("MP_DragonPart", System.StringComparison.Ordinal))
                    n++;
            }
            return n;
        }

        /// Every renderer the dragon has besides the mod's own, and whether it is still drawing.
        static string Leftovers(GameObject go)
        {
            List<string> found = new List<string>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Skips particle renderers and the ones WildDragonBind.Ours claims. Each entry
                // reads name, renderer type, "drawing" or "off", and the shared material name when
                // there is one.
                if (r == null || r is ParticleSystemRenderer || WildDragonBind.Ours(r))
                    continue;
                bool drawing = r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy;
                found.Add(r.gameObject.name + ":" + r.GetType().Name + ":" + (drawing ? "drawing" : "off") +
                    (r.sharedMaterial != null ? ":" + r.sharedMaterial.name : ""));
            }
            return found.Count == 0 ? "none" : string.Join(" | ", found.ToArray());
        }

        /// How many sculpted body renderers it has.
        static int Worn(GameObject go)
        {
            // Counts sculpted skinned renderers, inactive ones included; this is separate from
            // WildDragonSculpt.Worn, which the checks use as a yes or no.
            int n = 0;
            foreach (SkinnedMeshRenderer s in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (s.gameObject.name.StartsWith("MP_DragonOn_", System.StringComparison.Ordinal))
                    n++;
            }
            return n;
        }

        static GameObject Spawn(string prefab, Vector3 at)
        {
            // An unknown prefab gives null, and the callers turn that into a failed check.
            GameObject r = ZNetScene.instance.GetPrefab(prefab);
            if (r == null)
                return null;
            float ground;
            // Placed 0.5 m above solid ground when there is any, and turned to face the sun.
            if (ZoneSystem.instance.GetSolidHeight(at, out ground, 1000))
                at.y = ground + 0.5f;
            return Object.Instantiate(r, at, Quaternion.LookRotation(Sun()));
        }

        static Transform Bone(GameObject go, string name)
        {
            // Returns the first exact name match in hierarchy order, inactive transforms included,
            // or null.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Spawns one adult 12 m sunward of the stage, lands it if it is flying, and switches its
        /// AI off so it holds still. It puts the dragon back if it drifted, faces it to the sun,
        /// records its make-up, and takes front, side, quarter and face shots.
        /// </summary>
        static IEnumerator Adult(TestPilot.Check c, WildDragonKind kind)
        {
            Player me = PilotKit.Me;
            me.TeleportTo(_field + Vector3.up * 0.5f, Quaternion.identity, false);
            yield return new WaitForSeconds(1.5f);
            PilotDev5.ClearAround(_field, 90f, me);
            ClearStage(_field, Stage);
            PilotSoak.Golden();
            yield return new WaitForSeconds(1.5f);
            Vector3 sun = Sun();
            GameObject dragon = Spawn(kind.Prefab, _field + sun * 12f);
            if (!c.Expect(dragon != null, kind.Key + " did not spawn"))
                yield break;
            Character body = dragon.GetComponent<Character>();
            yield return new WaitForSeconds(4f);
            if (body.IsFlying())
            {
                body.Land();
                yield return new WaitForSeconds(5f);
            }
            MonsterAI ai = dragon.GetComponent<MonsterAI>();
            if (ai != null)
                ai.enabled = false;
            // A dragon that wandered more than 40 m from the stage is moved back to its spawn
            // point on the ground.
            if (Vector3.Distance(dragon.transform.position, _field) > 40f)
            {
                Vector3 elsewhere = _field + sun * 12f;
                float ground;
                if (ZoneSystem.instance.GetSolidHeight(elsewhere, out ground, 1000))
                    elsewhere.y = ground + 0.5f;
                dragon.transform.position = elsewhere;
            }
            // With the dragon facing the sun, a shot at its own yaw places the camera on the sun
            // side of it.
            Turn(dragon, sun);
            yield return new WaitForSeconds(1.5f);
            Bounds box = Body(dragon);
            Bounds whole = Box(dragon);
            float length = Along(dragon, box);
            // Camera height is 35% of the body height, kept between 1.5 and 6 m, e.g. an 8 m tall
            // body gives 2.8 m.
            float up = Mathf.Clamp(box.size.y * 0.35f, 1.5f, 6f);
            LODGroup lod = dragon.GetComponentInChildren<LODGroup>(true);
            c.Put("scale", PilotKit.F(dragon.transform.localScale.x));
            c.Put("bundle_loaded", WildDragonSculpt.HasBundle);
            c.Put("sculpted", WildDragonSculpt.Worn(dragon));
            c.Put("worn_renderers", Worn(dragon));
            c.Put("parts_floating", Parts(dragon));
            c.Put("lod_levels", lod != null ? lod.lodCount : 0);
            yield return new WaitForEndOfFrame();
            string left = Leftovers(dragon);
            c.Put("leftover_renderers", left);
            c.Put("size", PilotKit.F(whole.size.x) + " x " + PilotKit.F(whole.size.y) + " x " + PilotKit.F(whole.size.z));
            c.Put("body_length", PilotKit.F(length));
            c.Put("stage_gap", PilotKit.F(Vector3.Distance(dragon.transform.position, _field)));
            // Counts what stands within 1.5 body lengths of the body centre.
            c.Put("standing_near", Standing(box.center, length * 1.5f));
            // Fails only when the dragon is sculpted and still has vanilla parts; an unsculpted
            // dragon passes.
            c.Expect(Parts(dragon) == 0 || !WildDragonSculpt.Worn(dragon), kind.Key + " still wears " + Parts(dragon) + " vanilla parts over its sculpted body");
            c.Expect(!WildDragonSculpt.Worn(dragon) || Worn(dragon) > 0, kind.Key + " is marked sculpted but shows no sculpted renderer");

            float yaw = dragon.transform.eulerAngles.y;
            // Starts at 1.15 body lengths and may move between 0.7 and 1.3 lengths, e.g. a 10 m
            // body starts at 11.5 m and can come in to 7 m.
            yield return Shot(kind.Lower + "_front", box, yaw, length * Forest, up, length * 0.7f, length * 1.3f, c, dragon);
            yield return Shot(kind.Lower + "_side", box, yaw + 90f, length * Forest, up, length * 0.7f, length * 1.3f, c, dragon);
            yield return Shot(kind.Lower + "_quarter", box, yaw + 45f, length * Forest, up, length * 0.7f, length * 1.3f, c, dragon);
            Transform head = Bone(dragon, "Head");
            if (head != null)
            {
                Transform jaw = Bone(dragon, "Jaw");
                // The face box is 2.5 times the head to jaw distance, or 15% of the body length
                // without a jaw bone, and never under 1 m.
                float span = jaw != null ? Mathf.Max(1f, Vector3.Distance(head.position, jaw.position) * 2.5f) : Mathf.Max(1f, length * 0.15f);
                Vector3 outward = head.position - box.center;
                outward.y = 0f;
                // Heads out from the body centre on the flat; when the head is near the centre the
                // dragon's own facing is used.
                outward = outward.sqrMagnitude > 0.01f ? outward.normalized : dragon.transform.forward;
                Bounds face = new Bounds(head.position, Vector3.one * span);
                // Shot 25 degrees off the head's outward line, from 4 m (kept between 3 and 5 m)
                // and 0.6 m up.
                float toward = Quaternion.LookRotation(outward).eulerAngles.y + 25f;
                yield return Shot(kind.Lower + "_face", face, toward, 4f, 0.6f, 3f, 5f, c, dragon);
            }

            PilotDev5.Day();
            // Removed through ZNetScene so the next kind starts on an empty stage.
            ZNetScene.instance.Destroy(dragon);
            yield return new WaitForSeconds(1f);
        }

        // ---------------- the grown whelp ----------------

        /// The whelp's ZDO, carrying its growth.
        static ZDO WhelpZdo
        {
            get
            {
                // Null when there is no whelp or its network view is not valid.
                ZNetView view = _whelp != null ? _whelp.GetComponent<ZNetView>() : null;
                return view != null && view.IsValid() ? view.GetZDO() : null;
            }
        }

        /// Turns the whelp across the sun, measures it and shoots it from the side.
        static IEnumerator StageShot(TestPilot.Check c, string name)
        {
            // The whelp is turned 90 degrees from the sun, and the shot at its yaw plus 90 brings
            // the camera back onto the sun side.
            Vector3 sun = Sun();
            Turn(_whelp, Quaternion.Euler(0f, -90f, 0f) * sun);
            yield return new WaitForSeconds(0.5f);
            Bounds box = Box(_whelp);
            Transform head = Bone(_whelp, "Head");
            Vector3 focus = box.center;
            // The focus is raised to head height inside the box, or to three quarters of the box
            // height without a head bone. The box is then recentred there at the same size.
            focus.y = head != null ? Mathf.Clamp(head.position.y, box.min.y, box.max.y) : box.center.y + box.extents.y * 0.5f;
            box = new Bounds(focus, box.size);
            float span = Mathf.Max(new[] { box.size.x, box.size.y, box.size.z });
            c.Put("size_" + name, PilotKit.F(box.size.x) + " x " + PilotKit.F(box.size.y) + " x " + PilotKit.F(box.size.z));
            c.Put("scale_" + name, PilotKit.F(_whelp.transform.localScale.x));
            // Camera height is 1.6 m plus a quarter of the body height, kept between 2 and 2.5 m.
            float up = Mathf.Clamp(1.6f + box.size.y * 0.25f, 2.0f, 2.5f);
            // Starting distance is 2.5 m plus 60% of the largest side, kept between 1.8 and 4 m,
            // e.g. a 2 m side gives 3.7 m.
            yield return Shot("whelp_" + name, box, _whelp.transform.eulerAngles.y + 90f, 2.5f + span * 0.6f, up, 1.8f, 4f, c, _whelp);
        }

        /// Puts a whelp on the stage, tames it and takes the pictures at each growth stage.
        static IEnumerator Whelp(TestPilot.Check c, WildDragonKind kind)
        {
            Player me = PilotKit.Me;
            me.TeleportTo(_field + Vector3.up * 0.5f, Quaternion.identity, false);
            yield return new WaitForSeconds(1.5f);
            PilotDev5.ClearAround(_field, 90f, me);
            ClearStage(_field, Stage);
            // Spawned 6 m sunward of the stage, and the result is kept in `_whelp` for Saddle.
            _whelp = Spawn(WildDragonBabies.PrefabOf(kind), _field + Sun() * 6f);
            if (!c.Expect(_whelp != null, "the whelp did not spawn"))
                yield break;
            yield return new WaitForSeconds(3f);
            // Tames everything within 5 m of the whelp.
            Tameable.TameAllInArea(_whelp.transform.position, 5f);
            yield return new WaitForSeconds(1.5f);
            Character body = _whelp.GetComponent<Character>();
            MonsterAI ai = _whelp.GetComponent<MonsterAI>();
            // AI is off during the stage shots and is switched back on at the end.
            if (ai != null)
                ai.enabled = false;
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

            ZDO zdo = WhelpZdo;
            for (int stage = 0; stage < WildDragonBabies.StageScales.Length; stage++)
            {
                // Drives growth by writing the grown value: 1800 times the stage number for each
                // stage, and GrowTime for the last one. Stage 0 writes 0.
                zdo.Set(WildDragonBabies.GrownHash, stage == WildDragonBabies.StageScales.Length - 1 ? WildDragonBabies.GrowTime : 1800f * stage);
                yield return new WaitForSeconds(2.5f);
                // After 2.5 s the scale must match WildDragonBabies.ScaleOf for that stage within
                // 0.01.
                c.Expect(Mathf.Abs(_whelp.transform.localScale.x - WildDragonBabies.ScaleOf(stage)) < 0.01f, "stage " + stage + " is not at its size");
                yield return StageShot(c, "stage" + stage);
            }
            c.Put("state", WildDragonRide.State(body, _whelp.GetComponent<Tameable>()));

            PilotDev5.Day();
            if (ai != null)
                ai.enabled = true;
        }

        /// The grown dragon takes the saddle, and flies.
        static IEnumerator Saddle(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Tameable tame = _whelp != null ? _whelp.GetComponent<Tameable>() : null;
            Character body = _whelp != null ? _whelp.GetComponent<Character>() : null;
            if (!c.Expect(tame != null && body != null, "no grown whelp"))
                yield break;
            c.Put("riding_on", WildDragonRide.On);
            c.Put("young", WildDragonRide.Young(tame));
            c.Expect(WildDragonRide.On, "Dragon riding is off");
            c.Expect(!WildDragonRide.Young(tame), "the whelp still counts as young");
            c.Expect(tame.m_saddle != null, "the whelp has no saddle seat");

            // Ghost mode goes off here so the rider is solid while mounting, riding and getting
            // off.
            me.SetGhostMode(false);
            // The player stands 3 m to the whelp's right, 0.3 m above the ground, facing it.
            Vector3 stand = _whelp.transform.position + _whelp.transform.right * 3f;
            float ground;
            if (ZoneSystem.instance.GetSolidHeight(stand, out ground, 1000))
                stand.y = ground + 0.3f;
            me.TeleportTo(stand, Quaternion.LookRotation(_whelp.transform.position - stand), false);
            yield return new WaitForSeconds(1.5f);
            PilotKit.ClearBag();
            ItemDrop.ItemData item = PilotKit.Give("MP_SaddleDragon");
            if (!c.Expect(item != null, "could not give the dragon saddle"))
                yield break;
            tame.UseItem(me, item);
            yield return new WaitForSeconds(2f);
            ZDO zdo = WhelpZdo;
            // The saddle counts as on only when the whelp's ZDO has the have-saddle flag set.
            bool saddled = zdo != null && zdo.GetBool(ZDOVars.s_haveSaddleHash);
            c.Put("saddled", saddled);
            c.Put("state_saddled", WildDragonRide.State(body, tame));
            if (!c.Expect(saddled, "the saddle did not go on"))
                yield break;

            string said;
            bool rode = Mounts.TryRide(me, tame, out said);
            yield return new WaitForSeconds(2.5f);
            c.Put("ride_said", said ?? "");
            c.Put("seated", me.IsAttached());
            c.Put("state_seated", WildDragonRide.State(body, tame));
            if (!c.Expect(rode && me.IsAttached(), "the player did not get into the saddle"))
                yield break;

            PilotSoak.Golden();
            yield return new WaitForSeconds(1f);
            Bounds box = Body(_whelp);
            float length = Along(_whelp, box);
            float yaw = _whelp.transform.eulerAngles.y;
            // These shots follow the whelp's transform, so Shot leaves the player where the mount
            // put them.
            yield return Shot("saddled_seated", box, yaw + 60f, length * 1.1f, 2f, 3f, length * 1.3f, c, _whelp, _whelp.transform);
            yield return Shot("saddled_side", box, yaw + 90f, length * 1.1f, 2f, 3f, length * 1.3f, c, _whelp, _whelp.transform);
            Transform seat = null;
            // The seat is a transform named "look" whose parent has a Sadle; with several matches
            // the last one is used.
            foreach (Transform t in _whelp.GetComponentsInChildren<Transform>())
                if (t.name == "look" && t.parent != null && t.parent.GetComponent<Sadle>() != null)
                    seat = t;
            if (seat != null)
            {
                float near = Mathf.Max(3.5f, length * 0.35f);
                yield return PilotSoak.Vista("dragonwire_saddle_close_left", Vector3.zero, 90f, near, near * 0.25f, c, seat, 0.3f, null, false);
                yield return PilotSoak.Vista("dragonwire_saddle_close_right", Vector3.zero, -90f, near, near * 0.25f, c, seat, 0.3f, null, false);
                yield return PilotSoak.Vista("dragonwire_saddle_close_above", Vector3.zero, 160f, near, near * 0.7f, c, seat, 0.3f, null, false);
            }

            DragonRide ride = _whelp.GetComponent<DragonRide>();
            c.Expect(ride != null, "the whelp has no ride part");
            for (int i = 0; i < 5; i++)
            {
                // Holds the jump input for five frames; the rider must stay attached.
                me.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
                yield return null;
            }
            c.Put("seated_after_jump", me.IsAttached());
            c.Expect(me.IsAttached(), "pressing jump in the saddle threw the rider off");
            // Clears the player's private doodad controller through reflection, so the next jump
            // is pressed with no reins. Control is then restarted on the saddle.
            AccessTools.Field(typeof(Player), "m_doodadController").SetValue(me, null);
            for (int i = 0; i < 5; i++)
            {
                me.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
                yield return null;
            }
            c.Put("seated_after_jump_no_reins", me.IsAttached());
            c.Expect(me.IsAttached(), "pressing jump with the reins lost threw the rider off");
            if (tame.m_saddle != null)
                me.StartDoodadControl(tame.m_saddle);
            yield return new WaitForSeconds(0.5f);

            // Turned on for the climb and the air shot, and turned off before the glide test.
            DragonRide.TestClimb = true;
            float height = 0f;
            bool flying = false;
            // Polls every half second for up to 12 s until the body is flying and the ride reports
            // more than 3 m of height.
            for (float t = 0f; t < 12f && !flying; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                height = ride != null ? ride.Height : 0f;
                flying = body.IsFlying() && height > 3f;
            }
            c.Put("flew", flying);
            c.Put("air_height", PilotKit.F(height));
            c.Put("state_air", WildDragonRide.State(body, tame));
            c.Put("still_seated", me.IsAttached());
            c.Expect(flying, "the dragon never took off with jump held");
            c.Expect(me.IsAttached(), "the rider fell off in the air");

            box = Body(_whelp);
            yield return Shot("saddled_air", box, _whelp.transform.eulerAngles.y + 120f, 15f, 3f, 12f, 20f, c, _whelp, _whelp.transform);
            DragonRide.TestClimb = false;

            yield return new WaitForSeconds(3f);
            float before = ride != null ? ride.Height : 0f;
            // Heights are read 3 s apart after the climb flag is off; a rise of more than 0.5 m
            // counts as still climbing.
            yield return new WaitForSeconds(3f);
            float climbing = ride != null ? ride.Height : 0f;
            c.Put("glide_before", PilotKit.F(before));
            c.Put("glide_after", PilotKit.F(climbing));
            c.Expect(climbing <= before + 0.5f, "the dragon kept climbing with jump let go");

            me.StopDoodadControl();
            yield return new WaitForSeconds(2f);
            ZoneSystem.instance.GetSolidHeight(me.transform.position, out ground, 1000);
            c.Put("off", !me.IsAttached());
            c.Put("rider_above_ground", PilotKit.F(me.transform.position.y - ground));
            c.Put("rider_alive", !me.IsDead());
            Collider stoodOn = me.GetLastGroundCollider();
            c.Put("rider_on", stoodOn != null ? stoodOn.name + " of " + stoodOn.transform.root.name + (stoodOn.transform.IsChildOf(_whelp.transform) ? " (the dragon)" : "") : "nothing");
            c.Put("rider_on_ground", me.IsOnGround());
            float floor = ground;
            RaycastHit under;
            // The floor is the higher of the solid ground and the first hit within 50 m below the
            // rider, so landing on a rock or a piece still counts as down.
            if (Physics.Raycast(me.transform.position + Vector3.up * 0.5f, Vector3.down, out under, 50f,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"), QueryTriggerInteraction.Ignore))
                floor = Mathf.Max(ground, under.point.y);
            c.Put("rider_above_floor", PilotKit.F(me.transform.position.y - floor));
            c.Put("state_off", WildDragonRide.State(body, tame));
            c.Expect(!me.IsAttached(), "the rider is still in the saddle");
            // Measured against the floor underneath, not the game's own notion of "on ground".
            c.Expect(me.transform.position.y - floor < 2.5f, "the rider was left hanging in the air");
            c.Expect(stoodOn == null || !stoodOn.transform.IsChildOf(_whelp.transform), "the rider was left standing on the dragon");
            c.Expect(!me.IsDead(), "the rider died getting off");

            // After 6 s the dragon's height above ground is recorded only, with no check on it.
            yield return new WaitForSeconds(6f);
            ZoneSystem.instance.GetSolidHeight(_whelp.transform.position, out ground, 1000);
            c.Put("dragon_height_after", PilotKit.F(_whelp.transform.position.y - ground));
            c.Put("state_end", WildDragonRide.State(body, tame));
            PilotDev5.Day();
        }
    }
}
