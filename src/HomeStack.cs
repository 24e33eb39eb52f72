using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Quick-stack at home. Every few seconds, while the local player stands inside an enabled ward that is theirs,
    // permits them or is shared with them, their items are quick-stacked into the storage nearby.
    [HarmonyPatch]
    internal static class HomeStack
    {
        internal static PlayerOption<bool> Enabled;

        internal const float Every = 10f;
        private static float _next;
        private static bool _failed;
        private static bool _toldAside;
        internal static int Runs;

        // Off while another mod handles putting items away; that is logged once.
        internal static bool On
        {
            get
            {
                if (Enabled == null || !Enabled.Value)
                {
                    return false;
                }

                if (Enabled.Aside || StorageTools.Aside)
                {
                    if (!_toldAside)
                    {
                        _toldAside = true;
                        Plugin.Log.LogInfo("Quick-stack at home sits out while another mod puts your things away for you.");
                    }

                    return false;
                }

                return true;
            }
        }

        // Inside an enabled ward that the player created, is permitted on, or that is shared with them.
        internal static bool AtHome(Player player)
        {
            List<PrivateArea> wards = AllWards != null ? AllWards() : null;
            if (player == null || wards == null)
            {
                return false;
            }

            Vector3 at = player.transform.position;
            long id = player.GetPlayerID();
            foreach (PrivateArea ward in wards)
            {
                if (ward == null || Utils.DistanceXZ(ward.transform.position, at) >= ward.m_radius)
                {
                    continue;
                }

                ZNetView owner = ward.GetComponent<ZNetView>();
                ZDO zdo = owner != null && owner.IsValid() ? owner.GetZDO() : null;
                if (zdo == null || !zdo.GetBool(ZDOVars.s_enabled, false))
                {
                    continue;
                }

                if (zdo.GetLong(ZDOVars.s_creator, 0L) == id || ServerFar.Permitted(zdo, id) || PortalSetup.SharedWith(zdo, id))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool Ready(Player player)
        {
            if (player == null || player.IsDead() || player.InCutscene() || player.IsTeleporting() || player.InIntro())
            {
                return false;
            }

            if (InventoryGui.IsVisible() || BuildCamera.Active || Ui.Busy())
            {
                return false;
            }

            return AtHome(player);
        }

        // Quick-stacks quietly.
        internal static void Run(Player player)
        {
            Runs++;
            InventoryTools.Quietly = true;
            try
            {
                InventoryTools.QuickStack(player);
            }
            finally
            {
                InventoryTools.Quietly = false;
            }
        }

        // Checked after the local player's update, at most once every Every seconds. A failure stops it for the
        // rest of the session and is logged once.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Tick(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer || _failed || Time.time < _next)
            {
                return;
            }

            _next = Time.time + Every;

            try
            {
                if (On && Ready(__instance))
                {
                    Run(__instance);
                }
            }
            catch (Exception error)
            {
                _failed = true;
                InventoryTools.Quietly = false;
                Plugin.Log.LogError("Quick-stack at home tripped up. The game carries on, and this is only logged once. " + error);
            }
        }

        private static readonly AccessTools.FieldRef<List<PrivateArea>> AllWards =
            SafeAccess.StaticFieldRef<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");
    }
}
