/*
 * Registers a test suite that gives each qualifying legendary weapon to the player, raises its
 * growth through six share values, and records the heirloom tier computed and the tier shown at
 * each step, with PilotSoak.Vista views along the way. Suite saves two world config values, forces
 * both on, runs One for each weapon with a 120 second limit, and then restores the saved values.
 * One expects the last step to report tier 5, then unequips the weapon, empties the bag and turns
 * god mode off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    // Runs every weapon through its paces: one of each, through all six tiers.
    internal static class PilotHeirloomTiers
    {
        private const string S = "heirloomtiers";

        /// <summary>
        /// Growth share for each tier index; index 0 is never applied, so tier 0 checks the weapon
        /// as given.
        /// </summary>
        private static readonly float[] Shares = { 0f, 0.12f, 0.30f, 0.55f, 0.80f, 1f };

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        // MP_HEIRLOOM_ONLY=Id,Id scopes a run to a few weapons.
        private static List<string> Weapons()
        {
            string only = System.Environment.GetEnvironmentVariable("MP_HEIRLOOM_ONLY");
            // A null set means no filter; entries are split on commas and not trimmed.
            HashSet<string> pick = string.IsNullOrEmpty(only) ? null : new HashSet<string>(only.Split(','));
            // Legends are reduced to distinct prefab names, so two legends on one prefab give a
            // single run.
            return SupporterLegendaries.All
                .Where(l => l != null && !l.Worn && !l.Gear && !string.IsNullOrEmpty(l.Prefab)
                    && !l.Id.EndsWith("_test") && (pick == null || pick.Contains(l.Id)))
                .Select(l => l.Prefab).Distinct().ToList();
        }

        private static IEnumerator Suite(TestPilot t)
        {
            PilotDev5.Day();
            // Both values are read before being overwritten so they can be restored after every
            // weapon has run.
            object looks = PilotKit.CfgGet("6 - World", "Heirloom looks");
            object dormant = PilotKit.CfgGet("6 - World", "Legendaries start dormant");
            PilotKit.Cfg("6 - World", "Heirloom looks", true);
            PilotKit.Cfg("6 - World", "Legendaries start dormant", true);

            List<string> all = Weapons();
            yield return t.Run(S, "weapons found", c => { c.Put("count", all.Count); });
            // Tests the value read before the override, so it fails when the setting was already
            // on or was not a bool.
            yield return t.Run(S, "off by default", c => c.Expect(looks is bool && !(bool)looks, "Heirloom looks should start off"));

            foreach (string prefab in all)
            {
                // A fresh local per pass gives each lambda its own prefab.
                string name = prefab;
                yield return t.Run(S, name + " tiers", c => One(c, name), 120f);
            }

            PilotKit.ClearBag();
            // The fallbacks apply when a read returned null.
            PilotKit.Cfg("6 - World", "Heirloom looks", looks ?? false);
            PilotKit.Cfg("6 - World", "Legendaries start dormant", dormant ?? true);
        }

        // Six shares walked up one at a time, with a held and a close look at each tier,
        // and from tier three on a swing as well.
        private static IEnumerator One(TestPilot.Check c, string prefab)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 30f, p);

            ItemDrop.ItemData it = PilotKit.Give(prefab, 1, 1);
            if (!c.Expect(it != null, "could not give " + prefab)) yield break;
            Legend l = SupporterLegendaries.Of(it);
            if (!c.Expect(l != null, prefab + " is not a legend")) yield break;
            string id = l.Id;
            c.Put("legend", id);
            p.EquipItem(it, true);
            PilotKit.Aim(Vector3.forward);

            List<string> seen = new List<string>();
            for (int tier = 0; tier < Shares.Length; tier++)
            {
                // For example, tier 2 sets the growth share to 0.30.
                if (tier > 0) LegendGrowth.Set(it, Shares[tier]);
                yield return new WaitForSeconds(0.8f);
                int got = LegendHeirloom.Tier(it);
                // Takes the higher of the two TierShown results.
                int shown = Mathf.Max(LegendHeirloomLook.TierShown(true), LegendHeirloomLook.TierShown(false));
                // Each entry pairs the computed and shown tier, such as "3:3".
                seen.Add(got + ":" + shown);

                yield return PilotSoak.Vista("heir_" + id + "_t" + tier + "_held", Vector3.zero, 25, 2.4f, 0.2f, c, p.transform, 1.2f);
                yield return PilotSoak.Vista("heir_" + id + "_t" + tier + "_close", LegendHeirloomLook.WeaponAt(p), 25, 1.1f, 0.15f, c, null, 1.25f);

                // A swing is captured only when no attack is running and StartAttack succeeds.
                if (tier >= 3 && !p.InAttack() && p.StartAttack(null, false))
                {
                    yield return new WaitForSeconds(0.28f);
                    yield return PilotSoak.Vista("heir_" + id + "_t" + tier + "_swing", Vector3.zero, 35, 3f, 0.4f, c, p.transform, 1.2f);
                    yield return new WaitForSeconds(1.2f);
                }
            }
            c.Put("tiers", string.Join(",", seen.ToArray()));
            // Passes only when all six steps were recorded and the last computed tier is 5.
            c.Expect(seen.Count == 6 && seen[5].StartsWith("5:"), id + " did not reach Mythic: " + string.Join(",", seen.ToArray()));
            p.UnequipItem(it, true);
            PilotKit.ClearBag();
            p.SetGodMode(false);
        }
    }
}
