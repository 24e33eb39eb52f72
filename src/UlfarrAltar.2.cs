/*
 * Builds the Unfed Portion item and handles laying it on the stone labelled MP_Altar_Ulfarr, which
 * asks the server to raise Ulfarr near that stone. Register makes the item once on a game item
 * base and ties its recipe to Ulfarr.On through Apply. Offer runs on the player's machine: it
 * checks the stone, the portion, the boss setting, the fallen dragon, a nearby Ulfarr and a
 * cooldown. It then removes one portion and sends the stone's position to the server, or calls
 * OnSummon directly when it is the server. OnSummon checks again on the server and either raises
 * him at a spot chosen by RiseSpot or has Refuse drop the portion back and tell the asker.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    // The Unfed Portion and the Feeding Stone: a portion cooked at a cauldron
    // and laid on the stone asks the server to bring Ulfarr the Unfed down.
    internal static class UlfarrAltar
    {
        internal const string PortionName = "MP_UnfedPortion";
        /// <summary>
        /// Routed RPC name that Offer sends to the server; its package carries only the stone
        /// position, which OnSummon reads back.
        /// </summary>
        internal const string SummonRpc = "CysaRa_UlfarrSummon";
        private const string PortionAsset = "MP_UnfedPortion";

        // The label of the stone that calls him down.
        private const string Altar = "MP_Altar_Ulfarr";
        // Seconds before this player may ask again.
        private const float AskEvery = 10f;
        // No second Ulfarr is raised while one stands this close to the stone.
        private const float BusyReach = 150f;

        /// <summary>
        /// The recipe Jotunn made for the portion; null until Register succeeds, and Apply does
        /// nothing while it is null.
        /// </summary>
        private static Recipe _recipe;
        /// <summary>
        /// Set only after AddItem succeeds, so a failed Register can be tried again by a later
        /// call, while after success later calls return at once.
        /// </summary>
        private static bool _made;
        /// <summary>
        /// Time.time from which Offer takes another portion; static, so one cooldown covers every
        /// stone on this machine.
        /// </summary>
        private static float _nextAsk;

        internal static void Register()
        {
            if (_made)
            {
                return;
            }

            // The portion is shaped on the first of these game items that exists.
            string basis = null;
            // Picks the first name in PortionBases that has a prefab, WolfMeat before FreezeGland.
            foreach (string option in PortionBases)
            {
                if (PrefabManager.Instance.GetPrefab(option) != null)
                {
                    basis = option;
                    break;
                }
            }
            if (basis == null)
            {
                Plugin.Log.LogWarning(
                    "The game has nothing to shape an Unfed Portion from, so Ulfarr can only be raised from the console.");
                return;
            }

            var config = new ItemConfig();
            config.Name = Loc.Token("ulfarr_portion_name");
            config.Description = Loc.Token("ulfarr_portion_desc");
            config.CraftingStation = "piece_cauldron";
            config.MinStationLevel = 1;
            config.Amount = 1;
            config.Requirements = new[]
            {
                new RequirementConfig { Item = "TrophyFenring", Amount = 1 },
                new RequirementConfig { Item = "WolfMeat",      Amount = 10 },
                new RequirementConfig { Item = "FreezeGland",   Amount = 10 },
                new RequirementConfig { Item = "Silver",        Amount = 10 },
                new RequirementConfig { Item = "WolfFang",      Amount = 5 },
            };
            var tex = Art.Icons(PortionAsset);
            if (tex != null) config.Icons = tex;

            // The portion is cloned from the chosen base item and then reshaped by Dress with the
            // portion's own asset.
            var item = new CustomItem(PortionAsset, basis, config);
            if (item.ItemPrefab != null)
            {
                UlfarrPrize.Dress(item.ItemPrefab, Ulfarr.Asset(PortionAsset), PortionAsset, 1.0f, false);
                // One portion per stack, and it may travel through portals.
                var shared = item.ItemDrop != null && item.ItemDrop.m_itemData != null
                    ? item.ItemDrop.m_itemData.m_shared
                    : null;
                if (shared != null)
                {
                    shared.m_maxStackSize = 1;
                    shared.m_weight = 4f;
                    shared.m_teleportable = true;
                }
            }

            // On failure _made stays false and no handlers are hooked, so Apply is never wired up
            // for an item that was not added.
            if (!ItemManager.Instance.AddItem(item))
            {
                Plugin.Log.LogWarning(
                    "The Unfed Portion could not be added to the game, so Ulfarr can only be raised from the console.");
                return;
            }

            _made = true;
            _recipe = item.Recipe != null ? item.Recipe.Recipe : null;
            // Hooked only past the _made guard, so each handler is added once; Apply also runs now
            // so the recipe matches the setting at once.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();
            Plugin.Log.LogInfo(
                "The Unfed Portion is ready, shaped on the game's " + basis +
                ": cooked at a cauldron from a Fenring trophy, ten wolf meat, ten freeze glands, ten silver and five" +
                " wolf fangs, then laid on the Feeding Stone, a flat stone between two fires inside a ring of standing" +
                " stones in the mountains, to call Ulfarr the Unfed down.");
        }

        // The recipe is on when Ulfarr is.
        internal static void Apply()
        {
            if (_recipe != null)
            {
                _recipe.m_enabled = Ulfarr.On;
            }
        }

        /// <summary>
        /// A stone counts as the altar only by its label text; any RuneStone whose m_label matches
        /// qualifies.
        /// </summary>
        private static bool IsAltar(RuneStone stone)
        {
            return stone != null && stone.m_label == Altar;
        }

        // Whether one item is the portion, read through its drop prefab.
        private static bool IsPortion(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null &&
                   item.m_dropPrefab.name == PortionAsset;
        }

        // First of the player's own things that is a portion.
        private static ItemDrop.ItemData FindPortion(Player player)
        {
            var holder = player != null ? player.GetInventory() : null;
            var all = holder != null ? holder.GetAllItems() : null;
            if (all == null)
            {
                return null;
            }

            foreach (var item in all)
            {
                if (IsPortion(item))
                {
                    return item;
                }
            }

            return null;
        }

        // The station's hover line.
        internal static string HoverLine(RuneStone stone)
        {
            // Empty text comes back for every other stone and whenever Ulfarr is off.
            if (!Ulfarr.On || !IsAltar(stone))
            {
                return "";
            }

            if (!BossTales.Fallen("defeated_dragon"))
            {
                return Loc.T("ulfarr_altar_unfallen_hover");
            }

            return Loc.T("ulfarr_altar_hover");
        }

        /// <summary>
        /// Returns false when this is not an altar offer at all: no player, another stone, no
        /// portion, or empty hands while Ulfarr is off. Returns true once the offer led to a
        /// message or a summon. With item null the first portion in the inventory is used; a held
        /// item that is not a portion is refused.
        /// </summary>
        internal static bool Offer(Player player, RuneStone stone, ItemDrop.ItemData item)
        {
            if (player == null || !IsAltar(stone))
            {
                return false;
            }

            var offered = item != null ? (IsPortion(item) ? item : null) : FindPortion(player);
            if (offered == null)
            {
                return false;
            }

            // A held portion goes on to the "off" message below, while an empty-handed use with
            // Ulfarr off counts as no offer.
            if (!Ulfarr.On && item == null)
            {
                return false;
            }

            if (Ulfarr.On && !BossTales.Fallen("defeated_dragon"))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("ulfarr_altar_unfallen"));
                return true;
            }

            if (!Ulfarr.On)
            {
                // The portion is kept.
                player.Message(MessageHud.MessageType.Center, Loc.T("ulfarr_altar_off"));
                Plugin.Log.LogInfo(
                    "Ulfarr: an Unfed Portion was laid on the Feeding Stone but the Ulfarr boss setting reads off here" +
                    (ConfigSync.RemoteSession
                        ? ", which in multiplayer is the server's cysara.cfg"
                        : "") + ", so it was kept.");
                return true;
            }

            // The stone's standing spot: its parent when it has one.
            var standing = stone.transform.parent != null
                ? stone.transform.parent.position
                : stone.transform.position;

            // The busy check and then the cooldown run before the portion is taken, so a refused
            // offer costs nothing and does not start the cooldown.
            var busy = Ulfarr.Standing(standing, BusyReach);
            if (busy != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("ulfarr_altar_busy"));
                return true;
            }

            if (Time.time < _nextAsk)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("ulfarr_altar_wait"));
                return true;
            }

            var inventory = player.GetInventory();
            if (inventory == null || !inventory.RemoveOneItem(offered))
            {
                return true;
            }

            // The cooldown starts only once a portion has left the inventory; a portion taken at
            // 100 s means the next is accepted from 110 s.
            _nextAsk = Time.time + AskEvery;
            var package = new ZPackage();
            package.Write(standing);
            // On a host or in single player the handler runs directly; SetPos(0) rewinds the
            // package so OnSummon reads the Vector3 just written.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                package.SetPos(0);
                OnSummon(ZNet.GetUID(), package);
            }
            else
            {
                var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (server == null || ZRoutedRpc.instance == null)
                {
                    // No connection to ask: the portion is put back.
                    inventory.AddItem(offered.m_dropPrefab, 1);
                    player.Message(MessageHud.MessageType.Center, Loc.T("ulfarr_altar_noserver"));
                    return true;
                }

                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SummonRpc, package);
            }

            player.Message(MessageHud.MessageType.Center, Loc.T("ulfarr_altar_taken"));
            Plugin.Log.LogInfo(
                "Ulfarr: an Unfed Portion was taken at the Feeding Stone and Ulfarr is asked for at " +
                standing.ToString("F0") + ".");
            return true;
        }

        // A summon the server cannot make leaves the portion on the stone and
        // tells the asker why.
        private static void Refuse(long sender, UnityEngine.Vector3 point, string token, string why)
        {
            Plugin.Log.LogInfo(
                "Ulfarr: the Feeding Stone asked for him from " + sender +
                " but " + why + ", so nothing came and the Unfed Portion is left on the stone.");
            // The portion comes back as a world object 1.5 m above the requested point, where the
            // asker can pick it up again.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PortionAsset) : null;
            if (prefab != null)
            {
                UnityEngine.Object.Instantiate(prefab, point + Vector3.up * 1.5f, Quaternion.identity);
            }

            // Sender 0 gets no message; otherwise the game's ShowMessage RPC carries the
            // localisation token rather than translated text.
            if (ZRoutedRpc.instance != null && sender != 0)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    sender, "ShowMessage", (int)MessageHud.MessageType.Center, Loc.Token(token));
            }
        }

        // A spot `away` metres from the stone whose ground is closest to the
        // stone's own height, trying eight directions.
        private static Vector3 RiseSpot(Vector3 point, float away)
        {
            var spot = point;
            var best = float.MaxValue;
            // The first direction is random, and the eight tries then step round the circle in 45°
            // turns.
            var angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            for (var step = 0; step < 8; step++)
            {
                var a = angle + step * Mathf.PI * 0.25f;
                var ahead = point + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * away;
                var ground = ServerFar.Ground(ahead);
                ahead.y = ground;
                // Only heights are compared, and the spot's y is set to the ground. With the stone
                // at height 40, a first try on ground at 52 (gap 12) and a second at 41.5 (gap
                // 1.5) ends the search at the second; if no try comes within 3 m, the smallest gap
                // of the eight wins.
                var gap = Mathf.Abs(ground - point.y);
                if (gap < best)
                {
                    best = gap;
                    spot = ahead;
                }

                if (gap < 3f)
                {
                    break;
                }
            }

            return spot;
        }

        // Asked for at the Feeding Stone; runs on the server.
        internal static void OnSummon(long sender, ZPackage package)
        {
            // Ignored off the server or with no package, so a client that receives it does
            // nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null)
            {
                return;
            }

            var point = package.ReadVector3();
            if (!Ulfarr.On)
            {
                Refuse(sender, point, "ulfarr_altar_off",
                    "the Ulfarr boss setting is off on this server");
                return;
            }

            // Unlike Offer's check, the server lets the summon through when BossProgress.On, even
            // if the dragon is not recorded as fallen.
            if (!BossProgress.On && !BossTales.Fallen("defeated_dragon"))
            {
                Refuse(sender, point, "ulfarr_altar_unfallen",
                    "defeated_dragon is not set in this world");
                return;
            }

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MP_Ulfarr") : null;
            if (prefab == null)
            {
                Refuse(sender, point, "ulfarr_altar_off",
                    "he is not in this world's prefab list, and the log from startup says why");
                return;
            }

            // One of him near a stone at a time.
            if (Ulfarr.Standing(point, BusyReach) != null || ServerFar.Standing("MP_Ulfarr", point, BusyReach))
            {
                Refuse(sender, point, "ulfarr_altar_busy",
                    "he is already standing within " + Mathf.RoundToInt(BusyReach) +
                    " m of it");
                return;
            }

            var away = Ulfarr.ArriveFrom;
            // With ArriveFrom at 0.5 m or less he rises on the stone itself with a random heading;
            // otherwise he appears that far out, facing the stone along the flattened direction.
            var at = away > 0.5f ? RiseSpot(point, away) : point;
            // He faces the stone when he arrives from afar.
            var face = away > 0.5f
                ? Quaternion.LookRotation(GravejarlAltar.Flat(point - at))
                : Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            var spawned = BossOrigin.Raise(prefab, at, face);
            UlfarrPowers.Say(1, at, 0f);
            BossTales.Tell("ulfarr_rise");
            // He walks in to the stone.
            if (spawned != null && away > 0.5f)
            {
                GravejarlAltar.Walk(spawned, point, "Ulfarr");
            }

            Plugin.Log.LogInfo(
                "Ulfarr comes down " + Mathf.RoundToInt(away) + " m from the Feeding Stone at " +
                at.ToString("F0") +
                (spawned != null
                    ? (away > 0.5f ? " and stalks in." : ".")
                    : ", but the game would not make him."));
        }

        /// <summary>
        /// Order matters: Register uses the first of these that the game has.
        /// </summary>
        private static readonly string[] PortionBases = { "WolfMeat", "FreezeGland" };
    }
}
