/*
 * Adds the Wanderer's Eye, a crafted item cloned from SurtlingCore, and the saga-stone shrine that
 * spends it to summon the Red One. Register builds the item and its recipe. It hooks Apply to
 * config changes and item registration, so the recipe follows RedOne.On. Offer takes an eye laid
 * on the stone. It checks the setting, the defeated_fader global key and a local cooldown, removes
 * one eye, and sends the stone's position to the server over SummonRpc. A host hands the package
 * straight to OnSummon instead. OnSummon checks again on the server, picks a spawn point around
 * the stone, plays effects and raises the boss.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using CysaRa;

namespace CysaRa.Content {
    internal static class RedOneShrine {
        internal const string EyeName = "MP_WanderersEye";
        internal const string SummonRpc = "CysaRa_RedOneSummon";

        // The shrine is the rune stone bearing this label.
        internal const string ShrineLabel = "MP_Saga_Shrine";

        private const string EyeBase = "SurtlingCore";
        private const string Gate = "defeated_fader";
        private const string Rising = "vfx_spawn";
        private const string Bolt = "fx_JotunWitch_LightningBolt_Explosion";

        /// <summary>
        /// Seconds between accepted offers. _nextAsk is a static in this process, so the wait
        /// applies per game instance, not per world.
        /// </summary>
        private const float AskEvery = 10f;

        /// <summary>
        /// Kept so Apply can toggle it; it stays null if the custom item carried no recipe.
        /// </summary>
        private static Recipe _recipe;
        private static bool _made;
        private static float _nextAsk;

        internal static void Register() {
            if (_made) {
                return;
            }
            if (PrefabManager.Instance.GetPrefab(EyeBase) == null) {
                Plugin.Log.LogWarning("The game has no SurtlingCore to shape a Wanderer's Eye from, so the Red One can only be called from the console.");
                return;
            }

            CustomItem eye = new CustomItem(EyeName, EyeBase, new ItemConfig {
                Name = Loc.Token("redone_eye_name"),
                Description = Loc.Token("redone_eye_desc"),
                CraftingStation = "blackforge",
                MinStationLevel = 2,
                Amount = 1,
                Requirements = new[] {
                    new RequirementConfig { Item = "TrophyFader", Amount = 1 },
                    new RequirementConfig { Item = "TrophySeekerQueen", Amount = 1 },
                    new RequirementConfig { Item = "MP_CapeRed", Amount = 1 },
                    new RequirementConfig { Item = "FlametalNew", Amount = 10 }
                }
            });
            if (!ItemManager.Instance.AddItem(eye)) {
                Plugin.Log.LogWarning("The Wanderer's Eye could not be added to the game, so the Red One can only be called from the console.");
                return;
            }
            _made = true;
            _recipe = eye.Recipe?.Recipe;
            // Apply runs again when synced config changes and after items are registered, then
            // once now, so the recipe's enabled flag always matches the current setting.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();
            Plugin.Log.LogInfo("The Wanderer's Eye is ready: worked at a level two black forge from Fader's trophy, the Queen's trophy, the Red Cloak and ten flametal, then laid on the saga stone at the Red One's Rest to call him up. The stone only takes it once Fader is down.");
        }

        internal static void Apply() {
            if (_recipe != null) {
                _recipe.m_enabled = RedOne.On;
            }
        }

        /// <summary>
        /// The shrine is recognised only by its label text, so any rune stone given that label
        /// works as one.
        /// </summary>
        private static bool IsShrine(RuneStone stone) {
            return stone != null && stone.m_label == ShrineLabel;
        }

        private static bool IsEye(ItemDrop.ItemData item) {
            // Eyes are matched by drop prefab name, so any stack spawned from that prefab counts.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == EyeName;
        }

        private static ItemDrop.ItemData FindEye(Player player) {
            Inventory inventory = player == null ? null : player.GetInventory();
            System.Collections.Generic.List<ItemDrop.ItemData> items = inventory == null ? null : inventory.GetAllItems();
            if (items == null) {
                return null;
            }
            foreach (ItemDrop.ItemData item in items) {
                if (IsEye(item)) {
                    return item;
                }
            }
            return null;
        }

        private static bool FaderIsDown() {
            // Reads false when there is no ZoneSystem yet.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Gate);
        }

        internal static bool Offer(Player player, RuneStone stone, ItemDrop.ItemData item) {
            if (player == null || !IsShrine(stone)) {
                return false;
            }
            // If an item was handed over, only that item counts, and it must be an eye. With no
            // item, the inventory is searched for the first eye.
            ItemDrop.ItemData eye = item != null ? (IsEye(item) ? item : null) : FindEye(player);
            if (eye == null) {
                return false;
            }
            // When the inventory was searched and the boss is off, false is returned with no
            // message. An eye actually held out instead gets the message below, and true is
            // returned with the eye kept.
            if (!RedOne.On && item == null) {
                return false;
            }
            if (!RedOne.On) {
                player.Message(MessageHud.MessageType.Center, Loc.T("redone_shrine_off"));
                Plugin.Log.LogInfo("Red One: a Wanderer's Eye was laid on the saga stone but the Red One boss setting reads off here" + (ConfigSync.RemoteSession ? ", which in multiplayer is the server's cysara.cfg" : "") + ", so it was kept.");
                return true;
            }
            if (!FaderIsDown()) {
                player.Message(MessageHud.MessageType.Center, Loc.T("redone_shrine_early"));
                Plugin.Log.LogInfo("Red One: a Wanderer's Eye was laid on the saga stone but defeated_fader is not set in this world, so the stone would not take it.");
                return true;
            }
            // The cooldown is checked before removal, so a refused offer costs no eye.
            if (Time.time < _nextAsk) {
                player.Message(MessageHud.MessageType.Center, Loc.T("redone_shrine_wait"));
                return true;
            }
            Inventory inventory = player.GetInventory();
            // If the eye cannot be removed, true is still returned but nothing is sent.
            if (inventory == null || !inventory.RemoveOneItem(eye)) {
                return true;
            }
            // The cooldown starts only once an eye has been taken.
            _nextAsk = Time.time + AskEvery;

            Vector3 spot = stone.transform.position;
            // The package holds just the stone's position. A host rewinds it to position 0 so
            // OnSummon reads from the start.
            ZPackage package = new ZPackage();
            package.Write(spot);
            // A single-player host is the server, so the host delivers itself the same packet it would have sent.
            if (ZNet.instance != null && ZNet.instance.IsServer()) {
                package.SetPos(0);
                OnSummon(ZNet.GetUID(), package);
            } else {
                ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (server == null || ZRoutedRpc.instance == null) {
                    // With no server to ask, a fresh eye from the same drop prefab goes back into
                    // the inventory.
                    inventory.AddItem(eye.m_dropPrefab, 1);
                    player.Message(MessageHud.MessageType.Center, Loc.T("redone_shrine_noserver"));
                    return true;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SummonRpc, new object[] { package });
            }
            player.Message(MessageHud.MessageType.Center, Loc.T("redone_shrine_taken"));
            Plugin.Log.LogInfo("Red One: a Wanderer's Eye was taken on the saga stone and the Red One is asked for at " + spot.ToString("F0") + ".");
            return true;
        }

        // The server's half, and also the single-player host's, which delivers itself the same packet rather than
        // addressing itself. A peer that merely asked gets nothing made.
        internal static void OnSummon(long sender, ZPackage package) {
            // Only the server acts; a client that receives the call does nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null) {
                return;
            }
            Vector3 spot = package.ReadVector3();
            if (!RedOne.On) {
                Plugin.Log.LogInfo("Red One: a saga stone asked for him but the Red One boss setting is off on this server, so nothing rose.");
                return;
            }
            // When BossProgress.On is true, the server skips its own defeated_fader check and
            // relies on Offer's.
            if (!BossProgress.On && !FaderIsDown()) {
                Plugin.Log.LogWarning("Red One: a saga stone asked for him from " + sender + " but defeated_fader is not set in this world, so nothing rose.");
                return;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MP_RedOne") : null;
            if (prefab == null) {
                Plugin.Log.LogWarning("Red One: a saga stone asked for him but he is not in this world's prefab list, so nothing rose. The log from startup says why.");
                return;
            }
            float range = RedOne.ArriveFrom;
            Vector3 at;
            Quaternion face;
            // A range of 0.5 m or less spawns him within a 4 m square of the stone, facing a
            // random way. Otherwise he stands on a circle of that radius at a random bearing,
            // facing the stone. For example, range 30 at bearing 0 gives spot + (30, 0, 0).
            if (range <= 0.5f) {
                at = spot + new Vector3(Random.Range(-4f, 4f), 0f, Random.Range(-4f, 4f));
            } else {
                float bearing = Random.Range(0f, Mathf.PI * 2f);
                Vector3 way = new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing));
                at = spot + way * range;
            }
            // Height is raised to the ground there if below it, never lowered.
            at.y = Mathf.Max(at.y, ServerFar.Ground(at));
            face = range <= 0.5f ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : Quaternion.LookRotation(GravejarlAltar.Flat(spot - at));
            // The bolt bursts 1.2 m above the spawn point, and the rising effect plays at it.
            Effect(Bolt, at + Vector3.up * 1.2f);
            Effect(Rising, at);
            GameObject pair = BossOrigin.Raise(prefab, at, face);
            // Only a boss spawned at a distance is told to walk to the stone.
            if (pair != null && range > 0.5f) {
                GravejarlAltar.Walk(pair, spot, "The Red One");
            }
            if (pair != null) {
                BossTales.Tell("redone_rise");
            }
            Plugin.Log.LogInfo("The Red One walks in from " + Mathf.RoundToInt(range) + " m of the saga stone at " + at.ToString("F0") + (pair != null ? (range > 0.5f ? " and comes on." : ".") : ", but the game would not make him."));
        }

        private static void Effect(string name, Vector3 at) {
            BossFx.Everyone(name, at);
        }

        internal static string HoverLine(RuneStone stone) {
            // Empty text when the boss is off or the stone is not the shrine. Otherwise the line
            // depends on whether Fader is down.
            return RedOne.On && IsShrine(stone) ? Loc.T(FaderIsDown() ? "redone_shrine_hover" : "redone_shrine_hover_early") : "";
        }
    }
}
