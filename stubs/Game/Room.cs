// The game's plain stand-in: Room.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Room : MonoBehaviour
{
    public float m_weight = 1f;

    [Flags]
    public enum Theme
    {
        None = 0,
        Crypt = 1,
        SunkenCrypt = 2,
        Cave = 4,
        ForestCrypt = 8,
        GoblinCamp = 16,
        MeadowsVillage = 32,
        MeadowsFarm = 64,
        DvergerTown = 128,
        DvergerBoss = 256,
        ForestCryptHildir = 512,
        CaveHildir = 1024,
        PlainsFortHildir = 2048,
        AshlandRuins = 4096,
        FortressRuins = 8192
    }
}
