/*
 * Adds the Fourth Horn item and turns sounding it at the Quiet Cairn into a request that the
 * server raise Thogn. Register clones the horn from the first game prefab found, then keeps its
 * recipe switched with the Thogn setting through Apply. Offer runs on the player's machine: it
 * checks the setting, progress, whether Thogn already stands nearby and a cooldown, then takes one
 * horn and sends the cairn's position. OnSummon runs only on the server, repeats the checks and
 * spawns him, so a client's own checks only decide what the player is told. HoverLine adds the
 * cairn's hint text.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace CysaRa.Content
{
    internal static class ThognAltar
    {
        internal const string HornName = "MP_FourthHorn";
        internal const string SummonRpc = "CysaRa_ThognSummon";

        private const string Altar = "MP_Altar_Thogn";

        private const string Rising = "fx_DvergerMage_Support_start";
        private const string Stirring = "vfx_spawn";
        /// <summary>
        /// Seconds between two soundings on this machine, e.g. a horn sounded at Time.time 100
        /// blocks another until 110.
        /// </summary>
        private const float AskEvery = 10f;
        /// <summary>
        /// Metres around the cairn in which a standing Thogn refuses a second one, checked by both
        /// Offer and OnSummon.
        /// </summary>
        private const float AlreadyWithin = 150f;

        private static Recipe _recipe;
        private static bool _made;
        /// <summary>
        /// Time.time before which Offer only answers with the wait message; it moves forward only
        /// once a horn has actually been taken.
        /// </summary>
        private static float _nextAsk;

        // The game prefabs the horn may be cloned from, tried in order.
        private static readonly string[] HornBases = { "DvergrKeyFragment", "BlackCore" };

        // ---- The Fourth Horn ---------------------------------------------------

        internal static void Register()
        {
            // _made is set only after the item is added, so a failed attempt can run again, while
            // a successful one never subscribes Apply twice.
            if (_made)
                return;

            string mold = null;
            // The first base that exists wins, so BlackCore is used only when DvergrKeyFragment is
            // not found.
            foreach (string candidate in HornBases)
            {
                if (PrefabManager.Instance.GetPrefab(candidate) != null)
                {
                    mold = candidate;
                    break;
                }
            }
            if (mold == null)
            {
                Plugin.Log.LogWarning("The game has nothing to shape a Fourth Horn from, so Thogn can only be called from the console.");
                return;
            }

            var item = new CustomItem(HornName, mold, new ItemConfig
            {
                Name = Loc.Token("thogn_horn4_name"),
                Description = Loc.Token("thogn_horn4_desc"),
                Requirements = new[]
                {
                    new RequirementConfig { Item = "TrophyDvergr", Amount = 1 },
                    new RequirementConfig { Item = "DvergrKeyFragment", Amount = 1 },
                    new RequirementConfig { Item = "BlackCore", Amount = 3 },
                    new RequirementConfig { Item = "Softtissue", Amount = 20 },
                    new RequirementConfig { Item = "Eitr", Amount = 20 }
                },
                CraftingStation = "blackforge",
                MinStationLevel = 1,
                Amount = 1
            });

            bool added = ItemManager.Instance.AddItem(item);
            if (!added)
            {
                Plugin.Log.LogWarning("The Fourth Horn could not be added to the game, so Thogn can only be called from the console.");
                return;
            }

            _made = true;
            // Kept so Apply can switch the recipe later; it stays null when the item has none, and
            // Apply then does nothing.
            _recipe = item.Recipe?.Recipe;

            var prefab = item.ItemPrefab;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // The look, icon and shared stats are only touched when the clone carries complete
            // item data, so a broken clone still registers as an item.
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
            {
                ThognPrize.Dress(prefab, ThognPrize.Look("MP_ThognLookHorn"), "MP_ThognLookHorn", true);
                ThognPrize.Picture(drop, "MP_ThognIconHorn");
                drop.m_itemData.m_shared.m_maxStackSize = 1;
                drop.m_itemData.m_shared.m_weight = 2;
                drop.m_itemData.m_shared.m_teleportable = true;
            }

            // The recipe follows Thogn.On whenever the setting changes or items are registered
            // again, and once straight away.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();

            Plugin.Log.LogInfo("The Fourth Horn is ready, shaped on the game's " + mold + ": carved at a black forge from " +
                               "a Dverger trophy, a Dverger key fragment, three black cores, twenty soft tissue and twenty " +
                               "refined eitr, then sounded at the Quiet Cairn in the Mistlands to call Thogn the Unanswering.");
        }

        /// <summary>
        /// Enables or disables the horn's recipe to match the Thogn setting, leaving the item
        /// itself in the game either way.
        /// </summary>
        internal static void Apply()
        {
            if (_recipe != null)
                _recipe.m_enabled = Thogn.On;
        }

        // ---- Sounding the horn -------------------------------------------------

        private static bool IsAltar(RuneStone stone)
        {
            // The altar is recognised only by the rune stone's label, not by its prefab.
            return stone != null && stone.m_label == Altar;
        }

        private static bool IsHorn(ItemDrop.ItemData item)
        {
            // Matches by the drop prefab's name, so any item whose drop prefab is called
            // MP_FourthHorn counts as the horn.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == HornName;
        }

        private static ItemDrop.ItemData FindHorn(Player player)
        {
            var inventory = player != null ? player.GetInventory() : null;
            var all = inventory != null ? inventory.GetAllItems() : null;
            if (all == null)
                return null;

            // Returns the first horn in the inventory, so with several only one is spent per
            // sounding.
            foreach (var item in all)
            {
                if (IsHorn(item))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Returns false when the use is not a horn at this altar, leaving it unanswered here, and
        /// true once the player has been answered in any way, even when nothing was taken.
        /// </summary>
        internal static bool Offer(Player player, RuneStone stone, ItemDrop.ItemData item)
        {
            if (player == null || !IsAltar(stone))
                return false;

            // The item offered if it is the horn, or the horn in the inventory on a bare use.
            ItemDrop.ItemData offered = item != null
                ? (IsHorn(item) ? item : null)
                : FindHorn(player);
            if (offered == null)
                return false;

            // With the setting off an offered horn is refused with a message and kept.
            if (!Thogn.On)
            {
                // A use with nothing in hand stays silent
                if (item == null)
                    return false;
                player.Message(MessageHud.MessageType.Center, Loc.T("thogn_altar_off"));
                Plugin.Log.LogInfo("Thogn: a Fourth Horn was sounded at the Quiet Cairn but the Thogn boss setting reads off here" +
                                   (ConfigSync.RemoteSession ? ", which in multiplayer is the server's cysara.cfg" : "") +
                                   ", so it was kept.");
                return true;
            }

            // Until defeated_queen is set the horn is kept and the player is told why.
            if (Thogn.On && !BossTales.Fallen("defeated_queen"))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("thogn_altar_unfallen"));
                return true;
            }

            // The cairn's parent position is used when there is one, so the check, the request and
            // the spawn ring all centre on the whole cairn rather than the rune stone.
            var Origin = stone.transform.parent != null ? stone.transform.parent.position : stone.transform.position;
            if (Thogn.Standing(Origin, AlreadyWithin) != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("thogn_altar_here"));
                return true;
            }

            if (Time.time < _nextAsk)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("thogn_altar_wait"));
                return true;
            }

            var inventory = player.GetInventory();
            // If the horn cannot be removed the use still counts as handled, but nothing is sent
            // and no cooldown starts.
            if (inventory == null || !inventory.RemoveOneItem(offered))
                return true;

            // The cooldown starts here, before the request is sent, so even the no-server branch
            // below, which hands the horn back, leaves a ten second wait.
            _nextAsk = Time.time + AskEvery;
            var package = new ZPackage();
            package.Write(Origin);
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
                    // With no server to ask, the horn is given back through its drop prefab rather
                    // than lost.
                    inventory.AddItem(offered.m_dropPrefab, 1);
                    player.Message(MessageHud.MessageType.Center, Loc.T("thogn_altar_noserver"));
                    return true;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SummonRpc, package);
            }

            player.Message(MessageHud.MessageType.Center, Loc.T("thogn_altar_taken"));
            Plugin.Log.LogInfo("Thogn: a Fourth Horn was sounded at the Quiet Cairn and Thogn is asked for at " +
                               Origin.ToString("F0") + ".");
            return true;
        }

        // ---- Answering the cairn ----------------------------------------------

        internal static void OnSummon(long sender, ZPackage package)
        {
            // Does nothing off the server, so a client receiving this call cannot spawn Thogn
            // itself.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null)
                return;

            var Sent = package.ReadVector3();
            if (!Thogn.On)
            {
                Plugin.Log.LogInfo("Thogn: a cairn asked for him but the Thogn boss setting is off on this server, so nobody came.");
                return;
            }

            // When BossProgress.On is set the defeated_queen requirement is skipped here, unlike
            // in Offer.
            if (!BossProgress.On && !BossTales.Fallen("defeated_queen"))
            {
                Plugin.Log.LogWarning("Thogn: the Quiet Cairn asked for him from " + sender + " but defeated_queen is not set in this world, so nobody came.");
                return;
            }

            // Both a Thogn known to this server and one found through ServerFar within 150 m stop
            // a second spawn.
            if (Thogn.Standing(Sent, AlreadyWithin) != null || ServerFar.Standing("MP_Thogn", Sent, AlreadyWithin))
            {
                Plugin.Log.LogInfo("Thogn: the Quiet Cairn asked for him from " + sender + " but he already stands within " +
                                   Mathf.RoundToInt(AlreadyWithin) + " m of it, so no second one came.");
                return;
            }

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MP_Thogn") : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Thogn: a cairn asked for him but he is not in this world's prefab list, so nobody came. " +
                                      "The log from startup says why.");
                return;
            }

            // Either right at the cairn, or on a ring around it at the configured distance,
            // preferring a spot whose ground is close to the cairn's height.
            float ArriveFrom = Thogn.ArriveFrom;
            // Without a ring the spawn lands within 3 m of the cairn on each horizontal axis, at
            // the cairn's own height.
            var Where = Sent + new Vector3(Random.Range(-3f, 3f), 0f, Random.Range(-3f, 3f));
            if (ArriveFrom > 0.5f)
            {
                // Tries 12 random points on a circle of radius ArriveFrom and stops at the first
                // whose ground lies within 5 m of the cairn's height; if none does, the last point
                // tried is kept. With ArriveFrom 40 every candidate is 40 m out.
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    float angle = Random.Range(0f, Mathf.PI * 2f);
                    var candidate = Sent + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ArriveFrom;
                    float ground = ServerFar.Ground(candidate);
                    Where = candidate;
                    if (Mathf.Abs(ground - Sent.y) < 5f)
                        break;
                }
            }
            // The candidate keeps the cairn's height, so it is lifted onto the ground when the
            // ground is higher, but never dropped below the cairn's height.
            Where.y = Mathf.Max(Where.y, ServerFar.Ground(Where));
            // From the ring he is turned using the direction from his spawn point to the cairn; at
            // the cairn itself he gets a random heading.
            var Facing = ArriveFrom <= 0.5f
                ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)
                : Quaternion.LookRotation(GravejarlAltar.Flat(Sent - Where));

            BossFx.Everyone(Rising, Where);
            BossFx.Everyone(Stirring, Where);

            var monster = BossOrigin.Raise(prefab, Where, Facing);
            BossTales.Tell("thogn_rise");
            if (monster != null)
            {
                // A ring spawn is sent walking to the cairn, while one at the cairn is set to hunt
                // players at once.
                if (ArriveFrom > 0.5f)
                {
                    GravejarlAltar.Walk(monster, Sent, "Thogn");
                }
                else
                {
                    var sight = monster.GetComponent<MonsterAI>();
                    if (sight != null)
                        sight.SetHuntPlayer(true);
                }
            }

            Plugin.Log.LogInfo("Thogn comes out of the mist " + Mathf.RoundToInt(ArriveFrom) +
                               " m from the Quiet Cairn at " + Where.ToString("F0") +
                               (monster != null ? "." : ", but the game would not make him."));
        }

        // Appended to the cairn's own hover line
        internal static string HoverLine(RuneStone stone)
        {
            if (!Thogn.On || !IsAltar(stone))
                return "";
            if (!BossTales.Fallen("defeated_queen"))
                return Loc.T("thogn_altar_unfallen_hover");
            return Loc.T("thogn_altar_hover");
        }
    }
}
