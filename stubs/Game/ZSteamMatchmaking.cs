// The game's plain stand-in: ZSteamMatchmaking.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZSteamMatchmaking
{
    public void RegisterServer()
    {
    }
}
