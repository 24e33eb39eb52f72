using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Wear the <see cref="HipLantern"/> as a belt lantern.
///
/// The lit state is a mark in the item's custom data. Whether the lantern hangs on the belt,
/// whether it has gone dark and its colour are published on the player's ZDO, so every peer
/// can show it. While <see cref="ResinMinutes"/> is above zero the lantern burns resin from
/// the inventory by the clock; at zero it burns without fuel.
/// </summary>
[HarmonyPatch]
internal static class LanternBelt
{
    /// <summary>Whether wearing the lantern on the belt is enabled.</summary>
    internal static Synced<bool> OnBelt;

    /// <summary>Custom-data key that marks the hip lantern that is lit.</summary>
    internal const string LitMark = "MP_HipLit";

    /// <summary>In-game minutes of light per piece of resin; zero burns without fuel.</summary>
    internal static Synced<float> ResinMinutes;

    /// <summary>The player's chosen lantern colour, by name.</summary>
    internal static PlayerOption<string> Colour;

    /// <summary>Whether the belt lantern is enabled.</summary>
    internal static bool On => Lanterns.HipOn && OnBelt != null && OnBelt.Value;

    /// <summary>Whether the item is our hip lantern.</summary>
    internal static bool IsHipLantern(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        // The prefab name is checked first. The localized name is a fallback for items whose drop
        // prefab is not set.
        if ((UnityEngine.Object)item.m_dropPrefab != (UnityEngine.Object)null)
            return item.m_dropPrefab.name == "MP_HipLantern";
        return item.m_shared.m_name == Loc.Token("qol_hiplantern_name");
    }

    /// <summary>Whether the lantern carries the lit mark.</summary>
    internal static bool Lit(ItemDrop.ItemData item) =>
        item != null && item.m_customData != null
        && item.m_customData.TryGetValue(LitMark, out string v) && v == "1";

    /// <summary>Whether the toggle lights or puts out the lantern rather than equipping it:
    /// only for the local player and a hip lantern that is not equipped.</summary>
    internal static bool Takes(Player player, ItemDrop.ItemData item) =>
        On
        && player != null && player == Player.m_localPlayer
        && IsHipLantern(item) && !player.IsItemEquiped(item);

    /// <summary>
    /// High priority makes this run before other ToggleEquipped prefixes that could equip the
    /// lantern first.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.High)]
    [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
    private static bool Toggle(Player __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // An equipped lantern takes the vanilla path.
        if (!Takes(__instance, item)) return true;
        Inventory inv = __instance.GetInventory();
        // An item outside the player's inventory falls back to the vanilla toggle.
        if (inv == null || !inv.ContainsItem(item)) return true;

        // The new state is read before the loop clears every mark, including this item's own mark.
        bool lit = !Lit(item);
        // One belt lantern at a time: lighting it puts out any other already lit.
        foreach (ItemDrop.ItemData candidate in inv.GetAllItems())
        {
            if (IsHipLantern(candidate) && candidate.m_customData != null)
                candidate.m_customData.Remove(LitMark);
        }
        if (lit) item.m_customData[LitMark] = "1";

        __instance.Message(MessageHud.MessageType.Center, Loc.T(
            lit ? "qol_hiplantern_belt_lit" : "qol_hiplantern_belt_out"));
        __result = true;
        // Skipping vanilla keeps the lantern unequipped. __result reports the toggle as handled.
        return false;
    }

    /// <summary>The hip lantern in the side slot, if one is there. Local player only.</summary>
    internal static ItemDrop.ItemData Beside(Player player)
    {
        if (player == null || player != Player.m_localPlayer) return null;
        ItemDrop.ItemData side = EquipmentSlots.SideItem();
        // The side item must both be a hip lantern and actually sit in the side slot.
        if (!IsHipLantern(side) || !EquipmentSlots.AtSide(player, side)) return null;
        return side;
    }

    /// <summary>Whether a hip lantern is equipped.</summary>
    internal static bool Worn(Player player)
    {
        Inventory inv = player != null ? player.GetInventory() : null;
        if (inv == null) return false;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            if (item != null && item.m_equipped && IsHipLantern(item)) return true;
        }
        return false;
    }

