// The game's plain stand-in: ZPlayFabMatchmaking.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZPlayFabMatchmaking
{
    public float m_retryIn;

    /// <summary>
    /// Empty here; the game creates a PlayFab network.
    /// </summary>
    public void CreateAndJoinNetwork()
    {
    }

    public void CreateLobby()
    {
    }

    public void OnCheckJoinCodeSuccess(object result)
    {
    }

    public void OnSessionUpdated()
    {
    }
}
