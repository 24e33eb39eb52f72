/*
 * Adds craftable way stones and a map-table travel mode, both gated by a synced switch. Register
 * clones a backing item into one stone per tier and adds forge recipes, whose enabled flag Apply
 * keeps in step with the switch. Using a listed boss trophy on a map table raises the tier stored
 * on the table's ZDO, one step at a time. Using the table with the alt key held opens the large
 * map in picking mode, and the next left click on it becomes a teleport to that point, paid for
 * with one stone. The static flags _picking and _switching carry that state between Begin, Pick
 * and MapClosed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Patches;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class CartoTravel
    {
        /// <summary>
        /// Read only through On, which treats an unassigned setting as off.
        /// </summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// _registered stops Register from running twice. _picking spans the time from Begin to the
        /// next map click. _switching marks map mode changes made by this class so that MapClosed
        /// ignores them.
        /// </summary>
        private static bool _registered, _picking, _switching;
        /// <summary>
        /// Tier of the table that started the current pick, read by Travel after the click.
        /// </summary>
        private static int _tableTier;

        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        internal static void Register()
        {
            // A second run would add duplicate items and subscribe Apply again.
            if (_registered) return;
            _registered = true;

            string backing = PrefabManager.Instance.GetPrefab("Thunderstone") != null ? "Thunderstone" : "Wishbone";

            foreach (Tier t in Tiers)
            {
                // Falls back to BlackMetal when the tier's metal prefab is not present.
                string metal = PrefabManager.Instance.GetPrefab(t.Metal) != null ? t.Metal : "BlackMetal";
                GameObject source = PrefabManager.Instance.CreateClonedPrefab(t.Stone, backing);
                ItemDrop drop = source != null ? source.GetComponent<ItemDrop>() : null;
                // A failed clone skips only this tier; the loop goes on with the rest.
                if (drop == null)
                {
                    Plugin.Log.LogWarning("Could not clone the " + backing + " for the " + t.Key + " way stone, so it will be unavailable.");
                    continue;
                }

                Ideas56.Tint(source, t.Tone);

                // Edits the clone's shared data so stones stack to 20, may pass portals, and carry
                // none of the backing item's status effects.
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                shared.m_teleportable = true;
                shared.m_maxStackSize = 20;
                shared.m_equipStatusEffect = null;
                shared.m_attackStatusEffect = null;

                // Each craft at a level 1 forge turns 1 trophy, 2 metal and 3 of the extra item
                // into 5 stones.
                CustomItem made = new CustomItem(source, false, new ItemConfig
                {
                    Name = Loc.Token("i56_stone_" + t.Key),
                    Description = Loc.Token("i56_stone_" + t.Key + "_desc"),
                    CraftingStation = CraftingStations.Forge,
                    MinStationLevel = 1,
                    Amount = 5,
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = t.Trophy, Amount = 1 },
                        new RequirementConfig { Item = metal, Amount = 2 },
                        new RequirementConfig { Item = t.Extra, Amount = 3 }
                    }
                });
                ItemManager.Instance.AddItem(made);
                // The recipe is kept in Made so that Apply can switch it on or off.
                if (made.Recipe?.Recipe != null) Made.Add(made.Recipe.Recipe);
            }

            // Apply runs whenever synced config changes, after items are registered, and once
            // right away.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();
        }

        /// <summary>
        /// Sets m_enabled on every stored recipe to On, so turning the feature off hides the stones
        /// from crafting but does not remove the items.
        /// </summary>
        private static void Apply()
        {
            bool want = On;
            foreach (Recipe r in Made)
                if (r != null) r.m_enabled = want;
        }

        /// <summary>
        /// Returns the 1-based tier whose trophy matches the item's drop prefab name, or 0 for a
        /// null or unlisted item; for example, TrophyGoblinKing gives 2.
        /// </summary>
        private static int TrophyTier(ItemDrop.ItemData item)
        {
            string prefab = item?.m_dropPrefab?.name;
            for (int i = 0; i < Tiers.Length; i++)
                if (Tiers[i].Trophy == prefab) return i + 1;
            return 0;
        }

        /// <summary>
        /// Tiers 1 to Tiers.Length map to a localized tier name; 0 or any out-of-range value gives
        /// the "none" text.
        /// </summary>
        private static string TierWord(int tier)
        {
            return tier >= 1 && tier <= Tiers.Length ? Loc.T("i56_carto_tier_" + Tiers[tier - 1].Key) : Loc.T("i56_carto_none");
        }

        /// <summary>
        /// A table with no valid net view, or one never upgraded, reads as tier 0.
        /// </summary>
        private static int TableTier(MapTable table)
        {
            ZNetView view = table != null ? table.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return 0;
            return view.GetZDO().GetInt(TierHash, 0);
        }

        private static bool AltHeld()
        {
            return Keys.Button("AltPlace") || Keys.Button("JoyAltKeys");
        }

        /// <summary>
        /// Prefix: returning false skips the game's OnRead. A listed trophy upgrades the table.
        /// Other items fall through to the game. Empty hands with the alt key held start picking.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(MapTable), "OnRead", new Type[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) })]
        private static bool ReadOrTravel(MapTable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Interactions by anyone but the local player reach the game untouched.
            if (!On || __instance == null || user == null || user != Player.m_localPlayer)
                return true;

            if (item != null)
            {
                int tier = TrophyTier(item);
                if (tier == 0) return true;
                __result = Upgrade(__instance, (Player)user, item, tier);
                return false;
            }

            // A plain use without the alt key keeps the normal map reading.
            if (!AltHeld()) return true;

            __result = true;
            Begin(__instance, (Player)user);
            return false;
        }

        /// <summary>
        /// Takes the same upgrade path, so a trophy works on either interaction.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(MapTable), "OnWrite", new Type[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) })]
        private static bool UpgradeFromWrite(MapTable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!On || __instance == null || item == null || user == null || user != Player.m_localPlayer)
                return true;

            int tier = TrophyTier(item);
            if (tier == 0) return true;

            __result = Upgrade(__instance, (Player)user, item, tier);
            return false;
        }

        /// <summary>
        /// Adds a line to the hover text. A tiered table shows the key combo (AltKeys on a
        /// non-classic gamepad layout, AltPlace otherwise) with the travel text; an untiered table
        /// shows the hint.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(MapTable), "GetReadHoverText")]
        private static void HoverTier(MapTable __instance, ref string __result)
        {
            if (!On || __instance == null || __result == null) return;

            int tier = TableTier(__instance);
            if (tier > 0)
                __result += "\n" + Localization.instance.Localize(ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "[<color=yellow><b>$KEY_AltKeys + $KEY_Use</b></color>] " : "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ") + Loc.T("i56_carto_travel", TierWord(tier));
            else
                __result += "\n" + Loc.T("i56_carto_hint");
        }

        /// <summary>
        /// Tiers only climb one step at a time. For example, a table at 1 offered a tier 3 trophy
        /// fails have &lt; tier - 1 and asks for tier 2 first; the same table with a tier 2 trophy
        /// is set to 2 and loses one trophy. Returns false only for an invalid net view, so
        /// refusals still count as handled.
        /// </summary>
        private static bool Upgrade(MapTable table, Player player, ItemDrop.ItemData trophy, int tier)
        {
            ZNetView view = table.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;

            int have = view.GetZDO().GetInt(TierHash, 0);
            if (have >= tier)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_has", TierWord(have)));
                return true;
            }
            if (have < tier - 1)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_first", TierWord(tier - 1)));
                return true;
            }

            // Ownership is claimed before the ZDO write.
            if (!view.IsOwner()) view.ClaimOwnership();
            view.GetZDO().Set(TierHash, tier, false);
            player.GetInventory().RemoveItem(trophy, 1);

            player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_up", TierWord(tier)));
            return true;
        }

        private static void Begin(MapTable table, Player player)
        {
            int tier = TableTier(table);
            if (tier == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_hint"));
                return;
            }

            // If either reflected Minimap method could not be resolved, nothing happens and no
            // message is shown.
            if (ScreenToWorld == null || Explored == null || Minimap.instance == null) return;

            _tableTier = tier;
            _picking = true;
            // Set around SetMapMode so that the MapClosed postfix does not cancel the pick just
            // begun; the finally clears it even if the call throws.
            _switching = true;
            try
            {
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            }
            finally
            {
                _switching = false;
            }
            player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_pick"));
        }

        /// <summary>
        /// A high-priority prefix that consumes a single click. _picking is cleared first, so every
        /// exit ends picking. When travel cannot be checked, the click falls through to the game.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Minimap), "OnMapLeftClick"), HarmonyPriority(Priority.High)]
        private static bool Pick(Minimap __instance)
        {
            if (!_picking) return true;
            _picking = false;

            Player player = Player.m_localPlayer;
            if (!On || player == null || ScreenToWorld == null || Explored == null)
                return true;

            Vector3 spot = ScreenToWorld(__instance, Input.mousePosition);

            _switching = true;
            try
            {
                // Returns the map to small while _switching is set.
                __instance.SetMapMode(Minimap.MapMode.Small);
            }
            finally
            {
                _switching = false;
            }

            Travel(__instance, player, spot);
            return false;
        }

        /// <summary>
        /// Cancels a pending pick when the map leaves large mode by any route other than Begin or
        /// Pick, such as the player closing it.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Minimap), "SetMapMode")]
        private static void MapClosed(Minimap.MapMode mode)
        {
            if (_picking && !_switching && mode != Minimap.MapMode.Large)
                _picking = false;
        }

        /// <summary>
        /// The checks run in order: dead or teleporting, unexplored spot, portal global keys, sea,
        /// weight tier, stone in the bag, then PortalTravel's own refusal. Only after all of them
        /// pass is the teleport tried.
        /// </summary>
        private static void Travel(Minimap map, Player player, Vector3 spot)
        {
            if (player.IsDead() || player.IsTeleporting())
                return;

            if (!Explored(map, spot))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_unknown"));
                return;
            }
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return;
            }
            // A boss block applies when a boss event is running or the activeBosses key holds a
            // positive start value.
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals)
                && (RandEventSystem.instance.GetBossEvent() != null || (ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out float started) && started > 0f)))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
                return;
            }

            // A spot less than 0.5 above water is refused; for example, with water at 30 a ground
            // height of 30.4 is refused.
            float ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(spot.x, spot.z) : 0f;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            if (ground < water + 0.5f)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_sea"));
                return;
            }

            // badge is the lowest portal tier below the table tier at which IsTeleportable passes.
            // Current is reset to 0 after each probe.
            int badge = -1;
            for (int t = 0; t < _tableTier && badge < 0; t++)
            {
                TieredPortals.Current = t;
                try { if (player.IsTeleportable(false)) badge = t; }
                finally { TieredPortals.Current = 0; }
            }

            if (badge < 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_heavy", TierWord(_tableTier)));
                return;
            }

            // Finds the lowest carried stone from level badge+1 up to the table tier. For example,
            // with badge 1 and table tier 3, it checks bronze (level 2), then iron (level 3).
            Inventory bag = player.GetInventory();
            int stone = -1;
            for (int level = badge + 1; level <= _tableTier; level++)
            {
                if (Count(bag, Tiers[level - 1].Stone) > 0) { stone = level; break; }
            }
            if (stone < 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_nostone", TierWord(badge + 1)));
                return;
            }

            // A stone's level minus one is the portal tier passed on; a bronze stone (level 2)
            // gives reach 1.
            int reach = stone - 1;
            string refusal = PortalTravel.Refusal(player, reach, false, true);
            if (refusal != null)
            {
                player.Message(MessageHud.MessageType.Center, refusal);
                return;
            }

            // Lands 1.5 above the higher of ground and water, keeping the player's current facing.
            Vector3 exit = new Vector3(spot.x, Mathf.Max(ground, water) + 1.5f, spot.z);
            Quaternion facing = player.transform.rotation;

            // BeginTrip/EndTrip and Current bracket the teleport; the finally resets them even if
            // the teleport throws.
            PortalTravel.BeginTrip(reach, false, true);
            TieredPortals.Current = reach;
            bool took;
            try { took = PortalPatches.AsPortalTrip(new Func<bool>(() => player.TeleportTo(exit, facing, true))); }
            finally
            {
                TieredPortals.Current = 0;
                PortalTravel.EndTrip();
            }
            // The stone is spent only when TeleportTo accepts the trip.
            if (!took) return;

            Take(bag, Tiers[stone - 1].Stone);
            Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed, 1f);

            player.Message(MessageHud.MessageType.TopLeft, Loc.T("i56_carto_went", TierWord(stone)));
            Plugin.Log.LogInfo(player.GetPlayerName() + " used a " + Tiers[stone - 1].Key + " way stone at a cartography table to reach " + exit.ToString("F0") + ".");
        }

        /// <summary>
        /// Sums stack sizes over every slot whose drop prefab name matches.
        /// </summary>
        private static int Count(Inventory bag, string prefab)
        {
            int total = 0;
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefab) total += item.m_stack;
            return total;
        }

        /// <summary>
        /// Removes one item from the first matching stack only.
        /// </summary>
        private static void Take(Inventory bag, string prefab)
        {
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefab)
                {
                    bag.RemoveItem(item, 1);
                    return;
                }
            }
        }

        private sealed class Tier
        {
            public string Stone, Key, Trophy, Metal, Extra;
            public Color Tone;
        }

        /// <summary>
        /// Array order defines the tiers: index + 1 is the tier stored on tables and returned by
        /// TrophyTier.
        /// </summary>
        private static readonly Tier[] Tiers = new[]
        {
            new Tier { Stone = "MP_WayStoneBasic",  Key = "basic",  Trophy = "TrophyDragonQueen", Metal = "Silver",       Extra = "Crystal", Tone = new Color(0.80f, 0.80f, 0.75f) },
            new Tier { Stone = "MP_WayStoneBronze", Key = "bronze", Trophy = "TrophyGoblinKing",  Metal = "BlackMetal",   Extra = "Crystal", Tone = new Color(1.00f, 0.62f, 0.32f) },
            new Tier { Stone = "MP_WayStoneIron",   Key = "iron",   Trophy = "TrophySeekerQueen", Metal = "BlackMetal",   Extra = "Eitr",    Tone = new Color(0.62f, 0.76f, 0.90f) },
            new Tier { Stone = "MP_WayStoneSilver", Key = "silver", Trophy = "TrophyFader",       Metal = "FlametalNew",  Extra = "Eitr",    Tone = new Color(0.82f, 0.76f, 0.95f) }
        };

        /// <summary>
        /// A stable hash, so every client reads the table tier under the same ZDO key.
        /// </summary>
        private static readonly int TierHash = "MP_CartoTier".GetStableHashCode();
        /// <summary>
        /// Delegates to Minimap methods found by name; Begin and Pick check both for null before
        /// use.
        /// </summary>
        private static readonly Func<Minimap, Vector3, Vector3> ScreenToWorld = SafeAccess.Call<Func<Minimap, Vector3, Vector3>>(typeof(Minimap), "ScreenToWorldPoint");
        private static readonly Func<Minimap, Vector3, bool> Explored = SafeAccess.Call<Func<Minimap, Vector3, bool>>(typeof(Minimap), "IsExplored");

        private static readonly List<Recipe> Made = new List<Recipe>();
    }
}
