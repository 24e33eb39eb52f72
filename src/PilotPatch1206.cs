using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// The patch pilots.
//
// vaultf9 checks that vault gear, applied in place while the game is running, shows in the F9 item list
// (AdminPanel.Items) and in the item browser's catalogue (ItemIndex). The lists are also read while the
// slot's name is empty, to prove the check can go either way.
//
// sliders1205 checks that the plant grow time and world spawn rate settings hold the values in the config.

namespace CysaRa.Content
{
    internal static class PilotPatch1206
    {
        internal static void Register()
        {
            TestPilot.Suites["vaultf9"] = VaultF9;
            TestPilot.Suites["sliders1205"] = Sliders;
        }

        // ----- the pilots -----

        private static IEnumerator VaultF9(TestPilot t)
        {
            yield return t.Run(
                "vaultf9",
                "vault gear filled in place shows in the F9 item list and the item browser after the pack is applied, no restart",
                new Func<TestPilot.Check, IEnumerator>(c => FilledInPlace(c)),
                120f);
        }

        private static IEnumerator Sliders(TestPilot t)
        {
            yield return t.Run(
                "sliders1205",
                "plant grow time 100 and world spawn rate 0.01 hold from the config",
                c => SliderValues(c));
        }

        // ----- the lists the pilot reads -----

        /// <summary>
        /// The F9 item list, as "prefab|name" rows read from AdminPanel.Items.
        /// </summary>
        private static List<string> F9Names(MethodInfo items)
        {
            List<string> names = new List<string>();
            // A call that does not return an enumerable gives an empty list, so nothing is found.
            System.Collections.IEnumerable rows = items.Invoke(null, null) as System.Collections.IEnumerable;
            if (rows == null)
            {
                return names;
            }
            foreach (object row in rows)
            {
                Type kind = row.GetType();
                // Each row must carry public Prefab and Name fields. Their types are read by
                // reflection because the row type is not named here.
                names.Add((string)kind.GetField("Prefab").GetValue(row) + "|" + (string)kind.GetField("Name").GetValue(row));
            }
            return names;
        }

