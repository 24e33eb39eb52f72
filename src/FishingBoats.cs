namespace CysaRa.Content;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Nets and pots: the people who like catching fish a different way.
/// </summary>
/// <remarks>
/// A net or a trawl is set over the side of a ship and kept on the ship's own ZDO, so it rides the
/// game's decision of who owns the ship. While the owner sails, the distance sailed brings up a
/// catch into the ship's container. A crab pot is dropped on the water in front of the player.
/// </remarks>
internal static class FishingBoats
{
    internal const string NetKey = "MP_fish_net";
    /// <summary>
    /// Metres to sail per net catch; a trawl needs 360, so it fills faster.
    /// </summary>
    internal const float NetStep = 480f;
    internal const float TrawlStep = 360f;
    /// <summary>
    /// Seconds between catches on one ship, even when the distance allows more.
    /// </summary>
    internal const float CatchGap = 30f;

    private static float _nextTick;
    /// <summary>
    /// Keyed by ship and held only on this client; a new owner starts counting from zero.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> Sailed = new Dictionary<ZDOID, float>();
    private static readonly Dictionary<ZDOID, float> LastCatch = new Dictionary<ZDOID, float>();
    private static readonly string[] OceanFish = { "Fish3", "Fish6", "Fish8", "Fish12" };

    /// <summary>The ZDO key's stable hash, which is what the game stores under.</summary>
    internal static readonly int NetHash = NetKey.GetStableHashCode();

    /// <summary>Whether this ship has a net or a trawl over the side.</summary>
    internal static int NetOf(Ship ship)
    {
        ZNetView view = ship != null ? ship.GetComponent<ZNetView>() : null;
        if (!(view != null) || !view.IsValid())
        {
            return 0;
        }

        // 0 is no net, 1 a net, 2 a trawl.
        return view.GetZDO().GetInt(NetHash, 0);
    }

    internal static bool SetNet(Ship ship, int kind)
    {
        ZNetView view = ship != null ? ship.GetComponent<ZNetView>() : null;
        // Only the owner writes, otherwise the value would be overwritten by the owner's copy.
        if (!(view != null) || !view.IsValid() || !view.IsOwner())
        {
            return false;
        }

        // Out-of-range kinds are clamped into 0 to 2 rather than refused.
        view.GetZDO().Set(NetHash, Mathf.Clamp(kind, 0, 2), false);
        return true;
    }

    private static bool Longship(Ship ship)
    {
        // Any ship whose prefab name begins with VikingShip counts as a longship.
        return Utils.GetPrefabName(ship.gameObject).StartsWith("VikingShip", StringComparison.Ordinal);
    }

