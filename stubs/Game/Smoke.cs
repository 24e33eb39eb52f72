// The game's plain stand-in: Smoke.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Smoke : MonoBehaviour
{
    public void Awake()
    {
    }
}
