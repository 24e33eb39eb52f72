using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// What a pilot suite asks of the game: helpers that drive the live character, its bag and its
/// settings, and wait for the world to settle.
/// </summary>
internal static class PilotKit
{
    /// <summary>
    /// The local player; null before the character spawns, so callers that touch Bag or Me without
    /// a check need a live character.
    /// </summary>
    internal static Player Me => Player.m_localPlayer;
    internal static Inventory Bag => Me.GetInventory();

    /// <summary>
    /// Up to three decimals with invariant culture, so 1.5f gives "1.5" and 2f gives "2" whatever
    /// the machine's locale.
    /// </summary>
    internal static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    // Set a setting, converting the value to the entry's own type when it differs.
    internal static bool Cfg(string section, string key, object value)
    {
        ConfigFile cfg = Plugin.Settings;
        ConfigDefinition def = new(section, key);
        // A missing file or unknown key is logged and reported as false rather than thrown, so a
        // suite can carry on.
        if (cfg == null || !cfg.ContainsKey(def))
        {
            TestPilot.Log("no setting " + section + "/" + key);

            return false;
        }

        ConfigEntryBase e = cfg[def];
        object typed = value;
        // A boxed int given for a float setting would not assign, so the value is converted first;
        // a string that cannot parse to the entry's type throws here.
        if (e.SettingType != value.GetType())
        {
            typed = Convert.ChangeType(value, e.SettingType, CultureInfo.InvariantCulture);
        }

        // Setting BoxedValue raises the entry's change event, so listeners react as they would to
        // an edit.
        e.BoxedValue = typed;

        return true;
    }

    // Set a setting locally and, on a remote pilot, ask the server to set its copy over the
    // admin RPC, then wait up to fifteen seconds for the change to take.
    internal static IEnumerator ServerCfg(string section, string key, object value, Func<bool> took, TestPilot.Check c)
    {
        // The local copy is set first and its result ignored; on a host this is the whole change.
        Cfg(section, key, value);

        if (Remote)
        {
            ConfigDefinition def = new(section, key);
            ZNetPeer server = ZNet.instance.GetServerPeer();
            // Without the setting, a server peer or the routed RPC, nothing is sent, but the loop
            // below still waits on took.
            if (Plugin.Settings != null && Plugin.Settings.ContainsKey(def) && server != null && ZRoutedRpc.instance != null)
            {
                ConfigEntryBase e = Plugin.Settings[def];
                // The same conversion as in Cfg, so the text sent matches the type the server's
                // entry expects.
                object typed = value.GetType() != e.SettingType ? Convert.ChangeType(value, e.SettingType, CultureInfo.InvariantCulture) : value;
                ZPackage pkg = new();
                // The first field is a fixed tag read before section, key and value; the order of
                // these writes is the packet's layout.
                pkg.Write("cysara");
                pkg.Write(section);
                pkg.Write(key);
                // Sent as TOML text so the server parses it with the same converter its config
                // file uses.
                pkg.Write(TomlTypeConverter.ConvertToString(typed, e.SettingType));
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "CysaRa_AdminSet2", new object[] { pkg });
            }

            // The handler is on the server, so the answer follows a round trip.
            for (float w = 0; w < 15 && !took(); w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
        }

        // The note shows whether took held at the end, whether or not the wait timed out.
        c?.Put("set_" + key, value + (took() ? "" : " (did not take)"));
    }

    // Read a setting back.
    internal static object CfgGet(string section, string key)
    {
        ConfigDefinition def = new(section, key);

        // Null both for an unknown key and when no settings are loaded.
        return Plugin.Settings == null || !Plugin.Settings.ContainsKey(def) ? null : Plugin.Settings[def].BoxedValue;
    }

    // Find a prefab by name in the scene's registry.
    internal static GameObject Prefab(string name)
    {
        return ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(name);
    }

    // Build a fresh single item from its prefab, at full durability.
    internal static ItemDrop.ItemData Make(string prefab, int quality = 1)
    {
        GameObject pfb = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop drop = pfb != null ? pfb.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }

