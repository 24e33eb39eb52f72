using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Reckoning Stone answering the ledger, his fall being told, his pages being read,
    /// and his altar being placed clear of the other bosses' places.
    /// </summary>
    [HarmonyPatch]
    internal static class BokrPatches
    {
        /// <summary>No listed place may stand closer to his altar than this.</summary>
        private const float AltarClearance = 300f;

        /// <summary>The boss places his altar keeps clear of.</summary>
        private static readonly string[] KeepClearOf = { "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance1", "FaderLocation", "MP_MosskinAltar", "MP_GravejarlAltar", "MP_VordrAltar" };

        /// <summary>
        /// Registers Bokr's summoning message once the game starts.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterSummon()
        {
            var zrpc = ZRoutedRpc.instance;
            if (zrpc == null) return;

            try { zrpc.Register<ZPackage>("CysaRa_BokrSummon", BokrAltar.OnSummon); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not set up the CysaRa_BokrSummon message, so Bokr will not answer the Reckoning Stone this session. The rest of CysaRa is set up. " + e.Message);
            }
        }

        /// <summary>
        /// An item used on the stone by the local player is offered to Bokr's altar first.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RuneStone), "UseItem")]
        private static bool LayTheLedgerOnTheStone(RuneStone __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            var player = user as Player;
            // Remote players and other humanoids go through the game's own handling untouched.
            if (player == null || player != Player.m_localPlayer) return true;

            if (BokrAltar.Offer(player, __instance, item))
            {
                __result = true;
                // Returning false skips the stone's own UseItem, and __result becomes what the
                // game sees.
                return false;
            }
            return true;
        }

        /// <summary>
        /// A plain use of the stone by the local player is offered to Bokr's altar as well.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RuneStone), "Interact")]
        private static bool CallHimWithTheUseKey(RuneStone __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Hold and alternate uses keep their normal behaviour; only a plain press is offered
            // to the altar.
            if (hold || alt) return true;

            var player = character as Player;
            if (player == null || player != Player.m_localPlayer) return true;

            if (BokrAltar.Offer(player, __instance, null))
            {
                __result = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Nothing is added when the stone shows no hover text, and an empty altar line leaves the
        /// text unchanged.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RuneStone), "GetHoverText")]
        private static void TellAboutTheLedger(RuneStone __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result)) return;
            string line = BokrAltar.HoverLine(__instance);
            if (line.Length != 0) __result += "\n" + line;
        }

        /// <summary>When he falls, his tale is told.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void TellHeFell(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer()) return;
            // Matched by prefab name, so any instance of MP_Bokr dying tells the tale, whoever
            // killed him.
            if (Utils.GetPrefabName(__instance.gameObject) != "MP_Bokr") return;
            BossTales.Tell("bokr_fall");
        }

        /// <summary>
        /// A page of the ledger used by the local player is read rather than used.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "UseItem", typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool))]
        private static bool ReadThePage(Humanoid __instance, ItemDrop.ItemData item)
        {
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || !BokrPrize.IsPage(item)) return true;

            try { BokrPrize.Read(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("A page of the ledger could not be read. " + e.Message);
                // On a failed read the item falls through to its normal use instead of being
                // swallowed.
                return true;
            }
            return false;
        }

        /// <summary>
        /// The Reckoning Stone is not placed while Bokr is switched off.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), "PlaceLocations")]
        private static bool NoStoneWhenOff(ZoneSystem __instance, Vector2s zoneID)
        {
            // Anything not the unplaced altar is left to the game; for the altar, placement is
            // skipped entirely while Bokr is off.
            if (!__instance.m_locationInstances.TryGetValue(zoneID, out var location)) return true;
            if (location.m_placed || location.m_location == null) return true;
            if ((location.m_location.m_prefabName ?? "") != "MP_BokrAltar") return true;
            return Bokr.On;
        }

        /// <summary>
        /// A place for his altar is passed over when one of the listed places stands too close.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), "RegisterLocation")]
        private static bool KeepClearOfOtherAltars(ZoneSystem __instance, ZoneSystem.ZoneLocation location, Vector3 pos, bool generated)
        {
            // Only placements where generated is false are checked; those passed as generated are
            // never filtered here.
            if (generated) return true;
            if (location == null || (location.m_prefabName ?? "") != "MP_BokrAltar") return true;

            foreach (var p in __instance.m_locationInstances.Values)
            {
                string other = p.m_location == null ? "" : p.m_location.m_prefabName ?? "";
                if (System.Array.IndexOf(KeepClearOf, other) < 0) continue;
                // Distance on the ground plane only, so height differences do not count toward the
                // 300 m.
                if (Utils.DistanceXZ(p.m_position, pos) >= AltarClearance) continue;

                Plugin.Detail("A place for MP_BokrAltar at " + pos.ToString("F0") + " was passed over because " + other + " stands within " + Mathf.RoundToInt(AltarClearance) + " m of it.");
                return false;
            }

            return true;
        }
    }
}
