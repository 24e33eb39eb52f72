/*
 * Fires a colour's great power twice, first with Lantern Calm bypassed and then with it on, and
 * photographs each cast for the colours in Colours. Each run runs the same steps: equip a ring,
 * set its colour, stand a Troll 9 m out, fill the charge, cast, take two shots, then list the
 * bright lights near the player. LanternCalm.Bypass is a shared static flag that each run sets at
 * its start and clears at its end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Each colour's great power is fired and photographed once with Lantern
    // Calm bypassed and once with it on, and the lights still burning near
    // the player are listed.
    internal static class PilotRingCalm
    {
        internal static void Register()
        {
            TestPilot.Suites["ringcalm"] = Calm;
        }

        private const string S = "ringcalm";

        /// <summary>
        /// Indexes into LanternRing.Names; the order sets the order of the runs.
        /// </summary>
        private static readonly int[] Colours = { 3, 6, 0 };

        private static IEnumerator Calm(TestPilot t)
        {
            foreach (int colour in Colours)
            {
                int col = colour;
                yield return t.Run(S, LanternRing.Names[col] + " great power before", (c) => Fire(c, col, "before"), 90f);
                yield return t.Run(S, LanternRing.Names[col] + " great power after", (c) => Fire(c, col, "after"), 90f);
            }
            // Leaves Calm on once all six runs are done.
            LanternCalm.Bypass = false;
        }

        private static IEnumerator Fire(TestPilot.Check c, int colour, string when)
        {
            // Only the exact string "before" bypasses Calm; any other value leaves it on.
            LanternCalm.Bypass = when == "before";
            Player p = PilotKit.Me;
            ItemDrop.ItemData ring = p.GetInventory().GetAllItems().FirstOrDefault(delegate (ItemDrop.ItemData i) { return LanternRing.IsRing(i); })
                                     ?? PilotKit.Give("MP_LanternRing_Green", 1, 1);
            LanternRing.SetColour(p, colour, false);
            if (!ring.m_equipped) p.EquipItem(ring, true);
            PilotRingLooks.Back();
            PilotDev5.ClearAround(p.transform.position, 30f, null);
            yield return new WaitForSeconds(1.5f);

            Character foe = PilotDev5.Foe("Troll", 9f, 0f);
            yield return new WaitForSeconds(0.5f);
            if (foe != null) PilotDev5.Face(p, foe.transform.position);
            // A full charge and an empty readiness table let the power fire at once, even straight
            // after the previous run cast it.
            LanternCharge.Fill(ring, 1000f);
            // the readiness timer is private, so clear it by reflection
            PilotDev5.Get<Dictionary<string, float>>(typeof(LanternPowers), "Ready")?.Clear();

            string id;
            PilotRings.CastSlot(p, colour, 10, out id);
            c.Put("power", id);
            // For example, colour 3 in the "before" run gives "ringvfx3-" plus the lowercased
            // name, the power id and "-before", then "-a" or "-b".
            string name = "ringvfx3-" + LanternRing.Names[colour].ToLowerInvariant() + "-" + id + "-" + when;
            yield return new WaitForSeconds(0.5f);
            yield return PilotDev5.Shot(name + "-a", c);
            yield return new WaitForSeconds(0.6f);
            yield return PilotDev5.Shot(name + "-b", c);

            // anything lit near the player: a second burst, an orb left
            // floating, a spread, or a beacon that has not expired.
            List<string> live = new List<string>();
            foreach (Light l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (l == null || !l.enabled || l.intensity <= 0.2f) continue;
                // 2500 is 50 squared, so only lights within 50 m are kept.
                if ((l.transform.position - p.transform.position).sqrMagnitude >= 2500f) continue;
                live.Add(l.name + " i" + l.intensity.ToString("F1") + " r" + l.range.ToString("F0"));
            }
            c.Put("lights", string.Join(" | ", live.ToArray()));

            // A power still held is dropped and lasting ones are ended, so the next run starts
            // with nothing lit.
            if (LanternPowers.Holding(id)) PilotDev5.Call(typeof(LanternPowers), "Drop", new object[] { p });
            yield return new WaitForSeconds(3f);
            LanternPowers.EndLasting(p);
            if (foe != null) PilotKit.Remove(foe.gameObject);
            PilotDev5.ClearAround(p.transform.position, 30f, null);
            LanternCalm.Bypass = false;
            yield return new WaitForSeconds(1f);
        }
    }
}
