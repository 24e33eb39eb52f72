using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Test suite ("saddlegate1117") for the dragon saddle gate.
    /// Scenario: with the setting on, every Dragon saddle recipe opens without
    /// the Queen; off again, the Queen gates the saddle as before. Every wild
    /// dragon always drops its egg.
    /// </summary>
    internal static class PilotSaddleGate
    {
        private const string S = "saddlegate1117";
        private const string Features = "0 - Features";
        private const string Setting = "Dragon saddle without the Queen";
        private const string Queen = "defeated_queen";

        // the features the saddle needs, turned on for the test
        private static readonly string[] Needs = new string[]
            { "Mounts", "Wild dragons", "Baby dragons", "Dragon riding" };

        internal static void Register()
        {
            // The suite runs only when started by its key, so nothing here touches the world until
            // then.
            TestPilot.Suites[S] = t => All(t);
        }

        private static IEnumerator All(TestPilot t)
        {
            // The setting is read before anything is changed so it can be put back at the end, and
            // the first check also needs it to prove the default is off.
            object start = PilotKit.CfgGet(Features, Setting);
            Dictionary<string, object> before = new Dictionary<string, object>();
            foreach (string d in Needs)
            {
                // A null read is put back as false at the end.
                before[d] = PilotKit.CfgGet(Features, d);
                PilotKit.Cfg(Features, d, true);
            }
            bool hadQueen = ZoneSystem.instance != null &&
                            ZoneSystem.instance.GetGlobalKey("defeated_queen");
            // the setting has to act while the Queen reads as unbeaten, on a world
            // that has beaten her the saddle opens either way
            if (hadQueen) ZoneSystem.instance.RemoveGlobalKey("defeated_queen");
            // One second lets the feature toggles settle before the first check reads them.
            yield return new WaitForSeconds(1f);

            yield return t.Run(S, "the setting starts off and without the Queen the Dragon saddle stays out of the forge",
                c => StartsOff(c, start), 30f);
            yield return t.Run(S, "on, the Dragon saddle can be forged without the Queen",
                c => TurnedOn(c), 30f);
            yield return t.Run(S, "off again, the Queen gates the Dragon saddle again",
                c => OffAgain(c), 30f);
            yield return t.Run(S, "every wild dragon drops its egg every time",
                c => Eggs(c), 30f);

            // back to where the world was
            PilotKit.Cfg(Features, Setting, start ?? false);
            foreach (KeyValuePair<string, object> f in before) PilotKit.Cfg(Features, f.Key, f.Value ?? false);
            if (hadQueen && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey("defeated_queen");
        }

        // the setting can take a moment to come back from the server, so the
        // state is polled rather than trusting a fixed wait
        private static IEnumerator Set(TestPilot.Check c, bool on)
        {
            yield return PilotKit.ServerCfg(Features, Setting, on,
                () => WildDragonRide.QueenWaived == on, c);
            // Polls for at most 5 seconds in quarter steps, 20 tries, then moves on either way so
            // the check itself reports a setting that never arrived.
            for (float w = 0f; w < 5f && WildDragonRide.QueenWaived != on; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(0.5f);
            // Follow is called after the wait so the recipes are rebuilt from the settled setting,
            // not the old one.
            WildDragonRide.Follow();
        }

        private static bool Forgeable(TestPilot.Check c, string tag)
        {
            // counted off the recipes that were built this session, the same
            // check under both settings states proves the toggle is what moves the door
            int openN = 0, builtN = 0;
            foreach (MountKind k in WildDragonRide.Kinds)
            {
                // Kinds whose recipe was never built are skipped, so a half built set cannot read
                // as open.
                if (k.Crafted == null) continue;
                builtN++;
                if (k.Crafted.m_enabled) openN++;
            }
            c.Put(tag + "_saddle_recipes_open", openN.ToString() + " of " + builtN.ToString());
            c.Expect(builtN > 0, "no Dragon saddle recipe was made, so Mounts or Dragon riding was off when the game started");
            // True only when at least one recipe exists and all of them are open, so zero built of
            // zero never passes.
            return builtN > 0 && openN == builtN;
        }

        private static IEnumerator StartsOff(TestPilot.Check c, object start)
        {
            c.Put("setting_now", start);
            c.Expect(start is bool && !(bool)start, "Dragon saddle without the Queen did not start off");
            yield return Set(c, false);
            c.Put("riding_on", WildDragonRide.On);
            c.Expect(WildDragonRide.On, "Dragon riding did not turn on for the test");
            c.Put("queen_beaten", BossGates.Beaten(Queen));
            c.Expect(!BossGates.Beaten(Queen), "the Queen still counts as beaten");
            c.Expect(!WildDragonRide.Unlocked, "the saddle counts as unlocked without the Queen while the setting is off");
            // The result is only logged here; the loop below is what fails the check.
            Forgeable(c, "off");
            // and no recipe can be open behind that, whether or not it was built
            foreach (MountKind k in WildDragonRide.Kinds)
            {
                if (k.Crafted == null || !k.Crafted.m_enabled) continue;
                c.Expect(false, "the " + k.Creature + " saddle can be forged without the Queen while the setting is off");
                break;
            }
        }

        private static IEnumerator TurnedOn(TestPilot.Check c)
        {
            yield return Set(c, true);
            c.Put("queen_beaten", BossGates.Beaten(Queen));
            c.Expect(WildDragonRide.Unlocked, "the saddle is still locked with the setting on");
            c.Expect(Forgeable(c, "on"), "the Dragon saddle cannot be forged without the Queen with the setting on");
        }

        private static IEnumerator OffAgain(TestPilot.Check c)
        {
            yield return Set(c, false);
            c.Expect(!WildDragonRide.Unlocked, "the saddle stayed unlocked after turning the setting off");
            bool anyOpen = false;
            foreach (MountKind k in WildDragonRide.Kinds)
                if (k.Crafted != null && k.Crafted.m_enabled) anyOpen = true;
            c.Put("off_again_any_open", anyOpen);
            c.Expect(!anyOpen, "a Dragon saddle recipe stayed open after turning the setting off");
            // and the vanilla gate itself still works once the key is there
            if (ZoneSystem.instance != null)
            {
                // The key is set and removed inside this check so the world leaves it as it came
                // in; the saved key is restored only after all checks.
                ZoneSystem.instance.SetGlobalKey(Queen);
                WildDragonRide.Follow();
                c.Expect(Forgeable(c, "queen_set"),
                    "beating the Queen no longer opens the Dragon saddle");
                ZoneSystem.instance.RemoveGlobalKey(Queen);
                WildDragonRide.Follow();
            }
        }

        private static IEnumerator Eggs(TestPilot.Check c)
        {
            int checkedN = 0;
            foreach (WildDragonKind kind in WildDragons.Kinds)
            {
                GameObject prefab = PilotKit.Prefab(kind.Prefab);
                CharacterDrop cd = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
                if (cd == null) { c.Put(kind.Key, "no dragon"); continue; }
                checkedN++;
                CharacterDrop.Drop drop = cd.m_drops != null
                    ? cd.m_drops.Find(d => d.m_prefab != null && d.m_prefab.name == kind.Egg) : null;
                c.Put(kind.Key, drop != null
                    ? "egg chance " + PilotKit.F(drop.m_chance)
                      + ", " + drop.m_amountMin + " to " + drop.m_amountMax
                      + ", one per player " + drop.m_onePerPlayer
                    : "no egg in the drop list");
                // A chance of 1 and at least one egg means the drop never fails, and the egg
                // prefab must also be registered.
                c.Expect(drop != null && drop.m_chance >= 1f && (drop.m_amountMin >= 1) &&
                    PilotKit.Prefab(kind.Egg) != null,
                    "the " + kind.Key + " dragon does not always drop its egg");
            }
            c.Put("dragons_checked", checkedN);
            c.Expect(checkedN > 0, "no wild dragon was found");
            yield break;
        }
    }
}
