using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using CysaRa.Content;

namespace CysaRa.Patches
{
    // A crafting queue. The game makes one item, spends the materials, and only then does it look
    // for the next recipe; materials that run out after the first need a new visit to the bench.
    //
    // This keeps going, leaning on the vanilla path and therefore on the vanilla limits: every item
    // comes out as if it had been crafted by hand, materials and inventory room are checked for it
    // and the materials are spent on it. The queue ends when the amount is done, when the recipe,
    // the station or the player is gone, or when Cancel is pressed.
    //
    // What is built is the recipe the first item was made from, at the station the player was
    // standing at.
    [HarmonyPatch]
    internal static class CraftQueuePatches
    {
        /// <summary>
        /// These are looked up by name and are null when the game has no such field; Ready checks
        /// all four before any of them is called.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, float> Timer =
            SafeAccess.FieldRef<InventoryGui, float>("m_craftTimer");
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> Recipe =
            SafeAccess.FieldRef<InventoryGui, Recipe>("m_craftRecipe");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Upgrade =
            SafeAccess.FieldRef<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
        private static readonly AccessTools.FieldRef<InventoryGui, bool> Several =
            SafeAccess.FieldRef<InventoryGui, bool>("m_multiCrafting");

        // The craft timer as it was before the game's update, so the moment an item is finished
        // can be told.
        private static float _before = -1f;

        /// <summary>
        /// The queue's state lives across frames; _left above zero is what makes the queue run.
        /// </summary>
        private static Recipe _recipe;
        private static CraftingStation _station;
        private static int _left;
        private static int _made;
        /// <summary>
        /// Set once the first error is logged, so a fault that repeats every frame is written to
        /// the log only once.
        /// </summary>
        private static bool _failed;

        // Whether every field the queue reads was found in the game.
        private static bool Ready =>
            Timer != null && Recipe != null && Upgrade != null && Several != null;

        // How many a press makes in all, this one included.
        private static int Wanted
        {
            get
            {
                // An amount asked for at the hall wins over the option; the option is clamped, so
                // a setting of 0 gives 1 and 500 gives 100.
                int asked = HallCrafting.QueueAmount;
                if (asked > 1) return asked;
                return Plugin.CraftingQueueAmount == null
                    ? 1 : Mathf.Clamp(Plugin.CraftingQueueAmount.Value, 1, 100);
            }
        }

        /// <summary>
        /// True while items are still owed, which is what other code checks to see whether a queue
        /// is under way.
        /// </summary>
        internal static bool Running => _left > 0;

        /// <summary>
        /// Clears the queue but keeps _failed, so the one-time error log is not repeated.
        /// </summary>
        private static void Forget()
        {
            _recipe = null;
            _station = null;
            _left = 0;
            _made = 0;
        }

        // ===== starting the queue =====

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        private static void QueueTheRest(InventoryGui __instance)
        {
            // A press always starts over, so a new press never adds to an old queue.
            Forget();
            Player player = Player.m_localPlayer;
            int wanted = Wanted;
            if (wanted <= 1 || !Ready || __instance == null || player == null) return;

            // Only a craft that has just started is queued; upgrades are single items and never
            // queued.
            if (Timer(__instance) < 0f || Several(__instance) || Upgrade(__instance) != null) return;

            Recipe recipe = Recipe(__instance);
            if (recipe == null) return;

            _recipe = recipe;
            // May be null when crafting by hand; Trouble then skips the station check.
            _station = player.GetCurrentCraftingStation();
            // The press itself makes the first item, and every finished item counts down, the
            // first too, so a queue of 5 makes 5.
            _left = wanted;
            _made = 0;
        }

        // ===== continuing =====

        // The vanilla call finishes the item and stops the timer; the next item is then started
        // from the beginning.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static void NoteTimer(InventoryGui __instance) =>
            _before = Ready && __instance != null ? Timer(__instance) : -1f;

        /// <summary>
        /// The finish is the timer going from 0 or more before the update to below 0 after it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static void CarryOn(InventoryGui __instance)
        {
            // Read and reset at once, so a later update whose prefix did not run cannot reuse a
            // stale value.
            float before = _before;
            _before = -1f;
            try
            {
                if (_left <= 0 || !Ready || __instance == null) return;

                // Still waiting for the item to be made.
                if (before < 0f || Timer(__instance) >= 0f) return;

                // The item just finished is counted before the checks, so the message can report
                // it even when the next one cannot be made.
                _made++;
                _left--;

                string problem = Trouble(__instance);
                if (problem != null)
                {
                    Announce(problem);
                    return;
                }

                if (_left <= 0)
                {
                    Announce(null);
                    return;
                }

                // A timer of 0 makes the game start the next item as if Craft had just been
                // pressed, with its own checks and costs.
                Timer(__instance) = 0f;
            }
            catch (System.Exception e)
            {
                // The queue never gets in the way of crafting: at worst, it is simply cut off.
                Forget();
                // Only the first failure is logged for the whole session.
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("Crafting queue hit an error: " + e);
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "OnCraftCancelPressed")]
        private static void Cancelled()
        {
            // Announce also clears the queue, so the cancelled count goes into the message before
            // it is lost.
            if (_left > 0) Announce("rest_queue_cancelled");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static void Closed() => Forget();

        // ===== an item stops being made =====

        private static string Trouble(InventoryGui gui)
        {
            // Checked before each next item; null means it may go on, otherwise the text key of
            // the message to show.
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !InventoryGui.IsVisible()
                || _recipe == null || Recipe(gui) != _recipe || Upgrade(gui) != null)
                return "rest_queue_stopped";

            // Leaving the station, or moving to another one, stops the queue.
            if (_station != null && player.GetCurrentCraftingStation() != _station)
                return "rest_queue_away";

            // With free crafting, materials are not checked and the one-ingredient choice does not
            // apply.
            bool free = player.NoCostCheat()
                        || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));

            if (!free && !player.HaveRequirements(_recipe, false, 1, 1))
                return "rest_queue_materials";

            int quality;
            ItemDrop.ItemData instance;
            // The amount one craft yields, so the room check sees the whole stack; 3 arrows per
            // craft need room for 3.
            int amount = _recipe.GetAmount(1, out quality, out instance, 1);
            bool room = _recipe.m_item != null
                        && player.GetInventory().CanAddItem(_recipe.m_item.gameObject, amount);
            if (!room) return "rest_queue_full";

            // One ingredient out of several recipe options: the choice is not made by the queue.
            if (_recipe.m_requireOnlyOneIngredient && instance == null && !free)
                return "rest_queue_materials";

            return null;
        }

        private static void Announce(string trouble)
        {
            // Copied before Forget, which sets both to zero.
            int made = _made;
            int left = _left;
            Forget();

            Player player = Player.m_localPlayer;
            // Nothing is said when no item came out of the queue.
            if (player == null || made <= 0) return;

            // A trouble on the very last item still counts as done, as nothing was left to make.
            if (trouble == null || left <= 0)
                player.Message(MessageHud.MessageType.TopLeft, Loc.Plural("rest_queue_done", made));
            else
                player.Message(MessageHud.MessageType.TopLeft, Loc.T(trouble, made, left));
        }
    }
}
