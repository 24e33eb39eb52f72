/*
 * Registers a test suite under the key in S and runs two checks in order. The first turns on
 * carried weapons on the body, gives two carried weapons, equips a spear and waits, then reads
 * what CarriedOnBodyShown laid on the player and expects the skinned one to be absent. The second
 * makes six items and runs several left off lists through CarriedOnBody.OffList and KeptOff,
 * comparing the hidden names with an expected set. Both checks use PilotKit for items, the bag and
 * config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A carried hand weapon is laid on the body. A weapon whose mesh is bound to the hands' own skeleton
    /// must never be laid there, so it never shows up under another weapon.
    ///
    /// The left off list is read with plurals and matches words in item names, so "Pickaxe" leaves off the
    /// pickaxes and "Axe" leaves off an axe but not a pickaxe.
    /// </summary>
    internal static class PilotLeftOff1118
    {
        /// <summary>
        /// The same key names the suite in TestPilot.Suites and is passed to every Run.
        /// </summary>
        private const string S = "leftoff1118";

        internal static void Register()
        {
            // Assigning by index replaces any suite already under this key, so calling Register
            // twice does not throw.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "daggers worn on the hands' own bones are never laid on the body, so they never show up under another weapon", c => Skinned(c), 60f);
            yield return t.Run(S, "the left off list matches words in item names, plurals, pickaxes and fishing rods", delegate (TestPilot.Check c)
            {
                Dictionary<string, ItemDrop.ItemData> items = new Dictionary<string, ItemDrop.ItemData>();
                foreach (string name in new string[] { "PickaxeAntler", "PickaxeBronze", "FishingRod", "AxeBronze", "Hammer", "SwordIron" })
                {
                    ItemDrop.ItemData it = PilotKit.Make(name, 1);
                    // Items that PilotKit.Make cannot build are left out, and the next line
                    // reports how many were made; the cases below still run on whatever is there.
                    if (it != null) items[name] = it;
                }
                c.Expect(items.Count == 6, "only " + items.Count + " test items");
                Case(c, items, "Pickaxe", new string[] { "PickaxeAntler", "PickaxeBronze" });
                Case(c, items, "Pickaxes, Fishing rod", new string[] { "PickaxeAntler", "PickaxeBronze", "FishingRod" });
                // A word match, not a substring match, is expected here: "Axe" must hide AxeBronze
                // but leave PickaxeAntler and PickaxeBronze shown.
                Case(c, items, "Axe", new string[] { "AxeBronze" });
                Case(c, items, "Axes", new string[] { "AxeBronze" });
                Case(c, items, "Hammer", new string[] { "Hammer" });
                Case(c, items, "Tool", new string[] { "PickaxeAntler", "PickaxeBronze", "FishingRod", "Hammer" });
                Case(c, items, "One-handed", new string[] { "AxeBronze", "SwordIron" });
                // An empty list must hide nothing.
                Case(c, items, "", new string[0]);
            });
        }

        private static IEnumerator Skinned(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.Cfg("1 - Quality of Life", "Carried weapons on the body", true);
            // The left off list is emptied so no weapon is kept off by name, leaving the skinned
            // check as the only reason the dagger pair could be missing.
            PilotKit.Cfg("1 - Quality of Life", "Carried weapons left off the body", "");
            PilotKit.ClearBag();

            foreach (string name in new string[] { "MP_Legend_QuarizaSecond", "KnifeSkollAndHati", "SwordIron", "AxeBronze" })
            {
                GameObject pf = ObjectDB.instance.GetItemPrefab(name);
                // Records the Skinned result for each prefab, or "missing" when ObjectDB has no
                // such prefab.
                c.Put("skinned " + name, pf != null ? CarriedOnBody.Skinned(pf).ToString() : "missing");
            }
            c.Expect(CarriedOnBody.Skinned(ObjectDB.instance.GetItemPrefab("KnifeSkollAndHati")), "Skoll and Hati do not read as worn on the hands");
            c.Expect(!CarriedOnBody.Skinned(ObjectDB.instance.GetItemPrefab("SwordIron")), "an iron sword reads as worn on the hands");

            ItemDrop.ItemData fury = PilotKit.Give("MP_Legend_QuarizaSecond", 1, 1);
            ItemDrop.ItemData axe = PilotKit.Give("AxeBronze", 1, 1);
            ItemDrop.ItemData held = PilotKit.Give("SpearBronze", 1, 1);
            c.Expect(fury != null && axe != null && held != null, "could not give the test weapons");
            if (held != null) p.EquipItem(held, true);
            // Gives the game time to lay the carried weapons before the body is read.
            yield return new WaitForSeconds(2.5f);

            ZNetView zn = p.GetComponent<ZNetView>();
            // The shown record is read only when the network view is valid; otherwise it is left
            // empty.
            string record = zn != null && zn.IsValid() ? zn.GetZDO().GetString(CarriedOnBody.ShownKey, "") : "";
            CarriedOnBodyShown shown = p.GetComponent<CarriedOnBodyShown>();
            bool furyLaid = false, axeLaid = false;
            if (shown != null)
            {
                foreach (GameObject it in shown.Items)
                {
                    if (it == null) continue;
                    string nm = it.name;
                    // Any laid object with a SkinnedMeshRenderer anywhere below it counts as the
                    // skinned weapon having been laid.
                    furyLaid |= it.GetComponentInChildren<SkinnedMeshRenderer>() != null;
                    // The axe flag is only recorded, never expected, and it also counts an object
                    // named "attach".
                    axeLaid |= nm.IndexOf("Axe", StringComparison.Ordinal) >= 0 || nm == "attach";
                }
                c.Put("laid_items", shown.Items.Count);
            }
            c.Put("shown_record", record);
            c.Put("fury_laid", furyLaid);
            c.Put("axe_laid", axeLaid);
            // Without this check an empty body would make the next expectation pass for no reason.
            c.Expect(shown != null && shown.Items.Count > 0, "nothing was laid on the body, so the check proves nothing");
            c.Expect(!furyLaid, "Fate and Fury was laid on the body and follows the hands");
            if (held != null) p.UnequipItem(held, true);
            PilotKit.ClearBag();
        }

        /// <summary>
        /// For each item, compares KeptOff against the expected set; with list "Axe", a hidden
        /// PickaxeAntler would be reported as "PickaxeAntler hidden".
        /// </summary>
        private static void Case(TestPilot.Check c, Dictionary<string, ItemDrop.ItemData> items, string list, string[] wanted)
        {
            HashSet<string> off = CarriedOnBody.OffList(list);
            HashSet<string> expect = new HashSet<string>(wanted);
            List<string> bad = new List<string>();
            List<string> hidden = new List<string>();
            foreach (KeyValuePair<string, ItemDrop.ItemData> pair in items)
            {
                bool left = CarriedOnBody.KeptOff(pair.Value, off);
                if (left) hidden.Add(pair.Key);
                if (left != expect.Contains(pair.Key))
                    bad.Add(pair.Key + (left ? " hidden" : " shown"));
            }
            c.Put("list '" + list + "'", string.Join(",", hidden.ToArray()));
            c.Expect(bad.Count == 0, "list '" + list + "': " + string.Join(", ", bad.ToArray()));
        }
    }
}
