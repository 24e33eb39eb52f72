// The game's plain stand-in: ItemDrop.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public void Start()
    {
    }

    public void TimedDestruction()
    {
    }

    // Fields the plug-in reaches by name.
    public ZNetView m_nview;
    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    /// <summary>
    /// This stub always allows pickup and ignores autoPickupDelay, unlike the game, which can
    /// refuse a pickup, for example while the drop has only just spawned and the delay applies.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true)
    {
        return true;
    }

    public static ItemDrop DropItem(ItemDrop.ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null)
        {
            return null;
        }

        GameObject dropped = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = dropped.GetComponent<ItemDrop>();
        if (drop == null)
        {
            return null;
        }

        drop.m_itemData = item.Clone();
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }

        drop.m_itemData.m_equipped = false;
        return drop;
    }

    public string GetHoverText()
    {
        return m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    }

    public bool InTar()
    {
        return default;
    }

    public bool IsPiece()
    {
        return default;
    }

    /// <summary>
    /// Empty in this stub, unlike the game's Load, which reads the item's values back from its
    /// network object; here that reading happens only in Awake.
    /// </summary>
    public void Load()
    {
    }

    public bool m_autoPickup;
    public ItemDrop.ItemData m_itemData = new ItemDrop.ItemData();
    public string m_name = "";

    public static void OnCreateNew(GameObject go, bool cheated = false)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop != null)
        {
            OnCreateNew(drop, cheated);
        }
    }

    public static void OnCreateNew(ItemDrop drop, bool cheated = false)
    {
        if (drop != null)
        {
            drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability();
            drop.m_itemData.m_cheated = cheated;
        }
    }

    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 1)
        {
            UnityEngine.Object.Destroy(gameObject);
            return true;
        }

        m_itemData.m_stack--;
        return true;
    }

    /// <summary>
    /// Empty in this stub, so no ownership of the network object is ever requested, unlike the
    /// game, which asks for ownership of the drop.
    /// </summary>
    public void RequestOwn()
    {
    }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
    }

    public DateTime m_spawnTime = DateTime.Now;

    public double GetTimeSinceSpawned()
    {
        return (DateTime.Now - m_spawnTime).TotalSeconds;
    }

    /// <summary>
    /// Always false in this stub, unlike the game, which checks whether the drop lies inside a
    /// player base area.
    /// </summary>
    public bool IsInsideBase()
    {
        return false;
    }

    public void Save()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            SaveToZDO(m_itemData, m_nview.GetZDO());
        }
    }

    public string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold && user != null && user.Pickup(gameObject, true, false);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public virtual void Awake()
    {
        if (!s_instances.Contains(this))
        {
            s_instances.Add(this);
        }

        m_nview = GetComponent<ZNetView>();
        m_spawnTime = DateTime.Now;

        // A copy's m_dropPrefab points at the copy itself; items name their prefab, as ObjectDB knows it.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null)
        {
            m_itemData.m_dropPrefab = prefab;
        }

        if (m_nview != null && m_nview.IsValid())
        {
            LoadFromZDO(m_itemData, m_nview.GetZDO());
        }
    }

    public virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    // index >= 0 keeps several items in one ZDO (keys prefixed by the index).
    public static void SaveToZDO(ItemDrop.ItemData item, ZDO zdo, int index = -1)
    {
        string prefix = index < 0 ? "" : index + "_";
        zdo.Set(prefix + "durability", item.m_durability);
        zdo.Set(prefix + "stack", item.m_stack);
        zdo.Set(prefix + "quality", item.m_quality);
        zdo.Set(prefix + "variant", item.m_variant);
        zdo.Set(prefix + "crafterID", item.m_crafterID);
        zdo.Set(prefix + "crafterName", item.m_crafterName ?? "");
        zdo.Set(prefix + "worldLevel", item.m_worldLevel);
        zdo.Set(prefix + "pickedUp", item.m_pickedUp);
        zdo.Set(prefix + "dataCount", item.m_customData.Count);
        int entry = 0;
        foreach (KeyValuePair<string, string> pair in item.m_customData)
        {
            zdo.Set(prefix + "data_" + entry, pair.Key);
            zdo.Set(prefix + "data__" + entry, pair.Value);
            entry++;
        }
    }

    public static void LoadFromZDO(ItemDrop.ItemData item, ZDO zdo, int index = -1)
    {
        string prefix = index < 0 ? "" : index + "_";
        item.m_durability = zdo.GetFloat(prefix + "durability", item.m_durability);
        item.m_stack = zdo.GetInt(prefix + "stack", item.m_stack);
        item.m_quality = zdo.GetInt(prefix + "quality", item.m_quality);
        item.m_variant = zdo.GetInt(prefix + "variant", item.m_variant);
        item.m_crafterID = zdo.GetLong(prefix + "crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString(prefix + "crafterName", item.m_crafterName);
        item.m_worldLevel = zdo.GetInt(prefix + "worldLevel", item.m_worldLevel);
        item.m_pickedUp = zdo.GetBool(prefix + "pickedUp", item.m_pickedUp);
        int count = zdo.GetInt(prefix + "dataCount", 0);
        for (int entry = 0; entry < count; entry++)
        {
            item.m_customData[zdo.GetString(prefix + "data_" + entry, "")] = zdo.GetString(prefix + "data__" + entry, "");
        }
    }

    [Serializable]
    public partial class ItemData
    {
        /// <summary>
        /// The quality argument is ignored in this stub, so the per-level increase the game adds to
        /// deflection force never applies.
        /// </summary>
        public float GetDeflectionForce(int quality)
        {
            return m_shared.m_deflectionForce;
        }

        public bool m_pickedUp;

        public ItemDrop.ItemData Clone()
        {
            ItemDrop.ItemData copy = (ItemDrop.ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>
        /// worldLevel is ignored in this stub, so only the base armor plus the per-level armor for
        /// quality is counted, with no world-level bonus.
        /// </summary>
        public float GetArmor(int quality = -1, float worldLevel = 0)
        {
            if (quality < 0)
            {
                quality = m_quality;
            }

            return m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetBaseBlockPower(int quality = -1)
        {
            if (quality < 0)
            {
                quality = m_quality;
            }

            return m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        /// <summary>
        /// skillFactor is ignored in this stub, so the result is just the base block power, while
        /// the game raises block power with the blocking skill.
        /// </summary>
        public float GetBlockPower(float skillFactor)
        {
            return GetBaseBlockPower();
        }

        public HitData.DamageTypes GetDamage(int quality = -1, float worldLevel = 0)
        {
            if (quality < 0)
            {
                quality = m_quality;
            }

            HitData.DamageTypes damages = m_shared.m_damages.Clone();
            if (quality > 1)
            {
                damages.Add(m_shared.m_damagesPerLevel, quality - 1);
            }

            return damages;
        }

        public float GetDrawStaminaDrain()
        {
            return m_shared.m_attack.m_drawStaminaDrain;
        }

        public float GetDurabilityPercentage()
        {
            float max = GetMaxDurability();
            return max > 0f ? Mathf.Clamp01(m_durability / max) : 1f;
        }

        public Sprite GetIcon()
        {
            return m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetNonStackedWeight()
        {
            return m_shared.m_weight;
        }

        /// <summary>
        /// This stub answers only the shared description, or an empty string for a null item,
        /// instead of the full tooltip text the game builds from stats, quality and the other
        /// arguments.
        /// </summary>
        public static string GetTooltip(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            if (item == null)
            {
                return "";
            }

            return item.m_shared.m_description ?? "";
        }

        public static string GetTooltip(ItemDrop.ItemData item, int qualityLevel, bool crafting, int worldLevel)
        {
            return GetTooltip(item, qualityLevel, crafting, (float)worldLevel);
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);
        }

        public float GetWeaponLoadingTime()
        {
            return m_shared.m_attack.m_reloadTime;
        }

        public float GetWeight(int stack = -1)
        {
            return m_shared.m_weight * (stack < 0 ? m_stack : stack);
        }

        public bool HavePrimaryAttack()
        {
            return m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        }

        public bool HaveSecondaryAttack()
        {
            return m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        }

        public bool IsEquipable()
        {
            ItemDrop.ItemData.ItemType type = m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Tool || IsWeapon() || type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder || type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.Utility || type == ItemDrop.ItemData.ItemType.Trinket || type == ItemDrop.ItemData.ItemType.Hands || type == ItemDrop.ItemData.ItemType.Customization;
        }

        public bool IsSameType(ItemDrop.ItemData item)
        {
            return item != null && m_shared.m_name == item.m_shared.m_name;
        }

        public bool IsTwoHanded()
        {
            return m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }

        public bool IsWeapon()
        {
            ItemDrop.ItemData.ItemType type = m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Torch;
        }

        // Writes one item as Inventory.Save does: the prefab's name hash first, then the item's own values.
        public static void Save(ZPackage pkg, ItemDrop.ItemData item)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }

            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }

        // Reads one item written by Save into the given ItemData and answers its prefab's name hash.
        public static int Load(ZPackage pkg, ItemDrop.ItemData item, Version.Item version)
        {
            int hash = pkg.ReadInt();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_customData = new Dictionary<string, string>();
            int count = pkg.ReadInt();
            for (int index = 0; index < count; index++)
            {
                string key = pkg.ReadString();
                item.m_customData[key] = pkg.ReadString();
            }

            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            return hash;
        }

        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public float m_durability;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public float m_lastAttackTime;
        public GameObject m_lastProjectile;
        public int m_quality = 1;
        public ItemDrop.ItemData.SharedData m_shared = new ItemDrop.ItemData.SharedData();
        public int m_stack = 1;
        public int m_variant;
        public int m_worldLevel;

        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Customization,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Attach_Atgeir,
            Fish,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket,
        }

        public enum AnimationState
        {
            Unarmed,
            OneHanded,
            TwoHandedClub,
            Bow,
            Atgeir,
            TwoHandedAxe,
            FishingRod,
            Crossbow,
            Knives,
            Staves,
            Greatsword,
            MagicItem,
            DualAxes,
            Feaster,
        }

        public enum AiTarget
        {
            Enemy,
        }

        public enum HelmetHairType
        {
            Default,
            Hidden,
        }

        [Serializable]
        public partial class SharedData
        {
            public float m_backstabBonus;
            public EffectList m_destroyEffect = new EffectList();
            public string m_dlc = "";
            public float m_durabilityDrain;
            public float m_useDurabilityDrain;
            public float m_aiAttackInterval;
            public float m_aiAttackMaxAngle;
            public float m_aiAttackRange;
            public float m_aiAttackRangeMin;
            public bool m_aiInDungeonOnly;
            public bool m_aiInMistOnly;
            public bool m_aiInvertAngleCheck;
            public float m_aiMaxHealthPercentage;
            public float m_aiMinHealthPercentage;
            public bool m_aiPrioritized;
            public bool m_aiPrioritizedIfAngleCheckValid;
            public ItemDrop.ItemData.AiTarget m_aiTargetType;
            public bool m_aiWhenFlying;
            public bool m_aiWhenSwiming;
            public bool m_aiWhenWalking;
            public string m_ammoType = "";
            public ItemDrop.ItemData.AnimationState m_animationState;
            public float m_armor;
            public Material m_armorMaterial;
            public float m_armorPerLevel;
            public ItemDrop.ItemData.ItemType m_attachOverride;
            public Attack m_attack = new Attack();
            public float m_attackForce;
            public float m_attackStaminaModifier;
            public StatusEffect m_attackStatusEffect;
            public bool m_blockable;
            public EffectList m_blockEffect = new EffectList();
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_blockStaminaModifier;
            public float m_breakChance;
            public PieceTable m_buildPieces;
            public bool m_canBeReparied;
            public StatusEffect m_consumeStatusEffect;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_deflectionForce;
            public string m_description = "";
            public bool m_dodgeable;
            public float m_dodgeStaminaModifier;
            public float m_durabilityPerLevel;
            public float m_eitrRegenModifier;
            public float m_equipDuration;
            public StatusEffect m_equipStatusEffect;
            public float m_food;
            public float m_foodBurnTime;
            public float m_foodEitr;
            public float m_foodRegen;
            public float m_foodStamina;
            public StatusEffect m_fullAdrenalineSE;
            public float m_heatResistanceModifier;
            public ItemDrop.ItemData.HelmetHairType m_helmetHideBeard;
            public ItemDrop.ItemData.HelmetHairType m_helmetHideHair;
            public EffectList m_hitEffect = new EffectList();
            public float m_homeItemsStaminaModifier;
            public Sprite[] m_icons = new Sprite[0];
            public bool m_isDrink;
            public List<ItemStand.OrientationSettings> m_itemStandOffsets = new List<ItemStand.OrientationSettings>();
            public ItemDrop.ItemData.ItemType m_itemType;
            public float m_jumpStaminaModifier;
            public float m_maxAdrenaline;
            public float m_maxDurability = 100f;
            public int m_maxQuality = 1;
            public int m_maxStackSize = 1;
            public float m_movementModifier;
            public string m_name = "";
            public bool m_questItem;
            public float m_runStaminaModifier;
            public Attack m_secondaryAttack = new Attack();
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public Skills.SkillType m_skillType;
            public float m_sneakStaminaModifier;
            public EffectList m_startEffect = new EffectList();
            public float m_swimStaminaModifier;
            public bool m_tamedOnly;
            public bool m_teleportable = true;
            public float m_timedBlockBonus;
            public int m_toolTier;
            public EffectList m_trailStartEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public float m_upgradeChance;
            public bool m_useDurability;
            public int m_value;
            public int m_variants;
            public float m_weight = 1f;
        }
    }
}
