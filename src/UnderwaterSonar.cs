using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>Finding sunken sites for a diver with the gear on: an echo by key that pins the sites nearby, and sea charts that, when read, pin the nearest sites or a distant treasure site on the map. The server answers where the sites are; the client lays down the pins.</summary>
[HarmonyPatch]
internal static class UnderwaterSonar
{
    /// <summary>
    /// Both ends have to register these same names. An ask goes from a client to the server and a
    /// tell comes back from the server.
    /// </summary>
    internal const string AskCall = "MP_UWSites_Ask";
    internal const string TellCall = "MP_UWSites_Tell";

    /// <summary>What an ask is for.</summary>
    internal const int SonarMode = 0;
    /// <summary>
    /// The mode is sent across the network as a plain int, so these values have to match on the
    /// client and on the server.
    /// </summary>
    internal const int ChartMode = 1;
    internal const int TreasureMode = 2;

    private const string ChartBase = "LeatherScraps";
    /// <summary>
    /// Seconds that a chart read waits for its answer. An answer that comes in after this is
    /// dropped.
    /// </summary>
    private const float AnswerWait = 10f;

    internal static PlayerOption<bool> Enabled;
    internal static ConfigEntry<KeyboardShortcut> Key;
    internal static PlayerOption<bool> Readout;

    /// <summary>Whether sea charts can be read at all in this world, shared by every player.</summary>
    internal static Synced<bool> Charts;

    /// <summary>
    /// Set to false at the start of each world, and true only once both calls are registered. A
    /// client won't send an ask until it is true.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// Makes sure a failing server logs its warning only once per session, not once for every ask.
    /// </summary>
    private static bool _warned;
    private static float _nextPing;
    /// <summary>
    /// The chart read that is waiting: until when it waits, and the bag and item to take the chart
    /// from once the answer arrives.
    /// </summary>
    private static float _chartUntil;
    private static Inventory _chartBag;
    private static ItemDrop.ItemData _chartItem;

    internal static bool SonarOn { get { return Enabled != null && Enabled.Value; } }
    internal static bool ReadoutOn { get { return Readout != null && Readout.Value; } }
    internal static bool ChartsOn { get { return Charts != null && Charts.Value; } }
    internal static bool KeySet { get { return Key != null && Key.Value.MainKey != global::UnityEngine.KeyCode.None; } }

    [HarmonyPatch(typeof(Game), "Start"), HarmonyPostfix]
    private static void RegisterRpc()
    {
        // Cleared before the calls are registered, so a failed registration leaves the sonar off
        // instead of still counting as on from the last world.
        _registered = false;
        // A fresh world, so anything left over from the last one is dropped.
        _chartUntil = 0f;
        _nextPing = 0f;
        _chartBag = null;
        _chartItem = null;
        if (ZRoutedRpc.instance == null)
        {
            return;
        }
        try
        {
            ZRoutedRpc.instance.Register<ZPackage>(AskCall, Asked);
            ZRoutedRpc.instance.Register<ZPackage>(TellCall, Answer);
            _registered = true;
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("The underwater sonar and sea charts could not set up their messages this session, so they find nothing. " + ex.Message);
        }
    }

    /// <summary>The chart itself: the leather scraps cloned under this item's own name, tinted and with its own tinted icon.</summary>
    internal static void Register()
    {
        // Returns early if the chart is already registered, so calling this more than once does no
        // harm.
        if (PrefabManager.Instance.GetPrefab("MP_SeaChart") != null)
        {
            return;
        }
        if (PrefabManager.Instance.GetPrefab(ChartBase) == null)
        {
            Plugin.Log.LogWarning("Underwater gear found no LeatherScraps in this build of the game, so the sea chart is left out.");
            return;
        }
        // Registering the chart under its own name, MP_SeaChart, is what lets IsChart tell it
        // apart from ordinary leather scraps.
        GameObject chart = PrefabManager.Instance.CreateClonedPrefab("MP_SeaChart", ChartBase);
        if (chart == null)
        {
            return;
        }
        ItemDrop.ItemData.SharedData shared = chart.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = Loc.Token("uw_item_seachart");
        shared.m_description = Loc.Token("uw_item_seachart_desc");
        shared.m_maxStackSize = 10;
        shared.m_weight = 0.2f;
        // Worth nothing to a trader.
        shared.m_value = 0;
        shared.m_teleportable = true;
        FishingItems.Paint(chart, ChartTint, 0.6f, true);
        Sprite icon = FishingItems.TintIcon(shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null, ChartTint, 0.6f, "MP_SeaChart");
        if (icon != null)
        {
            shared.m_icons = new Sprite[] { icon };
        }
        CustomItem item = new CustomItem(chart, false);
        if (!ItemManager.Instance.AddItem(item))
        {
            Plugin.Log.LogWarning("Underwater gear could not add the sea chart to the game.");
        }
    }

