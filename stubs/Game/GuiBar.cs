// The game's plain stand-in: GuiBar, a bar showing a value from 0 to its maximum, with its colour.
using UnityEngine;

public partial class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    public float m_maxValue = 1f;
    public float m_width;
    public Color m_color = Color.white;
    public Color m_originalColor = Color.white;

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp(value, 0f, m_maxValue);
    }

    public void SetColor(Color color)
    {
        m_color = color;
    }

    public Color GetColor()
    {
        return m_color;
    }

    public void ResetColor()
    {
        m_color = m_originalColor;
    }
}
