// The game's plain stand-in: Room.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Room : MonoBehaviour
{
    public Theme m_theme = Theme.Crypt;
    public bool m_entrance;
    public bool m_endCap;
    public bool m_divider;
    public int m_endCapPrio;
    public int m_minPlaceOrder;
    public float m_weight = 1f;
    public bool m_faceCenter;
    public bool m_perimeter;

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
