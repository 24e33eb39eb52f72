// The game's plain stand-in: Humanoid.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid : Character
{
    // Fields the plug-in reaches by name.
    public float m_blockTimer;
    public ItemDrop.ItemData m_chestItem;
    public bool m_currentAttackIsSecondary;
    public Attack m_currentAttack;
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public VisEquipment m_visEquipment;

    /// <summary>
    /// Empty in this stub; in the game this attaches the character to the given point, as when
    /// sitting, lying in a bed or riding on a ship.
    /// </summary>
    public virtual void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
    }

    public Vector3 GetAimDir(Vector3 root)
    {
        // Always the zero vector in this stub; the game works out the aim direction from where the
        // character is looking.
        return default;
    }

    public virtual GameObject GetHoverObject()
    {
        return null;
    }

    // removed LeftItem
    public bool m_aiCannotTargetOthers;
    public EffectList m_consumeItemEffects = new EffectList();
    public GameObject[] m_defaultItems = new GameObject[0];
    public string m_dreamCinematic = "";
    public GameObject[] m_randomArmor = new GameObject[0];
    public Humanoid.RandomItem[] m_randomItems = new Humanoid.RandomItem[0];
    public Humanoid.ItemSet[] m_randomSets = new Humanoid.ItemSet[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public bool m_tolerateSmoke;
    public bool m_tolerateTar;
    public ItemDrop m_unarmedWeapon;
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_trinketItem;
    public float m_attackDrawTime;

    public ItemDrop.ItemData RightItem
    {
        get
        {
            return m_rightItem;
        }
    }

    public ItemDrop.ItemData LeftItem
    {
        get
        {
            return m_leftItem;
        }
    }

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public virtual void Start()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner())
        {
            GiveDefaultItems();
        }
    }

    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            GiveDefaultItem(prefab);
        }
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop.ItemData item = PickupPrefab(prefab, 0, false);
        if (item != null && item.IsEquipable())
        {
            EquipItem(item, false);
        }
    }

    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }

        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (stackSize > 0)
        {
            item.m_stack = stackSize;
        }

        item.m_durability = item.GetMaxDurability();
        if (!m_inventory.AddItem(item))
        {
            return null;
        }

        ItemDrop.ItemData added = m_inventory.GetItemAt(item.m_gridPos.x, item.m_gridPos.y) ?? item;
        if (autoequip && added.IsEquipable())
        {
            EquipItem(added, true);
        }

        return added;
    }

    public virtual bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup(autoPickupDelay))
        {
            return false;
        }

        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item))
        {
            return false;
        }

        if (item.m_dropPrefab == null)
        {
            item.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go)) : null;
        }

        item.m_pickedUp = true;
        bool added = m_inventory.AddItem(item);
        if (added)
        {
            UnityEngine.Object.Destroy(go);
            if (autoequip && item.IsEquipable() && m_inventory.ContainsItem(item))
            {
                EquipItem(item, true);
            }
        }

        return added;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }

        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
        {
            return m_leftItem;
        }

        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    public ItemDrop.ItemData GetLeftItem()
    {
        return m_leftItem;
    }

    public ItemDrop.ItemData GetAmmoItem()
    {
        return m_ammoItem;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return false;
        }

        return m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item || m_trinketItem == item || m_ammoItem == item || m_hiddenRightItem == item || m_hiddenLeftItem == item;
    }

    // Puts the item in the slot its type names, taking out what was there; both hands for two-handed items.
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !item.IsEquipable())
        {
            return false;
        }

        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && (m_rightItem.IsTwoHanded() || m_rightItem.m_shared.m_itemType == item.m_shared.m_itemType || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch))
                {
                    UnequipItem(m_rightItem, triggerEquipEffects);
                }

                if (m_leftItem != null && m_leftItem.IsTwoHanded())
                {
                    UnequipItem(m_leftItem, triggerEquipEffects);
                }

                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch && m_rightItem != null && m_leftItem == null)
                {
                    m_leftItem = item;
                }

                else
                {
                    m_rightItem = item;
                }

                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_leftItem != null)
                {
                    UnequipItem(m_leftItem, triggerEquipEffects);
                }

                if (m_rightItem != null && m_rightItem.IsTwoHanded())
                {
                    UnequipItem(m_rightItem, triggerEquipEffects);
                }

                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, triggerEquipEffects);
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, triggerEquipEffects);
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, triggerEquipEffects);
                m_trinketItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            default:
                return false;
        }

        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }

        if (m_hiddenLeftItem == item)
        {
            m_hiddenLeftItem = null;
        }

        if (m_hiddenRightItem == item)
        {
            m_hiddenRightItem = null;
        }

        if (m_rightItem == item)
        {
            m_rightItem = null;
        }

        if (m_leftItem == item)
        {
            m_leftItem = null;
        }

        if (m_chestItem == item)
        {
            m_chestItem = null;
        }

        if (m_legItem == item)
        {
            m_legItem = null;
        }

        if (m_helmetItem == item)
        {
            m_helmetItem = null;
        }

        if (m_shoulderItem == item)
        {
            m_shoulderItem = null;
        }

        if (m_utilityItem == item)
        {
            m_utilityItem = null;
        }

        if (m_trinketItem == item)
        {
            m_trinketItem = null;
        }

        if (m_ammoItem == item)
        {
            m_ammoItem = null;
        }

        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        UnequipItem(m_chestItem, false);
        UnequipItem(m_legItem, false);
        UnequipItem(m_helmetItem, false);
        UnequipItem(m_ammoItem, false);
        UnequipItem(m_shoulderItem, false);
        UnequipItem(m_utilityItem, false);
        UnequipItem(m_trinketItem, false);
    }

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem != null)
        {
            ItemDrop.ItemData right = m_rightItem;
            UnequipItem(right, false);
            m_hiddenRightItem = right;
        }

        if (!onlyRightHand && m_leftItem != null)
        {
            m_hiddenLeftItem = m_leftItem;
            ItemDrop.ItemData left = m_leftItem;
            m_leftItem = null;
            left.m_equipped = false;
        }

        SetupEquipment();
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_hiddenRightItem;
        ItemDrop.ItemData left = m_hiddenLeftItem;
        m_hiddenRightItem = null;
        m_hiddenLeftItem = null;
        if (right != null)
        {
            EquipItem(right, false);
        }

        if (!onlyRightHand && left != null)
        {
            EquipItem(left, false);
        }
    }

    public void SetupEquipment()
    {
        if (m_visEquipment != null)
        {
            SetupVisEquipment(m_visEquipment, false);
        }

        UpdateEquipmentStatusEffects();
        SetupAnimationState();
    }

    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null)
        {
            return;
        }

        visEq.SetRightItem(ItemHash(m_rightItem), m_rightItem != null ? m_rightItem.m_variant : 0);
        visEq.SetLeftItem(ItemHash(m_leftItem), m_leftItem != null ? m_leftItem.m_variant : 0, m_leftItem != null ? m_leftItem.m_quality : 0);
        visEq.SetChestItem(ItemHash(m_chestItem));
        visEq.SetLegItem(ItemHash(m_legItem));
        visEq.SetHelmetItem(ItemHash(m_helmetItem));
        visEq.SetShoulderItem(ItemHash(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0, m_shoulderItem != null ? m_shoulderItem.m_quality : 0);
        visEq.SetUtilityItem(ItemHash(m_utilityItem));
        visEq.SetTrinketItem(ItemHash(m_trinketItem));
    }

    private static int ItemHash(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
    }

    // Keeps one status effect per equipped item that names one (and the set effect), dropping the others.
    public void UpdateEquipmentStatusEffects()
    {
        HashSet<StatusEffect> wanted = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in new[] { m_leftItem, m_rightItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null && item.m_shared.m_equipStatusEffect != null)
            {
                wanted.Add(item.m_shared.m_equipStatusEffect);
            }
        }

        foreach (StatusEffect effect in m_equipmentStatusEffects)
        {
            if (!wanted.Contains(effect))
            {
                m_seman?.RemoveStatusEffect(effect.NameHash(), true);
            }
        }

        foreach (StatusEffect effect in wanted)
        {
            if (!m_equipmentStatusEffects.Contains(effect))
            {
                m_seman?.AddStatusEffect(effect, false, 0, 0f);
            }
        }

        m_equipmentStatusEffects = wanted;
    }

    public float GetEquipmentWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null)
            {
                weight += item.m_shared.m_weight;
            }
        }

        return weight;
    }

    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }

        if (item == null || !inventory.ContainsItem(item))
        {
            return;
        }

        if (item.IsEquipable())
        {
            if (IsItemEquiped(item))
            {
                UnequipItem(item, true);
            }

            else
            {
                EquipItem(item, true);
            }
        }
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0)
        {
            return false;
        }

        if (inventory == null)
        {
            inventory = m_inventory;
        }

        if (IsItemEquiped(item))
        {
            UnequipItem(item, false);
        }

        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_stack = Math.Min(amount, item.m_stack);
        inventory.RemoveItem(item, dropped.m_stack);
        ItemDrop.DropItem(dropped, dropped.m_stack, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }

    // No attack is played out; the attack is only recorded as the current one.
    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }

        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null)
        {
            return false;
        }

        m_currentAttack = attack.Clone();
        m_currentAttackIsSecondary = secondaryAttack;
        m_currentAttack.Start(this, weapon, 0f);
        return true;
    }

    public virtual bool BlockAttack(HitData hit, Character attacker)
    {
        // Never blocks in this stub; the game checks the current blocker and can block or parry
        // the hit.
        return false;
    }

    public float GetAttackDrawPercentage()
    {
        // Always zero in this stub; the game reports how far a bow or similar weapon has been
        // drawn.
        return 0f;
    }

    public float GetTimeSinceLastAttack()
    {
        return m_timeSinceLastAttack;
    }

    public float m_timeSinceLastAttack = 999f;

    public VisEquipment GetVisEquipment()
    {
        return m_visEquipment;
    }

    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        if (item != null && item.m_shared.m_useDurability)
        {
            item.m_durability = Math.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt);
        }
    }

    public virtual void UpdateEquipment(float dt)
    {
        DrainEquipedItemDurability(m_rightItem, dt);
        DrainEquipedItemDurability(m_leftItem, dt);
    }

    public void OnAttackTrigger()
    {
        m_currentAttack?.OnAttackTrigger();
    }

    public void OnRagdollCreated(Ragdoll ragdoll)
    {
        VisEquipment visEquipment = ragdoll != null ? ragdoll.GetComponent<VisEquipment>() : null;
        if (visEquipment != null)
        {
            SetupVisEquipment(visEquipment, true);
        }
    }

    public bool EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.IsWeapon())
            {
                return IsItemEquiped(item) || EquipItem(item, true);
            }
        }

        return false;
    }

    public ItemDrop.ItemData.AnimationState m_animationState;

    /// <summary>
    /// Empty in this stub; the game plays an interact animation toward the target.
    /// </summary>
    public void DoInteractAnimation(GameObject target)
    {
    }

    public ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            return m_leftItem;
        }

        return GetCurrentWeapon();
    }

    public virtual void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
        interactable?.Interact(this, hold, alt);
    }

    public void SetAnimationState(ItemDrop.ItemData.AnimationState state)
    {
        m_animationState = state;
    }

    public void SetupAnimationState()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        SetAnimationState(weapon != null ? weapon.m_shared.m_animationState : ItemDrop.ItemData.AnimationState.Unarmed);
    }

    /// <summary>
    /// Empty in this stub; the game plays the item's equip effects.
    /// </summary>
    public void TriggerEquipEffect(ItemDrop.ItemData item)
    {
    }

    [Serializable]
    public partial class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
        public string m_name = "";
    }

    [Serializable]
    public partial class RandomItem
    {
        public GameObject m_prefab;
    }
}
