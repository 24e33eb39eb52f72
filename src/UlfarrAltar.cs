/*
 * Makes the Unfed Portion item and turns laying it on the Feeding Stone rune stone into a boss
 * summon. Register clones an existing game item as the portion and adds it with a cauldron recipe,
 * and Apply keeps that recipe enabled in step with Ulfarr.On. Offer runs on the player's machine.
 * It checks the stone, the portion, progress, a nearby Ulfarr and a shared ten-second cooldown,
 * then takes one portion. On a server it calls OnSummon directly; on a client it sends the stone's
 * position over the SummonRpc routed call. OnSummon re-checks everything on the server and either
 * raises Ulfarr near the stone or hands over to Refuse, which drops a portion back at the stone
 * and messages the asker.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Ulfarr the Unfed, and the only way to meet him on purpose: an Unfed Portion laid on
    // the Feeding Stone.
    internal static class UlfarrAltar
    {
        internal const string PortionName = "MP_UnfedPortion";

        internal const string SummonRpc = "CysaRa_UlfarrSummon";

        /// <summary>
        /// Tried in order, and the first one the prefab manager knows becomes the body the portion
        /// is cloned from, so WolfMeat wins whenever both exist.
        /// </summary>
        private static readonly string[] PortionBases = { "WolfMeat", "FreezeGland" };

        private const string PortionAsset = "MP_UnfedPortion";

        private const string Altar = "MP_Altar_Ulfarr";

        /// <summary>
        /// The portion's recipe, kept so Apply can switch it on and off after registration; it is
        /// null if the added item came without one.
        /// </summary>
        private static Recipe _recipe;
        /// <summary>
        /// Set only after the item is added, so a Register that fails leaves it false and a later
        /// call starts over from the top.
        /// </summary>
        private static bool _made;
        /// <summary>
        /// Time.time before which no new ask is accepted. It is static, so one cooldown covers
        /// every player and every stone on this machine.
        /// </summary>
        private static float _nextAsk;

        internal static void Register()
        {
            if (_made) return;

            string shape = null;
            foreach (string candidate in PortionBases)
                if (PrefabManager.Instance.GetPrefab(candidate) != null) { shape = candidate; break; }
            // With no base prefab there is nothing to clone, so no item, recipe or event hook is
            // made.
            if (shape == null)
            {
                Plugin.Log.LogWarning("The game has nothing to shape an Unfed Portion from, so Ulfarr can only be raised from the console.");
                return;
            }

            var item = new ItemConfig
            {
                Name = Loc.Token("ulfarr_portion_name"),
                Description = Loc.Token("ulfarr_portion_desc"),
                CraftingStation = "piece_cauldron",
                MinStationLevel = 1,
                Amount = 1,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "TrophyFenring", Amount = 1 },
                    new RequirementConfig { Item = "WolfMeat",      Amount = 10 },
                    new RequirementConfig { Item = "FreezeGland",   Amount = 10 },
                    new RequirementConfig { Item = "Silver",        Amount = 10 },
                    new RequirementConfig { Item = "WolfFang",      Amount = 5 },
                }
            };
            // Icons are assigned only when the art lookup returns some; otherwise item.Icons is
            // left unset.
            Sprite[] icons = Art.Icons(PortionAsset);
            if (icons != null) item.Icons = icons;

            var carrier = new CustomItem(PortionAsset, shape, item);
            if (carrier.ItemPrefab != null)
            {
                UlfarrPrize.Dress(carrier.ItemPrefab, Ulfarr.Asset(PortionAsset), PortionAsset, 1f, false);
                var drop = carrier.ItemDrop;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                {
                    // A ration, not a sack of meat. And it must be able to travel, so it can
                    // reach the stone.
                    drop.m_itemData.m_shared.m_maxStackSize = 1;
                    drop.m_itemData.m_shared.m_weight = 4f;
                    drop.m_itemData.m_shared.m_teleportable = true;
                }
            }

            // On failure Register returns before _made, _recipe and the event hooks are set.
            if (!ItemManager.Instance.AddItem(carrier))
            {
                Plugin.Log.LogWarning("The Unfed Portion could not be added to the game, so Ulfarr can only be raised from the console.");
                return;
            }

            _made = true;
            _recipe = carrier.Recipe != null ? carrier.Recipe.Recipe : null;
            // Both hooks re-apply the switch, one when synced config changes and one when items
            // are registered, and the direct Apply call covers the state right now.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();
            Plugin.Log.LogInfo("The Unfed Portion is ready, shaped on the game's " + shape +
                ": cooked at a cauldron from a Fenring trophy, ten wolf meat, ten freeze glands, ten silver and five wolf fangs, " +
                "then laid on the Feeding Stone, a flat stone between two fires inside a ring of " +
                "standing stones in the mountains, to call Ulfarr the Unfed down.");
        }

        internal static void Apply()
        {
            // With no recipe this does nothing; otherwise the recipe is enabled exactly while
            // Ulfarr.On reads true.
            if (_recipe != null) _recipe.m_enabled = Ulfarr.On;
        }

        private static bool IsAltar(RuneStone stone)
        {
            // The stone is recognised by its m_label text, not by its prefab.
            return stone != null && stone.m_label == Altar;
        }

        private static bool IsPortion(ItemDrop.ItemData item)
        {
            // Matches on the drop prefab's name, so any item whose prefab is named MP_UnfedPortion
            // counts.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == PortionAsset;
        }

        private static ItemDrop.ItemData FindPortion(Player player)
        {
            // A null player or a null inventory gives null, and otherwise the first portion in
            // inventory order is returned.
            var items = player != null ? player.GetInventory()?.GetAllItems() : null;
            if (items == null) return null;
            foreach (var item in items)
                if (IsPortion(item)) return item;
            return null;
        }

        // What blocks an ask. Refusing here leaves the portion in the player's hand,
        // and says why, so nothing is ever taken for a silence.
        internal static bool Offer(Player player, RuneStone stone, ItemDrop.ItemData item)
        {
            // Returns false to leave the interaction alone, and true whenever it has answered,
            // either by refusing with a message or by taking the portion.
            if (player == null || !IsAltar(stone)) return false;

            // A given item counts only if it is a portion. With no item the inventory is searched,
            // so using the stone empty-handed still finds a carried portion.
            var held = item != null ? (IsPortion(item) ? item : null) : FindPortion(player);
            if (held == null) return false;
            // With the boss off, only an explicit use of a portion reaches the off message below;
            // a plain interaction is left alone.
            if (!Ulfarr.On && item == null) return false;
            if (Ulfarr.On && !BossTales.Fallen("defeated_dragon"))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("ulfarr_altar_unfallen"));
                return true;
            }
            if (!Ulfarr.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("ulfarr_altar_off"));
                Plugin.Log.LogInfo("Ulfarr: an Unfed Portion was laid on the Feeding Stone but the Ulfarr boss setting reads off here" +
                    (ConfigSync.RemoteSession ? ", which in multiplayer is the server's cysara.cfg" : "") +
                    ", so it was kept.");
                return true;
            }

            // The parent's position is used when the stone has one, and this point is what the
            // server later checks around and spawns near.
            var point = stone.transform.parent != null ? stone.transform.parent.position : stone.transform.position;

            // Only one Ulfarr at a time, whichever raised him. The portion stays in the
            // player's hand.
            if (Ulfarr.Standing(point, BusyReach) != null)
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
            // If the removal fails nothing is sent, but the interaction still counts as answered.
            if (inventory == null || !inventory.RemoveOneItem(held)) return true;
            // The cooldown starts only once a portion is actually taken, and it stays in force
            // even if the portion is handed back below.
            _nextAsk = Time.time + AskEvery;

            var package = new ZPackage();
            package.Write(point);

            var server = ZNet.instance;
            if (server != null && server.IsServer())
            {
                package.SetPos(0);
                // The package has just been written, so its read position is rewound first. The
                // host then runs OnSummon with its own uid as sender, the same path a remote ask
                // takes.
                OnSummon(ZNet.GetUID(), package);
            }
            else
            {
                // A client's ask goes to the server, which owns the prefab list and the day.
                var host = server != null ? server.GetServerPeer() : null;
                if (host == null || ZRoutedRpc.instance == null)
                {
                    // No server to ask, so the portion comes back.
                    inventory.AddItem(held.m_dropPrefab, 1);
                    player.Message(MessageHud.MessageType.Center, Loc.T("ulfarr_altar_noserver"));
                    return true;
                }
                // The package carries only the stone point, and the server decides everything else
                // from that.
                ZRoutedRpc.instance.InvokeRoutedRPC(host.m_uid, SummonRpc, package);
            }

            player.Message(MessageHud.MessageType.Center, Loc.T("ulfarr_altar_taken"));
            Plugin.Log.LogInfo("Ulfarr: an Unfed Portion was taken at the Feeding Stone and Ulfarr is asked for at " +
                point.ToString("F0") + ".");
            return true;
        }

        // A summon that is refused gets the portion back: the ask has already been taken out
        // of the player's hand by the time anything can be refused, and "taken, and nothing
        // came" is the one answer the altar must never give. Every refusal leaves a log line
        // saying why.
        private static void Refuse(long sender, Vector3 point, string token, string why)
        {
            Plugin.Log.LogInfo("Ulfarr: the Feeding Stone asked for him from " + sender +
                " but " + why + ", so nothing came and the Unfed Portion is left on the stone.");
            // The portion comes back as a world drop 1.5 m above the stone point rather than into
            // an inventory. Nothing is dropped if the prefab is not found.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PortionAsset) : null;
            if (prefab != null) UnityEngine.Object.Instantiate(prefab, point + Vector3.up * 1.5f, Quaternion.identity);
            // A sender of 0 gets no message. Any other sender gets a centre message through the
            // game's ShowMessage routed call, carrying the token rather than translated text.
            if (ZRoutedRpc.instance != null && sender != 0)
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ShowMessage", (int)MessageHud.MessageType.Center, Loc.Token(token));
        }

        /// <summary>
        /// Tries eight points on a ring of radius away around the stone, 45 degrees apart from a
        /// random start angle. Each point is set onto the ground height from ServerFar.Ground, and
        /// the one whose ground is closest in height to the stone is kept, stopping at the first
        /// within 3 m. For example, if the first point lies 6 m above the stone and the second 2 m
        /// below it, the second is returned after two tries. Some point is always returned, because
        /// the first try beats float.MaxValue.
        /// </summary>
        private static Vector3 RiseSpot(Vector3 point, float away)
        {
            Vector3 found = point;
            float bestHeight = float.MaxValue;
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            for (int tries = 0; tries < 8; tries++)
            {
                float step = angle + tries * Mathf.PI * 0.25f;
                var sorted = point + new Vector3(Mathf.Cos(step), 0f, Mathf.Sin(step)) * away;
                float ground = ServerFar.Ground(sorted);
                sorted.y = ground;
                float rise = Mathf.Abs(ground - point.y);
                if (rise < bestHeight) { bestHeight = rise; found = sorted; }
                if (rise < 3f) break;
            }
            return found;
        }
        internal static void OnSummon(long sender, ZPackage package)
        {
            var server = ZNet.instance;
            // Ignored on anything but the server, or when no package arrived.
            if (server == null || !server.IsServer() || package == null) return;
            var point = package.ReadVector3();

            // Everything is re-read here on the server, because any peer who knows the
            // name can call this.
            if (!Ulfarr.On)
            {
                Refuse(sender, point, "ulfarr_altar_off", "the Ulfarr boss setting is off on this server");
                return;
            }
            // Accepted when BossProgress.On is true or defeated_dragon is recorded in this world.
            if (!BossProgress.On && !BossTales.Fallen("defeated_dragon"))
            {
                Refuse(sender, point, "ulfarr_altar_unfallen", "defeated_dragon is not set in this world");
                return;
            }
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MP_Ulfarr") : null;
            if (prefab == null)
            {
                Refuse(sender, point, "ulfarr_altar_off", "he is not in this world's prefab list, and the log from startup says why");
                return;
            }
            // A client's copy of the area is not enough, so the server names the blocker.
            if (Ulfarr.Standing(point, BusyReach) != null
                || ServerFar.Standing("MP_Ulfarr", point, BusyReach))
            {
                Refuse(sender, point, "ulfarr_altar_busy", "he is already standing within " + Mathf.RoundToInt(BusyReach) + " m of it");
                return;
            }

            // An ArriveFrom of 0.5 m or less raises him on the stone itself with a random facing.
            // Anything larger picks a ground spot that far out, turns him toward the stone and
            // sets him walking to it.
            float away = Ulfarr.ArriveFrom;
            var spot = away > 0.5f ? RiseSpot(point, away) : point;
            var angle = away > 0.5f ? Quaternion.LookRotation(GravejarlAltar.Flat(point - spot)) : Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            var creature = BossOrigin.Raise(prefab, spot, angle);
            UlfarrPowers.Say(1, spot, 0f);
            BossTales.Tell("ulfarr_rise");
            if (creature != null && away > 0.5f) GravejarlAltar.Walk(creature, point, "Ulfarr");
            Plugin.Log.LogInfo("Ulfarr comes down " + Mathf.RoundToInt(away) + " m from the Feeding Stone at " +
                spot.ToString("F0") + (creature != null ? (away > 0.5f ? " and stalks in." : ".") : ", but the game would not make him."));
        }

        internal static string HoverLine(RuneStone stone)
        {
            // Gives an empty string off the altar or with the boss off; otherwise the text depends
            // on whether defeated_dragon is recorded.
            if (!Ulfarr.On || !IsAltar(stone)) return "";
            return Loc.T(BossTales.Fallen("defeated_dragon") ? "ulfarr_altar_hover" : "ulfarr_altar_unfallen_hover");
        }

        /// <summary>
        /// Seconds between accepted asks on this machine.
        /// </summary>
        private const float AskEvery = 10f;
        /// <summary>
        /// Metres around the stone within which a standing Ulfarr blocks a new one; it is checked
        /// on the asking machine and again on the server.
        /// </summary>
        private const float BusyReach = 150f;
    }
}
