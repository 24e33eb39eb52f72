/*
 * Registers two TestPilot suites and runs each as a coroutine that records its findings on a Check
 * with Put before asserting with Expect. The conflict suite teleports the player far out and, on
 * the server, makes the next faction event due. It then polls for up to 360 seconds for non-player
 * characters whose ZDO holds a nonzero MP_FactionSide, moving the player once to stand 40 m from
 * the nearest conflict. The village suite finds or places a village trader, empties the
 * server-side purse by reflection, sells three rubies and expects both rubies and coins to be
 * unchanged afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

/// Pilot suites run far from the spawn point: a faction conflict near a teleported player,
/// and a village sale against an empty purse.
namespace CysaRa.Content
{
    internal static class PilotFar
    {
        internal static void Register()
        {
            TestPilot.Suites["conflict"] = Conflict;
            TestPilot.Suites["villageheld"] = Held;
        }

        /// <summary>
        /// Runs Wait as the suite's only check, named far, handing 420 to Run along with it.
        /// </summary>
        private static IEnumerator Conflict(TestPilot t)
        {
            yield return t.Run("far", "faction conflict starts near a far player",
                c => Wait(t, c), 420f);
        }

        // Nearest active conflict within 400 m, read from Factions.Conflicts by reflection.
        private static bool NearestConflict(Vector3 from, out Vector3 at)
        {
            at = Vector3.zero;
            // Conflicts is read through Harmony's Traverse, so any enumerable value works; a null
            // or non-enumerable value makes the method return false with at left at zero.
            var list = Traverse.Create(typeof(Factions)).Field("Conflicts").GetValue() as System.Collections.IEnumerable;
            if (list == null) return false;
            // best keeps its start value only when no conflict passes the 400 m filter. For
            // example, with conflicts at 500 m and 120 m, at becomes the 120 m one and the method
            // returns true; with only the 500 m one it returns false.
            float best = float.MaxValue;
            foreach (var cx in list)
            {
                if (cx == null) continue;
                Vector3 pos = Traverse.Create(cx).Field("Position").GetValue<Vector3>();
                // Distance is measured on the ground plane, so height differences never push a
                // conflict past 400 m.
                float d = Utils.DistanceXZ(pos, from);
                if (d < best && d < 400f) { best = d; at = pos; }
            }
            return best < float.MaxValue;
        }

        private static IEnumerator Wait(TestPilot t, TestPilot.Check c)
        {
            var me = PilotKit.Me;
            // After the settle, the check stops early if the player is not grounded.
            yield return PilotKit.Settle(60f);
            if (!PilotKit.Grounded(c)) yield break;
            Vector3 dest = new Vector3(650f, 0f, 420f);
            // Terrain height plus 2 m keeps the player from landing inside the ground at the fixed
            // far point.
            dest.y = WorldGenerator.instance.GetHeight(dest.x, dest.z) + 2f;
            me.TeleportTo(dest, me.transform.rotation, distantTeleport: true);
            float w = 0f;
            // Waits in half-second steps for at most 60 s, then carries on even if the zone is
            // still not loaded.
            while (w < 60f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(me.transform.position)))
            {
                yield return new WaitForSeconds(0.5f);
                w += 0.5f;
            }
            c.Put("player_at", me.transform.position.ToString());
            c.Put("factions_on", Factions.On);
            // Config and private timers are changed only on the server; on a client the check just
            // records where the player is and whether factions are on.
            if (ZNet.instance.IsServer())
            {
                // -1 is recorded when EventMinutes is null.
                c.Put("event_minutes_was", Factions.EventMinutes != null ? Factions.EventMinutes.Value : -1);
                // Keep the test short: cap the faction event interval at 5 minutes
                if (Factions.EventMinutes == null || Factions.EventMinutes.Value <= 0 || Factions.EventMinutes.Value > 5)
                    PilotKit.Cfg("6 - World", "NPC faction event minutes", 5);
                // End any active random event for the test
                if (RandEventSystem.HaveActiveEvent())
                {
                    c.Put("stopped_event", RandEventSystem.instance.GetActiveEvent()?.m_name ?? "");
                    PilotMore.Cmd("stopevent");
                }
                // Make the next faction check and event due at once
                Traverse.Create(typeof(Factions)).Field("_nextEvent").SetValue(0f);
                Traverse.Create(typeof(Factions)).Field("_nextCheck").SetValue(0f);
            }
            var fighters = new List<Character>();
            t.StartMeasure();
            bool walked = false;
            // w is reused as elapsed time, giving at most 72 polls of 5 s each.
            for (w = 0; w < 360f; w += 5f)
            {
                yield return new WaitForSeconds(5f);
                // walked limits repositioning to the first conflict found, even when the player
                // was already close and did not move.
                if (!walked && NearestConflict(me.transform.position, out Vector3 at))
                {
                    // Stand 40 m from the conflict, facing it
                    Vector3 away2 = me.transform.position - at; away2.y = 0f;
                    // Within 50 m nothing moves. Otherwise the stand point lies 40 m from the
                    // conflict toward the player: player at (100,0,0), conflict at origin gives a
                    // stand at (40,y,0), facing back along -away2 toward the conflict.
                    if (away2.magnitude > 50f)
                    {
                        Vector3 stand = at + (away2.sqrMagnitude > 0.01f ? away2.normalized : Vector3.forward) * 40f;
                        stand.y = WorldGenerator.instance.GetHeight(stand.x, stand.z) + 1.5f;
                        c.Put("conflict_at", at.ToString());
                        c.Put("walked_to", stand.ToString());
                        me.TeleportTo(stand, Quaternion.LookRotation(-away2.normalized), distantTeleport: false);
                    }
                    walked = true;
                }
                // A fighter is any non-player character with a valid ZNetView whose ZDO has a
                // nonzero MP_FactionSide.
                fighters = Character.GetAllCharacters().Where(ch => ch != null && !(ch is Player)
                    && ch.GetComponent<ZNetView>() != null && ch.GetComponent<ZNetView>().IsValid()
                    && ch.GetComponent<ZNetView>().GetZDO().GetInt("MP_FactionSide", 0) != 0).ToList();
                if (fighters.Count > 0)
                {
                    // The wait comes before the check, so a fighter found on the first poll
                    // records 5.
                    c.Put("seconds_until_seen", w + 5f);
                    // Give more fighters time to arrive, then count again
                    yield return new WaitForSeconds(10f);
                    fighters = Character.GetAllCharacters().Where(ch => ch != null && !(ch is Player)
                        && ch.GetComponent<ZNetView>() != null && ch.GetComponent<ZNetView>().IsValid()
                        && ch.GetComponent<ZNetView>().GetZDO().GetInt("MP_FactionSide", 0) != 0).ToList();
                    break;
                }
            }
            // Copies each measured value from StopMeasure into the check.
            foreach (var kv in t.StopMeasure()) c.Put(kv.Key, kv.Value);
            c.Put("fighters_seen", fighters.Count);
            c.Put("event_active_at_end", RandEventSystem.HaveActiveEvent());
            // -1 is recorded when Conflicts is not an ICollection.
            c.Put("conflicts_running", Traverse.Create(typeof(Factions)).Field("Conflicts")
                .GetValue() is System.Collections.ICollection col ? col.Count : -1);
            // Expect returns false on failure, and the fighter breakdown is then skipped.
            if (!c.Expect(fighters.Count > 0, "no faction fighters came near the player in 6 minutes"))
            {
                yield break;
            }
            // A humanoid holding only its unarmed weapon counts as unarmed
            int tameable = 0, companionSet = 0, unarmed = 0, breeding = 0;
            var names = new List<string>();
            foreach (var ch in fighters)
            {
                string pn = Utils.GetPrefabName(ch.gameObject);
                int side = ch.GetComponent<ZNetView>().GetZDO().GetInt("MP_FactionSide", 0);
                bool tame = ch.GetComponent<Tameable>() != null;
                bool companion = ch.GetComponent<CompanionBehaviour>() != null;
                bool breed = ch.GetComponent<Procreation>() != null;
                Humanoid h = ch as Humanoid;
                // Non-humanoids count as armed, so only humanoids can add to unarmed.
                bool armed = h == null || (h.GetCurrentWeapon() != null && h.GetCurrentWeapon() != h.m_unarmedWeapon?.m_itemData);
                if (tame) tameable++;
                if (companion) companionSet++;
                if (breed) breeding++;
                if (h != null && !armed) unarmed++;
                names.Add(pn + " side " + side + " level " + ch.GetLevel()
                    + (tame ? " TAMEABLE" : "") + (companion ? " COMPANION" : "") + (breed ? " BREEDS" : "")
                    + (h != null && !armed ? " UNARMED" : "") + " at " + Mathf.RoundToInt(Vector3.Distance(ch.transform.position, me.transform.position)) + " m");
            }
            // Only the first 30 fighters are listed, but the counts cover all of them.
            c.Put("fighters", string.Join("; ", names.Take(30).ToArray()));
            c.Put("tameable", tameable);
            c.Put("companion_behaviour", companionSet);
            c.Put("can_breed", breeding);
            c.Put("unarmed_humanoids", unarmed);
            c.Expect(tameable == 0, tameable + " faction fighters are tameable on the client");
            c.Expect(companionSet == 0, companionSet + " faction Vikings carry CompanionBehaviour on the client");
            // A Note rather than an Expect, so unarmed fighters never fail the check.
            if (unarmed > 0) c.Note(unarmed + " humanoid fighters hold no weapon right now (may be between draws)");
        }

        private static IEnumerator Held(TestPilot t)
        {
            yield return t.Run("far", "village sale with an empty purse keeps the goods",
                c => Sale(c), 260f);
            // Runs after the check has finished, whether it passed or failed.
            PilotVillage.Restore();
        }

        private static IEnumerator Sale(TestPilot.Check c)
        {
            var me = PilotKit.Me;
            // The bag is cleared first, so the Ruby and Coins counts below reflect only this test.
            PilotKit.ClearBag();
            PilotKit.Give("Ruby", 3, 1);
            // Looks among loaded traders for the MP_VillageTrader prefab; if none is loaded, the
            // player is sent to a fixed spot and the search repeats once a second for up to 20 s.
            var trader = UnityEngine.Object.FindObjectsOfType<Trader>().FirstOrDefault(x => Utils.GetPrefabName(x.gameObject) == "MP_VillageTrader");
            if (trader == null)
            {
                var at = new Vector3(-250f, 0f, -122f); at.y = WorldGenerator.instance.GetHeight(at.x, at.z) + 3f;
                me.TeleportTo(at, me.transform.rotation, distantTeleport: true);
                float tw = 0f;
                while (tw < 60f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(me.transform.position))) { yield return new WaitForSeconds(0.5f); tw += 0.5f; }
                for (tw = 0f; tw < 20f && trader == null; tw += 1f) { yield return new WaitForSeconds(1f);
                    trader = UnityEngine.Object.FindObjectsOfType<Trader>().FirstOrDefault(x => Utils.GetPrefabName(x.gameObject) == "MP_VillageTrader"); }
            }
            // As a last resort a village is placed and a trader searched for within 150 m of the
            // player.
            if (trader == null) yield return PilotVillage.Place(c);
            if (trader == null) trader = PilotVillage.FindTrader(me.transform.position, 150f);
            if (!c.Expect(trader != null, "no village trader")) yield break;
            // Puts the player 2 m in front of the trader and 0.5 m up before asking to trade.
            me.transform.position = trader.transform.position + trader.transform.forward * 2f + Vector3.up * 0.5f;
            yield return new WaitForSeconds(3); VillageTrade.Ask(trader); yield return new WaitForSeconds(3);
            // Only the server holds the purse, so only the server empties it for the check
            var purseField = Traverse.Create(typeof(VillageTrade)).Field("_purse");
            // -1 marks a client run, which the purse_before line reports as held by the server.
            int purseWas = ZNet.instance.IsServer() ? purseField.GetValue<int>() : -1;
            if (ZNet.instance.IsServer()) purseField.SetValue(0);
            c.Put("purse_before", purseWas >= 0 ? purseWas + ", emptied for the check" : "held by the server, not emptied");
            int coins0 = PilotKit.CountOf("Coins");
            VillageTrade.Sell("Ruby", 3);
            yield return new WaitForSeconds(5);
            // Restore the purse, keeping any coins added to it since
            if (ZNet.instance.IsServer())
            {
                c.Put("purse_after", purseField.GetValue<int>());
                // For example, a purse of 120 that reads 0 after the sale goes back to 120; one
                // that reads 150 stays at 150.
                purseField.SetValue(Mathf.Max(purseWas, purseField.GetValue<int>()));
            }
            int ruby = PilotKit.CountOf("Ruby"); int coins = PilotKit.CountOf("Coins");
            c.Put("ruby_after", ruby); c.Put("coins", coins0 + " -> " + coins);
            c.Put("distance_from_origin", new Vector2(me.transform.position.x, me.transform.position.z).magnitude);
            // Passes only when all three rubies are still in the bag and the coin count has not
            // changed.
            c.Expect(ruby == 3 && coins == coins0, "with an empty purse the rubies did not come back (" + ruby + " rubies, coins " + coins0 + " -> " + coins + ")");
            // Closes the trade and clears the bag so no rubies or coins carry into later suites.
            VillageTrade.Closed();
            PilotKit.ClearBag();
        }
    }
}
