/*
 * Helpers for weapon glow and for sharing one float per player over the network. Worn finds the
 * right-hand item instance only when the equipped item's hash matches the prefab asked for. Emit
 * and Darken set emission colours, one per renderer and the other on a prefab's shared materials.
 * Publish writes a value to the local player's ZDO with throttling, and Read reads any player's
 * value back with a fallback.
 */
using System;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace CysaRa.Content;

internal static class LegendLit
{
    internal static readonly int Emission = Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// Either field reference may come back null when it cannot be bound, and Worn then returns
    /// null.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
        SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, int> RightHash =
        SafeAccess.FieldRef<VisEquipment, int>("m_currentRightItemHash");
    private static MaterialPropertyBlock _block;

    internal static GameObject Worn(Player player, string prefab)
    {
        return string.IsNullOrEmpty(prefab) ? null : Worn(player, prefab.GetStableHashCode());
    }

    internal static GameObject Worn(Player player, int prefab)
    {
        if (player == null || RightInstance == null || RightHash == null) return null;
        var vis = ((Humanoid)player).GetVisEquipment();
        if (vis == null || RightHash(vis) != prefab) return null;
        return RightInstance(vis);
    }

    internal static bool Skipped(Renderer shown)
    {
        if (shown == null || shown is ParticleSystemRenderer || shown is TrailRenderer || shown is LineRenderer) return true;
        var name = shown.gameObject.name;
        // Renderers on objects named "sash" or starting with "MP_RarityShell" get no glow.
        return name == "sash" || name.StartsWith("MP_RarityShell", StringComparison.Ordinal);
    }

    internal static void Emit(Renderer shown, Color glow)
    {
        if (shown == null) return;
        // One block is reused for every call; fetching the renderer's block first keeps its other
        // properties intact.
        _block ??= new MaterialPropertyBlock();
        shown.GetPropertyBlock(_block);
        _block.SetColor(Emission, FxCalm.Emit(glow, shown.sharedMaterial, -1));
        shown.SetPropertyBlock(_block);
    }

    internal static int Darken(GameObject prefab)
    {
        if (prefab == null) return 0;
        var dark = 0;
        foreach (var shown in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (Skipped(shown)) continue;

            foreach (var mat in shown.sharedMaterials)
            {
                // This writes to shared materials, so the black emission reaches every object
                // using them; the return value counts the materials changed.
                if (mat != null && mat.HasProperty(Emission)) { mat.SetColor(Emission, Color.black); dark++; }
            }
        }
        return dark;
    }

    internal static void Publish(Player player, string key, float value, ref float sent, ref float at)
    {
        if (player == null || player != Player.m_localPlayer) return;
        // Skips a write when the value moved less than 0.02 and the last write was under 2 seconds
        // ago. With 0.50 sent at t=10, 0.51 at t=11 is skipped, but the same value at t=12.5 is
        // written.
        if (Mathf.Abs(value - sent) < 0.02f && Time.time - at < 2f) return;
        var view = player.GetComponent<ZNetView>();
        // Only the owner of the ZDO writes to it.
        var zdo = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set(key, value);
        sent = value; at = Time.time;
    }

    internal static float Read(Player player, string key, float fallback)
    {
        return Read(player, key.GetStableHashCode(), fallback);
    }

    internal static float Read(Player player, int key, float fallback)
    {
        var view = player != null ? player.GetComponent<ZNetView>() : null;
        if (view == null || !view.IsValid()) return fallback;
        var zdo = view.GetZDO();
        return zdo == null ? fallback : zdo.GetFloat(key, fallback);
    }
}
