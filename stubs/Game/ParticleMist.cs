// The game's plain stand-in: ParticleMist.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;
    public float m_distantEmissionMax;
    public float m_emissionMax;
    public float m_emissionPerUnit;
    public int m_localEmission;
    public int m_localEmissionPerUnit;
}
