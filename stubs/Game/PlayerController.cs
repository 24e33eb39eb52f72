// The game's plain stand-in: PlayerController.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    public void FixedUpdate()
    {
    }

    public static bool HasInputDelay;
}
