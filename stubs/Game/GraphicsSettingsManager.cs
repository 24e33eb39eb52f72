// The game's plain stand-in: GraphicsSettingsManager, which applies the saved quality settings to the engine.
using UnityEngine;

public partial class GraphicsSettingsManager : MonoBehaviour
{
    public static GraphicsSettingsManager m_instance;

    public int m_qualityLevel = 2;

    public void Awake()
    {
        m_instance = this;
        ApplyQualitySettings();
    }

    public void ApplyQualitySettings()
    {
        m_qualityLevel = PlayerPrefs.GetInt("GraphicsQuality", m_qualityLevel);
        QualitySettings.SetQualityLevel(m_qualityLevel);
    }
}