    /// <summary>
    /// Sets a net or a trawl over the side, taking back whatever was there before.
    /// </summary>
    internal static void FitNet(Player player, ItemDrop.ItemData item, int kind)
    {
        if (!Fishing.SeaOn)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("fish_sea_off"));
            return;
        }

        Ship ship = Ship.GetLocalShip();
        // Rafts are turned away by exact prefab name.
        if (ship == null || Utils.GetPrefabName(ship.gameObject) == "Raft")
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("fish_net_noship"));
            return;
        }

        if (kind == 2 && !Longship(ship))
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("fish_trawl_longship"));
            return;
        }

        if (!ship.IsOwner())
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("fish_net_helm"));
            return;
        }

        int had = NetOf(ship);
        if (had == kind)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("fish_net_already"));
            return;
        }

        if (!SetNet(ship, kind))
        {
            return;
        }

        // The item is taken only after the net is stored; the old one comes back as an item, not
        // dropped.
        player.GetInventory().RemoveOneItem(item);
        if (had != 0)
        {
            FishingItems.Give(player, had == 2 ? "MP_Trawl" : "MP_FishingNet", 1);
        }

        player.Message(MessageHud.MessageType.Center, Loc.T(kind == 2 ? "fish_trawl_fitted" : "fish_net_fitted"));
        Fishing.Sound("sfx_gui_craftitem_workbench_end", player.transform.position, 0.6f);
    }

    /// <summary>
    /// Once a second: counts the distance sailed by the local player's own ship while a net is set,
    /// and puts a catch into the ship's container for every step of it.
    /// </summary>
    internal static void Tick(Player player)
    {
        if (Time.time < _nextTick)
        {
            return;
        }

        // The real gap since the last due tick, so a slow frame still counts its full time.
        float interval = Time.time - (_nextTick - 1f);
        _nextTick = Time.time + 1f;
        if (!Fishing.SeaOn)
        {
            return;
        }

        Ship ship = Ship.GetLocalShip();
        if (ship == null || !ship.IsOwner())
        {
            return;
        }

        int kind = NetOf(ship);
        if (kind == 0)
        {
            return;
        }

        ZNetView view = ship.GetComponent<ZNetView>();
        Rigidbody body = ship.GetComponent<Rigidbody>();
        if (view == null || body == null)
        {
            return;
        }

        ZDOID id = view.GetZDO().m_uid;
        float speed = body.linearVelocity.magnitude;

        // Still, or in shallow water, nothing is swept and the distance count does not build up.
        if (speed < 2f || Fishing.Depth(ship.transform.position) < 4f)
        {
            return;
        }

        // Distance rather than time, so a faster boat does not catch more per stretch of sea.
        float total;
        Sailed.TryGetValue(id, out total);
        // The interval is capped at 2 s, so a hitch does not land a catch at once.
        total += speed * Mathf.Clamp(interval, 0f, 2f);

        float step = kind == 2 ? TrawlStep : NetStep;
        if (total < step)
        {
            Sailed[id] = total;
            return;
        }

        // The spare distance carries over: 500 m sailed with a net leaves 20 m toward the next.
        Sailed[id] = total - step;

        // A gap between catches.
        float last;
        // A catch blocked by the gap still spends the step, so the distance is lost.
        if (LastCatch.TryGetValue(id, out last) && Time.time - last < CatchGap)
        {
            return;
        }

        // Stamped before the container checks, so a full hold still waits out the gap.
        LastCatch[id] = Time.time;
        Container box = ship.GetComponentInChildren<Container>();
        if (box == null || box.GetInventory() == null)
        {
            return;
        }

        string name = NetCatch(ship.transform.position, kind == 2);

        GameObject prefab = ObjectDB.instance != null && name != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null)
        {
            return;
        }

        Inventory into = box.GetInventory();
        if (!into.CanAddItem(prefab, 1))
        {
            return;
        }

        into.AddItem(prefab, 1);
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop != null)
        {
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("fish_net_caught", Localization.instance.Localize(drop.m_itemData.m_shared.m_name)));
        }
    }

    private static string NetCatch(Vector3 at, bool trawl)
    {
        WorldGenerator world = WorldGenerator.instance;
        Heightmap.Biome biome = world != null ? world.GetBiome(at) : Heightmap.Biome.Ocean;

        // Weed comes up in a net out on the ocean now and then.
        if (UnityEngine.Random.value < 0.2f && biome == Heightmap.Biome.Ocean)
        {
            return "MP_Seaweed";
        }

        // Now and then an uncommon fish that lives here, more often in a trawl.
        FishPlace at_place = Fishing.PlaceAt(at, null, null);
        at_place.Spot = false;
        at_place.Lure = false;
        if (UnityEngine.Random.value < (trawl ? 0.3f : 0.15f))
        {
            List<FishKind> rare = new List<FishKind>();
            foreach (FishKind kind in FishingKinds.All)
            {
                if (!kind.Vanilla && kind.Rarity == FishRarity.Uncommon && FishingKinds.Lives(kind, at_place) && FishingKinds.Matches(kind, at_place))
                {
                    rare.Add(kind);
                }
            }

            if (rare.Count > 0)
            {
                return rare[UnityEngine.Random.Range(0, rare.Count)].Prefab;
            }
        }

        if (biome == Heightmap.Biome.Ocean)
        {
            return OceanFish[UnityEngine.Random.Range(0, OceanFish.Length)];
        }

        FishKind home = FishingKinds.Home(biome);
        // With no home fish for the biome, Fish1 is the catch.
        return home?.Prefab ?? "Fish1";
    }

    /// <summary>
    /// Drops a crab pot on the water in front of the player.
    /// </summary>
    /// <remarks>
    /// Only where the water is deep enough and no other pot is close by.
    /// </remarks>
    internal static void DropPot(Player player, ItemDrop.ItemData item)
    {
        if (!Fishing.SeaOn)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("fish_sea_off"));
            return;
        }

        if (ZNetScene.instance == null)
        {
            return;
        }

        GameObject prefab = ZNetScene.instance.GetPrefab("MP_CrabPot");
        if (prefab == null)
        {
            return;
        }

        Vector3 forward = player.transform.forward;
        forward.y = 0f;
        // Looking straight up or down leaves no flat forward, so world forward is used.
        forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
        Vector3 at = player.transform.position + forward * 4f;
        float level = Fishing.SeaLevel();
        if (Fishing.Depth(at) < 1.5f)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("fish_pot_shallow"));
            return;
        }

        foreach (var other in FishPot.All)
        {
            // Compared at the surface level, so the spacing is 3 m on the water whatever the pot's
            // height.
            if (other != null && Vector3.Distance(other.transform.position, new Vector3(at.x, level, at.z)) < 3f)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("fish_pot_crowded"));
                return;
            }
        }

        // Placed just under the surface, facing away from the player.
        GameObject one = UnityEngine.Object.Instantiate(prefab, new Vector3(at.x, level - 0.2f, at.z), Quaternion.LookRotation(forward, Vector3.up));
        Piece piece = one != null ? one.GetComponent<Piece>() : null;
        if (piece != null)
        {
            piece.SetCreator(player.GetPlayerID(), UserInfo.GetLocalUser().UserId);
        }

        player.GetInventory().RemoveOneItem(item);
        player.Message(MessageHud.MessageType.Center, Loc.T("fish_pot_dropped"));
        BossFx.Local("fx_float_hitwater", one.transform.position, Quaternion.identity, 4f, 1f);
    }
}
