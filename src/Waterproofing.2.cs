using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;
using static CysaRa.Core.PluginConfig;

namespace CysaRa.Content
{
    /// <summary>
    /// Waterproofed pieces: rain does not wear them out. Marking is an RPC that sets a
    /// ZDO flag on the piece, so it spreads to every client and shows after a logout.
    /// </summary>
    internal static class Waterproofing
    {
        private sealed class Credit
        {
            public float Value;
        }

        private sealed class Footing
        {
            public float Drop;
            public bool Wet;
            public float WetAt = -1f;
        }

        private static readonly ConditionalWeakTable<WearNTear, Credit> Credits =
            new ConditionalWeakTable<WearNTear, Credit>();

        internal const string ZdoKey = "MP_Waterproof";
        internal const string RpcName = "MP_Waterproof";

        // -----------------------------------------------------------------
        // Materials and prefab names spared from rain wear (server-synced).
        // Each entry is read as a MaterialType name, otherwise as a prefab name.
        // -----------------------------------------------------------------
        internal static Synced<string> RainSpares;

        // Wooden pieces standing in water, or close above it, are spared wet wear
        // (server-synced).
        internal static Synced<bool> DryDocks;

        internal const float Waterline = 0.5f;
        /// <summary>Water is asked again for a piece only after this many seconds; the
        /// answer is kept per piece in between.</summary>
        private const float WaterCheckEvery = 10f;
        private static readonly string[] Materials = { "$item_tar", "$item_resin" };

        private static string _sparesText;
        private static readonly ConditionalWeakTable<WearNTear, Footing> Footings =
            new ConditionalWeakTable<WearNTear, Footing>();
        private static readonly HashSet<string> SparedNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<WearNTear.MaterialType> SparedMaterials =
            new HashSet<WearNTear.MaterialType>();
        private static readonly AccessTools.FieldRef<WearNTear, ZNetView> WearView =
            SafeAccess.FieldRef<WearNTear, ZNetView>("m_nview");
        // The prefab-name answer, kept per prefab so the name is not looked up again.
        private static readonly Dictionary<int, bool> SparedByPrefab = new Dictionary<int, bool>();

        // -----------------------------------------------------------------
        // Pieces inside a heat area are spared rain wear (server-synced).
        // -----------------------------------------------------------------
        internal static Synced<bool> FiresKeepRainOff;

        private static bool _toldDryDock;

        // Waterproofing by use - configurable (server-synced).
        internal static Synced<bool> ByUsing;

        private static bool _toldFree;
        private static float _hintAt = -10f;

        /// <summary>True when this piece is spared the rain wear at this moment.</summary>
        internal static bool HoldRain(WearNTear wear, float time, float rainTimer)
        {
            if (Plugin.BuildingsDecayInRain?.Value == false) return true;
            // Rain wear only counts once the piece has been under rain for more than a minute. A
            // rain timer of zero means no rain has been recorded, so the piece is left to normal
            // wear.
            if (rainTimer == 0f || time - rainTimer <= 60f) return false;
            // The field accessor may be missing, in which case the component is looked up on the
            // piece.
            ZNetView view = WearView == null
                ? wear.GetComponent<ZNetView>()
                : WearView(wear);
            // Only the owner of the piece decides. Other clients return false here, so a piece is
            // never spared twice or by two clients that disagree.
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            // A dry piece, or one already at or below half health, falls through to normal wear.
            // Sealing and the other spares never lift a piece above Waterline.
            if (!wear.IsWet() || wear.GetHealthPercentage() <= Waterline) return false;
            // The seal counts only while the server switch is on. Turning it off brings sealed
            // pieces back under rain wear without clearing their flag.
            if (Enabled() && IsWaterproof(view)) return true;
            if (Spared(wear, view)) return true;
            if (StandsInWater(wear)) return true;
            if (BuildGuard.SparesWetWear(wear)) return true;
            float keep = Plugin.RainWearMultiplier == null
                ? 1f : Mathf.Clamp01(Plugin.RainWearMultiplier.Value);
            if (keep >= 1f) return false;
            if (keep <= 0f) return true;
            // Per piece, the kept share is banked until a whole tick of wear is due.
            Credit credit = Credits.GetOrCreateValue(wear);
            credit.Value += keep;
            if (credit.Value >= 1f) { credit.Value -= 1f; return false; }
            return true;
        }

        internal static bool Enabled()
        {
            return Plugin.WaterproofEnabled != null && Plugin.WaterproofEnabled.Value;
        }

