// The game's plain stand-in: CircleProjector.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CircleProjector : MonoBehaviour
{
    public LayerMask m_mask;
    public float m_nrOfSegments;
    public float m_radius;

    public void Update()
    {
    }
    public List<GameObject> m_segments = new List<GameObject>();
}
