// The game's plain stand-in: EnvSetup, one kind of weather (its name and what it means for cold, wet and light).
using System;
using UnityEngine;

[Serializable]
public partial class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public bool m_isColdAtNight = true;
    public bool m_alwaysDark;
    public float m_fogDensityNight = 0.01f;
    public float m_fogDensityDay = 0.01f;
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;
    public float m_windMin;
    public float m_windMax = 1f;
    public GameObject[] m_psystems = new GameObject[0];
    public string m_musicMorning = "";
    public string m_musicEvening = "";
    public string m_musicDay = "";
    public string m_musicNight = "";

    public EnvSetup Clone()
    {
        return (EnvSetup)MemberwiseClone();
    }
}