        /// <summary>Found under the prefab from the name the game shows for it, which is what a player looks for.</summary>
        private static bool F9Finds(MethodInfo items, string prefab, string shown)
        {
            // The prefab must match exactly, with the bar so that one prefab name cannot match the
            // start of a longer one. The shown name only has to appear somewhere in the row,
            // ignoring case.
            return F9Names(items).Any(row => row.StartsWith(prefab + "|", StringComparison.Ordinal)
                                             && row.IndexOf(shown, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The item browser's catalogue, looked up by prefab and matched on the shown name.
        /// </summary>
        private static bool BrowserFinds(string prefab, string shown)
        {
            // The catalogue is built before the lookup, which matters after Forget has cleared it.
            ItemIndex.Ready();
            ItemIndex.Entry entry;
            return ItemIndex.ById.TryGetValue(prefab, out entry)
                   && entry.Name.IndexOf(shown, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ----- the vault pass -----

        private static IEnumerator FilledInPlace(TestPilot.Check c)
        {
            // These members are reached by reflection because they may not be public. Any missing
            // one ends the case with a failed check.
            MethodInfo items = AccessTools.Method(typeof(AdminPanel), "Items");
            MethodInfo apply = AccessTools.Method(typeof(VaultPack), "Apply");
            FieldInfo active = AccessTools.Field(typeof(VaultPack), "_active");
            if (!c.Expect(items != null && apply != null && active != null,
                    "AdminPanel.Items, VaultPack.Apply or VaultPack._active not found"))
            {
                yield break;
            }

            // The first filled vault gear slot in this game.
            GameObject prefab = null;
            foreach (GearKind kind in VaultGear.Kinds)
            {
                // Slots are counted from 1 up to Count, so Current and Prefabs are indexed from 1.
                // The first filled slot found is kept.
                for (int s = 1; s <= kind.Count && prefab == null; s++)
                {
                    if (kind.Current[s] != null && kind.Prefabs[s] != null)
                    {
                        prefab = kind.Prefabs[s];
                    }
                }
            }
            if (!c.Expect(prefab != null, "no vault gear slot is filled in this game"))
            {
                yield break;
            }

            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            string token = shared.m_name;
            // The shown name is taken before the name is emptied, so the searches below always
            // look for the real name.
            string shown = ItemIndex.Local(token);
            int before = ObjectDB.instance.m_items.Count;

            c.Put("gear", prefab.name);
            c.Put("shown_name", shown);
            c.Put("items_before", before.ToString(CultureInfo.InvariantCulture));

            bool foundBefore = F9Finds(items, prefab.name, shown);
            bool browserBefore = BrowserFinds(prefab.name, shown);
            c.Put("found_at_start", "f9 " + foundBefore + ", browser " + browserBefore);

            // The slot's name is emptied and the cached lists forgotten, so the item should drop out of both.
            shared.m_name = "";
            ItemIndex.Forget();
            AdminPanel.ForgetIcons();
            bool foundEmpty = F9Finds(items, prefab.name, shown);
            bool browserEmpty = BrowserFinds(prefab.name, shown);
            c.Put("found_while_empty", "f9 " + foundEmpty + ", browser " + browserEmpty);
            // If the item were still listed with an empty name, the later finds could not prove
            // that applying the pack is what brought it back.
            c.Expect(!foundEmpty && !browserEmpty, "an empty slot should not be listed, so the setup did not take");
            yield return null;

            // The name is filled back in place.
            shared.m_name = token;

            // The active vault pack is applied again while the game runs.
            apply.Invoke(null, new object[] { active.GetValue(null), true });
            yield return new WaitForSeconds(1f);

            c.Put("items_after", ObjectDB.instance.m_items.Count.ToString(CultureInfo.InvariantCulture));
            // The item count is only reported. The checks below depend on the finds, not on the
            // count.
            c.Put("count_moved", (ObjectDB.instance.m_items.Count != before).ToString());

            bool foundAfter = F9Finds(items, prefab.name, shown);
            bool browserAfter = BrowserFinds(prefab.name, shown);
            c.Put("found_after_apply", "f9 " + foundAfter + ", browser " + browserAfter);
            c.Expect(foundAfter, "the F9 item list does not find " + shown + " after the pack was applied");
            c.Expect(browserAfter, "the item browser does not find " + shown + " after the pack was applied");
        }

        // ----- item 2 -----

        /// <summary>
        /// Plant grow time and world spawn rate, read from the config, in force, and after the spawn
        /// rate's clamp.
        /// </summary>
        private static void SliderValues(TestPilot.Check c)
        {
            float plantFile = Plugin.PlantGrowTimeMultiplier.LocalValue;
            float plantRun = Plugin.PlantGrowTimeMultiplier.Value;
            float spawnFile = WorldSpawnRate.Rate.LocalValue;
            float spawnRun = WorldSpawnRate.Rate.Value;

            // When the clamped property is not found, -1 is reported and the clamp check fails.
            PropertyInfo clamped = AccessTools.Property(typeof(WorldSpawnRate), "Value");
            float spawnClamped = clamped != null ? (float)clamped.GetValue(null) : -1f;
            c.Put("plant_config", plantFile.ToString("0.###", CultureInfo.InvariantCulture));
            c.Put("plant_in_force", plantRun.ToString("0.###", CultureInfo.InvariantCulture));
            c.Put("spawn_config", spawnFile.ToString("0.###", CultureInfo.InvariantCulture));
            c.Put("spawn_in_force", spawnRun.ToString("0.###", CultureInfo.InvariantCulture));
            c.Put("spawn_after_clamp", spawnClamped.ToString("0.###", CultureInfo.InvariantCulture));

            // The file value and the value in force are checked apart, so a value that reads from
            // the file but is not applied still fails.
            c.Expect(Mathf.Approximately(plantFile, 100f), "Plant grow time multiplier reads " + plantFile + " from the config, not 100");
            c.Expect(Mathf.Approximately(plantRun, 100f), "Plant grow time multiplier in force is " + plantRun + ", not 100");
            c.Expect(Mathf.Approximately(spawnFile, 0.01f), "World spawn rate multiplier reads " + spawnFile + " from the config, not 0.01");
            c.Expect(Mathf.Approximately(spawnRun, 0.01f), "World spawn rate multiplier in force is " + spawnRun + ", not 0.01");
            c.Expect(Mathf.Approximately(spawnClamped, 0.01f), "World spawn rate after its clamp is " + spawnClamped + ", not 0.01");
        }
    }
}
