// The game's plain stand-in: Leviathan.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Leviathan : MonoBehaviour
{
    /// <summary>
    /// This stub has an empty body. In the game, a leviathan dives away and is removed.
    /// </summary>
    public void Leave()
    {
    }

    public void OnHit()
    {
    }

    public PlayerProfile.Stats m_leaveStat;
}
