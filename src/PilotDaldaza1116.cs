/*
 * Registers a test suite under the key in S and runs four checks in order: items that burn out,
 * axe and pickaxe swings on land and in water, swings with Underwater diving off, and stamina
 * while diving. The suite reads the two player settings it changes before any check and writes
 * them back at the end. Checks move the player with teleport helpers that share the static _home
 * position. Diving results are read from Diving's static counters as before-and-after differences
 * around each action. Waits are yielded throughout so config changes, teleports and physics can
 * take effect before anything is measured.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content
{
    // Checks items that burn out, axe and pickaxe swings in water, and stamina while diving.
    // The player settings it changes are put back when the checks are over.
    internal static class PilotDaldaza1116
    {
        /// <summary>
        /// Key of the suite in TestPilot.Suites, also passed to every t.Run so all results are
        /// filed under it.
        /// </summary>
        private const string S = "daldaza1116";
        private const string Craft = "9 - Crafting and inventory";
        private const string PlayerSection = "2 - Player";

        internal static void Register()
        {
            // Assigns by key, so calling Register again replaces the entry rather than adding a
            // second one.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            // Read before any change so the end of All can write them back; a null read is
            // restored as false.
            object weapons = PilotKit.CfgGet(PlayerSection, "Weapons in water");
            object diving = PilotKit.CfgGet(PlayerSection, "Underwater diving");

            // Each Run is yielded, so the next check starts only after this one finishes.
            yield return t.Run(S, "items that burn out start with the torch and keep the game's own wear", c => BurnOut(c), 60f);

            PilotKit.Cfg(PlayerSection, "Weapons in water", true);
            PilotKit.Cfg(PlayerSection, "Underwater diving", true);
            yield return new WaitForSeconds(1f);
            yield return t.Run(S, "an axe or pickaxe swing lands once on land, at the surface and under water", c => Swings(c), 300f);
            yield return t.Run(S, "with Underwater diving off a swim swing is the game's own", c => DivingOff(c), 120f);

            // DivingOff switches Underwater diving off, so it is turned back on before the stamina
            // check.
            PilotKit.Cfg(PlayerSection, "Underwater diving", true);
            yield return new WaitForSeconds(1f);
            yield return t.Run(S, "swimming under water and along the sea floor costs stamina, resting gives a little back", c => Stamina(c), 200f);
            // Clears the forced vertical input so nothing keeps sinking the player, then teleports
            // back to the recorded start.
            Diving.TestVertical = 0;
            yield return GoHome(PilotKit.Me);

            PilotKit.Cfg(PlayerSection, "Weapons in water", weapons ?? false);
            PilotKit.Cfg(PlayerSection, "Underwater diving", diving ?? false);
        }

        // An item of the mod's own: an MP_ name or one that Jotunn knows.
        private static bool Ours(GameObject prefab)
        {
            // A null prefab counts as the mod's own and so would be skipped. Otherwise an item
            // counts when its prefab name starts with MP_ or Jotunn's ItemManager finds it by that
            // name.
            return prefab == null || prefab.name.StartsWith("MP_")
                || ItemManager.Instance.GetItem(prefab.name) != null;
        }

        // The wear rate follows the setting a moment later, so wait up to five seconds for it.
        private static IEnumerator WaitRate(float multiplier)
        {
            PilotKit.Cfg(Craft, "Item durability loss multiplier", multiplier);
            // Polls every 0.25 s, at most 20 times, until the game's rate matches WorldRate times
            // the multiplier, for example WorldRate 2 and multiplier 0.5 gives 1. If it never
            // matches, the loop ends after five seconds without failing.
            for (float w = 0f; w < 5f && !Mathf.Approximately(Game.m_durabilityRate, DurabilityPatches.WorldRate * multiplier); w += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }
        }

        // The game's own method for the wear of equipped items.
        private static readonly MethodInfo Drain =
            AccessTools.Method(typeof(Humanoid), "DrainEquipedItemDurability");

        /// <summary>
        /// Checks the default burn-out list, then checks that every vanilla item with a time-based
        /// drain is matched by DurabilityLeftOut. It then measures a torch's drain under three
        /// settings and its max durability with a smith bonus, and finally puts the settings back.
        /// </summary>
        private static IEnumerator BurnOut(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            object a = PilotKit.CfgGet(Craft, "Items that burn out");
            object leftOut = PilotKit.CfgGet(Craft, "Items left out of durability changes");
            c.Put("setting_now", a);
            c.Expect(a is string && (string)a == "Torch, TorchMist, Sparkler", "Items that burn out did not start as Torch, TorchMist, Sparkler");

            // List checks only. Nothing is changed on any item, and the durability-left-out
            // list is cleared while we look.
            PilotKit.Cfg(Craft, "Items left out of durability changes", "");
            // Sets the list to the expected default so DurabilityLeftOut.Has is judged against
            // known contents.
            PilotKit.Cfg(Craft, "Items that burn out", "Torch, TorchMist, Sparkler");
            List<string> vanilla = new List<string>(), ours = new List<string>();
            List<string> missing = new List<string>(), leftAlone = new List<string>();
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                // The m_dropPrefab set next goes onto this clone, not onto the prefab's own item
                // data.
                ItemDrop.ItemData v = drop.m_itemData.Clone();
                v.m_dropPrefab = prefab;
                // Burns out means the item uses durability and loses it over time, with a drain
                // above zero per second.
                bool burns = v.m_shared.m_useDurability && v.m_shared.m_durabilityDrain > 0f;
                bool out_ = DurabilityLeftOut.Has(v);
                if (Ours(prefab))
                {
                    // The mod's own items are only listed.
                    if (burns) ours.Add(prefab.name);
                    continue;
                }
                // Burning vanilla items are listed with their drain rate, and any not matched by
                // DurabilityLeftOut fails the check. Matched items that do not burn are only
                // reported.
                if (burns) { vanilla.Add(prefab.name + " " + PilotKit.F(v.m_shared.m_durabilityDrain) + "/s"); if (!out_) missing.Add(prefab.name); }
                else if (out_) leftAlone.Add(prefab.name);
            }
            c.Put("vanilla_burn_out", string.Join(", ", vanilla.ToArray()));
            c.Put("cysara_burn_out", string.Join(", ", ours.ToArray()));
            c.Expect(vanilla.Count > 0, "the game has no items that burn out");
            c.Expect(missing.Count == 0, "vanilla items that burn out but are not on the list: " + string.Join(", ", missing.ToArray()));
            c.Put("same_name_no_burn", string.Join(", ", leftAlone.ToArray()));

            // Equipped torch: what GetMaxDurability and the drain over time come to.
            ItemDrop.ItemData torch = PilotKit.Give("Torch", 1, 1);
            if (p == null || Drain == null || torch == null) { c.Fail("no player, no torch or no drain method"); yield break; }
            p.EquipItem(torch, true);
            // Three rounds. Round 0 uses multiplier 1 with the torch listed. Round 1 uses 0.5 with
            // the torch listed, and its loss must equal round 0's. Round 2 uses 0.5 with an empty
            // list, and its loss must be half. For example, 10, 10 and 5.
            float[] multipliers = new[] { 1f, 0.5f, 0.5f };
            string[] lists = new[] { "Torch, TorchMist, Sparkler", "Torch, TorchMist, Sparkler", "" };
            float[] lost = new float[3];
            float[] max = new float[3];
            for (int i = 0; i < 3; i++)
            {
                yield return WaitRate(multipliers[i]);
                PilotKit.Cfg(Craft, "Items that burn out", lists[i]);
                // Refilled to max each round so every drain starts from the same full value.
                torch.m_durability = torch.GetMaxDurability();
                float before = torch.m_durability;
                // Calls the game's method through reflection for ten seconds of wear on the
                // equipped torch.
                Drain.Invoke(p, new object[] { torch, 10f });
                lost[i] = before - torch.m_durability;
                c.Put("torch_lost_" + i, PilotKit.F(lost[i]) + " at multiplier " + PilotKit.F(multipliers[i]) + " list '" + lists[i] + "', wear rate " + PilotKit.F(Game.m_durabilityRate));
            }
            c.Expect(lost[0] > 0f, "the torch did not burn at all");
            c.Expect(Mathf.Abs(lost[1] - lost[0]) < 0.001f, "a listed torch burned slower with the item multiplier at 0.5");
            c.Expect(Mathf.Abs(lost[2] - lost[0] * 0.5f) < 0.001f, "with the list empty the torch did not follow the item multiplier");

            // Smith check: with Blacksmithing on and an MP_Smith value of "100", an unlisted torch
            // must end more than 1 above a listed one, and a listed torch must equal the base
            // m_maxDurability.
            PilotKit.Cfg("6 - World", "Blacksmithing skill", true);
            torch.m_customData["MP_Smith"] = "100";
            PilotKit.Cfg(Craft, "Items that burn out", "");
            max[0] = torch.GetMaxDurability();
            PilotKit.Cfg(Craft, "Items that burn out", "Torch, TorchMist, Sparkler");
            max[1] = torch.GetMaxDurability();
            c.Put("torch_max_smith_unlisted", PilotKit.F(max[0]));
            c.Put("torch_max_smith_listed", PilotKit.F(max[1]));
            c.Put("torch_max_base", PilotKit.F(torch.m_shared.m_maxDurability));
            c.Expect(max[0] > max[1] + 1f, "the smith bonus did not reach an unlisted torch");
            c.Expect(Mathf.Abs(max[1] - torch.m_shared.m_maxDurability) < 0.01f, "a listed torch kept the smith bonus");
            PilotKit.Cfg("6 - World", "Blacksmithing skill", false);

            // Puts the wear rate, the burn-out list and the left-out list back, then takes the
            // torch out of hand and out of the inventory.
            yield return WaitRate(1f);
            PilotKit.Cfg(Craft, "Items that burn out", "Torch, TorchMist, Sparkler");
            PilotKit.Cfg(Craft, "Items left out of durability changes", leftOut ?? "");
            p.UnequipItem(torch, true);
            p.GetInventory().RemoveItem(torch);
        }

        /// <summary>
        /// Searches rings every 64 m out to 5000 m around from, with max(1, round(r/32)) evenly
        /// spaced points per ring; for example r=64 gives 2 points and r=320 gives 10. Depth is sea
        /// level minus the world generator's height. A point is used when its depth lies in [least,
        /// most] and all eight points 24 m around it lie in the looser [least−1.5, most+6]. Returns
        /// false with spot at zero when no point qualifies.
        /// </summary>
        private static bool FindWater(Vector3 from, float least, float most, out Vector3 spot)
        {
            spot = Vector3.zero;
            WorldGenerator world = WorldGenerator.instance;
            float sea = ZoneSystem.instance.m_waterLevel;
            for (float r = 0f; r <= 5000f; r += 64f)
            {
                int n = Mathf.Max(1, Mathf.RoundToInt(r / 32f));
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    Vector3 cand = from + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    float depth = sea - world.GetHeight(cand.x, cand.z);
                    if (depth < least || depth > most) continue;
                    bool wide = true;
                    for (int k = 0; k < 8 && wide; k++)
                    {
                        float ka = k * Mathf.PI / 4f;
                        Vector3 q = cand + new Vector3(Mathf.Cos(ka), 0f, Mathf.Sin(ka)) * 24f;
                        float d2 = sea - world.GetHeight(q.x, q.z);
                        // The neighbour loop stops at the first point outside the looser range.
                        wide = d2 >= least - 1.5f && d2 <= most + 6f;
                    }
                    if (wide) { spot = cand; return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Teleports, then waits up to 90 s in 0.5 s steps while the teleport runs or the zone is
        /// not loaded, then 4 s more to settle. A timeout does not fail the check.
        /// </summary>
        private static IEnumerator Go(Player p, Vector3 spot)
        {
            p.TeleportTo(spot, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            for (float w = 0f; w < 90f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(p.transform.position)); w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(4f);
        }

        /// <summary>
        /// Start position shared by all checks; Vector3.zero means not yet recorded. It is set once
        /// and kept while the class is loaded.
        /// </summary>
        private static Vector3 _home;

        private static IEnumerator ToWater(TestPilot.Check c, Player p, float least, float most)
        {
            if (_home == Vector3.zero) _home = p.transform.position;
            if (!FindWater(_home, least, most, out Vector3 spot)) { c.Fail("no water " + least + " to " + most + " m deep within 5 km of the start"); yield break; }
            // Lifts the spot to the water level so the teleport lands at the surface, not on the
            // sea bed.
            spot.y = ZoneSystem.instance.m_waterLevel;
            // Result key reads like water_22_200, so the two depth ranges are reported apart.
            c.Put("water_" + least + "_" + most, spot.ToString("F0") + ", ground " + PilotKit.F(WorldGenerator.instance.GetHeight(spot.x, spot.z)));
            yield return Go(p, spot);
        }

        private static IEnumerator GoHome(Player p)
        {
            // Without a recorded start there is nowhere to return to, so nothing happens.
            if (p == null || _home == Vector3.zero) yield break;
            Diving.TestVertical = 0;
            yield return Go(p, _home);
        }

        private static IEnumerator ToLand(TestPilot.Check c, Player p)
        {
            if (_home == Vector3.zero) _home = p.transform.position;
            // Already standing on ground and not swimming means no move. Otherwise the player goes
            // to the StartTemple icon at generator height plus 1 m. If no icon is found, the
            // player stays where they are.
            if (!p.IsSwimming() && p.IsOnGround()) yield break;
            if (ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 temple))
            {
                temple.y = WorldGenerator.instance.GetHeight(temple.x, temple.z) + 1f;
                yield return Go(p, temple);
            }
        }

        // An axe or a pickaxe in hand, a swing, and the hits it landed told of through the trace.
        private static IEnumerator Swing(TestPilot.Check c, Player p, string name, string tag, int[] tally)
        {
            // The tool must be the current weapon before the swing. Equipping is followed by up to
            // 3 s of polling in 0.2 s steps.
            ItemDrop.ItemData tool = PilotKit.Give(name, 1, 1);
            if (tool == null) { c.Fail("could not give " + name); yield break; }
            p.EquipItem(tool, true);
            yield return new WaitForSeconds(0.6f);
            for (float w = 0f; w < 3f && p.GetCurrentWeapon() != tool; w += 0.2f) yield return new WaitForSeconds(0.2f);
            // Measures the drain over 1.1 s without a swing and doubles it to cover the 2.2 s wait
            // after the attack; for example, 3 lost in 1.1 s gives a background of 6.
            p.AddStamina(p.GetMaxStamina());
            yield return PilotKit.Frames(2);
            float mark = p.GetStamina();
            yield return new WaitForSeconds(1.1f);
            float background = Mathf.Max(0f, mark - p.GetStamina()) * 2f;
            p.AddStamina(p.GetMaxStamina());
            yield return PilotKit.Frames(2);
            // Counters are read just before the attack so only hits from this swing are counted.
            int landed = Diving.Landed, skipped = Diving.SkippedTriggers;
            float strikeBefore = Diving.LastStrike;
            float stamina = p.GetStamina();
            ItemDrop.ItemData held = p.GetCurrentWeapon();
            bool swimming = p.IsSwimming();
            bool floor = p.IsOnGround();
            bool go = p.StartAttack(null, false);
            // Up to six retries 0.3 s apart. Each retry reads the counters and stamina again so
            // the differences start from the attempt that went through.
            for (int tries = 0; tries < 6 && !go; tries++)
            {
                yield return new WaitForSeconds(0.3f);
                landed = Diving.Landed; skipped = Diving.SkippedTriggers;
                strikeBefore = Diving.LastStrike;
                stamina = p.GetStamina();
                go = p.StartAttack(null, false);
            }
            yield return new WaitForSeconds(2.2f);
            int structs = Diving.Landed - landed;
            int skips = Diving.SkippedTriggers - skipped;
            bool fromSwim = Diving.LastStrike > strikeBefore;
            // Stamina drop minus the background estimate is what the swing itself cost.
            float used = stamina - p.GetStamina() - background;
            float cost = tool.m_shared.m_attack.m_attackStamina;
            c.Put(tag, "started " + go + ", held " + (held != null ? held.m_shared.m_name : "none") + ", swimming " + swimming + ", on ground " + floor + ", head under " + Diving.HeadUnder + ", landed " + structs + ", by the swim strike " + fromSwim + ", later trigger held back " + skips + ", the swing took " + PilotKit.F(used) + " stamina of " + PilotKit.F(cost) + " (" + PilotKit.F(background) + " was swimming)");
            // Only a swing started with the tool in hand is judged: exactly one landed hit, and a
            // cost under 1.5 times the attack cost plus 1. For example, cost 10 allows under 16.
            // Any other swing is counted in tally[1].
            if (go && held == tool)
            {
                tally[0]++;
                c.Expect(structs == 1, tag + " landed " + structs + " times in one swing");
                c.Expect(used < cost * 1.5f + 1f, tag + " paid its stamina twice");
            }
            else tally[1]++;
            p.UnequipItem(tool, true);
            p.GetInventory().RemoveItem(tool);
            yield return new WaitForSeconds(0.4f);
        }

        /// <summary>
        /// tally[0] counts swings started with the tool in hand and tally[1] all others. There is
        /// one swing per tool on land, two per tool at the surface and under water in deep sea, and
        /// one per tool on a shallow sea floor.
        /// </summary>
        private static IEnumerator Swings(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            int[] tally = new int[2];
            yield return ToLand(c, p);
            c.Put("land_ready", "swimming " + p.IsSwimming() + ", on ground " + p.IsOnGround());
            for (int t = 0; t < Tools.Length; t++)
                yield return Swing(c, p, Tools[t], Tools[t] + "_land", tally);
            // Kept so the land swings can be checked alone; with two tools, onLand must be 2.
            int onLand = tally[0];

            // Deep water of 22 to 200 m leaves room to sink without reaching the bottom.
            yield return ToWater(c, p, 22f, 200f);
            if (!p.IsSwimming()) { c.Fail("the pilot is not swimming at the sea spot"); yield break; }
            for (int rep = 0; rep < 2; rep++)
                for (int t = 0; t < Tools.Length; t++)
                    yield return Swing(c, p, Tools[t], Tools[t] + "_surface_" + rep, tally);
            // Held at -1 for the under-water swings, with 2 s to sink first, and cleared
            // afterwards.
            Diving.TestVertical = -1;
            yield return new WaitForSeconds(2f);
            for (int rep = 0; rep < 2; rep++)
                for (int t = 0; t < Tools.Length; t++)
                    yield return Swing(c, p, Tools[t], Tools[t] + "_under_" + rep, tally);
            Diving.TestVertical = 0;

            // In shallow water, sink to the floor for up to fifteen seconds before the swings
            // there. If the floor is never reached the same swings are taken in the water.
            yield return ToWater(c, p, 4.5f, 8f);
            Diving.TestVertical = -1;
            for (float w = 0f; w < 15f && !p.IsOnGround(); w += 0.25f) yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(0.5f);
            c.Put("floor_reached", p.IsOnGround() + ", head under " + Diving.HeadUnder);
            for (int t = 0; t < Tools.Length; t++)
                yield return Swing(c, p, Tools[t], Tools[t] + "_sea_floor", tally);
            Diving.TestVertical = 0;

            c.Put("swings_in_hand", tally[0]);
            c.Put("swings_not_started", tally[1]);
            c.Expect(onLand == Tools.Length, "a swing on land did not start with the tool in hand");
            c.Expect(tally[1] == 0, tally[1] + " swings did not start with the tool in hand");
        }

        /// <summary>
        /// With Underwater diving off in deep water, each tool is swung once. At least one swing
        /// must start, the swim strike must not fire and no hit may be held back. Hits landed are
        /// only reported.
        /// </summary>
        private static IEnumerator DivingOff(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Diving.TestVertical = 0;
            PilotKit.Cfg(PlayerSection, "Underwater diving", false);
            yield return ToWater(c, p, 22f, 200f);
            yield return new WaitForSeconds(1f);
            int skipped = Diving.SkippedTriggers;
            float strikeBefore = Diving.LastStrike;
            int landed = Diving.Landed;
            int started = 0;
            for (int t = 0; t < Tools.Length; t++)
            {
                ItemDrop.ItemData tool = PilotKit.Give(Tools[t], 1, 1);
                p.EquipItem(tool, true);
                yield return new WaitForSeconds(0.8f);
                p.AddStamina(p.GetMaxStamina());
                // Counts a swing only when the tool is in hand and the attack starts.
                if (p.GetCurrentWeapon() == tool && p.StartAttack(null, false)) started++;
                yield return new WaitForSeconds(2.2f);
                p.UnequipItem(tool, true);
                p.GetInventory().RemoveItem(tool);
                yield return new WaitForSeconds(0.4f);
            }
            c.Put("swimming", p.IsSwimming());
            c.Put("started", started);
            c.Put("landed_by_the_game", Diving.Landed - landed);
            c.Put("swim_strikes", Diving.LastStrike > strikeBefore);
            c.Put("held_back", Diving.SkippedTriggers - skipped);
            c.Expect(p.IsSwimming(), "the pilot was not swimming");
            c.Expect(started > 0, "no swing started while swimming with Weapons in water on");
            c.Expect(Diving.LastStrike <= strikeBefore, "the swim strike fired with Underwater diving off");
            c.Expect(Diving.SkippedTriggers == skipped, "a hit was held back with Underwater diving off");
        }

        // What the game's swim drain takes over the given time.
        private static float Expected(Player p, float seconds)
        {
            // For example, a drain of 5 with both rates at 1 gives 15 over three seconds.
            return Diving.SwimDrain(p) * Game.m_moveStaminaRate * Game.m_staminaRate * seconds;
        }

        private static readonly string[] Tools = { "AxeBronze", "PickaxeAntler" };

        /// <summary>
        /// References to private fields, written each frame by Forward to move the player without
        /// input.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> AutoRun =
            AccessTools.FieldRefAccess<Player, bool>("m_autoRun");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir =
            AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");

        /// <summary>
        /// Fills result, which needs at least five slots: [0] stamina used, [1] horizontal
        /// distance, [2] share of frames on ground, [3] share of frames with the head under, [4]
        /// floor-drain frames added.
        /// </summary>
        private static IEnumerator Forward(Player p, float seconds, int vertical, float[] result)
        {
            p.AddStamina(p.GetMaxStamina());
            yield return PilotKit.Frames(2);
            float full = p.GetStamina();
            // The direction is flattened to the horizontal; vertical motion comes only from
            // TestVertical.
            Vector3 way = p.transform.forward;
            way.y = 0f;
            way.Normalize();
            Vector3 from = p.transform.position;
            int frames = 0, ground = 0, under = 0;
            int floorFrames = Diving.FloorDrainFrames;
            Diving.TestVertical = vertical;
            // Runs frame by frame for the given seconds, rewriting auto-run and the move direction
            // each frame and counting frames on ground and with the head under.
            for (float w = 0f; w < seconds; w += Time.deltaTime)
            {
                AutoRun(p) = true;
                MoveDir(p) = way;
                frames++;
                if (p.IsOnGround()) ground++;
                if (Diving.HeadUnder) under++;
                yield return null;
            }
            // Cleared afterwards so the player stops and no forced vertical input stays.
            AutoRun(p) = false;
            MoveDir(p) = Vector3.zero;
            Diving.TestVertical = 0;
            result[0] = full - p.GetStamina();
            result[1] = Utils.DistanceXZ(from, p.transform.position);
            // Guards against dividing by zero when no frame ran.
            result[2] = frames > 0 ? ground / (float)frames : 0f;
            result[3] = frames > 0 ? under / (float)frames : 0f;
            result[4] = Diving.FloorDrainFrames - floorFrames;
        }

        /// <summary>
        /// Sinks in deep water, swims forward 3 s, then rests at half stamina for 3 s. It then
        /// sinks to a shallow floor and moves along it 3 s. Both runs must use more than half the
        /// game's expected swim cost; for example, want 15 needs more than 7.5.
        /// </summary>
        private static IEnumerator Stamina(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            float[] mid = new float[5], floor = new float[5];
            yield return ToWater(c, p, 22f, 200f);
            Diving.TestVertical = -1;
            yield return new WaitForSeconds(3f);
            Diving.TestVertical = 0;
            // Computed once before moving, from SwimDrain at this moment.
            float want = Expected(p, 3f);
            yield return Forward(p, 3f, 0, mid);
            c.Put("expected_3s", PilotKit.F(want));
            c.Put("mid_water", "used " + PilotKit.F(mid[0]) + ", moved " + PilotKit.F(mid[1]) + " m, on ground " + PilotKit.F(mid[2]) + ", head under " + PilotKit.F(mid[3]));

            Diving.TestVertical = -1;
            yield return new WaitForSeconds(1.5f);
            Diving.TestVertical = 0;
            // Halves stamina so any gain while resting has room to show.
            p.UseStamina(p.GetStamina() * 0.5f);
            yield return new WaitForSeconds(0.5f);
            float low = p.GetStamina();
            yield return new WaitForSeconds(3f);
            float rest = p.GetStamina() - low;
            c.Put("back_resting_3s", PilotKit.F(rest));

            // At the sea floor: settle a few metres from the bottom and sink to it.
            yield return ToWater(c, p, 4.5f, 8f);
            Diving.TestVertical = -1;
            for (float w = 0f; w < 15f && !p.IsOnGround(); w += 0.25f) yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(0.5f);
            // Vertical -1 keeps pressing down during the floor run.
            yield return Forward(p, 3f, -1, floor);
            c.Put("sea_floor", "used " + PilotKit.F(floor[0]) + ", moved " + PilotKit.F(floor[1]) + " m, on ground " + PilotKit.F(floor[2]) + ", head under " + PilotKit.F(floor[3]) + ", floor drain frames " + floor[4]);

            c.Expect(mid[1] > 2f, "the pilot did not swim forward under water");
            c.Expect(mid[3] > 0.8f, "the head was not under water while swimming forward");
            c.Expect(mid[0] > want * 0.5f, "swimming forward under water used " + PilotKit.F(mid[0]) + " stamina, the game's swim cost is " + PilotKit.F(want));
            c.Expect(rest > 0f, "resting under water gave nothing back");
            c.Expect(floor[1] > 2f, "the pilot did not move along the sea floor");
            c.Expect(floor[2] > 0.5f, "the pilot was not on the sea floor");
            c.Expect(floor[3] > 0.8f, "the head was not under water on the sea floor");
            c.Expect(floor[0] > want * 0.5f, "swimming along the sea floor used " + PilotKit.F(floor[0]) + " stamina, the game's swim cost is " + PilotKit.F(want));
        }
    }
}
