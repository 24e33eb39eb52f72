/*
 * Runs three in-game test cases that spawn a TreasureChest_meadows, open it through Interact,
 * empty it with the Take all handler and check what follows. Body patches
 * Container.OnContainerChanged with Seen, which counts calls on the watched chest and those that
 * saw it empty, owned and still shown in the inventory window; it then closes the window and
 * refills the chest by hand. Sweep reaches the PassiveTree types only by reflection and forces
 * stat 710 on through a StatSet.Get postfix. It then reads the pt.sweep.at ZDO float and the
 * hover's Refills in line, and jumps net time past the wait to expect a refill. Each body
 * unpatches its own Harmony id and removes its chest on both the early exit and the normal end.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Proof for the Path of Valheiman Second Sweep chest refill.
    internal static class PilotPovSweep
    {
        /// <summary>
        /// Used both as the key in TestPilot.Suites and as the suite name passed to every t.Run.
        /// </summary>
        private const string S = "povsweep";

        /// <summary>
        /// Resolved by name once at class load, so a private game method can be patched; Body
        /// attaches Seen to it as a postfix.
        /// </summary>
        private static readonly MethodInfo Changed = AccessTools.Method(
            typeof(Container), "OnContainerChanged");

        /// <summary>
        /// Invoked directly on InventoryGui.instance in place of a button click; the callers use
        /// ?., so a missing method just skips the take all.
        /// </summary>
        private static readonly MethodInfo TakeAllButton = AccessTools.Method(
            typeof(InventoryGui), "OnTakeAll");

        /// <summary>
        /// Body calls this after closing the window to refill the chest without waiting for any
        /// timer.
        /// </summary>
        private static readonly MethodInfo FillDefaults = AccessTools.Method(
            typeof(Container), "AddDefaultItems");

        /// <summary>
        /// Called right after the manual refill, so the new contents are saved before the count is
        /// checked again two seconds later.
        /// </summary>
        private static readonly MethodInfo SaveChest = AccessTools.Method(
            typeof(Container), "Save");

        /// <summary>
        /// Reads the window's private current container, so the tests can check which chest is
        /// really shown instead of trusting that Interact opened it.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        /// <summary>
        /// The one chest Seen reacts to; it is null outside Body, so the postfix ignores every
        /// other container.
        /// </summary>
        private static Container _watched;
        /// <summary>
        /// Body resets this and the counter below just before the chest is opened, so they cover
        /// only one run.
        /// </summary>
        private static int _calls;
        private static int _emptyWhileOpen;

        // --- registry ----------------------------------------------------------

        internal static void Register()
        {
            // Assigning by index replaces any suite already stored under the same key.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // Body is the baseline that needs no PassiveTree types; the two Sweep runs differ only
            // in the Loot chests per player setting they apply.
            yield return t.Run(S, "a world chest emptied while open fires OnContainerChanged " +
                "with the chest still open, and a refill after closing stays",
                Body, 120f);
            yield return t.Run(S, "with Path of Valheiman, Second Sweep starts, counts down and " +
                "refills an emptied world chest, Loot chests per player off",
                c => Sweep(c, false), 150f);
            yield return t.Run(S, "with Path of Valheiman, Second Sweep starts, counts down and " +
                "refills an emptied world chest, Loot chests per player on",
                c => Sweep(c, true), 150f);
        }

        // --- loose PoV reflection ----------------------------------------------

        private static Type Pov(string name)
        {
            // Returns null when no loaded type has that full name, which Sweep turns into a skip.
            return AccessTools.TypeByName("PassiveTree." + name);
        }

        // Postfix on StatSet.Get: reports a level of 1 for stat 710 (Second Sweep) when PoV
        // reports none.
        private static void ForceSweep(object[] __args, ref float __result)
        {
            // __args[0] is the Stat enum value, and Convert.ToInt32 gives its number. Only a
            // result of zero or less is raised, so a real level of 2 stays 2 while 0 becomes 1.
            if (Convert.ToInt32(__args[0]) == 710 && __result <= 0f)
            {
                __result = 1f;
            }
        }

        /// <summary>
        /// With no args a static property wins, so Static(craft, "Wait") reads a Wait property if
        /// one exists and otherwise calls a static Wait(). A null type or a missing member yields
        /// null instead of an exception.
        /// </summary>
        private static object Static(Type type, string name, params object[] args)
        {
            if (type == null)
            {
                return null;
            }

            PropertyInfo prop = AccessTools.Property(type, name);
            if (prop != null && args.Length == 0)
            {
                return prop.GetValue(null, null);
            }

            MethodInfo m = AccessTools.Method(type, name);
            return m?.Invoke(null, args);
        }

        private static float SweepAt(Container chest)
        {
            // Gives -1 without a valid net view and 0 when the key was never set, so the later
            // check sweepAt > 0 fails in both cases.
            ZNetView view = chest.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return -1f;
            }

            return view.GetZDO().GetFloat("pt.sweep.at", 0f);
        }

        private static string Refills(Container chest)
        {
            // Keeps only the line that starts at "Refills in". For example, a hover of
            // "Chest\nRefills in 4:59\n[E] Open" becomes "Refills in 4:59". It returns "" when the
            // text is absent, so the Length check can fail.
            string hover = PilotKit.Plain(chest.GetHoverText() ?? "");
            int i = hover.IndexOf("Refills in", StringComparison.Ordinal);
            return i < 0 ? "" : hover.Substring(i).Split('\n')[0].Trim();
        }

        // --- the suite ---------------------------------------------------------

        private static IEnumerator Sweep(TestPilot.Check c, bool lootOn)
        {
            Player p = PilotKit.Me;
            Type craft = Pov("CraftDelver");
            Type statSet = Pov("StatSet");
            Type statType = Pov("Stat");
            // Any of the three types missing means the PassiveTree code is not loaded, and the
            // case is skipped before anything changes.
            if (craft == null || statSet == null || statType == null)
            {
                c.Skip("Path of Valheiman is not loaded");
                yield break;
            }

            // Switches off every section|key pair listed in MP_POVSWEEP_OFF, separated by ';'.
            foreach (string pair in (Environment.GetEnvironmentVariable("MP_POVSWEEP_OFF") ?? "")
                         .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries without exactly one '|' are ignored; "A|B" calls Cfg("A", "B", false)
                // and records the result as "off B".
                string[] bits = pair.Split('|');
                if (bits.Length == 2)
                {
                    c.Put("off " + bits[1], PilotKit.Cfg(bits[0], bits[1], false));
                }
            }

            // Saved so that both exits can restore the setting; a null original falls back to
            // false.
            object original = PilotKit.CfgGet("0 - Features", "Loot chests per player");
            PilotKit.Cfg("0 - Features", "Loot chests per player", lootOn);
            // Gives the changed setting a second to apply before LootChests.On is recorded.
            yield return PilotKit.Seconds(1f);

            c.Put("loot_chests_per_player", LootChests.On);

            // Its Harmony id differs from Body's, so UnpatchSelf here removes only the ForceSweep
            // postfix.
            Harmony harmony = new Harmony("cysara.pilot.povsweep.pov");
            // Picks the Get overload taking (Stat, Subjects); if none is found no postfix is
            // added, and the stat rests on the Add call below.
            MethodInfo get = AccessTools.Method(statSet, "Get", new[] { statType, AccessTools.TypeByName("PassiveTree.Subjects") });
            if (get != null)
            {
                harmony.Patch(get, postfix: new HarmonyMethod(
                    typeof(PilotPovSweep).GetMethod("ForceSweep", BindingFlags.Static | BindingFlags.NonPublic)));
            }

            // Follows Progress.Current to its Stats field and calls StatSet.Add(710, 1) on it, so
            // the stat is present in the stored progress as well as in what Get reports.
            object progress = Static(Pov("Progress"), "Current");
            object stats = progress != null ? AccessTools.Field(progress.GetType(), "Stats")?.GetValue(progress) : null;
            AccessTools.Method(statSet, "Add", new[] { statType, typeof(float) })?.Invoke(
                stats, new object[] { Enum.ToObject(statType, 710), 1f });
            c.Put("has_second_sweep", Static(craft, "Has", Enum.ToObject(statType, 710)));
            // Wait falls back to 0 when it returns null; the value later sets how far the net
            // clock is pushed.
            double wait = Convert.ToDouble(Static(craft, "Wait") ?? 0d);
            c.Put("wait_s", wait);

            GameObject made = PilotKit.Spawn("TreasureChest_meadows", PilotKit.Ahead(2f));
            yield return PilotKit.Seconds(1.5f);
            Container chest = made != null ? made.GetComponent<Container>() : null;
            // The cleanup at the end will not run after this exit, so the patch and the setting
            // are undone here.
            if (!c.Expect(chest != null && chest.GetInventory() != null, "no TreasureChest_meadows to open"))
            {
                harmony.UnpatchSelf();
                PilotKit.Cfg("0 - Features", "Loot chests per player", original ?? false);
                yield break;
            }

            // These values are only recorded for diagnosis; none of them is asserted.
            c.Put("is_world", Static(Pov("WorldChests"), "IsWorld", chest));
            c.Put("sweep_chest", Static(craft, "SweepChest", chest));
            ZNetView view = chest.GetComponent<ZNetView>();
            c.Put("owner", view != null && view.IsOwner());
            PilotKit.ClearBag();
            chest.Interact(p, false, false);
            yield return new WaitForSecondsRealtime(1.5f);
            // An empty chest gets one item, so Take all has something to move.
            if (chest.GetInventory().NrOfItems() == 0)
            {
                // An empty chest gets one item so Take all has something to move.
                chest.GetInventory().AddItem(PilotKit.Make("Wood", 1));
            }

            c.Put("items_open", chest.GetInventory().NrOfItems());
            c.Expect(InventoryGui.instance != null && Current(InventoryGui.instance) == chest,
                "the chest did not open through Interact");

            TakeAllButton?.Invoke(InventoryGui.instance, null);
            yield return new WaitForSecondsRealtime(1.5f);
            c.Put("items_after_take_all", chest.GetInventory().NrOfItems());
            // Read while the window is still open and only recorded; the read after closing is the
            // one asserted.
            float sweepAtOpen = SweepAt(chest);
            c.Put("sweep_at_open", sweepAtOpen);
            InventoryGui.instance.Hide();
            // The chest must be closed and the 2.5 s must pass before pt.sweep.at is expected to
            // be set.
            yield return new WaitForSecondsRealtime(2.5f);
            float sweepAt = SweepAt(chest);
            c.Put("sweep_at", sweepAt);
            c.Put("now", ZNet.instance.GetTimeSeconds());
            c.Expect(sweepAt > 0f, "pt.sweep.at was never set, the Second Sweep timer did not start");

            string hover = Refills(chest);
            // The hover is read twice 3 s apart; the countdown counts as working when the two
            // lines differ.
            yield return new WaitForSecondsRealtime(3f);
            string hoverLater = Refills(chest);
            c.Put("hover_first", hover);
            c.Put("hover_later", hoverLater);
            c.Expect(hover.Length > 0, "the hover has no Refills in line");
            c.Expect(hover != hoverLater, "the Refills in line did not count down");

            // Pushes net time past the whole wait with 30 s to spare, e.g. a wait of 300 moves now
            // to now + 330, and then allows 4 s of real time for the refill.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + wait + 30d);
            yield return new WaitForSecondsRealtime(4f);
            int after = chest.GetInventory().NrOfItems();
            c.Put("items_after_wait", after);
            c.Put("sweep_at_after_wait", SweepAt(chest));
            c.Put("in_use_after_wait", chest.IsInUse());
            c.Expect(after > 0, "the chest did not refill after the Second Sweep wait passed");
            // Only for diagnosis: the failure is already recorded, and a direct CheckForChanges
            // call shows whether a forced check would have refilled the chest.
            if (after == 0)
            {
                AccessTools.Method(typeof(Container), "CheckForChanges")?.Invoke(chest, null);
                c.Put("items_after_forced_check", chest.GetInventory().NrOfItems());
            }

            // Reopening confirms the refill is what the window shows, not only what the inventory
            // holds.
            chest.Interact(p, false, false);
            yield return new WaitForSecondsRealtime(1.5f);
            int open = chest.GetInventory().NrOfItems();
            c.Put("items_on_reopen", open);
            c.Expect(open > 0, "reopening the refilled chest showed it empty");
            InventoryGui.instance.Hide();
            yield return new WaitForSecondsRealtime(1f);

            // Restores the shared state in reverse order: the patch, the player's bag, the spawned
            // chest, then the setting.
            harmony.UnpatchSelf();
            PilotKit.ClearBag();
            PilotKit.Remove(made);
            PilotKit.Cfg("0 - Features", "Loot chests per player", original ?? false);
        }

        private static void Seen(Container __instance)
        {
            // Drops calls for any container other than the watched chest, including every call
            // made while _watched is null.
            if (__instance == null || __instance != _watched)
            {
                return;
            }

            _calls++;
            InventoryGui i = InventoryGui.instance;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Counted only when all of these hold at once: the window shows this chest, it is
            // empty, and this client owns its valid view.
            if (i != null && Current(i) == __instance
                && __instance.GetInventory().NrOfItems() == 0
                && view != null && view.IsValid() && view.IsOwner())
            {
                _emptyWhileOpen++;
            }
        }

        private static IEnumerator Body(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            c.Put("loot_chests_per_player", LootChests.On);

            Harmony harmony = new Harmony("cysara.pilot.povsweep");
            harmony.Patch(Changed, postfix: new HarmonyMethod(
                typeof(PilotPovSweep).GetMethod("Seen", BindingFlags.Static | BindingFlags.NonPublic)));

            GameObject made = PilotKit.Spawn("TreasureChest_meadows", PilotKit.Ahead(2f));
            yield return PilotKit.Seconds(1.5f);
            Container chest = made != null ? made.GetComponent<Container>() : null;
            if (!c.Expect(chest != null && chest.GetInventory() != null, "no TreasureChest_meadows to open"))
            {
                harmony.UnpatchSelf();
                yield break;
            }

            // Set only after the chest exists, with the counters reset, so Seen counts only the
            // changes made from here on.
            _watched = chest;
            _calls = 0;
            _emptyWhileOpen = 0;
            ZNetView view = chest.GetComponent<ZNetView>();
            Piece piece = chest.GetComponentInParent<Piece>();
            c.Put("creator", piece != null ? piece.GetCreator().ToString() : "no piece");
            c.Put("owner", view != null && view.IsOwner());
            // Guarantees at least one item, so Take all produces a change for Seen to observe.
            if (chest.GetInventory().NrOfItems() == 0)
            {
                chest.GetInventory().AddItem(PilotKit.Make("Wood", 1));
            }

            c.Put("items_at_start", chest.GetInventory().NrOfItems());
            PilotKit.ClearBag();
            chest.Interact(p, false, false);
            yield return new WaitForSecondsRealtime(1.5f);
            bool viaInteract = InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen()
                && Current(InventoryGui.instance) == chest;
            c.Put("open_via_interact", viaInteract);
            // Falls back to showing the chest directly when Interact did not open it;
            // open_via_interact records which path was taken.
            if (!viaInteract && InventoryGui.instance != null)
            {
                InventoryGui.instance.Show(chest, 1);
                yield return new WaitForSecondsRealtime(1f);
            }

            c.Expect(InventoryGui.instance != null && Current(InventoryGui.instance) == chest,
                "the chest did not open in the inventory window");
            c.Expect(chest.IsInUse(), "the open chest is not marked in use");

            TakeAllButton?.Invoke(InventoryGui.instance, null);
            yield return new WaitForSecondsRealtime(1.5f);
            c.Put("items_after_take_all", chest.GetInventory().NrOfItems());
            c.Put("changed_calls", _calls);
            c.Put("changed_empty_while_open", _emptyWhileOpen);
            c.Expect(chest.GetInventory().NrOfItems() == 0, "Take all left items in the chest");
            // Three separate checks tell apart a take all that failed, a hook that never ran, and
            // a hook that ran without ever seeing the open, empty, owned state.
            c.Expect(_calls > 0, "OnContainerChanged never ran while the chest was emptied");
            c.Expect(_emptyWhileOpen > 0, "OnContainerChanged never saw the chest empty, owned and " +
                "still open in the window, so a Second Sweep timer could not start");

            InventoryGui.instance.Hide();
            yield return new WaitForSecondsRealtime(2.5f);
            c.Put("in_use_after_close", chest.IsInUse());
            // The refill check depends on the chest leaving the in-use state once the window
            // closes.
            c.Expect(!chest.IsInUse(), "the chest stayed in use after the window closed, " +
                "so a refill check would wait forever");

            // Refills the chest with its default items, and adds one Wood if that leaves it empty,
            // so the count below is always at least 1.
            FillDefaults?.Invoke(chest, null);
            if (chest.GetInventory().NrOfItems() == 0)
            {
                chest.GetInventory().AddItem(PilotKit.Make("Wood", 1));
            }

            SaveChest?.Invoke(chest, null);
            int refilled = chest.GetInventory().NrOfItems();
            c.Put("items_after_refill", refilled);
            yield return new WaitForSecondsRealtime(2f);
            c.Put("items_after_refill_ticks", chest.GetInventory().NrOfItems());
            // The count must still equal the refilled count after two seconds, so nothing clears
            // the chest on later checks.
            c.Expect(refilled > 0 && chest.GetInventory().NrOfItems() == refilled,
                "the refilled chest lost its items within two checks");

            chest.Interact(p, false, false);
            yield return new WaitForSecondsRealtime(1.5f);
            c.Put("items_on_reopen", chest.GetInventory().NrOfItems());
            c.Expect(chest.GetInventory().NrOfItems() == refilled,
                "reopening the refilled chest showed a different count");
            InventoryGui.instance.Hide();
            yield return new WaitForSecondsRealtime(1f);

            // Clearing _watched makes Seen ignore all later container changes.
            harmony.UnpatchSelf();
            _watched = null;
            PilotKit.ClearBag();
            PilotKit.Remove(made);
        }
    }
}
