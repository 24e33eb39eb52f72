// The game's plain stand-in: Recipe.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Recipe : ScriptableObject
{
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        return m_amount * craftMultiplier;
    }

    public CraftingStation GetRequiredStation(int quality)
    {
        return m_craftingStation;
    }

    /// <summary>
    /// The quality is ignored here, unlike the game, where the required station level rises by one
    /// for each quality step above 1.
    /// </summary>
    public int GetRequiredStationLevel(int quality)
    {
        return Math.Max(1, m_minStationLevel);
    }

    public int m_amount;
    public CraftingStation m_craftingStation;
    public bool m_enabled = true;
    public ItemDrop m_item;
    public int m_minStationLevel;
    public CraftingStation m_repairStation;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
