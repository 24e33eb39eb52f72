/*
 * Fits upgrades to a longship and keeps the whole fitting state on the boat's zdo: parts as bits,
 * toggles as flags, storage steps, tint, sail pattern, shield scheme, brazier fuel, boost state
 * and a record of what was paid. The local player's Interact either moves the shared Selected menu
 * row or acts on that row. Buying pays first and then sends an install request, while fitted parts
 * send toggles or cycles. Every change goes through Send to the boat's owner, whose OnRpc runs
 * Apply against the zdo; a refused paid change is answered with RpcNo so OnRefused hands the items
 * back. Refund later turns the paid record and brazier fuel into crates. Sail patterns are
 * gathered lazily from other hulls and banners, and map markers carry a pipe-separated code of the
 * boat's state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content;

// Longship upgrades: parts a plain VikingShip can be fitted with, bought with
// materials and gated by the Sailing skill. What a boat has is kept on its zdo,
// changed through an rpc to the owner, and what was paid for it is given back
// in crates when the boat is lost or taken apart.
internal static class ShipKit
{
    /// <summary>
    /// Only boats whose prefab name matches this get rows from ExtraRows; the other checks go
    /// through the rig's Longship flag.
    /// </summary>
    internal const string LongshipPrefab = "VikingShip";

    // zdo keys
    internal const string BitsKey = "MP_lsu";
    /// <summary>
    /// Holds the FlagMastDown, FlagLampOff and FlagTentStruck bits; OpToggle flips one of them with
    /// XOR, and a flag only counts while its part is fitted.
    /// </summary>
    internal const string FlagsKey = "MP_lsu_flags";
    /// <summary>
    /// Storage is counted in steps rather than by a single bit; every reader clamps it to
    /// 0..MaxStorage.
    /// </summary>
    internal const string StoreKey = "MP_lsu_store";
    internal const string TintKey = "MP_lsu_tint";
    internal const string PatternKey = "MP_lsu_pattern";
    /// <summary>
    /// Cores fed into the brazier, from 0 to MaxFuel; Refund turns whatever is left into surtling
    /// cores.
    /// </summary>
    internal const string FuelKey = "MP_lsu_fuel";

    // What was built into this boat and paid for, one "item:amount" each joined
    // with ';'.
    internal const string PaidKey = "MP_lsu_paid";
    /// <summary>
    /// Index into ShieldSchemes, cycled by OpShields and clamped by each reader.
    /// </summary>
    internal const string ShieldKey = "MP_lsu_shields";

    // rpc
    internal const string Rpc = "MP_ShipKit";
    /// <summary>
    /// Sent back to the requesting peer with only the paid record, so OnRefused can return the
    /// items.
    /// </summary>
    internal const string RpcNo = "MP_ShipKitNo";

    // part bits
    internal const int Mast = 0;
    internal const int Lantern = 1;
    internal const int Sails = 2;
    internal const int Tent = 3;
    internal const int Shields = 4;
    internal const int Storage = 5;
    internal const int Brazier = 6;
    /// <summary>
    /// Highest part index OpInstall accepts while Living Water is on; with it off the limit is
    /// Brazier, so parts 7 to 12 can only be installed then.
    /// </summary>
    internal const int LastPart = 12;

    /// <summary>
    /// Flag values are single bits, so OpToggle can pass one as its argument and the owner can XOR
    /// it in.
    /// </summary>
    internal const int FlagMastDown = 1 << 0;

    internal const int FlagLampOff = 1 << 1;
    internal const int FlagTentStruck = 1 << 2;

    // rpc ops
    internal const int OpInstall = 1;

    internal const int OpToggle = 2;
    internal const int OpTint = 3;
    internal const int OpPattern = 4;
    internal const int OpFeed = 5;

    /// <summary>
    /// Brazier capacity; Feed on the sender and OpFeed on the owner both refuse once the fuel
    /// reaches this count.
    /// </summary>
    internal const int MaxFuel = 10;

    // storage steps: 0 = none, 1 = hold, 2 = grown
    internal const int MaxStorage = 2;

    // rpc op
    internal const int OpShields = 7;

    // boost zdo keys
    internal const string BoostKey = "MP_boost";

    /// <summary>
    /// Seconds of burn still left; ToggleBoost lets boosting start with no cores aboard while this
    /// is above zero.
    /// </summary>
    internal const string BurnKey = "MP_boost_left";
    /// <summary>
    /// The booster's Sailing factor from 0 to 1, stored alongside the boost switch.
    /// </summary>
    internal const string SkillKey = "MP_boost_skill";
    internal const int OpBoost = 6;

    /// <summary>
    /// Master switch; On treats an entry that is not set up yet as off.
    /// </summary>
    internal static Synced<bool> Enabled;

    /// <summary>
    /// Upper bound for the stored pattern index when OpPattern receives an explicit value.
    /// </summary>
    internal const int MaxPattern = 63;

    /// <summary>
    /// Set only once ZNetScene exists, so calls made before the scene loads return early and the
    /// next call tries again.
    /// </summary>
    private static bool _patternsBuilt;
    private static string _coreShared;
    internal const string CoreItem = "SurtlingCore";

    // The menu row the local player has selected
    internal static int Selected;

    /// <summary>
    /// Multiplier on every material amount, read through Scale, which uses 1 when the entry is
    /// missing.
    /// </summary>
    internal static Synced<float> CostScale;
    internal static Synced<bool> ShieldPaint;
    internal static Synced<bool> BoostEnabled;
    internal static Synced<float> BoostSeconds;
    internal static Synced<float> BoostStrength;

    internal static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> BoostKeyEntry;
    internal static bool On => Enabled is { Value: true };
    internal static bool BoostOn => BoostEnabled is { Value: true };

    /// <summary>
    /// Sailing level for the second storage step; the first step uses Levels[Storage], which is 20.
    /// </summary>
    private const int SecondHoldLevel = 40;

    internal static bool ShieldPaintOn => On && ShieldPaint is { Value: true };

    // ---- zdo ----------------------------------------------------------------

    internal static int NextShields(int scheme)
        => (Mathf.Clamp(scheme, 0, ShieldSchemes.Length - 1) + 1) % ShieldSchemes.Length;

    // null leaves the shields painted as before
    internal static Color[] ShieldColours(ZDO zdo)
        => zdo != null && ShieldPaintOn && Has(zdo.GetInt(BitsKey), Shields)
            ? ShieldSchemes[Mathf.Clamp(zdo.GetInt(ShieldKey), 0, ShieldSchemes.Length - 1)]
            : null;

    // Rows the menu lists: all of them only when Living Water is on,
    // otherwise the first eight.
    internal static int Rows => LivingWater.On ? RowPart.Length : 8;

    /// <summary>
    /// Tests bit number part of bits; part numbers line up with the Costs, Levels and RowPart
    /// tables, e.g. Has(37, Sails) is true because 37 = 1 + 4 + 32.
    /// </summary>
    internal static bool Has(int bits, int part) => (bits & (1 << part)) != 0;

    /// <summary>
    /// Clamps the stored index into the current list before stepping, so an index left over from a
    /// longer list still steps cleanly; with five patterns, 4 wraps to 0.
    /// </summary>
    internal static int NextPattern(ZDO zdo)
    {
        int count = PatternCount();
        return (Mathf.Clamp(zdo.GetInt(PatternKey), 0, count - 1) + 1) % count;
    }

    internal static int PatternCount()
    {
        BuildPatterns();
        // Never returns zero, so the modulo in NextPattern cannot divide by zero before any
        // pattern is found.
        return Mathf.Max(1, Patterns.Count);
    }

    // null for the boat's own sail and for any index out of range
    internal static Texture PatternTexture(int index)
    {
        BuildPatterns();
        // Index 0 is the boat's own sail and yields null, as does any index past the list.
        return index > 0 && index < Patterns.Count ? Patterns[index] : null;
    }

    internal static Texture PatternNamed(string name)
    {
        BuildPatterns();
        int at = PatternNames.IndexOf(name);
        // at > 0 rules out "own" at index 0 and the -1 that IndexOf returns for an unknown name.
        return at > 0 && at < Patterns.Count ? Patterns[at] : null;
    }

    // ---- pattern list ------------------------------------------------------

    private static void BuildPatterns()
    {
        if (_patternsBuilt || ZNetScene.instance == null)
        {
            return;
        }

        _patternsBuilt = true;
        // Names and textures are added in pairs, so a name's index is its texture's index;
        // PatternNamed and PatternLabel rely on that.
        Patterns.Clear();
        PatternNames.Clear();
        // Slot 0 holds a null texture that stands for the boat keeping its own sail.
        Patterns.Add(null);
        PatternNames.Add("own");

        // The sails of the other hulls
        foreach (string source in PatternSources)
        {
            // A hull prefab that is missing or has no sail texture is skipped, which moves every
            // later entry down one index.
            GameObject hull = ZNetScene.instance.GetPrefab(source);
            Ship ship = hull != null ? hull.GetComponent<Ship>() : null;
            Texture cloth = ship != null ? SailTexture(ship) : null;
            if (cloth != null)
            {
                Patterns.Add(cloth);
                // Any source other than Karve is labelled drakkar.
                PatternNames.Add(source == "Karve" ? "karve" : "drakkar");
            }
        }

        // Unity's built-in white texture serves as the plain cloth.
        Patterns.Add(Texture2D.whiteTexture);
        PatternNames.Add("plain");

        // The eleven banners
        for (int design = 1; design <= 11; design++)
        {
            // Banner prefabs use two-digit names, piece_banner01 to piece_banner11, while their
            // pattern names drop the padding, banner1 to banner11.
            GameObject banner = ZNetScene.instance.GetPrefab(
                "piece_banner" + design.ToString("00", CultureInfo.InvariantCulture));
            Texture cloth = banner != null ? BannerTexture(banner) : null;
            if (cloth != null)
            {
                Patterns.Add(cloth);
                PatternNames.Add("banner" + design.ToString(CultureInfo.InvariantCulture));
            }
        }

        Plugin.Log.LogInfo(
            "Longship upgrades found " + Patterns.Count
            + " sail patterns: " + string.Join(", ", PatternNames.ToArray()) + ".");
    }

    private static Texture SailTexture(Ship ship)
    {
        // Returns the main texture of the first sail renderer that has one, in the order
        // SailRenderers finds them.
        foreach (Renderer renderer in SailRenderers(ship))
        {
            Material material = renderer.sharedMaterial;
            if (material != null && material.HasProperty("_MainTex") && material.mainTexture != null)
            {
                return material.mainTexture;
            }
        }

        return null;
    }

    // The banner's cloth is the texture whose name says banner.
    private static Texture BannerTexture(GameObject banner)
    {
        // Inactive children are searched too; the first material whose main texture name contains
        // banner, in any case, wins.
        foreach (Renderer renderer in banner.GetComponentsInChildren<Renderer>(true))
        {
            Material material = renderer != null ? renderer.sharedMaterial : null;
            if (material != null
                && material.HasProperty("_MainTex")
                && material.mainTexture != null
                && material.mainTexture.name.IndexOf("banner", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return material.mainTexture;
            }
        }

        return null;
    }

    internal static List<Renderer> SailRenderers(Ship ship)
    {
        var found = new List<Renderer>();
        // Returns an empty list rather than null, so callers can loop without a check.
        if (ship == null)
        {
            return found;
        }

        GameObject sail = ship.m_sailObject;
        if (sail != null)
        {
            // Particle, line and trail renderers under the sail object are left out, so only mesh
            // renderers are returned.
            foreach (Renderer renderer in sail.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null
                    && renderer is not ParticleSystemRenderer
                    && renderer is not LineRenderer
                    && renderer is not TrailRenderer)
                {
                    found.Add(renderer);
                }
            }
        }

        // Otherwise a skinned mesh named sail under the mast
        if (found.Count == 0 && ship.m_mastObject != null)
        {
            // Fallback used only when m_sailObject gave no renderers.
            foreach (SkinnedMeshRenderer skinned in ship.m_mastObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skinned != null && skinned.name.IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    found.Add(skinned);
                }
            }
        }

        return found;
    }

    // The surtling core's shared name, looked up once
    internal static string CoreShared()
    {
        // Only a found name is cached; the fallback token below is returned uncached, so a later
        // call tries again once ObjectDB is up.
        if (_coreShared != null)
        {
            return _coreShared;
        }

        GameObject prefab = ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(CoreItem) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop != null)
        {
            _coreShared = drop.m_itemData.m_shared.m_name;
        }

        return _coreShared ?? "$item_surtlingcore";
    }

    // Extra inventory rows a longship's hold gets from its storage steps and
    // the cargo chest.
    internal static int ExtraRows(GameObject root)
    {
        if (root == null || Utils.GetPrefabName(root) != LongshipPrefab)
        {
            return 0;
        }

        ZNetView view = root.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo == null)
        {
            return 0;
        }

        // Example: two storage steps plus a cargo chest on a boat not built at the shipyard give 3
        // extra rows.
        int rows = Mathf.Clamp(zdo.GetInt(StoreKey), 0, MaxStorage);
        // Part 10 is the cargo chest; it adds a row only while Living Water is on, and not on
        // boats ShipyardShip reports as built there.
        if (LivingWater.On && Has(zdo.GetInt(BitsKey), 10)
            && !ShipyardShip.Built(zdo))
        {
            rows++;
        }

        return rows;
    }

    // Extra deck weight from the fitted parts
    internal static int DeckWeight(Ship craft)
    {
        if (craft == null || !On)
        {
            return 0;
        }

        ZNetView view = craft.GetComponent<ZNetView>();
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null)
        {
            return 0;
        }

        // Points: pitched tent 4, brazier 2, lantern 1, each storage step 3, lowered mast minus 4;
        // e.g. pitched tent, lantern, two steps and mast down give 4 + 1 + 6 - 4 = 7.
        int bits = zdo.GetInt(BitsKey);
        int flags = zdo.GetInt(FlagsKey);
        int points = 0;
        // A struck tent adds no weight.
        if (Has(bits, Tent) && (flags & FlagTentStruck) == 0)
        {
            points += 4;
        }

        if ((bits & (1 << Brazier)) != 0)
        {
            points += 2;
        }

        if ((bits & (1 << Lantern)) != 0)
        {
            points += 1;
        }

        points += 3 * Mathf.Clamp(zdo.GetInt(StoreKey), 0, MaxStorage);
        // a lowered mast takes weight off
        if ((bits & (1 << Mast)) != 0 && (flags & FlagMastDown) != 0)
        {
            points -= 4;
        }

        // Floored at zero, so a lowered mast on an otherwise bare boat cannot bring the total
        // below nothing.
        return Mathf.Max(0, points);
    }

    // Fitted shields soften hits on the hull.
    internal static float ShieldFactor(WearNTear wear, HitData hit, out float pierce)
    {
        // pierce is set before any early return so every path leaves it assigned; 1 means no
        // change.
        pierce = 1f;
        if (!On || wear == null || hit == null)
        {
            return 1f;
        }

        ShipKitRig rig = wear.GetComponent<ShipKitRig>();
        if (rig == null || !rig.Longship || !rig.Installed(Shields))
        {
            return 1f;
        }

        // With shields fitted the result is a fixed 0.7 and pierce 0.5, whatever the hit.
        pierce = 0.5f;
        return 0.7f;
    }

    internal static bool MastDown(Ship ship)
    {
        if (!On || ship == null)
        {
            return false;
        }

        ShipKitRig rig = ship.GetComponent<ShipKitRig>();
        // Reads the rig's state rather than the zdo flag directly.
        return rig != null && rig.MastIsDown;
    }

    // The player's Sailing level, floored; -1 when the skill is not active.
    internal static int SailingLevel(Player player)
    {
        // Returns -1 as well when the Sailing id is 0; callers read -1 as no level gate and no
        // skill gain. Example: level 24.9 floors to 24.
        return player == null || !MidgardSkills.SailingActive || MidgardSkills.Sailing == 0
            ? -1
            : Mathf.FloorToInt(player.GetSkillLevel(MidgardSkills.Sailing));
    }

    // ---- placement and menu -------------------------------------------------

    // The second storage step has its own level and cost.
    private static int LevelFor(int part, int storeLevel)
        => part == Storage && storeLevel >= 1 ? SecondHoldLevel : Levels[part];

    /// <summary>
    /// Mirrors LevelFor: the second step charges SecondHold instead of Costs[Storage].
    /// </summary>
    private static Need[] CostFor(int part, int storeLevel)
        => part == Storage && storeLevel >= 1 ? SecondHold : Costs[part];

    // ---- costs --------------------------------------------------------------

    // The configured cost scale; zero makes everything free
    private static float Scale()
    {
        if (CostScale == null)
        {
            return 1f;
        }

        // Clamped to 0..3; zero or below makes every part free.
        return Mathf.Clamp(CostScale.Value, 0f, 3f);
    }

    private static int Amount(Need need)
    {
        float scale = Scale();
        if (scale <= 0f)
        {
            return 0;
        }

        // Rounds to the nearest whole amount but never below 1; e.g. 10 at scale 1.5 gives 15, and
        // 1 at scale 0.2 rounds to 0 and is raised to 1.
        return Mathf.Max(1, Mathf.RoundToInt(need.Amount * scale));
    }

    private static ItemDrop.ItemData.SharedData Shared(string item)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        // Null when ObjectDB is not ready or the item is unknown; callers then skip that material
        // entirely.
        return drop != null ? drop.m_itemData?.m_shared : null;
    }

    private static string Localize(string text)
    {
        return Localization.instance == null ? text : Localization.instance.Localize(text);
    }

    // The boat's hold, only when this client owns the boat
    private static Inventory HoldFor(ShipKitRig rig)
    {
        // Only the owner's client sees the hold here, so a crew member who does not own the boat
        // pays from their own inventory alone.
        if (rig == null || rig.Hold == null || rig.View == null || !rig.View.IsValid() || !rig.View.IsOwner())
        {
            return null;
        }

        return rig.Hold.GetInventory();
    }

    private static int Have(Player player, ShipKitRig rig, string shared)
    {
        int count = player.GetInventory().CountItems(shared);
        Inventory hold = HoldFor(rig);
        if (hold != null)
        {
            count += hold.CountItems(shared);
        }

        return count;
    }

    private static string CostLine(Player player, ShipKitRig rig, Need[] cost)
    {
        if (Scale() <= 0f)
        {
            return Loc.T("shipkit_free");
        }

        var parts = new List<string>();
        foreach (Need need in cost)
        {
            ItemDrop.ItemData.SharedData shared = Shared(need.Item);
            if (shared == null)
            {
                continue;
            }

            int amount = Amount(need);
            int have = Have(player, rig, shared.m_name);
            // Green when the player and hold together cover the amount, red otherwise.
            string colour = have >= amount ? "#9fd28a" : "#e88a7a";
            // Counts above 9999 are shown as 9999.
            parts.Add("<color=" + colour + ">" + Localize(shared.m_name) + " "
                + Mathf.Min(have, 9999).ToString() + "/" + amount.ToString() + "</color>");
        }

        return Loc.T("shipkit_cost", string.Join(", ", parts.ToArray()));
    }

    // Takes the cost from the player first and the rest from the hold
    private static bool Pay(Player player, ShipKitRig rig, Need[] cost, out string paid)
    {
        paid = "";
        // When free, nothing is taken and paid stays empty, so the owner records nothing to
        // refund.
        if (Scale() <= 0f)
        {
            return true;
        }

        // Every material is checked before any is taken, so a shortfall leaves both inventories
        // untouched.
        var missing = new List<string>();
        foreach (Need need in cost)
        {
            ItemDrop.ItemData.SharedData shared = Shared(need.Item);
            if (shared == null)
            {
                continue;
            }

            int amount = Amount(need);
            int have = Have(player, rig, shared.m_name);
            if (have < amount)
            {
                // Each entry names how many more of that material are needed.
                missing.Add(Localize(shared.m_name) + " " + (amount - have).ToString());
            }
        }

        if (missing.Count > 0)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("shipkit_short", string.Join(", ", missing.ToArray())));
            return false;
        }

        var record = new StringBuilder();
        Inventory inventory = player.GetInventory();
        Inventory hold = HoldFor(rig);
        foreach (Need need in cost)
        {
            ItemDrop.ItemData.SharedData shared = Shared(need.Item);
            if (shared == null)
            {
                continue;
            }

            int amount = Amount(need);
            // Example: 10 FineWood needed, with 6 on the player and 5 in the hold, takes 6 from
            // the player and 4 from the hold.
            int fromPlayer = Mathf.Min(amount, inventory.CountItems(shared.m_name));
            if (fromPlayer > 0)
            {
                inventory.RemoveItem(shared.m_name, fromPlayer);
            }

            int fromHold = amount - fromPlayer;
            // Without an owned hold, Have counted the player alone, so fromPlayer already covers
            // the amount and this stays zero.
            if (fromHold > 0 && hold != null)
            {
                hold.RemoveItem(shared.m_name, fromHold);
            }

            if (record.Length > 0)
            {
                record.Append(';');
            }

            // The record uses prefab names rather than shared names, so ReadPaid and GiveBack can
            // look the prefabs up again; e.g. "FineWood:10;IronNails:10".
            record.Append(need.Item).Append(':').Append(amount.ToString(CultureInfo.InvariantCulture));
        }

        paid = record.ToString();
        return true;
    }

    // The record Pay writes for this cost
    private static string PaidFor(Need[] cost)
    {
        if (Scale() <= 0f)
        {
            return "";
        }

        // Same skips, order and scaled amounts as Pay, so the owner can rebuild the record from
        // the cost alone.
        var record = new StringBuilder();
        foreach (Need need in cost)
        {
            if (Shared(need.Item) == null)
            {
                continue;
            }

            if (record.Length > 0)
            {
                record.Append(';');
            }

            record.Append(need.Item).Append(':').Append(Amount(need).ToString(CultureInfo.InvariantCulture));
        }

        return record.ToString();
    }

    internal static List<KeyValuePair<string, int>> ReadPaid(string paid)
    {
        var entries = new List<KeyValuePair<string, int>>();
        if (string.IsNullOrEmpty(paid))
        {
            return entries;
        }

        // Entries with no name before the colon, or a non-numeric or non-positive amount, are
        // skipped; e.g. "Iron:5;bad;Stone:0" yields only Iron 5.
        foreach (string entry in paid.Split(';'))
        {
            int colon = entry.IndexOf(':');
            if (colon > 0
                && int.TryParse(entry.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount)
                && amount > 0)
            {
                entries.Add(new KeyValuePair<string, int>(entry.Substring(0, colon), amount));
            }
        }

        return entries;
    }

    private static void GiveBack(Player player, string paid)
    {
        if (player == null || string.IsNullOrEmpty(paid) || ObjectDB.instance == null)
        {
            return;
        }

        foreach (KeyValuePair<string, int> entry in ReadPaid(paid))
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(entry.Key);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }

            int left = entry.Value;
            while (left > 0)
            {
                // Hands back stacks no larger than the item's max stack; e.g. 25 with a max of 10
                // goes as 10, 10 and 5.
                int stack = Mathf.Min(left, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                // A stack the inventory cannot take is dropped one unit above the player.
                if (!player.GetInventory().AddItem(prefab, stack))
                {
                    ItemDrop.ItemData loose = drop.m_itemData.Clone();
                    loose.m_stack = stack;
                    ItemDrop.DropItem(loose, stack, player.transform.position + Vector3.up, Quaternion.identity);
                }

                left -= stack;
            }
        }
    }

    // ---- crew rpcs ----------------------------------------------------------

    private static void Send(ShipKitRig rig, int op, int arg, string paid, float skill = 0f)
    {
        // The write order op, arg, paid, skill must match the read order in OnRpc.
        var pkg = new ZPackage();
        pkg.Write(op);
        pkg.Write(arg);
        pkg.Write(paid ?? "");
        pkg.Write(skill);
        // With no target peer the call goes to the object's owner, which applies it through OnRpc.
        rig.View.InvokeRPC(Rpc, pkg);
    }

    // Applied by the owner; a refused change sends what was paid back to the sender
    internal static void OnRpc(ShipKitRig rig, long sender, ZPackage pkg)
    {
        if (rig == null || rig.View == null || !rig.View.IsValid() || pkg == null)
        {
            return;
        }

        int op = pkg.ReadInt();
        int arg = pkg.ReadInt();
        string paid = pkg.ReadString();
        float skill = pkg.ReadSingle();
        // A call reaching a client that is not the owner, and a change Apply rejects, both count
        // as refused.
        if (!rig.View.IsOwner() || !Apply(rig, rig.View.GetZDO(), op, arg, paid, skill))
        {
            // Only calls that carried a payment get a reply; a refused free toggle is simply
            // dropped.
            if (!string.IsNullOrEmpty(paid))
            {
                var refusal = new ZPackage();
                refusal.Write(paid);
                // Addressed to the sender alone, so only that client gets the items back.
                rig.View.InvokeRPC(sender, RpcNo, refusal);
            }
        }
    }

    internal static void OnRefused(ShipKitRig rig, long sender, ZPackage pkg)
    {
        // Items go to whichever player is local on the receiving client.
        Player player = Player.m_localPlayer;
        if (pkg == null || player == null)
        {
            return;
        }

        GiveBack(player, pkg.ReadString());
        player.Message(MessageHud.MessageType.Center, Loc.T("shipkit_refused"));
    }

    private static bool Apply(ShipKitRig rig, ZDO zdo, int op, int arg, string paid, float skill)
    {
        if (zdo == null)
        {
            return false;
        }

        int bits = zdo.GetInt(BitsKey);
        switch (op)
        {
            case OpInstall:
                // The owner repeats the range, prerequisite and duplicate checks against its own
                // zdo, using the part range for the current Living Water setting.
                if (!On || !rig.Longship || arg < 0 || arg > (LivingWater.On ? LastPart : Brazier))
                {
                    return false;
                }

                // kraken plate needs the iron fittings first
                if (arg == 8 && !Has(bits, 7))
                {
                    return false;
                }

                // Parts that ShipyardShip reports for this boat cannot be bought here.
                if (ShipyardShip.YardPart(zdo, arg))
                {
                    return false;
                }

                // The cost is picked from the store level before it is raised below, so it matches
                // the step the buyer paid for.
                Need[] cost = CostFor(arg, zdo.GetInt(StoreKey));
                if (arg == Storage)
                {
                    int store = zdo.GetInt(StoreKey);
                    if (store >= MaxStorage)
                    {
                        return false;
                    }

                    // The storage bit in BitsKey is set below as well, on every step.
                    zdo.Set(StoreKey, store + 1);
                }
                else
                {
                    if (Has(bits, arg))
                    {
                        return false;
                    }

                    // Lantern and tent both need the mast fitted first.
                    if ((arg == Lantern || arg == Tent) && !Has(bits, Mast))
                    {
                        return false;
                    }
                }

                zdo.Set(BitsKey, bits | (1 << arg));
                // The refund record is rebuilt from the owner's own cost table and scale; the
                // sender's string only decides whether anything is recorded, so free installs
                // record nothing.
                string owed = string.IsNullOrEmpty(paid) ? "" : PaidFor(cost);
                if (!string.IsNullOrEmpty(owed))
                {
                    string before = zdo.GetString(PaidKey);
                    // Entries are appended, so a boat with several parts carries one long
                    // ';'-joined list that ReadPaid splits again.
                    zdo.Set(PaidKey, string.IsNullOrEmpty(before) ? owed : before + ";" + owed);
                }

                return true;

            case OpToggle:
            {
                // Maps the flag to the part it belongs to; any other argument, including two flags
                // combined, is refused.
                int part = arg == FlagTentStruck ? Tent
                    : arg == FlagLampOff ? Lantern
                    : arg == FlagMastDown ? Mast
                    : -1;
                if (!On || part < 0 || !Has(bits, part))
                {
                    return false;
                }

                // Example: flags 0 with FlagLampOff gives 2, and toggling again gives 0.
                zdo.Set(FlagsKey, zdo.GetInt(FlagsKey) ^ arg);
                return true;
            }

            case OpTint:
                if (!On || !Has(bits, Sails))
                {
                    return false;
                }

                // Steps through the seven tints and wraps, e.g. 6 back to 0.
                zdo.Set(TintKey, (Mathf.Clamp(zdo.GetInt(TintKey), 0, Tints.Length - 1) + 1) % Tints.Length);
                return true;

            case OpPattern:
                if (!On || !Has(bits, Sails))
                {
                    return false;
                }

                // A positive arg is an explicit index plus one chosen by the sender; 0 asks the
                // owner to step to its own next pattern. Example: arg 4 stores 3.
                zdo.Set(PatternKey, arg > 0 ? Mathf.Clamp(arg - 1, 0, MaxPattern) : NextPattern(zdo));
                return true;

            case OpFeed:
            {
                if (!On || !Has(bits, Brazier))
                {
                    return false;
                }

                int fuel = zdo.GetInt(FuelKey);
                if (fuel >= MaxFuel)
                {
                    return false;
                }

                // Each feed adds one core; the core itself was already taken by Feed on the
                // sender.
                zdo.Set(FuelKey, fuel + 1);
                return true;
            }

            case OpShields:
                if (!ShieldPaintOn || !Has(bits, Shields))
                {
                    return false;
                }

                zdo.Set(ShieldKey, NextShields(zdo.GetInt(ShieldKey)));
                return true;

            case OpBoost:
                // Switching off is always accepted; switching on needs the boost setting.
                if (arg == 1 && !BoostOn)
                {
                    return false;
                }

                zdo.Set(BoostKey, arg == 1);
                zdo.Set(SkillKey, Mathf.Clamp01(skill));
                return true;

            default:
                return false;
        }
    }

    // ---- player dialogue ----------------------------------------------------

    internal static string HoverText(ShipKitRig rig)
    {
        Player player = Player.m_localPlayer;
        if (rig == null || player == null || rig.View == null || !rig.View.IsValid())
        {
            return "";
        }

        var text = new StringBuilder();
        text.Append(Loc.T("shipkit_title"));
        if (!On)
        {
            text.Append('\n').Append(Loc.T("shipkit_off"));
            return text.ToString();
        }

        ZDO zdo = rig.View.GetZDO();
        int bits = zdo.GetInt(BitsKey);
        int flags = zdo.GetInt(FlagsKey);
        int store = Mathf.Clamp(zdo.GetInt(StoreKey), 0, MaxStorage);
        // Clamped because Rows drops from 14 to 8 when Living Water turns off.
        Selected = Mathf.Clamp(Selected, 0, Rows - 1);
        for (int row = 0; row < Rows; row++)
        {
            text.Append('\n');
            text.Append(row == Selected ? "<color=yellow>> " : "   ");
            // A part the shipyard supplies but the boat lacks shows the yard state instead of
            // missing.
            text.Append(Loc.T(RowKey[row])).Append(": ").Append(
                ShipyardShip.YardPart(zdo, RowPart[row]) && !Has(bits, RowPart[row])
                    ? Loc.T("shipkit_state_yard")
                    : State(row, zdo, bits, flags, store));
            if (row == Selected)
            {
                text.Append("</color>");
            }
        }

        int part = RowPart[Selected];
        bool yard = ShipyardShip.YardPart(zdo, part);
        // Yard parts get no action line.
        string action = yard ? null : Action(Selected, bits, flags, store);
        if (action != null)
        {
            text.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ").Append(action);
        }

        // Storage counts as missing until both steps are fitted.
        bool missing = part == Storage ? store < MaxStorage : !Has(bits, part);
        if (yard && missing)
        {
            text.Append('\n').Append(Loc.T("shipkit_use_yard"));
        }
        else if (missing)
        {
            // The cost line counts hold materials only on the owner's client, matching what Pay
            // can take there.
            text.Append('\n').Append(CostLine(player, rig, CostFor(part, store)));
            int level = SailingLevel(player);
            int needed = LevelFor(part, store);
            // The level line appears only when the skill is active and the part has a level, so
            // the lantern at 0 never shows one.
            if (level >= 0 && needed > 0)
            {
                text.Append('\n').Append(Loc.T("shipkit_needs_level", needed, level));
            }
        }

        text.Append("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ").Append(Loc.T("shipkit_next"));
        // Localizing the whole text at the end resolves the $KEY tokens and the item names in the
        // cost line.
        return Localize(text.ToString());
    }

    private static string State(int row, ZDO zdo, int bits, int flags, int store)
    {
        int part = RowPart[row];
        // Storage shows its step count, e.g. 1 of 2, instead of fitted or missing.
        if (part == Storage)
        {
            return store != 0
                ? Loc.T("shipkit_state_level", store, MaxStorage)
                : Loc.T("shipkit_state_missing");
        }

        if (!Has(bits, part))
        {
            return Loc.T("shipkit_state_missing");
        }

        // Rows rather than parts pick the label, since rows 2 and 3 share the sail part; storage
        // at row 6 returned above, and rows 8 and up fall to the default.
        switch (row)
        {
            case 0:
                return Loc.T((flags & FlagMastDown) != 0 ? "shipkit_state_down" : "shipkit_state_up");
            case 1:
                return Loc.T((flags & FlagLampOff) != 0 ? "shipkit_state_dark" : "shipkit_state_lit");
            case 2:
                return Loc.T("shipkit_tint_"
                    + Mathf.Clamp(zdo.GetInt(TintKey), 0, Tints.Length - 1).ToString(CultureInfo.InvariantCulture));
            case 3:
                return PatternLabel(zdo.GetInt(PatternKey));
            case 4:
                return Loc.T((flags & FlagTentStruck) != 0 ? "shipkit_state_struck" : "shipkit_state_pitched");
            case 5:
                if (!ShieldPaintOn)
                {
                    return Loc.T("shipkit_state_fitted");
                }

                return Loc.T("bidea_shields_"
                    + Mathf.Clamp(zdo.GetInt(ShieldKey), 0, ShieldSchemes.Length - 1).ToString(CultureInfo.InvariantCulture));
            case 7:
                return Loc.T("shipkit_state_fuel", zdo.GetInt(FuelKey), MaxFuel);
            default:
                return Loc.T("shipkit_state_fitted");
        }
    }

    internal static string PatternLabel(int index)
    {
        BuildPatterns();
        // An out-of-range index clamps to the last known pattern, and to "own" while the list is
        // empty.
        index = Mathf.Clamp(index, 0, Mathf.Max(0, PatternNames.Count - 1));
        string name = index < PatternNames.Count ? PatternNames[index] : "own";
        if (name.StartsWith("banner", StringComparison.Ordinal))
        {
            // "banner7" becomes the banner label with "7"; any other name maps to a
            // shipkit_pattern_ key.
            return Loc.T("shipkit_pattern_banner", name.Substring(6));
        }

        return Loc.T("shipkit_pattern_" + name);
    }

    private static string Action(int row, int bits, int flags, int store)
    {
        int part = RowPart[row];
        if (part == Storage)
        {
            if (store == 0)
            {
                return Loc.T("shipkit_do_fit");
            }

            // Offers growing the hold until the second step is fitted, then nothing.
            return store >= MaxStorage ? null : Loc.T("shipkit_do_grow");
        }

        if (!Has(bits, part))
        {
            return Loc.T("shipkit_do_fit");
        }

        switch (row)
        {
            case 0:
                return Loc.T((flags & FlagMastDown) != 0 ? "shipkit_do_raise" : "shipkit_do_lower");
            case 1:
                return Loc.T((flags & FlagLampOff) != 0 ? "shipkit_do_light" : "shipkit_do_douse");
            case 2:
                return Loc.T("shipkit_do_colour");
            case 3:
                return Loc.T("shipkit_do_pattern");
            case 4:
                return Loc.T((flags & FlagTentStruck) != 0 ? "shipkit_do_pitch" : "shipkit_do_strike");
            case 5:
                // With shield paint off the shield row has no action.
                return ShieldPaintOn ? Loc.T("bidea_shields_next") : null;
            case 7:
                return Loc.T("shipkit_do_feed");
            default:
                return null;
        }
    }

    internal static bool Interact(ShipKitRig rig, Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        // Held-key repeats and any player other than the local one are ignored.
        if (hold || rig == null || player == null || player != Player.m_localPlayer
            || rig.View == null || !rig.View.IsValid())
        {
            return false;
        }

        // Alt plus Use moves the menu row even while upgrades are off, wrapping after the last
        // row.
        if (alt)
        {
            Selected = (Selected + 1) % Rows;
            return true;
        }

        if (!On)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("shipkit_off"));
            return false;
        }

        ZDO zdo = rig.View.GetZDO();
        int bits = zdo.GetInt(BitsKey);
        int store = Mathf.Clamp(zdo.GetInt(StoreKey), 0, MaxStorage);
        int row = Mathf.Clamp(Selected, 0, Rows - 1);
        int part = RowPart[row];
        // A part not yet fitted is bought; a fitted one gets its row's action.
        if (part == Storage ? store < MaxStorage : !Has(bits, part))
        {
            return Buy(rig, player, part, bits, store);
        }

        switch (row)
        {
            case 0:
                // Toggles carry no payment, so a refused toggle gets no reply.
                Send(rig, OpToggle, FlagMastDown, "");
                return true;
            case 1:
                Send(rig, OpToggle, FlagLampOff, "");
                return true;
            case 2:
                Send(rig, OpTint, 0, "");
                return true;
            case 3:
                // Sends the next index plus one, so the owner stores exactly the pattern that
                // comes next on this client.
                Send(rig, OpPattern, NextPattern(zdo) + 1, "");
                return true;
            case 4:
                Send(rig, OpToggle, FlagTentStruck, "");
                return true;
            case 5:
                if (!ShieldPaintOn)
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("shipkit_done_all"));
                    return false;
                }

                Send(rig, OpShields, 0, "");
                return true;
            case 7:
                return Feed(rig, player);
            default:
                player.Message(MessageHud.MessageType.Center, Loc.T("shipkit_done_all"));
                return false;
        }
    }

    private static bool Buy(ShipKitRig rig, Player player, int part, int bits, int store)
    {
        if (ShipyardShip.YardPart(rig.View.GetZDO(), part))
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("shipkit_use_yard"));
            return false;
        }

        // Part 8, the kraken plate, needs part 7, the iron fittings.
        if (part == 8 && !Has(bits, 7))
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("lw_needs_iron"));
            return false;
        }

        // Part 10, the cargo chest, can be bought only once both storage steps are fitted.
        if (part == 10 && store < MaxStorage)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("lw_needs_hold"));
            return false;
        }

        if ((part == Lantern || part == Tent) && !Has(bits, Mast))
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("shipkit_needs_mast"));
            return false;
        }

        // With the skill inactive, level is -1 and no level gate applies.
        int level = SailingLevel(player);
        int needed = LevelFor(part, store);
        if (level >= 0 && level < needed)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("shipkit_needs_level", needed, level));
            return false;
        }

        // Pay shows its own shortfall message when it fails.
        if (!Pay(player, rig, CostFor(part, store), out string paid))
        {
            return false;
        }

        // The materials are gone before the owner answers; a refusal returns them through RpcNo.
        Send(rig, OpInstall, part, paid);
        if (level >= 0)
        {
            // The skill is raised at send time, whether or not the owner accepts.
            player.RaiseSkill(MidgardSkills.Sailing, 5f);
        }

        // IndexOf finds the first row for the part, so sails are named after the colour row.
        player.Message(MessageHud.MessageType.Center,
            Loc.T("shipkit_fitted", Loc.T(RowKey[Array.IndexOf(RowPart, part)])));
        return true;
    }

    // One surtling core from the player into the brazier
    internal static bool Feed(ShipKitRig rig, Player player)
    {
        if (rig == null || player == null || !On)
        {
            return false;
        }

        ZDO zdo = rig.View.GetZDO();
        if (!Has(zdo.GetInt(BitsKey), Brazier))
        {
            return false;
        }

        // Checked here as well as on the owner, so no core is taken when the brazier is already
        // full.
        if (zdo.GetInt(FuelKey) >= MaxFuel)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("shipkit_fuel_full", MaxFuel));
            return false;
        }

        string core = CoreShared();
        if (player.GetInventory().CountItems(core) <= 0)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("shipkit_no_core"));
            return false;
        }

        player.GetInventory().RemoveItem(core, 1);
        // The core is taken first and sent as the paid record, so a refusal returns it.
        Send(rig, OpFeed, 0, CoreItem + ":1");
        return true;
    }

    // ---- boost --------------------------------------------------------------

    internal static void ToggleBoost(ShipKitRig rig, Player player)
    {
        if (rig == null || player == null || rig.View == null || !rig.View.IsValid())
        {
            return;
        }

        ZDO zdo = rig.View.GetZDO();
        bool boosting = zdo.GetBool(BoostKey);
        if (!boosting)
        {
            int cores = CoresAboard(rig);
            // Starting needs a core aboard or burn time left; stopping is always sent.
            if (cores <= 0 && zdo.GetFloat(BurnKey) <= 0f)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("shipkit_boost_none"));
                return;
            }

            player.Message(MessageHud.MessageType.Center, Loc.T("shipkit_boost_on", cores));
        }
        else
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("shipkit_boost_off"));
        }

        // The skill factor is 0 when the skill is inactive; the owner clamps it to 0..1.
        float skill = SailingLevel(player) >= 0 ? player.GetSkillFactor(MidgardSkills.Sailing) : 0f;
        // Requests the opposite of the boost state this client reads from the zdo.
        Send(rig, OpBoost, boosting ? 0 : 1, "", skill);
    }

    // Cores in the brazier plus cores in the hold
    internal static int CoresAboard(ShipKitRig rig)
    {
        int cores = 0;
        // Brazier fuel counts only on a longship with upgrades on and a brazier fitted; hold cores
        // count on any boat with a hold.
        if (rig.Longship && On && rig.Installed(Brazier))
        {
            cores += rig.View.GetZDO().GetInt(FuelKey);
        }

        if (rig.Hold != null && rig.Hold.GetInventory() != null)
        {
            cores += rig.Hold.GetInventory().CountItems(CoreShared());
        }

        return cores;
    }

    internal static float BoostPush(Ship.Speed speed)
    {
        // Full 1, half 0.75, slow 0.5, reverse -0.5, any other speed no push.
        switch (speed)
        {
            case Ship.Speed.Full:
                return 1f;
            case Ship.Speed.Half:
                return 0.75f;
            case Ship.Speed.Slow:
                return 0.5f;
            case Ship.Speed.Back:
                return -0.5f;
            default:
                return 0f;
        }
    }

    // Seconds one core burns, longer with Sailing
    internal static float CoreSeconds(float skill)
    {
        // Config clamped to 30..1800 seconds, 300 when missing; full skill adds half again.
        // Example: 300 at skill 0.4 gives 360.
        float seconds = BoostSeconds != null ? Mathf.Clamp(BoostSeconds.Value, 30f, 1800f) : 300f;
        return seconds * (1f + 0.5f * Mathf.Clamp01(skill));
    }

    internal static float Strength()
    {
        if (BoostStrength == null)
        {
            return 0.5f;
        }

        // Clamped to 0.1..2, and 0.5 when the entry is missing.
        return Mathf.Clamp(BoostStrength.Value, 0.1f, 2f);
    }

    // ---- refund -------------------------------------------------------------

    // When a fitted boat is lost or taken apart, what was paid for its parts
    // and the brazier's cores go into crates where it stood.
    internal static void Refund(ShipKitRig rig)
    {
        // Only the owner refunds, so each boat's materials are paid out once rather than by every
        // client that has it loaded.
        if (rig == null || rig.View == null || !rig.View.IsValid() || !rig.View.IsOwner()
            || ZNetScene.instance == null || ObjectDB.instance == null)
        {
            return;
        }

        ZDO zdo = rig.View.GetZDO();
        List<KeyValuePair<string, int>> owed = ReadPaid(zdo.GetString(PaidKey));
        int fuel = zdo.GetInt(FuelKey);
        if (fuel > 0)
        {
            // Brazier fuel comes back as surtling cores alongside the paid record.
            owed.Add(new KeyValuePair<string, int>(CoreItem, fuel));
        }

        if (owed.Count == 0)
        {
            return;
        }

        // Cleared before any crates spawn, so a second call on the same zdo finds nothing owed.
        zdo.Set(PaidKey, "");
        zdo.Set(FuelKey, 0);
        // Uses the hold's destroyed-loot prefab when it has one, otherwise the CargoCrate prefab.
        GameObject cratePrefab = rig.Hold != null && rig.Hold.m_destroyedLootPrefab != null
            ? rig.Hold.m_destroyedLootPrefab
            : ZNetScene.instance.GetPrefab("CargoCrate");
        Inventory crate = null;
        int stored = 0;
        foreach (KeyValuePair<string, int> entry in owed)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(entry.Key);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }

            int left = entry.Value;
            int guard = 0;
            while (left > 0 && guard++ < 64)
            {
                int stack = Mathf.Min(left, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                // A new crate is spawned when there is none yet or the current one cannot take the
                // next stack.
                if (crate == null || !crate.CanAddItem(prefab, stack))
                {
                    crate = NewCrate(cratePrefab, rig.transform.position + Vector3.up * 1.5f);
                    // If no crate can be made, the stack drops loose at the boat instead.
                    if (crate == null)
                    {
                        ItemDrop.ItemData loose = drop.m_itemData.Clone();
                        loose.m_stack = stack;
                        ItemDrop.DropItem(loose, stack, rig.transform.position + Vector3.up * 1.5f, Quaternion.identity);
                        left -= stack;
                        continue;
                    }
                }

                crate.AddItem(prefab, stack);
                left -= stack;
                // stored counts only items placed in crates, not loose drops.
                stored += stack;
            }
        }

        Plugin.Log.LogInfo("A longship with upgrades was lost or taken apart, so " + stored
            + " of the materials spent on it went into cargo crates where it stood.");
    }

    private static Inventory NewCrate(GameObject prefab, Vector3 position)
    {
        if (prefab == null)
        {
            return null;
        }

        // Each crate lands within half a unit of the point with a random rotation, so several
        // crates do not sit exactly on top of each other.
        GameObject spawned = UnityEngine.Object.Instantiate(
            prefab, position + UnityEngine.Random.insideUnitSphere * 0.5f, UnityEngine.Random.rotation);
        Container container = spawned != null ? spawned.GetComponent<Container>() : null;
        return container != null ? container.GetInventory() : null;
    }

    // ---- map ----------------------------------------------------------------

    // "MP|name|bits|tint|flags|boost", or null for a boat with nothing fitted
    internal static string MapCode(ZDO zdo, string baseName)
    {
        if (zdo == null)
        {
            return null;
        }

        // With upgrades off, bits reads as 0, so only a running boost can produce a code.
        int bits = On ? zdo.GetInt(BitsKey) : 0;
        bool boosting = BoostOn && zdo.GetBool(BoostKey);
        if (bits == 0 && !boosting)
        {
            return null;
        }

        // Example: bits 37, tint 2, flags 1, not boosting, on a boat named Longship gives
        // "MP|Longship|37|2|1|0".
        return "MP|" + baseName
            + "|" + bits.ToString(CultureInfo.InvariantCulture)
            + "|" + zdo.GetInt(TintKey).ToString(CultureInfo.InvariantCulture)
            + "|" + zdo.GetInt(FlagsKey).ToString(CultureInfo.InvariantCulture)
            + "|" + (boosting ? "1" : "0");
    }

    internal static string MapLabel(string code)
    {
        // Codes not made by MapCode go straight to MapMarkers.ShipName.
        if (string.IsNullOrEmpty(code) || !code.StartsWith("MP|", StringComparison.Ordinal))
        {
            return MapMarkers.ShipName(code);
        }

        string[] fields = code.Split('|');
        // A code with too few fields is shown as it stands.
        if (fields.Length < 6)
        {
            return code;
        }

        // An unparsable field reads as 0, which adds no extras for that field.
        int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int bits);
        int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int tint);
        int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int flags);
        var extras = new List<string>();
        if (Has(bits, Sails))
        {
            extras.Add(Loc.T("shipkit_map_sail",
                Loc.T("shipkit_tint_" + Mathf.Clamp(tint, 0, Tints.Length - 1).ToString(CultureInfo.InvariantCulture))));
        }

        if (Has(bits, Lantern) && (flags & FlagLampOff) == 0)
        {
            extras.Add(Loc.T("shipkit_map_lantern"));
        }

        if (Has(bits, Tent) && (flags & FlagTentStruck) == 0)
        {
            extras.Add(Loc.T("shipkit_map_tent"));
        }

        if (fields[5] == "1")
        {
            extras.Add(Loc.T("shipkit_map_boost"));
        }

        string name = MapMarkers.ShipName(fields[1]);
        // Returns the bare name when nothing visible is listed, e.g. a boat with only a mast.
        if (extras.Count == 0)
        {
            return name;
        }

        return Loc.T("shipkit_map_label", name, string.Join(", ", extras.ToArray()));
    }

    // ---- data ---------------------------------------------------------------

    internal sealed class Need
    {
        /// <summary>
        /// A material by prefab name and its amount before Scale is applied.
        /// </summary>
        internal Need(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }

        internal string Item;
        internal int Amount;
    }

    /// <summary>
    /// Indexed by part number 0 to 12, in the same order as Levels; the trailing comments name each
    /// part.
    /// </summary>
    private static readonly Need[][] Costs =
    {
        new[] { new Need("FineWood", 10), new Need("IronNails", 10) },    // Mast
        new[] { new Need("Iron", 2), new Need("Resin", 10), new Need(CoreItem, 1) }, // Lantern
        new[] { new Need("DeerHide", 8), new Need("Resin", 10) },        // Sails
        new[] { new Need("DeerHide", 10), new Need("FineWood", 10), new Need("WolfPelt", 4) }, // Tent
        new[] { new Need("Iron", 10), new Need("FineWood", 10) },        // Shields
        new[] { new Need("FineWood", 20), new Need("IronNails", 10) },   // Storage
        new[] { new Need("Iron", 5), new Need(CoreItem, 3), new Need("Stone", 10) }, // Brazier
        new[] { new Need("Iron", 20), new Need("IronNails", 10) },        // Iron fittings
        new[] { new Need("MP_KrakenPlate", 6), new Need("Chitin", 10) },  // Kraken plate
        new[] { new Need("MP_KrakenInk", 8), new Need("DeerHide", 10), new Need("Resin", 4) }, // Tarred sail
        new[] { new Need("FineWood", 20), new Need("Chitin", 6), new Need("MP_Pearl", 2) }, // Cargo chest
        new[] { new Need("Iron", 10), new Need("FineWood", 10), new Need("DeerHide", 4) }, // Ballista
        new[] { new Need("Iron", 20), new Need("RoundLog", 10) },         // Ram
    };

    // The second storage step
    private static readonly Need[] SecondHold = { new Need("ElderBark", 20), new Need("Iron", 5) };

    /// <summary>
    /// Minimum Sailing level per part, in the same order as Costs; 0 means no gate, as for the
    /// lantern.
    /// </summary>
    private static readonly int[] Levels = { 15, 0, 10, 25, 30, 20, 35, 30, 50, 20, 45, 25, 25 };

    /// <summary>
    /// Menu row to part; rows 2 and 3 both map to Sails, for colour and pattern, and the first
    /// eight rows cover parts 0 to 6.
    /// </summary>
    private static readonly int[] RowPart = { Mast, Lantern, Sails, Sails, Tent, Shields, Storage, Brazier, 7, 8, 9, 10, 11, 12 };

    /// <summary>
    /// Localization keys in row order, parallel to RowPart.
    /// </summary>
    private static readonly string[] RowKey =
    {
        "shipkit_row_mast",
        "shipkit_row_lantern",
        "shipkit_row_sail_colour",
        "shipkit_row_sail_pattern",
        "shipkit_row_tent",
        "shipkit_row_shields",
        "shipkit_row_storage",
        "shipkit_row_brazier",
        "lw_row_iron",
        "lw_row_kraken",
        "lw_row_tarred",
        "lw_row_chest",
        "lw_row_ballista",
        "lw_row_ram",
    };

    // Sail colours, white first
    internal static readonly Color[] Tints =
    {
        Color.white,
        new Color(0.78f, 0.20f, 0.16f),
        new Color(0.22f, 0.36f, 0.78f),
        new Color(0.28f, 0.58f, 0.26f),
        new Color(0.20f, 0.20f, 0.20f),
        new Color(0.96f, 0.76f, 0.30f),
        new Color(0.52f, 0.26f, 0.62f),
    };

    // The hulls whose sails are offered as patterns
    private static readonly string[] PatternSources =
    {
        "Karve", "VikingShip_Ashlands",
    };

    // Built once on first use; index zero is the boat's own sail.
    private static readonly List<Texture> Patterns = new();
    /// <summary>
    /// Kept parallel to Patterns; the names own, karve, drakkar, plain and bannerN become
    /// PatternLabel's localization keys.
    /// </summary>
    private static readonly List<string> PatternNames = new();

    /// <summary>
    /// Shared by the ShieldSchemes entries below.
    /// </summary>
    private static readonly Color ShieldRed = new(0.78f, 0.22f, 0.18f);
    private static readonly Color ShieldCream = new(0.95f, 0.90f, 0.80f);
    private static readonly Color ShieldBlue = new(0.26f, 0.38f, 0.70f);
    private static readonly Color ShieldGold = new(0.92f, 0.74f, 0.32f);
    private static readonly Color ShieldBlack = new(0.22f, 0.22f, 0.22f);
    private static readonly Color ShieldVerdant = new(0.30f, 0.56f, 0.28f);

    // Colour schemes the shield row cycles through; 0 leaves the shields as they are
    internal static readonly Color[][] ShieldSchemes =
    {
        null,
        new[] { ShieldRed, ShieldCream },
        new[] { ShieldBlue, ShieldGold },
        new[] { ShieldBlack, ShieldGold },
        new[] { ShieldVerdant, ShieldCream },
        new[] { ShieldRed },
        new[] { ShieldBlue },
        new[] { ShieldBlack },
        new[] { ShieldRed, ShieldCream, ShieldBlue, ShieldGold },
    };
}
