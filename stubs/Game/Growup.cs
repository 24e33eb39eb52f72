// The game's plain stand-in: Growup.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Growup : MonoBehaviour
{
    public void GrowUpdate()
    {
    }

    public GameObject m_grownPrefab;
    public float m_growTime;
}
