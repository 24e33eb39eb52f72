/*
 * Drives an automated check that the pilot player can buy from and sell to a village trader. Trade
 * looks for an MP_VillageTrader within 150 m. Failing that, it reads coordinates from the
 * console's "villages list" output, or falls back to Place. Place switches the needed world
 * settings on as host, then prefers a known village and otherwise asks OldPlaces to create one,
 * teleporting through Go and polling until a trader appears. Settings changed by Turn go into two
 * parallel lists that Restore rolls back once Suite's run ends; Placed keeps the spot Place last
 * reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Takes the pilot to a village trader and buys and sells with it
    /// </summary>
    internal static class PilotVillage
    {
        /// <summary>
        /// Reset to the zero vector at the start of every Place call, so zero means the last Place
        /// reached no village.
        /// </summary>
        internal static Vector3 Placed;

        /// <summary>
        /// Delegate for ZoneSystem.IsZoneGenerated(Vector2s), fetched through SafeAccess. Known
        /// checks it for null, and when it is null every unplaced village counts as waiting.
        /// </summary>
        static readonly Func<ZoneSystem, Vector2s, bool> ZoneMade =
            SafeAccess.Call<Func<ZoneSystem, Vector2s, bool>>(typeof(ZoneSystem),
                "IsZoneGenerated", new Type[]{ typeof(Vector2s) });

        internal static void Register()
        {
            // Registers Suite under the key "village" in TestPilot.Suites.
            TestPilot.Suites["village"] = Suite;
        }

        /// <summary>
        /// Returns the nearest MP_VillageTrader strictly closer than radius, or null. Starting b at
        /// radius means anything at or beyond it is never picked.
        /// </summary>
        internal static Trader FindTrader(Vector3 at, float radius)
        {
            Trader best = null;
            float b = radius;
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Trader>())
            {
                if (t == null) continue;
                if (Utils.GetPrefabName(t.gameObject) != "MP_VillageTrader") continue;
                float d = Vector3.Distance(t.transform.position, at);
                if (d < b) { b = d; best = t; }
            }
            return best;
        }

        /// <summary>
        /// Finds the MP_Village location nearest to at on the XZ plane within the given distance.
        /// The zero vector doubles as "not found", so the result comes from comparing spot against
        /// it.
        /// </summary>
        static bool VillageNear(Vector3 at, float within, out Vector3 spot)
        {
            spot = Vector3.zero;
            float best = within;
            foreach (var kv in ZoneSystem.instance.m_locationInstances)
            {
                var li = kv.Value;
                if (li.m_location == null || li.m_location.m_prefabName != "MP_Village") continue;
                float d = Utils.DistanceXZ(li.m_position, at);
                if (d < best) { best = d; spot = li.m_position; }
            }
            return spot != Vector3.zero;
        }

        /// <summary>
        /// Parallel lists: entry i holds a {section, key} pair and the value that setting had
        /// before Turn changed it.
        /// </summary>
        static readonly List<string[]> Switched = new List<string[]>();
        static readonly List<object> SwitchedFrom = new List<object>();

        /// <summary>
        /// Reads OldPlaces' Waiting list by reflection and reports the Spot of the first entry
        /// whose Here flag is true.
        /// </summary>
        static bool Waiting(out Vector3 spot)
        {
            spot = Vector3.zero;
            var list = Traverse.Create(typeof(OldPlaces)).Field("Waiting").GetValue() as IList;
            if (list == null) return false;
            foreach (var w in list)
            {
                var tr = Traverse.Create(w);
                if (tr.Field("Here").GetValue<bool>())
                {
                    spot = tr.Field("Spot").GetValue<Vector3>();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only acts when the setting is off. A key whose current value reads as null, or a write
        /// that returns false, is left unrecorded, so Restore never touches it.
        /// </summary>
        static void Turn(TestPilot.Check c, string key, bool on)
        {
            if (on) return;
            object from = PilotKit.CfgGet("6 - World", key);
            if (from == null) return;
            if (!PilotKit.Cfg("6 - World", key, true)) return;
            Switched.Add(new []{ "6 - World", key });
            SwitchedFrom.Add(from);
            string so;
            // Appends the key to a comma-separated note, e.g. "Village, New places in old worlds"
            // after both calls.
            c.Put("switched_on_for_the_test", (c.Data.TryGetValue("switched_on_for_the_test", out so) ? so + ", " : "") + key);
        }

        internal static void Restore()
        {
            // Walks backwards, so if one key was recorded twice the earliest saved value is
            // written last.
            for (int i = Switched.Count - 1; i >= 0; i--)
                PilotKit.Cfg(Switched[i][0], Switched[i][1], SwitchedFrom[i]);
            Switched.Clear();
            SwitchedFrom.Clear();
        }

        /// <summary>
        /// Sorts MP_Village instances into three groups: built (placed), waiting (unplaced in an
        /// ungenerated zone) and stuck (unplaced in a generated zone). Only built and waiting ones
        /// above water level can be chosen.
        /// </summary>
        static bool Known(Vector3 home, TestPilot.Check c, out Vector3 spot)
        {
            spot = Vector3.zero;
            int built = 0, waiting = 0, stuck = 0;
            float bestd = float.MaxValue;
            bool bestBuilt = false;
            var z = ZoneSystem.instance;
            foreach (var kv in z.m_locationInstances)
            {
                var li = kv.Value;
                if (li.m_location == null || li.m_location.m_prefabName != "MP_Village") continue;
                bool gen = ZoneMade != null && ZoneMade(z, kv.Key);
                bool ok;
                if (li.m_placed) { built++; ok = true; }
                else if (!gen)  { waiting++; ok = true; }
                else { stuck++; ok = false; }
                if (!ok) continue;
                if (li.m_position.y < z.m_waterLevel) continue;
                float d = Utils.DistanceXZ(li.m_position, home);
                // A built village always beats a waiting one; within the same group the nearer one
                // wins. Example: waiting at 100 m is taken, then built at 900 m replaces it, then
                // waiting at 50 m is ignored.
                if ((li.m_placed && !bestBuilt) || (li.m_placed == bestBuilt && d < bestd))
                { bestd = d; bestBuilt = li.m_placed; spot = li.m_position; }
            }
            c.Put("villages_in_world", built + " built, " + waiting + " waiting in land nobody walked, " + stuck
                + " stuck in explored land"
                + (spot != Vector3.zero ? ", going to the " + (bestBuilt ? "built" : "waiting") + " one "
                    + Mathf.RoundToInt(bestd) + " m away" : ""));
            return spot != Vector3.zero;
        }

        internal static IEnumerator Place(TestPilot.Check c)
        {
            Placed = Vector3.zero;
            Player p = PilotKit.Me;
            Vector3 home = p.transform.position;
            if (ZNet.instance.IsServer())
            {
                // Only the host may flip the world settings, so Turn is called only on the server.
                Turn(c, "Village", Village.On);
                Turn(c, "New places in old worlds", OldPlaces.On);
            }
            c.Put("place_village_on", Village.On.ToString() + ", new places " + OldPlaces.On);
            if (!ZNet.instance.IsServer())
            {
                c.Put("place_skipped", "a joined player cannot switch the Village setting on or place a village, the host has to");
                yield break;
            }
            if (!Village.On || !OldPlaces.On)
            {
                c.Put("place_skipped", "the Village or New places in old worlds setting did not switch on");
                yield break;
            }
            Vector3 known;
            if (Known(home, c, out known))
            {
                // Lands 3 m above the terrain height at the known spot, then gives the trader up
                // to 30 one-second polls to appear within 150 m.
                yield return Go(new Vector3(known.x, WorldGenerator.instance.GetHeight(known.x, known.z) + 3f, known.z));
                float w0 = 0;
                while (w0 < 30f && FindTrader(p.transform.position, 150f) == null) { yield return new WaitForSeconds(1f); w0 += 1f; }
                if (FindTrader(p.transform.position, 150f) != null) { Placed = known; c.Put("place_trader", true); yield break; }
                c.Put("known_village_trader", "none within 150 m after 30 s at " + known.ToString("F0"));
                // No trader showed up, so the pilot returns home and Place falls through to asking
                // OldPlaces for a new village.
                yield return Go(home);
            }
            var reply = OldPlaces.Command(new [] { "places", "here", "village" });
            c.Put("place_asked", TestPilot.Short(string.Join(" | ", reply.ToArray()), 400));
            Vector3 spot = Vector3.zero;
            bool waits = false;
            float w = 0;
            // Polls once a second for up to 60 s. The Waiting check runs first. VillageNear writes
            // zero into spot when it finds nothing, so spot stays zero after a timeout.
            while (w < 60f)
            {
                yield return new WaitForSeconds(1f);
                Vector3 s;
                if (Waiting(out s)) { spot = s; waits = true; break; }
                if (VillageNear(home, 320f, out spot)) break;
                w += 1f;
            }
            c.Put("place_spot", spot != Vector3.zero ? spot.ToString("F0") + (waits ? " waiting for nobody near" : " on the world's list") : "none");
            if (spot == Vector3.zero) yield break;
            if (waits)
            {
                // Flat direction from the spot toward home; if the two are within 1 m on XZ it
                // falls back to Vector3.forward.
                Vector3 dir = (home - spot); dir.y = 0; dir = dir.sqrMagnitude > 1f ? dir.normalized : Vector3.forward;
                // The pilot stands 170 m from the spot on the home side, 2 m above the terrain,
                // and polls for up to 90 s until no Waiting entry reports Here.
                Vector3 near = spot + dir * 170f;
                near.y = WorldGenerator.instance.GetHeight(near.x, near.z) + 2f;
                yield return Go(near);
                float sw = 0f;
                Vector3 left;
                while (sw < 90f && Waiting(out left)) { yield return new WaitForSeconds(1f); sw += 1f; }
                c.Put("place_set_down", !Waiting(out left));
            }
            Vector3 on = new Vector3(spot.x, WorldGenerator.instance.GetHeight(spot.x, spot.z) + 3f, spot.z);
            yield return Go(on);
            w = 0f;
            while (w < 30f && FindTrader(p.transform.position, 150f) == null) { yield return new WaitForSeconds(1f); w += 1f; }
            // Placed is set even if no trader was found; place_trader records whether one was.
            Placed = spot;
            c.Put("place_trader", FindTrader(p.transform.position, 150f) != null);
        }

        /// <summary>
        /// Teleports, then polls every 0.5 s for up to 60 s until teleporting ends and the zone
        /// under the player is loaded. The fixed 4 s wait follows whether or not that happened in
        /// time.
        /// </summary>
        internal static IEnumerator Go(Vector3 to)
        {
            Player p = PilotKit.Me;
            p.TeleportTo(to, p.transform.rotation, true);
            float w = 0f;
            while (w < 60f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(p.transform.position))) { yield return new WaitForSeconds(0.5f); w += 0.5f; }
            yield return new WaitForSeconds(4f);
        }

        static IEnumerator Suite(TestPilot t)
        {
            // Runs the Trade check with 300 passed as its last argument. Restore runs after the
            // run ends, so settings switched by Place go back to their earlier values.
            yield return t.Run("village", "buy and sell at a village trader", delegate(TestPilot.Check c) { return Trade(c); }, 300f);
            Restore();
        }

        static IEnumerator Trade(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Vector3 home = p.transform.position;
            // Starts from an emptied inventory with 999 coins and 3 rubies, so the later counts
            // reflect only the trade.
            PilotKit.ClearBag();
            PilotKit.Give("Coins", 999, 1);
            PilotKit.Give("Ruby", 3, 1);
            c.Put("server", ZNet.instance.IsServer() ? "local" : "remote");
            c.Put("village_on", Village.On);

            // Find the trader near the pilot first.
            Trader trader = FindTrader(p.transform.position, 150f);
            if (trader == null)
            {
                // Otherwise go to the first village in the villages list.
                Console.instance.TryRunCommand("villages list", false, true);
                yield return new WaitForSeconds(4f);
                var buf = Traverse.Create(Console.instance).Field("m_chatBuffer").GetValue<List<string>>();
                string seen = PilotKit.Plain(string.Join("\n", buf.ToArray()));
                // Takes the first "x, z: d m away" line from the cleaned chat buffer. For example,
                // "-1200, 3400: 850 m away" gives x = -1200 and z = 3400, parsed with the
                // invariant culture.
                Match m = Regex.Match(seen, "(-?\\d+), (-?\\d+): (\\d+) m away");
                // Records at most the last 600 characters of the buffer.
                c.Put("villages_list", TestPilot.Short(seen.Substring(Math.Max(0, seen.Length - 600)), 600));
                if (m.Success)
                {
                    float x = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    float z = float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    Vector3 to = new Vector3(x, WorldGenerator.instance.GetHeight(x, z) + 3f, z);
                    c.Put("went_to", x + "," + z);
                    yield return Go(to);
                    // Up to 20 lookups, one second apart, around the listed position.
                    for (int w = 0; w < 20 && trader == null; w++) { trader = FindTrader(p.transform.position, 150f); yield return new WaitForSeconds(1f); }
                }
                else
                {
                    yield return Place(c);
                    trader = FindTrader(p.transform.position, 150f);
                    if (trader == null)
                    {
                        c.Fail("no village position in the villages list, and none could be placed near the tester");
                        yield return Go(home); yield break;
                    }
                }
            }
            if (!c.Expect(trader != null, "no MP_VillageTrader near the village")) { yield return Go(home); yield break; }

            // Stand in front of it.
            Vector3 at = trader.transform.position + trader.transform.forward * 2f;
            at.y += 0.5f;
            p.transform.position = at;
            yield return new WaitForSeconds(3f);
            c.Put("distance_to_trader", Vector3.Distance(p.transform.position, trader.transform.position));

            VillageTrade.Ask(trader);
            yield return new WaitForSeconds(3f);

            // Offers is read by reflection from VillageTrade after Ask and a 3 s wait.
            var offers = Traverse.Create(typeof(VillageTrade)).Field("Offers").GetValue() as IList;
            var got = new List<string>();
            string pick = null; int price = 0;
            int coins0 = PilotKit.CountOf("Coins");
            if (offers != null)
                foreach (var o in offers)
                {
                    string prefab = Traverse.Create(o).Field("Prefab").GetValue<string>();
                    int pr = Traverse.Create(o).Field("Price").GetValue<int>();
                    got.Add(prefab + "@" + pr);
                    // Picks the first non-coin offer priced from 1 to the coins held. With 999
                    // coins, Sword@1200 is skipped and Mead@40 is taken.
                    if (pick == null && prefab != "Coins" && pr > 0 && pr <= coins0) { pick = prefab; price = pr; }
                }
            c.Put("offers", TestPilot.Short(string.Join(",", got.ToArray()), 800));
            if (!c.Expect(pick != null, "the trader offered nothing to buy (" + got.Count + " offers)"))
            { VillageTrade.Closed(); yield return Go(home); yield break; }

            int have0 = PilotKit.CountOf(pick);
            VillageTrade.Buy(pick);
            yield return new WaitForSeconds(4f);
            int have1 = PilotKit.CountOf(pick);
            int coins1 = PilotKit.CountOf("Coins");
            c.Put("bought", pick + " listed at " + price);
            c.Put("bought_count", have0 + " -> " + have1);
            c.Put("coins_after_buy", coins0 + " -> " + coins1);
            // The buy only passes when the item count rose and the coins fell.
            c.Expect(have1 > have0 && coins1 < coins0, "the buy did not go through");

            int ruby0 = PilotKit.CountOf("Ruby");
            // Offers every ruby held, so a successful sale must leave zero rubies and more coins
            // than after the buy.
            VillageTrade.Sell("Ruby", ruby0);
            yield return new WaitForSeconds(4f);
            int ruby1 = PilotKit.CountOf("Ruby");
            int coins2 = PilotKit.CountOf("Coins");
            c.Put("ruby", ruby0 + " -> " + ruby1);
            c.Put("coins_after_sell", coins1 + " -> " + coins2);
            // The trader-buys setting is recorded next to the sale counts.
            c.Put("trader_buys_setting", PilotKit.CfgGet("6 - World", "Village trader buys from players"));
            c.Expect(ruby1 == 0 && coins2 > coins1, "the sale did not go through");
            VillageTrade.Closed();
            yield return Go(home);
            // Clears the inventory again after returning home.
            PilotKit.ClearBag();
        }
    }
}
