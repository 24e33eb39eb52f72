/*
 * Adds four tiers of way stone, each crafted at the forge from a boss trophy, a metal and a third
 * material. It also lets a cartography table be raised one tier at a time by using those trophies
 * on it, with the tier kept on the table's network object. On an upgraded table, reading with Alt
 * held opens the large map, and the next left click on the map teleports the local player to that
 * spot for one way stone. Begin sets _tableTier and _picking, Pick takes the click and hands the
 * spot to Travel, and MapClosed drops the pending trip when the map leaves large mode through any
 * change not marked by _switching. The stone recipes follow the synced Enabled setting through
 * Apply.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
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
        /// Assigned from outside this class; while it is null, On reports the feature as off.
        /// </summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Makes Register run its body once, so items are not cloned twice and Apply is not hooked
        /// to the events twice.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// True from Begin until the next left click on the map or until the large map is left;
        /// Pick only takes over clicks while this is set.
        /// </summary>
        private static bool _picking;

        /// <summary>
        /// True only while this class changes the map mode itself, so MapClosed does not mistake
        /// that change for the player closing the map.
        /// </summary>
        private static bool _switching;

        /// <summary>
        /// One tier: the stone prefab name, the key used in localisation tokens, the boss trophy
        /// that raises a table to this tier and is also a stone ingredient, the metal, the third
        /// ingredient and the stone's tint.
        /// </summary>
        private sealed class Tier
        {
            public string Stone, Key, Trophy, Metal, Extra;
            public Color Tone;
        }

        /// <summary>
        /// Entry i is tier i + 1, so tier numbers run from 1 to 4 on tables and in messages, and 0
        /// means a plain table.
        /// </summary>
        private static readonly Tier[] Tiers =
        {
            new Tier
            {
                Stone = "MP_WayStoneBasic", Key = "basic", Trophy = "TrophyDragonQueen",
                Metal = "Silver", Extra = "Crystal", Tone = new Color(0.80f, 0.80f, 0.75f)
            },
            new Tier
            {
                Stone = "MP_WayStoneBronze", Key = "bronze", Trophy = "TrophyGoblinKing",
                Metal = "BlackMetal", Extra = "Crystal", Tone = new Color(1f, 0.62f, 0.32f)
            },
            new Tier
            {
                Stone = "MP_WayStoneIron", Key = "iron", Trophy = "TrophySeekerQueen",
                Metal = "BlackMetal", Extra = "Eitr", Tone = new Color(0.62f, 0.76f, 0.90f)
            },
            new Tier
            {
                Stone = "MP_WayStoneSilver", Key = "silver", Trophy = "TrophyFader",
                Metal = "FlametalNew", Extra = "Eitr", Tone = new Color(0.82f, 0.76f, 0.95f)
            }
        };

        // The world settings that block this trip, and the stat a trip counts towards.
        private const GlobalKeys BlockedKey = (GlobalKeys)32;
        private const GlobalKeys BossBlockedKey = (GlobalKeys)33;
        private const GlobalKeys BossActiveKey = (GlobalKeys)47;
        private const PlayerStatType TripStat = (PlayerStatType)15;

        // The tier of the table the trip started from, read while picking the spot.
        private static int _tableTier;

        // Saved on the table itself so a reload keeps what was done.
        private static readonly int TierHash = "MP_CartoTier".GetStableHashCode();

        /// <summary>
        /// Either lookup may come back null; Begin and Pick then refuse to start or finish a trip.
        /// </summary>
        private static readonly Func<Minimap, Vector3, Vector3> ScreenToWorld =
            SafeAccess.Call<Func<Minimap, Vector3, Vector3>>(typeof(Minimap), "ScreenToWorldPoint");

        /// <summary>
        /// Travel uses this to turn down spots the player has not explored.
        /// </summary>
        private static readonly Func<Minimap, Vector3, bool> Explored =
            SafeAccess.Call<Func<Minimap, Vector3, bool>>(typeof(Minimap), "IsExplored");

        /// <summary>
        /// The recipes of the stones that were actually added, so Apply can switch them on and off.
        /// </summary>
        private static readonly List<Recipe> Made = new List<Recipe>();

        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>
        /// For each tier this clones a vanilla item, tints it, makes it a teleportable material
        /// that stacks to 20, and adds it as a forge recipe that yields 5 stones.
        /// </summary>
        internal static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;

            // Thunderstone is the clone source when it exists; otherwise Wishbone is used.
            var vanilla = PrefabManager.Instance.GetPrefab("Thunderstone") != null ? "Thunderstone" : "Wishbone";

            foreach (var tier in Tiers)
            {
                // A tier whose metal prefab is not found falls back to BlackMetal in its recipe.
                var metal = PrefabManager.Instance.GetPrefab(tier.Metal) != null ? tier.Metal : "BlackMetal";
                var prefab = PrefabManager.Instance.CreateClonedPrefab(tier.Stone, vanilla);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // A failed clone skips only this tier's item. The tier stays in Tiers, so tables
                // can still be raised to it.
                if (drop == null)
                {
                    Plugin.Log.LogWarning("Could not clone the " + vanilla + " for the " + tier.Key
                                          + " way stone, so it will be unavailable.");
                    continue;
                }

                Ideas56.Tint(prefab, tier.Tone);

                // These changes go to the clone's shared item data and drop any equip or attack
                // effect the source item had.
                var shared = drop.m_itemData.m_shared;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                shared.m_teleportable = true;
                shared.m_maxStackSize = 20;
                shared.m_equipStatusEffect = null;
                shared.m_attackStatusEffect = null;

                var item = new CustomItem(prefab, false, new ItemConfig
                {
                    Name = Loc.Token("i56_stone_" + tier.Key),
                    Description = Loc.Token("i56_stone_" + tier.Key + "_desc"),
                    CraftingStation = CraftingStations.Forge,
                    MinStationLevel = 1,
                    Amount = 5,
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = tier.Trophy, Amount = 1 },
                        new RequirementConfig { Item = metal, Amount = 2 },
                        new RequirementConfig { Item = tier.Extra, Amount = 3 }
                    }
                });
                ItemManager.Instance.AddItem(item);

                // Only recipes that were created are recorded. An item without a recipe is still
                // added but is never toggled.
                if (item.Recipe?.Recipe != null)
                {
                    Made.Add(item.Recipe.Recipe);
                }
            }

            // Recipes are re-applied when the synced config changes and once items are registered.
            // The direct call sets them right away.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();
        }

        /// <summary>
        /// Sets every recorded recipe's enabled flag to the current On value, so turning the
        /// feature off hides the stones from crafting.
        /// </summary>
        private static void Apply()
        {
            foreach (var recipe in Made)
            {
                if (recipe != null) recipe.m_enabled = On;
            }
        }

        // 0 for any other item, so ordinary trophies on a table keep the old behaviour.
        private static int TrophyTier(ItemDrop.ItemData item)
        {
            // Matches the item's drop prefab name against each tier's trophy. For example,
            // TrophyGoblinKing is at index 1 and gives tier 2. A null item gives a null name and
            // so 0.
            var prefab = item?.m_dropPrefab?.name;
            for (var i = 0; i < Tiers.Length; i++)
            {
                if (Tiers[i].Trophy == prefab) return i + 1;
            }
            return 0;
        }

        /// <summary>
        /// Any tier outside 1 to the tier count, 0 included, shows the "none" text.
        /// </summary>
        private static string TierWord(int tier)
        {
            return (tier >= 1 && tier <= Tiers.Length)
                ? Loc.T("i56_carto_tier_" + Tiers[tier - 1].Key)
                : Loc.T("i56_carto_none");
        }

        // The tier already improved on, 0 when the table is still a plain one.
        private static int TableTier(MapTable table)
        {
            // A missing or invalid network view reads as 0, the same as a plain table.
            var znet = table != null ? table.GetComponent<ZNetView>() : null;
            return (znet != null && znet.IsValid()) ? znet.GetZDO().GetInt(TierHash, 0) : 0;
        }

        private static bool AltHeld()
        {
            return Keys.Button("AltPlace") || Keys.Button("JoyAltKeys");
        }

        // Using the table. A carried tier trophy is offered to the table to improve it;
        // nothing carried and Alt held starts a trip to a spot picked on the large map.
        // Everything else is left to the base game.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MapTable), "OnRead", typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData))]
        private static bool ReadOrTravel(MapTable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Only the local player's own use is handled here; returning true lets the base OnRead
            // run unchanged.
            if (!On || __instance == null || user == null || user != Player.m_localPlayer)
            {
                return true;
            }

            // Using an item on the table either spends a tier trophy or, for any other item, goes
            // to the base game.
            if (item != null)
            {
                var tier = TrophyTier(item);
                if (tier == 0)
                {
                    return true;
                }
                __result = Upgrade(__instance, (Player)user, item, tier);
                return false;
            }

            // An empty-handed read without Alt is an ordinary map read.
            if (!AltHeld())
            {
                return true;
            }

            // The use counts as handled, and returning false skips the base read.
            __result = true;
            Begin(__instance, (Player)user);
            return false;
        }

        // A tier trophy used on the write side improves the table as well; anything else
        // falls through to the base game.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MapTable), "OnWrite", typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData))]
        private static bool UpgradeFromWrite(MapTable __instance, Humanoid user, ItemDrop.ItemData item,
            ref bool __result)
        {
            // Same routing as the read side, but an empty hand always goes to the base game here.
            if (!On || __instance == null || item == null || user == null || user != Player.m_localPlayer)
            {
                return true;
            }

            var tier = TrophyTier(item);
            if (tier == 0)
            {
                return true;
            }

            __result = Upgrade(__instance, (Player)user, item, tier);
            return false;
        }

        // The hover text, so what is on offer can be seen before a trophy is spent.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MapTable), "GetReadHoverText")]
        private static void HoverTier(MapTable __instance, ref string __result)
        {
            // The added line names the table's tier and the key combination when the table has a
            // tier; a plain table shows a hint instead.
            if (!On || __instance == null || __result == null) return;

            var tier = TableTier(__instance);
            if (tier > 0)
            {
                // Gamepad players on the non-classic layout see the AltKeys label; everyone else
                // sees AltPlace.
                var alt = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                    ? "[<color=yellow><b>$KEY_AltKeys + $KEY_Use</b></color>] "
                    : "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ";
                __result += "\n" + Localization.instance.Localize(alt) + Loc.T("i56_carto_travel", TierWord(tier));
            }
            else
            {
                __result += "\n" + Loc.T("i56_carto_hint");
            }
        }

        /// <summary>
        /// Tiers must be added in order. A table at tier 1 offered a tier 3 trophy is told to reach
        /// tier 2 first, and one already at tier 2 offered a tier 2 trophy is told it has it; in
        /// both cases the trophy is kept. Refusals still return true, so the base game does not act
        /// on the trophy.
        /// </summary>
        private static bool Upgrade(MapTable table, Player player, ItemDrop.ItemData trophy, int tier)
        {
            var znet = table.GetComponent<ZNetView>();
            if (znet == null || !znet.IsValid())
            {
                return false;
            }

            var current = znet.GetZDO().GetInt(TierHash, 0);
            if (current >= tier)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_has", TierWord(current)));
                return true;
            }
            if (current < tier - 1)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_first", TierWord(tier - 1)));
                return true;
            }

            // Ownership is claimed before the tier is written to the table's ZDO.
            if (!znet.IsOwner())
            {
                znet.ClaimOwnership();
            }
            znet.GetZDO().Set(TierHash, tier);
            // Exactly one trophy is removed, and only after the new tier has been written.
            player.GetInventory().RemoveItem(trophy, 1);
            player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_up", TierWord(tier)));
            return true;
        }

        private static void Begin(MapTable table, Player player)
        {
            // A plain table cannot start a trip and only shows the hint.
            var tier = TableTier(table);
            if (tier == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_hint"));
                return;
            }

            // Without the map there is no way to pick a spot.
            if (ScreenToWorld == null || Explored == null || Minimap.instance == null)
            {
                return;
            }

            // The table's tier is saved here because Travel runs later, on the map click, without
            // the table.
            _tableTier = tier;
            _picking = true;

            // The spot is picked on the large map. Closing it without picking is what cancels.
            _switching = true;
            // The finally block clears _switching even if SetMapMode throws, so a later close
            // still cancels the trip.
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

        // A click on the map with a trip pending carries the player there instead of doing
        // what a click normally does.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static bool Pick(Minimap __instance)
        {
            if (!_picking)
            {
                return true;
            }
            // The pending trip is cleared before any other check. A click refused below still ends
            // it and then falls through to the normal click.
            _picking = false;

            var player = Player.m_localPlayer;
            if (!On || player == null || ScreenToWorld == null || Explored == null)
            {
                return true;
            }

            // The click is turned into a world position while the large map is still showing,
            // before it switches back.
            var spot = ScreenToWorld(__instance, Input.mousePosition);

            // Back to the small map, without this being treated as closing it.
            _switching = true;
            try
            {
                __instance.SetMapMode(Minimap.MapMode.Small);
            }
            finally
            {
                _switching = false;
            }

            Travel(__instance, player, spot);
            // Returning false keeps the normal click behaviour from running as well.
            return false;
        }

        // Closing the large map without having picked a spot cancels the trip.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        private static void MapClosed(Minimap.MapMode mode)
        {
            // Any mode other than Large, set while this class is not switching, cancels a pending
            // pick.
            if (_picking && !_switching && mode != Minimap.MapMode.Large)
            {
                _picking = false;
            }
        }

        /// <summary>
        /// Checks run in a set order: player state, explored spot, world block keys, water line,
        /// carried items, stone, and the portal refusal check. Each failure shows a message and
        /// costs nothing.
        /// </summary>
        private static void Travel(Minimap map, Player player, Vector3 spot)
        {
            if (player.IsDead() || player.IsTeleporting())
            {
                return;
            }

            if (!Explored(map, spot))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_unknown"));
                return;
            }

            if (ZoneSystem.instance.GetGlobalKey(BlockedKey))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return;
            }
            // With the boss block key set, the trip is refused while a boss event is running or
            // while the boss-active key holds a value above 0.
            if (ZoneSystem.instance.GetGlobalKey(BossBlockedKey)
                && (RandEventSystem.instance.GetBossEvent() != null
                    || (ZoneSystem.instance.GetGlobalKey(BossActiveKey, out var nearest)
                        && nearest > 0f)))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
                return;
            }

            // No trips to a spot under or at the water line.
            var height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(spot.x, spot.z) : 0f;
            // With no ZoneSystem the water level falls back to 30.
            var water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // With water at 30, a spot of height 30.4 is refused and one of 30.6 is allowed. With
            // no world generator the height is 0, so the spot is refused unless the water level is
            // below -0.5.
            if (height < water + 0.5f)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_sea"));
                return;
            }

            // The lowest tier below the table's at which what the player carries may be teleported.
            var distance = -1;
            // Tiers are tried from 0 up to one below the table's tier. For example, at table tier
            // 3, if the carried items fail at 0 but pass at 1, distance is 1.
            // TieredPortals.Current is reset to 0 after each try.
            for (var t = 0; t < _tableTier && distance < 0; t++)
            {
                TieredPortals.Current = t;
                try
                {
                    if (player.IsTeleportable(false)) distance = t;
                }
                finally
                {
                    TieredPortals.Current = 0;
                }
            }

            if (distance < 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_heavy", TierWord(_tableTier)));
                return;
            }

            // The first stone carried from the tier above that up to the table's tier pays for the trip.
            var bag = player.GetInventory();
            var paid = -1;
            // Looks for the lowest carried stone from distance + 1 up to the table's tier. With
            // distance 1 and table tier 3, a tier 2 stone is checked first, then tier 3; stones
            // below distance + 1 are never used.
            for (var t = distance + 1; t <= _tableTier; t++)
            {
                if (Count(bag, Tiers[t - 1].Stone) > 0)
                {
                    paid = t;
                    break;
                }
            }
            if (paid < 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_carto_nostone", TierWord(distance + 1)));
                return;
            }

            // Because the spot has already passed the water check, this works out to the ground
            // height plus 1.5.
            var exit = new Vector3(spot.x, Mathf.Max(height, water) + 1.5f, spot.z);

            // The paid tier minus one is the portal level used below; for example, a tier 2 stone
            // gives level 1.
            var level = paid - 1;
            // A non-null answer is a refusal message; the trip stops there and the stone is kept.
            var answer = PortalTravel.Refusal(player, level, false, true);
            if (answer != null)
            {
                player.Message(MessageHud.MessageType.Center, answer);
                return;
            }

            var facing = player.transform.rotation;
            // The trip state and portal level stay set only while the teleport is requested. The
            // finally block resets both even if the call throws.
            PortalTravel.BeginTrip(level, false, true);
            TieredPortals.Current = level;
            bool moved;
            try
            {
                moved = CysaRa.Patches.PortalPatches.AsPortalTrip(
                    () => player.TeleportTo(exit, facing, true));
            }
            finally
            {
                TieredPortals.Current = 0;
                PortalTravel.EndTrip();
            }

            // The stone is taken and the stat counted only when the teleport reports that the
            // player moved.
            if (!moved)
            {
                return;
            }

            Take(bag, Tiers[paid - 1].Stone);
            Game.instance.IncrementPlayerStat(TripStat);
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("i56_carto_went", TierWord(paid)));
            Plugin.Log.LogInfo(player.GetPlayerName() + " used a " + Tiers[paid - 1].Key
                               + " way stone at a cartography table to reach " + exit.ToString("F0") + ".");
        }

        /// <summary>
        /// Adds up the stack sizes of every inventory item whose drop prefab has the given name.
        /// </summary>
        private static int Count(Inventory bag, string prefab)
        {
            var total = 0;
            foreach (var it in bag.GetAllItems())
            {
                if (it?.m_dropPrefab != null && it.m_dropPrefab.name == prefab) total += it.m_stack;
            }
            return total;
        }

        /// <summary>
        /// Removes one from the first matching stack only, which is enough because Travel takes a
        /// single stone.
        /// </summary>
        private static void Take(Inventory bag, string prefab)
        {
            foreach (var it in bag.GetAllItems())
            {
                if (it?.m_dropPrefab != null && it.m_dropPrefab.name == prefab)
                {
                    bag.RemoveItem(it, 1);
                    return;
                }
            }
        }
    }
}
