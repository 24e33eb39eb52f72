/*
 * Decides whether a building piece is held back from rain wear, and lets the local player mark
 * pieces waterproof. HoldRain is the gate for each wear check: after the global switch, rain
 * timing, ownership and health checks, it tests the networked waterproof flag, the synced spare
 * list (materials, prefab names or heat areas), wooden pieces at the waterline and the build
 * guard, then meters any remaining wear through a fractional credit. Tick (the key) and UseOn
 * (using tar or resin) both lead to Seal, which checks ward access, pays, and sends the RPC that
 * Register installs on each piece so that the owner sets the ZDO flag. Per-piece data lives in
 * weak tables keyed on the WearNTear, and the static spare caches are rebuilt whenever the synced
 * spare text changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Player built waterproofing for building pieces. A piece is waterproofed
    // with the waterproof key while the hammer is out, or by using tar or
    // resin on it. Waterproofed pieces and spared pieces do not take rain
    // wear.
    internal static class Waterproofing
    {
        // The piece kinds that count as wooden for standing in water.
        internal static Boolean Wooden(WearNTear.MaterialType material)
        {
            // StandsInWater calls this first, so every material outside these three kinds skips
            // the water check.
            return material == WearNTear.MaterialType.Wood ||
                material == WearNTear.MaterialType.HardWood ||
                material == Waterproofing.Cultivated;
        }

        // The surface is within half a metre of the lowest point of the
        // piece, or above it.
        internal static Boolean AtTheWaterline(Single bottom, Single surface)
        {
            // Example: bottom 10.0 gives a threshold of 9.5; a surface of 9.6 passes, but a
            // surface of exactly 9.5 fails because the comparison is strict.
            return surface > bottom - Waterproofing.Waterline;
        }

        // How far each piece reaches below its origin, looked up once per
        // piece, and when it was last found in the water.
        private static readonly ConditionalWeakTable<WearNTear, Footing> Footings =
            new ConditionalWeakTable<WearNTear, Footing>();

        /// <summary>
        /// One is created per piece by FootingOf. Drop is fixed after the first lookup, while Wet
        /// and WetAt cache the result of the water test for WaterCheckEvery seconds.
        /// </summary>
        private sealed class Footing
        {
            public Single Drop;
            public Boolean Wet;
            /// <summary>
            /// A negative value means never checked, which forces StandsInWater to run a fresh
            /// lookup.
            /// </summary>
            public Single WetAt = -1f;
        }

        /// <summary>
        /// The same text serves as the ZDO bool key read by IsWaterproof and as the RPC name used
        /// by Register and Seal.
        /// </summary>
        internal const String ZdoKey = "MP_Waterproof";
        internal const String RpcName = "MP_Waterproof";

        /// <summary>
        /// Each synced setting is null-checked before it is read, and a null setting counts as off
        /// or empty.
        /// </summary>
        internal static Synced<String> RainSpares;
        internal static Synced<Boolean> FiresKeepRainOff;
        /// <summary>
        /// Holds the last text parsed by ReadSpares. It starts null, so the first call parses even
        /// an empty list.
        /// </summary>
        private static String _sparesText;
        internal static Synced<Boolean> DryDocks;
        internal const float Waterline = 0.5f;

        /// <summary>
        /// Seconds for which a piece's cached water result is reused before the liquid level is
        /// sampled again.
        /// </summary>
        private const Single WaterCheckEvery = 10f;
        /// <summary>
        /// Static, so the detail line is logged once for all pieces, not once per piece.
        /// </summary>
        private static Boolean _toldDryDock;
        internal static Synced<Boolean> ByUsing;
        private static Boolean _toldFree;

        internal static Boolean Enabled()
        {
            return Plugin.WaterproofEnabled != null && Plugin.WaterproofEnabled.Value;
        }

        internal static Boolean IsWaterproof(ZNetView view)
        {
            if (view == null || !view.IsValid())
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            // A piece without the flag reads as not waterproof.
            return zdo != null && zdo.GetBool(Waterproofing.ZdoKey);
        }

        /// <summary>
        /// Per-piece fractional rain wear credit used by HoldRain. The weak table lets entries go
        /// away with their pieces.
        /// </summary>
        private static readonly ConditionalWeakTable<WearNTear, Credit> Credits =
            new ConditionalWeakTable<WearNTear, Credit>();

        private sealed class Credit
        {
            public Single Value;
        }

        // True when the piece is held back from rain wear this time.
        internal static Boolean HoldRain(WearNTear wear, Single time, Single rainTimer)
        {
            // Turned off, the pieces take no rain wear at all.
            if (Plugin.BuildingsDecayInRain != null && !Plugin.BuildingsDecayInRain.Value)
            {
                // Returns before any other check, so no credit accrues while this switch is off.
                return true;
            }
            // While rainTimer is zero, or within 60 seconds of it, the piece is not held back and
            // takes wear as usual.
            if (rainTimer == 0f || time - rainTimer <= 60f)
            {
                return false;
            }
            // Reads the private m_nview field through the FieldRef when it resolved, and otherwise
            // falls back to GetComponent.
            ZNetView view = WearView != null
                ? WearView(wear)
                : wear.GetComponent<ZNetView>();
            // Only the owner of the piece decides, so the credit advances on one machine per
            // piece.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return false;
            }

            // Below half health a piece wears as usual, waterproofed or not.
            if (!wear.IsWet() || wear.GetHealthPercentage() <= 0.5f)
            {
                return false;
            }

            // The four exemption checks below run in the same order as in Spares.
            if (Enabled() && IsWaterproof(view))
            {
                return true;
            }

            if (Spared(wear, view))
            {
                return true;
            }

            // A wooden piece standing in the water, or within half a metre
            // of it, stays sound.
            if (StandsInWater(wear))
            {
                return true;
            }

            if (BuildGuard.SparesWetWear(wear))
            {
                return true;
            }

            // The rain wear multiplier, run as a fractional credit so that
            // only part of the wear goes through.
            Single mult = Plugin.RainWearMultiplier == null ? 1f : Mathf.Clamp01(Plugin.RainWearMultiplier.Value);
            // A multiplier of 1 or more lets all wear through, and 0 or less holds it all, without
            // touching the credit.
            if (mult >= 1f)
            {
                return false;
            }
            if (mult <= 0f)
            {
                return true;
            }
            // Example with mult 0.25: the credit goes 0.25, 0.5, 0.75 (held each time), then
            // reaches 1.0 on the fourth check, which passes and leaves 0. With mult 0.4 the third
            // check reaches 1.2, passes and carries 0.2 forward.
            Credit credit = Credits.GetOrCreateValue(wear);
            credit.Value += mult;
            if (credit.Value >= 1f)
            {
                credit.Value -= 1f;
                return false;
            }
            return true;
        }

        // The same answer without the rain checks: waterproofed, spared,
        // standing in water or spared by the build guard.
        internal static Boolean Spares(WearNTear wear, ZNetView view)
        {
            // Skips the config switch, rain timing, ownership, wetness and health checks, and the
            // credit; Spared still refreshes the spare lists.
            if (Enabled() && IsWaterproof(view))
            {
                return true;
            }
            if (Spared(wear, view))
            {
                return true;
            }
            if (StandsInWater(wear))
            {
                return true;
            }
            return BuildGuard.SparesWetWear(wear);
        }

        private static void ReadSpares()
        {
            // A null setting and a null value both become the empty string. Text unchanged since
            // the last parse returns early, so the sets are rebuilt only on a change.
            String list = RainSpares == null ? "" : RainSpares.Value ?? "";
            if (list == _sparesText)
            {
                return;
            }
            _sparesText = list;
            // The prefab cache is cleared too, because its answers depend on SparedNames.
            SparedByPrefab.Clear();
            SparedNames.Clear();
            SparedMaterials.Clear();
            // Entries that parse as a material go into the material set; all other entries are
            // stored trimmed as prefab names and matched ignoring case.
            foreach (String entry in BossGates.Entries(list))
            {
                if (MaterialSupport.TryMaterial(entry, out WearNTear.MaterialType material))
                {
                    SparedMaterials.Add(material);
                }
                else
                {
                    SparedNames.Add(entry.Trim());
                }
            }
        }

        private static readonly HashSet<String> SparedNames = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<WearNTear.MaterialType> SparedMaterials = new HashSet<WearNTear.MaterialType>();
        /// <summary>
        /// Null when the field cannot be found; HoldRain then falls back to GetComponent.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, ZNetView> WearView = SafeAccess.FieldRef<WearNTear, ZNetView>("m_nview");

        // Whether a prefab is on the list, remembered per prefab until the
        // list changes.
        private static readonly Dictionary<Int32, Boolean> SparedByPrefab = new Dictionary<Int32, Boolean>();

        /// <summary>
        /// Pieces without a valid ZDO have prefab 0 and are checked by name on every call, so they
        /// never write a cache entry under key 0.
        /// </summary>
        private static Boolean SparedByName(WearNTear wear, ZNetView view)
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            Int32 prefab = zdo == null ? 0 : zdo.GetPrefab();
            if (prefab == 0)
            {
                return SparedNames.Contains(Utils.GetPrefabName(wear.gameObject));
            }
            if (!SparedByPrefab.TryGetValue(prefab, out Boolean spared))
            {
                spared = SparedNames.Contains(Utils.GetPrefabName(wear.gameObject));
                SparedByPrefab[prefab] = spared;
            }
            return spared;
        }

        /// <summary>
        /// Parses the list first so a changed setting applies on this very call, then checks
        /// material, then name, then heat area.
        /// </summary>
        private static Boolean Spared(WearNTear wear, ZNetView view)
        {
            ReadSpares();
            if (SparedMaterials.Count > 0 && SparedMaterials.Contains(wear.m_materialType))
            {
                return true;
            }
            if (SparedNames.Count > 0 && SparedByName(wear, view))
            {
                return true;
            }
            // A non-null result means the piece's origin lies inside some heat effect area.
            if (FiresKeepRainOff != null && FiresKeepRainOff.Value && EffectArea.IsPointInsideArea(
                wear.transform.position, EffectArea.Type.Heat) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Measured once per piece and reused afterwards. Example: origin y 12.0 and lowest
        /// collider bound 11.2 give a Drop of 0.8. Since bottom starts at the origin, Drop is never
        /// negative.
        /// </summary>
        private static Footing FootingOf(WearNTear wear)
        {
            if (Footings.TryGetValue(wear, out Footing footing))
            {
                return footing;
            }
            Single origin = wear.transform.position.y;
            Single bottom = origin;
            Collider[] colliders = wear.GetComponentsInChildren<Collider>();
            foreach (Collider one in colliders)
            {
                // Only enabled, solid colliders count; triggers would reach past the visible
                // piece.
                if (one != null && one.enabled && !one.isTrigger)
                {
                    bottom = Mathf.Min(bottom, one.bounds.min.y);
                }
            }
            footing = new Footing { Drop = origin - bottom };
            Footings.Add(wear, footing);
            return footing;
        }

        private static Boolean StandsInWater(WearNTear wear)
        {
            if (DryDocks == null || !DryDocks.Value || !Wooden(wear.m_materialType))
            {
                return false;
            }
            Footing footing = FootingOf(wear);
            Single now = Time.time;
            // A cached answer is reused for under WaterCheckEvery seconds. A time earlier than
            // WetAt counts as stale and forces a fresh check.
            if (footing.WetAt >= 0f && now >= footing.WetAt && now - footing.WetAt < WaterCheckEvery)
            {
                return footing.Wet;
            }
            // Stamped and reset before sampling, so a dry result is cached as well.
            footing.WetAt = now;
            footing.Wet = false;
            Vector3 position = wear.transform.position;
            Single bottom = position.y - footing.Drop;
            // The level is sampled at the bottom and at the origin, and the higher one is used.
            // Example: Drop 0.8 at y 12.0 puts the bottom at 11.2, so any surface above 10.7
            // counts.
            Single surface = Mathf.Max(
                Floating.GetLiquidLevel(new Vector3(position.x, bottom, position.z), 1f, LiquidType.Water),
                Floating.GetLiquidLevel(position, 1f, LiquidType.Water));
            if (!AtTheWaterline(bottom, surface))
            {
                return false;
            }
            if (!_toldDryDock)
            {
                _toldDryDock = true;
                Plugin.Detail($"Wood in water stays sound: spared '{Utils.GetPrefabName(wear.gameObject)}' " +
                    $"from wet wear. Its lowest point is at {bottom:0.00} and the water at {surface:0.00}, " +
                    $"so it stands in the water or within {Waterline:0.0} m of it.");
            }
            footing.Wet = true;
            return true;
        }

        // The owner's end of the waterproofing RPC.
        internal static void Register(WearNTear wear)
        {
            // With an invalid view, nothing is registered and the waterproofing RPC is not handled
            // for this piece.
            ZNetView view = wear.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }
            // The sender id is ignored. Only the owner writes the flag, and only while
            // waterproofing is enabled on its machine.
            view.Register(Waterproofing.RpcName, (Int64 body) =>
            {
                if (view != null && view.IsValid() && view.IsOwner() && Waterproofing.Enabled())
                {
                    view.GetZDO().Set(Waterproofing.ZdoKey, true);
                }
            });
        }

        /// <summary>
        /// A raw enum value that Wooden counts as wooden.
        /// </summary>
        private const WearNTear.MaterialType Cultivated = (WearNTear.MaterialType)8;

        /// <summary>
        /// Item names matched against m_shared.m_name by IsMaterial and counted by Pay. The array
        /// order is Pay's default trying order.
        /// </summary>
        private static readonly String[] Materials = { "$item_tar", "$item_resin" };

        private static Boolean FromChests()
        {
            return Plugin.CraftFromNearbyChests != null && Plugin.CraftFromNearbyChests.Value;
        }

        private static Single ChestRange()
        {
            return Plugin.ChestSearchRange == null ? 0f : Plugin.ChestSearchRange.Value;
        }

        // The cost comes out of what the player carries and then out of
        // nearby chests. The preferred material is the only one tried when
        // it is one of the materials; otherwise the first material that
        // covers the cost is used. Returns false when the player cannot
        // cover the cost.
        private static Boolean Pay(Player player, Inventory inventory, Int32 cost, String prefer)
        {
            if (inventory == null)
            {
                return false;
            }

            Boolean chests = FromChests();
            Single range = ChestRange();
            Vector3 here = player.transform.position;

            String paid = null;
            // Example: prefer "$item_resin" tries only resin. A null or unknown prefer tries tar,
            // then resin.
            List<String> order = new List<String>(Materials);
            if (prefer != null && order.Contains(prefer))
            {
                order.Clear();
                order.Add(prefer);
            }
            foreach (String material in order)
            {
                Int32 carried = inventory.CountItems(material, -1, true);
                Int32 stored = chests ? CraftReserve.Count(here, range, material, -1) : 0;
                // A material qualifies only when pack and chests together cover the whole cost;
                // tar and resin are never mixed.
                if (carried + stored >= cost)
                {
                    paid = material;
                    break;
                }
            }
            if (paid == null)
            {
                return false;
            }
            // Example: cost 3, carrying 1 tar, chests holding 5 tar: 1 comes from the pack and the
            // remaining 2 from chests.
            Int32 fromPack = Mathf.Min(cost, inventory.CountItems(paid, -1, true));
            if (fromPack > 0)
            {
                inventory.RemoveItem(paid, fromPack, -1, true);
            }
            Int32 rest = cost - fromPack;
            if (rest > 0)
            {
                Int32 taken = CraftReserve.Take(here, range, paid, rest);
                // When chests yield fewer items than were counted, a warning is logged and Pay
                // still returns true.
                if (taken < rest)
                {
                    Plugin.Log.LogWarning($"Waterproofing needed {rest} {paid} from chests nearby but found only {taken}.");
                }
            }
            return true;
        }

        /// <summary>
        /// Starts at -10, so the first hint shows at once. The throttle uses unscaled time and is
        /// not affected by time scale.
        /// </summary>
        private static Single _hintAt = -10f;

        private static void Hint(Player player, String key)
        {
            // One hint at most every two seconds, shared across all keys; hints inside the window
            // are dropped, not queued.
            if (Time.unscaledTime - _hintAt < 2f)
            {
                return;
            }
            _hintAt = Time.unscaledTime;
            player.Message(MessageHud.MessageType.Center, Loc.T(key));
        }

        // The waterproof key: waterproofs the piece the player is looking at
        // while the hammer is out.
        internal static void Tick()
        {
            if (Plugin.WaterproofKey == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || !Shortcuts.Down(Plugin.WaterproofKey.Value))
            {
                return;
            }
            // The state line is logged on every press, before the checks, so a press that does
            // nothing can be explained from the log.
            Boolean busy = Ui.Busy();
            // The free camera blocks the key only when the build camera is not the one active.
            Boolean free = GameCamera.InFreeFly() && !BuildCamera.Active;
            Plugin.Log.LogInfo($"Waterproof piece key pressed: switch {(Enabled() ? "on" : "off")}, hammer {(player.InPlaceMode() ? "out" : "away")}, build camera {(BuildCamera.Active ? "on" : "off")}, window open {(busy ? "yes" : "no")}, free camera {(free ? "yes" : "no")}, looking at {(player.GetHoveringPiece() == null ? "nothing" : ((UnityEngine.Object)player.GetHoveringPiece()).name)}.");

            if (player.IsDead() || busy || free)
            {
                return;
            }
            if (!Enabled())
            {
                Hint(player, "rest_waterproof_off");
                return;
            }
            if (!player.InPlaceMode())
            {
                Hint(player, "rest_waterproof_hammer");
                return;
            }
            // Passing no preference lets Pay try tar first, then resin.
            Seal(player, player.GetHoveringPiece(), null);
        }

        internal static Boolean IsMaterial(ItemDrop.ItemData item)
        {
            // A null item or null shared data is not a material.
            return item?.m_shared != null &&
                Array.IndexOf(Materials, item.m_shared.m_name) >= 0;
        }

        // Using a material item on a piece waterproofs it, paid with that
        // material first.
        internal static Boolean UseOn(Player player, ItemDrop.ItemData item, UnityEngine.GameObject hover)
        {
            // False means this use does not apply. True is returned once Seal has run, whether or
            // not the piece was sealed.
            if (ByUsing == null || !ByUsing.Value || !Enabled() ||
                player == null || hover == null || !IsMaterial(item))
            {
                return false;
            }
            // The hovered object may be a child collider, so the search walks up to the Piece.
            Piece piece = hover.GetComponentInParent<Piece>();
            if (piece == null || piece.GetComponent<WearNTear>() == null ||
                piece.GetComponent<ZNetView>() == null)
            {
                return false;
            }
            Plugin.Log.LogInfo($"Waterproofing by using {item.m_shared.m_name} on '{piece.name}'.");
            Seal(player, piece, item.m_shared.m_name);
            return true;
        }

        private static void Seal(Player player, Piece piece, String prefer)
        {
            // Tick reaches here with a null piece when the player looks at nothing, which shows
            // the look hint.
            WearNTear wear = piece == null ? null : piece.GetComponent<WearNTear>();
            ZNetView view = piece == null ? null : piece.GetComponent<ZNetView>();
            if (wear == null || view == null || !view.IsValid())
            {
                Hint(player, "rest_waterproof_look");
                return;
            }

            String name = Localization.instance != null
                ? Localization.instance.Localize(piece.m_name)
                : piece.m_name;
            // Checked before payment, so an already sealed piece costs nothing.
            if (IsWaterproof(view))
            {
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("rest_waterproof_already", name));
                return;
            }
            // The ward check also comes before payment, so a denied player keeps the materials.
            if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rest_waterproof_denied"));
                return;
            }

            // A missing setting costs 1, a negative one is clamped to 0, and a cost of 0 skips
            // payment entirely.
            Int32 cost = Mathf.Max(0, Plugin.WaterproofCost == null ? 1 : Plugin.WaterproofCost.Value);
            Boolean free = player.PlacementCostDisabled ||
                (Plugin.FreeBuilding != null && Plugin.FreeBuilding.Value);
            if (free && cost > 0 && !_toldFree)
            {
                _toldFree = true;
                Plugin.Detail("Waterproofing: building is free at the moment, so waterproofing a piece costs nothing either.");
            }

            Inventory inventory = player.GetInventory();
            if (!free && cost > 0 && !Pay(player, inventory, cost, prefer))
            {
                String line = prefer == null
                    ? Loc.T("rest_waterproof_missing", cost)
                    : Loc.T("rest_waterproof_missing_one", cost, Localization.instance != null
                        ? Localization.instance.Localize(prefer)
                        : prefer);
                player.Message(MessageHud.MessageType.Center, line);
                return;
            }

            // Payment is already taken here. The tint and message are local and immediate, while
            // the flag itself is set by the owner's handler from Register.
            view.InvokeRPC(Waterproofing.RpcName);
            RainWreck.Tint(piece);
            player.Message(MessageHud.MessageType.Center, Loc.T("rest_waterproof_done", name));
        }

        // The hover line for a waterproofed or soaked piece. Null otherwise.
        internal static String HoverLine(Player player)
        {
            Boolean rain = Enabled();
            Boolean shore = RainWreck.On;
            if ((!rain && !shore) || player == null)
            {
                return null;
            }
            Piece piece = player.GetHoveringPiece();
            // When no piece is hovered, falls back to the Piece above the hover object, as long as
            // soaked display or use-sealing is on.
            if (piece == null && (shore || ByUsing != null && ByUsing.Value))
            {
                // The same object the item's own Use ray returns.
                GameObject hover = player.GetHoverObject();
                piece = hover == null ? null : hover.GetComponentInParent<Piece>();
            }
            WearNTear wear = piece == null ? null : piece.GetComponent<WearNTear>();
            if (wear == null)
            {
                return null;
            }
            if (rain && Waterproofing.IsWaterproof(piece.GetComponent<ZNetView>()))
            {
                // Tints on hover, so a piece waterproofed elsewhere shows the tint once it is
                // looked at here.
                if (!RainWreck.IsTinted(piece))
                {
                    RainWreck.Tint(piece);
                }
                return Loc.T("rest_waterproof_hover");
            }
            if (shore && RainWreck.Soaked(wear))
            {
                // A soaked piece at or below half health shows the rotting line when
                // RainWreck.Wrecks is on; otherwise it shows the wet line.
                return Loc.T(wear.GetHealthPercentage() <= 0.5f && RainWreck.Wrecks ? "weather1125_rotting" : "weather1125_wet");
            }
            return null;
        }
    }
}
