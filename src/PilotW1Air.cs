using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The w1air suite.
    ///
    /// A cart on flat open meadow takes a Loftbelgr in its socket and a device battery. With both
    /// it lifts at 3 m a second, stops near 12 m over the ground and burns half a unit a second;
    /// let go, it sinks slowly with no burn and does not break. An empty battery stops the lift,
    /// turning lift bladders off keeps it dark, and wrecking the cart drops the bladder.
    /// An Eldkoll throw takes 10 units from a battery in the bag and is refused without one or
    /// with fuse bombs off. Once landed, the fuse waits before it breaks a tree and a rock, and
    /// the player, a tame wolf and a wooden floor keep every hit point.
    /// Every test spawns or throws for real and cleans up after itself.
    /// </summary>
    internal static class PilotW1Air
    {
        private const string Suite = "w1air";
        private static Vagon _cart;

        internal static void Register()
        {
            // The runner looks suites up by this key, so registering twice replaces the earlier
            // entry rather than adding a second.
            TestPilot.Suites[Suite] = All;
        }

        /// <summary>
        /// The tests share one cart in _cart and run in this order: each assumes the state the one
        /// before left, so Fit must come before any lift test, and Wreck sets _cart to null, so
        /// nothing that needs the cart may follow it.
        /// </summary>
        private static IEnumerator All(TestPilot t)
        {
            // All four feature switches are forced on first, so that a test turning one off only
            // proves that one switch.
            PilotDev5.Day();
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("0 - Features", "Rune lift bladders", true);
            PilotKit.Cfg("0 - Features", "Rune fuse bombs", true);

            yield return t.Run(Suite, "open ground and a cart", Setup, 150f);
            yield return t.Run(Suite, "a lift bladder fits on a cart", Fit, 30f);
            yield return t.Run(Suite, "no battery means no lift", NoPower, 30f);
            yield return t.Run(Suite, "a seated battery lifts 3 m a second and burns half a unit a second", Rise, 30f);
            yield return t.Run(Suite, "the lift stops near 12 m over the ground", Ceiling, 30f);
            yield return t.Run(Suite, "letting go sinks it slowly with no burn", Sink, 40f);
            yield return t.Run(Suite, "an empty battery stops the lift", Empty, 40f);
            yield return t.Run(Suite, "with lift bladders off it stays dark", Off, 30f);
            yield return t.Run(Suite, "a wrecked cart drops the bladder", Wreck, 30f);
            yield return t.Run(Suite, "no battery means no throw", NoThrow, 30f);
            yield return t.Run(Suite, "a throw takes 10 units from the battery in the bag", Throw, 30f);
            yield return t.Run(Suite, "the fuse waits 3 s then breaks wood and rock and spares the rest", Blast, 60f);
            yield return t.Run(Suite, "with fuse bombs off a throw is refused", BombOff, 30f);

            // A cart that was never wrecked, for example when Wreck bailed out early, is destroyed
            // here so the world does not keep it.
            if (_cart != null)
                ZNetScene.instance.Destroy(_cart.gameObject);
            _cart = null;
        }

        private static ItemDrop.ItemData Battery(float units)
        {
            // A fresh battery item is given for each call, and its units are set only when the
            // give succeeded, so a null from the give is passed straight back to the caller.
            var item = PilotKit.Give("MP_DeviceBattery", 1, 1);
            if (item != null) DeviceBattery.SetUnits(item, units);
            return item;
        }

        private static ItemDrop.ItemData Find(string prefab)
        {
            // Only the first stack whose drop prefab name matches is returned, and null is
            // returned when nothing matches.
            foreach (var it in PilotKit.Me.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) return it;
            return null;
        }

        private static RuneLoft Loft()
        {
            return _cart != null ? _cart.GetComponent<RuneLoft>() : null;
        }

        /// <summary>Metres over the ground straight down from the cart's centre of mass, with the
        /// water level as the floor.</summary>
        private static float OverGround()
        {
            var at = _cart.GetComponent<Rigidbody>().worldCenterOfMass;
            // The floor here is taken from the ground height and the water level, so a cart over
            // water is measured against the water surface, not the sea bed.
            return at.y - RuneAirMath.Floor(ZoneSystem.instance.GetGroundHeight(at),
                                            ZoneSystem.instance.m_waterLevel);
        }

        /// <summary>
        /// The lift is asked for once with true and then with false every quarter second, so it is
        /// held for the whole time rather than fired once; the real loop time decides how long it
        /// lasts, not a fixed frame count.
        /// </summary>
        private static IEnumerator Hold(RuneLoft loft, float seconds)
        {
            loft.AskLift(true);
            float again = Time.time + 0.25f;
            for (float e = 0f; e < seconds; e += Time.deltaTime)
            {
                if (Time.time >= again)
                {
                    again = Time.time + 0.25f;
                    loft.AskLift(false);
                }
                yield return null;
            }
        }

        private static IEnumerator Setup(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var me = p.transform.position;

            // Somewhere flat in the meadows, a little above the water level, found before
            // anything is dropped in the middle of it.
            var spot = me;
            bool clear = false;
            // The search rings out from 40 m to 560 m in 40 m steps, at 12 bearings 30 degrees
            // apart, and stops at the first hit. That is at most 14 rings times 12, or 168 probes.
            for (float dist = 40f; dist < 600f && !clear; dist += 40f)
                for (int k = 0; k < 12 && !clear; k++)
                {
                    float bear = k * 30f * Mathf.Deg2Rad;
                    var probe = me + new Vector3(Mathf.Cos(bear) * dist, 0f, Mathf.Sin(bear) * dist);
                    float h = WorldGenerator.instance.GetHeight(probe.x, probe.z);
                    // A probe counts as flat when three neighbours 5 m away differ by less than 1
                    // m. It must also be 1.5 to 4 m above the water and lie in the Meadows.
                    if (Mathf.Abs(WorldGenerator.instance.GetHeight(probe.x + 5f, probe.z) - h) < 1f
                        && Mathf.Abs(WorldGenerator.instance.GetHeight(probe.x, probe.z + 5f) - h) < 1f
                        && Mathf.Abs(WorldGenerator.instance.GetHeight(probe.x - 5f, probe.z - 5f) - h) < 1f
                        && h > ZoneSystem.instance.m_waterLevel + 1.5f
                        && h < ZoneSystem.instance.m_waterLevel + 4f
                        && WorldGenerator.instance.GetBiome(probe.x, probe.z, 0.02f, false) == Heightmap.Biome.Meadows)
                    {
                        // The player lands 1 m over the found height. If no spot is found, the
                        // player is teleported to where they already stand, and found_meadow logs
                        // false.
                        spot = new Vector3(probe.x, h + 1f, probe.z);
                        clear = true;
                    }
                }
            c.Put("found_meadow", clear);
            p.TeleportTo(spot, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            // The wait ends after at most 60 s even if the zone never loads; the 3 s after it lets
            // the objects in the zone spawn.
            for (float e = 0f; e < 60f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(spot));
                 e += 0.5f) yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(3f);
            PilotKit.ClearBag();
            PilotKit.Heal(p);

            var cart = ZNetScene.instance.GetPrefab("Cart");
            if (!c.Expect(cart != null, "no cart prefab")) yield break;

            // Up to nine spots round the player: each is cleared of resources and the first one
            // whose column is empty sky gets the cart.
            var ahead = p.transform.forward; ahead.y = 0f; ahead.Normalize();
            var aside = Vector3.Cross(Vector3.up, ahead);
            // The offsets are relative to a point 5 m in front of the player, with rings at 12 m
            // and 24 m and one diagonal that is about 24 m out.
            var spots = new[]
            {
                Vector3.zero, aside * 12f, -aside * 12f, ahead * 12f, -ahead * 12f,
                aside * 24f, -aside * 24f, ahead * 24f, (ahead + aside) * 17f,
            };
            var put = p.transform.position + ahead * 5f;
            int felled = 0;
            int tried = 0;
            foreach (var s in spots)
            {
                tried++;
                put = p.transform.position + ahead * 5f + s;
                // The 0.6 m lift keeps the cart from being spawned into the ground.
                put.y = ZoneSystem.instance.GetGroundHeight(put) + 0.6f;
                PilotDev5.ClearAround(put, 30f, p);
                // Each spot gets up to three clear and recheck rounds, with a second between them,
                // because removed objects can take a moment to go.
                for (int round = 0; round < 3; round++)
                {
                    felled += ClearColumn(put);
                    yield return new WaitForSeconds(1f);
                    if (ColumnClear(put)) break;
                }
                if (ColumnClear(put)) break;
                // Only the spots that failed are logged. If every spot fails, the last one is used
                // anyway, and clear_above then shows false.
                c.Put("blocked_" + tried, Blocker(put));
            }
            yield return new WaitForSeconds(1f);
            c.Put("felled", felled);
            c.Put("spots_tried", tried);
            c.Put("clear_above", ColumnClear(put));

            // The cart faces the same way as the player, so the sideways offsets used by the later
            // tests line up with it.
            _cart = Object.Instantiate(cart, put, Quaternion.LookRotation(ahead)).GetComponent<Vagon>();
            yield return new WaitForSeconds(4f);
            c.Put("loft", Loft() != null);
            c.Put("cart_tilt", PilotKit.F(Tilt()));
            c.Expect(Loft() != null, "the cart has no lift bladder socket");
            // Once the cart exists, its own colliders sit inside the column, so this check skips
            // them.
            bool cleared = ColumnClearOf(put, _cart.transform);
            if (!cleared) c.Put("blocked_after_cart", Blocker(put));
            c.Expect(cleared, "the sky over the cart is not clear");
        }

        /// <summary>The column is clear when nothing but the given object's own colliders sits
        /// in it.</summary>
        private static bool ColumnClearOf(Vector3 at, Transform own)
        {
            // The capsule runs from 2.5 m to 16 m up with a 3 m radius, so it spans the 12 m lift
            // height plus some margin.
            var hits = Physics.OverlapCapsule(at + Vector3.up * 2.5f, at + Vector3.up * 16f, 3f, ColumnMask());
            foreach (var h in hits)
                if (h != null && (own == null || !h.transform.IsChildOf(own))) return false;
            return true;
        }

        /// <summary>The layers the column checks look at: the world, pieces and vehicles.</summary>
        private static int ColumnMask()
        {
            return LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                                     "piece_nonsolid", "vehicle");
        }

        private static bool ColumnClear(Vector3 at)
        {
            return !Physics.CheckCapsule(at + Vector3.up * 2.5f, at + Vector3.up * 16f, 3f, ColumnMask());
        }

        /// <summary>What is still standing in the column, up to four names, for the log.</summary>
        private static string Blocker(Vector3 at)
        {
            var names = new List<string>();
            var hits = Physics.OverlapCapsule(at + Vector3.up * 2.5f, at + Vector3.up * 16f, 3f, ColumnMask());
            foreach (var h in hits)
                if (h != null && names.Count < 4)
                {
                    var go = Projectile.FindHitObject(h);
                    names.Add((go != null ? go.name : h.name) + " at " + PilotKit.F(h.bounds.center.y - at.y) + " m up");
                }
            return names.Count > 0 ? string.Join("; ", names.ToArray()) : "nothing";
        }

        /// <summary>Removes the trees, logs, destructibles and pickables standing in a column.
        /// Players and characters are never touched.</summary>
        private static int ClearColumn(Vector3 at)
        {
            int n = 0;
            // The capsule used for clearing is wider (6 m) and starts lower (0.5 m) than the one
            // used for checking, so things at the edge are removed before the narrower check runs.
            var hits = Physics.OverlapCapsule(at + Vector3.up * 0.5f, at + Vector3.up * 16f, 6f, ColumnMask());
            foreach (var h in hits)
            {
                if (h == null) continue;
                var go = Projectile.FindHitObject(h);
                // Characters are skipped before the resource test, so a creature is never removed
                // even if it carries a resource component.
                if (go == null || go.GetComponentInParent<Player>() != null ||
                    go.GetComponentInParent<Character>() != null) continue;
                bool resource = go.GetComponentInParent<TreeBase>() != null ||
                                go.GetComponentInParent<TreeLog>() != null ||
                                go.GetComponentInParent<Destructible>() != null ||
                                go.GetComponentInParent<Pickable>() != null;
                if (!resource) continue;
                var nview = go.GetComponentInParent<ZNetView>();
                // An object is removed only when it has a valid network view; without one there is
                // no network object to delete.
                if (nview == null || !nview.IsValid()) continue;
                PilotKit.Remove(nview.gameObject);
                n++;
            }
            return n;
        }

        /// <summary>Degrees off straight up.</summary>
        private static float Tilt()
        {
            var loft = Loft();
            return loft != null
                ? Mathf.Acos(Mathf.Clamp(loft.DotUp, -1f, 1f)) * Mathf.Rad2Deg
                : -1f;
        }

        private static void State(TestPilot.Check c, RuneLoft loft)
        {
            c.Put("why", loft.Why);
            c.Put("tilt", PilotKit.F(Tilt()));
            c.Put("righting", loft.Righting);
            c.Put("owner", loft.View != null && loft.View.IsValid() && loft.View.IsOwner());
            c.Put("over_ground_now", PilotKit.F(OverGround()));
        }

        private static IEnumerator Fit(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var loft = Loft();
            if (!c.Expect(loft != null, "no socket on the cart")) yield break;

            // The bladder goes in by using it on the cart; a second one must be refused.
            var belgr = PilotKit.Give("MP_Rune_Loftbelgr", 1, 1);
            c.Put("item_made", belgr != null);
            bool used = belgr != null && _cart.UseItem(p, belgr);
            yield return new WaitForSeconds(1.5f);
            c.Put("used", used);
            c.Put("fitted", loft.Fitted);
            // Slot 6 is where the bladder is expected to sit; slot 0, the stern, is checked below
            // to make sure it stays empty.
            c.Put("slot", RuneDeckMath.KindAt(loft.Kinds, 6));
            c.Put("in_bag", PilotKit.CountOf("MP_Rune_Loftbelgr"));
            c.Put("look", loft.HasLook);
            c.Put("hover", PilotKit.Plain(_cart.GetHoverText()));
            c.Expect(used && loft.Fitted, "the Loftbelgr did not fit");
            c.Expect(RuneDeckMath.KindAt(loft.Kinds, 0) == 0,
                     "fitting the bladder touched the stern slot");
            c.Expect(PilotKit.CountOf("MP_Rune_Loftbelgr") == 0, "the bladder stayed in the bag");
            c.Expect(loft.HasLook, "the bladder has no look");

            var again = PilotKit.Give("MP_Rune_Loftbelgr", 1, 1);
            // A refused second use is expected to return true while leaving the item in the bag,
            // so both are required.
            bool twice = again != null && _cart.UseItem(p, again);
            yield return new WaitForSeconds(1f);
            c.Put("second_kept", PilotKit.CountOf("MP_Rune_Loftbelgr"));
            c.Expect(twice && PilotKit.CountOf("MP_Rune_Loftbelgr") == 1, "a second bladder was taken");
            PilotKit.ClearBag();
        }

        private static IEnumerator NoPower(TestPilot.Check c)
        {
            var loft = Loft();
            if (!c.Expect(loft != null && loft.Fitted, "no bladder on the cart")) yield break;
            float before = _cart.transform.position.y;
            yield return Hold(loft, 2f);
            float gain = _cart.transform.position.y - before;
            c.Put("power", loft.Power);
            c.Put("gain", PilotKit.F(gain));
            // This test has to run before any battery is seated; Rise is the first test to seat
            // one.
            c.Expect(loft.Power == 0, "a battery was already seated");
            c.Expect(gain < 0.5f, "the cart rose with no battery");
            loft.AskDrop();
            yield return new WaitForSeconds(1f);
        }

        private static IEnumerator Rise(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var loft = Loft();
            if (!c.Expect(loft != null && loft.Fitted, "no bladder on the cart")) yield break;

            // A battery to hand, used on the cart to seat it.
            var battery = Battery(120f);
            bool seated = battery != null && _cart.UseItem(p, battery);
            yield return new WaitForSeconds(1f);
            c.Put("seated", seated && loft.Power == 1);
            if (!c.Expect(loft.Power == 1, "the battery did not seat")) yield break;
            float before = loft.Units;
            float y = _cart.transform.position.y;
            float lifted = loft.LiftedFor;
            // LiftedFor counts the seconds the owner really lifted, so the burn is checked against
            // that count rather than the 3 s wall time.
            yield return Hold(loft, 3f);
            float gain = _cart.transform.position.y - y;
            float used = before - loft.Units;
            float held = loft.LiftedFor - lifted;
            c.Put("gain_3s", PilotKit.F(gain));
            c.Put("lifted_seconds", PilotKit.F(held));
            c.Put("units_burnt", PilotKit.F(used));
            c.Put("vy", PilotKit.F(_cart.GetComponent<Rigidbody>().linearVelocity.y));
            State(c, loft);
            // 3 s at 3 m a second is 9 m; the allowed range of 5 to 10.5 m leaves room for the
            // spin-up and for frame timing.
            c.Expect(gain >= 5f && gain <= 10.5f, "3 s of lift did not raise the cart about 3 m a second");
            c.Expect(held > 2f, "the owner did not lift");
            // The expected burn is half of the lifted seconds. For example, 2.8 s lifted should
            // burn 1.4 units, give or take 0.6.
            c.Expect(Mathf.Abs(used - held * 0.5f) < 0.6f, "the burn is not half a unit a second");
        }

        private static IEnumerator Ceiling(TestPilot.Check c)
        {
            var loft = Loft();
            if (!c.Expect(loft != null && loft.Fitted, "no bladder on the cart")) yield break;
            float most = 0f;

            // 7 s at 3 m a second would go well past 12 m, so the cart must stop climbing on
            // its own.
            loft.AskLift(true);
            float again = Time.time + 0.25f;
            for (float e = 0f; e < 7f; e += Time.deltaTime)
            {
                if (Time.time >= again)
                {
                    again = Time.time + 0.25f;
                    loft.AskLift(false);
                }
                // The peak is sampled every frame, so a passing overshoot still fails the test
                // even if the cart settles back down.
                most = Mathf.Max(most, OverGround());
                yield return null;
            }
            float height = OverGround();
            c.Put("highest", PilotKit.F(most));
            c.Put("over_ground", PilotKit.F(height));
            State(c, loft);
            // Up to 1.5 m over the 12 m mark is allowed; the test only needs to reach 9 m.
            c.Expect(most <= 13.5f, "the cart went well past 12 m");
            c.Expect(height >= 9f, "the cart did not reach near 12 m");
        }

        private static IEnumerator Sink(TestPilot.Check c)
        {
            var loft = Loft();
            if (!c.Expect(loft != null && loft.Fitted, "no bladder on the cart")) yield break;
            loft.AskDrop();
            yield return new WaitForSeconds(0.5f);
            float units = loft.Units;
            float fastest = 0f;
            var body = _cart.GetComponent<Rigidbody>();
            // The fall is watched until the cart is 1.2 m over the floor or 12 s have passed. The
            // most negative vertical speed is kept, and it must be no faster than 4 m a second.
            for (float e = 0f; e < 12f && OverGround() > 1.2f; e += Time.deltaTime)
            {
                fastest = Mathf.Min(fastest, body.linearVelocity.y);
                yield return null;
            }
            yield return new WaitForSeconds(2f);
            var nwt = _cart.GetComponent<WearNTear>();
            c.Put("fastest_fall", PilotKit.F(fastest));
            c.Put("units_during_fall", PilotKit.F(loft.Units - units));
            c.Put("health", nwt != null ? PilotKit.F(nwt.GetHealthPercentage()) : "none");
            c.Put("over_ground", PilotKit.F(OverGround()));
            c.Expect(fastest >= -4f, "the cart fell faster than the soft fall");
            c.Expect(Mathf.Abs(loft.Units - units) < 0.05f, "sinking burnt units");
            c.Expect(nwt != null && nwt.GetHealthPercentage() > 0.5f, "the cart broke when it came down");
        }

        private static IEnumerator Empty(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var loft = Loft();
            if (!c.Expect(loft != null && loft.Fitted, "no bladder on the cart")) yield break;

            // A 0.4 unit battery runs out mid lift: the lift has to stop on its own, and the
            // cart is let down afterwards.
            var battery = Battery(0.4f);
            // This battery goes in while the 120 unit battery from Rise is still seated, so the
            // test relies on the use replacing the seated battery.
            _cart.UseItem(p, battery);
            yield return new WaitForSeconds(1f);
            c.Put("seated_units", PilotKit.F(loft.Units));
            float before = _cart.transform.position.y;
            yield return Hold(loft, 4f);
            float gain = _cart.transform.position.y - before;
            c.Put("gain", PilotKit.F(gain));
            c.Put("units_after", PilotKit.F(loft.Units));
            c.Put("lifting_at_end", loft.Lifting);
            State(c, loft);
            c.Expect(loft.Units < 0.01f, "the low battery was not drained");
            c.Expect(!loft.Lifting, "the lift kept going on an empty battery");
            c.Expect(gain < 4f, "an almost empty battery lifted too far");
            loft.AskDrop();
            for (float e = 0f; e < 8f && OverGround() > 1.2f; e += 0.5f) yield return new WaitForSeconds(0.5f);
        }

        private static IEnumerator Off(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var loft = Loft();
            if (!c.Expect(loft != null && loft.Fitted, "no bladder on the cart")) yield break;

            // A full battery is seated first, so only the config can keep the cart down and dark.
            var battery = Battery(120f);
            _cart.UseItem(p, battery);
            yield return new WaitForSeconds(1f);
            // The switch is turned off only after seating, so a missing battery cannot be the
            // reason the cart stays down.
            PilotKit.Cfg("0 - Features", "Rune lift bladders", false);
            yield return new WaitForSeconds(1f);
            float before = _cart.transform.position.y;
            yield return Hold(loft, 2f);
            float gain = _cart.transform.position.y - before;
            c.Put("gain", PilotKit.F(gain));
            c.Put("look", loft.HasLook);
            c.Put("still_fitted", loft.Fitted);
            c.Expect(gain < 0.5f, "the cart rose with lift bladders off");
            c.Expect(!loft.HasLook, "the bladder still shows with lift bladders off");
            c.Expect(loft.Fitted, "turning it off lost the bladder");
            loft.AskDrop();
            // The switch is turned back on after the drop, so later tests see lift bladders
            // enabled again.
            PilotKit.Cfg("0 - Features", "Rune lift bladders", true);
            yield return new WaitForSeconds(1f);
        }

        private static IEnumerator Wreck(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var nwt = _cart != null ? _cart.GetComponent<WearNTear>() : null;
            if (!c.Expect(nwt != null, "the cart cannot be wrecked here")) yield break;
            var loft = Loft();
            var nview = _cart.GetComponent<ZNetView>();
            var at = _cart.transform.position;
            int inBag = PilotKit.CountOf("MP_Rune_Loftbelgr");

            // The dropped bladder has to lie by the wreck, so auto pickup is off while it is
            // counted and restored afterwards.
            var pickup = AccessTools.Field(typeof(Player), "m_enableAutoPickup");
            var pickupWas = pickup != null ? pickup.GetValue(null) : null;
            if (pickup != null) pickup.SetValue(null, false);

            c.Put("player_to_cart", PilotKit.F(Vector3.Distance(p.transform.position, at)));
            c.Put("owner_at_wreck", nview != null && nview.IsValid() && nview.IsOwner());
            c.Put("fitted_at_wreck", loft != null && loft.Fitted);
            c.Put("tilt_at_wreck", PilotKit.F(Tilt()));

            nwt.Remove(false);
            yield return new WaitForSeconds(2f);
            int dropped = 0;
            string where = "";
            foreach (var it in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (it == null || Vector3.Distance(it.transform.position, at) > 30f) continue;
                string name = Utils.GetPrefabName(it.gameObject);
                if (name == "MP_Rune_Loftbelgr")
                {
                    dropped++;
                    var d = it.transform.position - at;
                    where += PilotKit.F(d.x) + "," + PilotKit.F(d.y) + "," + PilotKit.F(d.z) + " ";
                }
                // Loose batteries that the wreck drops are also removed, so later tests do not
                // count them or pick them up.
                if (name == "MP_Rune_Loftbelgr" || name == "MP_DeviceBattery") PilotKit.Remove(it.gameObject);
            }
            // Counting what landed in the bag as well means one bladder in total is still proven
            // even when pickup wins the race.
            int picked = PilotKit.CountOf("MP_Rune_Loftbelgr") - inBag;
            if (pickup != null && pickupWas != null) pickup.SetValue(null, pickupWas);
            c.Put("bladders_dropped", dropped);
            c.Put("bladders_picked", picked);
            c.Put("drop_offsets", where.Trim());
            c.Put("cart_gone", _cart == null);
            c.Expect(dropped + picked == 1, "the wrecked cart did not drop exactly one bladder");
            c.Expect(dropped == 1, "the bladder was not lying by the wreck");
            PilotKit.ClearBag();
            // From here on _cart is null, so any cart test after this one fails its null check.
            _cart = null;
        }

        private static IEnumerator NoThrow(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            var bomb = PilotKit.Give("MP_Rune_Eldkoll", 1, 1);
            if (!c.Expect(bomb != null, "no Eldkoll item")) yield break;
            p.EquipItem(bomb);
            yield return new WaitForSeconds(0.5f);

            // StartAttack returns whether the throw began, which is the refusal being checked.
            bool started = p.StartAttack(null, false);
            yield return new WaitForSeconds(2f);
            c.Put("started", started);
            c.Put("bombs", PilotKit.CountOf("MP_Rune_Eldkoll"));
            c.Expect(!started, "a throw started with no battery");
            c.Expect(PilotKit.CountOf("MP_Rune_Eldkoll") == 1, "the bomb was used with no battery");
        }

        /// <summary>A battery in the bag and an Eldkoll in hand: the throw starts, takes 10 units
        /// and the bomb leaves the hand.</summary>
        private static IEnumerator Throw(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var battery = Battery(50f);
            // An Eldkoll left over from NoThrow is used again, so the bag holds exactly one bomb.
            var bomb = Find("MP_Rune_Eldkoll") ?? PilotKit.Give("MP_Rune_Eldkoll", 1, 1);
            if (!c.Expect(battery != null && bomb != null, "no battery or bomb")) yield break;
            if (!p.IsItemEquiped(bomb)) p.EquipItem(bomb);
            yield return new WaitForSeconds(0.5f);

            bool started = p.StartAttack(null, false);
            yield return new WaitForSeconds(2.5f);
            int fuses = Object.FindObjectsByType<EldkollFuse>(FindObjectsSortMode.None).Length;
            c.Put("started", started);
            c.Put("battery_units", PilotKit.F(DeviceBattery.Units(battery)));
            c.Put("bombs", PilotKit.CountOf("MP_Rune_Eldkoll"));
            c.Put("fuses_seen", fuses);
            c.Expect(started, "the throw did not start with a battery in the bag");
            // The battery starts at 50, so one throw must leave it at 40.
            c.Expect(Mathf.Abs(DeviceBattery.Units(battery) - 40f) < 0.01f, "the throw did not take 10 units");
            // A count of zero confirms the one bomb left the bag.
            c.Expect(PilotKit.CountOf("MP_Rune_Eldkoll") == 0, "the bomb stayed in the bag");
            c.Expect(fuses >= 1, "no Eldkoll left the hand");
            yield return new WaitForSeconds(4f);
        }

        private static readonly string[] Trees = { "Beech1", "Birch1", "Oak1", "FirTree", "Pine1" };
        private static readonly string[] Rocks =
            { "rock4_forest", "Rock_3", "MineRock_Tin", "MineRock_Copper", "rock1_mountain", "rock4_coast" };

        private static GameObject First(string[] names, Vector3 at, out string used)
        {
            used = "none";
            foreach (var n in names)
            {
                var go = PilotKit.Prefab(n);
                // Only prefabs that can take damage are tried, and the first one that exists is
                // spawned, so the test still works in worlds where some of these prefabs are
                // missing.
                if (go == null || go.GetComponentInChildren<IDestructible>() == null) continue;
                used = n;
                return PilotKit.Spawn(n, at, 1);
            }
            return null;
        }

        /// <summary>The ZDO data revision: a hit changes the data, so a changed revision means
        /// the object was touched.</summary>
        private static uint Revision(GameObject go)
        {
            var nview = go != null ? go.GetComponent<ZNetView>() : null;
            // A missing or invalid view reads as 0; Touched then treats that object as hit anyway.
            return nview != null && nview.IsValid() ? nview.GetZDO().DataRevision : 0u;
        }

        private static bool Touched(GameObject go, uint before)
        {
            if (go == null) return true; // gone counts as hit
            var nview = go.GetComponent<ZNetView>();
            // An object with no valid view also counts as touched, because it has been destroyed
            // or despawned.
            return nview == null || !nview.IsValid() || nview.GetZDO().DataRevision != before;
        }

        private static IEnumerator Blast(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Heal(p);
            var at = PilotKit.Ahead(3f, 0f);
            var right = p.transform.right;
            var fore = p.transform.forward;

            // A tree and a rock that must break, and a wooden floor and a tame wolf that must not.
            string treeUsed, rockUsed;
            // The tree and the rock are placed 1.6 m either side of the impact point, and the
            // floor 1.6 m ahead, all inside the same blast.
            var tree = First(Trees, at + right * 1.6f, out treeUsed);
            var rock = First(Rocks, at - right * 1.6f, out rockUsed);
            var floor = PilotKit.Spawn("wood_floor", at + fore * 1.6f, 1);
            var wolf = PilotKit.Spawn("Wolf", at - fore * 1.0f + right * 1.0f, 1);
            var animal = wolf != null ? wolf.GetComponent<Character>() : null;
            if (animal != null) animal.SetTamed(true);
            yield return new WaitForSeconds(2f);
            c.Put("tree", treeUsed);
            c.Put("rock", rockUsed);
            if (!c.Expect(tree != null || rock != null, "no tree or rock to break")) yield break;
            uint treeRev = Revision(tree);
            uint rockRev = Revision(rock);

            var fwt = floor != null ? floor.GetComponent<WearNTear>() : null;
            float floorBefore = fwt != null ? fwt.GetHealthPercentage() : -1f;
            float meBefore = p.GetHealth();
            float animalBefore = animal != null ? animal.GetHealth() : -1f;

            // Every damage event on the player and the tame is counted while the bomb is live.
            int hitsOnMe = 0, hitsOnTame = 0;
            // The handlers count damage events, not health, so a hit that healing or a cap hides
            // still fails the test.
            System.Action<float, Character> onMe = (dmg, by) => hitsOnMe++;
            System.Action<float, Character> onTame = (dmg, by) => hitsOnTame++;
            p.m_onDamaged = (System.Action<float, Character>)System.Delegate.Combine(p.m_onDamaged, onMe);
            if (animal != null) animal.m_onDamaged = (System.Action<float, Character>)System.Delegate.Combine(animal.m_onDamaged, onTame);

            var template = ZNetScene.instance.GetPrefab("MP_Rune_Eldkoll_projectile");
            if (!c.Expect(template != null, "no Eldkoll projectile prefab"))
            {
                // Only the player handler is removed here; the tame's handler stays on the wolf,
                // which is not removed on this path.
                p.m_onDamaged = (System.Action<float, Character>)System.Delegate.Remove(p.m_onDamaged, onMe);
                yield break;
            }
            // The projectile is spawned 1.5 m up and sent straight down at 4 m a second, so it
            // lands on the spot without a real throw and costs no battery.
            var shot = Object.Instantiate(template, at + Vector3.up * 1.5f, Quaternion.LookRotation(Vector3.down));
            shot.GetComponent<Projectile>().Setup(p, Vector3.down * 4f, -1f, null, null, null);
            var fuse = shot.GetComponent<EldkollFuse>();

            // The fuse has to be lit within three seconds of the drop.
            float ignitedAt = -1f;
            float waited = 0f;
            while (waited < 3f)
            {
                if (fuse != null && fuse.Lit) { ignitedAt = Time.time; break; }
                yield return null;
                waited += Time.deltaTime;
            }
            c.Put("landed", ignitedAt >= 0f);
            if (!c.Expect(ignitedAt >= 0f, "the Eldkoll never landed"))
            {
                p.m_onDamaged = (System.Action<float, Character>)System.Delegate.Remove(p.m_onDamaged, onMe);
                yield break;
            }

            // A second and a half in, the charge must not have gone off yet.
            yield return new WaitForSeconds(1.5f);
            // The 1.5 s check falls before the 3 s fuse; a changed revision on either target means
            // the blast came early.
            bool earlyHit = (tree != null && Touched(tree, treeRev)) || (rock != null && Touched(rock, rockRev));
            c.Put("hit_before_fuse", earlyHit);
            c.Expect(!earlyHit && shot != null, "the bomb went off before the fuse burnt down");

            // The 1.5 s plus 3 s wait runs well past the fuse time, so the blast should be over by
            // now.
            yield return new WaitForSeconds(3f);
            bool treeHit = tree == null || Touched(tree, treeRev);
            bool rockHit = rock == null || Touched(rock, rockRev);
            c.Put("tree_hit", treeHit);
            c.Put("rock_hit", rockHit);
            c.Put("shot_gone", shot == null);

            p.m_onDamaged = (System.Action<float, Character>)System.Delegate.Remove(p.m_onDamaged, onMe);
            if (animal != null) animal.m_onDamaged = (System.Action<float, Character>)System.Delegate.Remove(animal.m_onDamaged, onTame);
            // A lower maximum health since the start is not blamed on the bomb.
            float meNow = Mathf.Min(meBefore, p.GetMaxHealth());
            c.Put("my_health", PilotKit.F(meBefore) + " to " + PilotKit.F(p.GetHealth()) + " of " + PilotKit.F(p.GetMaxHealth()));
            c.Put("hits_on_me", hitsOnMe);
            c.Put("hits_on_tame", hitsOnTame);
            c.Put("tame_health", animal != null ? PilotKit.F(animalBefore) + " to " + PilotKit.F(animal.GetHealth()) : "none");
            c.Put("floor_health", fwt != null ? PilotKit.F(floorBefore) + " to " + PilotKit.F(fwt.GetHealthPercentage()) : "none");
            c.Expect(shot == null, "the Eldkoll did not go off");
            c.Expect(treeHit && rockHit, "the blast missed the tree or the rock");
            c.Expect(hitsOnMe == 0 && p.GetHealth() >= meNow - 0.01f, "the blast hurt the player");
            c.Expect(animal == null || (hitsOnTame == 0 && animal.GetHealth() >= animalBefore - 0.01f), "the blast hurt the tame");
            c.Expect(fwt == null || fwt.GetHealthPercentage() >= floorBefore - 0.001f, "the blast hurt a built piece");
            // Targets that broke are already null, and Remove is called on them anyway.
            PilotKit.Remove(tree);
            PilotKit.Remove(rock);
            PilotKit.Remove(floor);
            PilotKit.Remove(wolf);
        }

        private static IEnumerator BombOff(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            Battery(120f);
            var bomb = PilotKit.Give("MP_Rune_Eldkoll", 1, 1);
            if (!c.Expect(bomb != null, "no Eldkoll item")) yield break;
            p.EquipItem(bomb);
            // A battery is in the bag and the bomb is in hand before the switch is turned off, so
            // the switch is the only reason the throw can be refused.
            PilotKit.Cfg("0 - Features", "Rune fuse bombs", false);
            yield return new WaitForSeconds(1f);

            bool started = p.StartAttack(null, false);
            yield return new WaitForSeconds(2f);
            c.Put("started", started);
            c.Put("bombs", PilotKit.CountOf("MP_Rune_Eldkoll"));
            c.Expect(!started, "a throw started with fuse bombs off");
            c.Expect(PilotKit.CountOf("MP_Rune_Eldkoll") == 1, "the bomb was used with fuse bombs off");
            PilotKit.Cfg("0 - Features", "Rune fuse bombs", true);
            PilotKit.ClearBag();
        }
    }
}
