// The game's plain stand-in: InventoryElement, one slot of an InventoryGrid and the parts it shows.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_equiped;
    public Image m_queued;
    public Image m_noteleport;
    public Image m_food;
    public GameObject m_selected;
    public Image m_dropFocus;
    public GuiBar m_durability;
    public UITooltip m_tooltip;
    public Button m_button;
    public bool m_used;

    public Vector2i Position => m_pos;

    public void Initialize(int x, int y)
    {
        m_pos = new Vector2i(x, y);
    }

    public RectTransform GetElementRectTransform()
    {
        return transform as RectTransform;
    }
}
