/*
 * Adds a craftable Wanderer's Eye and lets a player lay it on one particular saga stone to summon
 * the Red One boss. Register clones the eye from the surtling core, gives it a black forge recipe,
 * and ties that recipe's enabled flag to the boss setting through Apply. Offer runs on the
 * player's side. It checks the stone, the eye, the setting, the defeated_fader key and a cooldown,
 * then takes one eye and sends the stone's position to OnSummon. A host calls OnSummon directly,
 * and a client sends it to the server as a routed RPC. OnSummon, on the server, checks again,
 * chooses a spawn point and facing, plays effects and raises the boss. HoverLine supplies the
 * stone's hover text.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class RedOneShrine
    {
        internal const string EyeName = "MP_WanderersEye";
        internal const string SummonRpc = "CysaRa_RedOneSummon";
        internal const string ShrineLabel = "MP_Saga_Shrine";

        private const string EyeBase = "SurtlingCore";
        private const string Gate = "defeated_fader";
        private const string Rising = "vfx_spawn";
        private const string Bolt = "fx_JotunWitch_LightningBolt_Explosion";

        /// <summary>
        /// Seconds between two summons from this game instance; _nextAsk holds the Time.time at
        /// which the next one is allowed.
        /// </summary>
        private const float AskEvery = 10f;

        private static Recipe _recipe;
        private static bool _made;
        private static float _nextAsk;

        internal static void Register()
        {
            if (_made == true) return;
            if (PrefabManager.Instance.GetPrefab(EyeBase) == null)
            {
                Plugin.Log.LogWarning("The game has no SurtlingCore to shape a Wanderer's Eye from, "
                    + "so the Red One can only be called from the console.");
                return;
            }
            CustomItem eye = new CustomItem(EyeName, EyeBase, new ItemConfig
            {
                Name = Loc.Token("redone_eye_name"),
                Description = Loc.Token("redone_eye_desc"),
                CraftingStation = "blackforge",
                MinStationLevel = 2,
                Amount = 1,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "TrophyFader", Amount = 1 },
                    new RequirementConfig { Item = "TrophySeekerQueen", Amount = 1 },
                    new RequirementConfig { Item = "MP_CapeRed", Amount = 1 },
                    new RequirementConfig { Item = "FlametalNew", Amount = 10 }
                }
            });
            if (ItemManager.Instance.AddItem(eye) == false)
            {
                Plugin.Log.LogWarning("The Wanderer's Eye could not be added to the game, "
                    + "so the Red One can only be called from the console.");
                return;
            }
            // Set only once the eye has been added, so any earlier failure lets a later call
            // retry.
            _made = true;
            // The recipe can be null here, and Apply then does nothing.
            _recipe = eye.Recipe?.Recipe;
            // Both events call Apply, so the recipe is switched on or off again after a settings
            // sync and after items are registered, and always follows RedOne.On.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();
            Plugin.Log.LogInfo("The Wanderer's Eye is ready: worked at a level two black forge from Fader's "
                + "trophy, the Queen's trophy, the Red Cloak and ten flametal, then laid on the saga stone at "
                + "the Red One's Rest to call him up. The stone only takes it once Fader is down.");
        }

        internal static void Apply()
        {
            if (_recipe != null) _recipe.m_enabled = RedOne.On;
        }

        private static bool IsShrine(RuneStone stone)
        {
            // A stone counts as the shrine only by its label, so any rune stone carrying that
            // label works.
            return stone != null && stone.m_label == ShrineLabel;
        }

        private static bool IsEye(ItemDrop.ItemData item)
        {
            // An item is an eye if its drop prefab has this name; FindEye returns the first such
            // item in the inventory.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == EyeName;
        }

        private static ItemDrop.ItemData FindEye(Player player)
        {
            Inventory inv = player == null ? null : player.GetInventory();
            System.Collections.Generic.List<ItemDrop.ItemData> items = inv == null ? null : inv.GetAllItems();
            if (items == null) return null;
            foreach (ItemDrop.ItemData i in items) if (IsEye(i)) return i;
            return null;
        }

        private static bool FaderIsDown()
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Gate);
        }

        /// <summary>
        /// Returns false to let the stone act as usual, and true when this method has handled the
        /// interaction, including refusals.
        /// </summary>
        internal static bool Offer(Player player, RuneStone stone, ItemDrop.ItemData item)
        {
            if (player == null || !IsShrine(stone)) return false;
            // A null item means no item was offered directly, so the inventory is searched for an
            // eye. An item that is not an eye gives null, and the method returns false.
            ItemDrop.ItemData held = item == null ? FindEye(player) : (IsEye(item) ? item : null);
            if (held == null) return false;
            // With the boss off, a plain interaction without an offered item falls through to the
            // stone. An eye offered directly is refused with a message and kept.
            if (!RedOne.On && item == null) return false;
            if (!RedOne.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("redone_shrine_off"));
                Plugin.Log.LogInfo("Red One: a Wanderer's Eye was laid on the saga stone but the Red One boss "
                    + "setting reads off here" + (ConfigSync.RemoteSession ? ", which in multiplayer is the server's "
                    + "cysara.cfg" : "") + ", so it was kept.");
                return true;
            }
            if (!FaderIsDown())
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("redone_shrine_early"));
                Plugin.Log.LogInfo("Red One: a Wanderer's Eye was laid on the saga stone but "
                    + "defeated_fader is not set in this world, so the stone would not take it.");
                return true;
            }
            // The cooldown is per game instance and starts only after an eye is actually taken, so
            // refusals never start it.
            if (Time.time < _nextAsk)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("redone_shrine_wait"));
                return true;
            }
            Inventory inv = player.GetInventory();
            // If the inventory refuses to remove the eye, nothing is sent, but the call still
            // counts as handled.
            if (inv == null || inv.RemoveOneItem(held) == false) return true;
            _nextAsk = Time.time + AskEvery;
            Vector3 at = stone.transform.position;
            ZPackage package = new ZPackage();
            package.Write(at);
            if (ZNet.instance != null && ZNet.instance.IsServer() == true)
            {
                package.SetPos(0);
                OnSummon(ZNet.GetUID(), package);
            }
            else
            {
                ZNetPeer server = ZNet.instance == null ? null : ZNet.instance.GetServerPeer();
                if (server == null || ZRoutedRpc.instance == null)
                {
                    // Without a server peer or a routed RPC instance the eye has already been
                    // removed, so a fresh one is added from its prefab before the method returns.
                    // The cooldown set above still stands.
                    inv.AddItem(held.m_dropPrefab, 1);
                    player.Message(MessageHud.MessageType.Center, Loc.T("redone_shrine_noserver"));
                    return true;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SummonRpc, package);
            }
            player.Message(MessageHud.MessageType.Center, Loc.T("redone_shrine_taken"));
            Plugin.Log.LogInfo("Red One: a Wanderer's Eye was taken on the saga stone and the Red One is asked "
                + "for at " + at.ToString("F0") + ".");
            return true;
        }

        internal static void OnSummon(long sender, ZPackage package)
        {
            // Only the server spawns the boss, and it checks the boss setting again there.
            if (ZNet.instance == null || ZNet.instance.IsServer() == false || package == null) return;
            Vector3 at = package.ReadVector3();
            if (!RedOne.On)
            {
                Plugin.Log.LogInfo("Red One: a saga stone asked for him but the Red One boss setting is off on "
                    + "this server, so nothing rose.");
                return;
            }
            // When BossProgress.On is true, this server skips the defeated_fader check; the
            // client's Offer still checks it.
            if (BossProgress.On == false && FaderIsDown() == false)
            {
                Plugin.Log.LogWarning("Red One: a saga stone asked for him from " + sender
                    + " but defeated_fader is not set in this world, so nothing rose.");
                return;
            }
            GameObject prefab = ZNetScene.instance == null ? null
                : ZNetScene.instance.GetPrefab("MP_RedOne");
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Red One: a saga stone asked for him but he is not in this world's "
                    + "prefab list, so nothing rose. The log from startup says why.");
                return;
            }
            float reach = RedOne.ArriveFrom;
            Vector3 spot;
            Quaternion facing;
            // An arrival distance of 0.5 m or less places him within 4 m on each axis of the
            // stone, facing a random way. A larger distance puts him on a circle of that radius at
            // a random bearing, facing the stone. For example, a reach of 30 with bearing 0 gives
            // the stone's position plus (30, 0, 0).
            if (reach <= 0.5f)
            {
                spot = at + new Vector3(Random.Range(-4f, 4f), 0f, Random.Range(-4f, 4f));
            }
            else
            {
                float bearing = Random.Range(0f, Mathf.PI * 2f);
                Vector3 outward = new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing));
                spot = at + outward * reach;
            }
            // Height is only raised up to the ground found there, never lowered.
            spot.y = Mathf.Max(spot.y, ServerFar.Ground(spot));
            facing = reach <= 0.5f ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)
                : Quaternion.LookRotation(GravejarlAltar.Flat(at - spot));
            Effect(Bolt, spot + Vector3.up * 1.2f);
            Effect(Rising, spot);
            GameObject instance = BossOrigin.Raise(prefab, spot, facing);
            // Only a distant arrival is sent walking to the stone; a boss raised close by stays
            // where he rose.
            if (instance != null && reach > 0.5f)
            {
                GravejarlAltar.Walk(instance, at, "The Red One");
            }
            if (instance != null) BossTales.Tell("redone_rise");
            Plugin.Log.LogInfo("The Red One walks in from " + Mathf.RoundToInt(reach) + " m of the saga stone at "
                + spot.ToString("F0") + (instance != null ? (reach > 0.5f ? " and comes on." : ".")
                : ", but the game would not make him."));
        }

        private static void Effect(string name, Vector3 at)
        {
            BossFx.Everyone(name, at);
        }

        internal static string HoverLine(RuneStone stone)
        {
            // Returns an empty string when the boss is off or this is not the shrine; otherwise
            // the text depends on whether defeated_fader is set.
            if (!RedOne.On || !IsShrine(stone)) return "";
            return Loc.T(FaderIsDown() ? "redone_shrine_hover" : "redone_shrine_hover_early");
        }
    }
}
