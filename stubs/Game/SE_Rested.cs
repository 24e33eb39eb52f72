// The game's plain stand-in: SE_Rested.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Rested : SE_Stats
{
    public List<Piece> GetNearbyComfortPieces(Vector3 point)
    {
        return new List<Piece>();
    }

    /// <summary>
    /// Always 0 here, unlike the game, which counts nearby comfort pieces.
    /// </summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        return default;
    }

    public static int CalculateComfortLevel(Player player)
    {
        return default;
    }

    public override float GetDuration()
    {
        return default;
    }

    public float m_baseTTL;
    public float m_TTLPerComfortLevel;

    public void UpdateTTL()
    {
    }
}
