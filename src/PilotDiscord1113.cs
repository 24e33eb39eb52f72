/*
 * Registers a suite under "discord1113" that sets the item wear multiplier to 0.5 and the armour
 * one to 4, waits up to five seconds for Game.m_durabilityRate to reach WorldRate × 0.5, then runs
 * Wear and Resources. Wear drains an equipped torch and hits an equipped leather chest twice, once
 * with the exemption list empty and once with both listed, compares the losses, then checks that
 * listing a smith-bonus sword by its shown name removes the bonus, and finally restores config and
 * inventory. Resources collects enabled vegetation entries for copper, tin and silver, applies a
 * "World resource amounts" string through WorldResources.ScaleAmounts and restores it with
 * PutBack. Private game and WorldResources methods are reached through HarmonyLib AccessTools; a
 * missing one makes the check fail.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using CysaRa.Patches;

namespace CysaRa.Content
{
    // Checks the item and armour durability multipliers, the list of items left
    // out of durability changes, and World resource amounts keyed on prefab
    // names and on the names the game shows.
    internal static class PilotDiscord1113
    {
        private const string S = "discord1113";
        /// <summary>
        /// Config section that holds the crafting and inventory settings changed by this suite.
        /// </summary>
        private const string Craft = "9 - Crafting and inventory";

        /// <summary>
        /// AccessTools.Method yields null when a method is not found, which Wear and Resources
        /// check before invoking.
        /// </summary>
        private static readonly MethodInfo Drain = AccessTools.Method(typeof(Humanoid), "DrainEquipedItemDurability");
        private static readonly MethodInfo ArmourWear = AccessTools.Method(typeof(Player), "DamageArmorDurability");
        private static readonly MethodInfo ScaleAmounts = AccessTools.Method(typeof(WorldResources), "ScaleAmounts");
        private static readonly MethodInfo PutBack = AccessTools.Method(typeof(WorldResources), "PutBack");

        internal static void Register()
        {
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            // Durability first, the deposits second.
            PilotKit.Cfg(Craft, "Item durability loss multiplier", 0.5f);
            PilotKit.Cfg(Craft, "Armour durability loss multiplier", 4f);
            // Polls every 0.25 seconds, at most 20 times, until the multiplier shows in the game's
            // wear rate; if it never does, Wear's first expectation reports it.
            for (float w = 0f; w < 5f && !Mathf.Approximately(Game.m_durabilityRate, DurabilityPatches.WorldRate * 0.5f); w += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }

            yield return t.Run(S, "listed items keep the game's own wear and durability", c => Wear(c));
            yield return t.Run(S, "world resource amounts scale the named deposits and put them back", c => Resources(c));
        }

        private static void Wear(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            if (me == null || Drain == null || ArmourWear == null)
            {
                c.Fail("no player or a missing game method");
                return;
            }

            ItemDrop.ItemData torch = PilotKit.Give("Torch");
            ItemDrop.ItemData chest = PilotKit.Give("ArmorLeatherChest");
            ItemDrop.ItemData sword = PilotKit.Give("SwordBronze");
            if (torch == null || chest == null || sword == null)
            {
                c.Fail("could not give the torch, the armour and the sword");
                return;
            }
            me.EquipItem(torch);
            me.EquipItem(chest);

            // The burn-out list is cleared for the test and restored at the end, falling back to
            // the listed default when reading returned null.
            object was = PilotKit.CfgGet(Craft, "Items that burn out");
            PilotKit.Cfg(Craft, "Items that burn out", "");
            float start = Game.m_durabilityRate;
            c.Put("world_rate", PilotKit.F(DurabilityPatches.WorldRate));
            c.Put("rate", PilotKit.F(start));
            string[] lists = { "", "Torch, ArmorLeatherChest" };
            float[] torchLost = new float[2];
            float[] chestLost = new float[2];
            float[] rates = new float[2];
            // Pass 0 runs with no items exempt, pass 1 with the torch and chest exempt.
            for (int i = 0; i < 2; i++)
            {
                PilotKit.Cfg(Craft, "Items left out of durability changes", lists[i]);

                // Resetting to maximum each pass makes the two losses comparable.
                torch.m_durability = torch.GetMaxDurability();
                float before = torch.m_durability;
                Drain.Invoke(me, new object[] { torch, 10f });
                torchLost[i] = before - torch.m_durability;
                // Read after the drain, to show the wear rate was put back after an exempt item.
                rates[i] = Game.m_durabilityRate;

                chest.m_durability = chest.GetMaxDurability();
                before = chest.m_durability;
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 10f;
                ArmourWear.Invoke(me, new object[] { hit });
                chestLost[i] = before - chest.m_durability;

                c.Put("torch_lost_" + i, PilotKit.F(torchLost[i]));
                c.Put("chest_lost_" + i, PilotKit.F(chestLost[i]));
            }
            c.Expect(Mathf.Approximately(start, DurabilityPatches.WorldRate * 0.5f),
                "the item multiplier had not reached the game's wear rate before the test");
            c.Expect(torchLost[0] > 0f, "the torch did not wear at all");
            // An unlisted torch wears at WorldRate × 0.5 and a listed one at WorldRate, so the
            // listed loss must be double, for example 0.5 unlisted against 1.0 listed.
            c.Expect(Mathf.Abs(torchLost[1] - torchLost[0] * 2f) < 0.01f,
                "a listed torch did not wear at the world's own pace");
            c.Expect(Mathf.Approximately(rates[0], start) && Mathf.Approximately(rates[1], start),
                "the wear rate was not put back after the listed torch");
            // With 10 blunt damage the unlisted chest is expected to lose 10 × 0.5 × 4 = 20, and
            // the listed one the plain 10.
            c.Expect(Mathf.Abs(chestLost[0] - 20f) < 0.01f, "unlisted armour did not follow both multipliers");
            c.Expect(Mathf.Abs(chestLost[1] - 10f) < 0.01f, "listed armour did not wear the game's own way");

            // The smith bonus shows with Blacksmithing skill on, and listing the
            // sword by its in-game name keeps it off the bonus.
            PilotKit.Cfg("6 - World", "Blacksmithing skill", true);
            // Sets the custom data under MP_Smith that the bonus is expected to act on, as the
            // check below shows.
            sword.m_customData["MP_Smith"] = "100";
            PilotKit.Cfg(Craft, "Items left out of durability changes", "");
            float boosted = sword.GetMaxDurability();
            // The localized name is the one the player sees, not the prefab name passed to Give.
            string name = Localization.instance.Localize(sword.m_shared.m_name);
            PilotKit.Cfg(Craft, "Items left out of durability changes", name);
            float exempted = sword.GetMaxDurability();
            c.Put("sword_name", name);
            c.Put("sword_boosted", PilotKit.F(boosted));
            c.Put("sword_listed", PilotKit.F(exempted));
            c.Put("sword_base", PilotKit.F(sword.m_shared.m_maxDurability));
            c.Expect(boosted > exempted + 1f, "the smith bonus did not show without the list");
            c.Expect(Mathf.Abs(exempted - sword.m_shared.m_maxDurability) < 0.01f,
                "a sword listed by its shown name kept the smith bonus");
            PilotKit.Cfg("6 - World", "Blacksmithing skill", false);

            PilotKit.Cfg(Craft, "Items left out of durability changes", "");
            // Restores all four crafting settings and removes the given items so later suites
            // start clean.
            PilotKit.Cfg(Craft, "Items that burn out", was ?? "Torch, TorchMist, Sparkler");
            PilotKit.Cfg(Craft, "Item durability loss multiplier", 1f);
            PilotKit.Cfg(Craft, "Armour durability loss multiplier", 1f);
            me.UnequipItem(torch);
            me.UnequipItem(chest);
            me.GetInventory().RemoveItem(torch);
            me.GetInventory().RemoveItem(chest);
            me.GetInventory().RemoveItem(sword);
        }

        /// <summary>
        /// Collects only enabled entries whose prefab name matches exactly; the entries are kept by
        /// reference, so later changes to them can be read through the list.
        /// </summary>
        private static List<ZoneSystem.ZoneVegetation> Entries(string prefab)
        {
            List<ZoneSystem.ZoneVegetation> list = new List<ZoneSystem.ZoneVegetation>();
            foreach (ZoneSystem.ZoneVegetation v in ZoneSystem.instance.m_vegetation)
            {
                if (v != null && v.m_prefab != null && v.m_prefab.name == prefab && v.m_enable)
                {
                    list.Add(v);
                }
            }
            return list;
        }

        // Copper is keyed by its prefab name, tin by the name its HoverText
        // shows, and silver at 0 is left out.
        private static void Resources(TestPilot.Check c)
        {
            if (ZoneSystem.instance == null || ScaleAmounts == null || PutBack == null)
            {
                c.Fail("no zone system or a missing method");
                return;
            }
            List<ZoneSystem.ZoneVegetation> copper = Entries("rock4_copper");
            List<ZoneSystem.ZoneVegetation> tin = Entries("MineRock_Tin");
            List<ZoneSystem.ZoneVegetation> silver = Entries("silvervein");
            c.Put("entries", copper.Count + " copper, " + tin.Count + " tin, " + silver.Count + " silver");
            if (copper.Count == 0 || tin.Count == 0 || silver.Count == 0)
            {
                c.Fail("the game has no copper, tin or silver deposits in its vegetation list");
                return;
            }
            // The tin name is what its HoverText shows once localized, or empty when the prefab
            // has none, which fails the check.
            HoverText hover = tin[0].m_prefab.GetComponent<HoverText>();
            string tinName = hover != null ? Localization.instance.Localize(hover.m_text) : "";
            c.Put("tin_shown", tinName);
            c.Put("tin_tokens", string.Join(", ", WorldResources.ShownTokens(tin[0].m_prefab).ToArray()));
            if (tinName.Length == 0)
            {
                c.Fail("the tin deposit shows no name when you look at it");
                return;
            }

            // Only the first entry of each deposit is recorded and compared.
            float[] before = { copper[0].m_min, copper[0].m_max };
            float[] tinBefore = { tin[0].m_min, tin[0].m_max };

            // Copper is keyed by prefab name, tin by shown name, and silver at 0, which is
            // expected to leave it unplaced.
            PilotKit.Cfg("6 - World", "World resource amounts", "rock4_copper=0.5, " + tinName + "=2, silvervein=0");
            // ScaleAmounts is static, so it is invoked with no target and the zone system as its
            // argument.
            ScaleAmounts.Invoke(null, new object[] { ZoneSystem.instance });
            float[] onCopper = { copper[0].m_min, copper[0].m_max };
            float[] onTin = { tin[0].m_min, tin[0].m_max };
            bool silverOn = silver[0].m_enable;
            // Read before PutBack, which may change it.
            int changed = WorldResources.LastChanged;

            // The values during scaling were captured above, so PutBack runs before the
            // expectations and the vegetation list is restored whatever they find.
            PutBack.Invoke(null, null);

            c.Put("copper", PilotKit.F(before[0]) + ".." + PilotKit.F(before[1]) + " to " + PilotKit.F(onCopper[0]) + ".." + PilotKit.F(onCopper[1]) + ", back " + PilotKit.F(copper[0].m_min) + ".." + PilotKit.F(copper[0].m_max));
            c.Put("tin", PilotKit.F(tinBefore[0]) + ".." + PilotKit.F(tinBefore[1]) + " to " + PilotKit.F(onTin[0]) + ".." + PilotKit.F(onTin[1]));
            c.Put("silver_on_during", silverOn);
            c.Put("silver_on_after", silver[0].m_enable);
            c.Put("changed", changed);

            float minv, maxv;
            // The expected copper range comes from the same WorldResourceMath.Scale at 0.5, so the
            // check follows its rounding.
            WorldResourceMath.Scale(before[0], before[1], 0.5f, out minv, out maxv);
            c.Expect(Mathf.Approximately(onCopper[0], minv) && Mathf.Approximately(onCopper[1], maxv), "copper was not scaled by its prefab name");
            // Tin is set to 2, but only a higher maximum is checked.
            c.Expect(onTin[1] > tinBefore[1] + 0.01f, "tin was not scaled by the name the game shows");
            c.Expect(!silverOn, "silver at 0 was still placed");
            c.Expect(silver[0].m_enable, "silver did not come back after the zone");
            c.Expect(Mathf.Approximately(copper[0].m_max, before[1]) && Mathf.Approximately(tin[0].m_max, tinBefore[1]), "the amounts were not put back after the zone");
            // Clears the setting; the vegetation itself was already restored by PutBack.
            PilotKit.Cfg("6 - World", "World resource amounts", "");
        }
    }
}
