// The game's plain stand-in: Player.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Player : Humanoid
{
    /// <summary>
    /// An empty body in this stub: the game's Player spawns a tombstone holding the dead player's
    /// items here.
    /// </summary>
    public void CreateTombStone()
    {
    }

    // Puts on again the items the inventory holds as equipped (after a load); an item that cannot be put on is no longer equipped.
    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
        {
            if (!EquipItem(item, false))
            {
                item.m_equipped = false;
            }
        }
    }

    /// <summary>
    /// In this stub, hover is always null and the creature is only the stored field. The game's
    /// Player raycasts from the camera to find what the player is pointing at.
    /// </summary>
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = m_hoveringCreature;
    }

    public override void Interact(GameObject go, bool hold, bool alt)
    {
    }

    public void OnDamaged(HitData hit)
    {
    }

    public void OnSneaking(float dt)
    {
    }

    public void QueueEquipAction(ItemDrop.ItemData item)
    {
    }

    public void QueueUnequipAction(ItemDrop.ItemData item)
    {
    }

    public void RPC_HitWhileDodging(long sender)
    {
    }

    public void SetSleeping(bool sleep)
    {
        m_sleeping = sleep;
    }

    public void SetWeaponLoaded(ItemDrop.ItemData weapon)
    {
    }

    public void SetupPlacementGhost()
    {
    }

    public void UpdateAttach()
    {
    }

    public void UpdateBuildGuiInput()
    {
    }

    public void UpdateCover()
    {
    }

    /// <summary>
    /// Empty here: the game's Player regenerates stamina, eitr and health over time in this method.
    /// </summary>
    public void UpdateStats(float dt)
    {
    }

    /// <summary>
    /// Empty here, so a teleport is never advanced or finished over time; the game's Player moves
    /// the player during this update.
    /// </summary>
    public void UpdateTeleport(float dt)
    {
    }

    public void UpdateWeaponLoading(ItemDrop.ItemData weapon)
    {
    }

    public void UpdateEvents()
    {
    }

    // Fields the plug-in reaches by name.
    public List<Player.MinorActionData> m_actionQueue = new List<Player.MinorActionData>();
    public bool m_altPlace;
    public Transform m_attachPoint;
    public bool m_attached;
    public bool m_autoRun;
    public bool m_beenHitWhileDodging;
    public PieceTable m_buildPieces;
    public float m_coverPercentage;
    public bool m_crouchToggled;
    public bool m_distantTeleport;
    public float[] m_equipmentModifierValues = new float[0];
    public float m_foodRegenTimer;
    public float m_foodUpdateTimer;
    public float m_guardianPowerCooldown;
    public int m_interactMask;
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    public float m_lastToolUseTime;
    public Quaternion m_lookYaw;
    public int m_manualSnapPoint;
    public bool m_noPlacementCost;
    public float m_placePressedTime;
    public int m_placeRayMask;
    public float m_placeRotationDegrees;
    public int m_placeRotation;
    public int m_placeWaterRayMask;
    public GameObject m_placementGhost;
    public GameObject m_placementMarkerInstance;
    public Player.PlacementStatus m_placementStatus;
    public float m_removePressedTime;
    public float m_scrollCurrAmount;
    public HashSet<string> m_shownTutorials = new HashSet<string>();
    public bool m_sleeping;
    public float m_staminaRegenTimer;
    public Vector3 m_teleportTargetPos;
    public float m_teleportTimer;
    public bool m_underRoof;
    public float m_updateCoverTimer;
    public ItemDrop.ItemData m_weaponLoaded;
    public IDoodadController m_doodadController;
    public static bool m_enableAutoPickup = true;
    public HashSet<string> m_knownBiome = new HashSet<string>();
    public float m_lookPitch;
    public bool AlternativePlacementActive;

    public void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
    }

    public void AttachStop()
    {
        m_attached = false;
        m_attachPoint = null;
    }

    public void AutoPickup(float dt)
    {
    }

    public bool CanRotatePiece()
    {
        return default;
    }

    public bool CheckCanRemovePiece(Piece piece)
    {
        return default;
    }

    public bool CheckKeyboardRadialPressed()
    {
        return default;
    }

    public bool CheckPlacementGhostVSPlayers()
    {
        return default;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem == null)
            {
                continue;
            }

            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
            }
        }
    }

    public void FaceLookDirection()
    {
    }

    /// <summary>
    /// Empty in this stub: the game's Player drives its per-tick updates of the local player from
    /// here.
    /// </summary>
    public void FixedUpdate()
    {
    }

    public void GetActionProgress(out string name, out float progress, out Player.MinorActionData data)
    {
        data = m_actionQueue.Count > 0 ? m_actionQueue[0] : null;
        name = data != null ? data.m_progressText : "";
        progress = data != null && data.m_duration > 0f ? Mathf.Clamp01(data.m_time / data.m_duration) : 0f;
    }

    public void GetAvailableRecipes(ref List<Recipe> available)
    {
    }

    /// <summary>
    /// Always the default biome in this stub, unlike the game's Player, which reports the biome at
    /// the player's position.
    /// </summary>
    public Heightmap.Biome GetCurrentBiome()
    {
        return default;
    }


    public float GetLiquidLevel()
    {
        return default;
    }

    public bool InCutscene()
    {
        return default;
    }

    public bool InIntro()
    {
        return default;
    }

    public bool InLiquid()
    {
        return default;
    }

    public bool InShelter()
    {
        return default;
    }

    public float m_autoPickupRange;
    public float m_hardDeathCooldown;
    public float m_maxCarryWeight;
    public float m_maxInteractDistance;
    public float m_maxPlaceDistance;
    public float m_removeDelay;
    public EffectList m_removeEffects = new EffectList();
    public float m_scrollAmountThreshold;
    public EffectList m_skillLevelupEffects = new EffectList();
    public float m_staminaRegen;
    public float m_staminaRegenTimeMultiplier;
    public float m_swimStaminaDrainMaxSkill;
    public float m_swimStaminaDrainMinSkill;
    public GameObject m_tombstone;

    public void OnNearFire(Vector3 position)
    {
    }

    public void OnSpawned(bool spawnValkyrie)
    {
    }

    public bool PlacementCostDisabled;

    /// <summary>
    /// Empty here, so nothing is spawned. The game's Player creates the piece in the world and,
    /// with doAttack, swings the tool.
    /// </summary>
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool cheated, bool doAttack)
    {
    }

    public void RemoveEquipAction(ItemDrop.ItemData item)
    {
    }

    /// <summary>
    /// Always false in this stub: the game's Player removes the piece being aimed at and returns
    /// whether it did.
    /// </summary>
    public bool RemovePiece()
    {
        return default;
    }

    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
    }

    public void ResetLoadedWeapon()
    {
    }

    /// <summary>
    /// Every input is ignored in this stub. The game's Player turns these flags into movement,
    /// attacks, blocking and the other actions.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
    }

    public void SetInventorySize(int rows)
    {
        m_inventory.SetHeight(rows);
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
    }

    public void ShowPickupMessage(ItemDrop.ItemData bought, int take)
    {
    }

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    public void StopDoodadControl()
    {
        m_doodadController = null;
    }

    /// <summary>
    /// In this stub the transform moves at once and true is always returned. The game's Player only
    /// starts a timed teleport that UpdateTeleport completes, and can refuse one while already
    /// teleporting.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        m_teleportTargetPos = pos;
        m_distantTeleport = distantTeleport;
        return true;
    }

    public bool TestGhostClipping(GameObject ghost)
    {
        return default;
    }

    public void ToggleNoPlacementCost()
    {
    }

    public bool TryPlacePiece(Piece piece)
    {
        return default;
    }

    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon)
    {
    }

    public void UpdateDoodadControls()
    {
    }

    public void UpdateEnvStatusEffects()
    {
    }

    public void UpdatePlacement(bool takeInput, float dt)
    {
    }

    public void UpdatePlacementGhost()
    {
    }

    public void UseHotbarItem(int slot)
    {
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();

    public Skills m_skills;
    public long m_playerID;
    public string m_playerName = "";
    public float m_stamina = 50f;
    public float m_maxStamina = 50f;
    public float m_eitr;
    public float m_maxEitr;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public List<Player.Food> m_foods = new List<Player.Food>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public List<string> m_trophies = new List<string>();
    public string m_guardianPower = "";
    public StatusEffect m_guardianSE;
    public bool m_godMode;
    public bool m_ghostMode;
    public bool m_pvp;

    public override void Awake()
    {
        base.Awake();
        if (!s_players.Contains(this))
        {
            s_players.Add(this);
        }

        m_skills = GetComponent<Skills>();
        if (m_skills != null)
        {
            m_skills.m_player = this;
        }

        if (m_maxCarryWeight <= 0f)
        {
            m_maxCarryWeight = 300f;
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public override void Update()
    {
        base.Update();
        UpdateFood(Time.deltaTime, false);
        UpdateActionQueue(Time.deltaTime);
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(player => player == null);
        return s_players;
    }

    public static Player GetPlayer(long playerID)
    {
        foreach (Player player in GetAllPlayers())
        {
            if (player.GetPlayerID() == playerID)
            {
                return player;
            }
        }

        return null;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = float.MaxValue;
        foreach (Player player in GetAllPlayers())
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < best && distance < maxRange)
            {
                best = distance;
                closest = player;
            }
        }

        return closest;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in GetAllPlayers())
        {
            if (Vector3.Distance(player.transform.position, point) < range)
            {
                players.Add(player);
            }
        }
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in GetAllPlayers())
        {
            if (Vector3.Distance(player.transform.position, point) < range)
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsPlayerInRange(Vector3 point, float range, long playerID)
    {
        Player player = GetPlayer(playerID);
        return player != null && Vector3.Distance(player.transform.position, point) < range;
    }

    public static int GetPlayersInRangeXZ(Vector3 point, float range)
    {
        int count = 0;
        foreach (Player player in GetAllPlayers())
        {
            Vector3 position = player.transform.position;
            float dx = position.x - point.x;
            float dz = position.z - point.z;
            if (Mathf.Sqrt(dx * dx + dz * dz) < range)
            {
                count++;
            }
        }

        return count;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
        }
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return string.IsNullOrEmpty(m_playerName) ? m_name : m_playerName;
    }

    public override string GetHoverName()
    {
        return GetPlayerName();
    }

    // Kept on the player and shown through MessageHud (which prints it), or printed directly when there is none.
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFirst = false)
    {
        base.Message(type, msg, amount, icon, insertFirst);
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon, insertFirst);
        }

        else
        {
            GameStandIn.Print("[message " + type + "] " + msg);
        }
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    public override void UseStamina(float v)
    {
        if (v <= 0f || m_godMode)
        {
            return;
        }

        m_stamina = Math.Max(0f, m_stamina - v);
    }

    public override bool HaveStamina(float amount = 0f)
    {
        return m_godMode || m_stamina > amount;
    }

    public void AddStamina(float v)
    {
        m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    }

    public float GetEitr()
    {
        return m_eitr;
    }

    public override float GetMaxEitr()
    {
        return m_maxEitr;
    }

    public override void UseEitr(float v)
    {
        if (v <= 0f || m_godMode)
        {
            return;
        }

        m_eitr = Math.Max(0f, m_eitr - v);
    }

    public override bool HaveEitr(float amount = 0f)
    {
        return m_godMode || m_eitr > amount;
    }

    public void AddEitr(float v)
    {
        m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    }

    public override Skills GetSkills()
    {
        return m_skills;
    }

    public float GetSkillLevel(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    }

    public override float GetSkillFactor(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills == null)
        {
            return;
        }

        float multiplier = 1f;
        m_seman?.ModifyRaiseSkill(skill, ref multiplier);
        m_skills.RaiseSkill(skill, value * multiplier);
    }

    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        Message(MessageHud.MessageType.TopLeft, "Skill improved " + skill + " (" + (int)level + ")", 0, null);
    }

    public void AddKnownRecipe(Recipe recipe)
    {
        if (recipe != null && recipe.m_item != null)
        {
            m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
        }
    }

    public void AddKnownPiece(Piece piece)
    {
        if (piece != null)
        {
            m_knownRecipes.Add(piece.m_name);
        }
    }

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item != null)
        {
            m_knownMaterial.Add(item.m_shared.m_name);
        }
    }

    public void AddKnownStation(CraftingStation station)
    {
        if (station == null)
        {
            return;
        }

        m_knownStations.TryGetValue(station.m_name, out int level);
        m_knownStations[station.m_name] = Math.Max(level, 1);
    }

    public bool IsRecipeKnown(string name)
    {
        return m_knownRecipes.Contains(name);
    }

    public bool IsMaterialKnown(string name)
    {
        return m_knownMaterial.Contains(name);
    }

    public bool IsKnownMaterial(string name)
    {
        return m_knownMaterial.Contains(name);
    }

    public List<KeyValuePair<string, string>> GetKnownTexts()
    {
        return m_knownTexts.ToList();
    }

    internal void AddKnownText(string label, string text)
    {
        if (label.Length > 0 && !m_knownTexts.ContainsKey(label))
        {
            m_knownTexts.Add(label, text);
        }
    }

    public bool HaveUniqueKey(string name)
    {
        return m_uniques.Contains(name);
    }

    public void AddUniqueKey(string name)
    {
        m_uniques.Add(name);
    }

    public bool RemoveUniqueKey(string name)
    {
        return m_uniques.Remove(name);
    }

    public void AddUniqueKeyValue(string key, string value)
    {
        RemoveUniqueKeyValue(key);
        m_uniques.Add(key + " " + value);
    }

    public void RemoveUniqueKeyValue(string key)
    {
        m_uniques.RemoveWhere(unique => unique.StartsWith(key + " "));
    }

    public bool TryGetUniqueKeyValue(string key, out string value)
    {
        foreach (string unique in m_uniques)
        {
            if (unique.StartsWith(key + " "))
            {
                value = unique.Substring(key.Length + 1);
                return true;
            }
        }

        value = null;
        return false;
    }

    public bool HaveSeenTutorial(string name)
    {
        return m_shownTutorials.Contains(name);
    }

    public void SetSeenTutorial(string name)
    {
        m_shownTutorials.Add(name);
    }

    // A tutorial is shown once (unless forced): marked seen, then Tutorial hands its text to the raven.
    public void ShowTutorial(string name, bool force = false)
    {
        if (!force && HaveSeenTutorial(name))
        {
            return;
        }
        SetSeenTutorial(name);
        if (Tutorial.instance != null)
        {
            Tutorial.instance.ShowText(name, force);
        }
    }

    public List<Player.Food> GetFoods()
    {
        return m_foods;
    }

    /// <summary>
    /// This stub checks only the same-name rule and the limit of three foods, and ignores
    /// showMessages. The game's Player also allows a food to be eaten again once it is nearly used
    /// up, and tells the player why eating is refused.
    /// </summary>
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Player.Food food in m_foods)
        {
            if (food.m_item != null && food.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                return false;
            }
        }

        return m_foods.Count < 3;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item == null || !CanEat(item, false))
        {
            return false;
        }

        Player.Food food = new Player.Food();
        food.m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
        m_foods.Add(food);
        UpdateFood(0f, true);
        return true;
    }

    public void ClearFood()
    {
        m_foods.Clear();
        UpdateFood(0f, true);
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Player.Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public float GetBaseFoodHP()
    {
        return m_baseHP;
    }

    // Burns the foods' time and keeps the maxima equal to what the foods give.
    public void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (Player.Food food in m_foods.ToList())
        {
            food.m_time -= dt;
            if (food.m_time <= 0f && food.m_item != null && food.m_item.m_shared.m_foodBurnTime > 0f)
            {
                m_foods.Remove(food);
            }
        }

        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        m_stamina = Math.Min(m_stamina, m_maxStamina);
        m_eitr = Math.Min(m_eitr, m_maxEitr);
    }

    public void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0)
        {
            return;
        }

        Player.MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration)
        {
            return;
        }

        m_actionQueue.RemoveAt(0);
        if (action.m_type == Player.MinorActionData.ActionType.Equip)
        {
            EquipItem(action.m_item, true);
        }

        else if (action.m_type == Player.MinorActionData.ActionType.Unequip)
        {
            UnequipItem(action.m_item, true);
        }
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman?.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public bool IsEncumbered()
    {
        return m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    }

    public override bool InGodMode()
    {
        return m_godMode;
    }

    public void SetGodMode(bool godMode)
    {
        m_godMode = godMode;
    }

    public bool InGhostMode()
    {
        return m_ghostMode;
    }

    public void SetGhostMode(bool ghostmode)
    {
        m_ghostMode = ghostmode;
    }

    public override bool IsPVPEnabled()
    {
        return m_pvp;
    }

    public void SetPVP(bool enabled)
    {
        m_pvp = enabled;
    }

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name ?? "";
        m_guardianSE = ObjectDB.instance != null && !string.IsNullOrEmpty(name) ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;
    }

    public string GetGuardianPowerName()
    {
        return m_guardianPower;
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_stamina);
        m_inventory.Save(pkg);
        WriteSet(pkg, m_knownRecipes);
        WriteSet(pkg, m_knownMaterial);
        WriteSet(pkg, m_shownTutorials);
        WriteSet(pkg, m_uniques);
        pkg.Write(m_knownStations.Count);
        foreach (KeyValuePair<string, int> station in m_knownStations)
        {
            pkg.Write(station.Key);
            pkg.Write(station.Value);
        }

        pkg.Write(m_knownTexts.Count);
        foreach (KeyValuePair<string, string> text in m_knownTexts)
        {
            pkg.Write(text.Key);
            pkg.Write(text.Value);
        }

        pkg.Write(m_guardianPower ?? "");
        pkg.Write(m_guardianPowerCooldown);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }

        ZPackage skills = new ZPackage();
        if (m_skills != null)
        {
            m_skills.Save(skills);
        }

        pkg.Write(skills);
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        float maxHealth = pkg.ReadSingle();
        float health = pkg.ReadSingle();
        m_stamina = pkg.ReadSingle();
        SetMaxHealth(maxHealth);
        SetHealth(health);
        m_inventory.Load(pkg);
        ReadSet(pkg, m_knownRecipes);
        ReadSet(pkg, m_knownMaterial);
        ReadSet(pkg, m_shownTutorials);
        ReadSet(pkg, m_uniques);
        m_knownStations.Clear();
        int stations = pkg.ReadInt();
        for (int index = 0; index < stations; index++)
        {
            string key = pkg.ReadString();
            m_knownStations[key] = pkg.ReadInt();
        }

        m_knownTexts.Clear();
        int texts = pkg.ReadInt();
        for (int index = 0; index < texts; index++)
        {
            string key = pkg.ReadString();
            m_knownTexts[key] = pkg.ReadString();
        }

        SetGuardianPower(pkg.ReadString());
        m_guardianPowerCooldown = pkg.ReadSingle();
        m_customData.Clear();
        int custom = pkg.ReadInt();
        for (int index = 0; index < custom; index++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }

        ZPackage skills = pkg.ReadPackage();
        if (m_skills != null)
        {
            m_skills.Load(skills);
        }

        EquipInventoryItems();
    }

    private static void WriteSet(ZPackage pkg, HashSet<string> set)
    {
        pkg.Write(set.Count);
        foreach (string value in set)
        {
            pkg.Write(value);
        }
    }

    private static void ReadSet(ZPackage pkg, HashSet<string> set)
    {
        set.Clear();
        int count = pkg.ReadInt();
        for (int index = 0; index < count; index++)
        {
            set.Add(pkg.ReadString());
        }
    }

    public Transform GetAttachCameraPoint()
    {
        return m_attached ? m_attachPoint : null;
    }

    public IDoodadController GetDoodadController()
    {
        return m_doodadController;
    }

    public List<string> GetTrophies()
    {
        return m_trophies;
    }

    // One worn armour piece, picked at random, loses the hit's damage.
    public void DamageArmorDurability(HitData hit)
    {
        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData> { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }.FindAll(item => item != null);
        if (worn.Count > 0 && hit.GetTotalDamage() > 0f)
        {
            ItemDrop.ItemData piece = worn[UnityEngine.Random.Range(0, worn.Count)];
            piece.m_durability = Mathf.Max(0f, piece.m_durability - hit.GetTotalDamage());
        }
    }

    public void Dodge(Vector3 dodgeDir)
    {
        m_moveDir = dodgeDir;
    }

    public float GetPlaceDurability(ItemDrop.ItemData item)
    {
        return item != null ? item.m_durability : 0f;
    }

    public void SetPlacementGhostValid(bool valid)
    {
        m_placementGhostValid = valid;
    }

    public bool m_placementGhostValid;

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null)
        {
            m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
            m_selectedPiece = m_buildPieces.GetSelectedPiece();
        }
    }

    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null)
        {
            return;
        }

        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && IsMaterialKnown(recipe.m_item.m_itemData.m_shared.m_name))
            {
                AddKnownRecipe(recipe);
            }
        }
    }

    public CraftingStation m_currentStation;
    public Piece m_selectedPiece;
    public Character m_hoveringCreature;
    public Piece m_hoveringPiece;
    public bool m_crouching;
    public bool m_inBed;
    public bool m_debugFly;
    public string m_emote = "";
    public int m_modelIndex;
    public Vector3 m_hairColor = Vector3.one;
    public Vector3 m_skinColor = Vector3.one;

    /// <summary>
    /// Always true here. The game's Player returns false while chat, the console, menus or similar
    /// screens hold the input.
    /// </summary>
    public bool TakeInput()
    {
        return true;
    }

    /// <summary>
    /// No snap points are ever found in this stub, unlike the game's Player, which searches the
    /// nearby pieces' snap points for the closest pair.
    /// </summary>
    public bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = null;
        b = null;
        return false;
    }

    public float GetDodgeStaminaUse()
    {
        return m_dodgeStaminaUsage;
    }

    public float m_dodgeStaminaUsage = 10f;

    // The equipment modifiers, one value per SharedData field below, summed over the equipped items by UpdateModifiers.
    public static System.Reflection.FieldInfo[] s_equipmentModifierSourceFields = new[]
    {
        "m_runStaminaModifier", "m_jumpStaminaModifier", "m_attackStaminaModifier", "m_blockStaminaModifier",
        "m_dodgeStaminaModifier", "m_swimStaminaModifier", "m_homeItemsStaminaModifier", "m_sneakStaminaModifier",
        "m_heatResistanceModifier", "m_movementModifier", "m_eitrRegenModifier"
    }.Select(name => typeof(ItemDrop.ItemData.SharedData).GetField(name)).ToArray();

    public void UpdateModifiers()
    {
        if (m_equipmentModifierValues == null || m_equipmentModifierValues.Length != s_equipmentModifierSourceFields.Length)
        {
            m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];
        }

        for (int index = 0; index < s_equipmentModifierSourceFields.Length; index++)
        {
            System.Reflection.FieldInfo field = s_equipmentModifierSourceFields[index];
            m_equipmentModifierValues[index] = EquipmentSum(item => (float)field.GetValue(item.m_shared));
        }
    }

    private float EquipmentModifier(string fieldName)
    {
        int index = Array.FindIndex(s_equipmentModifierSourceFields, field => field.Name == fieldName);
        return m_equipmentModifierValues != null && index >= 0 && index < m_equipmentModifierValues.Length ? m_equipmentModifierValues[index] : 0f;
    }

    public float GetEquipmentEitrRegenModifier()
    {
        return EquipmentModifier("m_eitrRegenModifier");
    }

    public float GetEquipmentAttackStaminaModifier()
    {
        return EquipmentModifier("m_attackStaminaModifier");
    }

    public float GetEquipmentHeatResistanceModifier()
    {
        return EquipmentModifier("m_heatResistanceModifier");
    }

    public float GetEquipmentHomeItemModifier()
    {
        return EquipmentModifier("m_homeItemsStaminaModifier");
    }

    public float GetEquipmentMovementModifier()
    {
        return EquipmentModifier("m_movementModifier");
    }

    public float GetEquipmentSwimStaminaModifier()
    {
        return EquipmentModifier("m_swimStaminaModifier");
    }

    private float EquipmentSum(Func<ItemDrop.ItemData, float> value)
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null)
            {
                sum += value(item);
            }
        }

        return sum;
    }

    public float GetJogSpeedFactor()
    {
        return 1f + GetEquipmentMovementModifier();
    }

    public float GetRunSpeedFactor()
    {
        return 1f + GetEquipmentMovementModifier();
    }

    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem == null)
            {
                continue;
            }

            int needed = requirement.GetAmount(qualityLevel) * craftMultiplier;
            for (int quality = 0; quality <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality + 1; quality++)
            {
                if (inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name, quality) >= needed)
                {
                    amount = needed;
                    extraAmount = requirement.m_extraAmountOnlyOneIngredient;
                    return inventory.GetItem(requirement.m_resItem.m_itemData.m_shared.m_name, quality);
                }
            }
        }

        amount = 0;
        extraAmount = 0;
        return null;
    }

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null)
            {
                continue;
            }

            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (requirement.m_amount > 0 && !IsMaterialKnown(name))
                {
                    return false;
                }

                continue;
            }

            int needed = requirement.GetAmount(qualityLevel) * amount;
            if (m_inventory.CountItems(name) < needed)
            {
                return false;
            }
        }

        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && !NoCostCheat() && !RequiredCraftingStation(recipe, qualityLevel, true))
        {
            return false;
        }

        return NoCostCheat() || HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    public bool HaveRequirements(Piece piece, Player.RequirementMode mode)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null)
            {
                continue;
            }

            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (mode == Player.RequirementMode.IsKnown)
            {
                if (!IsMaterialKnown(name))
                {
                    return false;
                }
            }

            else if (mode == Player.RequirementMode.CanAlmostBuild)
            {
                if (!m_inventory.HaveItem(name))
                {
                    return false;
                }
            }

            else if (!NoCostCheat() && m_inventory.CountItems(name) < requirement.m_amount)
            {
                return false;
            }
        }

        return true;
    }

    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel = 1, bool checkLevel = true)
    {
        CraftingStation required = recipe.GetRequiredStation(qualityLevel);
        if (required == null)
        {
            return true;
        }

        return m_currentStation != null && m_currentStation.m_name == required.m_name;
    }

    public bool NoCostCheat()
    {
        return m_noPlacementCost;
    }

    public bool InMinorActionSlowdown()
    {
        return m_actionQueue.Count > 0;
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item)
    {
        return m_actionQueue.Exists(action => action.m_item == item);
    }

    /// <summary>
    /// Always a miss in this stub; the game's Player raycasts from the camera to find where a piece
    /// would be placed.
    /// </summary>
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;
        return false;
    }

    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
        {
            return false;
        }

        if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f)
        {
            return CanEat(item, false);
        }

        return true;
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel))
        {
            return false;
        }

        if (item.m_shared.m_consumeStatusEffect != null)
        {
            m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true, 0, 0f);
        }

        if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f)
        {
            EatFood(item);
        }

        inventory.RemoveOneItem(item);
        return true;
    }

    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable())
        {
            return false;
        }

        if (IsItemEquiped(item))
        {
            UnequipItem(item, true);
        }

        else
        {
            EquipItem(item, true);
        }

        return true;
    }

    public Transform GetAttachPoint()
    {
        return m_attachPoint;
    }

    public bool IsAttachedToShip()
    {
        return m_attached && m_attachPoint != null && m_attachPoint.GetComponentInParent<Ship>() != null;
    }

    public Ship GetControlledShip()
    {
        return m_doodadController is ShipControlls controls ? controls.GetComponentInParent<Ship>() : null;
    }

    public PieceTable GetBuildTool()
    {
        return m_buildPieces;
    }

    public bool InPlaceMode()
    {
        return m_buildPieces != null;
    }

    public Piece GetSelectedPiece()
    {
        return m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
    }

    // Only a piece offered by the build tool in hand (known, or every piece without placement cost) can be selected.
    public bool SetSelectedPiece(Piece piece)
    {
        if (m_buildPieces == null || piece == null || !m_buildPieces.GetPieceIndex(piece, out Vector2Int index, out Piece.PieceCategory category))
        {
            return false;
        }

        m_buildPieces.SetCategory(category);
        SetSelectedPiece(index);
        return true;
    }

    public void SetSelectedPiece(Vector2Int p)
    {
        if (m_buildPieces == null)
        {
            return;
        }

        m_buildPieces.SetSelected(p);
        m_selectedPiece = m_buildPieces.GetSelectedPiece();
        SetupPlacementGhost();
    }

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        bool equipped = base.EquipItem(item, triggerEquipEffects);
        UpdateModifiers();
        UpdateBuildTool();
        return equipped;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        base.UnequipItem(item, triggerEquipEffects);
        UpdateModifiers();
        UpdateBuildTool();
    }

    // The build tool is the piece table of the item in the right hand (place mode while there is one).
    private void UpdateBuildTool()
    {
        ItemDrop.ItemData right = GetRightItem();
        PieceTable table = right != null ? right.m_shared.m_buildPieces : null;
        if (table == m_buildPieces)
        {
            return;
        }

        m_buildPieces = table;
        UpdateAvailablePiecesList();
    }

    public override GameObject GetHoverObject()
    {
        return m_hovering;
    }

    public void UpdateWearNTearHover()
    {
        m_hoveringPiece = null;
        if (!InPlaceMode() || GameCamera.instance == null || m_eye == null)
        {
            return;
        }
        Transform camera = GameCamera.instance.transform;
        if (Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f, m_placeRayMask) && hit.collider != null
            && Vector3.Distance(m_eye.position, hit.point) < m_maxPlaceDistance)
        {
            m_hoveringPiece = hit.collider.GetComponentInParent<Piece>();
        }
    }

    public Piece GetHoveringPiece()
    {
        return m_hoveringPiece;
    }

    public Character GetHoverCreature()
    {
        return m_hoveringCreature;
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
        if (station != null)
        {
            AddKnownStation(station);
        }
    }

    public bool GetWalk()
    {
        return m_walk;
    }

    public override bool IsCrouching()
    {
        return m_crouching || m_crouchToggled;
    }

    public bool IsSneaking()
    {
        return IsCrouching();
    }

    public bool IsTeleportable(bool allowAllItems = false)
    {
        return m_inventory.IsTeleportable(allowAllItems);
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public bool InBed()
    {
        return m_inBed;
    }

    public bool IsDebugFlying()
    {
        return m_debugFly;
    }

    public bool InDebugFlyMode()
    {
        return m_debugFly;
    }

    public void ToggleDebugFly()
    {
        m_debugFly = !m_debugFly;
    }

    public bool IsRiding()
    {
        return m_doodadController is Sadle;
    }

    public bool IsSitting()
    {
        return m_attached && m_doodadController == null;
    }

    public bool IsWeaponLoaded()
    {
        return m_weaponLoaded != null;
    }

    /// <summary>
    /// This stub only records the name and always succeeds. The game's Player plays the emote's
    /// animation and can refuse it.
    /// </summary>
    public bool StartEmote(string emote, bool oneshot = true)
    {
        m_emote = emote ?? "";
        return true;
    }

    public int GetPlayerModel()
    {
        return m_modelIndex;
    }

    public void SetPlayerModel(int index)
    {
        m_modelIndex = index;
        if (m_visEquipment != null)
        {
            m_visEquipment.SetModel(index);
        }
    }

    public Vector3 GetHairColor()
    {
        return m_hairColor;
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
        if (m_visEquipment != null)
        {
            m_visEquipment.SetHairColor(color);
        }
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
        if (m_visEquipment != null)
        {
            m_visEquipment.SetSkinColor(color);
        }
    }

    public void SetHair(string hair)
    {
        m_hairItem = hair ?? "";
    }

    public void SetBeard(string beard)
    {
        m_beardItem = beard ?? "";
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    }

    public Quaternion GetLookYaw()
    {
        return m_lookYaw;
    }

    public Vector3 GetEyePoint()
    {
        return m_eye != null ? m_eye.position : GetHeadPoint();
    }

    public int GetBaseValue()
    {
        return GetComfortLevel();
    }

    public int GetComfortLevel()
    {
        return m_comfortLevel;
    }

    public int m_comfortLevel;

    /// <summary>
    /// Always false in this stub; the game's Player reports whether it was recently targeted.
    /// </summary>
    public bool IsTargeted()
    {
        return false;
    }

    /// <summary>
    /// Always false in this stub; the game's Player reports whether it was recently sensed.
    /// </summary>
    public bool IsSensed()
    {
        return false;
    }

    public bool StartGuardianPower()
    {
        return ActivateGuardianPower();
    }

    public bool ActivateGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f)
        {
            return false;
        }

        m_seman.AddStatusEffect(m_guardianSE, true, 0, 0f);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    /// <summary>
    /// This stub always returns 0, while the game's Player reports a stamina cost for building.
    /// </summary>
    public float GetBuildStamina()
    {
        return 0f;
    }

    public override void SetupMaxHealth()
    {
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
    }

    public override bool IsAttached()
    {
        return m_attached;
    }

    /// <summary>
    /// This stub records only the attach point and the bed flag, and ignores the collider root,
    /// weapon hiding, the animation and the offsets. The game's Player uses all of these when
    /// attaching.
    /// </summary>
    public override void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_inBed = isBed;
    }

    public string m_beardItem = "";
    public string m_hairItem = "";
    public GameObject m_hovering;
    public float m_teleportCooldown;
    public float m_timeSinceDeath = 999999f;

    public void SetCrouch(bool crouch)
    {
        m_crouching = crouch;
    }

    public void StopEmote()
    {
        m_emote = "";
    }

    public enum PlacementStatus
    {
        Valid,
        Invalid,
        BlockedbyPlayer,
        NoBuildZone,
        PrivateZone,
        MoreSpace,
        ExtensionMissingStation,
        WrongBiome,
        NeedCultivated,
        NeedDirt,
        NoRayHits,
    }

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild,
    }

    public partial class Food
    {
        public float m_eitr;
        public float m_health;
        public float m_stamina;
        public ItemDrop.ItemData m_item;
        public string m_name = "";
        public float m_time;
    }

    public partial class MinorActionData
    {
        public float m_duration;
        public ItemDrop.ItemData m_item;
        public string m_progressText = "";
        public EffectList m_startEffect = new EffectList();
        public float m_time;
        public Player.MinorActionData.ActionType m_type;

        public enum ActionType
        {
            Equip,
            Unequip,
            Reload,
        }
    }

    // The player's own death, movement check and hover text: the character's, declared here so patches on Player find them.
    public override void OnDeath()
    {
        base.OnDeath();
    }

    public override bool CanMove()
    {
        return base.CanMove();
    }

    public override string GetHoverText()
    {
        return base.GetHoverText();
    }
}
