// The game's plain stand-in: VisEquipment.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
    /// <summary>
    /// Only compares and stores the hashes here, ignoring leftVariant; the game's version also
    /// swaps the back item models.
    /// </summary>
    public bool SetBackEquipped(int leftItem, int rightItem, int leftVariant)
    {
        bool changed = m_currentLeftBackItemHash != leftItem || m_currentRightBackItemHash != rightItem;
        m_currentLeftBackItemHash = leftItem;
        m_currentRightBackItemHash = rightItem;
        return changed;
    }

    /// <summary>
    /// hairHash is ignored and no helmet model is attached here, unlike the game, which replaces
    /// the helmet object.
    /// </summary>
    public bool SetHelmetEquipped(int hash, int hairHash = 0)
    {
        bool changed = m_currentHelmetItemHash != hash;
        m_currentHelmetItemHash = hash;
        return changed;
    }

    public bool SetLeftHandEquipped(int hash, int variant)
    {
        bool changed = m_currentLeftItemHash != hash;
        m_currentLeftItemHash = hash;
        return changed;
    }

    public bool SetRightHandEquipped(int hash)
    {
        bool changed = m_currentRightItemHash != hash;
        m_currentRightItemHash = hash;
        return changed;
    }

    public bool SetShoulderEquipped(int hash, int variant)
    {
        bool changed = m_currentShoulderItemHash != hash;
        m_currentShoulderItemHash = hash;
        return changed;
    }

    /// <summary>
    /// Empty here, so stored hashes never turn into models; the game's version applies the
    /// equipment data to the character.
    /// </summary>
    public void UpdateEquipmentVisuals()
    {
    }

    // Fields the plug-in reaches by name.
    public GameObject m_beardItemInstance;
    public List<GameObject> m_chestItemInstances = new List<GameObject>();
    public int m_currentBeardItemHash;
    public int m_currentChestItemHash;
    public int m_currentHairItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentLeftBackItemHash;
    public int m_currentLeftItemHash;
    public int m_currentLegItemHash;
    public int m_currentModelIndex;
    public int m_currentRightBackItemHash;
    public int m_currentRightItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentTrinketItemHash;
    public int m_currentUtilityItemHash;
    public Vector3 m_hairColor;
    public GameObject m_hairItemInstance;
    public GameObject m_helmetItemInstance;
    public GameObject m_leftBackItemInstance;
    public GameObject m_leftItemInstance;
    public List<GameObject> m_legItemInstances = new List<GameObject>();
    public LODGroup m_lodGroup;
    public int m_modelIndex;
    public ZNetView m_nview;
    public GameObject m_rightBackItemInstance;
    public GameObject m_rightItemInstance;
    public List<GameObject> m_shoulderItemInstances = new List<GameObject>();
    public Vector3 m_skinColor;
    public List<GameObject> m_utilityItemInstances = new List<GameObject>();

    // The armour pieces made for an item (its item hash first, as patches read it); a blank placeholder has none.
    public List<GameObject> AttachArmor(int itemHash)
    {
        // Always empty in this stub, so the chest and leg instance lists stay empty; the game
        // instantiates the item's armour models onto the body.
        return new List<GameObject>();
    }

    // The item's model attached to a joint; a blank placeholder has none.
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false, int quality = 0)
    {
        // Always null here, whatever the item; the game instantiates the item's model under joint.
        return default;
    }

    public void CustomUpdate(float deltaTime, float time)
    {
    }

    public Transform m_backAtgeir;
    public Transform m_backBow;
    public Transform m_backMelee;
    public Transform m_backShield;
    public Transform m_backTool;
    public Transform m_backTwohandedMelee;
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_helmet;
    public bool m_isArmorStand;
    public bool m_isPlayer;
    public Transform m_leftHand;
    public VisEquipment.PlayerModel[] m_models = new VisEquipment.PlayerModel[0];
    public Transform m_rightHand;

    public void SetBeardItem(int hash)
    {
        m_currentBeardItemHash = hash;
    }

    public bool SetChestEquipped(int hash)
    {
        if (m_currentChestItemHash == hash)
        {
            return false;
        }

        m_currentChestItemHash = hash;
        m_chestItemInstances = hash != 0 ? AttachArmor(hash) : new List<GameObject>();
        return true;
    }

    public void SetChestItem(int itemHash)
    {
        SetChestEquipped(itemHash);
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
    }

    public void SetHairItem(int hash)
    {
        m_currentHairItemHash = hash;
    }

    public void SetHelmetItem(int itemHash)
    {
        SetHelmetEquipped(itemHash);
    }

    public void SetLeftBackItem(int itemHash, int variant, int quality)
    {
        m_currentLeftBackItemHash = itemHash;
    }

    public void SetLeftItem(int itemHash, int variant, int quality)
    {
        SetLeftHandEquipped(itemHash, variant);
    }

    public bool SetLegEquipped(int hash)
    {
        if (m_currentLegItemHash == hash)
        {
            return false;
        }

        m_currentLegItemHash = hash;
        m_legItemInstances = hash != 0 ? AttachArmor(hash) : new List<GameObject>();
        return true;
    }

    public void SetLegItem(int itemHash)
    {
        SetLegEquipped(itemHash);
    }

    public void SetModel(int index)
    {
        m_modelIndex = index;
        m_currentModelIndex = index;
    }

    public void SetRightBackItem(int itemHash, int variant)
    {
        m_currentRightBackItemHash = itemHash;
    }

    public void SetRightItem(int itemHash, int variant)
    {
        SetRightHandEquipped(itemHash);
    }

    public void SetShoulderItem(int itemHash, int variant, int quality)
    {
        SetShoulderEquipped(itemHash, variant);
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
    }

    public void SetTrinketItem(int hash)
    {
        m_currentTrinketItemHash = hash;
    }

    public void SetUtilityItem(int hash)
    {
        m_currentUtilityItemHash = hash;
    }

    /// <summary>
    /// Empty here; the game's version refreshes the character's visuals each update.
    /// </summary>
    public void UpdateVisuals()
    {
    }

    public void UpdateLodgroup()
    {
    }

    [Serializable]
    public partial class PlayerModel
    {
    }
}
