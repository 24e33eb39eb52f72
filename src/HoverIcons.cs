/*
 * Each Tick looks at what the local player is hovering over and collects up to six icon and count
 * pairs into Wanted. The pairs come from the first matching kind of object, and they are shown in
 * a row of image slots built once next to the crosshair. Reads of the same object are throttled to
 * one every 0.25 seconds, while a new target is read at once. Tally and Pictures are scratch
 * dictionaries cleared and reused by ReadChest and ReadSmelter. Show keeps the slot at each index
 * in step with the Wanted entry at the same index and hides any unused slots, or the whole row
 * when nothing is wanted.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

internal static class HoverIcons
{
    private sealed class Slot
    {
        public GameObject Root;
        public Image      Icon;
        public Text       Count;
    }

    /// <summary>
    /// Filled by Ensure; entry i shows Wanted[i].
    /// </summary>
    private static readonly List<Slot>                          Slots  = new();
    /// <summary>
    /// Add caps this at MostSlots, and the order in which pairs are added is the order of the slots
    /// from left to right.
    /// </summary>
    private static readonly List<KeyValuePair<Sprite, int>>     Wanted = new();
    private static readonly Dictionary<string, int>              Tally = new();
    private static readonly Dictionary<string, Sprite>           Pictures = new();

    internal static PlayerOption<bool> Enabled;

    internal const string AsideKey = "1 - Quality of Life/Item icons on hover";

    private const int   MostSlots = 6;
    /// <summary>
    /// The slot pitch of 44 used below is this size plus a 4-unit gap.
    /// </summary>
    private const float Size      = 40f;

    private static GameObject _row;
    private static GameObject _lastHover;
    private static float      _nextRead;

    private static bool On
    {
        // The icons show only when the option is set and on, the feature is not stepped aside and
        // the game is not running headless.
        get { return Enabled != null && Enabled.Value && !StepAside.IsAside(AsideKey) && !GUIManager.IsHeadless(); }
    }

    internal static void Tick()
    {
        Player player = Player.m_localPlayer;
        if (!On || player == null || Hud.instance == null || Ui.Busy() || Hud.IsUserHidden())
        {
            // Show(0) does nothing if the row has not been built yet.
            Show(0);
            return;
        }

        GameObject hover = player.GetHoverObject();
        if (!hover)
        {
            // The Unity null check also catches destroyed objects, and resetting _lastHover makes
            // a return to the same object read it again at once.
            _lastHover = null;
            Show(0);
            return;
        }

        // For example, an object read at t = 10.0 is not read again before 10.25, and in the
        // meantime the row keeps its current icons.
        if (hover == _lastHover && Time.time < _nextRead) return;
        _lastHover  = hover;
        _nextRead   = Time.time + 0.25f;

        Wanted.Clear();
        Read(hover);
        if (Wanted.Count == 0)
        {
            Show(0);
            return;
        }

        if (!Ensure()) return;
        Show(Wanted.Count);
    }

    private static Sprite IconOf(GameObject prefab)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && drop.m_itemData != null ? drop.m_itemData.GetIcon() : null;
    }

    private static Sprite IconOf(string prefab)
    {
        if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null)
            return null;
        return IconOf(ObjectDB.instance.GetItemPrefab(prefab));
    }

    private static void Add(Sprite icon, int count)
    {
        // Null icons are skipped without taking a slot, and a seventh pair is dropped.
        if (icon == null || Wanted.Count >= MostSlots) return;
        Wanted.Add(new KeyValuePair<Sprite, int>(icon, count));
    }

    private static void Read(GameObject hover)
    {
        // Dropped items carry the whole stack and nothing else interesting.
        ItemDrop drop = hover.GetComponentInParent<ItemDrop>();
        if (drop != null && drop.m_itemData != null)
        {
            Add(drop.m_itemData.GetIcon(), drop.m_itemData.m_stack);
            return;
        }

        Pickable pickable = hover.GetComponentInParent<Pickable>();
        if (pickable != null)
        {
            Add(IconOf(pickable.m_itemPrefab), pickable.m_amount);
            return;
        }

        Container chest = hover.GetComponentInParent<Container>();
        // A Container on an object that also has a Character is not read as a chest.
        if (chest != null && chest.GetComponent<Character>() == null)
        {
            ReadChest(chest);
            return;
        }

        Smelter smelter = hover.GetComponentInParent<Smelter>();
        if (smelter != null)
        {
            ReadSmelter(smelter);
            return;
        }

        ZNetView view = hover.GetComponentInParent<ZNetView>();
        ZDO     zdo   = view != null && view.IsValid() ? view.GetZDO() : null;
        // Every kind below reads saved state from the ZDO, so an object without a valid view shows
        // nothing.
        if (zdo == null) return;

        Beehive beehive = hover.GetComponentInParent<Beehive>();
        if (beehive != null)
        {
            Add(IconOf(beehive.m_honeyItem != null ? beehive.m_honeyItem.gameObject : null),
                zdo.GetInt(ZDOVars.s_level, 0));
            return;
        }

        SapCollector sap = hover.GetComponentInParent<SapCollector>();
        if (sap != null)
        {
            Add(IconOf(sap.m_spawnItem != null ? sap.m_spawnItem.gameObject : null), zdo.GetInt(ZDOVars.s_level, 0));
            return;
        }

        // Fermenters: the item going in and what comes out of it.
        Fermenter fermenter = hover.GetComponentInParent<Fermenter>();
        if (fermenter != null)
        {
            // The ZDO stores the stable hash of the input item's name, and this is matched against
            // each conversion's input name; the input is shown with a count of 1 and the output
            // with the number of items it produces.
            int         start = zdo.GetInt(ZDOVars.s_content, 0);
            foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
                if (conversion?.m_from != null && conversion.m_from.gameObject.name.GetStableHashCode() == start)
                {
                    Add(IconOf(conversion.m_from.gameObject), 1);
                    Add(IconOf(conversion.m_to != null ? conversion.m_to.gameObject : null),
                        conversion.m_producedItems);
                    break;
                }
            return;
        }

        CookingStation cooking = hover.GetComponentInParent<CookingStation>();
        if (cooking != null && cooking.m_slots != null)
        {
            for (int slot = 0; slot < cooking.m_slots.Length; slot++)
                Add(IconOf(zdo.GetString("slot" + slot, "")), 1);

            if (cooking.m_useFuel && cooking.m_fuelItem != null)
                Add(IconOf(cooking.m_fuelItem.gameObject), Mathf.CeilToInt(zdo.GetFloat(ZDOVars.s_fuel, 0f)));
            return;
        }

        ItemStand stand = hover.GetComponentInParent<ItemStand>();
        if (stand != null && ObjectDB.instance != null)
        {
            int item = zdo.GetInt(ZDOVars.s_item, 0);
            // A stored item of 0 means the stand is empty.
            if (item != 0) Add(IconOf(ObjectDB.instance.GetItemPrefab(item)), 1);
            return;
        }

        Fireplace fireplace = hover.GetComponentInParent<Fireplace>();
        // Fireplaces with infinite fuel show no fuel icon.
        if (fireplace != null && fireplace.m_fuelItem != null && !fireplace.m_infiniteFuel)
            Add(IconOf(fireplace.m_fuelItem.gameObject), Mathf.CeilToInt(zdo.GetFloat(ZDOVars.s_fuel, 0f)));
    }

    private static void ReadChest(Container chest)
    {
        Inventory inventory = chest.GetInventory();
        if (inventory == null) return;
        // A chest that checks for guard stones shows nothing when the access check at its position
        // fails.
        if (chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0f, false, false)) return;

        Tally.Clear();
        Pictures.Clear();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item?.m_shared == null) continue;

            string name = item.m_shared.m_name;
            // Stacks are summed per shared item name, and the icon is taken from the first item
            // seen with that name.
            Tally.TryGetValue(name, out int count);
            Tally[name] = count + item.m_stack;
            if (!Pictures.ContainsKey(name)) Pictures[name] = item.GetIcon();
        }

        // The configured count is clamped to 1 to 5, one less than the number of slots, and is 3
        // when no setting exists.
        int shown = Plugin.HoverStatsTopItems != null
            ? Mathf.Clamp(Plugin.HoverStatsTopItems.Value, 1, MostSlots - 1)
            : 3;

        List<KeyValuePair<string, int>> order = new(Tally);
        // Sorted by total, largest first; with wood 50, stone 20 and resin 5 and a limit of 2,
        // only wood and stone are shown.
        order.Sort((a, b) => b.Value.CompareTo(a.Value));
        for (int slot = 0; slot < order.Count && slot < shown; slot++)
            Add(Pictures[order[slot].Key], order[slot].Value);
    }

    private static void ReadSmelter(Smelter smelter)
    {
        ZNetView view = smelter.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        ZDO zdo = view.GetZDO();

        // The queued items are stored under keys item0 up to item(queued-1) and counted by prefab
        // name; empty names are skipped.
        int queued = zdo.GetInt(ZDOVars.s_queued, 0);
        if (queued > 0)
        {
            Tally.Clear();
            for (int slot = 0; slot < queued; slot++)
            {
                string name = zdo.GetString("item" + slot, "");
                if (name.Length == 0) continue;
                Tally.TryGetValue(name, out int count);
                Tally[name] = count + 1;
            }

            foreach (KeyValuePair<string, int> inside in Tally) Add(IconOf(inside.Key), inside.Value);
        }

        if (smelter.m_maxFuel > 0 && smelter.m_fuelItem != null)
            Add(IconOf(smelter.m_fuelItem.gameObject), Mathf.CeilToInt(zdo.GetFloat(ZDOVars.s_fuel, 0f)));

        int spawning = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
        if (spawning > 0) Add(IconOf(zdo.GetString(ZDOVars.s_spawnOre, "")), spawning);
    }

    /// <summary>
    /// Builds the row once, next to the crosshair.
    /// </summary>
    private static bool Ensure()
    {
        // Unity's null check means a row destroyed along with the HUD is built again, and clearing
        // Slots drops the cells that went with it.
        if (_row != null) return true;
        Slots.Clear();

        // The row is parented beside the crosshair when there is one, otherwise under the HUD
        // root.
        Transform holder = Hud.instance.m_crosshair != null
            ? Hud.instance.m_crosshair.transform.parent
            : Hud.instance.m_rootObject.transform;

        _row = new GameObject("MP_HoverIcons", typeof(RectTransform));
        var rect = (RectTransform)_row.transform;
        rect.SetParent(holder, false);
        rect.anchorMin       = new Vector2(0.5f, 0.5f);
        rect.anchorMax       = new Vector2(0.5f, 0.5f);
        rect.pivot           = new Vector2(0f, 0.5f);
        // With the left-middle pivot at the screen centre, the row starts 34 units to the right of
        // the crosshair and 30 units above it.
        rect.anchoredPosition = new Vector2(34f, 30f);
        rect.sizeDelta       = new Vector2(MostSlots * 44f, Size);

        GUIManager manager = GUIManager.Instance;
        for (int slot = 0; slot < MostSlots; slot++)
        {
            GameObject cell = new("slot" + slot, typeof(RectTransform));
            var cellRect    = (RectTransform)cell.transform;
            cellRect.SetParent(rect, false);
            cellRect.anchorMin = new Vector2(0f, 0.5f);
            cellRect.anchorMax = new Vector2(0f, 0.5f);
            cellRect.pivot     = new Vector2(0f, 0.5f);
            cellRect.sizeDelta = new Vector2(Size, Size);
            // Slot 5 sits at x = 220, and the row is 6 × 44 = 264 wide.
            cellRect.anchoredPosition = new Vector2(slot * 44f, 0f);

            Image icon = cell.AddComponent<Image>();
            icon.preserveAspect       = true;
            icon.raycastTarget        = false;

            Text count = null;
            // Without a GUIManager instance the count labels stay null, and Show then sets only
            // the icons.
            if (manager != null)
            {
                GameObject text = manager.CreateText("", cellRect, new Vector2(0f, 0f), new Vector2(1f, 0f),
                    Vector2.zero, manager.AveriaSerifBold, 14, Color.white, true, Color.black, Size, 18f, false);
                count = text != null ? text.GetComponent<Text>() : null;
                if (count != null)
                {
                    var countRect       = (RectTransform)text.transform;
                    countRect.anchorMin = new Vector2(0f, 0f);
                    countRect.anchorMax = new Vector2(1f, 0f);
                    countRect.pivot     = new Vector2(0.5f, 0f);
                    countRect.offsetMin = new Vector2(0f, -2f);
                    countRect.offsetMax = new Vector2(0f, 16f);
                    count.alignment            = TextAnchor.LowerCenter;
                    count.horizontalOverflow   = HorizontalWrapMode.Overflow;
                    count.raycastTarget        = false;
                }
            }

            Slots.Add(new Slot { Root = cell, Icon = icon, Count = count });
        }

        return true;
    }

    private static void Show(int count)
    {
        if (_row == null) return;

        if (count == 0)
        {
            if (_row.activeSelf) _row.SetActive(false);
            return;
        }

        if (!_row.activeSelf) _row.SetActive(true);
        for (int slot = 0; slot < Slots.Count; slot++)
        {
            bool used = slot < count;
            // SetActive is called only when a slot's state actually changes.
            if (Slots[slot].Root.activeSelf != used) Slots[slot].Root.SetActive(used);
            if (!used) continue;

            Slots[slot].Icon.sprite = Wanted[slot].Key;
            if (Slots[slot].Count != null)
            {
                int amount = Wanted[slot].Value;
                // Counts of 1 or less are left blank, and larger counts are written with the
                // invariant culture.
                Slots[slot].Count.text = amount > 1 ? amount.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            }
        }
    }
}
