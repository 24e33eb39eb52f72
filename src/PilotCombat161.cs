/*
 * Runs two in-game checks under one suite key: a troll's melee swing and area slam must stop at a
 * stone wall when "Attacks stop at walls" is on, and a look picked from the bag must show on the
 * weapon in hand without replacing it. A Harmony prefix on Character.Damage counts hits on the
 * local player from whichever troll is stored in _watched, and strips those hits of damage. Swing
 * resets that count, arms _watched, makes the troll attack, then disarms it and records the count.
 * FlatSpot keeps the meadow spot it finds in _spot, so later calls reuse it. The suite runs the
 * two checks in order, then turns the tested settings off and reapplies features.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Marks the class so Harmony's attribute-driven patching finds the Count prefix inside it.
    /// </summary>
    [HarmonyPatch]
    internal static class PilotCombat161
    {
        /// <summary>
        /// Suite key, used both to register with TestPilot.Suites and as the first argument of
        /// every t.Run call.
        /// </summary>
        private const string S = "combat161";

        // the troll swings at the one player only, so its own hits are the only ones
        private static Character _watched;
        /// <summary>
        /// Raised only by Count while _watched is set; Swing zeroes it before each attack and
        /// TrollWall copies it right after.
        /// </summary>
        private static int _hits;

        internal static void Register()
        {
            // Indexer assignment, so registering again replaces the earlier entry instead of
            // adding a second.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            // Daylight and a one second pause before the first check.
            PilotDev5.Day();
            yield return new WaitForSeconds(1f);
            yield return t.Run(S, "a troll swing behind a stone wall does not hit", c => TrollWall(c), 150f);
            yield return t.Run(S, "a transmogged sword shows the chosen look", c => SwordLook(c), 90f);
            // After both checks these settings are switched off, and Features.Apply runs after
            // them, as SwordLook does after its own setting changes.
            PilotKit.Cfg("4 - Combat", "Attacks stop at walls", false);
            PilotKit.Cfg("9 - Crafting and inventory", "Weapon transmog", false);
            PilotKit.Cfg("9 - Crafting and inventory", "Transmog", false);
            Features.Apply();
        }

        /// <summary>
        /// Prefix on every Character.Damage call in the game, so the three guards below keep it out
        /// of normal play.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage)), HarmonyPrefix]
        private static void Count(Character __instance, HitData hit)
        {
            // Does nothing unless a test pilot exists and Swing has armed _watched, and it also
            // guards against a null hit.
            if (TestPilot.Instance == null || _watched == null || hit == null) return;
            // Only hits landing on PilotKit.Me count; the troll striking anything else is ignored.
            if (__instance != PilotKit.Me) return;
            // Hits from any attacker other than the watched troll pass through unchanged.
            if (hit.GetAttacker() != _watched) return;
            _hits++;
            // take nothing and wake nothing, this is only an observer
            hit.m_damage = default;
            // Push and stagger are zeroed as well, and the status effect hash is cleared, so a
            // counted hit neither moves the player nor leaves an effect on them.
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_statusEffectHash = 0;
        }

        /// <summary>
        /// Keeps x and z and replaces y with the solid height ZoneSystem reports at that point.
        /// </summary>
        private static Vector3 Ground(Vector3 at)
        {
            float h;
            ZoneSystem.instance.GetSolidHeight(at, out h);
            at.y = h;
            return at;
        }

        // a flat patch past the starting land, where the world underneath is where the man stands
        private static Vector3 _spot;

        /// <summary>
        /// Walks rings around the world origin: ring n holds n*8 points, 360/(n*8) degrees apart,
        /// n*60 units out. Ring 4 gives 32 points 11.25 degrees apart at 240 units; ring 48 gives
        /// 384 points at 2880. The lowest spread found so far wins, and both loops stop once a
        /// spread under 0.3 is found.
        /// </summary>
        private static Vector3 FlatSpot(TestPilot.Check c)
        {
            // Vector3.zero means nothing is cached, so a search that finds no spot is run again on
            // the next call.
            if (_spot != Vector3.zero) { c.Put("spot_spread", "cached"); return _spot; }
            var world = WorldGenerator.instance;
            // Falls back to a water level of 30 when there is no ZoneSystem.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Vector3 best = Vector3.zero;
            float bestSpread = float.MaxValue;
            // rings 60 apart, starting 240 out, so the patch is never the start of the world
            for (int ring = 4; ring <= 48 && bestSpread >= 0.3f; ring++)
                for (int i = 0; i < ring * 8 && bestSpread >= 0.3f; i++)
                {
                    float a = i * 360f / (ring * 8);
                    Vector3 at = Quaternion.Euler(0f, a, 0f) * Vector3.forward * (ring * 60f);
                    if (world.GetBiome(at) != Heightmap.Biome.Meadows) continue;
                    float s, min;
                    s = PilotDev5.Spread(at, out min);
                    // A candidate whose min is less than 3 units above water is skipped, as is one
                    // whose spread does not beat the best so far.
                    if (min < water + 3f || s >= bestSpread) continue;
                    bestSpread = s;
                    // Height comes from the world generator, not from the loaded ground.
                    best = new Vector3(at.x, world.GetHeight(at.x, at.z), at.z);
                }
            c.Put("spot_spread", PilotKit.F(bestSpread));
            _spot = best;
            return best;
        }

        // a clear yard, so the scene is all there is
        private static int Clear(Vector3 at, float radius)
        {
            // A piece often has several colliders; the set removes each object once, and its size
            // is the count returned.
            var gone = new HashSet<GameObject>();
            foreach (var col in Physics.OverlapSphere(at, radius))
            {
                if (col == null) continue;
                // Colliders on a rigidbody that carries a Character are kept, so the player and
                // the troll stay in the yard.
                if (col.attachedRigidbody != null && col.attachedRigidbody.GetComponent<Character>() != null) continue;
                // the detail the game hides with the distance does not hide in a shot
                Component piece = col.GetComponentInParent<Destructible>()
                    ?? (Component)col.GetComponentInParent<TreeBase>() ?? col.GetComponentInParent<MineRock5>()
                    ?? (Component)col.GetComponentInParent<MineRock>() ?? col.GetComponentInParent<Pickable>()
                    ?? (Component)col.GetComponentInParent<WearNTear>();
                // Objects without a ZNetView are left alone, and Add returns false for an object
                // already removed through another collider.
                if (piece == null || piece.GetComponent<ZNetView>() == null || !gone.Add(piece.gameObject)) continue;
                PilotKit.Remove(piece.gameObject);
            }
            return gone.Count;
        }

        // a kit wall piece, with the support wear off it, so the fight is the same day to day
        private static GameObject Wall(Vector3 at, Quaternion facing)
        {
            // Returns null when the spawn fails; TrollWall checks both walls for that.
            var w = PilotKit.Spawn("stone_wall_4x2", at);
            if (w == null) return null;
            w.transform.rotation = facing;
            var nt = w.GetComponent<WearNTear>();
            // The large health keeps the wall standing through every swing of the test.
            if (nt != null) { nt.m_noSupportWear = false; nt.m_health = 100000f; }
            return w;
        }

        /// <summary>
        /// Puts both fighters in line, waits out any earlier attack, makes one attack and records
        /// its hits and the AttackWalls counter changes under the given label.
        /// </summary>
        private static IEnumerator Swing(TestPilot.Check c, Humanoid troll, ItemDrop.ItemData item,
            Player p, Vector3 stand, Vector3 trollAt, string label)
        {
            var body = troll.GetComponent<Rigidbody>();
            Place(p, troll, body, stand, trollAt);
            yield return new WaitForSeconds(0.6f);
            float waited = 0f;
            // Waits in 0.25 second steps for any attack still running, for at most 4 seconds.
            while (troll.InAttack() && waited < 4f) { yield return new WaitForSeconds(0.25f); waited += 0.25f; }
            Place(p, troll, body, stand, trollAt); // turn back if the swing twisted it
            // Recorded to show how far apart the two really stand; Place puts them 5 units apart.
            c.Put(label + "_gap", PilotKit.F(Vector3.Distance(p.transform.position, troll.transform.position)));
            _hits = 0;
            _watched = troll;
            // Snapshots of the AttackWalls counters, so the recorded values cover this one attack
            // only.
            int checkedBefore = AttackWalls.Checked, droppedBefore = AttackWalls.Dropped;
            // the game's own swing, run all the way through, ranged shots included
            bool started = troll.StartAttack(p, false);
            waited = 0f;
            while (waited < 3.5f)
            {
                yield return new WaitForSeconds(0.25f);
                // waited is checked before it grows, so the earliest break comes on the fourth
                // tick, after 1 second: the checks see 0, 0.25, 0.5, then 0.75. At most 14 ticks
                // run, 3.5 seconds.
                if (waited > 0.5f && !troll.InAttack()) break;
                waited += 0.25f;
            }
            // Extra half second so a late hit still counts before the watch is disarmed.
            yield return new WaitForSeconds(0.5f);
            // Disarmed here, so attacks made after Swing returns are not counted.
            _watched = null;
            c.Put(label + "_started", started);
            c.Put(label + "_hits", _hits);
            c.Put(label + "_checked", AttackWalls.Checked - checkedBefore);
            c.Put(label + "_dropped", AttackWalls.Dropped - droppedBefore);
            c.Expect(started, label + ": the troll did not start its " + item.m_shared.m_name);
        }

        private static void Place(Player p, Humanoid troll, Rigidbody body, Vector3 stand, Vector3 trollAt)
        {
            p.transform.position = stand;
            PilotDev5.Face(p, trollAt);
            troll.transform.position = trollAt;
            // The direction drops y, so the troll turns toward the player without tilting.
            troll.transform.rotation = Quaternion.LookRotation(new Vector3(stand.x - trollAt.x, 0f, stand.z - trollAt.z));
            if (body != null)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                // hold it still, or a swing twists it out of line all by itself
                body.constraints = RigidbodyConstraints.FreezeRotation | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
            }
        }

        private static IEnumerator TrollWall(TestPilot.Check c)
        {
            var spot = FlatSpot(c);
            yield return PilotDev5.TeleportNear(spot, c, 0f);
            PilotDev5.Day();
            PilotDev5.ClearSky();
            var p = PilotKit.Me;
            if (!c.Expect(p != null, "no player")) yield break;
            var fwd = Vector3.forward;
            var right = Vector3.Cross(Vector3.up, fwd);
            // Centered 2.5 units ahead with radius 8, covering the player, the wall line at 2.4
            // and the troll at 5.
            c.Put("spot_cleared", Clear(spot + fwd * 2.5f, 8f));
            yield return new WaitForSeconds(0.5f);
            // the ground the man stands on and the ground the troll walks over differ on a slope,
            // so each is read straight off the world, not off this one ground
            float h = Mathf.Max(Ground(spot).y, Mathf.Max(Ground(spot + fwd * 2.4f).y, Ground(spot + fwd * 5f).y));
            c.Put("spot_at", spot.ToString("F0"));
            // The highest sample minus the lowest, the height difference along the lane.
            c.Put("spot_step", PilotKit.F(h - Mathf.Min(Ground(spot).y, Mathf.Min(Ground(spot + fwd * 2.4f).y, Ground(spot + fwd * 5f).y))));
            var stand = new Vector3(spot.x, h, spot.z);
            // Troll 5 units ahead; the walls go at 2.4, between the two.
            var trollAt = stand + fwd * 5f;
            p.transform.position = stand;
            PilotDev5.Face(p, trollAt);
            var trollGo = PilotKit.Spawn("Troll", trollAt);
            var troll = trollGo != null ? trollGo.GetComponent<Humanoid>() : null;
            if (!c.Expect(troll != null, "no troll")) yield break;
            var m = trollGo.GetComponent<MonsterAI>();
            // With its AI off the troll attacks only when StartAttack is called.
            if (m != null) m.enabled = false;
            yield return new WaitForSeconds(1.5f);
            // every attack the troll carries but its thrown ones, told apart, because a club and a slam are not one fight
            var attacks = troll.GetInventory().GetAllItems()
                .Where(i => i != null && i.m_shared?.m_attack != null && i.m_shared.m_attack.m_attackType != Attack.AttackType.Projectile)
                .ToList();
            c.Put("troll_attacks", string.Join(", ", attacks.Select(i =>
                i.m_shared.m_name + " " + i.m_shared.m_attack.m_attackType + (i.m_shared.m_attack.m_hitThroughWalls ? " through walls" : "") + " range " + PilotKit.F(i.m_shared.m_attack.m_attackRange)).ToArray()));
            // an area slam is tried on its own, so the swing is the first attack that is not one
            var swing = attacks.FirstOrDefault(i => i.m_shared.m_attack.m_attackType != Attack.AttackType.Area && i.m_shared.m_attack.m_hitThroughWalls)
                     ?? attacks.FirstOrDefault(i => i.m_shared.m_attack.m_attackType != Attack.AttackType.Area);
            // The first area attack, if any; it is tried after the swing in the same way.
            var slam = attacks.FirstOrDefault(i => i.m_shared.m_attack.m_attackType == Attack.AttackType.Area);
            // The spawned troll is removed before giving up.
            if (!c.Expect(swing != null, "the troll has no swing to try")) { PilotKit.Remove(trollGo); yield break; }

            // God mode is off for the fight and turned back on during cleanup.
            p.SetGodMode(false);
            PilotKit.Heal(p);
            var facing = Quaternion.LookRotation(fwd);
            var wallAt = stand + fwd * 2.4f;
            // Two walls, the second 2 units above the first, at the same spot and facing.
            var walls = new List<GameObject> { Wall(wallAt, facing), Wall(wallAt + Vector3.up * 2f, facing) };
            c.Expect(walls.All(w => w != null), "no stone wall to hide behind");
            yield return new WaitForSeconds(1f);
            var tried = new List<ItemDrop.ItemData> { swing };
            if (slam != null) tried.Add(slam);
            // Each attack is tried three times: wall with the setting on, wall with it off, and no
            // wall with it on.
            foreach (var item in tried)
            {
                string kind = ReferenceEquals(item, swing) ? "swing" : "slam";
                // the attack the troll makes, the one this setting decides, run its own line of code
                troll.EquipItem(item, false);
                yield return new WaitForSeconds(0.5f);
                PilotKit.Cfg("4 - Combat", "Attacks stop at walls", true);
                // One frame passes after each setting change before the next attack.
                yield return null;
                if (kind == "swing")
                {
                    // Only the swing gets a posed camera and a shot; the game camera is re-enabled
                    // after the shot.
                    var cam = GameCamera.instance;
                    var view = cam != null ? cam.GetComponent<Camera>() : null;
                    if (cam != null && view != null)
                    {
                        cam.enabled = false;
                        // behind and to the side, so both fighters and the wall stay in the frame
                        view.transform.position = stand + fwd * 1.6f + right * 7f + Vector3.up * 3.5f;
                        view.transform.LookAt(stand + fwd * 1.6f + Vector3.up * 1.5f);
                    }
                }
                yield return Swing(c, troll, item, p, stand, trollAt, kind + "_wall_on");
                int blocked = _hits;
                if (kind == "swing")
                {
                    // An extra attack only for the picture; _watched is already null, so its hits
                    // do not count.
                    troll.StartAttack(p, false);
                    yield return new WaitForSeconds(0.45f);
                    yield return PilotDev5.Shot("combat161_troll_wall", c);
                    yield return new WaitForSeconds(2.5f);
                    if (GameCamera.instance != null) GameCamera.instance.enabled = true;
                }
                PilotKit.Cfg("4 - Combat", "Attacks stop at walls", false);
                yield return null;
                yield return Swing(c, troll, item, p, stand, trollAt, kind + "_wall_off");
                int vanilla = _hits;
                // Walls are deactivated rather than removed, so the slam pass reuses them; they
                // are reactivated after the open-ground attack.
                foreach (var w in walls) if (w != null) w.SetActive(false);
                PilotKit.Cfg("4 - Combat", "Attacks stop at walls", true);
                yield return null;
                yield return Swing(c, troll, item, p, stand, trollAt, kind + "_open_on");
                int open = _hits;
                foreach (var w in walls) if (w != null) w.SetActive(true);
                yield return new WaitForSeconds(0.5f);

                // A zero blocked count passes only if the open-ground attack did hit; the
                // setting-off result is only noted.
                c.Expect(blocked == 0, kind + ": with Attacks stop at walls on, the troll still hit through the wall " + blocked + " time(s)");
                c.Expect(open > 0, kind + ": with no wall the troll never hit, so this test cannot tell");
                if (vanilla == 0) c.Note(kind + ": with the setting off the wall stopped it too, the game itself does not hit through here");
            }
            // Cleanup puts the setting, the walls, the troll and god mode back.
            _watched = null;
            PilotKit.Cfg("4 - Combat", "Attacks stop at walls", false);
            foreach (var w in walls) PilotKit.Remove(w);
            PilotKit.Remove(trollGo);
            p.SetGodMode(true);
            PilotKit.Heal(p);
        }

        // ---- transmog: a bag pick makes a look, the tool in hand still does the damage
        private static string Named(int hash)
        {
            // Prefab name for a hash, or the number itself when ObjectDB is missing or has no such
            // prefab.
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            return item != null ? item.name : hash.ToString();
        }

        /// <summary>
        /// Stable hash of the prefab name, the value the checks compare with the shown right-hand
        /// hash and the ZDO's right item.
        /// </summary>
        private static int Hash(string prefab) => prefab.GetStableHashCode();

        private static IEnumerator SwordLook(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var inv = InventoryGui.instance;
            // PickLook and ShownRight come from reflection and are null if not found, so they are
            // checked before use.
            if (!c.Expect(p != null && inv != null && inv.m_playerGrid != null && PickLook != null && ShownRight != null, "no player, bag grid or transmog pick")) yield break;
            PilotKit.Cfg("9 - Crafting and inventory", "Transmog", true);
            PilotKit.Cfg("9 - Crafting and inventory", "Weapon transmog", true);
            PilotKit.Cfg("9 - Crafting and inventory", "Transmog only for allies", false);
            Features.Apply();
            yield return null;
            // Starts from empty hands, so only the bronze sword is equipped.
            p.UnequipAllItems();
            var bronze = PilotKit.Give("SwordBronze");
            var black = PilotKit.Give("SwordBlackmetal");
            var axe = PilotKit.Give("AxeBronze");
            if (!c.Expect(bronze != null && black != null && axe != null, "could not give the swords and the axe")) yield break;
            // clear only this test's own memory of it, never the player's other ones
            if (p.m_customData != null)
                foreach (var k in p.m_customData.Keys.Where(k => k.StartsWith("MP_TransmogHand_")).ToList()) p.m_customData.Remove(k);
            p.EquipItem(bronze, false);
            yield return new WaitForSeconds(1f);
            var vis = p.GetComponent<VisEquipment>();
            var zdo = p.GetComponent<ZNetView>().GetZDO();
            c.Put("shown_before", ShownRight(vis) == Hash("SwordBronze") ? "SwordBronze" : ShownRight(vis).ToString());
            c.Expect(ShownRight(vis) == Hash("SwordBronze"), "before any pick the bronze sword did not show as itself");
            yield return Pose(p, "combat161_sword_before", c);

            var key = Plugin.TransmogKey.Value.MainKey;
            // With the bag open the grid is checked to be the player's own inventory.
            inv.Show(null);
            yield return new WaitForSeconds(0.5f);
            c.Put("grid_is_bag", inv.m_playerGrid.GetInventory() == p.GetInventory());
            c.Put("transmog_on", Transmog.On + " hands " + Transmog.HandsOn);
            // stand in for the key, then make the very press the player makes
            Shortcuts.TestHeld = key;
            // Static method, so the target is null; the grid and the blackmetal sword are its
            // arguments, and its return value is only recorded.
            var polled = PickLook.Invoke(null, new object[] { inv.m_playerGrid, black });
            // Reset at once, so nothing after this sees the key as held.
            Shortcuts.TestHeld = 0;
            c.Put("pick_let_game_handle", polled);
            inv.Hide();
            yield return new WaitForSeconds(1f);
            int shown = ShownRight(vis);
            // The right item stored in the player's ZDO, the value that reaches other clients.
            int stored = zdo.GetInt(ZDOVars.s_rightItem, 0);
            c.Put("shown_after", Named(shown));
            c.Put("zdo_right_item", Named(stored));
            // Only recorded: whether the bronze sword's tooltip names the blackmetal look.
            c.Put("tooltip_has_look", PilotKit.Tooltip(bronze).Contains(Localization.instance.Localize(black.m_shared.m_name)));
            c.Expect(shown == Hash("SwordBlackmetal"), "the bronze sword in hand does not show the blackmetal look");
            c.Expect(stored == Hash("SwordBlackmetal"), "the look did not go into the player's ZDO, so others would not see it");
            // The weapon itself must still be the bronze sword.
            c.Expect(p.GetCurrentWeapon() == bronze, "the real weapon in hand changed, only the look should");
            yield return Pose(p, "combat161_sword_after", c);

            // another kind in hand keeps its own look
            p.EquipItem(axe, false);
            yield return new WaitForSeconds(1f);
            c.Put("axe_shown", ShownRight(vis) == Hash("AxeBronze") ? "AxeBronze" : ShownRight(vis).ToString());
            c.Expect(ShownRight(vis) == Hash("AxeBronze"), "an axe took the sword look, kinds must match");

            // a legendary in hand lends nothing and asks for nothing
            var legend = SupporterLegendaries.All.FirstOrDefault(l => l != null && !string.IsNullOrEmpty(l.Prefab)
                && Transmog.IsHand(PilotKit.Prefab(l.Prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared));
            if (legend != null)
            {
                var lp = PilotKit.Prefab(legend.Prefab);
                c.Put("legend", legend.Prefab);
                c.Expect(Transmog.HandBlocked(lp), legend.Prefab + " can lend or take a look");
                var full = PilotKit.Give(legend.Prefab);
                if (full != null)
                {
                    // Copy of the saved looks, compared key by key after the pick.
                    var saved = new Dictionary<string, string>(p.m_customData);
                    Shortcuts.TestHeld = key;
                    PickLook.Invoke(null, new object[] { inv.m_playerGrid, full });
                    Shortcuts.TestHeld = 0;
                    c.Expect(saved.Count == p.m_customData.Count && saved.All(kv =>
                        p.m_customData.TryGetValue(kv.Key, out var v) && v == kv.Value), "picking a legendary as a look changed the saved looks");
                    // the legendary takes the axe's place in hand
                    p.UnequipItem(axe, false);
                    p.EquipItem(full, false);
                    yield return new WaitForSeconds(1f);
                    int ind = Hash(full.m_dropPrefab.name);
                    // Recorded, not expected: the legendary shows as itself, or Transmog.Held
                    // returns it.
                    c.Put("legend_shown_as_itself", ShownRight(vis) == ind || Transmog.Held(p, false) == full);
                    // a legendary that is not a bow keeps its own look in the right hand, it is the thing worth showing
                    if (p.GetCurrentWeapon() == full && full.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow)
                        c.Expect(ShownRight(vis) == ind, "the legendary in hand did not keep its own look");
                    p.UnequipItem(full, false);
                    // The given legendary is removed again after the check.
                    p.GetInventory().RemoveItem(full);
                }
            }
            else c.Note("no legendary hand item registered, legendary check skipped");

            p.EquipItem(bronze, false);
            // With Weapon transmog off, Refresh must bring back the sword's own look.
            PilotKit.Cfg("9 - Crafting and inventory", "Weapon transmog", false);
            yield return null;
            Transmog.Refresh(p);
            yield return new WaitForSeconds(1f);
            c.Put("shown_setting_off", ShownRight(vis) == Hash("SwordBronze") ? "SwordBronze" : ShownRight(vis).ToString());
            c.Expect(ShownRight(vis) == Hash("SwordBronze"), "with Weapon transmog off the sword kept the borrowed look");

            // Drops the three test items; Transmog itself is turned off later by the suite.
            p.UnequipAllItems();
            foreach (var it in new[] { bronze, black, axe }) p.GetInventory().RemoveItem(it);
        }

        // in front and a little to the right, with the hud hidden, so what is in hand fills the shot
        private static IEnumerator Pose(Player p, string shot, TestPilot.Check c)
        {
            // Without a game camera it takes a plain shot instead.
            var cam = GameCamera.instance;
            var view = cam != null ? cam.GetComponent<Camera>() : null;
            if (cam == null || view == null)
            {
                yield return PilotDev5.Shot(shot, c);
                yield break;
            }
            // Remembers whether the HUD was showing, so it is turned back on only if it was.
            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            cam.enabled = false;
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(false);
            var fwd = p.transform.forward;
            var right = p.transform.right;
            // Camera 1.7 units ahead, 0.9 right and 1.4 up, looking at a point 0.25 right and 1.05
            // up from the player's feet.
            view.transform.position = p.transform.position + fwd * 1.7f + right * 0.9f + Vector3.up * 1.4f;
            view.transform.LookAt(p.transform.position + right * 0.25f + Vector3.up * 1.05f);
            yield return new WaitForSeconds(1.5f);
            yield return PilotDev5.Shot(shot, c);
            cam.enabled = true;
            if (hud) Hud.instance.gameObject.SetActive(true);
        }

        /// <summary>
        /// Reflection lookup of Transmog's PickLook, called with a null target.
        /// </summary>
        private static readonly MethodInfo PickLook = AccessTools.Method(typeof(Transmog), "PickLook");
        /// <summary>
        /// Field accessor for VisEquipment's current right-hand hash, read as the look actually
        /// shown.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> ShownRight = SafeAccess.FieldRef<VisEquipment, int>("m_currentRightItemHash");
    }
}
