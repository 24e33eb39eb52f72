// The game's plain stand-in: ZSteamSocket.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZSteamSocket
{
    public void Close()
    {
    }
}