    /// <summary>Whether the player wears gear that can sound: a lung, or worked underwater gear.</summary>
    internal static bool Geared(Player player)
    {
        return player != null && (UnderwaterPotions.LungWorn(player) || UnderwaterGear.Worn(player, out _) > 0);
    }

    /// <summary>
    /// The map's own list of pins. This can be null if the field isn't found, and every place that
    /// reads pins checks for that.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");

    private static readonly Color ChartTint = new Color(0.25f, 0.55f, 0.6f);

    /// <summary>The nearest finds, kept sorted by distance as they're found, and what they are.</summary>
    private static readonly float[] Best = new float[32];
    private static readonly int[] Slot = new int[32];
    private static readonly Vector3[] FoundAt = new Vector3[32];
    private static readonly int[] FoundKind = new int[32];

    /// <summary>
    /// Holds every site that passes the filters, in the order it was met. Slot indexes into these
    /// lists, and they are cleared on each Search.
    /// </summary>
    private static readonly List<Vector3> Candidates = new List<Vector3>(256);
    private static readonly List<int> CandidateKinds = new List<int>(256);

    /// <summary>What the client took from the last reply: which ask it answered, how many it counted and how many it pinned.</summary>
    internal static int LastMode = -1;
    internal static int LastFound = -1;
    internal static int LastAdded = -1;

