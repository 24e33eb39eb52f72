using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The way in without the console: a Drowned Ember, worked at a forge and laid
    // at his altar, calls Vordr up once the Elder has fallen.
    internal static class VordrAltar
    {
        private const string Unlock = "defeated_gdking";

        internal const string EmberName = "MP_DrownedEmber";
        internal const string SummonRpc = "CysaRa_VordrSummon";
        private const string Altar = "MP_Altar_Vordr";
        private const string Rising = "fx_gdking_rootspawn";
        private const string Stirring = "fx_Abomination_arise";

        // The stock items the ember can be shaped on, the first the game has.
        private static readonly string[] EmberBases = { "MoltenCore", "SurtlingCore" };

    // The ember's recipe, kept so the switch can turn it on and off.
    private static Recipe _recipe;
        private static bool _made;

        // When the altar may next be asked.
        private static float _nextAsk;
        private const float AskEvery = 10f;

    internal static void Register()
    {
        if (_made) return;

        string basis = null;
        foreach (string source in EmberBases)
        {
            if (PrefabManager.Instance.GetPrefab(source) != null) { basis = source; break; }
        }
        if (basis == null)
        {
            Plugin.Log.LogWarning("The game has nothing to shape a Drowned Ember from, so Vordr can only be raised from the console.");
            return;
        }

        var config = new ItemConfig
        {
            Name = Loc.Token("vordr_ember_name"),
            Description = Loc.Token("vordr_ember_desc"),
            CraftingStation = "forge",
            MinStationLevel = 1,
            Amount = 1,
            Requirements = new[]
            {
                new RequirementConfig { Item = "TrophyAbomination", Amount = 1 },
                new RequirementConfig { Item = "Guck", Amount = 20 },
                new RequirementConfig { Item = "Bloodbag", Amount = 10 },
                new RequirementConfig { Item = "Root", Amount = 10 },
                new RequirementConfig { Item = "SurtlingCore", Amount = 5 },
            }
        };
        var item = new CustomItem(EmberName, basis, config);
        if (!ItemManager.Instance.AddItem(item))
        {
            Plugin.Log.LogWarning("The Drowned Ember could not be added to the game, so Vordr can only be raised from the console.");
            return;
        }

        _made = true;
        _recipe = item.Recipe != null ? item.Recipe.Recipe : null;

        ConfigSync.Changed += Apply;
        ItemManager.OnItemsRegistered += Apply;
        Apply();

        Plugin.Log.LogInfo(
            "The Drowned Ember is ready, shaped on the game's " + basis +
            ": worked at a forge from an abomination trophy, twenty guck, ten bloodbags, ten ancient roots and five surtling cores, then laid in the brazier of the Drowned Hearth, a sunken hearth in the swamp, to call Vordr of the Reeds up.");
    }

    // The ember can be worked only while Vordr is on.
    internal static void Apply()
    {
        if (_recipe != null) _recipe.m_enabled = Vordr.On;
    }

    private static bool IsAltar(RuneStone stone)
        => stone != null && stone.m_label == Altar;

    // Whether an item is an ember, by the name of its prefab.
    private static bool IsEmber(ItemDrop.ItemData item)
        => item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == EmberName;

        private static ItemDrop.ItemData FindEmber(Player player)
        {
            var inv = player != null ? player.GetInventory() : null;
            var all = inv != null ? inv.GetAllItems() : null;
            if (all == null) return null;
            foreach (ItemDrop.ItemData item in all)
                if (IsEmber(item)) return item;
            return null;
        }

    // An ember laid at the altar is taken and Vordr is asked for; otherwise the
    // player is told why not and keeps it.
    internal static bool Offer(Player player, RuneStone stone, ItemDrop.ItemData item)
    {
        if (player == null || !IsAltar(stone)) return false;

        // With no item pointed at, the inventory is searched for one.
        ItemDrop.ItemData ember = item != null ? (IsEmber(item) ? item : null) : FindEmber(player);
        if (ember == null) return false;

        if (!Vordr.On && item == null) return false;

        if (Vordr.On && !BossTales.Fallen(Unlock))
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("vordr_altar_unfallen"));
            return true;
        }
        if (!Vordr.On)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("vordr_altar_off"));
            Plugin.Log.LogInfo("Vordr: a Drowned Ember was laid in the Drowned Hearth but the Vordr boss setting reads off here" +
                (ConfigSync.RemoteSession ? ", which in multiplayer is the server's cysara.cfg" : "") +
                ", so it was kept.");
            return true;
        }

        if (Time.time < _nextAsk)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("vordr_altar_wait"));
            return true;
        }

        var inventory = player.GetInventory();
        if (inventory == null || !inventory.RemoveOneItem(ember)) return true;
        _nextAsk = Time.time + AskEvery;

        // The altar's parent where it has one, else the stone itself.
        Vector3 spot = stone.transform.parent != null ? stone.transform.parent.position : stone.transform.position;

        var package = new ZPackage();
        package.Write(spot);
        // On the server the summon is handled here at once.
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
                // Nobody to ask, so the ember is given back.
                inventory.AddItem(ember.m_dropPrefab, 1);
                player.Message(MessageHud.MessageType.Center, Loc.T("vordr_altar_noserver"));
                return true;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SummonRpc, package);
        }

        player.Message(MessageHud.MessageType.Center, Loc.T("vordr_altar_taken"));
        Plugin.Log.LogInfo("Vordr: a Drowned Ember was taken at the Drowned Hearth and Vordr is asked for at " +
            spot.ToString("F0") + ".");
        return true;
        }

        internal static void OnSummon(long sender, ZPackage package)
        {
            // Only the server owns spawns.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null) return;
            Vector3 spot = package.ReadVector3();

            if (!Vordr.On)
            {
                Plugin.Log.LogInfo("Vordr: an altar asked for him but the Vordr boss setting is off on this server, so nothing rose.");
                return;
            }

            // Re-checked on the receiving side rather than trusted off the wire.
            if (!BossProgress.On && !BossTales.Fallen(Unlock))
            {
                Plugin.Log.LogWarning("Vordr: the Drowned Hearth asked for him from " + sender +
                    " but " + Unlock + " is not set in this world, so nothing rose.");
                return;
            }

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Vordr.PrefabName) : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Vordr: an altar asked for him but he is not in this world's prefab list, so nothing rose. The log from startup says why.");
                return;
            }
            float angle = Random.Range(0f, Mathf.PI * 2f);
            Vector3 at = spot + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Vordr.RiseFrom;
            at.y = ServerFar.Ground(at);
            Quaternion face = Quaternion.LookRotation(GravejarlAltar.Flat(spot - at));

            // His rising is shown to every client.
            BossFx.Everyone(Rising, at);
            BossFx.Everyone(Stirring, at);

            GameObject made = BossOrigin.Raise(prefab, at, face);
            BossTales.Tell("vordr_rise");
            if (made != null) GravejarlAltar.Walk(made, spot, "Vordr");
            Plugin.Log.LogInfo("Vordr rises " + Mathf.RoundToInt(Vordr.RiseFrom) + " m from the Drowned Hearth at " +
                at.ToString("F0") + (made != null ? ", lying under the bog until he stands up." : ", but the game would not make him."));
            }

        internal static string HoverLine(RuneStone stone)
        {
            if (!Vordr.On || !IsAltar(stone)) return "";
            if (!BossTales.Fallen(Unlock))
                return Loc.T("vordr_altar_unfallen_hover");
            return Loc.T("vordr_altar_hover");
        }
    }
}