        // Cloned so the prefab's shared item data is not changed by the edits below.
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = pfb;
        item.m_quality = quality;
        item.m_stack = 1;
        // Durability is read after quality is set, since the maximum depends on it.
        item.m_durability = item.GetMaxDurability();

        return item;
    }

    // Face the tester a way on the ground plane.
    internal static void Aim(Vector3 way)
    {
        Player p = Me;
        // Flattened so the look stays level; a way that is straight up or down becomes zero and is
        // ignored.
        way.y = 0;
        if (p == null || way.sqrMagnitude < 0.0001f)
        {
            return;
        }

        Quaternion look = Quaternion.LookRotation(way.normalized);
        p.transform.rotation = look;
        Traverse t = Traverse.Create(p);
        // The game keeps its own yaw and pitch fields and would turn the body back from them, so
        // both are set alongside the transform.
        t.Field("m_lookYaw").SetValue(look);
        t.Field("m_lookPitch").SetValue(0f);
        p.SetMouseLook(Vector2.zero);
    }

    // Hand the tester an item.
    internal static ItemDrop.ItemData Give(string prefab, int stack = 1, int quality = 1)
    {
        // Added as a new stack; the return is null when the bag has no room.
        return Bag.AddItem(prefab, stack, quality, 0, 0L, "", true, false);
    }

    // Put an existing item in the tester's bag.
    internal static ItemDrop.ItemData Carry(ItemDrop.ItemData item)
    {
        return item == null || !Bag.AddItem(item) ? null : item;
    }

    internal static void ClearBag()
    {
        Player p = Me;

        // Under the showcase the kept items stay.
        if (PilotShowcase.On)
        {
            ClearBagBut(PilotShowcase.Keeps);
            return;
        }

        // Unequipped before removal so no worn item is left pointing at a removed entry.
        p.UnequipAllItems();
        Bag.RemoveAll();

        // The Loot log's marks belong to the scan they marked, not to the bag.
        LootMarks.Forget(p);
    }

    // Take only the unkept items, unequipping them first.
    internal static void ClearBagBut(Func<ItemDrop.ItemData, bool> keep)
    {
        Player p = Me;
        // Copied to a list because RemoveItem changes the collection being walked.
        foreach (ItemDrop.ItemData item in Bag.GetAllItems().ToList())
        {
            if (keep(item))
            {
                continue;
            }

            if (item.m_equipped)
            {
                p.UnequipItem(item, fromInventoryGui: false);
            }

            Bag.RemoveItem(item);
        }

        LootMarks.Forget(p);
    }

    internal static bool IsCoins(ItemDrop.ItemData item)
    {
        return EquipmentSlots.IsCoins(item);
    }

    // How many of a prefab's item the tester carries.
    internal static int CountOf(string prefab)
    {
        // Throws when ObjectDB is not up; an unknown prefab counts as zero.
        GameObject pfb = ObjectDB.instance.GetItemPrefab(prefab);
        if (pfb == null)
        {
            return 0;
        }

        string name = pfb.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

        // Counted by the shared display name, so every quality of that item is included.
        return Bag.CountItems(name, -1, true);
    }

    // Put a creature beside the tester.
    internal static GameObject Spawn(string prefab, Vector3 at, int level = 1)
    {
        GameObject pfb = Prefab(prefab);
        if (pfb == null)
        {
            return null;
        }

        GameObject go = UnityEngine.Object.Instantiate(pfb, at, Quaternion.identity);
        // Level 1 is left as the prefab gives it.
        if (level > 1)
        {
            Character c = go.GetComponent<Character>();
            if (c != null)
            {
                c.SetLevel(level);
            }
        }

        return go;
    }

    // Move the tester somewhere and wait for it to settle: the position is set a few times over,
    // and when it does not hold the tester is teleported there instead.
    internal static IEnumerator MoveTo(Vector3 at)
    {
        Player p = Me;
        if (p == null)
        {
            yield break;
        }

        Rigidbody body = p.GetComponent<Rigidbody>();
        // Up to three tries of 0.3 s each; physics can push the body back, so a try only counts
        // when it ends within 1.5 m horizontally.
        for (int i = 0; i < 3; i++)
        {
            if (body != null)
            {
                body.velocity = Vector3.zero;
                // Both the rigidbody and the transform are set, since setting only one lets the
                // other pull the character back next step.
                body.position = at;
            }

            p.transform.position = at;
            yield return new WaitForSeconds(0.3f);
            if (Utils.DistanceXZ(p.transform.position, at) < 1.5f)
            {
                yield break;
            }
        }

        // Fall back to the game's own teleport and wait up to eight seconds for it to land.
        p.TeleportTo(at, p.transform.rotation, false);
        // Ends after eight seconds even if the tester has not landed; nothing reports that case.
        for (float w = 0; w < 8 && (p.IsTeleporting() || Utils.DistanceXZ(p.transform.position, at) > 1.5f); w += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }
    }

    // A spot ahead of the tester, and to one side, set on the solid ground there when it can be
    // found.
    internal static Vector3 Ahead(float metres, float side = 0)
    {
        Transform view = Me.transform;
        // Without solid ground found the spot keeps the tester's own height.
        Vector3 spot = view.position + (view.forward * metres) + (view.right * side);

        // The 0.3 m lift keeps a spawned object from starting inside the ground.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out float high, 1000))
        {
            spot.y = high + 0.3f;
        }

        return spot;
    }

    // Remove an object: a networked one is claimed first and then destroyed through its view.
    internal static void Remove(GameObject go)
    {
        if (go == null)
        {
            return;
        }

        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid())
        {
            // Only the owner may destroy a networked object, so ownership is taken first.
            nv.ClaimOwnership();
            nv.Destroy();
        }
        else
        {
            UnityEngine.Object.Destroy(go);
        }
    }

    // A hit from an attacker with the given slash and blunt damage.
    internal static HitData Hit(Character attacker, float slash, float blunt = 0, HitData.HitType type = HitData.HitType.PlayerHit)
    {
        HitData h = new();
        h.m_damage.m_slash = slash;
        h.m_damage.m_blunt = blunt;
        h.m_hitType = type;
        h.m_point = attacker != null ? attacker.transform.position : Vector3.zero;
        h.m_dir = Vector3.forward;
        h.SetAttacker(attacker);
        return h;
    }

    // The health the tester's food gives, read off the game's own total.
    internal static float FoodHealth(Player p)
    {
        // The method writes health, stamina and eitr into out parameters; reflection returns them
        // in this array, and the first is health.
        object[] args = { 0f, 0f, 0f };
        AccessTools.Method(typeof(Player), "GetTotalFoodValue").Invoke(p, args);

        return (float)args[0];
    }

    // A tester that is not the server.
    internal static bool Remote => ZNet.instance != null && !ZNet.instance.IsServer();

    /// <summary>
    /// Sets the placement cost cheat and returns its earlier state so a caller can restore it.
    /// </summary>
    internal static bool NoCost(bool on)
    {
        Player p = Me;
        if (p == null)
        {
            return false;
        }

        bool was = p.NoCostCheat();
        Traverse.Create(p).Field("m_noPlacementCost").SetValue(on);

        return was;
    }

    // The objects in the zone of a point that have no instance in the scene yet, at most thirty.
    internal static string Blocking(Vector3 at)
    {
        if (ZDOMan.instance == null || ZNetScene.instance == null)
        {
            return "";
        }

        List<ZDO> near = new();
        // A distance of 1 covers the zone of the point and its neighbours.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1, 0, false), near, null);
        List<string> missing = new();
        foreach (ZDO zdo in near)
        {
            GameObject pfb = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // A ZDO whose prefab is known but has no instance is what keeps the area from counting
            // as ready.
            if (pfb != null && ZNetScene.instance.FindInstance(zdo) == null)
            {
                missing.Add(pfb.name + " owner " + zdo.GetOwner() + " at " + zdo.GetPosition().ToString("F0"));
            }
        }

        // Capped at thirty so a crowded zone does not flood the log.
        return string.Join(" | ", missing.Take(30).ToArray());
    }

    // Wait for a teleport to finish, and log what holds the landing when it does not.
    internal static IEnumerator Settle(float most = 60f)
    {
        Player p = Me;
        // Polls every half second; a missing player ends the wait at once.
        for (float w = 0; w < most && p != null && p.IsTeleporting(); w += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }

        if (p != null && p.IsTeleporting())
        {
            Vector3 to = Traverse.Create(p).Field("m_teleportTargetPos").GetValue<Vector3>();
            // Still teleporting after the limit: the target and what has not loaded are logged for
            // diagnosis.
            TestPilot.Log("the tester is still teleporting after " + most + " s, to " + to.ToString("F0") + ", area ready " + ZNetScene.instance.IsAreaReady(to) + ", not loaded: " + Blocking(to));
        }
    }

    // A tester still stuck in a teleport reports that as the finding.
    internal static bool Grounded(TestPilot.Check c)
    {
        Player p = Me;
        if (p == null || !p.IsTeleporting())
        {
            return true;
        }

        Vector3 to = Traverse.Create(p).Field("m_teleportTargetPos").GetValue<Vector3>();
        c.Put("stuck_teleport_to", to.ToString("F0"));
        // Read from the private target field, since the player exposes no getter for it.
        c.Put("stuck_area_ready", ZNetScene.instance.IsAreaReady(to));
        c.Put("stuck_not_loaded", Blocking(to));
        // Fails the check so later hits are not blamed on the mod while the tester cannot be
        // reached.
        c.Fail("the tester is stuck in a teleport, so nothing can hit them; see stuck_not_loaded for what holds the landing");

        return false;
    }

    // Wait a number of frames.
    internal static IEnumerator Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            yield return null;
        }

        if (Remote)
        {
            // On a remote pilot the change lands over the connection, so wait a moment longer.
            yield return new WaitForSecondsRealtime(1.5f);
        }
    }

    // On a remote pilot, hand a spawned object's ownership to the server. False if it is gone,
    // its view is not valid, or there is no server peer.
    internal static bool HandToServer(GameObject go)
    {
        if (!Remote || go == null)
        {
            return false;
        }

        ZNetView nv = go.GetComponent<ZNetView>();
        ZNetPeer server = ZNet.instance.GetServerPeer();
        if (nv == null || !nv.IsValid() || server == null)
        {
            return false;
        }

        // Sets the owner on the ZDO only; the server takes over simulating it once the change
        // syncs.
        nv.GetZDO().SetOwner(server.m_uid);

        return true;
    }

    internal static IEnumerator Seconds(float s)
    {
        yield return new WaitForSeconds(s);
    }

    // The tooltip an item shows in the game.
    internal static string Tooltip(ItemDrop.ItemData item)
    {
        return ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel, -1, false);
    }

    // Text localised and cleared of its markup.
    internal static string Plain(string s)
    {
        if (s == null)
        {
            return "";
        }

        if (Localization.instance != null)
        {
            s = Localization.instance.Localize(s);
        }

        // Strips rich text tags; text holding a bare '<' up to a later '>' loses that span too.
        return Regex.Replace(s, "<[^>]*>", "");
    }

    internal static List<T> Near<T>(Vector3 at, float radius) where T : Component
    {
        List<T> all = new();
        // Scans every live object of the type, so this is costly in large scenes.
        foreach (T c in UnityEngine.Object.FindObjectsOfType<T>())
        {
            if (c != null && Vector3.Distance(c.transform.position, at) <= radius)
            {
                all.Add(c);
            }
        }

        return all;
    }

    internal static void Heal(Player p)
    {
        p.SetHealth(p.GetMaxHealth());
    }
}
