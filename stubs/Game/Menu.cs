// The game's plain stand-in: Menu, the in-game pause menu (Escape) and its open state.
using UnityEngine;

public partial class Menu : MonoBehaviour
{
    public static Menu m_instance;

    public GameObject m_root;
    public bool m_visible;
    public int m_hiddenFrames;

    public static Menu instance => m_instance;

    public void Awake()
    {
        m_instance = this;
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.m_visible;
    }

    public void Update()
    {
        if (!m_visible)
        {
            m_hiddenFrames++;
        }
        if (ZInput.GetButtonDown("Menu") && !TextInput.IsVisible() && !Minimap.InTextInput()
            && !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible())
        {
            if (m_visible)
            {
                Hide();
            }
            else if (!InventoryGui.IsVisible() && !StoreGui.IsVisible())
            {
                Show();
            }
        }
    }

    public void Show()
    {
        m_visible = true;
        if (m_root != null)
        {
            m_root.SetActive(true);
        }
    }

    public void Hide()
    {
        m_visible = false;
        m_hiddenFrames = 0;
        if (m_root != null)
        {
            m_root.SetActive(false);
        }
    }
}
