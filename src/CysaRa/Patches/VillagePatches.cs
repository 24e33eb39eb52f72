/*
 * Connects the game's session, world generation, hover text, player update and trade window to the
 * village systems. On Game.Start it registers the trade and life RPCs plus three routed messages.
 * Each ZNet.Update it runs the village ticks and then the oath ticks, each group in its own guard
 * and timed together, and ZNet.Shutdown resets every village-related system. Three PlaceLocations
 * prefixes can each veto an unplaced location according to its switch. The store prefixes hand a
 * village trader's buying and selling to VillageTrade and return false, so the game's own local
 * trade code never runs for those traders.
 */
using System;
using DungeonGen;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // Villages: their messages, ticks, resets, placement switches, talk and stores.
    [HarmonyPatch]
    internal static class VillagePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterVillageRpcs()
        {
            VillageTrade.RegisterRpcs();
            VillageLife.RegisterRpcs();

            // With no routed RPC instance yet, the three named messages go unregistered, while the
            // trade and life registrations above have already run.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;

            // Any exception here is caught and logged as a warning, so it cannot break Game.Start.
            try
            {
                rpc.Register<ZPackage>("CysaRa_VillageTalkAsk", VillageErrands.OnAsk);
                rpc.Register<ZPackage>("CysaRa_VillageTalkAnswer", VillageTalk.OnAnswer);
                rpc.Register<ZPackage>("CysaRa_VillageFolkFell", VillageReturn.OnFell);
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning("Village folk talk could not set up its messages this session, so villagers only talk for the host: " + exception.Message);
            }
        }

        private static readonly int VillageTickTiming = Timing.Part("Villages after ZNet.Update");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
        private static void VillageTick()
        {
            // The finally block records the time even when a guarded block returns early through
            // its catch.
            long timingStarted = Timing.Begin();
            try
            {
                // One failing call skips the remaining calls in this block for that frame; they
                // run again on the next update.
                try
                {
                    Village.Tick();
                    VillageMarker.Tick();
                    VillageTutorial.Tick();
                    BossHugin.Tick();
                    Village.RestockSupplies();
                    VillageLife.ServerTick();
                    VillageReturn.ServerTick();
                    VillageLife.ClientTick();
                    SettlementSiege.ServerTick();
                }
                catch (Exception exception)
                {
                    // Only the first failure is logged, so a fault that repeats every frame does
                    // not flood the log.
                    if (!_tickFailed)
                    {
                        _tickFailed = true;
                        Plugin.Log.LogError("The village tripped up on its tick. The rest keep going. " + exception);
                    }
                }

                // Its own guard, so that a fault here never stops the village tick above it.
                try
                {
                    // The server tick runs before the client tick in the same frame.
                    Oaths.ServerTick();
                    Oaths.ClientTick();
                }
                catch (Exception exception)
                {
                    if (!_oathTickFailed)
                    {
                        _oathTickFailed = true;
                        Plugin.Log.LogError("Faction oaths tripped up on their tick. The rest keep going. " + exception);
                    }
                }
            }
            finally
            {
                Timing.Add(VillageTickTiming, timingStarted);
            }
        }

        /// <summary>
        /// ForgetVillage does not clear these flags, so each message is logged at most once per
        /// game process, not once per session.
        /// </summary>
        private static bool _tickFailed;
        private static bool _oathTickFailed;

        /// <summary>
        /// A prefix, so every system is reset before the network is torn down.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void ForgetVillage()
        {
            Village.Reset();
            VillageMarker.Reset();
            VillageTutorial.Reset();
            BossHugin.Reset();
            VillageStart.Reset();
            VillageLife.Reset();
            Oaths.Reset();
            SettlementSiege.Reset();
            VillageTalk.Reset();
            VillageErrands.Reset();
            VillageStore.Reset();
            VillageLooks.Reset();
            FactionWar.Reset();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GenerateLocationsIfNeeded))]
        private static void WatchLandBeingMade(ZoneSystem __instance)
        {
            try
            {
                // A failure is only logged, so location generation carries on.
                VillageStart.WatchLandBeingMade(__instance);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not watch for the land being made, so the first village is left to the location rules alone. " + exception.Message);
            }
        }

        // With villages off, a village location that is not yet placed is skipped. Locations that are
        // already standing are left alone.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
        private static bool NoVillageWhenOff(ZoneSystem __instance, Vector2s zoneID)
        {
            // Returning false skips PlaceLocations for this whole zone. Each of the three
            // placement prefixes can do this on its own.
            if (Village.On)
                return true;

            // Zones with no planned location, and locations that are already placed or have no
            // location data, pass through unchanged.
            if (!__instance.m_locationInstances.TryGetValue(zoneID, out ZoneSystem.LocationInstance instance))
                return true;

            if (instance.m_placed || instance.m_location == null)
                return true;

            string prefab = instance.m_location.m_prefabName ?? "";
            // Both the base name MP_Village, which covers styled variants that reduce to it, and
            // the start village MP_VillageStart are blocked.
            return VillageStyleMath.BaseOf(prefab) != "MP_Village" && prefab != "MP_VillageStart";
        }

        // With village tiers off, a tier location that is not yet placed is skipped.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
        private static bool NoTiersWhenOff(ZoneSystem __instance, Vector2s zoneID)
        {
            if (VillageTiers.On)
                return true;

            if (!__instance.m_locationInstances.TryGetValue(zoneID, out ZoneSystem.LocationInstance instance))
                return true;

            if (instance.m_placed || instance.m_location == null)
                return true;

            return !VillageTiers.IsTierLocation(instance.m_location.m_prefabName ?? "");
        }

        // The first village is only placed when it is allowed near the start.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
        private static bool NoFirstVillageWhenOff(ZoneSystem __instance, Vector2s zoneID)
        {
            // A missing config entry counts as allowed.
            if (Village.NearTheStart == null || Village.NearTheStart.Value) return true;

            if (!__instance.m_locationInstances.TryGetValue(zoneID, out ZoneSystem.LocationInstance instance)) return true;
            if (instance.m_placed || instance.m_location == null) return true;

            return (instance.m_location.m_prefabName ?? "") != "MP_VillageStart";
        }

        // The talk hint on a villager's hover text.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
        private static void VillagerTalkHint(Character __instance, ref string __result)
        {
            // Villagers are recognised by the group string "CysaRaHearthguard". The hint is only
            // added while talk is on.
            if (__instance != null && __instance.m_group == "CysaRaHearthguard" && VillageTalk.On)
                __result = VillageTalk.Hover(__instance, __result);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void KeepTalkOpen(Player __instance)
        {
            // Runs only while the talk window is open and only for the local player's Update, not
            // for other players.
            if (!VillageTalk.IsOpen || __instance != Player.m_localPlayer) return;

            try
            {
                VillageTalk.Tick();
            }
            catch (Exception exception)
            {
                if (!_talkFailed)
                {
                    _talkFailed = true;
                    Plugin.Log.LogWarning("The village talk window tripped up and closed. This is only logged once. " + exception.Message);
                }

                // The window is closed on every failure, not only the first one that is logged.
                VillageTalk.Close();
            }
        }

        private static bool _talkFailed;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Trader), nameof(Trader.Start))]
        private static void RememberTrader(Trader __instance)
        {
            VillageTrade.Remember(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
        private static void OpenVillageStore(StoreGui __instance, Trader trader)
        {
            // Every opened store is passed to VillageStore. Only village traders are sent an ask
            // with the flag set to true.
            VillageStore.Shown(__instance, trader);
            if (VillageTrade.Ours(trader)) VillageTrade.Ask(trader, true);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Hide))]
        private static void CloseVillageStore()
        {
            VillageTrade.Closed();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Update))]
        private static void WatchVillageStore(StoreGui __instance)
        {
            VillageStore.Watch(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.FillList))]
        private static void ColourSellList(StoreGui __instance)
        {
            VillageStore.Listed(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.UpdateBuyButton))]
        private static void SellButtonLabel(StoreGui __instance)
        {
            VillageStore.BuyButton(__instance);
        }

        // A village trader with nothing to offer clears the selection instead of selecting.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.SelectItem))]
        private static bool NothingToSelect(StoreGui __instance)
        {
            Trader trader = VillageStore.Open(__instance);
            // The || stops early, so available items are only counted for a village trader. One
            // with none left clears the selection, and the game's SelectItem is skipped.
            if (!VillageTrade.Ours(trader) || trader.GetAvailableItems().Count != 0) return true;

            VillageStore.ClearSelection(__instance);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.BuySelectedItem))]
        private static bool BuyThroughServer(StoreGui __instance)
        {
            // Other traders fall through to the game's own purchase.
            if (!VillageTrade.Ours(VillageStore.Open(__instance))) return true;

            Trader.TradeItem item = VillageStore.Selected(__instance);
            // With nothing selected, the game's purchase is still skipped, so the click does
            // nothing.
            if (item?.m_prefab == null) return false;

            // In selling mode the whole selected stack is offered under its prefab name. Buying
            // sends only the prefab name.
            if (VillageStore.Selling)
            {
                VillageTrade.Sell(item.m_prefab.gameObject.name, item.m_stack);
            }
            else
            {
                VillageTrade.Buy(item.m_prefab.gameObject.name);
            }

            return false;
        }

        // The sale goes through the server.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.SellItem))]
        private static bool SellThroughServer(StoreGui __instance)
        {
            if (!VillageTrade.Ours(VillageStore.Open(__instance))) return true;

            // A missing offered item or an empty name ends the sale silently, and the game's
            // SellItem still does not run.
            ItemDrop.ItemData item = VillageStore.Offered();
            if (item == null) return false;

            string what = VillageStore.NameOf(item);
            if (string.IsNullOrEmpty(what)) return false;

            VillageTrade.Sell(what, item.m_stack);
            return false;
        }
    }
}
