using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The barracks, and the loadout, which are out of the item drawer.
    /// </summary>
    /// <remarks>
    /// Up here rather than leaning on the drawer's own Update, because that window is handed to the
    /// engine's panel system, which takes it over. The drawer's Update and its visibility
    /// prefixes on the panel group never run while it is open. The recipe list, which leans on
    /// those, is dark behind it and carries on.
    ///
    /// Player.Update runs every frame and is never handed over, so this runs there. It only
    /// does anything while the barracks or the loadout is open.
    ///
    /// The loadout asks that entry's saves through TamerBarracksSession, and those are only
    /// fetched when the barracks opens, so opening it straight off the sheet shows that entry's
    /// loadouts with nothing saved. Opening the barracks first is what brings them down, after
    /// which the loadout windows on them as well.
    ///
    /// Watched off Player.Update, the same as the work area window, and the cost lands
    /// with the rest of the mod's.
    /// </remarks>
    [HarmonyPatch]
    internal static class CompanionBarracksUiPatches
    {
        /// <summary>Named at BepInEx's Timings window for the whole pass, the barracks and the loadout along with it.</summary>
        private static readonly int TickTiming = Timing.Part("The barracks and loadout windows after Player.Update");

        /// <summary>
        /// Set on the first failure and never cleared, so the error is logged once per session
        /// however often the windows keep failing.
        /// </summary>
        private static bool _failed;

        [HarmonyPatch(typeof(Player), nameof(Player.Update)), HarmonyPostfix]
        private static void Watch(Player __instance)
        {
            // Only the local player's Update drives the windows, and nothing is timed or ticked
            // unless the barracks or the loadout is open.
            if (__instance != Player.m_localPlayer || !AdminPanel.BarracksOpen && !AdminPanel.LoadoutOpen) return;

            long stamp = Timing.Begin();
            try
            {
                // The barracks ticks before the loadout, since the loadout reads the saves the
                // barracks brings down.
                AdminPanel.BarracksTick();
                AdminPanel.LoadoutTick();
            }
            catch (System.Exception e)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("The barracks window tripped up and closed. The game carries on, and this is only logged once. " + e);
                }

                // Both windows close on any failure, because the exception does not say which one
                // threw, and a closed window stops this from running next frame.
                AdminPanel.CloseBarracks();
                AdminPanel.CloseLoadout(false);
            }
            finally { Timing.Add(TickTiming, stamp); }
        }
    }

    /// <summary>
    /// Remembers where the program came from, for editing it rather than shadowing it.
    /// </summary>
    /// <remarks>
    /// ObjectDB.Awake is the point the game's own data is set, which keeps what is about to be
    /// replaced. It runs before anything of ours changes the list, which is what the priority
    /// is for, so a removal of our own isn't counted as vanilla.
    /// </remarks>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class AdminItemOrigins
    {
        /// <summary>
        /// First priority makes this prefix run ahead of any other patch on Awake, so the recorded
        /// list is the game's own before anything edits it.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Remember(ObjectDB __instance) { AdminPanel.RememberVanilla(__instance); }
    }

    /// <summary>
    /// The same, for the prefabs the recipe program edits, which live on the network scene.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class AdminPrefabOrigins
    {
        /// <summary>
        /// Same ordering as the item list: the prefabs are recorded before any other prefix can
        /// change the scene's list.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Remember(ZNetScene __instance) { AdminPanel.RememberVanillaPrefabs(__instance); }
    }

    /// <summary>
    /// The tamed list and the marks window, kept up each frame and closed if they trip up.
    /// </summary>
    [HarmonyPatch]
    internal static class TamerStewardUiPatches
    {
        private static bool _failed;

        [HarmonyPatch(typeof(Player), nameof(Player.Update)), HarmonyPostfix]
        private static void Watch(Player __instance)
        {
            // This runs every frame for the local player with no open check, so the ticks are
            // expected to return quickly when nothing is shown.
            if (__instance != Player.m_localPlayer) return;
            try
            {
                AdminPanel.MarksTick(__instance);
                AdminPanel.TamesTick();
            }
            catch (System.Exception e)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("The tamer steward window tripped up and closed. The game carries on, and this is only logged once. " + e);
                }

                // Only the tamed list is closed here, so a failure in the marks window will throw
                // again next frame, though it is logged only once.
                AdminPanel.CloseTames();
            }
        }
    }
}
