// Item durability loss multiplier: the game's wear rate is the world's own times the setting, followed a moment after either changes.
// Armour durability loss multiplier: the armour a hit wears loses that wear times the rate and the setting.
using CysaRa.Content;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches;

[HarmonyPatch]
internal static class DurabilityPatches
{
    private const float LookEvery = 0.5f;

    /// <summary>
    /// The world's own rate, as the game set it before the multiplier (world modifiers); DurabilityLeftOut swaps it in for
    /// the items it leaves out.
    /// </summary>
    internal static float WorldRate { get; private set; } = 1f;

    // The rate last written, to tell the game's own change of it from ours. NaN before the first write.
    private static float _applied = float.NaN;
    private static float _next;

    internal static void Init()
    {
        WorldRate = Game.m_durabilityRate;
        _applied = float.NaN;
        _next = 0f;
    }

    private static float Multiplier
    {
        get
        {
            float value = Plugin.ItemDurabilityLossMultiplier != null ? Plugin.ItemDurabilityLossMultiplier.Value : 1f;
            return float.IsNaN(value) || float.IsInfinity(value) ? 1f : Mathf.Max(0f, value);
        }
    }

    private static float ArmourMultiplier
    {
        get
        {
            float value = Plugin.ArmourDurabilityLossMultiplier != null ? Plugin.ArmourDurabilityLossMultiplier.Value : 1f;
            return float.IsNaN(value) || float.IsInfinity(value) ? 1f : Mathf.Max(0f, value);
        }
    }

    // The game takes a hit's wear off a worn piece at rate 1; that piece then loses the wear times the rate and the armour
    // multiplier, or at the world's own rate when Items left out of durability changes names it.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "DamageArmorDurability")]
    private static void ArmourStart(ItemDrop.ItemData ___m_chestItem, ItemDrop.ItemData ___m_legItem,
        ItemDrop.ItemData ___m_helmetItem, ItemDrop.ItemData ___m_shoulderItem, out float[] __state)
    {
        ItemDrop.ItemData[] worn = { ___m_chestItem, ___m_legItem, ___m_helmetItem, ___m_shoulderItem };
        __state = new float[worn.Length + 1];
        __state[0] = Game.m_durabilityRate;
        for (int i = 0; i < worn.Length; i++)
        {
            __state[i + 1] = worn[i] != null ? worn[i].m_durability : 0f;
        }
        Game.m_durabilityRate = 1f;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Player), "DamageArmorDurability")]
    private static void ArmourEnd(ItemDrop.ItemData ___m_chestItem, ItemDrop.ItemData ___m_legItem,
        ItemDrop.ItemData ___m_helmetItem, ItemDrop.ItemData ___m_shoulderItem, float[] __state)
    {
        Game.m_durabilityRate = __state[0];
        ItemDrop.ItemData[] worn = { ___m_chestItem, ___m_legItem, ___m_helmetItem, ___m_shoulderItem };
        for (int i = 0; i < worn.Length; i++)
        {
            float lost = worn[i] != null ? __state[i + 1] - worn[i].m_durability : 0f;
            if (lost > 0f)
            {
                float rate = DurabilityLeftOut.Has(worn[i]) ? WorldRate : __state[0] * ArmourMultiplier;
                worn[i].m_durability = Mathf.Max(0f, __state[i + 1] - lost * rate);
            }
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Game), nameof(Game.Update))]
    private static void Follow()
    {
        if (Time.time < _next)
        {
            return;
        }
        _next = Time.time + LookEvery;
        // A rate that is not the one written here was set by the game (a world's modifiers changing), so it is the world's own.
        if (float.IsNaN(_applied) || !Mathf.Approximately(Game.m_durabilityRate, _applied))
        {
            WorldRate = Game.m_durabilityRate;
        }
        float wanted = WorldRate * Multiplier;
        if (!Mathf.Approximately(Game.m_durabilityRate, wanted))
        {
            Game.m_durabilityRate = wanted;
        }
        _applied = Game.m_durabilityRate;
    }
}
