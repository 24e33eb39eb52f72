/*
 * Scales the level, raise, smooth and paint radii of each Hoe build piece carrying a TerrainOp by
 * one multiplier, rerunning when items register or a change touches the hoe radius or square tool
 * entries. Baseline holds each settings object's radii as first seen, so later runs scale from
 * those and never compound. Applied gives the multiplier in force for a known settings object and
 * 1 for any other or null.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

// Widens the hoe's ground tools by the configured multiplier, measured against each tool's original radii.
internal static class TerrainTools
{
    internal static float Applied(TerrainOp.Settings settings) =>
        settings == null || !Baseline.ContainsKey(settings) ? 1f : _multiplier;

    internal static void Init()
    {
        ConfigSync.Changed += Follow;
        ItemManager.OnItemsRegistered += Apply;
    }

    private static void Follow()
    {
        if (ConfigSync.Touches(Plugin.HoeRadiusMultiplier?.Entry, Plugin.SquareGroundTools?.Entry)) Apply();
    }

    internal static void Apply()
    {
        // ApplySquare runs before the early returns, so it happens even when the hoe or its table
        // is missing.
        GroundTools.ApplySquare();
        if (Plugin.HoeRadiusMultiplier == null || ObjectDB.instance == null) return;
        GameObject hoe = ObjectDB.instance.GetItemPrefab("Hoe");
        ItemDrop drop = hoe != null ? hoe.GetComponent<ItemDrop>() : null;
        PieceTable table = drop?.m_itemData?.m_shared?.m_buildPieces;
        if (table == null || table.m_pieces == null) return;

        // When IsAside is true for this key the multiplier is 1; otherwise the value is clamped to
        // 1 to 10, so 0.5 becomes 1 and 12 becomes 10.
        float multiplier = StepAside.IsAside("3 - Building/Hoe radius multiplier") ? 1f : Mathf.Clamp(Plugin.HoeRadiusMultiplier.Value, 1f, 10f);
        _multiplier = multiplier;
        int count = 0;
        foreach (GameObject piece in table.m_pieces)
        {
            TerrainOp op = piece != null ? piece.GetComponent<TerrainOp>() : null;
            if (op == null || op.m_settings == null) continue;
            TerrainOp.Settings settings = op.m_settings;
            // Radii are stored only the first time a settings object is seen; with a level radius
            // of 2, a multiplier of 3 gives 6 and a later 2 gives 4, not 12.
            if (!Baseline.TryGetValue(settings, out float[] baseline))
            {
                baseline = new float[] { settings.m_levelRadius, settings.m_raiseRadius, settings.m_smoothRadius, settings.m_paintRadius };
                Baseline[settings] = baseline;
            }
            settings.m_levelRadius = baseline[0] * multiplier;
            settings.m_raiseRadius = baseline[1] * multiplier;
            settings.m_smoothRadius = baseline[2] * multiplier;
            settings.m_paintRadius = baseline[3] * multiplier;
            count++;
        }
        if (count > 0 && !Mathf.Approximately(multiplier, 1f))
            Plugin.Log.LogInfo("Hoe tools work a circle " + multiplier.ToString("0.##") + " times as wide (" + count + " tools).");
    }

    private static readonly Dictionary<TerrainOp.Settings, float[]> Baseline = new Dictionary<TerrainOp.Settings, float[]>();
    private static float _multiplier = 1f;
}
