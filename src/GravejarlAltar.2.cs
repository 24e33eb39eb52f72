/*
 * Lets a player lay a crafted ring on one labelled rune stone to have the host raise the
 * Gravejarl. Register adds the ring item and keeps its recipe enabled only while the boss is on,
 * reapplying this on config sync and item registration. Offer runs where the player is. It checks
 * the stone, the ring, the unlock key, the setting and a cooldown, then takes one ring and sends
 * the stone's position to the host, or calls OnSummon directly when it is the host. OnSummon
 * checks again, picks a spawn point ArriveFrom metres away, raises him and uses Walk to point him
 * at the stone.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The rune stone labelled `MP_Altar_Gravejarl`: an Oathring laid on it
    // calls the Gravejarl up near it.
    internal static class GravejarlAltar
    {
        // The global key that must be set before the altar answers.
        const string Unlock = "defeated_bonemass";

        // The item the altar takes.
        internal const string RingName = "MP_Oathring";

        // The request goes to the host over ZRoutedRPC.
        internal const string SummonRpc = "CysaRa_GravejarlSummon";

        /// <summary>
        /// The ring is cloned from this item; without it Register gives up.
        /// </summary>
        const string RingBase = "SilverNecklace";
        const string Altar = "MP_Altar_Gravejarl";
        const string Rising = "vfx_spawn";
        /// <summary>
        /// Seconds between accepted offers. _nextAsk is static, so the wait covers every offer made
        /// in this game instance.
        /// </summary>
        const float AskEvery = 10f;

        static Recipe _recipe;
        static bool _made;
        /// <summary>
        /// A Time.time value; offers before it are refused.
        /// </summary>
        static float _nextAsk;
        static System.Action<BaseAI, Vector3> _sendTo;
        /// <summary>
        /// The lookup runs only once, and a null result is cached as well.
        /// </summary>
        static bool _lookedForSendTo;

        internal static void Register()
        {
            // Prevents the ring from being added twice.
            if (_made) return;
            if (PrefabManager.Instance.GetPrefab(RingBase) == null)
            {
                Plugin.Log.LogWarning("The game has no SilverNecklace to shape an Oathring from, so the Gravejarl can only be called from the console.");
                return;
            }

            CustomItem item = new CustomItem(RingName, RingBase, new Jotunn.Configs.ItemConfig
            {
                Name = Loc.Token("gravejarl_ring_name"),
                Description = Loc.Token("gravejarl_ring_desc"),
                CraftingStation = "forge",
                MinStationLevel = 2,
                Amount = 1,
                Requirements = new[]
                {
                    new Jotunn.Configs.RequirementConfig { Item = "TrophyDraugrElite", Amount = 1 },
                    new Jotunn.Configs.RequirementConfig { Item = "Iron", Amount = 10 },
                    new Jotunn.Configs.RequirementConfig { Item = "Chain", Amount = 1 },
                    new Jotunn.Configs.RequirementConfig { Item = "WitheredBone", Amount = 10 },
                    new Jotunn.Configs.RequirementConfig { Item = "BoneFragments", Amount = 40 }
                }
            });
            if (!ItemManager.Instance.AddItem(item))
            {
                Plugin.Log.LogWarning("The Oathring could not be added to the game, so the Gravejarl can only be called from the console.");
                return;
            }
            _made = true;
            // The recipe may be null, in which case Apply does nothing.
            _recipe = item.Recipe != null ? item.Recipe.Recipe : null;

            // Hooked to both events and also run once now, so the recipe follows the setting after
            // a sync and after items load.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();

            Plugin.Log.LogInfo("The Oathring is ready: forged at a level two forge from a draugr elite trophy, ten iron, a " +
                "chain, ten withered bones and forty bone fragments, then laid on the Oath Stone, sunk in the swamp, to " +
                "call the Gravejarl up.");
        }

        // The recipe is only enabled while the boss is on.
        internal static void Apply()
        {
            if (_recipe != null) _recipe.m_enabled = Gravejarl.On;
        }

        static bool IsAltar(RuneStone stone)
        {
            return stone != null && stone.m_label == Altar;
        }

        // Compared by name: a ring that was dropped and picked up again is a
        // new instance of the same prefab.
        static bool IsRing(ItemDrop.ItemData item)
        {
            // An item with no drop prefab is never taken for a ring.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == RingName;
        }

        static ItemDrop.ItemData FindRing(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            List<ItemDrop.ItemData> all = inventory != null ? inventory.GetAllItems() : null;
            if (all == null) return null;
            foreach (ItemDrop.ItemData item in all)
                if (IsRing(item)) return item;
            return null;
        }

        // With an item, only a ring is accepted; without one, the ring is
        // looked for in the player's inventory.
        internal static bool Offer(Player player, RuneStone stone, ItemDrop.ItemData item)
        {
            if (player == null || !IsAltar(stone)) return false;
            // A held item that is not a ring is refused, without falling back to the inventory.
            ItemDrop.ItemData ring = item != null ? (IsRing(item) ? item : null) : FindRing(player);
            if (ring == null) return false;

            // A plain interaction with the boss off is left to the game.
            if (!Gravejarl.On && item == null) return false;

            // Each message branch returns true, which marks the offer as handled even though
            // nothing was taken.
            if (Gravejarl.On && !BossTales.Fallen(Unlock))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("gravejarl_altar_unfallen"), 0, null, false);
                return true;
            }
            // The ring is kept when the boss is off.
            if (!Gravejarl.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("gravejarl_altar_off"), 0, null, false);
                Plugin.Log.LogInfo("Gravejarl: an Oathring was laid on the Oath Stone but the Gravejarl boss setting reads off here" +
                    (ConfigSync.RemoteSession ? ", which in multiplayer is the server's cysara.cfg" : "") + ", so it was kept.");
                return true;
            }
            if (Time.time < _nextAsk)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("gravejarl_altar_wait"), 0, null, false);
                return true;
            }

            Inventory inventory = player.GetInventory();
            // If the ring cannot be removed, the offer counts as handled, but nothing is sent and
            // the cooldown does not start.
            if (inventory == null || !inventory.RemoveOneItem(ring)) return true;
            // The cooldown starts only once the ring is gone. It keeps running if the ring is
            // given back below.
            _nextAsk = Time.time + AskEvery;

            // The stone's parent position if it has one, else its own.
            Vector3 where = stone.transform.parent != null ? stone.transform.parent.position : stone.transform.position;

            // The package carries only the stone's position.
            ZPackage package = new ZPackage();
            package.Write(where);
            // On the host the package is rewound, so OnSummon reads the vector from the start as
            // it would after an RPC.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                package.SetPos(0);
                OnSummon(ZNet.GetUID(), package);
            }
            else
            {
                ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                // The ring is given back by its prefab, as one fresh item.
                if (server == null || ZRoutedRpc.instance == null)
                {
                    // No server to ask, so the ring is given back.
                    inventory.AddItem(ring.m_dropPrefab, 1);
                    player.Message(MessageHud.MessageType.Center, Loc.T("gravejarl_altar_noserver"), 0, null, false);
                    return true;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SummonRpc, package);
            }

            player.Message(MessageHud.MessageType.Center, Loc.T("gravejarl_altar_taken"), 0, null, false);
            Plugin.Log.LogInfo("Gravejarl: an Oathring was taken at the Oath Stone and the Gravejarl is asked for at " + where.ToString("F0") + ".");
            return true;
        }

        // Only the host acts on a summon request.
        internal static void OnSummon(long sender, ZPackage package)
        {
            // Ignored on clients and for a null package.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null) return;
            Vector3 at = package.ReadVector3();

            // Re-checked on the host.
            if (!Gravejarl.On)
            {
                Plugin.Log.LogInfo("Gravejarl: an altar asked for him but the Gravejarl boss setting is off on this server, so nothing rose.");
                return;
            }
            // Refused only when BossProgress.On is false and the unlock key is not set.
            if (!BossProgress.On && !BossTales.Fallen(Unlock))
            {
                Plugin.Log.LogWarning("Gravejarl: the Oath Stone asked for him from " + sender + " but " + Unlock + " is not set in this world, so nothing rose.");
                return;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Gravejarl.PrefabName) : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Gravejarl: an altar asked for him but he is not in this world's prefab list, so nothing rose. The log from startup says why.");
                return;
            }

            // ArriveFrom lies between 0 and 90. A value of 0.5 or less means he rises at the stone
            // itself.
            float distance = Gravejarl.ArriveFrom;
            Vector3 point;
            if (distance <= 0.5f)
            {
                // A random spot within a square eight metres across, centred on the stone.
                point = at + new Vector3(Random.Range(-4f, 4f), 0f, Random.Range(-4f, 4f));
            }
            else
            {
                // A random bearing every time.
                float bearing = Random.Range(0f, Mathf.PI * 2f);
                // For example, bearing 0 gives (1, 0, 0), so with distance 18 he rises 18 m along
                // +x from the stone.
                Vector3 from = new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing));
                point = at + from * distance;
            }
            // The point is lifted to the ground height there if it lies below it.
            point.y = Mathf.Max(point.y, ServerFar.Ground(point));
            // Near the stone he faces a random way; otherwise he faces the stone along the
            // horizontal.
            Quaternion facing = distance <= 0.5f
                ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)
                : Quaternion.LookRotation(Flat(at - point));

            BossFx.Everyone(Rising, point);
            GameObject born = BossOrigin.Raise(prefab, point, facing);
            BossTales.Tell("gravejarl_rise");

            // Risen away from the stone, he is sent towards it.
            if (born != null && distance > 0.5f) Walk(born, at, "The Gravejarl");

            Plugin.Log.LogInfo("The Gravejarl rises " + Mathf.RoundToInt(distance) + " m from the Oath Stone at " +
                point.ToString("F0") + (born != null ? (distance > 0.5f ? " and walks in." : ".") : ", but the game would not make him."));
        }

        // Horizontal, so a stone above or below him does not change which
        // way he faces.
        internal static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A near-zero vector, such as a stone directly above him, gives forward, so
            // LookRotation is never handed zero.
            return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
        }

        // Sets him hunting and points him at the given place; if this build
        // of the game offers no way to, he stays where he landed.
        internal static void Walk(GameObject born, Vector3 to, string who)
        {
            MonsterAI m = born.GetComponent<MonsterAI>();
            if (m == null) return;
            // Hunting is set even when he cannot be sent anywhere.
            m.SetHuntPlayer(true);
            if (!_lookedForSendTo)
            {
                _lookedForSendTo = true;
                // Resolved once through SafeAccess.Call and cached for every later rise.
                _sendTo = SafeAccess.Call<System.Action<BaseAI, Vector3>>(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) });
                if (_sendTo == null)
                    Plugin.Log.LogInfo(who + " rises away from the altar, but this build of Valheim has no way to send him to a point, so he waits where he lands until somebody comes near.");
            }
            if (_sendTo == null) return;
            // An error while sending him is logged as detail, and he stays where he landed.
            try { _sendTo(m, to); }
            catch (System.Exception e)
            {
                Plugin.Detail(who + " was raised away from the altar but could not be pointed at it: " + e.Message);
            }
        }

        internal static string HoverLine(RuneStone stone)
        {
            // Returns an empty string when the boss is off or the stone is not the altar.
            if (!Gravejarl.On || !IsAltar(stone)) return "";
            return BossTales.Fallen(Unlock)
                ? Loc.T("gravejarl_altar_hover")
                : Loc.T("gravejarl_altar_unfallen_hover");
        }
    }
}