    /// <summary>A lit hip lantern carried in the inventory without being equipped.</summary>
    internal static ItemDrop.ItemData Carried(Player player)
    {
        Inventory inv = On && player != null ? player.GetInventory() : null;
        if (inv == null) return null;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            if (IsHipLantern(item) && Lit(item) && !item.m_equipped) return item;
        }
        return null;
    }

    /// <summary>Whether a belt lantern is burning for the player: alive, wearing, carrying or
    /// holding one at the side, and not marked dark on the ZDO. Without a ZDO it counts as
    /// burning.</summary>
    internal static bool Burning(Player player)
    {
        if (player == null || !Lanterns.HipOn || player.IsDead()
            || (!Worn(player) && Carried(player) == null
                && LanternBelt.Beside(player) == null)) return false;
        ZNetView view = player.GetComponent<ZNetView>();
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        // The dark flag is read from the ZDO, so a remote player's lantern follows what its owner
        // published.
        return zdo == null || zdo.GetInt(DarkKey, 0) == 0;
    }

    /// <summary>The worn lantern if there is one, else the carried or the side one.</summary>
    internal static ItemDrop.ItemData Lamp(Player player)
    {
        Inventory inv = player != null ? player.GetInventory() : null;
        if (inv == null) return null;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            if (item != null && item.m_equipped && IsHipLantern(item)) return item;
        }
        // An equipped lantern takes precedence, so its quality decides flaming.
        return Carried(player) ?? Beside(player);
    }

    /// <summary>Whether the local player's burning lantern is of quality 2 or above and
    /// flames are enabled.</summary>
    internal static bool Flaming(Player player)
    {
        if (!Lanterns.FlameOn || player == null || player != Player.m_localPlayer) return false;
        ItemDrop.ItemData item = Lamp(player);
        return item != null && item.m_quality >= 2 && Burning(player);
    }

    /// <summary>The last answer of <see cref="Warm"/> and when it was computed.</summary>
    private static float _warmAt = -10f;
    private static bool _warm;

    /// <summary>Whether the flaming lantern warms the player. Outside the Mountain and the
    /// Deep North it always does; there only when the player resists frost.</summary>
    private static bool Warm(Player player)
    {
        // Reused for half a second.
        if (Time.time - _warmAt < 0.5f) return _warm;
        _warmAt = Time.time;
        _warm = false;
        if (!Flaming(player)) return false;
        switch (player.GetCurrentBiome())
        {
            case Heightmap.Biome.Mountain:
            case Heightmap.Biome.DeepNorth:
                // Any level of frost resistance, from slight to immune, counts as shielded. Weak
                // or normal does not.
                var m = player.GetDamageModifiers().GetModifier(HitData.DamageType.Frost);
                bool shielded = m == HitData.DamageModifier.Resistant
                    || m == HitData.DamageModifier.VeryResistant
                    || m == HitData.DamageModifier.Immune
                    || m == HitData.DamageModifier.SlightlyResistant;
                return _warm = shielded;
        }
        // Outside the cold biomes, a flaming lantern always warms.
        return _warm = true;
    }

    /// <summary>Counts the local player as near a fire while the lantern warms them.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
    private static void FlameWarms(Player __instance)
    {
        if (__instance != null && __instance == Player.m_localPlayer
            && Lanterns.FlameOn && Warm(__instance))
            __instance.OnNearFire(__instance.transform.position);
    }

    /// <summary>Publishes the belt, dark and colour state on the player's own ZDO.</summary>
    internal static void Publish(Player player, ZDO zdo)
    {
        bool dead = player.IsDead();
        bool worn = Worn(player);
        bool belt = Carried(player) != null || LanternBelt.Beside(player) != null;
        // Fed is only reached when a lantern is worn or on the belt, because of short-circuiting.
        // Resin is never burnt while the player is dead or has no lantern.
        bool lit = Lanterns.HipOn && !dead && (worn || belt) && !Fed(player);
        // The belt model is hidden while the lantern is equipped, because the equipped item is
        // shown instead.
        Put(zdo, BeltKey, belt && !worn && !dead ? 1 : 0);
        // Set when the lantern should burn but has run out of resin.
        Put(zdo, DarkKey, lit ? 1 : 0);
        Put(zdo, ColourKey, ColourIndex());
    }

    private static void Put(ZDO zdo, int key, int value)
    {
        // Only a changed value is written, so an unchanged state does not bump the ZDO's revision
        // every quarter second.
        if (zdo.GetInt(key, 0) != value) zdo.Set(key, value, false);
    }

    /// <summary>ZDO keys for the belt, dark and colour state. The colour is an index into
    /// <see cref="Colours"/>.</summary>
    internal static readonly int BeltKey = StringExtensionMethods.GetStableHashCode("MP_HipBelt");
    internal static readonly int DarkKey = StringExtensionMethods.GetStableHashCode("MP_HipDark");
    internal static readonly int ColourKey = StringExtensionMethods.GetStableHashCode("MP_HipColour");

    /// <summary>The colours by name, in the order of their index.</summary>
    internal static readonly string[] ColourNames = {
        "Warm", "White", "Yellow", "Orange", "Red", "Green", "Cyan", "Blue", "Purple",
    };

    /// <summary>
    /// This table must stay in the same order and length as ColourNames. ColourIndex searches the
    /// names, and Tint indexes this array.
    /// </summary>
    private static readonly Color[] Colours =
    {
        Color.white,                 // warm  (the default)
        new(1.0f, 0.96f, 0.90f),     // white
        new(1.0f, 0.90f, 0.40f),     // yellow
        new(1.0f, 0.60f, 0.25f),     // orange
        new(1.0f, 0.30f, 0.25f),     // red
        new(0.45f, 1.0f, 0.50f),     // green
        new(0.40f, 0.95f, 1.0f),     // cyan
        new(0.40f, 0.60f, 1.0f),     // blue
        new(0.75f, 0.45f, 1.0f),     // purple
    };

    internal static int ColourIndex()
    {
        string want = Colour?.Value;
        for (int i = 0; i < ColourNames.Length; i++)
            if (string.Equals(ColourNames[i], want, StringComparison.OrdinalIgnoreCase)) return i;
        // A missing or unknown colour name falls back to index 0, the warm default.
        return 0;
    }

    /// <summary>
    /// Indices are clamped, so a value read from another peer's ZDO cannot fall outside the table.
    /// </summary>
    internal static Color Tint(int index) => Colours[Mathf.Clamp(index, 0, Colours.Length - 1)];

    /// <summary>Resin's shared name, read once from the prefab.</summary>
    private static string _resin;

    private static string ResinName()
    {
        if (_resin == null && ObjectDB.instance != null)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab("Resin");
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            _resin = (drop != null && drop.m_itemData?.m_shared != null)
                ? drop.m_itemData.m_shared.m_name : null;
        }
        // Until ObjectDB has the resin prefab, the name stays unset and is looked up again on the
        // next call. The token is used meanwhile.
        return _resin ?? "$item_resin";
    }

    /// <summary>Burn time left, the clock, and whether the player was told the resin ran out.</summary>
    private static float _fuel;
    private static float _last;
    private static bool _toldOut;

    /// <summary>Burns resin by the clock; false once there is none left.</summary>
    private static bool Fed(Player player)
    {
        float now = Time.time;
        // The first call burns nothing. Each gap is capped at one second, so a pause or a long
        // stretch without a worn or belt lantern costs at most one second of fuel.
        float dt = _last > 0f ? Mathf.Clamp(now - _last, 0f, 1f) : 0f;
        _last = now;

        float minutes = ResinMinutes != null ? ResinMinutes.Value : 0f;
        // Values up to 0.01 count as zero, so the lantern burns without fuel. The out-of-resin
        // notice is re-armed for when burning resumes.
        if (minutes <= 0.01f) { _toldOut = false; return true; }

        // A flaming lantern burns twice as fast.
        _fuel -= Flaming(player) ? dt * 2 : dt;
        // Resin is only taken once the previous piece is used up. Any leftover negative fuel is
        // discarded when the tank is refilled.
        if (_fuel > 0f) return true;

        Inventory inv = player.GetInventory();
        string resin = ResinName();
        if (inv != null && inv.CountItems(resin) > 0)
        {
            inv.RemoveItem(resin, 1);
            float day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200f;
            // This converts in-game minutes into real seconds, with a day of 1440 minutes. For
            // example, 60 minutes with a 1200-second day gives 60 * 1200 / 1440 = 50 seconds per
            // resin. When no environment manager exists, a 1200-second day is assumed.
            _fuel = minutes * Mathf.Max(day, 1f) / 1440f;
            _toldOut = false;
            return true;
        }
        _fuel = 0f;
        // The out-of-resin message shows once per run-out, not every tick.
        if (!_toldOut)
        {
            _toldOut = true;
            player.Message(MessageHud.MessageType.Center, Loc.T("qol_hiplantern_no_resin"));
        }
        return false;
    }

    /// <summary>Builds the belt model: a clone of the prefab's attach_Hips child, parented to
    /// the player's hips with its colliders off.</summary>
    internal static GameObject Build(Player player)
    {
        GameObject prefab = ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab("MP_HipLantern") : null;
        Transform attach = prefab != null ? prefab.transform.Find("attach_Hips") : null;
        Transform hips = player != null ? Utils.FindChild(player.transform, "Hips") : null;
        if (attach == null || hips == null) return null;

        // The clone is placed exactly at the hips after parenting, whatever offset attach_Hips had
        // in the prefab.
        GameObject model = UnityEngine.Object.Instantiate(attach.gameObject, hips, worldPositionStays: true);
        model.name = "hip_lantern_on_belt";
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.identity;
        // Colliders are turned off, including on inactive children, so the belt model cannot
        // collide with anything.
        foreach (Collider col in model.GetComponentsInChildren<Collider>(true))
            col.enabled = false;
        model.SetActive(true);
        return model;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    private static void Hang(Player __instance)
    {
        // A guard stops a second component being added if Awake runs twice for the same player.
        if (__instance == null || __instance.GetComponent<HipOnBelt>() != null) return;
        __instance.gameObject.AddComponent<HipOnBelt>();
    }
}

