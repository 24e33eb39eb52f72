using System;
using System.Collections;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotShowcase
    {
        internal static bool On;

        internal static void Register()
        {
            TestPilot.Suites["horseshow"] = t => Wrap(t, "horse");
            TestPilot.Suites["dragonshow"] = t => Wrap(t, "dragonwire");
            TestPilot.Suites["furyshow"] = t => Wrap(t, "fury");
        }

        private static IEnumerator Wrap(TestPilot t, string suite)
        {
            // While On is set, Keeps protects the kit from being thrown away; an inner suite that
            // stops early leaves it set.
            On = true;
            Gear();
            yield return new WaitForSeconds(1f);
            // The named suite must already be registered, or the lookup throws when the wrapper
            // runs rather than at registration.
            yield return TestPilot.Suites[suite](t);
            On = false;
        }

        /// <summary>Asked of the pilot before it throws a kit away: the
        /// showcase gear is kept.</summary>
        internal static bool Keeps(ItemDrop.ItemData item)
        {
            // Items with no drop prefab match under an empty name; Kit has no empty entry, so they
            // are not kept.
            var name = (item != null && item.m_dropPrefab != null) ? item.m_dropPrefab.name : "";
            return Array.IndexOf(Kit, name) >= 0;
        }

        internal static void Gear()
        {
            var p = PilotKit.Me;
            if (p == null)
            {
                return;
            }
            foreach (var prefab in Kit)
            {
                // The kit comes at quality 4.
                var it = PilotKit.Give(prefab, 1, 4);
                if (it != null)
                {
                    p.EquipItem(it);
                }
            }
            Plugin.Log.LogInfo("Showcase: the pilot is geared for pictures.");
        }

        // Padded armour, a linen cape, a silver sword and a serpentscale
        // shield at quality 4: a showroom for the kit, not a second test of it.
        private static readonly string[] Kit = {
            "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded",
            "CapeLinen", "SwordSilver", "ShieldSerpentscale" };
    }
}
