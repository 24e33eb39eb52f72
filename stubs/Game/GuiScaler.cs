// The game's plain stand-in: GuiScaler, the GUI scale the player chose (kept in PlayerPrefs "GuiScale").
using UnityEngine;

public partial class GuiScaler : MonoBehaviour
{
    public static float m_largeGuiScale = 1f;

    public static void SetScale(float scale)
    {
        m_largeGuiScale = scale;
    }

    public static void LoadGuiScale()
    {
        m_largeGuiScale = PlayerPrefs.GetFloat("GuiScale", 1f);
    }
}