        internal static bool IsWaterproof(ZNetView view)
        {
            if (view == null || !view.IsValid()) return false;
            ZDO zdo = view.GetZDO();
            return zdo != null && zdo.GetBool(ZdoKey, false);
        }

        private static void ReadSpares()
        {
            string text = RainSpares == null ? "" : (RainSpares.Value ?? "");
            // The spare list is parsed again only when its text changes. When it does change, the
            // per-prefab answers are thrown away together with the old sets.
            if (text == _sparesText) return;
            _sparesText = text;
            SparedByPrefab.Clear();
            SparedNames.Clear();
            SparedMaterials.Clear();
            foreach (string entry in BossGates.Entries(text))
            {
                // An entry that parses as a material type is never also taken as a prefab name.
                if (MaterialSupport.TryMaterial(entry, out WearNTear.MaterialType material)) SparedMaterials.Add(material);
                else SparedNames.Add(entry.Trim());
            }
        }

        private static bool SparedByName(WearNTear wear, ZNetView view)
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            int prefab = zdo == null ? 0 : zdo.GetPrefab();
            // Without a prefab hash there is no key for the cache, so the name is checked each
            // time.
            if (prefab == 0) return SparedNames.Contains(Utils.GetPrefabName(wear.gameObject));
            bool spared;
            if (!SparedByPrefab.TryGetValue(prefab, out spared))
            {
                spared = SparedNames.Contains(Utils.GetPrefabName(wear.gameObject));
                SparedByPrefab[prefab] = spared;
            }
            return spared;
        }

        private static bool Spared(WearNTear wear, ZNetView view)
        {
            ReadSpares();
            // The Count checks skip the lookup entirely when the list is empty.
            if (SparedMaterials.Count > 0 && SparedMaterials.Contains(wear.m_materialType)) return true;
            if (SparedNames.Count > 0 && SparedByName(wear, view)) return true;
            // The heat area is checked on every call and is not cached, so moving or putting out a
            // fire takes effect at once.
            if (FiresKeepRainOff != null && FiresKeepRainOff.Value
                && EffectArea.IsPointInsideArea(wear.transform.position, EffectArea.Type.Heat) != null)
                return true;
            return false;
        }

