// The game's plain stand-in: ArcheryTarget.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ArcheryTarget : MonoBehaviour
{
    public void OnProjectileHit(Character owner)
    {
    }
}
