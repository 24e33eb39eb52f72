using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// Raising Mosskin at the Moss Ring.
    ///
    /// A Mossheart, crafted at the workbench, is put into the altar. That asks
    /// the server for him, which raises him a distance off and sends him
    /// walking to the stone, or puts him beside the stone when the distance is
    /// set to nothing.
    internal static class MosskinAltar
    {
        private const string Unlock = "defeated_eikthyr";
        internal const string HeartName = "MP_Mossheart";
        internal const string SummonRpc = "CysaRa_MosskinSummon";

        private const string HeartBase = "AncientSeed";
        private const string Altar = "MP_Altar_Mosskin";

        private const string Rising = "fx_gdking_rootspawn";
        private const float AskEvery = 10f;

        private static Recipe _recipe;
        private static bool _made;
        private static float _nextAsk;
        // The patrol-point hook, looked up once, the first time he has to walk.
        private static System.Action<BaseAI, Vector3> _sendTo;
        private static bool _lookedForSendTo;

        internal static void Register()
        {
            if (_made) { return; }

            if (PrefabManager.Instance.GetPrefab(HeartBase) == null)
            {
                Plugin.Log.LogWarning("The game has no " + HeartBase + " to shape a Mossheart from, so Mosskin can only be raised from the console.");
                return;
            }

            // Cloned from the seed and crafted at the workbench. The recipe
            // follows the boss setting (Apply).
            CustomItem heart = new CustomItem(HeartName, HeartBase, new ItemConfig
            {
                Name = Loc.Token("mosskin_heart_name"),
                Description = Loc.Token("mosskin_heart_desc"),
                CraftingStation = "piece_workbench",
                MinStationLevel = 4,
                Amount = 1,
                Requirements = new[]
                {
                    new RequirementConfig { Item = HeartBase, Amount = 5 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 10 },
                    new RequirementConfig { Item = "GreydwarfEye", Amount = 60 },
                    new RequirementConfig { Item = "Resin", Amount = 80 }
                }
            });
            if (!ItemManager.Instance.AddItem(heart))
            {
                Plugin.Log.LogWarning("The Mossheart could not be added to the game, so Mosskin can only be raised from the console.");
                return;
            }
            _made = true;
            _recipe = heart.Recipe != null ? heart.Recipe.Recipe : null;
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();
            Plugin.Log.LogInfo("The Mossheart is ready: crafted at a level four workbench from five ancient seeds, "
                + "ten surtling cores, sixty greydwarf eyes and eighty resin, then offered at the Moss Ring, a circle of mossy stones in the meadows, to raise Mosskin.");
        }

        /// Follows the off-switch: the Mossheart can only be crafted while
        /// Mosskin is on.
        internal static void Apply()
        {
            if (_recipe != null) { _recipe.m_enabled = Mosskin.On; }
        }

        /// Matched by the altar's label.
        private static bool IsAltar(RuneStone stone)
        {
            return stone != null && stone.m_label == Altar;
        }

        private static bool IsHeart(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == HeartName;
        }

        /// The Mossheart a player is carrying, if they are carrying one.
        private static ItemDrop.ItemData FindHeart(Player player)
        {
            Inventory pack = player != null ? player.GetInventory() : null;
            System.Collections.Generic.List<ItemDrop.ItemData> all = pack != null ? pack.GetAllItems() : null;
            if (all == null) { return null; }
            foreach (ItemDrop.ItemData item in all) { if (IsHeart(item)) { return item; } }
            return null;
        }

        /// Asks for Mosskin by putting a Mossheart into the Moss Ring, either
        /// by interacting with it (item == null), where the Mossheart is found
        /// in the bag, or by offering the held item. Returns false when this is
        /// not a Mossheart at the ring; otherwise tells the player what came of
        /// it and returns true.
        internal static bool Offer(Player player, RuneStone stone, ItemDrop.ItemData item)
        {
            if (player == null || !IsAltar(stone)) { return false; }
            ItemDrop.ItemData heart = item != null ? (IsHeart(item) ? item : null) : FindHeart(player);
            if (heart == null) { return false; }
            if (!Mosskin.On && item == null)
            {
                return false;
            }
            if (Mosskin.On && !BossTales.Fallen(Unlock))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("mosskin_altar_unfallen"));
                return true;
            }
            if (!Mosskin.On)
            {
                // Said rather than silently refused, and the Mossheart is kept.
                player.Message(MessageHud.MessageType.Center, Loc.T("mosskin_altar_off"));
                Plugin.Log.LogInfo("Mosskin: a Mossheart was offered at the Moss Ring but the Mosskin boss setting reads off here"
                    + (ConfigSync.RemoteSession ? ", which in multiplayer is the server's cysara.cfg" : "")
                    + ", so it was kept.");
                return true;
            }
            if (Time.time < _nextAsk)
            {
                // Without this, repeated use would take any number of
                // Mosshearts out of the player's bag.
                player.Message(MessageHud.MessageType.Center, Loc.T("mosskin_altar_wait"));
                return true;
            }

            // Taken only now that the offer is going somewhere, one at a time.
            Inventory held = player.GetInventory();
            if (held == null || !held.RemoveOneItem(heart)) { return true; }
            _nextAsk = Time.time + AskEvery;

            Vector3 at = stone.transform.parent != null ? stone.transform.parent.position : stone.transform.position;
            ZPackage package = new ZPackage();
            package.Write(at);
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // Read from the start, as the server would read it over the wire.
                package.SetPos(0);
                OnSummon(ZNet.GetUID(), package);
            }
            else
            {
                ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (server == null || ZRoutedRpc.instance == null)
                {
                    // No server to ask, so the Mossheart is handed back.
                    held.AddItem(heart.m_dropPrefab, 1);
                    player.Message(MessageHud.MessageType.Center, Loc.T("mosskin_altar_noserver"));
                    return true;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SummonRpc, package);
            }
            player.Message(MessageHud.MessageType.Center, Loc.T("mosskin_altar_taken"));
            Plugin.Log.LogInfo("Mosskin: a Mossheart was taken at the Moss Ring and Mosskin is asked for at " + at.ToString("F0") + ".");
            return true;
        }

        /// Server side: raises him at the set distance from the stone, or
        /// beside it when the distance is set to nothing, and sends him
        /// walking to it. The rising effect is shown to everybody.
        internal static void OnSummon(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null) { return; }
            Vector3 at = package.ReadVector3();

            // Re-read on the server, which in multiplayer runs the server's own
            // cysara.cfg rather than what a client has.
            if (!Mosskin.On)
            {
                Plugin.Log.LogInfo("Mosskin: an altar asked for him but the Mosskin boss setting is off on this server, so nothing rose.");
                return;
            }

            if (!BossProgress.On && !BossTales.Fallen(Unlock))
            {
                Plugin.Log.LogWarning("Mosskin: the Moss Ring asked for him from " + sender
                    + " but " + Unlock + " is not set in this world, so nothing rose.");
                return;
            }

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Mosskin.PrefabName) : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Mosskin: an altar asked for him but he is not in this world's prefab list, so nothing rose. The log from startup says why.");
                return;
            }

            float far = Mosskin.ArriveFrom;
            Vector3 target;
            Quaternion facing;
            if (far <= 0.5f)
            {
                target = at + new Vector3(Random.Range(-4f, 4f), 0f, Random.Range(-4f, 4f));
            }
            else
            {
                // A ring around the stone rather than under it.
                float bearing = Random.Range(0f, 6.2831855f);
                Vector3 ring = new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing));
                target = at + ring * far;
            }
            // Never below the ground.
            target.y = Mathf.Max(target.y, ServerFar.Ground(target));
            // Beside the stone he faces any way; from afar he faces the stone.
            facing = far <= 0.5f ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : Quaternion.LookRotation(Flat(at - target));

            BossFx.Everyone(Rising, target);

            GameObject born = BossOrigin.Raise(prefab, target, facing);
            BossTales.Tell("mosskin_rise");
            if (born != null && far > 0.5f) { Walk(born, at); }
            Plugin.Log.LogInfo("Mosskin rises " + Mathf.RoundToInt(far) + " m from the Moss Ring at " + target.ToString("F0")
                + (born != null ? far > 0.5f ? " and walks in." : "." : ", but the game would not make him."));
        }

        /// The horizontal direction of v, or forward when it has none.
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
        }

        /// Sets him hunting and sends him to the stone through BaseAI's
        /// SetPatrolPoint, looked up once. Where this build has no such
        /// method, he waits where he rose.
        private static void Walk(GameObject born, Vector3 to)
        {
            MonsterAI ai = born.GetComponent<MonsterAI>();
            if (ai == null) { return; }
            ai.SetHuntPlayer(true);
            if (!_lookedForSendTo)
            {
                _lookedForSendTo = true;
                _sendTo = SafeAccess.Call<System.Action<BaseAI, Vector3>>(typeof(BaseAI), "SetPatrolPoint", new System.Type[] { typeof(Vector3) });
                if (_sendTo == null) { Plugin.Log.LogInfo("Mosskin rises away from the altar, but this build of Valheim has no way to send him to a point, so he waits where he lands until somebody comes near."); }
            }
            if (_sendTo == null) { return; }
            try { _sendTo(ai, to); }
            catch (System.Exception e) { Plugin.Detail("Mosskin was raised away from the altar but could not be pointed at it: " + e.Message); }
        }

        /// The altar's line on its hover: what offering a Mossheart will do,
        /// or that the world is not ready for it yet.
        internal static string HoverLine(RuneStone stone)
        {
            if (!Mosskin.On || !IsAltar(stone)) { return ""; }
            return BossTales.Fallen(Unlock) ? Loc.T("mosskin_altar_hover") : Loc.T("mosskin_altar_unfallen_hover");
        }
    }
}
