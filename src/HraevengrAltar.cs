using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Hraevengr's arrival: the Unpaid Ring and the Cold High Seat it is laid on.
    /// </summary>
    internal static class HraevengrAltar
    {
        internal const string RingName = "MP_UnpaidRing";
        internal const string SummonRpc = "CysaRa_HraevengrSummon";
        private const string RingAsset = "MP_UnpaidRingLook";
        private const string Altar = "MP_Altar_Hraevengr";
        /// <summary>
        /// Seconds between two summons from this game, so touching the seat twice
        /// doesn't raise him twice.
        /// </summary>
        private const float AskEvery = 10f;
        /// <summary>
        /// How far from the seat a standing Hraevengr counts as already there.
        /// </summary>
        private const float BusyReach = 150f;
        private static Recipe _recipe;
        private static bool _made;
        private static float _nextAsk;

        /// <summary>
        /// Adds the Unpaid Ring, forged at the forge and shaped on the first of
        /// <see cref="RingBases"/> the game has.
        /// </summary>
        internal static void Register()
        {
            if (_made)
                return;

            /// <summary>
            /// What the Ring is shaped on.
            /// </summary>
            string look = null;

            for (int i = 0; i < RingBases.Length; i++)
                if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(RingBases[i]) != null)
                {
                    look = RingBases[i];
                    break;
                }

            if (look == null)
            {
                Plugin.Log.LogWarning(
                    "The game has nothing to shape an Unpaid Ring from, so Hraevengr can only be raised from the console.");
                return;
            }

            Jotunn.Configs.ItemConfig config = new Jotunn.Configs.ItemConfig
            {
                Name = Loc.Token("hraevengr_ring_name"),
                Description = Loc.Token("hraevengr_ring_desc"),
                CraftingStation = "forge",
                MinStationLevel = 1,
                Amount = 1,
                Requirements = new[]
                {
                    new Jotunn.Configs.RequirementConfig { Item = "Silver", Amount = 10 },
                    new Jotunn.Configs.RequirementConfig { Item = "DragonTear", Amount = 2 },
                    new Jotunn.Configs.RequirementConfig { Item = "Feathers", Amount = 10 },
                    new Jotunn.Configs.RequirementConfig { Item = "FreezeGland", Amount = 5 },
                    new Jotunn.Configs.RequirementConfig { Item = "Obsidian", Amount = 5 }
                }
            };

            Sprite[] icons = Art.Icons(RingName);

            if (icons != null)
                config.Icons = icons;

            Jotunn.Entities.CustomItem custom = new Jotunn.Entities.CustomItem(RingName, look, config);

            if (custom.ItemPrefab != null)
            {
                /// <summary>
                /// The Ring's own look, taken from Hraevengr's assets.
                /// </summary>
                HraevengrPrize.Dress(custom.ItemPrefab, Hraevengr.Asset(RingAsset), RingAsset, 1f, false);

                /// <summary>
                /// One to a stack, light, and allowed through portals.
                /// </summary>
                ItemDrop drop = custom.ItemDrop;

                if (drop != null && drop.m_itemData?.m_shared is ItemDrop.ItemData.SharedData shared)
                {
                    shared.m_maxStackSize = 1;
                    shared.m_weight = 1f;
                    shared.m_teleportable = true;
                }
            }

            if (!Jotunn.Managers.ItemManager.Instance.AddItem(custom))
            {
                Plugin.Log.LogWarning(
                    "The Unpaid Ring could not be added to the game, so Hraevengr can only be raised from the console.");
                return;
            }

            _made = true;
            _recipe = custom.Recipe?.Recipe;
            ConfigSync.Changed += Apply;
            Jotunn.Managers.ItemManager.OnItemsRegistered += Apply;
            Apply();
            Plugin.Log.LogInfo(
                "The Unpaid Ring is ready, shaped on the game's " + look +
                ": forged from ten silver, two dragon tears, ten feathers, five freeze glands and five obsidian, then laid on the Cold High Seat, a broken high seat between two rows of hall posts in the mountains, to call Hraevengr the Hallsold back.");
        }

        internal static void Apply()
        {
            if (_recipe != null)
                _recipe.m_enabled = Hraevengr.On;
        }

        private static bool IsAltar(RuneStone stone) =>
            stone != null && stone.m_label == Altar;

        private static bool IsRing(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == RingName;

        private static ItemDrop.ItemData FindRing(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            List<ItemDrop.ItemData> items = inventory?.GetAllItems();

            if (items == null)
                return null;

            foreach (ItemDrop.ItemData item in items)
                if (IsRing(item))
                    return item;

            return null;
        }

        internal static bool Offer(Player player, RuneStone stone, ItemDrop.ItemData item)
        {
            if (player == null || !IsAltar(stone))
                return false;

            /// <summary>
            /// An item handed over must be the Ring; with none, the Ring is
            /// looked for in the inventory.
            /// </summary>
            ItemDrop.ItemData ring = item != null ? (IsRing(item) ? item : null) : FindRing(player);

            if (ring == null)
                return false;

            if (!Hraevengr.On && item == null)
                return false;

            if (Hraevengr.On && !BossTales.Fallen("defeated_dragon"))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("hraevengr_altar_unfallen"));
                return true;
            }

            if (!Hraevengr.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("hraevengr_altar_off"));
                Plugin.Log.LogInfo(
                    "Hraevengr: an Unpaid Ring was laid on the Cold High Seat but the Hraevengr boss setting reads off here" +
                    (ConfigSync.RemoteSession ? ", which in multiplayer is the server's cysara.cfg" : "") + ", so it was kept.");
                return true;
            }

            /// <summary>
            /// The summon is asked for where the seat stands: the stone's
            /// parent, if it has one.
            /// </summary>
            Vector3 at = stone.transform.parent != null ? stone.transform.parent.position : stone.transform.position;

            if (Hraevengr.Standing(at, BusyReach) != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("hraevengr_altar_busy"));
                return true;
            }

            if (Time.time < _nextAsk)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("hraevengr_altar_wait"));
                return true;
            }

            Inventory inventory = player.GetInventory();

            if (inventory == null || !inventory.RemoveOneItem(ring))
                return true;

            _nextAsk = Time.time + AskEvery;

            /// <summary>
            /// The seat's point goes to the server; a host raises him at once.
            /// </summary>
            ZPackage package = new ZPackage();
            package.Write(at);

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                package.SetPos(0);
                OnSummon(ZNet.GetUID(), package);
            }
            else
            {
                ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;

                if (peer == null || ZRoutedRpc.instance == null)
                {
                    /// <summary>
                    /// No server to ask: the Ring goes back into the inventory.
                    /// </summary>
                    inventory.AddItem(ring.m_dropPrefab, 1);
                    player.Message(MessageHud.MessageType.Center, Loc.T("hraevengr_altar_noserver"));
                    return true;
                }

                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, SummonRpc, package);
            }

            player.Message(MessageHud.MessageType.Center, Loc.T("hraevengr_altar_taken"));
            Plugin.Log.LogInfo(
                "Hraevengr: an Unpaid Ring was taken at the Cold High Seat and Hraevengr is asked for at " + at.ToString("F0") + ".");
            return true;
        }

        /// <summary>
        /// The Ring is dropped back at the seat, and the one who asked is told why.
        /// </summary>
        private static void Refuse(long sender, Vector3 point, string token, string why)
        {
            Plugin.Log.LogInfo(
                "Hraevengr: the Cold High Seat asked for him from " + sender +
                " but " + why + ", so nothing came and the Unpaid Ring is left on the seat.");

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(RingName) : null;

            if (prefab != null)
                Object.Instantiate(prefab, point + (Vector3.up * 1.5f), Quaternion.identity);

            if (ZRoutedRpc.instance != null && sender != 0L)
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ShowMessage",
                    new object[] { (int)MessageHud.MessageType.Center, Loc.Token(token) });
        }

        /// <summary>
        /// Eight points at the given distance round the seat, from a random
        /// start: the first whose ground is within three metres of the seat's
        /// height, else the one closest to it.
        /// </summary>
        private static Vector3 RiseSpot(Vector3 point, float away)
        {
            Vector3 best = point;
            float bestGap = float.MaxValue;
            const int Steps = 8;

            float start = Random.Range(0f, Mathf.PI * 2f);

            for (int i = 0; i < Steps; i++)
            {
                float angle = start + (i * Mathf.PI * 2f / Steps);
                Vector3 spot = point + (new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * away);
                float ground = ServerFar.Ground(spot);
                spot.y = ground;
                float gap = Mathf.Abs(ground - point.y);

                if (gap < bestGap)
                {
                    bestGap = gap;
                    best = spot;
                }

                /// <summary>
                /// Within three metres of the seat's own height is good enough.
                /// </summary>
                if (gap < 3f)
                    break;
            }

            return best;
        }

        /// <summary>
        /// On the server, with the point the seat sent: raise him there.
        /// </summary>
        internal static void OnSummon(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null)
                return;

            Vector3 at = package.ReadVector3();

            if (!Hraevengr.On)
            {
                Refuse(sender, at, "hraevengr_altar_off", "the Hraevengr boss setting is off on this server");
                return;
            }

            if (!BossProgress.On && !BossTales.Fallen("defeated_dragon"))
            {
                Refuse(sender, at, "hraevengr_altar_unfallen", "defeated_dragon is not set in this world");
                return;
            }

            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("MP_Hraevengr")
                : null;

            /// <summary>
            /// Without him in this world's prefab list there is nothing to
            /// raise; said out loud rather than refused in silence.
            /// </summary>
            if (prefab == null)
            {
                Refuse(sender, at, "hraevengr_altar_off",
                    "he is not in this world's prefab list, and the log from startup says why");
                return;
            }

            /// <summary>
            /// Already standing near the seat, loaded here or known to the
            /// server further off (see <see cref="HraevengrAltar.BusyReach"/>).
            /// </summary>
            if (Hraevengr.Standing(at, BusyReach) != null ||
                ServerFar.Standing("MP_Hraevengr", at, BusyReach))
            {
                Refuse(sender, at, "hraevengr_altar_busy", "he is already standing within " +
                    Mathf.RoundToInt(BusyReach) + " m of it");
                return;
            }

            float gap = Hraevengr.ArriveFrom;
            Vector3 place = gap > 0.5f ? RiseSpot(at, gap) : at;

            /// <summary>
            /// Facing the seat when he comes from a distance; otherwise a
            /// random turn.
            /// </summary>
            Quaternion turn = gap > 0.5f
                ? Quaternion.LookRotation(GravejarlAltar.Flat(at - place))
                : Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

            /// <summary>
            /// Raised through BossOrigin.
            /// </summary>
            GameObject him = BossOrigin.Raise(prefab, place, turn);
            HraevengrPowers.Say(1, place, 0f);

            BossTales.Tell("hraevengr_rise");

            /// <summary>
            /// Walked in towards the seat when he came from a distance (see
            /// GravejarlAltar.Walk).
            /// </summary>
            if (him != null && gap > 0.5f)
                GravejarlAltar.Walk(him, at, "Hraevengr");

            Plugin.Log.LogInfo("Hraevengr comes down " + Mathf.RoundToInt(gap) +
                " m from the Cold High Seat at " + place.ToString("F0") +
                (him != null ? (gap > 0.5f ? " and walks in." : ".") : ", but the game would not make him."));
        }

        internal static string HoverLine(RuneStone stone)
        {
            if (!Hraevengr.On || !IsAltar(stone))
                return "";

            return BossTales.Fallen("defeated_dragon")
                ? Loc.T("hraevengr_altar_hover")
                : Loc.T("hraevengr_altar_unfallen_hover");
        }

        /// <summary>
        /// What the Ring may be shaped on, the first the game has.
        /// </summary>
        private static readonly string[] RingBases = new[] { "SilverNecklace", "Silver", "Feathers" };
    }
}
