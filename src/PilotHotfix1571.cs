/*
 * Runs checks for one hotfix against the live game session. Register adds the suite to
 * TestPilot.Suites under "hotfix1571". When the suite runs, All sets the world to day and waits
 * two seconds. It then runs the four checks one after another, and each check records values with
 * Put and asserts with Expect. The blast furnace check changes the shared prefab's smelt time and
 * two production settings. It ends by setting both multipliers to 1 and running TuneSmelter again.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotHotfix1571
    {
        private const string S = "hotfix1571";

        internal static void Register()
        {
            TestPilot.Suites[S] = t => All(t);
        }

        private static IEnumerator All(TestPilot t)
        {
            // Sets day first, and the wait gives the world two seconds to settle before any check
            // reads game state.
            PilotDev5.Day();
            yield return new WaitForSeconds(2f);
            yield return t.Run(S, "mossheart recipe fits the four panel slots", Mossheart);
            yield return t.Run(S, "burst length reaches a friend and keeps the own cooldown logic", Burst);
            yield return t.Run(S, "admin panel refuses devcommands when it is not a click on the open panel", Devcommands);
            yield return t.Run(S, "speed multipliers never push a smelt under one second", Smelt);
        }

        private static void Mossheart(TestPilot.Check c)
        {
            ObjectDB odb = ObjectDB.instance;
            Recipe r = null;
            if (odb != null)
            {
                // Takes the first recipe whose item is named MP_Mossheart and ignores the rest, so
                // a duplicate recipe would never be inspected.
                foreach (Recipe rec in odb.m_recipes)
                {
                    if (rec != null && rec.m_item != null && rec.m_item.name == "MP_Mossheart") { r = rec; break; }
                }
            }
            if (r == null) { c.Skip("no Mossheart recipe this session, Mosskin boss was off at start"); return; }
            c.Put("requirements", r.m_resources.Length);
            foreach (Piece.Requirement req in r.m_resources) c.Put("req_" + req.m_resItem.name, req.m_amount);
            c.Expect(r.m_resources.Length == 4, "the Mossheart has four requirements, found " + r.m_resources.Length);
            c.Expect(!System.Array.Exists(r.m_resources, rr => rr.m_resItem.name == "FineWood"), "fine wood is gone from the recipe");
            c.Expect(r.m_minStationLevel == 4, "still a level four workbench recipe");
            // Only records how many requirement slots are needed with no crafting station, as a
            // diagnostic; nothing asserts on it.
            int slotsFree = CysaRa.Patches.RequirementSlotPatches.Needed(r, 1, null);
            c.Put("panel_slots_needed_no_station", slotsFree);
        }

        private static void Burst(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Cfg's boolean result is treated as whether the named setting exists and took the
            // given value. A false result skips the check rather than failing it.
            bool on = PilotKit.Cfg("6 - World", "Passive boss powers", true);
            bool burst = PilotKit.Cfg("6 - World", "Passive boss power burst", true);
            bool len = PilotKit.Cfg("6 - World", "Passive boss power burst seconds", 30);
            if (p == null || !(on && burst && len)) { c.Skip("no player or the passive power settings are missing"); return; }
            int id = "GP_Eikthyr".GetStableHashCode();
            SEMan s = p.GetSEMan();
            // Clears any running effect first, so the add below starts a fresh one and its
            // duration reflects the burst setting, not a leftover timer.
            s.RemoveStatusEffect(id, true);
            StatusEffect got = s.AddStatusEffect(id, true, 0, 0f, -1);
            c.Put("friend_ttl", got != null ? got.m_ttl : -1f);
            // The upper bound of 30.01 gives a little slack for float rounding around the
            // 30-second burst length set above.
            c.Expect(got != null && got.m_ttl > 0f && got.m_ttl <= 30.01f, "a power received from a friend lasts the burst length, got " + (got != null ? got.m_ttl : -1));
            s.RemoveStatusEffect(id, true);
            // Simulates the player's own use of the power, as opposed to the copy added directly
            // above. The return value is only recorded.
            p.SetGuardianPower("GP_Eikthyr");
            bool ok = p.ActivateGuardianPower();
            StatusEffect own = s.GetStatusEffect(id);
            c.Put("own_ttl", own != null ? own.m_ttl : -1f);
            c.Put("activate_returned", ok);
            c.Expect(own != null && own.m_ttl > 0f && own.m_ttl <= 30.01f, "the own activation also lasts the burst length, got " + (own != null ? own.m_ttl : -1));
            s.RemoveStatusEffect(id, true);
        }

        private static void Devcommands(TestPilot.Check c)
        {
            // Forces cheats off so the check starts from a known state; passing requires the flag
            // to still be off after the call.
            Terminal.m_cheat = false;
            bool was = Terminal.m_cheat;
            // Calls with the panel as the source while the test runner, not a click, drives it.
            // The panel's open state is recorded so a failure can be read.
            AdminTools.Execute("devcommands", AdminTools.Source.Panel);
            c.Put("open", AdminPanel.IsOpen);
            c.Put("cheat_after", Terminal.m_cheat);
            c.Expect(!was && !Terminal.m_cheat, "devcommands stayed off after the panel was asked to run it with the panel closed");
        }

        private static void Smelt(TestPilot.Check c)
        {
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("blastfurnace") : null;
            Smelter s = pf != null ? pf.GetComponent<Smelter>() : null;
            MethodInfo tune = AccessTools.Method(typeof(CysaRa.Patches.ProductionPatches), "TuneSmelter");
            if (s == null || tune == null) { c.Skip("no blast furnace prefab or no TuneSmelter"); return; }
            // The prefab's current value is kept so the last expectation can compare against it.
            float baseSpp = s.m_secPerProduct;
            bool a = PilotKit.Cfg("5 - Production", "Smelter speed multiplier", 50f);
            bool b = PilotKit.Cfg("5 - Production", "Blast furnace speed multiplier", 50f);
            // TuneSmelter is private, so it is reached by reflection and invoked statically on the
            // prefab's Smelter, which changes that shared component.
            tune.Invoke(null, new object[] { s });
            float fast = s.m_secPerProduct;
            PilotKit.Cfg("5 - Production", "Smelter speed multiplier", 1f);
            PilotKit.Cfg("5 - Production", "Blast furnace speed multiplier", 1f);
            tune.Invoke(null, new object[] { s });
            float slow = s.m_secPerProduct;
            c.Put("settings_set", a && b);
            c.Put("original", baseSpp);
            c.Put("at_50x50", fast);
            c.Put("back_at_1x1", slow);
            c.Expect(a && b, "both speed settings could be set");
            // Without a floor, a speedup of 50 alone would turn a 30-second smelt into 0.6 s.
            c.Expect(fast >= 1f, "at 50 x 50 the smelt time is not under one second, got " + fast);
            // This holds only if TuneSmelter works from the base time each call, not from the
            // already shortened value left by the 50 x 50 run.
            c.Expect(Mathf.Abs(slow - baseSpp) < 0.001f, "at 1 x 1 the smelt time is the game's own again");
        }
    }
}
