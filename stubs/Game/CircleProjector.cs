// The game's plain stand-in: CircleProjector.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CircleProjector : MonoBehaviour
{
    public LayerMask m_mask;
    public int m_nrOfSegments = 20;
    public float m_radius;
    public List<GameObject> m_segments = new List<GameObject>();

    /// <summary>
    /// Empty here, so no segments are ever placed.
    /// </summary>
    public void Update()
    {
    }
}
