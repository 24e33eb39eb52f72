// The game's plain stand-in: Talker.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Talker : MonoBehaviour
{
    public enum Type
    {
        Normal,
        Shout,
        Ping,
    }
}
