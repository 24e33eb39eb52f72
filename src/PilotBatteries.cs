/*
 * Registers a named suite of device-battery checks that run one after another against a single
 * cart and a single battery post placed in the world. The static _cart and _post fields carry
 * state between checks: Setup places the cart, Seat through Empty reuse its rune deck, Wreck
 * destroys it, Post spawns the post, and Near reuses the post and the battery Post leaves in the
 * bag. Each check builds on the charge left by the one before, so the order in All matters, and a
 * check stops early through Expect when an earlier one left nothing to work on. Whatever cart or
 * post still exists is removed when the suite finishes.
 */
using System.Collections;
using UnityEngine;

namespace CysaRa.Content
{
    // Checks device batteries: seating them in a cart's rune deck, bursts,
    // swaps, wrecks, and the battery post that recharges and powers devices.
    internal static class PilotBatteries
    {
        /// <summary>
        /// Key under which All is stored in TestPilot.Suites, and the suite name every check
        /// reports under.
        /// </summary>
        private const string Suite = "batteries";

        // The cart the deck is tested on
        private static Vagon _cart;
        /// <summary>
        /// Battery post spawned by Post and reused by Near; removed and cleared at the end of All.
        /// </summary>
        private static BatteryPost _post;

        /// <summary>
        /// Assigning through the indexer means a second call replaces the entry instead of failing
        /// on a duplicate key.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[Suite] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            // World and config are set before any check runs, so every check sees the rune devices
            // and batteries enabled.
            PilotDev5.Day();
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("10 - Sailing", "Rune device top speed", 24f);

            yield return t.Run(Suite, "open ground and a cart", Setup, 150f);
            yield return t.Run(Suite, "seat a battery in the cart", Seat, 60f);
            yield return t.Run(Suite, "a burst burns 20 units", Burn, 60f);
            yield return t.Run(Suite, "swap gives the old battery back with its charge", Swap, 60f);
            yield return t.Run(Suite, "a nearly empty battery gives no burst", Empty, 60f);
            yield return t.Run(Suite, "a wrecked cart drops its battery with the charge", Wreck, 60f);
            yield return t.Run(Suite, "the battery post recharges with a core", Post, 60f);
            yield return t.Run(Suite, "the post powers devices within 8 m", Near, 30f);

            // Cleanup for objects a check left behind; Wreck normally nulls _cart itself, so this
            // Destroy only runs if Wreck stopped before that point.
            if (_cart != null) { ZNetScene.instance.Destroy(_cart.gameObject); }
            if (_post != null) { PilotKit.Remove(_post.gameObject); }

            // Clearing the statics lets a later run of the suite start without references to
            // destroyed objects.
            _cart = null;
            _post = null;
        }

        /// <summary>
        /// Gives one item of the prefab and overwrites its charge; returns null without touching
        /// the charge if the give failed.
        /// </summary>
        private static ItemDrop.ItemData Battery(string prefab, float units)
        {
            var battery = PilotKit.Give(prefab);
            if (battery != null) { DeviceBattery.SetUnits(battery, units); }
            return battery;
        }

