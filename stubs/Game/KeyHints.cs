// The game's plain stand-in: KeyHints, the key hints shown for the current mode (building, combat, inventory ...).
using UnityEngine;

public partial class KeyHints : MonoBehaviour
{
    public static KeyHints m_instance;

    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;
    public bool m_keyHintsEnabled = true;

    public static KeyHints instance => m_instance;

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

    public void Update()
    {
        UpdateHints();
    }

    public void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        bool visible = m_keyHintsEnabled && player != null && !player.IsDead();
        bool inventory = visible && InventoryGui.IsVisible();
        bool container = inventory && InventoryGui.instance.IsContainerOpen();
        if (m_inventoryHints != null)
        {
            m_inventoryHints.SetActive(inventory && !container);
        }
        if (m_inventoryWithContainerHints != null)
        {
            m_inventoryWithContainerHints.SetActive(container);
        }
        if (m_buildHints != null)
        {
            m_buildHints.SetActive(visible && !inventory && player.InPlaceMode());
        }
        if (m_combatHints != null)
        {
            m_combatHints.SetActive(visible && !inventory && !player.InPlaceMode());
        }
    }
}
