// The game's plain stand-in: InventoryGui, the inventory, container and crafting window, its state and crafting bookkeeping.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGui : MonoBehaviour
{
    public enum SortMethod
    {
        None,
        Name,
        Type,
        Weight
    }

    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject element, bool canCraft, int amount = 1)
        {
            Recipe = recipe;
            ItemData = item;
            InterfaceElement = element;
            CanCraft = canCraft;
            Amount = amount;
        }

        public Recipe Recipe { get; }

        public ItemDrop.ItemData ItemData { get; }

        public GameObject InterfaceElement { get; }

        public bool CanCraft { get; }

        public int Amount { get; }
    }

    public static InventoryGui m_instance;

    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_info;
    public Transform m_inventoryRoot;
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;
    public TMP_Text m_containerName;
    public TMP_Text m_weight;
    public TMP_Text m_armor;
    public Toggle m_pvp;
    public Button m_dropButton;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public Button m_craftButton;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_variantButton;
    public RectTransform m_recipeListRoot;
    public Scrollbar m_recipeListScroll;
    public float m_recipeListSpace = 30f;
    public float m_recipeListBaseSize;
    public GameObject m_recipeElementPrefab;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_itemCraftType;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public Image m_craftingStationIcon;
    public RectTransform m_craftingStationLevelRoot;
    public TMP_Text m_craftingStationLevel;
    public TMP_Text m_craftingStationName;
    public Image m_minStationLevelIcon;
    public TMP_Text m_minStationLevelText;
    public Transform m_splitDialog;
    public Transform m_variantDialog;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public EffectList m_moveItemEffects = new EffectList();
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public Animator m_animator;
    public float m_craftDuration = 2f;
    public float m_playerHeight;
    public float m_invGridHeight = 70f;
    public Color m_minStationLevelBasecolor = Color.white;
    public bool m_waitForContainerStack;
    public int m_multiCraftAmount = 1;
    public float m_autoCloseDistance = 4f;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public int m_selectedVariant;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public float m_craftTimer = -1f;
    public bool m_multiCrafting;
    public Container m_currentContainer;
    public bool m_firstContainerUpdate = true;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public int m_activeGroup = 1;
    public int m_hiddenFrames = 9999;
    public bool m_visible;

    public static InventoryGui instance => m_instance;

    public InventoryGrid ContainerGrid => m_containerGrid;

    public void Awake()
    {
        m_instance = this;
    }

    public void Start()
    {
        Hide();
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

    public bool IsContainerOpen()
    {
        return m_currentContainer != null;
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible)
        {
            m_hiddenFrames++;
            return;
        }
        m_hiddenFrames = 0;
        if (player == null)
        {
            Hide();
            return;
        }
        UpdateInventory(player);
        UpdateContainer(player);
        UpdateInventoryWeight(player);
        UpdateRecipe(player, Time.deltaTime);
    }

    public void Show(Container container, int activeGroup = 1)
    {
        m_activeGroup = activeGroup;
        if (container != null)
        {
            if (m_currentContainer != null && m_currentContainer != container)
            {
                m_currentContainer.SetInUse(false);
            }
            m_currentContainer = container;
            m_firstContainerUpdate = true;
        }
        if (!m_visible)
        {
            m_visible = true;
            m_hiddenFrames = 0;
        }
        if (Player.m_localPlayer != null)
        {
            UpdateCraftingPanel(true);
        }
    }

    public void Hide()
    {
        if (m_dragGo != null)
        {
            SetupDragItem(null, null, 1);
        }
        CloseContainer();
        m_visible = false;
        m_craftTimer = -1f;
        m_craftRecipe = null;
    }

    // The chest that was open is no longer in use once its window closes.
    public void CloseContainer()
    {
        if (m_currentContainer != null)
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = null;
        if (m_containerGrid != null)
        {
            m_containerGrid.UpdateInventory(null, null, null);
        }
    }

    public void SetInventorySize(int rows)
    {
        if (m_playerGrid != null && Player.m_localPlayer != null)
        {
            m_playerGrid.m_height = rows;
        }
    }

    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            return;
        }
        if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
        {
            CloseContainer();
            return;
        }
        if (m_containerGrid != null)
        {
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        }
        if (m_containerName != null)
        {
            m_containerName.text = Localization.instance.Localize(m_currentContainer.GetInventory().GetName());
        }
        m_firstContainerUpdate = false;
    }

    public void UpdateInventory(Player player)
    {
        if (m_playerGrid != null)
        {
            m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        }
    }

    public void UpdateInventoryWeight(Player player)
    {
        if (m_weight != null)
        {
            m_weight.text = Mathf.CeilToInt(player.GetInventory().GetTotalWeight()) + "/" + Mathf.CeilToInt(player.GetMaxCarryWeight());
        }
    }

    /// <summary>
    /// Empty in this stub, and Update does not call it; the game's window fills in the player's
    /// stats, such as armor, here.
    /// </summary>
    public void UpdateCharacterStats(Player player)
    {
    }

    /// <summary>
    /// Empty in this stub, so nothing follows the pointer while dragging; in the game the dragged
    /// item's icon is moved along with the mouse.
    /// </summary>
    public void UpdateItemDrag()
    {
    }

    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        // This stub lists every enabled recipe in ObjectDB; the game lists only the recipes the
        // player knows and that the nearby crafting station allows.
        UpdateRecipeList(ObjectDB.instance != null ? ObjectDB.instance.m_recipes : new List<Recipe>());
    }

    public void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        foreach (RecipeDataPair pair in m_availableRecipes)
        {
            if (pair.InterfaceElement != null)
            {
                Destroy(pair.InterfaceElement);
            }
        }
        m_availableRecipes.Clear();
        if (player == null)
        {
            return;
        }
        foreach (Recipe recipe in recipes)
        {
            if (recipe != null && recipe.m_item != null && recipe.m_enabled)
            {
                AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1, 1));
            }
        }
    }

    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        GameObject element = null;
        if (m_recipeElementPrefab != null && m_recipeListRoot != null)
        {
            element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
            element.SetActive(true);
        }
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    public void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        m_selectedVariant = 0;
    }

    public void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0f || m_craftRecipe == null)
        {
            return;
        }
        m_craftTimer += dt;
        if (m_craftTimer >= m_craftDuration)
        {
            DoCrafting(player);
            m_craftTimer = -1f;
        }
    }

    /// <summary>
    /// Empty in this stub; the game's window updates its repair button and station state here.
    /// </summary>
    public void UpdateRepair()
    {
    }

    public void SetupRequirementList(int quality, Player player, bool allowedQuality)
    {
        if (m_selectedRecipe.Recipe == null)
        {
            return;
        }
        int index = 0;
        foreach (Piece.Requirement requirement in m_selectedRecipe.Recipe.m_resources)
        {
            if (index >= m_recipeRequirementList.Length)
            {
                break;
            }
            if (SetupRequirement(m_recipeRequirementList[index].transform, requirement, player, true, quality, 1))
            {
                index++;
            }
        }
        for (; index < m_recipeRequirementList.Length; index++)
        {
            HideRequirement(m_recipeRequirementList[index].transform);
        }
    }

    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        if (req == null || req.m_resItem == null)
        {
            HideRequirement(elementRoot);
            return false;
        }
        int amount = req.GetAmount(quality) * craftMultiplier;
        if (amount <= 0)
        {
            HideRequirement(elementRoot);
            return false;
        }
        if (elementRoot != null)
        {
            elementRoot.gameObject.SetActive(true);
            TMP_Text text = elementRoot.GetComponentInChildren<TMP_Text>();
            if (text != null)
            {
                text.text = amount.ToString();
            }
        }
        return true;
    }

    public static void HideRequirement(Transform elementRoot)
    {
        if (elementRoot != null)
        {
            elementRoot.gameObject.SetActive(false);
        }
    }

    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedRecipe.Recipe == null)
        {
            return;
        }
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant;
        m_craftTimer = 0f;
    }

    public void OnCraftCancelPressed()
    {
        m_craftTimer = -1f;
        m_craftRecipe = null;
    }

    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || player == null)
        {
            return;
        }
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, quality, amount))
        {
            return;
        }
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
        }
        else
        {
            player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount * amount, quality,
                m_craftVariant, player.GetPlayerID(), player.GetPlayerName(), false, false);
        }
        player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, amount);
        GameStandIn.Print("[crafted] " + Localization.instance.Localize(m_craftRecipe.m_item.m_itemData.m_shared.m_name));
    }

    public void OnRepairPressed()
    {
        RepairOneItem();
    }

    /// <summary>
    /// This stub restores the first damaged item whose repair flag is set, needing no crafting
    /// station; the game repairs only items the current station can handle.
    /// </summary>
    public void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (CanRepair(item) && item.m_durability < item.GetMaxDurability())
            {
                item.m_durability = item.GetMaxDurability();
                return;
            }
        }
    }

    public bool HaveRepairableItems()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return false;
        }
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (CanRepair(item) && item.m_durability < item.GetMaxDurability())
            {
                return true;
            }
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRepair(ItemDrop.ItemData item)
    {
        // Only the item's own flag is checked in this stub; the game also requires a crafting
        // station able to repair that item.
        return item != null && item.m_shared.m_canBeReparied;
    }

    public void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null)
        {
            return;
        }
        player.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    public void OnStackAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null)
        {
            return;
        }
        m_currentContainer.GetInventory().StackAll(player.GetInventory(), false);
    }

    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (item == null)
        {
            SetupDragItem(null, null, 1);
            return;
        }
        if (mod == InventoryGrid.Modifier.Move && m_currentContainer != null && Player.m_localPlayer != null)
        {
            Inventory target = grid.GetInventory() == Player.m_localPlayer.GetInventory()
                ? m_currentContainer.GetInventory()
                : Player.m_localPlayer.GetInventory();
            target.MoveItemToThis(grid.GetInventory(), item);
            return;
        }
        SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
        }
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }
}
