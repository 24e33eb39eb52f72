using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Every ten seconds, while the local player stands inside an enabled ward that counts
    // as home, their inventory is quick-stacked into the containers nearby.
    [HarmonyPatch]
    internal static class HomeStack
    {
        internal static PlayerOption<bool> Enabled;

        internal const float Every = 10f;
        private static float _next;
        private static bool _failed;
        private static bool _toldAside;
        internal static int Runs;

        private static readonly AccessTools.FieldRef<List<PrivateArea> > AllWards =
            SafeAccess.StaticFieldRef<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");

        internal static bool On
        {
            get
            {
                if (Enabled == null || !Enabled.Value)
                    return false;
                // Another mod that puts things away takes precedence; this is told once.
                if (Enabled.Aside || StorageTools.Aside) {
                    // The flag is never reset, so the message appears once per session even if the
                    // other mod comes and goes.
                    if (!_toldAside) {
                        _toldAside = true;
                        Plugin.Log.LogInfo("Quick-stack at home sits out while another " +
                            "mod puts your things away for you.");
                    }
                    return false;
                }
                return true;
            }
        }

        // Home is an enabled ward whose circle the player stands in, and which the player
        // built, is permitted on, or has had shared with them.
        internal static bool AtHome(Player player)
        {
            // When the ward list cannot be reached, nowhere counts as home and nothing is stacked.
            List<PrivateArea> all = AllWards != null ? AllWards() : null;
            if (player == null || all == null)
                return false;
            Vector3 me = player.transform.position;
            long id = player.GetPlayerID();
            foreach (PrivateArea ward in all) {
                // A ward counts only when the player stands strictly inside its radius, measured
                // on the ground plane; height is ignored.
                if (ward == null || Utils.DistanceXZ(ward.transform.position, me) >= ward.m_radius)
                    continue;
                ZNetView view = ward.GetComponent<ZNetView>();
                ZDO zdo = (view != null && view.IsValid()) ? view.GetZDO() : null;
                // A ward without a valid ZDO, or one switched off, is never home, whoever owns it.
                if (zdo == null || !zdo.GetBool(ZDOVars.s_enabled, false))
                    continue;
                // Any one of builder, permitted player or shared-with player is enough; the first
                // matching ward ends the search.
                if (zdo.GetLong(ZDOVars.s_creator, 0L) == id ||
                    ServerFar.Permitted(zdo, id) || PortalSetup.SharedWith(zdo, id))
                    return true;
            }
            return false;
        }

        internal static bool Ready(Player player)
        {
            // Dead, teleporting or scripted players are skipped, so items never move
            // mid-transition.
            if (player == null || player.IsDead() || player.InCutscene() ||
                player.IsTeleporting() || player.InIntro())
                return false;
            // Not while the inventory, the build camera or another window is open.
            if (InventoryGui.IsVisible() || BuildCamera.Active || Ui.Busy())
                return false;
            return AtHome(player);
        }

        internal static void Run(Player player)
        {
            Runs++;
            // Quietly is raised only for the quick-stack call and lowered in finally, so a throw
            // inside the call cannot leave it set.
            InventoryTools.Quietly = true;
            try { InventoryTools.QuickStack(player); }
            finally { InventoryTools.Quietly = false; }
        }

        // The first failure is logged once and switches this off. Quietly is reset because
        // the throw may have come from inside a move.
        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void Tick(Player __instance)
        {
            // Only the local player's own Update drives this; other players' copies on this client
            // are ignored.
            if (__instance == null || __instance != Player.m_localPlayer || _failed ||
                Time.time < _next)
                return;
            // The next time is set before the work runs, so a throw or a failed check still waits
            // a full ten seconds before trying again.
            _next = Time.time + Every;
            try {
                if (On && Ready(__instance))
                    Run(__instance);
            } catch (Exception e) {
                // Once set, nothing in this class clears the flag again, so quick-stack stays off
                // for the rest of the session.
                _failed = true;
                InventoryTools.Quietly = false;
                Plugin.Log.LogError("Quick-stack at home tripped up. The game carries on, " +
                    "and this is only logged once. " + e);
            }
        }
    }
}
