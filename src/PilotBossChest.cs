/*
 * Registers four test suites under the keys of TestPilot.Suites, each a coroutine that sets
 * options through PilotKit.Cfg and runs named checks through t.Run. The chest suite spawns
 * Eikthyr, damages it until it is dead, waits, then compares the containers and item drops near
 * the death spot with a snapshot taken before spawning, once with the chest setting on and once
 * with it off. The offering suite works on an inactive OfferingBowl built in code, the idol suite
 * counts entries in freshly rolled drop lists, and the cutscene suite reads BossDirector flags
 * after flipping settings. Each suite leaves the settings it touched at off, zero or empty when it
 * finishes.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content;

// The boss loot chest, the boss offering bowls, the idols from bosses and two star creatures, and skip cutscenes.
// Bosses are hit through Damage until they die, and what lands near where they died is read.
internal static class PilotBossChest
{
    internal static void Register()
    {
        TestPilot.Suites["bosschest"] = Chest;
        TestPilot.Suites["bossofferings"] = Offerings;
        TestPilot.Suites["idoldrops"] = Idols;
        TestPilot.Suites["skipcutscenes"] = Cutscenes;
    }

    // --- 1 boss loot chest ---------------------------------------------------------------------------

    private static IEnumerator Chest(TestPilot t)
    {
        // No idols in this suite.
        PilotKit.Cfg("6 - World", "Idols from bosses", 0);
        PilotKit.Cfg("6 - World", "Boss loot in a chest", true);
        // Lets one frame pass after the setting changes before the first run starts.
        yield return null;

        yield return t.Run("bosschest", "eikthyr loot lands in a chest", c => KillAndLook(c, "Eikthyr", true), 180f);
        // Runs between the two kills and again after the second one.
        yield return PilotLegend.ClearArea(40f);
        PilotKit.Cfg("6 - World", "Boss loot in a chest", false);
        yield return null;
        yield return t.Run("bosschest", "off leaves eikthyr loot on the ground", c => KillAndLook(c, "Eikthyr", false), 120f);
        yield return PilotLegend.ClearArea(40f);
    }

    // Hit the boss until it dies and read what lands near where it died.
    private static IEnumerator KillAndLook(TestPilot.Check c, string prefab, bool chest)
    {
        yield return PilotDev5.OnLand(c);
        var me = PilotKit.Me;
        var ahead = PilotKit.Ahead(10f, 0f);
        // Snapshot taken before the boss exists, so anything already here is left out later. Drops
        // use a 30 radius around the spawn point, wider than the 20 read around the death spot, so
        // older items still count as old if the boss moved a little before dying.
        var boxesBefore = PilotKit.Near<Container>(ahead, 20f);
        var lyingBefore = PilotKit.Near<ItemDrop>(ahead, 30f);
        c.Put("lying_before", lyingBefore.Count);

        var bossGo = PilotKit.Spawn(prefab, ahead, 1);
        var boss = bossGo != null ? bossGo.GetComponent<Character>() : null;
        if (!c.Expect(boss != null, prefab + " could not be spawned"))
        {
            yield break;
        }

        var died = boss.transform.position;
        // At most 60 hits, half a second apart, so about 30 seconds. The loop stops once the boss
        // reports dead or its object has been destroyed, which Unity's null check also catches.
        // died is updated before each hit, so it keeps the last position where the boss was seen
        // alive.
        for (var i = 0; i < 60 && boss != null && !boss.IsDead(); i++)
        {
            died = boss.transform.position;
            boss.Damage(PilotKit.Hit(me, 50000f, 0f, HitData.HitType.PlayerHit));
            yield return new WaitForSeconds(.5f);
        }

        // Gives the drops, and any chest, time to appear before the area is read.
        yield return new WaitForSeconds(12f);

        // Only containers absent from the earlier snapshot that have an inventory count as chests
        // made by the kill.
        var boxes = PilotKit.Near<Container>(died, 20f).Where(b => !boxesBefore.Contains(b) && b.GetInventory() != null).ToList();
        var lying = PilotKit.Near<ItemDrop>(died, 20f).Where(d => !lyingBefore.Contains(d)).ToList();
        c.Put("ground_names", string.Join(", ", lying.Select(d => Utils.GetPrefabName(d.gameObject)).ToArray()));

        // Total number of items across all new chests, summed with NrOfItems.
        var stored = boxes.Sum(b => b.GetInventory().NrOfItems());
        // Written to the log only, so a failed run can be read alongside whether the death spot
        // was over water. No check depends on it.
        c.Put("over_water", BossChest.OverWater(died, out _));
        c.Put("boxes", boxes.Count);
        c.Put("box_names", string.Join(", ", boxes.Select(b => Utils.GetPrefabName(b.gameObject)).ToArray()));
        c.Put("stored", stored);
        c.Put("on_ground", lying.Count);
        c.Put("in_boxes", string.Join(", ", boxes.SelectMany(b => b.GetInventory().GetAllItems())
            .Select(d => (d.m_dropPrefab != null ? d.m_dropPrefab.name : d.m_shared.m_name) + " x" + d.m_stack).ToArray()));

        if (chest)
        {
            c.Expect(boxes.Count >= 1 && boxes.Count <= 4, "want 1 to 4 new chests, got " + boxes.Count);
            // Every new box must be the wooden chest prefab.
            c.Expect(boxes.All(b => Utils.GetPrefabName(b.gameObject) == "piece_chest_wood"), "a box that is not a wooden chest on land");
            c.Expect(stored > 0, "nothing went into the chest");
            c.Expect(lying.Count == 0, lying.Count + " thing(s) still on the ground");
            // The trophy is found by the item's drop prefab name starting with Trophy, compared
            // ordinally.
            c.Expect(boxes.SelectMany(b => b.GetInventory().GetAllItems()).Any(d => d.m_dropPrefab != null && d.m_dropPrefab.name.StartsWith("Trophy", System.StringComparison.Ordinal)), "no trophy in the chest");
        }
        else
        {
            c.Expect(boxes.Count == 0, "a chest appeared with the setting off");
            c.Expect(lying.Count > 0, "nothing dropped on the ground");
        }

        // Removes only what this kill produced, so the next run starts from the same ground.
        foreach (var b in boxes)
        {
            PilotKit.Remove(b.gameObject);
        }

        foreach (var d in lying)
        {
            PilotKit.Remove(d.gameObject);
        }
    }

    // --- 2 boss offering bowls -----------------------------------------------------------------------

    private static IEnumerator Offerings(TestPilot t)
    {
        yield return t.Run("bossofferings", "set and cleared", c => Bowl(c));
    }

    // The setting replaces the bowl's offering, and clearing it puts the game's own offering back.
    // The bowl's object stays inactive while this runs.
    private static void Bowl(TestPilot.Check c)
    {
        var boss = PilotKit.Prefab("Eikthyr");
        var game = ObjectDB.instance.GetItemPrefab("TrophyDeer");
        var chosen = ObjectDB.instance.GetItemPrefab("Resin");
        if (!c.Expect(boss != null && game != null && chosen != null, "Eikthyr, TrophyDeer or Resin is missing"))
        {
            return;
        }

        var go = new GameObject("MP_PilotBowl");
        // Deactivated before the component is added, so Unity does not run the bowl's Awake or
        // Start and only the fields set here matter.
        go.SetActive(false);
        var bowl = go.AddComponent<OfferingBowl>();
        bowl.m_bossPrefab = boss;
        bowl.m_bossItem = game.GetComponent<ItemDrop>();
        // The game's own count, which the later checks expect to come back after an unknown name
        // and after clearing.
        bowl.m_bossItems = 2;
        try
        {
            PilotKit.Cfg("6 - World", "Boss offerings", "Eikthyr: Resin 5");
            BossOfferings.Apply(bowl);
            c.Put("after_set", Utils.GetPrefabName(bowl.m_bossItem.gameObject) + " x" + bowl.m_bossItems);
            // Compared against the prefab object itself, so a different item with the same display
            // name would not pass.
            c.Expect(bowl.m_bossItem.gameObject == chosen && bowl.m_bossItems == 5, "the altar did not take Resin 5");
            c.Expect(BossOfferings.Changed(bowl), "Changed says no");

            // A name the game does not know leaves its own offering alone rather than inventing one.
            PilotKit.Cfg("6 - World", "Boss offerings", "Eikthyr: NoSuchThing 3");
            BossOfferings.Apply(bowl);
            c.Expect(bowl.m_bossItem.gameObject == game && bowl.m_bossItems == 2, "an unknown item did not leave the game's own offering");

            // Cleared, the consumable comes back with what the game asked for.
            PilotKit.Cfg("6 - World", "Boss offerings", "");
            BossOfferings.Apply(bowl);
            c.Put("after_clear", Utils.GetPrefabName(bowl.m_bossItem.gameObject) + " x" + bowl.m_bossItems);
            c.Expect(bowl.m_bossItem.gameObject == game && bowl.m_bossItems == 2, "clearing did not put TrophyDeer 2 back");

            // And a mistake is skipped, not applied.
            var refused = new System.Collections.Generic.List<string>();
            // Three entries separated by semicolons. Eikthyr gets TrophyDeer 4, gd_king has no
            // colon and is refused, and Bonemass has no count so it gets 1, giving 2 parsed and 1
            // refused.
            var parsed = BossOfferings.Parse("Eikthyr: TrophyDeer 4; gd_king AncientSeed; Bonemass: WitheredBone", refused);
            c.Expect(parsed.Count == 2 && refused.Count == 1, "parse read " + parsed.Count + " and refused " + refused.Count);
            c.Expect(parsed.ContainsKey("Bonemass") && parsed["Bonemass"].Count == 1, "a missing count is not 1");
        }
        finally
        {
            // Runs even when a check throws, so the setting is emptied and the temporary bowl is
            // destroyed either way.
            PilotKit.Cfg("6 - World", "Boss offerings", "");
            Object.Destroy(go);
        }
    }

    // --- 3 boss idols --------------------------------------------------------------------------------

    private static IEnumerator Idols(TestPilot t)
    {
        yield return t.Run("idoldrops", "bosses and two star creatures", c => IdolRolls(c), 60f);
        PilotKit.Cfg("6 - World", "Idols from bosses", 0);
        PilotKit.Cfg("6 - World", "Idols from two star creatures", 0f);
        yield return PilotLegend.ClearArea(30f);
    }

    private static int Count(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> list, out string names)
    {
        // An idol is any drop whose prefab name starts with Upgrader. Null entries are skipped.
        var idols = list.Where(kv => kv.Key != null && kv.Key.name.StartsWith("Upgrader", System.StringComparison.Ordinal)).ToList();
        names = string.Join(", ", idols.Select(kv => kv.Key.name).ToArray());
        return idols.Count;
    }

    // Roll the creatures' own drop lists through GenerateDropList. The list is read, never handed to the game.
    private static IEnumerator IdolRolls(TestPilot.Check c)
    {
        var boss = PilotKit.Spawn("Eikthyr", PilotKit.Ahead(14f, 0f), 1);
        var grey = PilotKit.Spawn("Greyling", PilotKit.Ahead(6f, 3f), 3);
        yield return new WaitForSeconds(1f);
        var bossDrop = boss != null ? boss.GetComponent<CharacterDrop>() : null;
        var greyDrop = grey != null ? grey.GetComponent<CharacterDrop>() : null;
        if (!c.Expect(bossDrop != null && greyDrop != null, "no Eikthyr or Greyling to roll"))
        {
            yield break;
        }

        PilotKit.Cfg("6 - World", "Idols from bosses", 0);
        PilotKit.Cfg("6 - World", "Idols from two star creatures", 0f);
        // GenerateDropList rolls again on each call, so every count below comes from its own roll.
        c.Expect(Count(bossDrop.GenerateDropList(), out _) == 0, "idols with the settings at 0");
        c.Expect(Count(greyDrop.GenerateDropList(), out _) == 0, "a creature idol with the settings at 0");

        // Two idols from Eikthyr, all of the Meadows levels.
        PilotKit.Cfg("6 - World", "Idols from bosses", 2);
        // The list is rolled after the setting changes, so the new value applies.
        var bossIdols = Count(bossDrop.GenerateDropList(), out var bossNames);
        c.Put("eikthyr_idols", bossNames);
        c.Expect(bossIdols == 2, "Eikthyr left " + bossIdols + " idols, want 2");
        // The joined names are split back apart. Each must start with Upgrader0 or Upgrader1.
        c.Expect(bossNames.Split(new[] { ", " }, System.StringSplitOptions.RemoveEmptyEntries).All(n => n.StartsWith("Upgrader0", System.StringComparison.Ordinal) || n.StartsWith("Upgrader1", System.StringComparison.Ordinal)), "Eikthyr left an idol above the Meadows levels");

        // At 100 percent a two star Greyling leaves one idol wherever there is land.
        PilotKit.Cfg("6 - World", "Idols from two star creatures", 100f);
        var greyIdols = Count(greyDrop.GenerateDropList(), out var greyNames);
        c.Put("greyling_idols", greyNames);
        // LandHere returning null is logged as sea.
        c.Put("land", IdolDrops.LandHere(grey.transform.position) ?? "sea");
        // Zero idols also passes when there is no land under the Greyling.
        c.Expect(greyIdols == 1 || IdolDrops.LandHere(grey.transform.position) == null, "a two star Greyling left " + greyIdols + " idols at 100 percent");

        PilotKit.Remove(boss);
        PilotKit.Remove(grey);
    }

    // --- 4 skip boss cutscenes -----------------------------------------------------------------------

    // The switch cutting in.
    private static IEnumerator Cutscenes(TestPilot t)
    {
        // The check runs synchronously inside the lambda, with no waiting between setting a value
        // and reading the director.
        yield return t.Run("skipcutscenes", "switch reaches the director", c =>
        {
            PilotKit.Cfg("6 - World", "Cinematic slow motion", true);
            PilotKit.Cfg("1 - Quality of Life", "Skip boss cutscenes", true);
            c.Put("skip_on", BossDirector.SkipScenes);
            c.Expect(BossDirector.SkipScenes, "Skip boss cutscenes did not reach the director");

            // With the skip on, slow motion is off.
            c.Expect(!BossDirector.SlowOn, "slow motion still on while skipping");
            PilotKit.Cfg("1 - Quality of Life", "Skip boss cutscenes", false);
            c.Expect(!BossDirector.SkipScenes, "Skip boss cutscenes stayed on");
            // Turned off last, after the skip is already off.
            PilotKit.Cfg("6 - World", "Cinematic slow motion", false);
        });
    }
}