    /// <summary>Pings when the key is pressed.</summary>
    internal static void Tick()
    {
        if (!SonarOn || !KeySet || !Shortcuts.Down(Key.Value))
        {
            return;
        }
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || !UnderwaterGear.On)
        {
            return;
        }
        Ping(player);
    }

    internal static bool Ping(Player player)
    {
        if (!Geared(player))
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("uw_sonar_gear"), 0, null);
            return false;
        }
        if (Time.time < _nextPing)
        {
            return false;
        }
        // The cooldown is started before the ask is sent, so even an ask that fails still waits
        // the three seconds.
        _nextPing = Time.time + 3f;
        return Ask(SonarMode, player.transform.position);
    }

    /// <summary>Asks for the sites around a point: answered at once on the server, otherwise sent to it and answered when the reply comes back.</summary>
    private static bool Ask(int mode, Vector3 at)
    {
        if (ZNet.instance == null)
        {
            return false;
        }
        if (ZNet.instance.IsServer())
        {
            // The server answers its own player at once without any message, but it still goes
            // through Allowed just as a client's ask does.
            Heard(mode, Allowed(mode) ? Search(mode, at) : 0);
            return true;
        }
        ZNetPeer server = ZNet.instance.GetServerPeer();
        // Returns false when no ask could be sent. For a chart read, Read then undoes its wait.
        if (!_registered || server == null || ZRoutedRpc.instance == null)
        {
            return false;
        }
        ZPackage package = new ZPackage();
        package.Write(mode);
        package.Write(at);
        ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskCall, package);
        return true;
    }

    /// <summary>Whether this kind of ask is to be answered at all.</summary>
    private static bool Allowed(int mode)
    {
        if (!UnderwaterGear.On)
        {
            return false;
        }
        // Sonar is always allowed while gear is on. Charts also need the world's charts setting,
        // and the treasure ask also needs the guardians to be on.
        return mode == SonarMode || ChartsOn && (mode != TreasureMode || UnderwaterGuardians.On);
    }

    /// <summary>Whether a site counts as a treasure site: one of its two kinds, and far enough away.</summary>
    internal static bool TreasureSite(int kind, float distance)
    {
        // Kinds 0 and 2 less than 800 metres away are never treasure.
        return (kind == 0 || kind == 2) && distance >= 800f;
    }

    /// <summary>The server's answer to an ask: the mode, how many were found, and each one's kind and place.</summary>
    private static void Asked(long sender, ZPackage package)
    {
        // Only the server searches, so that clients don't answer asks themselves.
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        try
        {
            int mode = package.ReadInt();
            Vector3 at = package.ReadVector3();
            // Search fills FoundKind and FoundAt, and those have to be read into the reply before
            // anything else calls Search again.
            int count = Allowed(mode) ? Search(mode, at) : 0;
            ZPackage reply = new ZPackage();
            reply.Write(mode);
            reply.Write(count);
            for (int i = 0; i < count; i++)
            {
                reply.Write(FoundKind[i]);
                reply.Write(FoundAt[i]);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, TellCall, reply);
        }
        catch (System.Exception ex)
        {
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning("The server could not answer an underwater sonar or sea chart. " + ex.Message);
            }
        }
    }

    /// <summary>Finds the nearest sites of a known kind, nearest first: up to 32 within reach for the echo, up to 12 anywhere for a chart.</summary>
    internal static int Search(int mode, Vector3 at)
    {
        Candidates.Clear();
        CandidateKinds.Clear();
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null || zones.m_locationInstances == null)
        {
            return 0;
        }
        bool sonar = mode == SonarMode;
        // The echo reaches 150 metres. A chart has no limit on distance, and the treasure ask
        // filters by its minimum distance instead.
        float limit = mode == SonarMode ? 150f : float.MaxValue;
        int max = sonar ? 32 : 12;
        int count = 0;
        foreach (ZoneSystem.LocationInstance instance in zones.m_locationInstances.Values)
        {
            if (instance.m_location == null)
            {
                continue;
            }
            // A site whose prefab isn't one of the known kinds gives a negative value and is
            // skipped.
            int kind = UnderwaterGearMath.KindOf(instance.m_location.m_prefabName);
            if (kind < 0)
            {
                continue;
            }
            float distance = Utils.DistanceXZ(instance.m_position, at);
            if (distance > limit)
            {
                continue;
            }
            if (mode == TreasureMode && !TreasureSite(kind, distance))
            {
                continue;
            }
            int slot = Candidates.Count;
            Candidates.Add(instance.m_position);
            CandidateKinds.Add(kind);
            // Passing the slot index rather than the position lets Keep sort by distance and still
            // say which candidate each result came from.
            count = UnderwaterGearMath.Keep(Best, Slot, count, max, distance, slot);
        }
        for (int i = 0; i < count; i++)
        {
            FoundAt[i] = Candidates[Slot[i]];
            FoundKind[i] = CandidateKinds[Slot[i]];
        }
        return count;
    }

    private static void Answer(long sender, ZPackage package)
    {
        ZNetPeer server = ZNet.instance != null && !ZNet.instance.IsServer() ? ZNet.instance.GetServerPeer() : null;
        // Only a reply from this client's own server is accepted. The server itself, and any other
        // sender, are ignored.
        if (server == null || sender != server.m_uid)
        {
            return;
        }
        int mode = package.ReadInt();
        // The count is clamped to 32 so that a bad count can't run past the shared arrays.
        int count = Mathf.Clamp(package.ReadInt(), 0, 32);
        for (int i = 0; i < count; i++)
        {
            FoundKind[i] = package.ReadInt();
            FoundAt[i] = package.ReadVector3();
        }
        Heard(mode, count);
    }

    /// <summary>Lays down pins for what was found. The echo tells how many sites, sea chests and ore are near; a chart read in time pins up to three sites, or the one treasure site with its distance and direction, and is used up.</summary>
    private static void Heard(int mode, int count)
    {
        Player player = Player.m_localPlayer;
        Minimap map = Minimap.instance;
        if (player == null || map == null)
        {
            return;
        }
        bool chart = mode != SonarMode;
        bool treasure = mode == TreasureMode;
        // A chart answer that comes after the wait has run out, or when no chart is waiting, is
        // dropped with no pins and no chart used up.
        if (chart && Time.time > _chartUntil)
        {
            return;
        }
        // The echo pins every site it got, a chart pins three and a treasure ask pins one. Sites
        // skipped by PinSite don't count toward these limits.
        int need = treasure ? 1 : chart ? 3 : count;
        int added = 0;
        int first = -1;
        for (int i = 0; i < count && added < need; i++)
        {
            if (PinSite(map, treasure ? TreasureLabel(FoundKind[i]) : Label(FoundKind[i]), FoundAt[i]))
            {
                added++;
                // With need set to 1 for a treasure, the loop stops at the first pin, so first
                // points to the site that was pinned.
                first = i;
            }
        }
        LastMode = mode;
        LastFound = count;
        LastAdded = added;
        if (!chart)
        {
            string reading = count == 0 ? Loc.T("uw_sonar_none") : Loc.T("uw_sonar_found", count);
            int beasts = UnderwaterGuardians.On ? UnderwaterSeaChest.Within(player.transform.position, 150f) : 0;
            string shown = beasts > 0 ? reading + " " + Loc.T("uw_sonar_chests", beasts) : reading;
            int ore = SeaOre.On ? SeaOre.Within(player.transform.position, 150f) : 0;
            player.Message(MessageHud.MessageType.Center, ore > 0 ? shown + " " + Loc.T("uw_sonar_ore", ore) : shown, 0, null);
            return;
        }
        // The answer has come, so the wait is over whatever it says.
        _chartUntil = 0f;
        if (added == 0)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("uw_chart_nothing"), 0, null);
        }
        else if (treasure)
        {
            UseUpChart(player);
            Vector3 to = FoundAt[first] - player.transform.position;
            // This gives kilometres to one decimal place. Worked example: 2345 metres becomes
            // Round(23.45), which is 23, and then 2.3.
            float metres = Mathf.Round(Mathf.Sqrt(to.x * to.x + to.z * to.z) / 100f) / 10f;
            player.Message(MessageHud.MessageType.Center, Loc.T("uw_treasure_read", Label(FoundKind[first]), metres.ToString("0.0", CultureInfo.InvariantCulture), Loc.T("rumour_dir_" + UnderwaterGearMath.Quarters[UnderwaterGearMath.Quarter(to.x, to.z)])), 0, null);
        }
        else
        {
            UseUpChart(player);
            player.Message(MessageHud.MessageType.Center, Loc.T("uw_chart_read", added), 0, null);
        }
        // The read is finished, so the remembered chart is let go.
        _chartBag = null;
        _chartItem = null;
    }

    /// <summary>Takes the chart just read out of the bag it was used from while that bag still holds it, and failing that any chart from the player's inventory.</summary>
    private static void UseUpChart(Player player)
    {
        // The remembered bag is checked again because the chart may have been moved or dropped
        // while the answer was on its way.
        if (_chartBag != null && _chartItem != null && _chartBag.ContainsItem(_chartItem))
        {
            _chartBag.RemoveOneItem(_chartItem);
            return;
        }
        Inventory inventory = player.GetInventory();
        if (inventory == null)
        {
            return;
        }
        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            if (IsChart(items[i]))
            {
                inventory.RemoveOneItem(items[i]);
                return;
            }
        }
    }

    internal static bool IsChart(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null && (item.m_dropPrefab.name == "MP_SeaChart" || item.m_dropPrefab.name == "MP_SeaTreasureChart");
    }

    internal static bool IsTreasureChart(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "MP_SeaTreasureChart";
    }

    /// <summary>Reads a chart: asks where the nearest sites are, and the pins and the chart going down happen when the answer comes, in <see cref="Heard"/>.</summary>
    internal static bool Read(Player player, Inventory bag, ItemDrop.ItemData item)
    {
        if (!ChartsOn || !UnderwaterGear.On)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("uw_chart_off"), 0, null);
            return false;
        }
        if (Time.time < _chartUntil)
        {
            return false;
        }
        // Remembered for the answer while the wait runs.
        _chartBag = bag;
        _chartItem = item;
        // The wait starts before the ask, because on the server Ask calls Heard straight away and
        // Heard checks the wait.
        _chartUntil = Time.time + AnswerWait;
        if (!Ask(IsTreasureChart(item) ? TreasureMode : ChartMode, player.transform.position))
        {
            _chartUntil = 0f;
            _chartBag = null;
            _chartItem = null;
            player.Message(MessageHud.MessageType.Center, Loc.T("uw_chart_nothing"), 0, null);
            return false;
        }
        return true;
    }

    /// <summary>Using a chart from the inventory reads it instead of the game's own use.</summary>
    [HarmonyPatch(typeof(Humanoid), "UseItem"), HarmonyPrefix]
    private static bool ReadChart(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (!IsChart(item))
        {
            return true;
        }
        Player player = __instance as Player;
        if (player == null || player != Player.m_localPlayer)
        {
            return true;
        }
        Read(player, inventory ?? player.GetInventory(), item);
        // Returning false skips the game's own use of the item. A chart is never used in the
        // ordinary way, even when reading it fails.
        return false;
    }

    /// <summary>The pin name for each kind of site, built once from its translation. A kind with no record reads as nothing.</summary>
    internal static string Label(int kind)
    {
        if (kind < 0 || kind >= Labels.Length)
        {
            return "";
        }
        if (Labels[kind] == null)
        {
            // This relies on the Id having at least two characters in front of the part used in
            // the key.
            Labels[kind] = Loc.T("uw_loc_kind_" + UnderwaterPlaces.Id(UnderwaterGearMath.Spots[kind].Name).Substring(2));
        }
        return Labels[kind];
    }

    /// <summary>The pin name for a treasure site of this kind.</summary>
    internal static string TreasureLabel(int kind)
    {
        if (kind < 0 || kind >= TreasureLabels.Length)
        {
            return "";
        }
        if (TreasureLabels[kind] == null)
        {
            // Built from Label, so it shares that kind's translation.
            TreasureLabels[kind] = Loc.T("uw_pin_treasure", Label(kind));
        }
        return TreasureLabels[kind];
    }

    private static readonly string[] Labels = new string[UnderwaterGearMath.Spots.Length];
    private static readonly string[] TreasureLabels = new string[UnderwaterGearMath.Spots.Length];

    /// <summary>The kind a pin with this name was marked under, or -1 when it isn't one of these pins.</summary>
    private static int LabelKind(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return -1;
        }
        // This checks names against every kind, so renaming a label or changing the language can
        // leave older pins unrecognised.
        for (int i = 0; i < Labels.Length; i++)
        {
            if (name == Label(i) || name == TreasureLabel(i))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Adds the pin unless one under the same name is already close by, so a second ping or chart doesn't stack them.</summary>
    private static bool PinSite(Minimap map, string label, Vector3 at)
    {
        // An empty label means the kind is unknown, so no pin is made and the site isn't counted
        // as added.
        if (label.Length == 0)
        {
            return false;
        }

        List<Minimap.PinData> pins = Pins != null ? Pins.Invoke(map) : null;
        if (pins != null)
        {
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData existing = pins[i];
                // A matching pin within 20 metres counts as already placed.
                if (existing != null && existing.m_name == label && Utils.DistanceXZ(existing.m_pos, at) < 20f)
                {
                    return false;
                }
            }
        }

        string name = label;
        map.AddPin(at, Minimap.PinType.Icon3, name, true, false);
        return true;
    }

    /// <summary>How many of the map's pins are found sites.</summary>
    internal static int KnownPins()
    {
        Minimap map = Minimap.instance;
        List<Minimap.PinData> pins = map != null && Pins != null ? Pins.Invoke(map) : null;
        if (pins == null)
        {
            return 0;
        }
        int count = 0;
        for (int i = 0; i < pins.Count; i++)
        {
            if (pins[i] != null && LabelKind(pins[i].m_name) >= 0)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>Takes down every found site's pin, every kind's and the treasure's, by their names (<see cref="PinSite"/>), and says how many went.</summary>
    internal static int ForgetSites()
    {
        Minimap map = Minimap.instance;
        List<Minimap.PinData> pins = map != null && Pins != null ? Pins.Invoke(map) : null;
        if (pins == null)
        {
            return 0;
        }
        List<Minimap.PinData> remove = new List<Minimap.PinData>();
        for (int i = 0; i < pins.Count; i++)
        {
            if (pins[i] != null && LabelKind(pins[i].m_name) >= 0)
            {
                remove.Add(pins[i]);
            }
        }
        foreach (Minimap.PinData pin in remove)
        {
            map.RemovePin(pin);
        }
        return remove.Count;
    }

    /// <summary>The nearest found site's pin to <paramref name="at"/>, or false when there is none.</summary>
    internal static bool NearestKnown(Vector3 at, out Vector3 where, out string name)
    {
        where = Vector3.zero;
        name = null;
        Minimap map = Minimap.instance;
        List<Minimap.PinData> pins = map != null && Pins != null ? Pins.Invoke(map) : null;
        if (pins == null)
        {
            return false;
        }
        float best = float.MaxValue;
        for (int i = 0; i < pins.Count; i++)
        {
            Minimap.PinData pin = pins[i];
            if (pin == null || LabelKind(pin.m_name) < 0)
            {
                continue;
            }
            float distance = Utils.DistanceXZ(pin.m_pos, at);
            if (distance < best)
            {
                best = distance;
                where = pin.m_pos;
                name = pin.m_name;
            }
        }
        return name != null;
    }
}
