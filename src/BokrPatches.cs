using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Lets Bokr be called at the rune stone.
    ///
    /// Laying the ledger on the stone, or using it, summons him; the stone's
    /// hover text tells about the ledger; his fall is told; reading a page of
    /// the ledger is handled here. His altar is only placed while he is on, and
    /// never within AltarClearance of another boss location.
    /// </summary>
    [HarmonyPatch]
    internal static class BokrPatches
    {
        // How far the altar keeps from every location in KeepClearOf.
        private const float AltarClearance = 300f;

        // The boss locations this altar must not stand within AltarClearance
        // of, named by their prefab.
        private static readonly string[] KeepClearOf = { "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance1", "FaderLocation", "MP_MosskinAltar", "MP_GravejarlAltar", "MP_VordrAltar" };

        /// <summary>
        /// If there is no ZRoutedRpc when the game starts, the summon message is never registered
        /// this session.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterSummon()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            try
            {
                rpc.Register("CysaRa_BokrSummon", new Action<long, ZPackage>(BokrAltar.OnSummon));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not set up the CysaRa_BokrSummon message, so Bokr will not answer the Reckoning Stone this session. The rest of CysaRa is set up. " + e.Message);
            }
        }

        /// <summary>
        /// Only the local player is handled here. Returning false skips the game's own UseItem, and
        /// __result reports the item as used.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.UseItem))]
        private static bool LayTheLedgerOnTheStone(RuneStone __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) return true;
            if (BokrAltar.Offer(player, __instance, item))
            {
                __result = true;
                return false;
            }
            return true;
        }

        // The use key is a call too, not only laying the ledger on the stone.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
        private static bool CallHimWithTheUseKey(RuneStone __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Hold and alt uses are left to the game.
            if (hold || alt) return true;
            Player player = character as Player;
            if (player == null || player != Player.m_localPlayer) return true;
            if (BokrAltar.Offer(player, __instance, null))
            {
                __result = true;
                return false;
            }
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.GetHoverText))]
        private static void TellAboutTheLedger(RuneStone __instance, ref string __result)
        {
            // An empty hover text stays empty, so no ledger line appears on a stone that shows
            // nothing.
            if (string.IsNullOrEmpty(__result)) return;
            string added = BokrAltar.HoverLine(__instance);
            if (added.Length > 0) __result += "\n" + added;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static void TellHeFell(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer()) return;
            if (Utils.GetPrefabName(__instance.gameObject) != "MP_Bokr") return;
            BossTales.Tell("bokr_fall");
        }

        // Reading a page of the ledger is handled here; if it throws, the
        // game's own use goes on.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) })]
        private static bool ReadThePage(Humanoid __instance, ItemDrop.ItemData item)
        {
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return true;
            if (!BokrPrize.IsPage(item)) return true;
            try
            {
                BokrPrize.Read();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("A page of the ledger could not be read. " + e.Message);
                return true;
            }
            return false;
        }

        // While Bokr is not on, his altar is not placed in the world.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
        private static bool NoStoneWhenOff(ZoneSystem __instance, Vector2s zoneID)
        {
            // Only an unplaced MP_BokrAltar instance is held back. Every other zone places as
            // usual.
            if (!__instance.m_locationInstances.TryGetValue(zoneID, out ZoneSystem.LocationInstance instance)) return true;
            if (instance.m_placed || instance.m_location == null) return true;
            if ((instance.m_location.m_prefabName ?? "") != "MP_BokrAltar") return true;
            return Bokr.On;
        }

        // A place for the altar that lands within AltarClearance of another
        // boss location is passed over, so another site is looked at.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RegisterLocation))]
        private static bool KeepClearOfOtherAltars(ZoneSystem __instance, ZoneSystem.ZoneLocation location, Vector3 pos, bool generated)
        {
            // Only new placements are checked. Generated ones are registered as they are.
            if (generated) return true;
            if (location == null || (location.m_prefabName ?? "") != "MP_BokrAltar") return true;

            foreach (ZoneSystem.LocationInstance instance in __instance.m_locationInstances.Values)
            {
                string prefab = instance.m_location == null ? "" : (instance.m_location.m_prefabName ?? "");

                if (Array.IndexOf(KeepClearOf, prefab) >= 0)
                {
                    // Distance is measured in the XZ plane, so height is ignored. At exactly 300 m
                    // the place counts as clear.
                    if (Utils.DistanceXZ(instance.m_position, pos) >= AltarClearance) continue;

                    Plugin.Detail("A place for MP_BokrAltar at " + pos.ToString("F0") + " was passed over because " + prefab + " stands within " + Mathf.RoundToInt(AltarClearance) + " m of it.");
                    // Returning false skips registering this place.
                    return false;
                }
            }
            return true;
        }
    }
}
