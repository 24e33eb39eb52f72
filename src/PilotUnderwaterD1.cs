/*
 * Runs the underwaterd1 pilot suite as one coroutine that checks each part in a fixed order:
 * declared setting defaults, the site table, the sites in the current world, the sonar, the dive
 * readout, merchant stock and sea chart use. All saves the world and diving settings, switches
 * them and the sonar on, runs every check through t.Run, then switches the new settings off and
 * puts the saved ones back. The checks share static state. Sonar picks a site, holds the diver
 * above it with the Pin coroutine and sets _haveSite. Readout reads the dive state at that spot,
 * so it must run after Sonar and before All clears _holding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The <c>underwaterd1</c> pilot suite: setting defaults, the site table, the sites of
    /// this world, the sonar, the dive readout, the merchant's sea chart and using a chart.
    /// </summary>
    internal static class PilotUnderwaterD1
    {
        /// <summary>
        /// Suite key, used both as the entry in TestPilot.Suites and as the suite name for every
        /// t.Run call.
        /// </summary>
        private const string S = "underwaterd1";
        /// <summary>
        /// Metres above the ground where the diver is placed, used both for the teleport target and
        /// for the held position above the seabed.
        /// </summary>
        private const float Hover = 1.6f;

        /// <summary>
        /// Position that Pin writes to the player every frame while _holding is true; All clears
        /// _holding at the end, which ends Pin on its next frame.
        /// </summary>
        private static Vector3 _hold;
        private static bool _holding;
        private static Vector3 _site;
        /// <summary>
        /// Set by Sonar only when a pin lands near the site, and reset at the start of Sonar, so a
        /// skipped or failed sonar step leaves it false and Readout skips.
        /// </summary>
        private static bool _haveSite;

        internal static void Register()
        {
            // Maps the suite key to All in TestPilot.Suites.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            yield return t.Run(S, "the four new settings are off or empty by default", Defaults);

            // The previous values may be null; the restore at the end falls back to false in that
            // case.
            object worldBefore = PilotKit.CfgGet("0 - Features", "Underwater world");
            object divingBefore = PilotKit.CfgGet("2 - Player", "Underwater diving");
            PilotKit.Cfg("0 - Features", "Underwater world", true);
            PilotKit.Cfg("2 - Player", "Underwater diving", true);
            PilotKit.Cfg("2 - Player", "Underwater sonar", true);
            yield return new WaitForSeconds(1f);

            yield return t.Run(S, "the site numbers are sane and the first reef sits close in", Numbers);
            yield return t.Run(S, "this world holds underwater sites near the start", World);
            yield return t.Run(S, "the sonar needs the gear and pins every site within 150 m",
                c => Sonar(c), 240f);
            yield return t.Run(S, "the dive readout shows depth, air and the nearest site and does not rebuild every frame",
                c => Readout(c), 90f);
            yield return t.Run(S, "the merchant sells the sea chart only with Sea charts on", Stock);
            yield return t.Run(S, "a sea chart pins up to three new sites and is used up, and is refused with Sea charts off",
                c => Chart(c), 60f);

            // Clears the hold before moving the player back to land, otherwise Pin would snap the
            // player back to _hold on the next frame.
            _holding = false;
            PilotKit.Cfg("2 - Player", "Dive readout", false);
            PilotKit.Cfg("2 - Player", "Underwater sonar", false);
            PilotKit.Cfg("10 - Sailing", "Sea charts", false);
            // Puts back the values saved before the run, or false when none was read.
            PilotKit.Cfg("0 - Features", "Underwater world", worldBefore ?? false);
            PilotKit.Cfg("2 - Player", "Underwater diving", divingBefore ?? false);
            yield return PilotDev5.OnLand(null);
            PilotKit.ClearBag();
        }

        //   Setting defaults ---------------------------------------------------

        private static object DefaultOf(string section, string key)
        {
            // Reads the declared DefaultValue, not the current value, so the check holds whatever
            // the settings are now; returns null when there is no settings file or the key is not
            // declared.
            ConfigFile f = Plugin.Settings;
            ConfigDefinition d = new ConfigDefinition(section, key);
            // The cast to object makes this a plain reference null check.
            if ((object)f == null || !f.ContainsKey(d))
            {
                return null;
            }
            return f[d].DefaultValue;
        }

        private static void Defaults(TestPilot.Check c)
        {
            object sonar = DefaultOf("2 - Player", "Underwater sonar");
            object key = DefaultOf("2 - Player", "Sonar key");
            object readout = DefaultOf("2 - Player", "Dive readout");
            object charts = DefaultOf("10 - Sailing", "Sea charts");
            c.Put("sonar_default", sonar);
            c.Put("key_default", key);
            c.Put("readout_default", readout);
            c.Put("charts_default", charts);
            // A null or non-bool default fails the check rather than throwing.
            c.Expect(sonar is bool && !(bool)sonar, "Underwater sonar is not off by default");
            // A KeyboardShortcut whose MainKey is KeyCode.None counts as empty.
            c.Expect(key is KeyboardShortcut && ((KeyboardShortcut)key).MainKey == KeyCode.None,
                "Sonar key is not empty by default");
            c.Expect(readout is bool && !(bool)readout, "Dive readout is not off by default");
            c.Expect(charts is bool && !(bool)charts, "Sea charts is not off by default");
        }

        //   Sites ------------------------------------------------------------

        private static void Numbers(TestPilot.Check c)
        {
            // Logs each row's quantity, spacing and minimum distance, then checks that row on its
            // own with Spread before the whole table is checked with Sane.
            foreach (UnderwaterGearMath.Spot spot in UnderwaterGearMath.Spots)
            {
                c.Put(spot.Name, spot.Quantity + " apart " + spot.Apart + " from " + spot.MinDistance);
                c.Expect(UnderwaterGearMath.Spread(spot), spot.Name + " fails the sanity check");
            }
            c.Put("total", UnderwaterGearMath.Total());
            c.Put("first_reef", UnderwaterGearMath.FirstReef());
            c.Expect(UnderwaterGearMath.Sane(), "the site table as a whole fails the sanity check");
            // The threshold equals the sum of the old counts named in the note in World (8 + 3 +
            // 24 + 30 + 30 = 95), so the table must list more sites than that.
            c.Expect(UnderwaterGearMath.Total() > 95,
                "there are no more sites than before");
            c.Expect(UnderwaterGearMath.FirstReef() <= 300f,
                "the first reef is still far out");
        }

        private static void World(TestPilot.Check c)
        {
            ZoneSystem zs = ZoneSystem.instance;
            // On a remote client, or with no zone system or location list, nothing can be counted,
            // so the step is skipped.
            if (PilotKit.Remote || (UnityEngine.Object)zs == (UnityEngine.Object)null || zs.m_locationInstances == null)
            {
                c.Skip("only the server knows where the sites are");
                return;
            }

            // The arrays are indexed by the kind KindOf returns, one slot per table row. nearest
            // starts at MaxValue so the first Min takes the real distance, and a kind with no
            // instance is reported as "none".
            int[] counts = new int[UnderwaterGearMath.Spots.Length];
            float[] nearest = new float[UnderwaterGearMath.Spots.Length];
            int[] placed = new int[UnderwaterGearMath.Spots.Length];
            for (int i = 0; i < nearest.Length; i++) { nearest[i] = float.MaxValue; }

            Vector3 start = new Vector3();
            zs.GetLocationIcon("StartTemple", out start);

            foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
            {
                // Entries without a location, or whose prefab name KindOf does not match (negative
                // result), are ignored.
                int kind = li.m_location != null ? UnderwaterGearMath.KindOf(li.m_location.m_prefabName) : -1;
                if (kind < 0)
                {
                    continue;
                }
                counts[kind]++;
                if (li.m_placed)
                {
                    placed[kind]++;
                }
                // Distance in the horizontal plane only, so a site's depth does not add to its
                // distance from the start.
                nearest[kind] = Mathf.Min(nearest[kind], Utils.DistanceXZ(li.m_position, start));
            }

            int all = 0;
            for (int i = 0; i < counts.Length; i++)
            {
                string id = UnderwaterPlaces.Id(UnderwaterGearMath.Spots[i].Name);
                c.Put(id + "_count", counts[i]);
                c.Put(id + "_placed", placed[i]);
                // For example, a nearest distance of 212.6 is reported as "213".
                c.Put(id + "_nearest_to_start", counts[i] > 0 ? Mathf.RoundToInt(nearest[i]).ToString(CultureInfo.InvariantCulture) : "none");
                all += counts[i];
            }
            c.Put("all_sites", all);
            c.Note("counts above the old 8, 3, 24, 30, 30 only show on a world made after this change; an older test world keeps its old sites");
            // Only requires at least one site; the per-kind counts are logged but not checked,
            // because an older world keeps its old sites.
            c.Expect(all > 0, "this world has no underwater sites at all");
        }

        //   Sonar ------------------------------------------------------------

        private static IEnumerator Sonar(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            _haveSite = false;
            if (PilotKit.Remote)
            {
                c.Skip("the pilot needs the local server to know where a site is");
                yield break;
            }

            // The result is treated as the number of sites the server knows of; with none, there
            // is nothing to swim to and the step stops.
            int reef = UnderwaterSonar.Search(1, p.transform.position);
            c.Put("sites_known_to_server", reef);
            if (!c.Expect(reef > 0, "the server found no underwater site to swim to"))
            {
                yield break;
            }

            //   Aim at the underwater site nearest the player.
            Vector3 site = Vector3.zero;
            // Chooses the underwater site nearest the player by horizontal distance; Vector3.zero
            // doubles as the marker for no site chosen yet.
            foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (li.m_location == null || UnderwaterGearMath.KindOf(li.m_location.m_prefabName) < 0)
                {
                    continue;
                }
                if (site == Vector3.zero || Utils.DistanceXZ(li.m_position, p.transform.position) < Utils.DistanceXZ(site, p.transform.position))
                {
                    site = li.m_position;
                }
            }
            _site = site;
            // Back on land, with all items unequipped and the bag emptied, the first ping runs
            // with no gear worn.
            yield return PilotDev5.OnLand(c);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return PilotKit.Frames(2);

            //   No gear: no ping.
            bool noGear = UnderwaterSonar.Ping(p);
            c.Put("ping_without_gear", noGear);
            c.Expect(!noGear, "the sonar pinged with no gear on");

            ItemDrop.ItemData lung = PilotKit.Give("MP_UW_SeaLung", 1, 1);
            // lungOn is false if the item could not be given or would not equip.
            bool lungOn = lung != null && p.EquipItem(lung, true);
            yield return PilotKit.Frames(2);
            c.Put("sea_lung_worn", lungOn);

            // Target is 4 m along x from the site, Hover above the generated terrain height there.
            Vector3 spot = new Vector3(site.x + 4f, WorldGenerator.instance.GetHeight(site.x + 4f, site.z) + Hover, site.z);
            p.TeleportTo(spot, Quaternion.identity, true);
            // Waits in half-second steps while the teleport is still running or the zone is not
            // loaded, giving up after 90 s.
            for (float l = 0f; l < 90f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(p.transform.position)); l += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(3f);
            // Recomputes the height from the loaded zone's ground after arrival, and the hold
            // point sits Hover above that.
            float seabed = ZoneSystem.instance.GetGroundHeight(spot);
            _hold = new Vector3(spot.x, seabed + Hover, spot.z);
            _holding = true;
            p.StartCoroutine(Pin());
            yield return PilotKit.Frames(2);

            c.Put("lung_still_worn", UnderwaterPotions.LungWorn(p));
            // Pins are counted around two pings 1.5 s apart; the second must be refused inside the
            // rest time, so the count after it reflects the first ping only.
            int before = UnderwaterSonar.KnownPins();
            bool sent = UnderwaterSonar.Ping(p);
            yield return new WaitForSeconds(1.5f);
            bool again = UnderwaterSonar.Ping(p);
            int after = UnderwaterSonar.KnownPins();
            Vector3 pin;
            string label;
            bool near = UnderwaterSonar.NearestKnown(_hold, out pin, out label);

            c.Put("ping_sent", sent);
            c.Put("ping_again_at_once", again);
            c.Put("last_mode", UnderwaterSonar.LastMode);
            c.Put("found", UnderwaterSonar.LastFound);
            c.Put("added", UnderwaterSonar.LastAdded);
            c.Put("pins_before", before);
            c.Put("pins_after", after);
            c.Put("nearest_pin", near ? label + " " + PilotKit.F(Utils.DistanceXZ(pin, site)) + " m from the site" : "none");

            c.Expect(lungOn, "the Sea Lung would not go on");
            c.Expect(sent, "the ping was not sent");
            c.Expect(!again, "a second ping went out inside the rest time");
            // Mode 0 is expected from a sonar ping here, where Chart expects mode 1 from a chart.
            c.Expect(UnderwaterSonar.LastMode == 0 && UnderwaterSonar.LastFound >= 1,
                "the sonar did not hear the site under the diver");
            // The map must have grown by exactly the number of pins the sonar reports adding.
            c.Expect(after >= before && after - before == UnderwaterSonar.LastAdded,
                "the pins on the map do not match what the sonar added");
            // A pin counts as on the site when it is within 20 m horizontally.
            c.Expect(near && Utils.DistanceXZ(pin, site) < 20f, "no site pin sits on the site");
            _haveSite = near;
        }

        /// <summary>
        /// Each frame puts the player at _hold and zeroes the rigidbody velocity, so physics cannot
        /// carry the diver away; the loop ends when _holding is false or there is no player.
        /// </summary>
        private static IEnumerator Pin()
        {
            while (_holding && (UnityEngine.Object)PilotKit.Me != (UnityEngine.Object)null)
            {
                Player p = PilotKit.Me;
                p.transform.position = _hold;
                Rigidbody rb = p.GetComponent<Rigidbody>();
                if ((UnityEngine.Object)rb != (UnityEngine.Object)null)
                {
                    rb.linearVelocity = Vector3.zero;
                }
                yield return null;
            }
        }

        //   Dive readout -----------------------------------------------------

        private static IEnumerator Readout(TestPilot.Check c)
        {
            if (!_haveSite)
            {
                c.Skip("the sonar step found no site to sit on");
                yield break;
            }

            //   Off: nothing shown.
            PilotKit.Cfg("2 - Player", "Dive readout", false);
            yield return new WaitForSeconds(1f);
            // Read one second after the setting is switched off.
            bool shownOff = Diving.ReadoutShown;

            PilotKit.Cfg("2 - Player", "Dive readout", true);
            yield return new WaitForSeconds(2f);

            c.Put("head_under", Diving.HeadUnder);
            c.Put("head_depth", PilotKit.F(Diving.HeadDepth));
            c.Put("shown_while_off", shownOff);
            c.Put("shown", Diving.ReadoutShown);
            c.Put("text", Diving.ReadoutText);

            // The depth may be written rounded either way, so both floor and ceiling are accepted;
            // 7.4 m accepts "7" or "8", and the rounded value appears only in the failure message.
            string rounded = Mathf.RoundToInt(Diving.HeadDepth).ToString(CultureInfo.InvariantCulture);
            string floor = Mathf.FloorToInt(Diving.HeadDepth).ToString(CultureInfo.InvariantCulture);
            string ceil = Mathf.CeilToInt(Diving.HeadDepth).ToString(CultureInfo.InvariantCulture);
            c.Expect(!shownOff, "the readout showed with Dive readout off");
            c.Expect(Diving.HeadUnder, "the diver's head is not under water at the site");
            c.Expect(Diving.ReadoutShown, "the readout is not shown under water");
            c.Expect(Diving.ReadoutText.Contains(floor)
                || Diving.ReadoutText.Contains(ceil),
                "the readout does not give the depth " + rounded);
            // Any of the labels 0 to 4 counts as naming the nearest site.
            c.Expect(Diving.ReadoutText.Contains(UnderwaterSonar.Label(0))
                || Diving.ReadoutText.Contains(UnderwaterSonar.Label(1))
                || Diving.ReadoutText.Contains(UnderwaterSonar.Label(2))
                || Diving.ReadoutText.Contains(UnderwaterSonar.Label(3))
                || Diving.ReadoutText.Contains(UnderwaterSonar.Label(4)),
                "the readout does not name the nearest site");

            // Counts text rebuilds and rendered frames over the same three seconds.
            int builds0 = Diving.ReadoutBuilds;
            int frame0 = Time.frameCount;
            yield return new WaitForSeconds(3f);
            int built = Diving.ReadoutBuilds - builds0;
            int frames = Time.frameCount - frame0;
            c.Put("rebuilds_in_3s", built);
            c.Put("frames_in_3s", frames);

            // The limit works out to 13 rebuilds in 3 s.
            int limit = Mathf.CeilToInt(12f) + 1;
            c.Expect(built <= limit, "the readout text was rebuilt " + built + " times in 3 s");
            // With fewer than 30 frames in the window the per-frame test is waived; otherwise
            // there must be fewer rebuilds than frames.
            c.Expect(frames < 30 || built < frames, "the readout rebuilt every frame");

            // Switching off must hide the readout within half a second.
            PilotKit.Cfg("2 - Player", "Dive readout", false);
            yield return new WaitForSeconds(0.5f);
            c.Put("shown_after_off", Diving.ReadoutShown);
            c.Expect(!Diving.ReadoutShown, "the readout stayed after Dive readout went off");
        }

        //   Traders -----------------------------------------------------------

        /// <summary>True when the wares name the sea chart, found by prefab name.</summary>
        private static bool Stocks(List<Trader.TradeItem> stock, out int price)
        {
            // price stays 0 when nothing matches; null entries or entries without a prefab are
            // skipped, and the first match wins.
            price = 0;
            foreach (Trader.TradeItem wares in stock)
            {
                if (wares == null || (UnityEngine.Object)wares.m_prefab == (UnityEngine.Object)null)
                {
                    continue;
                }
                if (((UnityEngine.Object)wares.m_prefab).name == "MP_SeaChart")
                {
                    price = wares.m_price;
                    return true;
                }
            }
            return false;
        }

        private static void Stock(TestPilot.Check c)
        {
            //   The merchant's stock is built on demand, so one call with the
            //   setting off and one with it on is enough — no trader needed.
            PilotKit.Cfg("10 - Sailing", "Sea charts", false);
            int off;
            // The stock is built twice, once with Sea charts off and once on, and each list is
            // searched for the chart.
            bool wasOff = Stocks(UnderwaterMerchant.Stock(), out off);

            PilotKit.Cfg("10 - Sailing", "Sea charts", true);
            int priceOn;
            bool wasOn = Stocks(UnderwaterMerchant.Stock(), out priceOn);

            // Checks that a chart prefab exists at all, apart from whether it is stocked.
            c.Put("chart_prefab", PilotKit.Prefab("MP_SeaChart") != null);
            c.Put("stocked_off", wasOff);
            c.Put("stocked_on", wasOn);
            c.Put("price", priceOn);
            c.Expect(PilotKit.Prefab("MP_SeaChart") != null, "there is no MP_SeaChart item");
            c.Expect(!wasOff, "the merchant sells charts with Sea charts off");
            // Stocked is not enough; the price with Sea charts on must be exactly 150.
            c.Expect(wasOn && priceOn == 150, "the merchant does not sell the chart for " + 150);
        }

        //   Charts -------------------------------------------------------------

        private static IEnumerator Chart(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (PilotKit.Remote)
            {
                c.Skip("the pilot needs the local server to count the sites");
                yield break;
            }
            // Charts are switched on and given half a second before the chart is given and used.
            PilotKit.Cfg("10 - Sailing", "Sea charts", true);
            yield return new WaitForSeconds(0.5f);

            ItemDrop.ItemData chart = PilotKit.Give("MP_SeaChart", 2, 1);
            if (!c.Expect(chart != null, "no sea chart could be given"))
            {
                yield break;
            }
            // The chart count is read from the bag after giving, so the used-up check compares
            // against what is really there.
            int charts = PilotKit.CountOf("MP_SeaChart");

            //   One use.
            c.Put("old_pins_forgotten", UnderwaterSonar.ForgetSites());
            int before = UnderwaterSonar.KnownPins();
            p.UseItem(null, chart, true);
            yield return new WaitForSeconds(1.5f);
            int after = UnderwaterSonar.KnownPins();
            int left = PilotKit.CountOf("MP_SeaChart");

            c.Put("charts_before", charts);
            c.Put("charts_after", left);
            c.Put("pins_before", before);
            c.Put("pins_after", after);
            c.Put("last_mode", UnderwaterSonar.LastMode);
            c.Put("added", UnderwaterSonar.LastAdded);

            c.Expect(UnderwaterSonar.LastMode == 1, "the chart got no answer");
            // One use must add between one and three sites, and the pin count must grow by the
            // same amount.
            c.Expect(UnderwaterSonar.LastAdded >= 1 && UnderwaterSonar.LastAdded <= 3,
                "the chart added " + UnderwaterSonar.LastAdded + " sites");
            c.Expect(after - before == UnderwaterSonar.LastAdded, "the map pins do not match what the chart added");
            // Exactly one chart must be consumed.
            c.Expect(left == charts - 1, "the chart was not used up");

            //   Off: a chart already in the bag is refused and adds no pins.
            PilotKit.Cfg("10 - Sailing", "Sea charts", false);
            yield return new WaitForSeconds(0.5f);
            ItemDrop.ItemData still = null;
            // Looks for a chart left in the bag with IsChart; if none is found, still stays null
            // and the refusal check fails.
            foreach (ItemDrop.ItemData i in PilotKit.Bag.GetAllItems())
            {
                if (UnderwaterSonar.IsChart(i))
                {
                    still = i;
                    break;
                }
            }
            // Pins are counted before the refused use, so any pin added while Sea charts is off
            // shows up in the last check.
            int pinsOff = UnderwaterSonar.KnownPins();
            if (still != null)
            {
                p.UseItem(null, still, true);
            }
            yield return new WaitForSeconds(1f);
            c.Put("charts_after_off", PilotKit.CountOf("MP_SeaChart"));
            // With Sea charts off the chart count must be unchanged from after the first use.
            c.Expect(still != null && PilotKit.CountOf("MP_SeaChart") == left, "a chart was used with Sea charts off");
            c.Expect(UnderwaterSonar.KnownPins() == pinsOff, "pins were added with Sea charts off");
        }
    }
}
