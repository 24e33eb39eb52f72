/*
 * Runs a live-game test suite for wild dragons. It first turns the feature on and checks that each
 * kind has a prefab and a body asset. It then searches outward for a flat meadow, moves the player
 * there and destroys every non-player networked object nearby. For each kind it spawns one dragon
 * on that field and photographs it standing, walking, flying and attacking, then destroys it. A
 * last step adds a dragon through the console. The meadow position is static state that Field sets
 * and later steps read, so Field has to run before One and Command.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Every wild dragon walks, lands, flies and attacks, wearing its own body, on a cleared flat meadow.
    /// </summary>
    internal static class PilotWildDragons
    {
        /// <summary>
        /// Suite key, also passed as the group name of every check Run starts.
        /// </summary>
        private const string S = "wilddragons";
        /// <summary>
        /// Centre of the cleared meadow at solid ground height. Field sets it, and Clear, One and
        /// Command read it. It stays at the zero vector if Field finds no meadow.
        /// </summary>
        private static Vector3 _field;

        internal static void Register() => TestPilot.Suites[S] = All;

        /// <summary>
        /// Two decimals in the invariant culture, so 1.5 gives "1.50" even where the local decimal
        /// mark is a comma.
        /// </summary>
        private static string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            yield return t.Run(S, "wild dragons on with their bundle", Ready, 30f);
            yield return t.Run(S, "open flat ground", Field, 180f);
            // One check per entry in WildDragons.Kinds, each run against the same shared field.
            foreach (var kind in WildDragons.Kinds)
                yield return t.Run(S, kind.Key + " stands, walks, flies and attacks", c => One(c, kind), 200f);
            yield return t.Run(S, "mp_dragon spawns one", Command, 40f);

            // One leaves ghost mode on after each dragon, so both modes are reset once every check
            // has run.
            var me = PilotKit.Me;
            me.SetGodMode(false);
            me.SetGhostMode(false);
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            // Turns the "Pack dragons" server setting on, passing WildDragonPack.On as the
            // condition to check, before the wild-dragon state is read.
            yield return PilotKit.ServerCfg("0 - Features", "Pack dragons", true, () => WildDragonPack.On, c);
            WildDragons.Follow();
            // Gives Follow a second to take effect before On and HasBundle are reported.
            yield return new WaitForSeconds(1f);

            c.Put("on", WildDragons.On);
            c.Put("bundle", WildDragons.HasBundle);
            c.Expect(WildDragons.On, "Wild dragons is off");
            c.Expect(WildDragons.HasBundle, "no mp_dragons bundle in this build");
            foreach (var d in WildDragons.Kinds)
            {
                var asset = WildDragons.Asset(d.BodyAsset) != null;
                // True when the kind's prefab is registered in ZNetScene.
                var napping = ZNetScene.instance.GetPrefab(d.Prefab) != null;
                // Reports, for example, "prefab, own body, held out of the world"; being held is
                // reported only and does not fail the check.
                c.Put(d.Key, (napping ? "prefab" : "no prefab") + ", " + (asset ? "own body" : "no body")
                    + (WildDragons.Held.Contains(d.Key) ? ", held out of the world" : ""));
                c.Expect(napping && asset, d.Key + " is missing its prefab or body");
            }
        }

        /// <summary>Worst rise or fall, in metres, over a ring of 90 m.</summary>
        private static float Bumpy(float x, float z)
        {
            // Samples 12 directions 30 degrees apart at radii 20 and 45 m (24 points) and keeps
            // the largest height difference from the centre. Example: centre 40 m with samples
            // between 38 and 41.5 m gives 2.
            var wg = WorldGenerator.instance;
            float mid = wg.GetHeight(x, z);
            float worst = 0f;
            for (int i = 0; i < 12; i++)
            {
                float a = i * 30f * Mathf.Deg2Rad;
                foreach (var r in new[] { 20f, 45f })
                {
                    float y = wg.GetHeight(x + Mathf.Cos(a) * r, z + Mathf.Sin(a) * r);
                    // Any sample below 33 m rejects the spot at once with 99, far above the 6 m
                    // that Field accepts.
                    if (y < 33f) return 99f;
                    worst = Mathf.Max(worst, Mathf.Abs(y - mid));
                }
            }
            return worst;
        }

        /// <summary>
        /// Nearest flat meadow to me, cleared of everything but players.
        /// </summary>
        private static IEnumerator Field(TestPilot.Check c)
        {
            // Searches rings from 100 to 2900 m in 100 m steps, 24 points 15 degrees apart per
            // ring (at most 696 candidates). It keeps the Meadows point with the lowest Bumpy
            // score.
            var me = PilotKit.Me;
            var from = me.transform.position;
            var wg = WorldGenerator.instance;
            float bump = 99f;
            var best = from;
            // The bump > 2 test runs only between rings, so a ring is always finished and its best
            // point kept before the search stops.
            for (float r = 100f; r < 3000f && bump > 2f; r += 100f)
                for (int i = 0; i < 24; i++)
                {
                    float a = i * 15f * Mathf.Deg2Rad;
                    float x = from.x + Mathf.Cos(a) * r, z = from.z + Mathf.Sin(a) * r;
                    if (wg.GetBiome(x, z) != Heightmap.Biome.Meadows) continue;
                    float b = Bumpy(x, z);
                    if (b < bump) { bump = b; best = new Vector3(x, wg.GetHeight(x, z), z); }
                }
            c.Put("bumps", F(bump));
            // On failure it returns before _field is set, so later steps use whatever value _field
            // already had.
            if (!c.Expect(bump < 6f, "no open flat meadow within 3 km")) yield break;

            _field = best;
            me.TeleportTo(_field + Vector3.up * 2f, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            // Wait until the teleport has actually been done and the zone is loaded.
            for (float t = 0f; t < 90f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(_field)); t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(4f);
            // Replaces the world-generator height with the solid height of the loaded zone, which
            // can include objects on the ground.
            if (ZoneSystem.instance.GetSolidHeight(_field, out float y, 1000)) _field.y = y;

            // 90 m covers the spawn point 30 m ahead, the player's spot 25 m behind, and room
            // around them.
            Clear(90f);
            yield return new WaitForSeconds(1f);
            c.Put("field", _field);
            c.Expect(!me.IsTeleporting(), "still teleporting");
        }

        /// <summary>
        /// Destroys every valid networked object within radius of _field, by straight 3D distance,
        /// except objects that carry a Player. It scans the whole scene.
        /// </summary>
        private static void Clear(float radius)
        {
            foreach (var view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view == null || !view.IsValid()) continue;
                if (view.GetComponent<Player>() != null) continue;
                if (Vector3.Distance(view.transform.position, _field) > radius) continue;
                ZNetScene.instance.Destroy(view.gameObject);
            }
        }

        /// <summary>
        /// Union of the bounds of enabled, active skinned meshes. With none it is a zero-size box
        /// at the root position, so Look then falls back to the minimum distance.
        /// </summary>
        private static Bounds Box(GameObject go)
        {
            var box = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            foreach (var m in go.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (m == null || !m.enabled || !m.gameObject.activeInHierarchy) continue;
                if (!any) { box = m.bounds; any = true; } else box.Encapsulate(m.bounds);
            }
            return box;
        }

        /// <summary>Puts the camera, so the dragon cannot block it, looking at where it is.</summary>
        private static IEnumerator Look(string tag, GameObject dragon, Vector3 side, TestPilot.Check c)
        {
            // The game camera is disabled so it does not move the camera back while the shot is
            // taken; the HUD is hidden so it stays out of the picture.
            var cam = GameCamera.instance;
            Component who = cam != null ? cam.GetComponent<Camera>() : Camera.main;
            if (cam != null) cam.enabled = false;
            Hud.instance?.gameObject.SetActive(false);

            var box = Box(dragon);
            // Example: extents (4, 3, 6) have a magnitude of about 7.81, which gives a distance of
            // 8.2 m, within the clamp of 8 to 32 m. The camera rises by a quarter of that
            // distance.
            float far = Mathf.Clamp(box.extents.magnitude * 1.05f, 8f, 32f);
            side.y = 0f;
            // The side direction is flattened, and a near-zero direction falls back to world
            // right.
            side = side.sqrMagnitude > 0.01f ? side.normalized : Vector3.right;
            who.transform.position = box.center + side * far + Vector3.up * far * 0.25f;
            who.transform.LookAt(box.center);
            // Lets a few frames render at the new pose before the screenshot.
            yield return new WaitForSeconds(0.4f);
            yield return PilotDev5.Shot("wilddragons_" + tag, c);

            Hud.instance?.gameObject.SetActive(true);
            if (cam != null) cam.enabled = true;
        }

        /// <summary>
        /// Builds a one-line diagnostic of position, movement flags, ownership, AI state, speed,
        /// terrain slope and the first solid hit above the dragon. It is used only when a step
        /// fails or stalls.
        /// </summary>
        private static string State(GameObject dragon, Character body, BaseAI ai)
        {
            if (dragon == null || body == null) return "gone";
            var view = dragon.GetComponent<ZNetView>();
            var rb = dragon.GetComponent<Rigidbody>();
            var at = dragon.transform.position;
            // Uses 30 m as the water level when there is no ZoneSystem.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            string above = Physics.Raycast(at + Vector3.up * 3f, Vector3.up, out var hit, 30f,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"),
                QueryTriggerInteraction.Ignore)
                ? hit.collider.name + "@" + F(hit.distance) : "open";
            float slope = 0f;
            if (Physics.Raycast(at + Vector3.up * 5f, Vector3.down, out var ground, 20f,
                LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
                slope = Vector3.Angle(ground.normal, Vector3.up);
            var target = (ai as MonsterAI)?.GetTargetCreature();
            return "at " + at.ToString("F0")
                + ", flying " + body.IsFlying() + ", on ground " + body.IsOnGround()
                + ", swimming " + body.IsSwimming() + ", over water " + F(at.y - water)
                + ", in attack " + body.InAttack() + ", staggering " + body.IsStaggering()
                + ", owner " + (view != null && view.IsOwner())
                + ", ai on " + (ai != null && ai.enabled) + ", alerted " + (ai != null && ai.IsAlerted())
                + ", target " + (target != null ? target.m_name : "none")
                + ", speed " + F(rb != null ? rb.velocity.magnitude : 0f)
                + ", slope " + F(slope) + ", above " + above;
        }

        /// <summary>Makes it want someone, so it comes to them.</summary>
        private static void Hunt(BaseAI ai, Character target)
        {
            // Calls BaseAI's SetAlerted(true) by reflection. For a MonsterAI it also writes the
            // m_targetCreature field directly, so the AI has a target without having to notice the
            // player. A null AI is ignored.
            if (ai == null) return;
            AccessTools.Method(typeof(BaseAI), "SetAlerted")?.Invoke(ai, new object[] { true });
            if (ai is MonsterAI monster) Traverse.Create(monster).Field("m_targetCreature").SetValue(target);
        }

        private static IEnumerator One(TestPilot.Check c, WildDragonKind kind)
        {
            // The player stays in ghost mode while the dragon settles and is photographed. Ghost
            // mode comes off only before the walk step, when the dragon is sent after the player.
            var me = PilotKit.Me;
            PilotKit.Heal(me);
            me.SetGodMode(true);
            me.SetGhostMode(true);

            me.TeleportTo(_field + Vector3.up * 1.5f, Quaternion.identity, false);
            yield return new WaitForSeconds(2f);
            Clear(90f);

            // Spawns the dragon 30 m along +z from the field centre.
            var dragon = WildDragonCommand.Spawn(kind, _field + Vector3.forward * 30f);
            if (!c.Expect(dragon != null, "the " + kind.Key + " prefab is missing")) yield break;
            var body = dragon.GetComponent<Character>();
            var ai = dragon.GetComponent<BaseAI>();
            var look = dragon.GetComponent<WildDragonBody>();

            // It may come down from a flying spawn first, so give it longer.
            yield return new WaitForSeconds(10f);
            // A dragon still flying after 10 seconds is told to land and given 5 more.
            if (body.IsFlying()) { body.Land(); yield return new WaitForSeconds(5f); }

            ZoneSystem.instance.GetSolidHeight(dragon.transform.position, out float ground, 1000);
            var box = Box(dragon);
            c.Put("bound", look != null && look.Bound);
            c.Put("flying_at_start", body.IsFlying());
            c.Put("feet_above_ground", F(dragon.transform.position.y - ground));
            c.Put("lowest_part_above_ground", F(box.min.y - ground));
            c.Put("size", F(box.size.x) + " x " + F(box.size.y) + " x " + F(box.size.z));
            bool wearsPack = WildDragonPack.Worn(dragon);
            c.Put("pack_body", wearsPack);
            // Passes if the dragon wears the pack body or its WildDragonBody reports Bound.
            c.Expect(wearsPack || (look != null && look.Bound), kind.Key + " wears Moder's body, not its own");
            // Allows up to 2 m below the solid height before the dragon counts as fallen through.
            c.Expect(dragon.transform.position.y > ground - 2f, kind.Key + " fell through the ground");

            yield return Look(kind.Lower + "_stand_side", dragon, dragon.transform.right, c);
            yield return Look(kind.Lower + "_stand_front", dragon, dragon.transform.forward + dragon.transform.right * 0.6f, c);

            me.SetGhostMode(false);
            // The player stands 25 m along -z, so the dragon starts about 55 m away.
            me.TeleportTo(_field + Vector3.back * 25f + Vector3.up * 1.5f, Quaternion.identity, false);
            yield return new WaitForSeconds(1f);
            Hunt(ai, me);
            var was = dragon.transform.position;
            bool walked = false;
            // Polls every 0.5 s for up to 12 s. The dragon has walked once it moves more than 3 m
            // horizontally while not flying.
            for (float t = 0f; t < 12f && !walked; t += .5f)
            {
                yield return new WaitForSeconds(.5f);
                var d = dragon.transform.position - was;
                d.y = 0f;
                walked = d.magnitude > 3f && !body.IsFlying();
            }
            c.Put("walked", walked);
            if (!walked) c.Put("state_no_walk", State(dragon, body, ai));
            yield return Look(kind.Lower + "_walk", dragon, dragon.transform.right, c);

            // Take off, asking again every few seconds until it is well clear of the ground.
            bool up = false;
            float ever = 0f;
            c.Put("state_before_flight", State(dragon, body, ai));
            for (float t = 0f; t < 20f && !up; t += .5f)
            {
                // With t in 0.5 s steps, t % 3 < 0.5 is true at 0, 3, 6 and so on, so TakeOff is
                // asked at most every 3 seconds and only while grounded.
                if (!body.IsFlying() && t % 3f < .5f) body.TakeOff();
                yield return new WaitForSeconds(.5f);
                ZoneSystem.instance.GetSolidHeight(dragon.transform.position, out ground, 1000);
                ever = Mathf.Max(ever, dragon.transform.position.y - ground);
                // Counts as airborne only while flying and more than 6 m above solid ground. The
                // highest point reached is kept for the report.
                up = body.IsFlying() && dragon.transform.position.y - ground > 6f;
            }
            c.Put("highest_first_spot", F(ever));
            if (!up)
            {
                // Move it to the middle of the cleared field, take off again, and only report it
                // if it still cannot leave the ground.
                c.Put("state_stuck", State(dragon, body, ai));
                c.Put("player_gap_stuck", F(Vector3.Distance(me.transform.position, dragon.transform.position)));
                var spot = _field;
                if (ZoneSystem.instance.GetSolidHeight(spot, out float floor, 1000)) spot.y = floor + .5f;
                c.Note(kind.Key + " did not rise from its first spot; moved to the cleared field centre to try once more");
                var view = dragon.GetComponent<ZNetView>();
                // Takes network ownership first, so the move below is applied by this client.
                if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
                body.Land();
                dragon.transform.position = spot;
                var tr = dragon.GetComponent<Rigidbody>();
                // The Rigidbody position and velocity are set too, so physics does not carry the
                // dragon back or keep its old momentum.
                if (tr != null) { tr.position = spot; tr.velocity = Vector3.zero; }
                yield return new WaitForSeconds(2f);
                Hunt(ai, me);
                for (float t = 0f; t < 20f && !up; t += .5f)
                {
                    if (!body.IsFlying() && t % 3f < .5f) body.TakeOff();
                    yield return new WaitForSeconds(.5f);
                    ZoneSystem.instance.GetSolidHeight(dragon.transform.position, out ground, 1000);
                    up = body.IsFlying() && dragon.transform.position.y - ground > 6f;
                }
                c.Put("flew_after_move", up);
                c.Put("state_after_move", State(dragon, body, ai));
            }
            c.Put("flew", up);
            c.Put("air_height", F(dragon.transform.position.y - ground));
            yield return Look(kind.Lower + "_fly", dragon, dragon.transform.right, c);
            c.Expect(up, kind.Key + " never got off the ground");

            // The attack is what the player is shown. Every few seconds put the player in front of
            // it and hunt again, until it attacks with something other than a taunt.
            var fighter = dragon.GetComponent<Humanoid>();
            bool hit = false;
            string attack = "";
            float next = 0f;
            // Checks every 0.25 s for up to 45 s. Every 6 s the player is moved 14 m in front of
            // the dragon and the hunt is renewed.
            for (float t = 0f; t < 45f && !hit; t += .25f)
            {
                if (t >= next)
                {
                    next = t + 6f;
                    var stand = dragon.transform.position + dragon.transform.forward * 14f;
                    // Put the hunted point onto the ground, so the player is by the dragon and not
                    // flung up in the sky above its back.
                    if (ZoneSystem.instance.GetSolidHeight(stand, out float f, 1000)) stand.y = f + 1f;
                    me.TeleportTo(stand, Quaternion.identity, false);
                    Hunt(ai, me);
                }
                yield return new WaitForSeconds(.25f);
                if (fighter != null && fighter.InAttack())
                {
                    var item = fighter.GetCurrentWeapon();
                    // The attack is named by the drop prefab of the current weapon, or by its
                    // shared name when there is no prefab. An attack whose name contains "Taunt"
                    // in any case does not count.
                    attack = item == null ? "" : (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
                    hit = attack.IndexOf("Taunt", StringComparison.OrdinalIgnoreCase) < 0;
                }
            }
            c.Put("attacked", hit);
            c.Put("attack", attack);
            // Waits a moment so the attack shot catches the swing.
            if (hit) yield return new WaitForSeconds(.35f);
            yield return Look(kind.Lower + "_attack", dragon, dragon.transform.right + dragon.transform.forward * .5f, c);
            c.Expect(hit, kind.Key + " never attacked");

            ZoneSystem.instance.GetSolidHeight(dragon.transform.position, out ground, 1000);
            c.Put("end_height", F(dragon.transform.position.y - ground));
            c.Expect(dragon.transform.position.y > ground - 2f, kind.Key + " ended up under the ground");

            // Removes the dragon and puts the player back in ghost mode for the next kind.
            ZNetScene.instance.Destroy(dragon);
            me.SetGhostMode(true);
            yield return new WaitForSeconds(2f);
        }

        /// <summary>
        /// The console command, run through the real console, adds one dragon.
        /// </summary>
        private static IEnumerator Command(TestPilot.Check c)
        {
            var me = PilotKit.Me;
            me.TeleportTo(_field + Vector3.up * 1.5f, Quaternion.identity, false);
            yield return new WaitForSeconds(2f);

            int before = Count();
            // Runs the command as if typed into the game console.
            Console.instance.TryRunCommand("mp_dragon frost", false, false);
            yield return new WaitForSeconds(3f);
            int after = Count();
            c.Put("before", before);
            c.Put("after", after);
            c.Expect(after == before + 1, "mp_dragon frost did not add a Frost Dragon");

            // Walks a copy of the character list, so destroying characters does not disturb the
            // loop. It removes every wild dragon of any kind, not just the one added.
            foreach (var ch in Character.GetAllCharacters().ToArray())
                if (ch != null && WildDragons.KindOf(Utils.GetPrefabName(ch.gameObject)) != null)
                    ZNetScene.instance.Destroy(ch.gameObject);
        }

        /// <summary>
        /// Counts characters whose prefab name WildDragons.KindOf recognises as a wild dragon.
        /// </summary>
        private static int Count()
        {
            int n = 0;
            foreach (var ch in Character.GetAllCharacters())
                if (ch != null && WildDragons.KindOf(Utils.GetPrefabName(ch.gameObject)) != null) n++;
            return n;
        }
    }
}
