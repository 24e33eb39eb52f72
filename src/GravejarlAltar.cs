using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The player's way to summon the Gravejarl: an Oathring forged at a forge from a
    /// draugr elite trophy, iron, a chain, withered bones and bone fragments, and laid
    /// on the Oath Stone. The recipe is only open while the Gravejarl boss setting is on.
    /// </summary>
    internal static class GravejarlAltar
    {
        /// <summary>
        /// The key that says Bonemass has fallen in this world.
        /// </summary>
        private const string Unlock = "defeated_bonemass";

        internal const string RingName = "MP_Oathring";
        internal const string SummonRpc = "CysaRa_GravejarlSummon";

        /// <summary>
        /// The game's own item the Oathring is cloned from.
        /// </summary>
        private const string RingBase = "SilverNecklace";

        /// <summary>
        /// The label of the stone he is called from.
        /// </summary>
        private const string Altar = "MP_Altar_Gravejarl";

        /// <summary>
        /// The game's own spawn effect, shown where he rises.
        /// </summary>
        private const string Rising = "vfx_spawn";

        private const float AskEvery = 10f;

        private static Recipe _recipe;
        private static bool _made;
        private static float _nextAsk;

        /// <summary>
        /// BaseAI.SetPatrolPoint, looked up once, to send an arriving boss to the altar.
        /// </summary>
        private static Action<BaseAI, Vector3> _sendTo;

        private static bool _lookedForSendTo;

        internal static void Register()
        {
            if (_made)
            {
                return;
            }

            if (PrefabManager.Instance.GetPrefab(RingBase) == null)
            {
                Plugin.Log.LogWarning("The game has no SilverNecklace to shape an Oathring from, so the Gravejarl can only be called from the console.");
                return;
            }

            CustomItem ring = new CustomItem(RingName, RingBase, new ItemConfig
            {
                Name = Loc.Token("gravejarl_ring_name"),
                Description = Loc.Token("gravejarl_ring_desc"),
                CraftingStation = "forge",
                MinStationLevel = 2,
                Amount = 1,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "TrophyDraugrElite", Amount = 1 },
                    new RequirementConfig { Item = "Iron", Amount = 10 },
                    new RequirementConfig { Item = "Chain", Amount = 1 },
                    new RequirementConfig { Item = "WitheredBone", Amount = 10 },
                    new RequirementConfig { Item = "BoneFragments", Amount = 40 },
                },
            });

            if (!ItemManager.Instance.AddItem(ring))
            {
                Plugin.Log.LogWarning("The Oathring could not be added to the game, so the Gravejarl can only be called from the console.");
                return;
            }

            _made = true;
            _recipe = ring.Recipe?.Recipe;

            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();

            Plugin.Log.LogInfo("The Oathring is ready: forged at a level two forge from a draugr elite trophy, ten iron, a chain, ten withered bones and forty bone fragments, then laid on the Oath Stone, sunk in the swamp, to call the Gravejarl up.");
        }

        /// <summary>
        /// Opens the recipe while the Gravejarl boss setting is on and closes it otherwise.
        /// </summary>
        internal static void Apply()
        {
            if (_recipe != null)
            {
                _recipe.m_enabled = Gravejarl.On;
            }
        }

        private static bool IsAltar(RuneStone stone)
        {
            return stone != null && stone.m_label == Altar;
        }

        private static bool IsRing(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == RingName;
        }

        /// <summary>
        /// The Oathring a player is carrying, if any.
        /// </summary>
        private static ItemDrop.ItemData FindRing(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            List<ItemDrop.ItemData> all = inventory != null ? inventory.GetAllItems() : null;
            if (all == null)
            {
                return null;
            }

            foreach (ItemDrop.ItemData item in all)
            {
                if (IsRing(item))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// The rite itself: an Oathring offered at the Oath Stone, either the item used on
        /// it or, when none is given, one found in the player's inventory. Takes the ring
        /// and asks the server to raise the Gravejarl. Returns whether the stone handled it.
        /// </summary>
        internal static bool Offer(Player player, RuneStone stone, ItemDrop.ItemData item)
        {
            if (player == null || !IsAltar(stone))
            {
                return false;
            }

            ItemDrop.ItemData held = item != null ? (IsRing(item) ? item : null) : FindRing(player);
            if (held == null)
            {
                return false;
            }

            if (!Gravejarl.On && item == null)
            {
                return false;
            }

            if (Gravejarl.On && !BossTales.Fallen(Unlock))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("gravejarl_altar_unfallen"));
                return true;
            }

            if (!Gravejarl.On)
            {
                // The ring is kept when the boss setting is off.
                player.Message(MessageHud.MessageType.Center, Loc.T("gravejarl_altar_off"));
                Plugin.Log.LogInfo("Gravejarl: an Oathring was laid on the Oath Stone but the Gravejarl boss setting reads off here" +
                                   (ConfigSync.RemoteSession ? ", which in multiplayer is the server's cysara.cfg" : "") +
                                   ", so it was kept.");
                return true;
            }

            if (Time.time < _nextAsk)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("gravejarl_altar_wait"));
                return true;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null || !inventory.RemoveOneItem(held))
            {
                return true;
            }

            _nextAsk = Time.time + AskEvery;

            // The stone's parent position when it has one, else the stone's own.
            Vector3 where = (stone.transform.parent != null ? stone.transform.parent.position : stone.transform.position);

            ZPackage package = new ZPackage();
            package.Write(where);
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                package.SetPos(0);
                OnSummon(ZNet.GetUID(), package);
            }
            else
            {
                ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (server == null || ZRoutedRpc.instance == null)
                {
                    inventory.AddItem(held.m_dropPrefab, 1);
                    player.Message(MessageHud.MessageType.Center, Loc.T("gravejarl_altar_noserver"));
                    return true;
                }

                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SummonRpc, package);
            }

            player.Message(MessageHud.MessageType.Center, Loc.T("gravejarl_altar_taken"));
            Plugin.Log.LogInfo("Gravejarl: an Oathring was taken at the Oath Stone and the Gravejarl is asked for at " + where.ToString("F0") + ".");
            return true;
        }

        /// <summary>
        /// Server only: raises the Gravejarl near the altar position in the package and,
        /// when he rises at a distance, sends him walking in to it.
        /// </summary>
        internal static void OnSummon(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null)
            {
                return;
            }

            Vector3 where = package.ReadVector3();

            if (!Gravejarl.On)
            {
                Plugin.Log.LogInfo("Gravejarl: an altar asked for him but the Gravejarl boss setting is off on this server, so nothing rose.");
                return;
            }

            if (!BossProgress.On && !BossTales.Fallen(Unlock))
            {
                Plugin.Log.LogWarning("Gravejarl: the Oath Stone asked for him from " + sender +
                                      " but defeated_bonemass is not set in this world, so nothing rose.");
                return;
            }

            GameObject made = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Gravejarl.PrefabName) : null;
            if (made == null)
            {
                Plugin.Log.LogWarning("Gravejarl: an altar asked for him but he is not in this world's prefab list, so nothing rose. The log from startup says why.");
                return;
            }

            // Close by at a random spot, or at the arrival distance in a random direction.
            float away = Gravejarl.ArriveFrom;
            Vector3 at;
            Quaternion facing;
            if (away <= 0.5f)
            {
                at = where + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, UnityEngine.Random.Range(-4f, 4f));
            }
            else
            {
                float compass = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                Vector3 direction = new Vector3(Mathf.Cos(compass), 0f, Mathf.Sin(compass));

                at = where + direction * away;
            }

            at.y = Mathf.Max(at.y, ServerFar.Ground(at));
            if (away <= 0.5f)
            {
                facing = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            }
            else
            {
                facing = Quaternion.LookRotation(Flat(where - at));
            }

            BossFx.Everyone(Rising, at);
            GameObject made2 = BossOrigin.Raise(made, at, facing);
            BossTales.Tell("gravejarl_rise");
            if (made2 != null && away > 0.5f)
            {
                Walk(made2, where, "The Gravejarl");
            }

            Plugin.Log.LogInfo("The Gravejarl rises " + Mathf.RoundToInt(away) + " m from the Oath Stone at " + at.ToString("F0") + (made2 != null ? (away > 0.5f ? " and walks in." : ".") : ", but the game would not make him."));
        }

        /// <summary>
        /// The horizontal part of a vector, normalised, with forward returned for a vector
        /// with no horizontal length to speak of.
        /// </summary>
        internal static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
        }

        /// <summary>
        /// Sets an arriving boss hunting and, where this build of the game allows it,
        /// sends him to a point rather than leaving him standing where he landed.
        /// </summary>
        internal static void Walk(GameObject born, Vector3 to, string who)
        {
            MonsterAI ai = born.GetComponent<MonsterAI>();
            if (ai == null)
            {
                return;
            }

            ai.SetHuntPlayer(true);

            if (!_lookedForSendTo)
            {
                _lookedForSendTo = true;
                _sendTo = SafeAccess.Call<Action<BaseAI, Vector3>>(
                    typeof(BaseAI), "SetPatrolPoint", new Type[] { typeof(Vector3) });
                if (_sendTo == null)
                {
                    Plugin.Log.LogInfo(who + " rises away from the altar, but this build of Valheim has no way to send him to a point, so he waits where he lands until somebody comes near.");
                }
            }

            if (_sendTo == null)
            {
                return;
            }

            try
            {
                _sendTo.Invoke(ai, to);
            }
            catch (Exception e)
            {
                Plugin.Detail(who + " was raised away from the altar but could not be pointed at it: " + e.Message);
            }
        }

        /// <summary>
        /// The Oath Stone's extra hover line while the boss is on: whether Bonemass must
        /// still fall, or that an Oathring calls the Gravejarl.
        /// </summary>
        internal static string HoverLine(RuneStone stone)
        {
            if (!Gravejarl.On || !IsAltar(stone))
            {
                return "";
            }

            return Loc.T(!BossTales.Fallen(Unlock) ? "gravejarl_altar_unfallen_hover" : "gravejarl_altar_hover");
        }
    }
}
