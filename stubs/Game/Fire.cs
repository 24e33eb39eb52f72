// The game's plain stand-in: Fire.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Fire : MonoBehaviour
{
    public static List<Fire> s_fires = new List<Fire>();

    public void Awake()
    {
        s_fires.Add(this);
    }

    public void OnDestroy()
    {
        s_fires.Remove(this);
    }
}
