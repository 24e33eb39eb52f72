// The game's plain stand-in: Windmill, the wind-driven part of a smelter-like station; its power is the wind intensity.
using UnityEngine;

public partial class Windmill : MonoBehaviour
{
    public float m_minWindSpeed = 0.1f;

    public float GetPowerOutput()
    {
        float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        return wind >= m_minWindSpeed ? wind : 0f;
    }
}
