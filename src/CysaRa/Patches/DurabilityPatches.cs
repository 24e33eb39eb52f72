// Item durability loss multiplier: the game's wear rate is the world's own times the setting, followed a moment after either changes.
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