        /// <summary>
        /// Returns the first inventory item whose drop prefab has this name, or null; with several
        /// matches only the first one found comes back.
        /// </summary>
        private static ItemDrop.ItemData Find(string prefab)
        {
            foreach (var item in PilotKit.Me.GetInventory().GetAllItems())
            {
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefab) { return item; }
            }
            return null;
        }

        private static IEnumerator Setup(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var plonked = p.transform.position;

            // Open meadow just above the water, so the cart has
            // somewhere to stand
            var site = plonked;
            var found = false;
            // Searches rings 40 m apart, from 40 m up to 560 m, with 12 bearings 30 degrees apart
            // per ring, giving 168 candidate spots; both loops stop at the first hit. Example:
            // distance 40, bearing 3 gives angle 90 degrees, so spot is the start plus (0, 0, 40).
            for (float distance = 40f; distance < 600f && !found; distance += 40f)
            {
                for (int bearing = 0; bearing < 12 && !found; bearing++)
                {
                    var angle = bearing * 30f * Mathf.Deg2Rad;
                    var spot = plonked + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                    var ground = WorldGenerator.instance.GetHeight(spot.x, spot.z);
                    // Accepts ground between 1.5 m and 4 m above the water level in Meadows; if no
                    // spot passes, site stays at the start position and found_meadow reports
                    // false.
                    if (ground > ZoneSystem.instance.m_waterLevel + 1.5f && ground < ZoneSystem.instance.m_waterLevel + 4f
                        && WorldGenerator.instance.GetBiome(spot.x, spot.z, 0.02f, false) == Heightmap.Biome.Meadows)
                    {
                        site = new Vector3(spot.x, ground + 1f, spot.z);
                        found = true;
                    }
                }
            }
            c.Put("found_meadow", found);
            p.TeleportTo(site, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            // Polls every 0.5 s, at most 120 times, until the teleport ends and the target zone is
            // loaded, then waits a fixed 3 s more before touching the world.
            for (float w = 0f; w < 60f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(site)); w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(3f);
            PilotKit.ClearBag();
            PilotKit.Heal(p);

            var prefab = ZNetScene.instance.GetPrefab("Cart");
            if (!c.Expect(prefab != null, "no cart prefab")) { yield break; }
            // Forward is flattened and normalised so the cart lands 5 m ahead horizontally
            // whatever the player's pitch, then is lifted 0.6 m above the ground there.
            var head = p.transform.forward;
            head.y = 0f;
            head.Normalize();
            var where = p.transform.position + head * 5f;
            where.y = ZoneSystem.instance.GetGroundHeight(where) + 0.6f;
            _cart = Object.Instantiate(prefab, where, Quaternion.LookRotation(head)).GetComponent<Vagon>();
            yield return new WaitForSeconds(4f);
            c.Put("deck", _cart.GetComponent<RuneDeck>() != null);
            c.Expect(_cart.GetComponent<RuneDeck>() != null, "the cart has no rune deck");
        }

        private static IEnumerator Seat(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var deck = _cart != null ? _cart.GetComponent<RuneDeck>() : null;
            if (!c.Expect(deck != null, "no deck on the cart")) { yield break; }

            c.Put("hover_before", PilotKit.Plain(_cart.GetHoverText()));

            // The rocket first, then the battery
            var rocket = PilotKit.Give("MP_Rune_Eldflaug");
            // Short-circuit: if the rocket could not be given, UseItem is never called and fitted
            // is false.
            var fitted = rocket != null && _cart.UseItem(p, rocket);
            yield return new WaitForSeconds(1f);

            var battery = PilotKit.Give("MP_DeviceBattery");
            c.Put("new_battery_units", battery != null ? PilotKit.F(DeviceBattery.Units(battery)) : "none");
            // A freshly given standard battery must already read 120 units, within 0.01.
            c.Expect(battery != null && Mathf.Abs(DeviceBattery.Units(battery) - 120f) < 0.01f,
                "a new battery does not read as full");

            var seated = battery != null && _cart.UseItem(p, battery);
            yield return new WaitForSeconds(1f);
            c.Put("fitted", fitted && deck.HasRocket);
            c.Put("seated", seated);
            c.Put("power", deck.Power);
            c.Put("units", PilotKit.F(deck.Units));
            c.Put("batteries_in_bag", PilotKit.CountOf("MP_DeviceBattery"));
            c.Put("hover_after", PilotKit.Plain(_cart.GetHoverText()));

            c.Expect(deck.HasRocket, "the Eldflaug did not fit");
            // Power is 1 for the standard battery; Swap expects 2 once the big battery is seated.
            c.Expect(seated && deck.Power == 1, "the battery did not seat");
            c.Expect(Mathf.Abs(deck.Units - 120f) < 0.01f, "the socket does not hold 120 units");
            c.Expect(PilotKit.CountOf("MP_DeviceBattery") == 0, "the battery stayed in the bag");
        }

        private static IEnumerator Burn(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var deck = _cart != null ? _cart.GetComponent<RuneDeck>() : null;
            // A burst needs both a fitted rocket and a seated battery, so either missing ends the
            // check.
            if (!c.Expect(deck != null && deck.HasRocket && deck.Power != 0, "no rocket and battery on the cart")) { yield break; }

            var units = deck.Units;
            var pushed = deck.PushedFor;
            deck.AskBurst(p);

            var burning = false;
            // Samples every frame for about 3 s and ORs Burning in, so a burst that starts and
            // stops inside the window still counts.
            for (float w = 0f; w < 3f; w += Time.deltaTime)
            {
                burning |= deck.Burning;
                yield return null;
            }
            c.Put("units_before", PilotKit.F(units));
            c.Put("units_after", PilotKit.F(deck.Units));
            c.Put("pushed_seconds", PilotKit.F(deck.PushedFor - pushed));
            c.Put("burning_seen", burning);
            // Example: 120 units before the burst must read 100 after it.
            c.Expect(Mathf.Abs(deck.Units - (units - 20f)) < 0.01f, "a burst did not burn 20 units");
            c.Expect(burning, "the rocket never showed as burning");
            c.Expect(deck.PushedFor - pushed > 0.1f, "the rocket did not push");

            yield return new WaitForSeconds(7f);
        }

        private static IEnumerator Swap(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var deck = _cart != null ? _cart.GetComponent<RuneDeck>() : null;
            if (!c.Expect(deck != null, "no deck on the cart")) { yield break; }

            var old = deck.Units;
            // The big battery goes in at 250 units; after Burn the seated one should hold 100, so
            // the standard battery returned to the bag must read that same 100.
            var big = Battery("MP_DeviceBatteryBig", 250f);
            var used = big != null && _cart.UseItem(p, big);
            yield return new WaitForSeconds(1f);

            var back = Find("MP_DeviceBattery");
            c.Put("old_units", PilotKit.F(old));
            c.Put("power", deck.Power);
            c.Put("units", PilotKit.F(deck.Units));
            c.Put("back_units", back != null ? PilotKit.F(DeviceBattery.Units(back)) : "none");
            string left;
            // Reports the raw stored charge string under its custom data key, or "none" when the
            // key or the battery is missing.
            c.Put("back_data", back != null && back.m_customData.TryGetValue("MP_db_charge", out left) ? left : "none");
            c.Expect(used && deck.Power == 2, "the big battery did not seat");
            c.Expect(Mathf.Abs(deck.Units - 250f) < 0.01f, "the socket did not take the big battery's 250 units");
            c.Expect(back != null, "the old battery did not come back");
            c.Expect(back != null && Mathf.Abs(DeviceBattery.Units(back) - old) < 0.01f,
                "the old battery lost its charge");
            c.Expect(PilotKit.CountOf("MP_DeviceBatteryBig") == 0, "the big battery stayed in the bag");
        }

        private static IEnumerator Empty(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var deck = _cart != null ? _cart.GetComponent<RuneDeck>() : null;
            if (!c.Expect(deck != null && deck.HasRocket, "no rocket on the cart")) { yield break; }

            // 10 units: under one burst's 20
            var drained = Battery("MP_DeviceBattery", 10f);
            // If the first standard battery found is not the drained one, it is the one Swap gave
            // back, and it is removed so the bag holds only the 10-unit battery.
            var held = Find("MP_DeviceBattery");
            if (held != null && held != drained) { p.GetInventory().RemoveItem(held); }
            // The result is not checked; the big battery coming back below is what shows the swap
            // happened.
            _cart.UseItem(p, drained);
            yield return new WaitForSeconds(1f);

            // The big battery fired nothing while seated, so it must return with its full 250
            // units.
            var back = Find("MP_DeviceBatteryBig");
            c.Put("big_back_units", back != null ? PilotKit.F(DeviceBattery.Units(back)) : "none");
            c.Expect(back != null && Mathf.Abs(DeviceBattery.Units(back) - 250f) < 0.01f,
                "the big battery did not come back with 250 units");

            var pushed = deck.PushedFor;
            var start = _cart.transform.position;
            deck.AskBurst(p);
            var burning = false;
            for (float w = 0f; w < 3f; w += Time.deltaTime)
            {
                burning |= deck.Burning;
                yield return null;
            }
            // Only horizontal movement is measured; y is zeroed so the cart settling or bouncing
            // does not count toward the 1.5 m limit.
            var moved = _cart.transform.position - start;
            moved.y = 0f;
            c.Put("units", PilotKit.F(deck.Units));
            c.Put("burning_seen", burning);
            c.Put("pushed_seconds", PilotKit.F(deck.PushedFor - pushed));
            c.Put("moved_metres", PilotKit.F(moved.magnitude));
            // With 10 units below the 20 a burst needs, the charge must stay at exactly 10 and the
            // rocket must neither burn nor push.
            c.Expect(Mathf.Abs(deck.Units - 10f) < 0.01f, "the low battery lost charge without a burst");
            c.Expect(!burning && deck.PushedFor - pushed < 0.01f,
                "a battery under 20 units still fired a burst");
            c.Expect(moved.magnitude < 1.5f, "the cart moved with a nearly empty battery");
        }

        private static IEnumerator Wreck(TestPilot.Check c)
        {
            var deck = _cart != null ? _cart.GetComponent<RuneDeck>() : null;
            var worn = _cart != null ? _cart.GetComponent<WearNTear>() : null;
            if (!c.Expect(deck != null && worn != null, "the cart cannot be wrecked here")) { yield break; }

            var place = _cart.transform.position;
            var units = deck.Units;
            // Units are read before the cart is removed, because the deck goes with it; after
            // Empty the seated battery should be the 10-unit one.
            worn.Remove(false);
            yield return new WaitForSeconds(2f);

            ItemDrop dropped = null;
            // Looks through every ItemDrop for a standard battery lying within 10 m of where the
            // cart stood; the first match is taken.
            foreach (var item in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (item != null && Utils.GetPrefabName(item.gameObject) == "MP_DeviceBattery"
                    && Vector3.Distance(item.transform.position, place) < 10f) { dropped = item; break; }
            }
            c.Put("units_seated", PilotKit.F(units));
            c.Put("dropped_units", dropped != null ? PilotKit.F(DeviceBattery.Units(dropped.m_itemData)) : "none");
            c.Expect(dropped != null, "the wrecked cart dropped no battery");
            c.Expect(dropped != null && Mathf.Abs(DeviceBattery.Units(dropped.m_itemData) - units) < 0.01f,
                "the dropped battery lost its charge");
            // Clearing _cart here stops All from destroying a cart that is already gone.
            if (dropped != null) { PilotKit.Remove(dropped.gameObject); }
            _cart = null;
        }

        private static IEnumerator Post(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // The bag is emptied first, so the battery taken back out of the post is the only
            // standard battery Find can return later.
            PilotKit.ClearBag();
            var made = PilotKit.Spawn("MP_BatteryPost", PilotKit.Ahead(3f), 1);
            yield return new WaitForSeconds(2f);
            _post = made != null ? made.GetComponent<BatteryPost>() : null;
            if (!c.Expect(_post != null, "no battery post")) { yield break; }

            // A 0-unit battery is seated so that any charge read afterwards can only have come
            // from the core.
            var stored = Battery("MP_DeviceBattery", 0f);
            var seated = stored != null && _post.UseItem(p, stored);
            yield return new WaitForSeconds(1f);
            c.Put("seated", seated);
            c.Put("seat0", _post.KindAt(0));
            c.Put("seat0_units", PilotKit.F(_post.UnitsAt(0)));
            // Kind 1 in seat 0 marks the standard battery; it must hold under 0.01 units.
            c.Expect(_post.KindAt(0) == 1 && _post.UnitsAt(0) < 0.01f, "the empty battery did not seat in the post");

            var core = PilotKit.Give("SurtlingCore");
            var fed = core != null && _post.UseItem(p, core);
            yield return new WaitForSeconds(1f);
            c.Put("fed", fed);
            c.Put("after_core", PilotKit.F(_post.UnitsAt(0)));
            c.Put("cores_left", PilotKit.CountOf("SurtlingCore"));
            c.Put("hover", PilotKit.Plain(_post.GetHoverText()));
            // One core must raise seat 0 from 0 to 60 units, and the single core given must be
            // used up.
            c.Expect(Mathf.Abs(_post.UnitsAt(0) - 60f) < 0.01f, "one core did not add 60 units");
            c.Expect(PilotKit.CountOf("SurtlingCore") == 0, "the core was not used");

            // A plain interact is expected to pull the battery out into the bag, leave seat 0
            // empty and keep its 60 units.
            _post.Interact(p, false, false);
            yield return new WaitForSeconds(1f);
            var taken = Find("MP_DeviceBattery");
            c.Put("taken_units", taken != null ? PilotKit.F(DeviceBattery.Units(taken)) : "none");
            c.Expect(_post.KindAt(0) == 0, "the battery stayed in the post");
            c.Expect(taken != null && Mathf.Abs(DeviceBattery.Units(taken) - 60f) < 0.01f,
                "the battery came out without its 60 units");
        }

        private static IEnumerator Near(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            if (!c.Expect(_post != null, "no battery post")) { yield break; }
            var stored = Find("MP_DeviceBattery");
            // Reseats the 60-unit battery from Post; if Post never handed it back, nothing is
            // seated and the post holds no charge.
            if (stored != null) { _post.UseItem(p, stored); }
            yield return new WaitForSeconds(1f);

            var before = _post.Total;
            var mark = _post.transform.position;
            // Asks for 5 units at 6 m, inside the post's 8 m reach, which should succeed; the 12 m
            // request should fail, and 9999 units at the post itself should fail because it
            // exceeds what the post holds.
            var close = BatteryPosts.PowerNear(mark + Vector3.right * 6f, 5f);
            yield return new WaitForSeconds(0.5f);
            var far = BatteryPosts.PowerNear(mark + Vector3.right * 12f, 5f);
            var tooMuch = BatteryPosts.PowerNear(mark, 9999f);
            yield return new WaitForSeconds(0.5f);

            c.Put("before", PilotKit.F(before));
            c.Put("after", PilotKit.F(_post.Total));
            c.Put("close", close);
            c.Put("far", far);
            c.Put("too_much", tooMuch);
            c.Expect(close, "a device 6 m away got no power");
            c.Expect(!far, "a device 12 m away got power");
            c.Expect(!tooMuch, "the post gave more than it holds");
            // Only the close request may draw charge: with 60 units stored, Total must end at 55,
            // so a failed request must take nothing.
            c.Expect(Mathf.Abs(_post.Total - (before - 5f)) < 0.01f, "powering a device did not take 5 units");
        }
    }
}