        internal static bool Wooden(WearNTear.MaterialType material)
        {
            switch (material)
            {
                case WearNTear.MaterialType.Wood:
                case WearNTear.MaterialType.HardWood:
                case WearNTear.MaterialType.Wooden:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>A piece stands in the water when the surface is above its lowest
        /// point, or less than Waterline below it.</summary>
        internal static bool AtTheWaterline(float bottom, float surface)
        {
            // Example: with the lowest point at 2.0, water at 1.6 counts, since 1.6 > 1.5. Water
            // at 1.5 does not.
            return surface > bottom - Waterline;
        }

        /// <summary>The distance from the piece's position down to the lowest enabled,
        /// solid collider under it, read once per piece and remembered with it.</summary>
        private static Footing FootingOf(WearNTear wear)
        {
            Footing cached;
            // The footing is measured once for each piece and never measured again. It is dropped
            // along with the piece, because the table holds it weakly.
            if (Footings.TryGetValue(wear, out cached)) return cached;
            float at = wear.transform.position.y;
            // Starting from the position itself means the drop is never negative. A piece with no
            // solid colliders gets a drop of 0.
            float drop = at;
            foreach (Collider collider in wear.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                drop = Mathf.Min(drop, collider.bounds.min.y);
            }
            // Only the drop is stored, not an absolute height. This lets the lowest point follow
            // the piece's current position each time.
            Footing footing = new Footing { Drop = at - drop };
            Footings.Add(wear, footing);
            return footing;
        }

        /// <summary>Wooden pieces at or close above the water are spared wet wear. The
        /// answer is kept per piece for WaterCheckEvery seconds.</summary>
        private static bool StandsInWater(WearNTear wear)
        {
            if (DryDocks == null || !DryDocks.Value) return false;
            if (!Wooden(wear.m_materialType)) return false;
            Footing standing = FootingOf(wear);
            float time = Time.time;
            // WetAt starts at -1, so the first call always measures. The check time >= WetAt
            // forces a fresh measurement if the clock is ever behind the stored time.
            if (standing.WetAt >= 0f && time >= standing.WetAt && time - standing.WetAt < WaterCheckEvery)
                return standing.Wet;
            standing.WetAt = time;
            standing.Wet = false;
            // The level is asked at the lowest point and at the piece's own position.
            Vector3 at = wear.transform.position;
            float low = at.y - standing.Drop;
            // Taking the higher of the two readings catches water that reaches either the base or
            // the centre of the piece.
            float level = Mathf.Max(
                Floating.GetLiquidLevel(new Vector3(at.x, low, at.z), 1f),
                Floating.GetLiquidLevel(at, 1f));
            if (!AtTheWaterline(low, level)) return false;
            // This detail is written only once per session, for the first piece found standing in
            // water.
            if (!_toldDryDock)
            {
                _toldDryDock = true;
                Plugin.Detail("Wood in water stays sound: spared '" + Utils.GetPrefabName(wear.gameObject)
                    + "' from wet wear. Its lowest point is at " + low.ToString("0.00")
                    + " and the water at " + level.ToString("0.00")
                    + ", so it stands in the water or within " + Waterline.ToString("0.0") + " m of it.");
            }
            standing.Wet = true;
            return true;
        }

        internal static void Register(WearNTear wear)
        {
            ZNetView view = wear.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;

            // Any client may invoke the RPC, but only the owner writes the flag. The switch is
            // checked again here, because it may have changed since the request was sent.
            view.Register(RpcName, new Action<long>(_ =>
            {
                if (view != null && view.IsValid() && view.IsOwner() && Enabled()) view.GetZDO().Set(ZdoKey, true);
            }));
        }

        private static bool FromChests()
        {
            return Plugin.CraftFromNearbyChests != null && Plugin.CraftFromNearbyChests.Value;
        }

        private static float ChestRange()
        {
            return Plugin.ChestSearchRange == null ? 0f : Plugin.ChestSearchRange.Value;
        }

        /// <summary>Carried stock first, then chests within reach. If <paramref name="prefer"/>
        /// names one of the materials, only that one is used; otherwise the first material
        /// with enough stock is spent.</summary>
        private static bool Pay(Player player, Inventory inventory, int cost, string prefer)
        {
            if (inventory is null) return false;
            bool extend = FromChests();
            float range = ChestRange();
            Vector3 origin = player.transform.position;
            string paying = null;
            List<string> order = new List<string>(Materials);
            // A preferred name that is not tar or resin is ignored, and both materials are tried
            // in order.
            if (prefer != null && order.Contains(prefer)) { order.Clear(); order.Add(prefer); }

            foreach (string material in order)
            {
                int held = inventory.CountItems(material);
                int extra = extend ? CraftReserve.Count(origin, range, material) : 0;
                // The material is chosen on the combined stock, counting chests only when chests
                // are allowed. Tar is tried before resin.
                if (held + extra >= cost) { paying = material; break; }
            }
            if (paying == null) return false;

            // Carried stock first, then chests within reach.
            int fromInventory = Mathf.Min(cost, inventory.CountItems(paying));
            if (fromInventory > 0) inventory.RemoveItem(paying, fromInventory);
            int remaining = cost - fromInventory;
            if (remaining > 0)
            {
                int taken = CraftReserve.Take(origin, range, paying, remaining);
                // If the chests yield less than they reported, the shortfall is only logged. The
                // seal still goes ahead.
                if (taken < remaining)
                    Plugin.Log.LogWarning($"Waterproofing needed {remaining} {paying} from chests nearby but found only {taken}.");
            }
            return true;
        }

        private static void Hint(Player player, string key)
        {
            // Throttled, so a held key does not spam.
            if (Time.unscaledTime - _hintAt < 2f) return;
            // The throttle is shared by every hint. It uses unscaled time, so a paused or slowed
            // game does not stretch it.
            _hintAt = Time.unscaledTime;
            player.Message(MessageHud.MessageType.Center, Loc.T(key));
        }

        /// <summary>The waterproof key: with the hammer out, seals the piece the player is
        /// hovering. Does nothing while dead, while a window is open or in the free camera
        /// outside the build camera.</summary>
        internal static void Tick()
        {
            if (Plugin.WaterproofKey == null) return;

            Player player = Player.m_localPlayer;
            if (player == null || !Shortcuts.Down(Plugin.WaterproofKey.Value)) return;

            // Logged so the trace shows why a key press did nothing.
            bool window = Ui.Busy();
            // Free fly counts as free camera only when it is not the build camera.
            bool free   = GameCamera.InFreeFly() && !BuildCamera.Active;
            Plugin.Log.LogInfo($"Waterproof piece key pressed: switch {(Enabled() ? "on" : "off")}, hammer {(player.InPlaceMode() ? "out" : "away")}, build camera {(BuildCamera.Active ? "on" : "off")}, window open {(window ? "yes" : "no")}, free camera {(free ? "yes" : "no")}, looking at {(player.GetHoveringPiece() == null ? "nothing" : player.GetHoveringPiece().name)}.");

            if (player.IsDead() || window || free) return;
            if (!Enabled()) { Hint(player, "rest_waterproof_off"); return; }
            if (!player.InPlaceMode()) { Hint(player, "rest_waterproof_hammer"); return; }

            // A piece that is not hovered is handled inside Seal, which shows the "look at a
            // piece" hint.
            Seal(player, player.GetHoveringPiece(), null);
        }

        /// <summary>True for the materials that mark a piece by use.</summary>
        internal static bool IsMaterial(ItemDrop.ItemData item)
        {
            // Items are matched by their shared name token, not by prefab.
            return item?.m_shared is not null && Array.IndexOf(Materials, item.m_shared.m_name) >= 0;
        }

        /// <summary>Called when an item is used: tar or resin on a piece the player is
        /// looking at waterproofs it, like the key. True means the use is taken over.</summary>
        internal static bool UseOn(Player player, ItemDrop.ItemData item, GameObject hover)
        {
            if (ByUsing == null || !ByUsing.Value || !Enabled()) return false;
            if (player == null || hover == null || !IsMaterial(item)) return false;

            // The hovered object may be a child of the piece, so the piece is found on its
            // parents.
            Piece piece = hover.GetComponentInParent<Piece>();
            if (piece == null || piece.GetComponent<WearNTear>() == null || piece.GetComponent<ZNetView>() == null) return false;
            Plugin.Log.LogInfo($"Waterproofing by using {item.m_shared.m_name} on '{piece.name}'.");
            Seal(player, piece, item.m_shared.m_name);
            // Returning true means the use is taken over even when paying or sealing then fails.
            return true;
        }

        private static void Seal(Player player, Piece piece, string prefer)
        {
            WearNTear wear = piece == null ? null : piece.GetComponent<WearNTear>();
            ZNetView view = piece == null ? null : piece.GetComponent<ZNetView>();
            if (wear == null || view == null || !view.IsValid()) { Hint(player, "rest_waterproof_look"); return; }

            string name = Localization.instance is null ? piece.m_name : Localization.instance.Localize(piece.m_name);
            // An already sealed piece is reported before the ward check and before any cost is
            // taken.
            if (IsWaterproof(view)) { player.Message(MessageHud.MessageType.Center, Loc.T("rest_waterproof_already", name)); return; }
            if (!PrivateArea.CheckAccess(piece.transform.position))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rest_waterproof_denied"));
                return;
            }

            // Nothing is paid while building is free.
            int cost = Mathf.Max(0, Plugin.WaterproofCost == null ? 1 : Plugin.WaterproofCost.Value);
            bool free = player.PlacementCostDisabled || (Plugin.FreeBuilding != null && Plugin.FreeBuilding.Value);
            if (free && cost > 0 && !_toldFree)
            {
                _toldFree = true;
                Plugin.Detail("Waterproofing: building is free at the moment, so waterproofing a piece costs nothing either.");
            }
            Inventory inventory = player.GetInventory();
            // Payment is made before the RPC, and nothing is refunded if the owner then declines
            // to set the flag.
            if (!free && cost > 0 && !Pay(player, inventory, cost, prefer))
            {
                string need = prefer == null
                    ? Loc.T("rest_waterproof_missing", cost)
                    : Loc.T("rest_waterproof_missing_one", cost,
                        Localization.instance is null ? prefer : Localization.instance.Localize(prefer));
                player.Message(MessageHud.MessageType.Center, need);
                return;
            }

            // The cost is paid here; the owner of the piece then sets the synced flag.
            view.InvokeRPC(RpcName);
            player.Message(MessageHud.MessageType.Center, Loc.T("rest_waterproof_done", name));
        }

        /// <summary>The line the hover box shows for a waterproofed piece.</summary>
        internal static string HoverLine(Player player)
        {
            if (!Enabled() || player == null) return null;
            Piece piece = player.GetHoveringPiece();
            // By use, the hammer is not out, so the piece comes from the hover object.
            if (piece == null && ByUsing != null && ByUsing.Value)
            {
                GameObject watching = player.GetHoverObject();
                piece = watching == null ? null : watching.GetComponentInParent<Piece>();
            }
            if (piece == null || piece.GetComponent<WearNTear>() == null) return null;
            // A piece without a ZNetView counts as not sealed, because IsWaterproof returns false
            // for null.
            if (!IsWaterproof(piece.GetComponent<ZNetView>())) return null;
            return Loc.T("rest_waterproof_hover");
        }
    }
}
