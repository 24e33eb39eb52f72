// The game's plain stand-in: UITooltip, a hover tooltip's topic and text, and the one tooltip shown at a time.
using UnityEngine;
using UnityEngine.EventSystems;

public partial class UITooltip : MonoBehaviour
{
    public static UITooltip m_current;
    public static GameObject m_tooltip;
    public static GameObject m_hovered;

    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }

    /// <summary>
    /// This stub only records the hover; the game also builds the tooltip from m_tooltipPrefab with
    /// topic and text, which this stub never does.
    /// </summary>
    public void OnHoverStart(GameObject go)
    {
        m_current = this;
        m_hovered = go;
    }

    public void LateUpdate()
    {
        if (m_current == this && m_hovered != null && !m_hovered.activeInHierarchy)
        {
            HideTooltip();
        }
    }

    public static void HideTooltip()
    {
        if (m_tooltip != null)
        {
            Destroy(m_tooltip);
        }
        m_tooltip = null;
        m_current = null;
        m_hovered = null;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        OnHoverStart(eventData.pointerEnter);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this)
        {
            HideTooltip();
        }
    }
}