/// <summary>Shows the belt lantern model on any player whose ZDO says it hangs on the belt.
/// The local owner publishes the state first.</summary>
internal sealed class HipOnBelt : MonoBehaviour
{
    private Player _player;
    private ZNetView _view;
    private GameObject _model;
    private bool _shown;
    private int _colour;
    private float _next;

    private void Awake()
    {
        _player = GetComponent<Player>();
        _view = GetComponent<ZNetView>();
        // A random start spreads the quarter-second checks of many players across frames.
        _next = UnityEngine.Random.value * 0.25f;
    }

    private void Update()
    {
        if (Time.time < _next) return;
        _next = Time.time + 0.25f;

        ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
        if (zdo == null || _player == null) return;

        // Only the client that owns the ZDO writes it; every client reads it.
        if (_player == Player.m_localPlayer && _view.IsOwner())
            LanternBelt.Publish(_player, zdo);

        bool shown = Lanterns.HipOn && !_player.IsDead() && zdo.GetInt(LanternBelt.BeltKey, 0) != 0;
        int colour = zdo.GetInt(LanternBelt.ColourKey, 0);
        // The model is rebuilt when the state or the colour changes, or when it should show but is
        // missing. If Build returned null, it retries every quarter second.
        if (shown == _shown && colour == _colour && (!shown || _model != null)) return;
        _shown = shown;
        _colour = colour;

        if (_model != null) { UnityEngine.Object.Destroy(_model); _model = null; }
        if (shown) _model = LanternBelt.Build(_player);
        // A fresh model's lights take the tint once, so a change never builds up.
        if (_model != null)
            foreach (Light light in _model.GetComponentsInChildren<Light>(true))
                light.color *= LanternBelt.Tint(colour);
    }

    private void OnDestroy()
    {
        // The belt model is parented under the hips, so it is destroyed explicitly along with the
        // component.
        if (_model != null) UnityEngine.Object.Destroy(_model);
    }
}
