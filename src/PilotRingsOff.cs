/*
 * Registers a suite under the key "ringsoff" that, with the Lantern Ring setting off, looks for
 * ring content left in the world. It counts altar ZDOs and loaded altar objects, looks for the
 * rune hearth in the Hammer's piece table and checks the charge bar, then takes a screenshot. When
 * the rings are on, it records a single skipped check and stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Checks that a world with the Lantern Ring off carries none of what it puts there.
    /// </summary>
    internal static class PilotRingsOff
    {
        private const string S = "ringsoff";

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            if (LanternRing.On)
            {
                yield return t.Run(S, "rings are off", c =>
                {
                    c.Skip("Lantern Ring is on in this config; run this suite with the rings off");
                });
                yield break;
            }

            // Sets daytime and waits three seconds before the checks.
            PilotDev5.Day();
            yield return new WaitForSeconds(3f);

            yield return t.Run(S, "no ring altar in the world", c =>
            {
                int prefab = "MP_LanternAltar".GetStableHashCode();
                var dormant = new List<ZDO>();
                int cursor = 0;
                if (ZDOMan.instance != null)
                {
                    // Calls the iterator again and again until it returns true; each call adds
                    // matches to dormant and moves cursor forward.
                    while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("MP_LanternAltar", dormant, ref cursor)) { }
                }
                int andis = dormant.Count;
                c.Put("altar_zdos", andis);

                // Counts loaded network objects whose ZDO prefab hash matches the altar.
                int live = UnityEngine.Object.FindObjectsOfType<ZNetView>().Count(v => v != null && v.IsValid() && v.GetZDO().GetPrefab() == prefab);
                c.Put("altar_loaded", live);

                // Both the stored altar count and the loaded altar count must be zero.
                c.Expect(andis <= 0 && live == 0, "a ring altar stands in the world with the rings off");
            });

            yield return t.Run(S, "no rune hearth in the hammer", c =>
            {
                var tool = ObjectDB.instance.GetItemPrefab("Hammer");
                // Yields null when the Hammer prefab is missing, and the piece count is then
                // recorded as -1.
                PieceTable pieces = tool != null ? tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
                bool has = pieces != null && pieces.m_pieces.Any(g => g != null && g.name == "MP_RuneHearth");
                c.Put("hammer_pieces", pieces != null ? pieces.m_pieces.Count : -1);
                c.Expect(!has, "the rune hearth is in the hammer menu with the rings off");
            });

            yield return t.Run(S, "no charge bar", c =>
            {
                // Reads LanternCharge's private _bar field through the PilotDev5 helper.
                GameObject bar = PilotDev5.Get<GameObject>(typeof(LanternCharge), "_bar");
                c.Put("bar_exists", bar != null);
                // Passes when the bar does not exist or is not active in the hierarchy.
                c.Expect(bar == null || !bar.activeInHierarchy, "the ring charge bar shows with the rings off");
            });

            yield return t.Run(S, "screenshot", c => PilotDev5.Shot("rings_off_hud", c), 30f);
        }
    }
}
