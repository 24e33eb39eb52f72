/*
 * Runs an in-game test suite for the underwater content: it registers one coroutine under the key
 * "underwater" that runs thirteen checks in a fixed order, each recording values with Put and pass
 * or fail conditions with Expect. The checks share static state: Pin clamps the player to _hold
 * every frame while _holding is true, and PinFoe does the same for a spawned serpent with
 * _foeHold, _foeTurn and _foeHolding. Order matters, because Dress equips the diving set, Dive
 * finds deep ocean and starts the pin, Build places the merchant scene that Body, Shots and Store
 * then look up, and Clear removes it before Surface releases the pin and swims up. Screen writes
 * two screenshots per call, and Diving.TestVertical and TestSprint drive simulated input and are
 * reset once the suite ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Jotunn.Managers;

namespace CysaRa.Content
{
    /// <summary>
    /// All state is static, so the pinned positions and flags carry over from one check to the next
    /// within a run.
    /// </summary>
    internal static class PilotUnderwater
    {
        /// <summary>
        /// Suite key, used both to register the suite and as the suite name passed to every t.Run.
        /// </summary>
        private const string S = "underwater";
        /// <summary>
        /// Height in metres above the sea floor at which the diver is held; Dive, Controls and
        /// Store add it when they set _hold.
        /// </summary>
        private const float Hover = 1.6f;
        /// <summary>
        /// Position that Pin writes into the player's transform each frame; Dive sets it, Store
        /// moves it beside the merchant, Controls refits its height and Fight raises it.
        /// </summary>
        private static Vector3 _hold;
        /// <summary>
        /// While true, a running Pin keeps clamping; setting it false lets Pin end on its next
        /// frame.
        /// </summary>
        private static bool _holding;
        /// <summary>
        /// Position PinFoe forces on the serpent; Fight nudges and lifts it.
        /// </summary>
        private static Vector3 _foeHold;
        /// <summary>
        /// While true, PinFoe keeps holding the serpent; Fight clears it before removing the
        /// serpent.
        /// </summary>
        private static bool _foeHolding;
        /// <summary>
        /// Wanted distance in metres from the diver's centre to the serpent's nearest collider
        /// surface; Fight stops adjusting once within 0.2 m of it.
        /// </summary>
        private const float FoeGap = 1f;

        /// <summary>
        /// Stores the suite by the key S, so it can be looked up by that name.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Turns on the two config switches the content needs, waits a second, then yields each
        /// check through t.Run, so each runs only after the previous one has finished.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            PilotKit.Cfg("0 - Features", "Underwater world", true);
            PilotKit.Cfg("2 - Player", "Underwater diving", true);
            // Gives the config changes a second to apply before the first check.
            yield return new WaitForSeconds(1f);

            // Later checks rely on what earlier ones leave behind: the worn gear, the pinned
            // position and the built scene.
            yield return t.Run(S, "every underwater prefab is registered", c => Registered(c), 30f);
            yield return t.Run(S, "the diver wears the diving set", c => Dress(c), 30f);
            yield return t.Run(S, "dive to the sea floor in deep ocean", c => Dive(c), 180f);
            yield return t.Run(S, "the command builds the merchant scene", c => Build(c), 120f);
            yield return t.Run(S, "the merchant wears his own body", c => Body(c), 60f);
            yield return t.Run(S, "screenshots of the scene", c => Shots(c), 120f);
            yield return t.Run(S, "the merchant opens his store", c => Store(c), 60f);
            yield return t.Run(S, "jump lifts the diver, the dive key sinks him, the helm lights the way", c => Controls(c), 120f);
            yield return t.Run(S, "the trident strikes while swimming and the bow stays dry", c => Fight(c), 120f);
            yield return t.Run(S, "a sunken chest opens and a pearl is picked up while swimming", c => Loot(c), 90f);
            yield return t.Run(S, "the Sea Lung doubles breath and the three meads work", c => Potions(c), 120f);
            // Clear comes before Surface because both Clear and Marked search a radius around the
            // player, who is still beside the scene here.
            yield return t.Run(S, "clear removes the scene", c => Clear(c), 60f);
            yield return t.Run(S, "coming up for air", c => Surface(c), 120f);

            // Leaves no pin or simulated input behind once all checks are done.
            _holding = false;
            Diving.TestVertical = 0;
            Diving.TestSprint = false;
        }

        /// <summary>
        /// Empties the bag of everything but equipped items, drives TestVertical up for 3 s and
        /// then down for 3 s, and records height and lean after each half. It then checks the dive
        /// effects (head under, light, bubbles, muffled sound, trident in hand), takes a screenshot
        /// and pins the diver again just above the floor.
        /// </summary>
        private static IEnumerator Controls(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // The heaviest stack is found for the report only; on a tie the first item found
            // stays, since the comparison is strict.
            ItemDrop.ItemData heaviest = null;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                if (heaviest == null || item.GetWeight() > heaviest.GetWeight()) heaviest = item;
            }
            c.Put("carry_before", PilotKit.F(p.GetInventory().GetTotalWeight()) + " of " + PilotKit.F(p.GetMaxCarryWeight()) + ", heaviest " + (heaviest != null ? heaviest.m_shared.m_name + " x" + heaviest.m_stack : "none"));
            // Coins are recorded first, then the wallet is set to zero before the bag is cleared.
            c.Put("wallet_coins", CoinWallet.Held(p));
            CoinWallet.Set(p, 0);
            // The predicate keeps equipped items, so the diving set and trident stay while
            // everything else is cleared.
            PilotKit.ClearBagBut(item => item.m_equipped);
            // Releases the pin so the simulated input can actually move the player.
            _holding = false;
            yield return new WaitForSeconds(0.5f);

            float start = p.transform.position.y;
            // 1 drives upward as the jump key would, -1 downward as the dive key, and 0 stops
            // both.
            Diving.TestVertical = 1;
            yield return new WaitForSeconds(3f);
            float up = p.transform.position.y;
            float leanUp = Diving.Lean;
            c.Put("stamina_after_jump", PilotKit.F(p.GetStamina()));
            c.Put("encumbered", p.IsEncumbered());
            c.Put("carry", PilotKit.F(p.GetInventory().GetTotalWeight()) + " of " + PilotKit.F(p.GetMaxCarryWeight()));
            // An overloaded pilot would have the dive key refused, so the sinking half depends on
            // the bag being light.
            c.Expect(!p.IsEncumbered(), "the pilot is still overloaded, so the dive key is refused by design");

            // Refills stamina so whatever the climb cost cannot hold back the dive.
            p.AddStamina(p.GetMaxStamina());
            Diving.TestVertical = -1;
            yield return new WaitForSeconds(3f);
            float down = p.transform.position.y;
            float leanDown = Diving.Lean;
            Diving.TestVertical = 0;

            c.Put("y_start", PilotKit.F(start));
            c.Put("y_after_jump", PilotKit.F(up));
            c.Put("y_after_dive", PilotKit.F(down));
            c.Put("lean_rising", PilotKit.F(leanUp));
            c.Put("lean_sinking", PilotKit.F(leanDown));
            c.Put("swimming", p.IsSwimming());
            c.Put("head_under", Diving.HeadUnder);
            c.Put("head_depth", PilotKit.F(Diving.HeadDepth));
            c.Put("depth_blend", PilotKit.F(Diving.Depth01));
            c.Put("breath", PilotKit.F(Diving.Breath));
            c.Put("light_on", Diving.LightOn);
            c.Put("bubbles", Diving.BubblesOn);
            c.Put("cutoff_hz", PilotKit.F(Diving.Cutoff));
            c.Put("weapon_in_hand", p.GetCurrentWeapon() != null ? p.GetCurrentWeapon().m_shared.m_name : "");

            // Example: start at -10 and up at -8 gives a lift of 2 m, which passes; the next check
            // then needs down to be -10 or lower.
            c.Expect(up - start > 1.5f, "jump did not lift the diver, " + PilotKit.F(up - start) + " m");
            c.Expect(up - down >= 2f, "the dive key did not sink the diver 2 m in 3 s, " + PilotKit.F(up - down) + " m");
            c.Expect(Diving.HeadUnder, "the head is not under water");
            // Lean is signed: it must be above 5 while rising and below -5 while sinking.
            c.Expect(leanUp > 5f && leanDown < -5f, "the diver does not lean into the climb and the dive");
            c.Expect(Diving.LightOn, "the diving helm is not lighting the way");
            c.Expect(Diving.BubblesOn, "no bubbles rise from the diver");
            // Under 2000 Hz counts as muffled; Surface later expects at least 21999 once the head
            // is out of the water.
            c.Expect(Diving.Cutoff < 2000f, "sound is not muffled under water, cutoff " + PilotKit.F(Diving.Cutoff));
            c.Expect(Diving.IsTrident(p.GetCurrentWeapon()), "the trident is not in hand under water");

            // Faces a point 10 m ahead at pitch 4 for the lit-water shot.
            Look(p.transform.position + p.transform.forward * 10f, 4f);
            yield return new WaitForSeconds(1.5f);
            yield return Screen("dive_light", c);

            // Keeps the x and z that Store left beside the merchant and resets the height to the
            // ground there plus Hover.
            _hold = new Vector3(_hold.x, ZoneSystem.instance.GetGroundHeight(_hold) + Hover, _hold.z);
            _holding = true;
            // A fresh Pin is needed because the earlier one ended when _holding went false above.
            p.StartCoroutine(Pin());
        }

        /// <summary>
        /// Returns the shortest distance from a point to any enabled, non-trigger collider on the
        /// foe or its children, or float.MaxValue when there is none. Non-convex mesh colliders do
        /// not support Collider.ClosestPoint, so their bounding box is measured instead, which can
        /// read smaller than the true surface gap.
        /// </summary>
        private static float Gap(Character foe, Vector3 from)
        {
            float best = float.MaxValue;
            foreach (Collider col in foe.GetComponentsInChildren<Collider>())
            {
                if (col == null || !col.enabled || col.isTrigger) continue;
                MeshCollider mesh = col as MeshCollider;
                Vector3 onIt = mesh != null && !mesh.convex ? col.bounds.ClosestPoint(from) : col.ClosestPoint(from);
                best = Mathf.Min(best, Vector3.Distance(onIt, from));
            }
            return best;
        }

        /// <summary>
        /// Same search as Gap, but returns the closest point itself; with no qualifying collider it
        /// falls back to the foe's centre point.
        /// </summary>
        private static Vector3 Nearest(Character foe, Vector3 from)
        {
            Vector3 best = foe.GetCenterPoint();
            float bestDist = float.MaxValue;
            foreach (Collider col in foe.GetComponentsInChildren<Collider>())
            {
                if (col == null || !col.enabled || col.isTrigger) continue;
                MeshCollider mesh = col as MeshCollider;
                Vector3 onIt = mesh != null && !mesh.convex ? col.bounds.ClosestPoint(from) : col.ClosestPoint(from);
                float d = Vector3.Distance(onIt, from);
                if (d < bestDist) { bestDist = d; best = onIt; }
            }
            return best;
        }

        /// <summary>
        /// Casts from the diver's centre toward the serpent's nearest point and reports the first
        /// thing hit that is neither diver nor serpent as "name at N m"; an empty string means the
        /// line is clear.
        /// </summary>
        private static string Blocker(Player p, Character foe)
        {
            Vector3 from = p.GetCenterPoint();
            Vector3 to = Nearest(foe, from) - from;
            float dist = to.magnitude;
            // Under 5 cm the two already touch, and this also avoids dividing by a near-zero
            // length below.
            if (dist < 0.05f) return "";

            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            // The ray runs 0.3 m past the measured gap so the serpent's own surface is still hit
            // and the loop can stop on it.
            RaycastHit[] hits = Physics.RaycastAll(from, to / dist, dist + 0.3f, mask, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no fixed order, so they are sorted nearest first to find
            // the first obstacle.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                // Each hit collider is mapped to the object it belongs to, so a hit on a child
                // collider of the diver or the serpent counts as that owner.
                GameObject owner = Projectile.FindHitObject(hit.collider);
                if (owner == null || owner == p.gameObject) continue;
                if (owner != foe.gameObject) return owner.name + " at " + PilotKit.F(hit.distance) + " m";
                // The serpent was reached first, so anything behind it does not block.
                return "";
            }
            return "";
        }

        /// <summary>
        /// Rotation PinFoe forces each frame; Fight sets it so the serpent lies side-on to the
        /// diver.
        /// </summary>
        private static Quaternion _foeTurn = Quaternion.identity;

        /// <summary>
        /// Each frame resets the serpent's position, rotation and velocity until _foeHolding goes
        /// false or the serpent is destroyed, so it stays exactly where Fight puts it.
        /// </summary>
        private static IEnumerator PinFoe(Character foe)
        {
            while (_foeHolding && foe != null)
            {
                foe.transform.position = _foeHold;
                foe.transform.rotation = _foeTurn;
                Rigidbody body = foe.GetComponent<Rigidbody>();
                if (body != null) body.linearVelocity = Vector3.zero;
                yield return null;
            }
        }

        /// <summary>
        /// Spawns a serpent 6 m ahead, pins it side-on, nudges it until its nearest surface is
        /// about FoeGap away, and lifts both if something blocks the line. It then swings the
        /// trident five times, checking for a lunge and for lost health, tests that a bow will not
        /// draw under water, and re-equips the trident.
        /// </summary>
        private static IEnumerator Fight(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            yield return new WaitForSeconds(0.5f);
            Vector3 way = p.transform.forward;
            way.y = 0f;
            way.Normalize();
            // The flattened forward direction keeps the serpent's placement level, 0.3 m above the
            // diver's hold.
            _foeHold = _hold + way * 6f + Vector3.up * 0.3f;

            // The serpent is turned side-on to the diver.
            _foeTurn = Quaternion.LookRotation(Vector3.Cross(Vector3.up, way));
            // One serpent is spawned at the hold point; a failed spawn leaves foe null, which
            // skips the placement and later fails the damage check.
            GameObject target = PilotKit.Spawn("Serpent", _foeHold, 1);
            Character foe = target != null ? target.GetComponent<Character>() : null;
            c.Put("target", foe != null);
            if (foe != null)
            {
                // The rotation is set at once as well, before PinFoe's first frame.
                target.transform.rotation = _foeTurn;
                _foeHolding = true;
                p.StartCoroutine(PinFoe(foe));

                // Move the pinned serpent until its nearest surface is about FoeGap from the diver.
                for (int i = 0; i < 10; i++)
                {
                    // Two frames let the pin apply the new hold before the gap is measured.
                    yield return PilotKit.Frames(2);
                    float here = Gap(foe, p.GetCenterPoint());
                    if (i == 0) c.Put("serpent_gap_first", PilotKit.F(here));
                    // Stops within 0.2 m of FoeGap, or at 50 m or more, which also covers the
                    // MaxValue returned for a serpent without colliders.
                    if (here >= 50f || Mathf.Abs(here - FoeGap) < 0.2f) break;
                    // Under 5 cm means overlap, so the serpent is pushed 2 m away; otherwise it
                    // moves by the error: a 3 m gap moves the hold 2 m closer, a 0.5 m gap moves
                    // it 0.5 m away.
                    if (here < 0.05f) _foeHold += way * 2f;
                    else _foeHold -= way * (here - FoeGap);
                }
                yield return PilotKit.Frames(2);
                c.Put("serpent_gap", PilotKit.F(Gap(foe, p.GetCenterPoint())));

                // Lift both, 1.5 m at a time, while something stands between the diver and the serpent.
                string ground = Blocker(p, foe);
                c.Put("blocker", ground.Length > 0 ? ground : "none");
                float lifted = 0f;
                // Up to three lifts of 1.5 m each, 4.5 m in all, moving both holds together so the
                // measured gap stays the same.
                while (ground.Length > 0 && lifted < 4.5f)
                {
                    lifted += 1.5f;
                    // Pin and PinFoe take up the new holds on their next frame.
                    _hold += Vector3.up * 1.5f;
                    _foeHold += Vector3.up * 1.5f;
                    yield return PilotKit.Frames(3);
                    ground = Blocker(p, foe);
                }
                c.Put("lifted", PilotKit.F(lifted));
                c.Put("blocker_after_lift", ground.Length > 0 ? ground : "none");
                c.Expect(ground.Length == 0, "something stands between the diver and the serpent: " + ground);
            }
            yield return new WaitForSeconds(1f);
            // Reads 0 without a serpent, which makes the damage check fail.
            float before = foe != null ? foe.GetHealth() : 0f;

            Look(_foeHold + Vector3.up * 0.5f, 0f);
            yield return new WaitForSeconds(0.5f);
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            c.Put("weapon", weapon != null ? weapon.m_shared.m_name : "");
            c.Put("swimming", p.IsSwimming());
            c.Put("on_ground", p.IsOnGround());

            // A LastThrust larger than this afterwards counts as a lunge from these swings;
            // LastStrike is compared with the same value.
            float thrustBefore = Diving.LastThrust;
            p.AddStamina(p.GetMaxStamina());
            yield return PilotKit.Frames(2);
            c.Put("stamina", PilotKit.F(p.GetStamina()));
            // The result shows whether a swing may start at all while swimming.
            bool started = p.StartAttack(null, false);
            c.Put("attack_started", started);
            yield return new WaitForSeconds(0.3f);
            bool lunged = Diving.LastThrust > thrustBefore;
            c.Put("lunged", lunged);

            float lowest = before;
            bool died = false;

            // Four more swings 1.2 s apart; each round samples health, re-aims at the hold and
            // refills stamina first.
            for (int i = 0; i < 4; i++)
            {
                yield return new WaitForSeconds(1.2f);
                // lowest keeps the minimum seen, so a later rise cannot hide a hit; a destroyed
                // serpent counts as dead.
                if (foe != null) { lowest = Mathf.Min(lowest, foe.GetHealth()); died |= foe.IsDead(); } else { died = true; }
                PilotKit.Aim(_foeHold - p.transform.position);
                p.AddStamina(p.GetMaxStamina());
                p.StartAttack(null, false);
            }
            c.Put("strikes_landed_by_hand", Diving.LastStrike > thrustBefore);
            yield return new WaitForSeconds(1.2f);
            died |= foe == null || foe.IsDead();
            float after = foe != null ? foe.GetHealth() : 0f;
            if (foe != null) lowest = Mathf.Min(lowest, after);
            c.Put("target_health_lowest", PilotKit.F(lowest));
            c.Put("target_died", died);
            c.Put("target_health_before", PilotKit.F(before));
            c.Put("target_health_after", PilotKit.F(after));
            c.Put("in_attack", p.InAttack());
            yield return Screen("trident", c);

            c.Expect(started, "the trident would not strike while swimming");
            c.Expect(lunged, "the trident did not lunge the diver forward");
            // Passes on a drop in health, or on death once a strike was registered after the first
            // swing, which covers a serpent gone before its health could be sampled low.
            c.Expect(before > 0f && (lowest < before || (died && Diving.LastStrike > thrustBefore)), "the serpent took no damage from the trident swings");

            // The bow must not draw under water.
            ItemDrop.ItemData bow = PilotKit.Give("Bow");
            p.AddStamina(p.GetMaxStamina());
            // The bow must equip, so the refusal under test is the draw, not the equipping.
            bool bowOn = bow != null && p.EquipItem(bow);
            yield return PilotKit.Frames(3);
            c.Put("bow_equipped", bowOn);
            // With the bow not on, no draw is attempted and drew stays false.
            bool drew = bowOn && p.StartAttack(null, false);
            c.Put("bow_drew", drew);
            c.Expect(bowOn, "the bow could not be equipped under water");
            c.Expect(!drew, "the bow drew under water");

            yield return PilotKit.Frames(3);
            // Re-equips the first trident in the inventory, then removes the bow.
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                if (Diving.IsTrident(item)) { p.EquipItem(item); break; }
            }
            if (bow != null) p.GetInventory().RemoveItem(bow);
            yield return PilotKit.Frames(3);
            c.Put("trident_back", Diving.IsTrident(p.GetCurrentWeapon()));
            // Releases PinFoe before the serpent is removed.
            _foeHolding = false;
            if (target != null) PilotKit.Remove(target);
        }

        /// <summary>
        /// Spawns a sunken chest 2.5 m ahead on the floor, opens it with Interact and counts the
        /// inventory window showing as opened. It then spawns a pearl 1 m ahead and picks it up,
        /// checking that the pearl count rises.
        /// </summary>
        private static IEnumerator Loot(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Vector3 way = p.transform.forward;
            way.y = 0f;
            way.Normalize();
            Vector3 at = _hold + way * 2.5f;
            // The chest is set on the ground, not at the diver's pinned height.
            at.y = ZoneSystem.instance.GetGroundHeight(at);

            GameObject chest = PilotKit.Spawn(Underwater.PrefabOf("Chest"), at, 1);
            Container box = chest != null ? chest.GetComponentInChildren<Container>() : null;
            c.Put("chest", box != null);
            yield return new WaitForSeconds(1f);

            Look(at + Vector3.up * 0.5f, -10f);
            yield return new WaitForSeconds(0.5f);
            bool open = false;
            if (box != null)
            {
                box.Interact(p, false, false);
                yield return new WaitForSeconds(1.5f);
                // The inventory window being visible is taken as the chest having opened.
                open = InventoryGui.IsVisible();
            }
            c.Put("chest_open", open);
            yield return Screen("chest", c);
            // Closes the window so it does not stay open over the steps that follow.
            if (open) InventoryGui.instance.Hide();
            yield return PilotKit.Frames(3);

            // A pearl beside the diver is picked up.
            int pearls = PilotKit.CountOf("MP_UW_Pearl");
            GameObject loot = PilotKit.Spawn("MP_UW_Pearl", p.transform.position + way * 1f + Vector3.up * 0.5f, 1);
            yield return new WaitForSeconds(0.5f);
            bool picked = loot != null && p.Pickup(loot, true, true);
            yield return PilotKit.Frames(3);
            int now = PilotKit.CountOf("MP_UW_Pearl");
            c.Put("pearl_dropped", loot != null);
            c.Put("picked", picked);
            c.Put("pearls_before", pearls);
            c.Put("pearls_after", now);

            c.Expect(box != null, "no sunken chest to open");
            c.Expect(open, "the sunken chest did not open while swimming");
            c.Expect(now > pearls, "the pearl was not picked up while swimming");
            if (chest != null) PilotKit.Remove(chest);
        }

        /// <summary>
        /// Gives one of the prefab and consumes it; false when it could not be given or consuming
        /// failed.
        /// </summary>
        private static bool Drink(Player p, string prefab)
        {
            ItemDrop.ItemData item = PilotKit.Give(prefab);
            if (item == null) return false;
            return p.ConsumeItem(p.GetInventory(), item);
        }

        /// <summary>
        /// Lets the status effects adjust a base of 1 by reference and returns the result, so 1.5
        /// means half again as fast.
        /// </summary>
        private static float SwimMods(Player p)
        {
            float speed = 1f;
            p.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            return speed;
        }

        /// <summary>
        /// Checks that the Sea Lung doubles breath and has a forge recipe, and that each of the
        /// three meads ferments six from its base. It then drinks each mead and checks its effect:
        /// Deep stops breath loss, Tide adds at least 0.5 to the swim factor and Sjø-folk turns on
        /// Diving.Sight. Finally it unequips the Lung and expects breath back to 1 or below.
        /// </summary>
        private static IEnumerator Potions(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // The meads are drunk under water, so this switch is turned on first.
            PilotKit.Cfg("2 - Player", "Use items in water", true);
            yield return PilotKit.Frames(2);

            bool lungWorn = UnderwaterPotions.LungWorn(p);
            float breath = UnderwaterPotions.BreathMultiplier(p);
            c.Put("lung_prefab", PilotKit.Prefab("MP_UW_SeaLung") != null);
            c.Put("lung_worn", lungWorn);
            c.Put("lung_breath", PilotKit.F(breath));
            // 1 is the base multiplier, so the doubling check needs at least 1.99.
            float expected = 1f;
            Recipe brewLung = ObjectDB.instance.m_recipes.Find(r => r != null && r.m_item != null && r.m_item.name == "MP_UW_SeaLung");
            c.Put("lung_station", brewLung != null && brewLung.m_craftingStation != null ? brewLung.m_craftingStation.name : "");
            c.Expect(lungWorn, "the Sea Lung is not worn at the belt");
            c.Expect(breath >= expected * 2f - 0.01f, "the Sea Lung did not double breath");
            // The station name only has to contain "forge", in any case.
            c.Expect(brewLung != null && brewLung.m_craftingStation != null && brewLung.m_craftingStation.name.IndexOf("forge", StringComparison.OrdinalIgnoreCase) >= 0, "the Sea Lung has no forge recipe");

            const string fermenterName = "fermenter";
            GameObject machine = PilotKit.Prefab(fermenterName);
            Fermenter ferment = machine != null ? machine.GetComponent<Fermenter>() : null;
            int brews = 0;
            string[][] pairs =
            {
                new[] { "MP_UW_MeadBaseDeep", "MP_UW_MeadDeep" },
                new[] { "MP_UW_MeadBaseTide", "MP_UW_MeadTide" },
                new[] { "MP_UW_MeadBaseSjofolk", "MP_UW_MeadSjofolk" },
            };
            foreach (string[] pair in pairs)
            {
                // A mead counts only if the fermenter has a conversion from exactly its base to
                // itself that yields 6.
                if (ferment != null && ferment.m_conversion.Exists(x => x != null && x.m_from != null && x.m_to != null && x.m_from.name == pair[0] && x.m_to.name == pair[1] && x.m_producedItems == 6)) brews++;
            }
            c.Put("brews", brews);
            c.Expect(brews == 3, "only " + brews + " of 3 meads ferment from their base");

            float swimBefore = SwimMods(p);
            float fogBefore = RenderSettings.fogDensity;

            bool deep = Drink(p, "MP_UW_MeadDeep");
            yield return PilotKit.Frames(2);
            // Breath is sampled two frames after drinking and may then drop by no more than 0.001
            // over 3 s.
            float breathAtStart = Diving.Breath;
            yield return new WaitForSeconds(3f);
            c.Put("deep_drunk", deep);
            c.Put("deep_active", UnderwaterPotions.DeepActive(p));
            c.Put("head_under", Diving.HeadUnder);
            c.Put("breath_at_start", PilotKit.F(breathAtStart));
            c.Put("breath_after_3s", PilotKit.F(Diving.Breath));
            c.Expect(deep && UnderwaterPotions.DeepActive(p), "Mead of the Deep did not take");
            c.Expect(Diving.HeadUnder && Diving.Breath >= breathAtStart - 0.001f, "breath still drained under Mead of the Deep");

            bool tide = Drink(p, "MP_UW_MeadTide");
            yield return PilotKit.Frames(2);
            float swimAfter = SwimMods(p);
            c.Put("tide_drunk", tide);
            c.Put("tide_active", UnderwaterPotions.TideActive(p));
            c.Put("swim_mods_before", PilotKit.F(swimBefore));
            c.Put("swim_mods_after", PilotKit.F(swimAfter));
            // Example: a factor of 1.0 before needs 1.49 or more after.
            c.Expect(tide && swimAfter >= swimBefore + 0.5f - 0.01f, "Mead of the Tide did not speed up swimming");

            bool sight = Drink(p, "MP_UW_MeadSjofolk");
            yield return new WaitForSeconds(1f);
            c.Put("sjofolk_drunk", sight);
            c.Put("sight", Diving.Sight);
            c.Put("fog_before", PilotKit.F(fogBefore));
            c.Put("fog_after", PilotKit.F(RenderSettings.fogDensity));
            c.Expect(sight && Diving.Sight, "Mead of the Sjø-folk did not take");
            c.Put("effects", p.GetSEMan().GetStatusEffects().Count);
            Look(p.transform.position + p.transform.forward * 10f, 2f);
            yield return new WaitForSeconds(1f);
            yield return Screen("meads", c);

            // Found by drop prefab name so the worn Lung itself is unequipped.
            ItemDrop.ItemData lung = p.GetInventory().GetAllItems().Find(i => i != null && i.m_dropPrefab != null && i.m_dropPrefab.name == "MP_UW_SeaLung");
            if (lung != null) p.UnequipItem(lung);
            yield return PilotKit.Frames(2);
            c.Put("lung_off_breath", PilotKit.F(UnderwaterPotions.BreathMultiplier(p)));
            // With the Lung off, breath must fall back to 1 or below.
            c.Expect(UnderwaterPotions.BreathMultiplier(p) <= 1f, "breath stayed doubled with the Sea Lung off");
        }

        /// <summary>
        /// Releases the pin, drives upward until the head is out or 60 s pass, stops the input and
        /// waits 4 s. It then checks breath, sound and light have recovered and takes a screenshot.
        /// </summary>
        private static IEnumerator Surface(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            _holding = false;
            float water = ZoneSystem.instance.m_waterLevel;
            float from = p.transform.position.y;
            Diving.TestVertical = 1;
            float waited = 0f;
            // Polled every 0.5 s, so the recorded seconds are a multiple of 0.5.
            while (waited < 60f && Diving.HeadUnder)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            Diving.TestVertical = 0;
            yield return new WaitForSeconds(4f);

            c.Put("rose_from", PilotKit.F(from));
            c.Put("now_at", PilotKit.F(p.transform.position.y));
            c.Put("water", PilotKit.F(water));
            c.Put("seconds", PilotKit.F(waited));
            c.Put("head_under", Diving.HeadUnder);
            c.Put("breath", PilotKit.F(Diving.Breath));
            c.Put("cutoff_hz", PilotKit.F(Diving.Cutoff));
            c.Put("light_on", Diving.LightOn);
            c.Put("lean", PilotKit.F(Diving.Lean));
            c.Expect(!Diving.HeadUnder, "the diver never reached the surface");
            c.Expect(Diving.Breath > 0.9f, "breath did not come back at the surface");
            c.Expect(Diving.Cutoff >= 21999f, "sound stayed muffled at the surface");
            c.Expect(!Diving.LightOn, "the dive light stayed on at the surface");

            yield return Screen("surface", c);
        }

        /// <summary>
        /// Builds the wanted list from every short name Underwater.Shorts gives, mapped through
        /// PrefabOf, plus the merchant, and lists each one with no prefab.
        /// </summary>
        private static IEnumerator Registered(TestPilot.Check c)
        {
            yield return null;
            List<string> missing = new List<string>();
            List<string> wanted = new List<string>();
            foreach (string s in Underwater.Shorts()) wanted.Add(Underwater.PrefabOf(s));
            wanted.Add("MP_UW_Merchant");
            foreach (string name in wanted)
            {
                if (PilotKit.Prefab(name) == null) missing.Add(name);
            }
            c.Put("bundle", Underwater.HaveModels);
            c.Put("registered", Underwater.Registered.Count);
            c.Put("missing", string.Join(",", missing.ToArray()));
            c.Expect(Underwater.HaveModels, "the mp_underwater bundle is not in this build");
            c.Expect(missing.Count == 0, "not registered: " + string.Join(", ", missing.ToArray()));
        }

        /// <summary>
        /// Searches rings every 96 m out to 4000 m for an ocean-biome point at least 22 m deep
        /// whose eight neighbours 36 m away are all at least 14 m deep, returning the first one
        /// found.
        /// </summary>
        private static bool FindDeep(Vector3 from, out Vector3 spot)
        {
            WorldGenerator gen = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            for (float radius = 0f; radius <= 4000f; radius += 96f)
            {
                // One sample per 48 m of radius: radius 0 gives 1 (the start itself), 96 gives 2,
                // 960 gives 20, so samples on a ring lie about 2π·48 ≈ 300 m apart.
                int steps = Mathf.Max(1, Mathf.RoundToInt(radius / 48f));
                for (int step = 0; step < steps; step++)
                {
                    float ang = step * Mathf.PI * 2f / steps;
                    Vector3 at = from + new Vector3(Mathf.Cos(ang) * radius, 0f, Mathf.Sin(ang) * radius);
                    if (gen.GetBiome(at) != Heightmap.Biome.Ocean) continue;
                    // Depth is water level minus the world generator's height, so the spot is
                    // judged without loading its zone.
                    if (water - gen.GetHeight(at.x, at.z) < 22f) continue;

                    // The water must stay deep all around the spot.
                    bool open = true;
                    // The loop stops at the first neighbour shallower than 14 m.
                    for (int i = 0; i < 8 && open; i++)
                    {
                        float a = i * Mathf.PI / 4f;
                        Vector3 point = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 36f;
                        open = water - gen.GetHeight(point.x, point.z) >= 14f;
                    }
                    if (!open) continue;

                    spot = at;
                    return true;
                }
            }
            // On failure spot is zero and Dive fails the check.
            spot = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Puts the player on land if swimming, strips all gear and the bag, then gives and equips
        /// the helmet, chest, legs and trident one by one and then the Sea Lung. At least three of
        /// the four must go on, and the Lung must go on too.
        /// </summary>
        private static IEnumerator Dress(TestPilot.Check c)
        {
            Player p = PilotKit.Me;

            // A swimming player is taken back to the start temple before the set goes on.
            if (p.IsSwimming())
            {
                Vector3 land;
                // Without a StartTemple icon the player stays in the water and on_land records
                // false.
                if (ZoneSystem.instance.GetLocationIcon("StartTemple", out land))
                {
                    land.y = ZoneSystem.instance.GetGroundHeight(land) + 0.5f;
                    p.TeleportTo(land, Quaternion.identity, true);
                    // Polls every 0.5 s for up to 60 s until the teleport ends and the zone is
                    // loaded, then waits 2 s more.
                    for (float waited = 0f; waited < 60f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(p.transform.position)); waited += 0.5f)
                    {
                        yield return new WaitForSeconds(0.5f);
                    }
                    yield return new WaitForSeconds(2f);
                }
            }
            c.Put("on_land", !p.IsSwimming());

            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return PilotKit.Frames(2);

            int worn = 0;
            foreach (string prefab in new[] { "MP_UW_DivingHelmet", "MP_UW_DivingChest", "MP_UW_DivingLegs", "MP_UW_Trident" })
            {
                ItemDrop.ItemData item = PilotKit.Give(prefab);
                c.Put(prefab, item != null);
                // worn counts only items both given and equipped.
                if (item != null && p.EquipItem(item)) worn++;
                yield return PilotKit.Frames(2);
            }
            c.Put("diving_set_worn", worn);

            ItemDrop.ItemData lung = PilotKit.Give("MP_UW_SeaLung");
            bool lungOn = lung != null && p.EquipItem(lung);
            yield return PilotKit.Frames(2);
            c.Put("sea_lung_worn", lungOn);
            c.Expect(worn >= 3, "only " + worn + " of the diving set went on");
            c.Expect(lungOn, "the Sea Lung would not go on at the belt");
        }

        /// <summary>
        /// Finds deep ocean, teleports to Hover above the generator's height there, waits for
        /// loading, then pins the player at Hover above the loaded ground. It checks the depth is
        /// at least 10 m and that UnderwaterScene counts the player as wet and the spot as deep.
        /// </summary>
        private static IEnumerator Dive(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Vector3 spot;
            if (!FindDeep(p.transform.position, out spot))
            {
                c.Fail("no deep ocean within 4 km of the start");
                yield break;
            }
            float water = ZoneSystem.instance.m_waterLevel;

            // Teleport, then wait until the teleport is over and the destination zone is loaded.
            spot.y = WorldGenerator.instance.GetHeight(spot.x, spot.z) + Hover;
            p.TeleportTo(spot, Quaternion.identity, true);
            for (float waited = 0f; waited < 90f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(p.transform.position)); waited += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(3f);

            // The floor is read again from the loaded zone, which can differ from the generator
            // height used for the teleport.
            float floor = ZoneSystem.instance.GetGroundHeight(spot);
            _hold = new Vector3(spot.x, floor + Hover, spot.z);
            _holding = true;
            p.StartCoroutine(Pin());
            yield return new WaitForSeconds(3f);

            c.Put("spot", _hold.ToString());
            // The invariant culture keeps a dot as the decimal mark in the report.
            c.Put("depth", (water - floor).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            c.Put("camera_under", Diving.CameraUnder);
            c.Put("swimming", p.IsSwimming());
            c.Expect(water - floor >= 10f, "the sea floor here is only " + (water - floor).ToString() + " m down");
            c.Expect(UnderwaterScene.Wet(p), "the player is not in the water");
            c.Expect(UnderwaterScene.Deep(p.transform.position), "the spot does not count as deep ocean");
        }

        /// <summary>
        /// Every frame puts the player at _hold and zeroes velocity while _holding is true and a
        /// player exists, so nothing moves the diver away; it ends when either stops holding.
        /// </summary>
        private static IEnumerator Pin()
        {
            while (_holding && PilotKit.Me != null)
            {
                Player p = PilotKit.Me;
                p.transform.position = _hold;
                Rigidbody body = p.GetComponent<Rigidbody>();
                if (body != null) body.linearVelocity = Vector3.zero;
                yield return null;
            }
        }

        /// <summary>
        /// Faces world +Z, checks that UnderwaterScene.Refusal gives null, builds the layout and
        /// waits 5 s. It then checks that every layout piece had a prefab, that all were placed and
        /// that every placed piece within 80 m carries the scene mark.
        /// </summary>
        private static IEnumerator Build(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.Aim(Vector3.forward);
            yield return new WaitForSeconds(0.5f);

            string refusal = UnderwaterScene.Refusal(p);
            c.Put("refusal", refusal ?? "");
            // Expect's result ends the check early on a refusal, since there would be nothing
            // built to count.
            if (!c.Expect(refusal == null, "the command refused: " + refusal)) yield break;

            int missing;
            int placed = UnderwaterScene.Build(p, out missing);
            c.Put("placed", placed);
            c.Put("missing", missing);
            yield return new WaitForSeconds(5f);

            int marked = UnderwaterScene.Marked(p.transform.position, 80f).Count;
            c.Put("marked", marked);
            c.Expect(missing == 0, missing + " pieces of the layout have no prefab");
            c.Expect(placed == UnderwaterScene.Layout.Length, "placed " + placed + " of " + UnderwaterScene.Layout.Length);
            c.Expect(marked == placed, "only " + marked + " of " + placed + " carry the scene mark");
        }

        /// <summary>
        /// Returns the UnderwaterMerchantLook nearest the player, or null when there is none.
        /// </summary>
        private static UnderwaterMerchantLook Merchant()
        {
            UnderwaterMerchantLook best = null;
            float bestDist = float.MaxValue;
            foreach (UnderwaterMerchantLook look in UnityEngine.Object.FindObjectsByType<UnderwaterMerchantLook>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(look.transform.position, PilotKit.Me.transform.position);
                if (d < bestDist) { bestDist = d; best = look; }
            }
            return best;
        }

        /// <summary>
        /// Checks the nearest merchant's body is bound to a skeleton: at least one part and 20
        /// matched bones, with Why recorded as the reason otherwise.
        /// </summary>
        private static IEnumerator Body(TestPilot.Check c)
        {
            yield return new WaitForSeconds(1f);
            UnderwaterMerchantLook look = Merchant();
            if (!c.Expect(look != null, "no merchant near the player")) yield break;
            c.Put("bound_bones", look.BoundBones);
            c.Put("bound_parts", look.BoundParts);
            c.Put("why", look.Why);
            c.Put("merchant_at", look.transform.position.ToString());
            c.Put("merchant_scale", look.transform.localScale.x);
            c.Expect(look.BoundParts > 0, "the merchant has no body on Haldor's bones: " + look.Why);
            c.Expect(look.BoundBones >= 20, "only " + look.BoundBones + " bones matched Haldor's");
        }

        /// <summary>
        /// Builds shots/underwater-&lt;tag&gt; two levels above the output folder; CreateDirectory
        /// does nothing if it already exists.
        /// </summary>
        private static string ShotDir()
        {
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", "underwater-" + TestPilot.Instance.Tag));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Waits for the end of the frame, has ScreenCapture write name.png, waits 1.5 s and
        /// records the path or "(not written)". It then renders the main camera into a 1600×900
        /// texture with motion blur off and writes name_cam.png beside it.
        /// </summary>
        private static IEnumerator Screen(string name, TestPilot.Check c)
        {
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(ShotDir(), name + ".png");
            // Looked up by name, so with the module missing shot is null and the ?. calls skip the
            // capture.
            Type shot = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            shot?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { path });
            // Real time, so the wait for the file still passes if game time is slowed or paused.
            yield return new WaitForSecondsRealtime(1.5f);
            bool ok = File.Exists(path);
            c.Put("shot_" + name, ok ? path : "(not written)");

            // The same frame, read straight off the camera at a fixed size and with
            // the motion blur off.
            Camera cam = Utils.GetMainCamera();
            if (cam != null)
            {
                string grab = Path.Combine(ShotDir(), name + "_cam.png");
                RenderTexture rt = RenderTexture.GetTemporary(1600, 900, 24, RenderTextureFormat.ARGB32);
                RenderTexture before = RenderTexture.active;
                RenderTexture previous = cam.targetTexture;
                // Harmony's Traverse reaches the motion blur flag through the fields it names; its
                // old value is put back in finally.
                Traverse blur = Traverse.Create(CameraEffects.instance).Field("m_postProcessing").Field("profile").Field("motionBlur").Property("enabled");
                object held = blur.GetValue();
                try
                {
                    blur.SetValue(false);
                    cam.targetTexture = rt;
                    cam.Render();
                    cam.Render();
                    cam.Render();
                    // ReadPixels reads from the active render texture, so rt is made active first.
                    RenderTexture.active = rt;
                    Texture2D grabbed = new Texture2D(1600, 900, TextureFormat.RGB24, false);
                    grabbed.ReadPixels(new Rect(0f, 0f, 1600f, 900f), 0, 0);
                    grabbed.Apply();
                    File.WriteAllBytes(grab, grabbed.EncodeToPNG());
                    UnityEngine.Object.Destroy(grabbed);
                }
                finally
                {
                    // held is null when the field path gave no value, and then nothing is
                    // restored.
                    if (held != null) blur.SetValue(held);
                    cam.targetTexture = previous;
                    RenderTexture.active = before;
                    // The camera and active texture are restored before rt is released, so neither
                    // is left pointing at it.
                    RenderTexture.ReleaseTemporary(rt);
                }
            }
        }

        /// <summary>
        /// Turns the player toward a point and sets the look pitch directly through Traverse.
        /// </summary>
        private static void Look(Vector3 at, float pitch)
        {
            Player p = PilotKit.Me;
            PilotKit.Aim(at - p.transform.position);
            Traverse.Create(p).Field("m_lookPitch").SetValue(pitch);
        }

        /// <summary>
        /// Fixes the time of day at 0.5 so lighting is the same each run, then takes five
        /// screenshots: the merchant with the player's body hidden, then four views at fixed
        /// offsets from _hold. The debug time is switched off in finally even if a step stops
        /// early.
        /// </summary>
        private static IEnumerator Shots(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            UnderwaterMerchantLook look = Merchant();
            if (!c.Expect(look != null, "no merchant to look at")) yield break;

            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            try
            {
                Look(look.transform.position + Vector3.up * 1.4f, 2f);

                // The player's own body is hidden for the merchant shot.
                GameObject visual = Traverse.Create(p).Field("m_visual").GetValue<GameObject>();
                if (visual != null) visual.SetActive(false);
                yield return new WaitForSeconds(2.5f);
                GameObject hover = p.GetHoverObject();
                c.Put("hover", hover != null ? hover.name : "");
                c.Put("hover_is_merchant", hover != null && hover.GetComponentInParent<UnderwaterMerchantLook>() != null);
                c.Put("light_blend", UnderwaterLight.Blend);
                yield return Screen("merchant", c);
                if (visual != null) visual.SetActive(true);

                Look(_hold + Vector3.forward * 14f + Vector3.left * 0.8f, 5f);
                yield return new WaitForSeconds(2.5f);
                yield return Screen("mock_view", c);

                Look(_hold + Vector3.forward * 20f, -6f);
                yield return new WaitForSeconds(2f);
                yield return Screen("wide", c);

                Look(_hold + new Vector3(-7f, 0f, 10f), 2f);
                yield return new WaitForSeconds(2f);
                yield return Screen("wreck", c);

                Look(_hold + new Vector3(4f, 0f, 7f), 2f);
                yield return new WaitForSeconds(2f);
                yield return Screen("stall", c);
            }
            finally
            {
                EnvMan.instance.m_debugTimeOfDay = false;
            }
            string shot;
            // "(not written)" does not end in .png, so a missing merchant shot fails here.
            c.Expect(c.Data.TryGetValue("shot_merchant", out shot) && shot.EndsWith(".png", StringComparison.Ordinal), "the merchant shot was not written");
        }

        /// <summary>
        /// Moves the hold 2.2 m from the merchant on the player's side, at his height plus Hover,
        /// faces him, interacts, and checks the store window opened and he has items to sell.
        /// </summary>
        private static IEnumerator Store(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            UnderwaterMerchantLook merchant = Merchant();
            Trader trader = merchant != null ? merchant.GetComponent<Trader>() : null;
            if (!c.Expect(trader != null, "no merchant to trade with")) yield break;
            c.Put("hover_text", PilotKit.Plain(trader.GetHoverText()));
            c.Put("items", trader.GetAvailableItems().Count);

            Vector3 there = p.transform.position - merchant.transform.position;
            // Flattened so beside lies level with the merchant; a player straight above him gives
            // a zero vector, and beside is then his own position.
            there.y = 0f;
            Vector3 beside = merchant.transform.position + there.normalized * 2.2f;
            beside.y = merchant.transform.position.y + Hover;
            _hold = beside;
            yield return new WaitForSeconds(1f);

            Look(merchant.transform.position + Vector3.up * 1.2f, 0f);
            trader.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);
            // The store window being visible is taken as the store having opened.
            bool open = StoreGui.IsVisible();
            c.Put("store_open", open);
            yield return Screen("store", c);
            if (open) StoreGui.instance.Hide();
            c.Expect(open, "the store did not open");
            c.Expect(trader.GetAvailableItems().Count > 0, "the merchant has nothing to sell");
        }

        /// <summary>
        /// Clears scene pieces within 80 m, waits 3 s, and expects some removed and none still
        /// marked in the same radius.
        /// </summary>
        private static IEnumerator Clear(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            const float radius = 80f;
            int gone = UnderwaterScene.Clear(p.transform.position, radius);
            yield return new WaitForSeconds(3f);
            int left = UnderwaterScene.Marked(p.transform.position, radius).Count;
            c.Put("cleared", gone);
            c.Put("left", left);
            c.Expect(gone > 0, "nothing was cleared");
            c.Expect(left == 0, left + " scene pieces are still there");
        }
    }
}
