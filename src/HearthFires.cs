/*
 * Adds a lit or unlit state to player-built fires, stored as an int on each fire's ZDO, and
 * patches the Fireplace class around it. A new fire is marked unlit when its creator is set, and a
 * lit fire is marked unlit again when its fuel reaches zero. While a fire is unlit, IsBurning
 * reports false. Using an unlit fire that has fuel looks for a spark and then sends an RPC that
 * only the owner carries out. Separately, wood fires take other woods at set fuel values, and
 * candle fires can switch to refilling before each update.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Player-built fires start unlit and have to be lit (torch, nearby burning fire, flint,
    /// or anywhere in the Ashlands), other woods can be burned at a wood fire, and candles
    /// can be refilled with the item they were built from.
    /// </summary>
    [HarmonyPatch]
    internal static class HearthFires
    {
        /// <summary>
        /// Synced settings. The getters below treat a missing setting as off, so every patch stays
        /// inert until a value is assigned.
        /// </summary>
        internal static Synced<bool> AnyWood;
        internal static Synced<bool> NeedLighting;
        internal static Synced<bool> RefillCandles;

        private static bool WoodOn => AnyWood != null && AnyWood.Value;
        private static bool LightingOn => NeedLighting != null && NeedLighting.Value;
        private static bool CandlesOn => RefillCandles != null && RefillCandles.Value;

        /// <summary>
        /// ZDO key for the unlit flag. A value of 1 means unlit, and 0 or never set means lit.
        /// </summary>
        private static readonly int UnlitKey = "mp_hearth_unlit".GetStableHashCode();
        /// <summary>
        /// Reflected field accessors. ViewOf returns null when View is null, and the PieceOf users
        /// fall back to GetComponent&lt;Piece&gt;.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> View =
            SafeAccess.FieldRef<Fireplace, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fireplace, Piece> PieceOf =
            SafeAccess.FieldRef<Fireplace, Piece>("m_piece");
        private static readonly MethodInfo UpdateState =
            AccessTools.Method(typeof(Fireplace), "UpdateState");
        /// <summary>
        /// Keyed weakly by fire, so an entry goes away with its fire. Each entry keeps the fire's
        /// settings from before any candle change.
        /// </summary>
        private static readonly ConditionalWeakTable<Fireplace, Candle> Candles =
            new ConditionalWeakTable<Fireplace, Candle>();

        /// <summary>
        /// Snapshot taken on a fire's first FollowCandle call: whether it counts as a candle, plus
        /// its original m_canRefill and m_fuelItem.
        /// </summary>
        private sealed class Candle
        {
            public bool IsCandle;
            public bool Refill;
            public ItemDrop Fuel;
        }
        private const string LightRpc = "MP_HearthLight";

        /// <summary>
        /// Radius for the nearby-fire spark. It is compared squared, so any burning fire within 16
        /// squared units counts.
        /// </summary>
        private const float NearbyFire = 4f;

        /// <summary>
        /// Fuel added per item, keyed by drop prefab name with ordinal matching. Names not listed
        /// fall through to the normal UseItem.
        /// </summary>
        private static readonly Dictionary<string, float> WoodWorth = new Dictionary<string, float>(StringComparer.Ordinal)
        {
            ["FineWood"] = 2f,
            ["RoundLog"] = 2f,
            ["ElderBark"] = 2f,
            ["Coal"] = 2f,
            ["YggdrasilWood"] = 3f,
            ["Blackwood"] = 3f,
        };

        /// <summary>
        /// Returns null for a missing fire, a missing accessor or an invalid view, so callers only
        /// need one null check.
        /// </summary>
        private static ZNetView ViewOf(Fireplace fire)
        {
            if (fire == null || View == null) return null;
            ZNetView view = View(fire);
            if (view == null || !view.IsValid()) return null;
            return view;
        }

        private static bool PlayerBuilt(Fireplace fire)
        {
            Piece piece = PieceOf != null ? PieceOf(fire) : fire.GetComponent<Piece>();
            return piece != null && piece.IsPlacedByPlayer();
        }

        /// <summary>
        /// Only refillable, finite-fuel fires that cannot be switched off, have a fuel item and
        /// were player-built take part in lighting.
        /// </summary>
        private static bool Lightable(Fireplace fire)
        {
            return fire.m_canRefill && !fire.m_infiniteFuel && !fire.m_canTurnOff
                && fire.m_fuelItem != null && PlayerBuilt(fire);
        }

        private static bool Unlit(ZNetView view)
        {
            return view != null && view.GetZDO().GetInt(UnlitKey) == 1;
        }

        private static bool InAshlands(Fireplace fire)
        {
            return Heightmap.FindBiome(fire.transform.position) == Heightmap.Biome.AshLands;
        }

        /// <summary>
        /// Acts only on the owner and only when the fire is not already unlit. Fires in the
        /// Ashlands never go cold.
        /// </summary>
        private static void PutOut(Fireplace fire, ZNetView view)
        {
            if (view.IsOwner() && !Unlit(view) && !InAshlands(fire))
                view.GetZDO().Set(UnlitKey, 1);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fireplace), "Awake")]
        private static void SetUp(Fireplace __instance)
        {
            ZNetView view = ViewOf(__instance);
            if (view == null) return;
            Fireplace fire = __instance;
            // The lambda captures this fire, so each instance's RPC handler lights only itself.
            view.Register(LightRpc, (long sender) => Lit(fire));
            // Applies candle settings at spawn, before the first update or interaction.
            FollowCandle(fire);
        }

        private static void Lit(Fireplace fire)
        {
            ZNetView view = ViewOf(fire);
            // Senders call InvokeRPC without checking ownership, so this owner check decides which
            // peer writes the flag.
            if (view == null || !view.IsOwner() || !Unlit(view)) return;
            view.GetZDO().Set(UnlitKey, 0);
            fire.m_fuelAddedEffects.Create(fire.transform.position, fire.transform.rotation);
            try
            {
                // Runs the private UpdateState through reflection so the visuals switch right
                // away. Any exception is ignored, and the ZDO change already made stands.
                UpdateState?.Invoke(fire, null);
            }
            catch (Exception)
            {
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        private static void BeforeUpdate(Fireplace __instance)
        {
            // Runs before every update, so a change to RefillCandles takes effect on existing
            // candles without rebuilding them.
            FollowCandle(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        private static void AfterUpdate(Fireplace __instance)
        {
            if (!LightingOn) return;
            ZNetView view = ViewOf(__instance);
            // Empty fuel on the owner turns a lit, lightable fire cold. PutOut skips fires that
            // are already unlit.
            if (view != null && view.IsOwner() && view.GetZDO().GetFloat(ZDOVars.s_fuel) <= 0f && Lightable(__instance))
                PutOut(__instance, view);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static void NewFireStartsCold(Piece __instance)
        {
            // Fires when the game records who built a piece. That is the point at which
            // PlayerBuilt can become true, so a freshly built fire starts cold.
            if (!LightingOn || __instance == null) return;
            Fireplace fire = __instance.GetComponent<Fireplace>();
            if (fire == null) return;
            ZNetView view = ViewOf(fire);
            if (view != null && Lightable(fire))
                PutOut(fire, view);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fireplace), "IsBurning")]
        private static void ColdFireDoesNotBurn(Fireplace __instance, ref bool __result)
        {
            // Only ever turns true into false. Infinite-fuel fires are never reported as cold.
            if (__result && LightingOn && !__instance.m_infiniteFuel && Unlit(ViewOf(__instance)))
                __result = false;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Fireplace), "Interact")]
        private static bool LightOnUse(Fireplace __instance, Humanoid user, bool hold, ref bool __result, bool __runOriginal)
        {
            // If an earlier prefix already skipped the original, keep skipping it.
            if (!__runOriginal) return false;
            if (hold || !LightingOn) return true;

            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) return true;

            ZNetView view = ViewOf(__instance);
            // A lit fire, or a cold fire with no fuel, gets the normal Interact (for example,
            // adding fuel).
            if (view == null || !Unlit(view) || view.GetZDO().GetFloat(ZDOVars.s_fuel) <= 0f) return true;

            string spark = Spark(__instance, player);
            if (spark == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("hearth_fire_needs_spark"));
                // No spark found: the use is refused and the fire stays unlit.
                __result = false;
                return false;
            }

            // A fire without an owner is claimed first so the RPC has an owner to act on it.
            if (!view.HasOwner()) view.ClaimOwnership();
            view.InvokeRPC(LightRpc);
            player.Message(MessageHud.MessageType.Center, Loc.T(spark));
            __result = true;
            return false;
        }

        /// <summary>
        /// Returns a localization key, or null when there is no spark. The checks run in this
        /// order: Ashlands, a torch in either hand, a burning fire within NearbyFire, then flint.
        /// Flint is the only source that is used up.
        /// </summary>
        private static string Spark(Fireplace fire, Player player)
        {
            if (InAshlands(fire)) return "hearth_fire_lit_ash";
            if (IsTorch(player.RightItem) || IsTorch(player.LeftItem)) return "hearth_fire_lit_torch";

            Vector3 position = fire.transform.position;
            foreach (Fireplace other in StationRegistry.Fires())
            {
                if (other == null || other == fire) continue;
                if ((other.transform.position - position).sqrMagnitude <= NearbyFire * NearbyFire
                    && ViewOf(other) != null && other.IsBurning())
                    return "hearth_fire_lit_near";
            }

            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData flint = inventory?.GetItem("Flint", -1, true);
            // One flint is removed only when nothing earlier matched. If the removal fails, no
            // spark is given.
            if (flint != null && inventory.RemoveItem(flint, 1)) return "hearth_fire_lit_flint";
            return null;
        }

        private static bool IsTorch(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
        }

        /// <summary>
        /// Lights a cold fire that has fuel, with no spark check, for callers elsewhere in the
        /// program.
        /// </summary>
        internal static void CompanionLights(Fireplace fire)
        {
            if (!LightingOn) return;
            ZNetView view = ViewOf(fire);
            if (view != null && Unlit(view) && view.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f)
                view.InvokeRPC(LightRpc);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Fireplace), "UseItem")]
        private static bool BurnOtherWood(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Only refillable, finite-fuel fires whose fuel prefab is named "Wood" accept other
            // woods.
            if (!WoodOn || item == null || item.m_dropPrefab == null || !__instance.m_canRefill
                || __instance.m_infiniteFuel || __instance.m_fuelItem == null
                || __instance.m_fuelItem.gameObject.name != "Wood")
                return true;

            if (!WoodWorth.TryGetValue(item.m_dropPrefab.name, out float worth)) return true;

            Player player = user as Player;
            ZNetView view = ViewOf(__instance);
            if (player == null || player != Player.m_localPlayer || view == null) return true;

            // Set before the checks, so even a refused add counts as handled and the original
            // never runs.
            __result = true;
            // Fuel is rounded up. For example, 9.2 with m_maxFuel 10 becomes 10 and counts as
            // full.
            if (Mathf.CeilToInt(view.GetZDO().GetFloat(ZDOVars.s_fuel)) >= __instance.m_maxFuel)
            {
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$msg_cantaddmore", item.m_shared.m_name));
                return false;
            }
            if (!player.GetInventory().RemoveItem(item, 1)) return false;

            if (!view.HasOwner()) view.ClaimOwnership();
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$msg_fireadding", item.m_shared.m_name));
            // Adds worth units of fuel on the owner, for example 3 for Blackwood.
            view.InvokeRPC("RPC_AddFuelAmount", worth);
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fireplace), "GetHoverText")]
        private static void TellAboutTheFire(Fireplace __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result)) return;
            ZNetView view = ViewOf(__instance);
            if (view == null) return;

            // A cold fire with fuel shows the "cold" hint. A cold fire without fuel shows the
            // "out" hint.
            if (LightingOn && Unlit(view))
                __result += "\n" + Loc.T(view.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f
                    ? "hearth_fire_hover_cold" : "hearth_fire_hover_out");

            if (WoodOn && __instance.m_canRefill && __instance.m_fuelItem != null
                && __instance.m_fuelItem.gameObject.name == "Wood")
                __result += "\n" + Loc.T("hearth_fire_hover_woods");
        }

        private static void FollowCandle(Fireplace fire)
        {
            if (fire == null) return;
            // The snapshot is built once, on the first call, before this method has changed
            // anything. A fire counts as a candle when it is not refillable, not infinite, and its
            // prefab name contains "candle" in any case.
            Candle candle = Candles.GetValue(fire, f => new Candle
            {
                IsCandle = !f.m_canRefill && !f.m_infiniteFuel
                    && Utils.GetPrefabName(f.gameObject).IndexOf("candle", StringComparison.OrdinalIgnoreCase) >= 0,
                Refill = f.m_canRefill,
                Fuel = f.m_fuelItem,
            });
            if (!candle.IsCandle) return;

            if (CandlesOn && PlayerBuilt(fire))
            {
                // Uses the candle's own fuel item if it had one, otherwise the first item in its
                // build cost.
                ItemDrop fuel = candle.Fuel ?? PieceFuel(fire);
                if (fuel != null)
                {
                    fire.m_fuelItem = fuel;
                    fire.m_canRefill = true;
                    return;
                }
            }
            // Candles off, or not player-built: restore the original settings from the snapshot.
            fire.m_canRefill = candle.Refill;
            fire.m_fuelItem = candle.Fuel;
        }

        private static ItemDrop PieceFuel(Fireplace fire)
        {
            Piece piece = PieceOf != null ? PieceOf(fire) : fire.GetComponent<Piece>();
            if (piece?.m_resources == null) return null;
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                // Returns the first requirement that has an item, skipping null entries.
                if (requirement?.m_resItem != null) return requirement.m_resItem;
            }
            return null;
        }
    }
}
