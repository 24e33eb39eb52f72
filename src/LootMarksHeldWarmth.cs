using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Weapon marks that keep you warm.
    ///
    /// Player.UpdateEnvStatusEffects asks EnvMan whether it is freezing or cold before it applies
    /// Wet and Frost. This file swaps those calls for its own, which take the game's own verdict
    /// and then, but only when a warm mark is present, ask ours as well.
    /// </summary>
    [HarmonyPatch]
    internal static class LootMarksHeldWarmth
    {
        // The player being ticked. The transpiled calls below take no argument, so the prefix
        // hands the player over and the finalizer clears it again.
        private static Player _who;

        /// <summary>
        /// True only when the player has a warm mark and every switch it depends on is on; a null
        /// player or any switch off counts as no warmth.
        /// </summary>
        internal static bool Warmer(Player player)
        {
            if (player == null || !LootMarks.On || !LootMarksBody.HeldOn
                || LootMarksBodyHooks.Mine(player) == null)
            {
                return false;
            }

            return LootMarks.Total(player, "wrm") > 0f;
        }

        // The game's own verdict first; a warm mark only ever takes freezing away.
        private static bool Freezing()
        {
            bool game = EnvMan.IsFreezing();
            // Warmer is only asked when the game already says freezing, so the mark's cost is paid
            // only where it could change the answer.
            if (game && Warmer(_who))
            {
                return false;
            }

            return game;
        }

        // Without a warm mark this is the game's verdict. With one, it is only cold while it is
        // freezing and the wearer is out of shelter.
        private static bool Cold()
        {
            bool game = EnvMan.IsCold();
            if (!Warmer(_who))
            {
                return game;
            }

            // With a warm mark, plain cold weather no longer counts; only freezing weather outside
            // shelter does. _who is not null here, because Warmer returned true.
            return EnvMan.IsFreezing() && !_who.InShelter();
        }

        // Game tick, for the environment-received-warmth methods to get ahold of the player
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
        private static void Before(Player __instance)
        {
            // Set before the method body runs so that Freezing and Cold, called from inside it,
            // see this player.
            _who = __instance;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
        private static void After()
        {
            // A finalizer runs even when the method throws, so a stale player is never left behind
            // for the next tick.
            _who = null;
        }

        // Swap the game's IsFreezing and IsCold calls for Freezing and Cold above.
        //
        // The matched references are the game's own, resolved by name from EnvMan, so nothing
        // here depends on Valheim's metadata token.
        //
        // If fewer than two are found the warning says so; the mark still reads in the tooltip.
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
        private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> instructions)
        {
            var instr = new List<CodeInstruction>(instructions);
            int found = 0;
            foreach (var ci in instr)
            {
                // Both sides must resolve; if either lookup failed, the call is left as the game's
                // own.
                if (GameFreezing != null && OurFreezing != null && ci.Calls(GameFreezing))
                {
                    ci.operand = OurFreezing;
                    found++;
                }
                else if (GameCold != null && OurCold != null && ci.Calls(GameCold))
                {
                    ci.operand = OurCold;
                    found++;
                }
            }

            // Two means one freezing check and one cold check were swapped. The count does not
            // show which one was missing, or whether there were extras.
            if (found < 2)
            {
                Plugin.Log.LogWarning("Weapon marks keep you warm found no cold check in "
                    + "the game's weather code, so warm weapons only show in the tooltip.");
            }

            return instr;
        }

        private static readonly MethodInfo GameFreezing =
            AccessTools.Method(typeof(EnvMan), "IsFreezing");

        private static readonly MethodInfo GameCold =
            AccessTools.Method(typeof(EnvMan), "IsCold");

        private static readonly MethodInfo OurFreezing =
            AccessTools.Method(typeof(LootMarksHeldWarmth), "Freezing");

        private static readonly MethodInfo OurCold =
            AccessTools.Method(typeof(LootMarksHeldWarmth), "Cold");
    }
}
