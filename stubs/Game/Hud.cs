// The game's plain stand-in: Hud, the in-game overlay (bars, crosshair, build menu, event bar, loading screen) and its state.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

public partial class Hud : MonoBehaviour
{
    public static Hud m_instance;
    public static bool m_userHidden;

    public GameObject m_rootObject;
    public GameObject m_buildHud;
    public BuildUi m_buildUi;
    public GameObject m_pieceSelectionWindow;
    public RectTransform m_pieceListRoot;
    public RectTransform m_pieceListMask;
    public float m_pieceIconSpacing = 64f;
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;
    public Image m_buildIcon;
    public GameObject[] m_requirementItems = new GameObject[0];
    public Image m_crosshair;
    public TMP_Text m_hoverName;
    public RectTransform m_statusEffectListRoot;
    public float m_statusEffectSpacing = 55f;
    public List<RectTransform> m_statusEffects = new List<RectTransform>();
    public GameObject m_eventBar;
    public TMP_Text m_eventName;
    public RectTransform m_foodBarRoot;
    public RectTransform m_foodBaseBar;
    public Image[] m_foodBars = new Image[0];
    public RectTransform m_healthPanel;
    public RectTransform m_gpRoot;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public Animator m_staminaAnimator;
    public Animator m_eitrAnimator;
    public float m_staminaBarSize;
    public float m_healthBarSize;
    public float m_eitrBarSize;
    public int m_staminaFlashes;
    public int m_eitrFlashes;
    public Image m_loadingImage;
    public List<string> m_loadingTips = new List<string>();
    public RadialBase m_radialMenu;
    public ValheimRadialConfig m_config;
    public bool m_pieceSelectionVisible;
    public int m_selectedPieceIndex;

    public static Hud instance => m_instance;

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

    public static bool IsUserHidden()
    {
        return m_userHidden;
    }

    public static bool IsPieceSelectionVisible()
    {
        return m_instance != null && m_instance.m_pieceSelectionVisible;
    }

    public static bool InRadial()
    {
        return m_instance != null && m_instance.m_radialMenu != null && m_instance.m_radialMenu.IsOpen;
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_rootObject != null)
        {
            m_rootObject.SetActive(player != null && !m_userHidden);
        }
        if (player == null)
        {
            return;
        }
        float deltaTime = Time.deltaTime;
        UpdateCrosshair(player, deltaTime);
        UpdateFood(player);
        UpdateEvent(player);
        UpdateStatusEffects(player.GetSEMan().GetStatusEffects());
    }

    /// <summary>
    /// Only sets the hover text in this stub; the game also updates the crosshair itself and the
    /// bow draw indicator.
    /// </summary>
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        if (m_hoverName == null)
        {
            return;
        }
        GameObject hover = player.GetHoverObject();
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }

    /// <summary>
    /// Empty in this stub, unlike the game, which fills the food bars and icons from the foods the
    /// player has eaten.
    /// </summary>
    public void UpdateFood(Player player)
    {
    }

    public void UpdateEvent(Player player)
    {
        RandomEvent activeEvent = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
        if (m_eventBar != null)
        {
            m_eventBar.SetActive(activeEvent != null);
        }
        if (activeEvent != null && m_eventName != null)
        {
            m_eventName.text = Localization.instance.Localize(activeEvent.GetHudText());
        }
    }

    /// <summary>
    /// Empty in this stub, unlike the game, which lays out one icon for each active status effect.
    /// </summary>
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealthBarSize(float size)
    {
        m_healthBarSize = size;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStaminaBarSize(float size)
    {
        m_staminaBarSize = size;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEitrBarSize(float size)
    {
        m_eitrBarSize = size;
    }

    public void StaminaBarEmptyFlash()
    {
        m_staminaFlashes++;
    }

    public void EitrBarEmptyFlash()
    {
        m_eitrFlashes++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TogglePieceSelection()
    {
        m_pieceSelectionVisible = !m_pieceSelectionVisible;
        if (m_pieceSelectionWindow != null)
        {
            m_pieceSelectionWindow.SetActive(m_pieceSelectionVisible);
        }
    }

    public void UpdatePieceList(Player player, Vector2Int selectedNr, Piece.PieceCategory category, bool updateAllBuildStatuses)
    {
        int columns = 15;
        int rows = 6;
        m_selectedPieceIndex = selectedNr.y * columns + selectedNr.x;
        if (m_pieceListRoot != null)
        {
            m_pieceListRoot.sizeDelta = new Vector2(m_pieceListRoot.sizeDelta.x, rows * m_pieceIconSpacing);
        }
    }

    public Vector2Int GetSelectedGrid()
    {
        int columns = 15;
        int rows = 6;
        int index = Mathf.Max(0, m_selectedPieceIndex);
        return new Vector2Int(index % columns, Mathf.Min(rows - 1, index / columns));
    }

    public void SetupPieceInfo(Piece piece)
    {
        if (m_buildSelection != null)
        {
            m_buildSelection.text = piece != null ? Localization.instance.Localize(piece.m_name) : "";
        }
        if (m_pieceDescription != null)
        {
            m_pieceDescription.text = piece != null ? Localization.instance.Localize(piece.m_description) : "";
        }
        if (m_buildIcon != null)
        {
            m_buildIcon.sprite = piece != null ? piece.m_icon : null;
        }
    }

    public void ShuffleTips()
    {
        for (int index = m_loadingTips.Count - 1; index > 0; index--)
        {
            int other = Random.Range(0, index + 1);
            string tip = m_loadingTips[index];
            m_loadingTips[index] = m_loadingTips[other];
            m_loadingTips[other] = tip;
        }
    }
}
