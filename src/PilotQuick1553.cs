using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // Quick checks for: the big map button that hides the auto pins, companions
    // leaving serving trays alone, and the double tap jump that ends the
    // lantern ring flight.
    internal static class PilotQuick1553
    {
        internal static void Register()
        {
            TestPilot.Suites["quick1553"] = All;
            TestPilot.Suites["pintoggle"] = PinToggle;
            TestPilot.Suites["traycompanion"] = Tray;
            TestPilot.Suites["flightjump"] = FlightJump;
        }

        private static IEnumerator All(TestPilot t)
        {
            yield return PinToggle(t);
            yield return Tray(t);
            yield return FlightJump(t);
        }

        // ---- the map button --------------------------------------------------
        //
        // Turns on the auto pins and the button, turns pin clusters off for the
        // check and puts them back the way they were afterwards.
        private static IEnumerator PinToggle(TestPilot t)
        {
            PilotKit.Cfg("1 - Quality of Life", "Auto map pins", true);
            PilotKit.Cfg("1 - Quality of Life", "Auto pin button on the big map", true);
            // The cluster setting is saved before being forced off and put back after the run; if
            // reading it returns null, it is left off.
            object clusters = PilotKit.CfgGet("1 - Quality of Life", "Map pin clusters");
            // Clusters are switched off for the run so each test pin has a UI element of its own
            // to check.
            PilotKit.Cfg("1 - Quality of Life", "Map pin clusters", false);
            yield return new WaitForSecondsRealtime(1f);
            yield return t.Run("pintoggle", "the map button hides auto pins and keeps quest and player pins", c => Pins(c), 90f);
            if (clusters != null)
            {
                PilotKit.Cfg("1 - Quality of Life", "Map pin clusters", clusters);
            }
        }

        // Adds a pin to the map and registers it with AutoPins as a harvest pin
        // of the given kind.
        private static Minimap.PinData AutoPin(Minimap map, Vector3 at, int kind, string name)
        {
            Minimap.PinData pin = map.AddPin(at, Minimap.PinType.Icon3, name, true, false, 0L,
                default(Splatform.PlatformUserID));
            Type entry = typeof(AutoPins).GetNestedType("Entry", BindingFlags.NonPublic);
            FieldInfo byKey = typeof(AutoPins).GetField("ByKey", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo keyOf = typeof(AutoPins).GetMethod("KeyOf", BindingFlags.NonPublic | BindingFlags.Static);
            // Reflection into AutoPins can fail to find the nested type, field or method; the pin
            // is then returned unregistered, so the harvest-pin expectations in Pins fail instead
            // of this throwing.
            if (pin == null || entry == null || byKey == null || keyOf == null)
            {
                return pin;
            }

            // The non-public constructor is allowed, since Entry is a private nested type.
            object record = Activator.CreateInstance(entry, true);
            // The dictionary key comes from AutoPins' own KeyOf for the same position, so the
            // record sits under the key AutoPins itself would look up for that spot.
            long key = (long)keyOf.Invoke(null, new object[] { at });
            entry.GetField("Kind").SetValue(record, kind);
            entry.GetField("State").SetValue(record, 'S');
            entry.GetField("Pos").SetValue(record, at);
            entry.GetField("Source").SetValue(record, name);
            entry.GetField("Key").SetValue(record, key);
            entry.GetField("Pin").SetValue(record, pin);
            ((IDictionary)byKey.GetValue(null))[key] = record;
            return pin;
        }

        private static bool Seen(Minimap.PinData pin)
        {
            // A pin counts as seen only while its UI element is active in the hierarchy; a pin
            // without a UI element reads as hidden.
            return pin != null && pin.m_uiElement != null && pin.m_uiElement.gameObject.activeInHierarchy;
        }

        // Plants two harvest pins and an ore pin, plus a quest pin and a player
        // pin that must not be hidden. The button on the big map hides the auto
        // pins and a second click brings them back.
        private static IEnumerator Pins(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Minimap map = Minimap.instance;
            if (!c.Expect(map != null && me != null, "no map or player")) yield break;

            AdminPanel.Close();
            // Start from the shown state so the first click is known to hide and the second to
            // show.
            AutoPinToggle.Hiding = false;
            Vector3 at = me.transform.position;
            Minimap.PinData food = AutoPin(map, at + new Vector3(70f, 0f, 20f), 1, "Raspberries");
            Minimap.PinData tar = AutoPin(map, at + new Vector3(-70f, 0f, 30f), 8, "Tar");
            Minimap.PinData ore = map.AddPin(at + new Vector3(20f, 0f, -75f), Minimap.PinType.Icon3, "Copper",
                true, false, 0L, default(Splatform.PlatformUserID));
            // The ore pin gets the wishbone pin icon.
            Sprite wishbone = Art.Sprite("MP_WishbonePin");
            if (ore != null && wishbone != null)
            {
                ore.m_icon = wishbone;
            }
            Minimap.PinData quest = map.AddPin(at + new Vector3(-50f, 0f, -60f), Minimap.PinType.Boss,
                "Quest test", true, false, 0L, default(Splatform.PlatformUserID));
            Minimap.PinData own = map.AddPin(at + new Vector3(75f, 0f, -40f), Minimap.PinType.Icon0,
                "My own pin", true, false, 0L, default(Splatform.PlatformUserID));
            c.Put("auto_owned", AutoPins.Harvest(food) + "/" + AutoPins.Harvest(tar));
            c.Put("ore_known", OrePins.IsOrePin(ore));
            c.Expect(AutoPins.Harvest(food) && AutoPins.Harvest(tar), "the test auto pins are not known as harvest pins");
            c.Expect(OrePins.IsOrePin(ore), "the test ore pin is not known as an ore pin");
            // Quest and player pins are the control group: if either counted as an auto pin, the
            // hide check below would prove nothing.
            c.Expect(!AutoPins.Harvest(quest) && !OrePins.IsOrePin(quest) && !AutoPins.Harvest(own),
                "a quest or player pin counts as an auto pin");

            // The big map, zoomed in and centred.
            map.SetMapMode(Minimap.MapMode.Large);
            // The small zoom and zero offset keep all five pins, placed within about 80 units of
            // the player, inside the visible big map.
            Traverse.Create(map).Field("m_largeZoom").SetValue(0.05f);
            Traverse.Create(map).Field("m_mapOffset").SetValue(Vector3.zero);
            yield return new WaitForSecondsRealtime(1.5f);

            GameObject button = map.m_largeRoot != null
                ? map.m_largeRoot.transform.Find("CysaRaAutoPinToggle")?.gameObject
                : null;
            c.Put("button", button != null ? (button.activeInHierarchy ? "shown" : "hidden") : "missing");
            c.Put("before", Seen(food) + "," + Seen(tar) + "," + Seen(ore) + "," + Seen(quest) + "," + Seen(own));
            c.Expect(button != null && button.activeInHierarchy, "no Hide auto pins button on the big map");
            c.Expect(Seen(food) && Seen(tar) && Seen(ore) && Seen(quest) && Seen(own),
                "not every test pin showed before the click");
            yield return PilotHotfix1553.Screen("pintoggle_before", c);

            // The label is read before and after the click so the log shows whether the button
            // text follows the state.
            Text label = button != null ? button.GetComponentInChildren<Text>() : null;
            c.Put("label_before", label != null ? label.text : "");
            if (button != null)
            {
                button.GetComponent<Button>()?.onClick.Invoke();
            }
            else
            {
                // Without the button the toggle is flipped directly, so the later checks still
                // run; the missing button has already been recorded as a failure.
                AutoPinToggle.Flip();
            }
            yield return new WaitForSecondsRealtime(1f);

            c.Put("label_after", label != null ? label.text : "");
            c.Put("after", Seen(food) + "," + Seen(tar) + "," + Seen(ore) + "," + Seen(quest) + "," + Seen(own));
            c.Expect(AutoPinToggle.Hiding, "the click did not switch the auto pins off");
            c.Expect(!Seen(food) && !Seen(tar) && !Seen(ore), "an auto pin still shows after the click");
            c.Expect(Seen(quest) && Seen(own), "a quest or player pin went away with the auto pins");
            List<Minimap.PinData> pins = Traverse.Create(map).Field("m_pins").GetValue<List<Minimap.PinData>>();
            // Hiding must only hide the UI elements; the pins have to stay in the map's pin list.
            c.Expect(pins != null && pins.Contains(food) && pins.Contains(ore), "hiding removed a pin from the map");
            yield return PilotHotfix1553.Screen("pintoggle_hidden", c);

            if (button != null)
            {
                button.GetComponent<Button>()?.onClick.Invoke();
            }
            else
            {
                AutoPinToggle.Flip();
            }
            yield return new WaitForSecondsRealtime(1f);
            c.Put("back", Seen(food) + "," + Seen(tar) + "," + Seen(ore) + "," + Seen(quest) + "," + Seen(own));
            c.Expect(!AutoPinToggle.Hiding, "the second click did not bring the pins back");
            c.Expect(Seen(food) && Seen(tar) && Seen(ore), "the auto pins did not come back");

            // Back to the small map, and the test pins go.
            map.SetMapMode(Minimap.MapMode.Small);
            // The test pins are removed even after failed expectations, since Expect does not stop
            // the coroutine here.
            map.RemovePin(food);
            map.RemovePin(tar);
            map.RemovePin(ore);
            map.RemovePin(quest);
            map.RemovePin(own);
        }

        // ---- serving trays ---------------------------------------------------
        //
        // Spawns a Feast Meadows with a gatherer next to it. With the setting on
        // the gatherer must leave it alone; with the setting off it has to see
        // the feast as something to fetch.
        private static IEnumerator Tray(TestPilot t)
        {
            // Companions have to be on for a gatherer to spawn.
            PilotKit.Cfg("0 - Features", "Companions", true);
            PilotKit.Cfg("7 - Companions", "Companions leave serving trays alone", true);
            yield return new WaitForSecondsRealtime(1f);
            yield return t.Run("traycompanion", "a gatherer leaves a feast from the serving tray alone", c => TrayCheck(c), 90f);
            // The setting is left off after the run.
            PilotKit.Cfg("7 - Companions", "Companions leave serving trays alone", false);
        }

        private static IEnumerator TrayCheck(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            // Spawned a little ahead and to one side of the player, with the gatherer on the other
            // side.
            GameObject feast = PilotKit.Spawn("FeastMeadows", PilotKit.Ahead(3f, 1f), 1);
            if (!c.Expect(feast != null, "no FeastMeadows prefab")) yield break;
            ItemDrop drop = feast.GetComponent<ItemDrop>();
            c.Put("feast_parts", (feast.GetComponent<Feast>() != null).ToString() + "/" + (drop != null) + "/" + (feast.GetComponent<Piece>() != null));

            // The gatherer; if it does not spawn with a bag, the player and a
            // chest stand in for it.
            string prefab = CompanionRole.PrefabFor(Role.Gatherer);
            GameObject helper = PilotKit.Spawn(prefab, PilotKit.Ahead(3f, -1f), 1);
            Character self = helper != null ? helper.GetComponent<Character>() : null;
            Container bag = helper != null ? helper.GetComponent<Container>() : null;
            c.Put("gatherer", self != null && bag != null ? prefab : "fallback to the player and a chest");
            GameObject chest = null;
            // A missing Character or Container on the gatherer switches both over to the player
            // and a chest, so the fetch calls always get a matching pair.
            if (self == null || bag == null)
            {
                self = me;
                chest = PilotKit.Spawn("piece_chest_wood", PilotKit.Ahead(2f, -2f), 1);
                bag = chest != null ? chest.GetComponent<Container>() : null;
            }
            if (!c.Expect(bag != null, "no bag to gather into")) yield break;
            yield return new WaitForSecondsRealtime(1f);

            // Switch on the inactive parts of the feast that sit on the item
            // layer, along with their parents.
            int out_ = 0;
            foreach (Collider col in feast.GetComponentsInChildren<Collider>(true))
            {
                // Only item-layer colliders are switched on, so a gatherer looking for items has
                // something to find.
                if (col.gameObject.layer == LayerMask.NameToLayer("item") && !col.gameObject.activeInHierarchy)
                {
                    // Parents up to, but not including, the feast root are switched on as well,
                    // because a child stays inactive in the hierarchy while any parent is off.
                    for (Transform t = col.transform; t != null && t != feast.transform; t = t.parent)
                    {
                        t.gameObject.SetActive(true);
                    }
                    out_++;
                }
            }
            c.Put("food_pieces_out", out_);
            // Waiting lets a gatherer running on its own try its luck before the direct calls
            // below.
            yield return new WaitForSecondsRealtime(5f);

            // Setting on: the feast stays where it is.
            c.Put("setting", Plugin.CompanionsLeaveTrays.Value);
            c.Expect(feast != null, "the gatherer took the feast on its own while the setting was on");
            // If the gatherer already took the feast the remaining checks have nothing to look at.
            if (feast == null) yield break;
            c.Put("reason_on", GathererIgnore.Reason(drop));
            ItemDrop on = CompanionWork.FindFetchTarget(self, bag, 12f, null, null, null);
            c.Put("fetch_on", on != null ? on.name : "none");
            // A fetch target other than this feast is allowed; only the feast itself must not be
            // chosen.
            c.Expect(on == null || on != drop, "the gatherer would walk over to fetch the feast");
            int took = CompanionWork.TryGather(self, bag, 12f);
            yield return new WaitForSecondsRealtime(0.5f);
            c.Put("gathered_on", took);
            c.Expect(feast != null, "the gatherer picked up the feast with the setting on");

            // Setting off: the gatherer has to see the feast.
            bag.GetInventory().RemoveAll();
            // Log the feast's colliders, whether it fits the bag and its item.
            List<string> cols = new List<string>();
            foreach (Collider col in feast.GetComponentsInChildren<Collider>(true))
            {
                cols.Add(col.name + ":" + LayerMask.LayerToName(col.gameObject.layer) + (col.enabled && col.gameObject.activeInHierarchy ? "+" : "-"));
            }
            c.Put("feast_colliders", string.Join(" ", cols.ToArray()));
            c.Put("feast_fits_bag", drop != null && drop.m_itemData != null ? bag.GetInventory().CanAddItem(drop.m_itemData).ToString() : "no item");
            c.Put("feast_item", drop != null && drop.m_itemData?.m_shared != null ? drop.m_itemData.m_shared.m_name + " food " + drop.m_itemData.m_shared.m_food : "none");
            // The setting is turned off here, inside the check, so the same feast and gatherer
            // serve as the control case.
            PilotKit.Cfg("7 - Companions", "Companions leave serving trays alone", false);
            yield return new WaitForSecondsRealtime(0.5f);
            ItemDrop off = CompanionWork.FindFetchTarget(self, bag, 12f, null, null, null);
            c.Put("fetch_off", off != null ? off.name : "none");
            // This is the control: if the gatherer cannot see the feast even with the setting off,
            // passing the setting-on check means nothing.
            c.Expect(off == drop, "with the setting off the gatherer does not see the feast, so the check proves nothing");

            yield return PilotHotfix1553.Screen("traycompanion", c);
            // The chest is null unless the fallback was used, so removing it is expected to be
            // harmless in either case.
            PilotKit.Remove(feast);
            PilotKit.Remove(helper);
            PilotKit.Remove(chest);
        }

        // ---- the double tap jump ---------------------------------------------
        //
        // Takes off with the ring; a single tap of jump must not end the
        // flight, two taps close together end it, and the player glides down
        // without taking fall damage.
        private static IEnumerator FlightJump(TestPilot t)
        {
            PilotRings.On();
            PilotKit.Cfg("4 - Combat", "Double tap jump ends Lantern Ring flight", true);
            PilotDev5.Day();
            yield return t.Run("flightjump", "go to open ground", c => PilotRingLooks.Open(c), 90f);
            yield return t.Run("flightjump", "a double tap of jump ends flight and glides down softly", c => Land(c), 90f);
            PilotKit.Cfg("4 - Combat", "Double tap jump ends Lantern Ring flight", false);
        }

        private static IEnumerator Land(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // The ring is charged well beyond what the test uses so it cannot run dry mid flight.
            LanternCharge.Fill(PilotRings.EnsureRing(p, 6), 10000f);
            yield return new WaitForSeconds(1f);
            PilotDev5.Set(typeof(LanternRing), "_toggle", true);
            // Waits up to 60 physics steps for the ring to power up, then lets the player rise
            // before checking take-off.
            for (int i = 0; i < 60 && !LanternRing.Powered; i++) yield return new WaitForFixedUpdate();
            yield return new WaitForSeconds(1.5f);
            c.Put("powered_start", LanternRing.Powered);
            if (!c.Expect(LanternRing.Powered && !p.IsOnGround(), "did not take off")) yield break;

            // A single tap is not a double tap.
            bool single = LanternRing.TapJump();
            // The pause after the single tap is much longer than the 0.15 s gap between the two
            // taps below, so the first tap cannot pair with either of them.
            yield return new WaitForSeconds(0.8f);
            c.Put("after_one_tap", LanternRing.Powered);
            c.Expect(!single && LanternRing.Powered, "one tap of jump ended flight");

            // Two taps, close together, end it.
            float hp = p.GetHealth();
            LanternRing.TapJump();
            yield return new WaitForSeconds(0.15f);
            bool landed = LanternRing.TapJump();
            // A few physics steps let the ring act on the double tap before its state is read.
            for (int i = 0; i < 5; i++) yield return new WaitForFixedUpdate();
            c.Put("double_tap", landed);
            c.Put("powered_after", LanternRing.Powered);
            c.Put("gliding", LanternRing.Flying && !p.IsOnGround());
            c.Expect(landed && !LanternRing.Powered, "the double tap did not end flight");
            // Either still flying (gliding down) or already on the ground counts as a soft end.
            c.Expect(LanternRing.Flying || p.IsOnGround(), "flight ended without the soft glide");

            float waited;
            // Polls every 0.25 s for up to 25 s; the recorded wait shows how long the glide took.
            for (waited = 0f; !p.IsOnGround() && waited < 25f; waited += 0.25f) yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(0.5f);
            c.Put("landed_after", waited);
            c.Put("health_lost", hp - p.GetHealth());
            c.Expect(p.IsOnGround(), "never landed after the double tap");
            // A gentle glide costs well under one hp.
            c.Expect(p.GetHealth() >= hp - 0.5f, "took fall damage after the double tap");
            // And flight stays off.
            c.Expect(!LanternRing.Powered, "flight came back on by itself");
        }
    }
}
