/*
 * Adds a feast item cloned from carrot soup and stripped of every food value, made in threes at
 * the cauldron, whose recipe is switched on or off by the Enabled setting on each config sync and
 * once items are registered. Using it is caught before the game's own item use: the hovered
 * creature is checked, a rest of 600 seconds since its last feast is enforced through a tick stamp
 * on its network object, ownership is claimed and one effect is applied by the animal's state. One
 * feast is then taken from the inventory and some ranching skill may be raised.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
// Feeding a tame because you like it. A feast given to an animal cuts a share off its
// growing time, its taming time or its pregnancy, or brings it closer to breeding.
internal static class TameFeast
{
    internal static Synced<bool> Enabled;

    internal const string ItemName = "MP_TameFeast";
    private const string FedKey = "MP_Superfed";
    // The share of the growing, taming or pregnancy time one feast takes off.
    private const float Hurry = 0.25f;
    // An animal fed a feast takes no other for this many seconds.
    private const double Rest = 600d;

    private static Recipe _recipe;
    private static bool _registered;

    internal static bool On => Enabled != null && Enabled.Value;

    internal static void Register()
    {
        if (_registered) return;
        _registered = true;

        var prefab = PrefabManager.Instance.CreateClonedPrefab(ItemName, "CarrotSoup");
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            Plugin.Log.LogWarning("Could not clone the carrot soup for the tame feast, so it will be unavailable.");
            return;
        }

        Ideas56.Tint(prefab, new Color(1f, 0.85f, 0.45f));
        var shared = drop.m_itemData.m_shared;
        // Material, not consumable — so it never feeds the player.
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_food = 0f;
        shared.m_foodStamina = 0f;
        shared.m_foodEitr = 0f;
        shared.m_foodRegen = 0f;
        shared.m_foodBurnTime = 0f;
        shared.m_consumeStatusEffect = null;
        shared.m_maxStackSize = 20;

        var custom = new CustomItem(prefab, false, new ItemConfig
        {
            Name = Loc.Token("i56_feast"),
            Description = Loc.Token("i56_feast_desc"),
            CraftingStation = "piece_cauldron",
            MinStationLevel = 1,
            Amount = 3,
            Requirements = new[]
            {
                new RequirementConfig { Item = "Carrot", Amount = 3 },
                new RequirementConfig { Item = "Honey", Amount = 1 },
                new RequirementConfig { Item = "BoneFragments", Amount = 2 },
            },
        });
        ItemManager.Instance.AddItem(custom);
        // Null when the item carries no recipe, in which case Apply leaves nothing to switch.
        _recipe = custom.Recipe?.Recipe;

        ConfigSync.Changed += Apply;
        ItemManager.OnItemsRegistered += Apply;
        Apply();
    }

    private static void Apply()
    {
        if (_recipe != null) _recipe.m_enabled = On;
    }

    // Using the feast feeds it to the animal the player is looking at.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    [HarmonyPrefix, HarmonyPriority(Priority.High)]
    private static bool Feed(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (!On | fromInventoryGui || item == null || item.m_dropPrefab == null
            || item.m_dropPrefab.name != ItemName) return true;
        var player = __instance as Player;
        // Only the local player can feed; other humanoids fall through to the normal item use.
        if (player == null || player != Player.m_localPlayer || ZNet.instance == null) return true;

        var hover = player.GetHoverObject();
        var character = hover != null ? hover.GetComponentInParent<Character>() : null;
        // Players, bosses, companions and dead creatures are refused.
        if (character == null || character.IsPlayer() || character.IsBoss()
            || character.m_group == "CysaRaCompanion" || character.IsDead())
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("i56_feast_look"));
            // Always false, even on success below — nothing was being eaten.
            return false;
        }

        var view = character.GetComponent<ZNetView>();
        var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        var tame = character.GetComponent<Tameable>();
        var growup = character.GetComponent<Growup>();
        var breeding = character.GetComponent<Procreation>();
        // Anything with neither a taming nor a growing component cannot take a feast.
        if (zdo == null || (tame == null && growup == null))
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("i56_feast_wont", character.GetHoverName()));
            return false;
        }
        // Wild animals: only tameable ones that are not alerted.
        if (!character.IsTamed() && growup == null
            && (tame == null || character.GetBaseAI() == null || character.GetBaseAI().IsAlerted()))
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("i56_feast_wont", character.GetHoverName()));
            return false;
        }

        var now = ZNet.instance.GetTime();
        long fed = zdo.GetLong(FedHash, 0L);
        // Example: fed at one stamp and tried again 300 seconds later, 300 is under 600, so it is
        // refused and no item is spent.
        if (fed > 0 && (now - new System.DateTime(fed)).TotalSeconds < Rest)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("i56_feast_full", character.GetHoverName()));
            return false;
        }
        // Falls back to the player's own inventory when the call passes none.
        var inv = inventory ?? player.GetInventory();
        // Counted by the item's shared name; with none left it returns without any effect.
        if (inv == null || inv.CountItems(item.m_shared.m_name) < 1) return false;

        // ZDO writes only stick on the instance's current owner.
        view.ClaimOwnership();

        string said;
        if (growup != null)
        {
            long spawned = zdo.GetLong(ZDOVars.s_spawnTime, now.Ticks);
            // Moves the recorded spawn time back by a quarter of the grow time, so with a grow
            // time of 3000 seconds the young grows up 750 seconds sooner; with no stored spawn
            // time it counts from now.
            zdo.Set(ZDOVars.s_spawnTime, new System.DateTime(spawned).AddSeconds(-growup.m_growTime * Hurry).Ticks);
            said = "i56_feast_grow";
        }
        else if (!character.IsTamed())
        {
            var left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime);
            // Example: taming time 1800 and 1000 left gives 1000 minus 450, so 550; the result
            // never goes below zero.
            zdo.Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, left - tame.m_tamingTime * Hurry));
            // Stamping the last feeding makes the feast count as a normal meal as well.
            zdo.Set(ZDOVars.s_tameLastFeeding, now.Ticks);
            said = "i56_feast_tame";
        }
        else
        {
            // Only a tamed animal reaches this branch, so feeding it also stamps its last meal.
            if (tame != null) zdo.Set(ZDOVars.s_tameLastFeeding, now.Ticks);
            if (breeding != null)
            {
                // Not pregnant: one love point more, but never the last one needed.
                long pregnant = zdo.GetLong(ZDOVars.s_pregnant, 0L);
                // A pregnancy stamp is moved back by a quarter of the pregnancy duration, bringing
                // the birth that much closer.
                if (pregnant != 0)
                    zdo.Set(ZDOVars.s_pregnant,
                        new System.DateTime(pregnant).AddSeconds(-breeding.m_pregnancyDuration * Hurry).Ticks);
                else
                {
                    var love = zdo.GetInt(ZDOVars.s_lovePoints);
                    // Example: with 4 points required, 2 becomes 3, while 3 stays 3, so the last
                    // point always comes from normal breeding; with 0 required it stays 0.
                    zdo.Set(ZDOVars.s_lovePoints,
                        Mathf.Min(love + 1, Mathf.Max(0, breeding.m_requiredLovePoints - 1)));
                }
                said = "i56_feast_breed";
            }
            else said = "i56_feast_fed";
        }
        // Stamped on every path that gets here, starting the 600-second rest.
        zdo.Set(FedHash, now.Ticks);

        inv.RemoveItem(item.m_shared.m_name, 1);
        if (RanchingSkill.Enabled != null && RanchingSkill.Enabled.Value)
            player.RaiseSkill(SkillsPack.Ranching, 0.5f);
        player.Message(MessageHud.MessageType.Center, Loc.T(said, character.GetHoverName()));
        return false;
    }

    /// <summary>
    /// Hash of the same string as FedKey, under which the tick of the last feast is read and
    /// written.
    /// </summary>
    private static readonly int FedHash = StringExtensionMethods.GetStableHashCode("MP_Superfed");
}
}
