using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using static CysaRa.SafeAccess;

namespace CysaRa.Content
{
    /// <summary>
    /// Blacksmithing skill.
    ///
    /// Crafting durable gear raises the skill and stamps the new piece with
    /// the crafter's level, which adds durability to it while the skill is on.
    /// Repairing worn gear raises the skill too, and a higher level lowers
    /// the repair charge.
    ///
    /// The stamp rides on the item as one more entry in its custom data, so
    /// it survives saving, moving and stacking.
    /// </summary>
    [HarmonyPatch]
    internal static class Blacksmithing
    {
        internal const string Key = "MP_Smith";

        internal static Skills.SkillType Skill;

        internal static Synced<bool> Enabled;
        internal static Synced<int>  DurabilityAt100;
        internal static Synced<int>  RepairDiscountAt100;

        private static bool _registered;
        private static bool _failed;

        /// <summary>
        /// Active stays false until Register has run, even if the setting is on.
        /// </summary>
        internal static bool Active => _registered && Enabled != null && Enabled.Value;

        // Only this skill is ever hidden, and only while it is switched off.
        internal static bool Hidden(Skills.SkillType skill)
        {
            // The None check keeps an unregistered Skill, still at its default, from matching.
            if (skill == Skills.SkillType.None || skill != Skill) { return false; }
            return !Active;
        }

        // -------------------------------------------------------- registration

        internal static void Register()
        {
            SkillConfig config = new SkillConfig
            {
                Identifier      = "cysara.blacksmithing",
                Name            = Loc.Token("smith_skill"),
                Description     = Loc.Token("smith_skill_desc"),
                IncreaseStep    = 1f,
            };
            Sprite icon = Art.Sprite("MP_SkillBlacksmithing");
            if (icon != null) { config.Icon = icon; }

            Skill = SkillManager.Instance.AddSkill(config);
            // The flag is set only after AddSkill returns, so a throw there leaves the skill
            // inactive.
            _registered = true;

            PrefabManager.OnVanillaPrefabsAvailable += SetIcon;

            Plugin.Log.LogInfo(
                "The Blacksmithing skill is ready; it rises and shows up " +
                "in your skills list while its setting is on.");
        }

        // Fallback icon once the game's own assets are in, if the raised-hammer
        // symbol failed to load.
        private static void SetIcon()
        {
            if (!_registered) { return; }
            Player p = Player.m_localPlayer;
            // With no player yet, the skills object is passed as null. OnSpawned calls this again
            // once a player exists.
            MidgardSkills.Apply(p == null ? null : Traverse.Create(p).Field("m_skills").GetValue<Skills>(),
                Skill, Art.Sprite("MP_SkillBlacksmithing") ?? MidgardSkills.ItemIcon("Hammer"));
        }

        // ------------------------------------------------------------- reading

        /// <summary>0 to 1 of how skilled the player is; 0 with the skill off.</summary>
        internal static float Factor(Player player)
        {
            if (!Active || player == null || Skill == Skills.SkillType.None) { return 0f; }
            return Mathf.Clamp01(player.GetSkillFactor(Skill));
        }

        /// <summary>
        /// Raises the skill for the local player while it is switched on.
        /// </summary>
        internal static void Raise(Player player, float amount)
        {
            // Only the local player's skill is raised, because the patched window methods can be
            // given other players.
            if (!Active || player == null || player != Player.m_localPlayer || amount <= 0f) { return; }
            player.RaiseSkill(Skill, amount);
        }

        /// <summary>The repair charge after the repairer's table works on it.</summary>
        internal static float RepairFraction(float fraction)
        {
            // A zero or negative charge is passed through unchanged.
            if (fraction <= 0f || RepairDiscountAt100 == null) { return fraction; }
            // With a discount of 40 and a factor of 0.5, next is 0.2, so a charge of 1.0 becomes
            // 0.8. The clamp keeps the charge from ever going negative.
            float next = Mathf.Clamp(RepairDiscountAt100.Value, 0, 100) / 100f * Factor(Player.m_localPlayer);
            return fraction * (1f - next);
        }

        private static bool Durable(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_useDurability && item.m_shared.m_maxDurability > 0f;
        }

        // Entering a world (or a new character): the icon and what it shows can
        // need placing all over again then.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void OnSpawned()
        {
            SetIcon();
        }

        // --------------------------------------------------- crafting at a forge

        // What one craft changed: the items that were there already, so only the
        // new piece is judged, and the name of what was made, so only pieces of
        // that kind count.
        internal sealed class Craft
        {
            internal HashSet<ItemDrop.ItemData> Before;
            internal string                    Made;
            internal bool                      Upgrade;
        }

        // The crafting window's current recipe and upgrade item, read off it.
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe>        CraftRecipe = FieldRef<InventoryGui, Recipe>("m_craftRecipe");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> UpgradeItem = FieldRef<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPriority(Priority.First)]
        private static void BeforeCraft(InventoryGui __instance, Player player, out Craft __state)
        {
            __state = null;
            // A null __state tells AfterCraft to do nothing. This prefix runs first, so the
            // snapshot is taken before other patches can change the inventory.
            if (!Active || player == null || player != Player.m_localPlayer || CraftRecipe == null) { return; }
            Recipe recipe = CraftRecipe(__instance);
            ItemDrop made = recipe != null ? recipe.m_item : null;
            // Only recipes whose result uses durability are tracked, so food and materials never
            // raise the skill.
            if (made == null || !Durable(made.m_itemData)) { return; }
            
            Inventory inv = player.GetInventory();
            if (inv == null) { return; }
            __state = new Craft
            {
                Before  = new HashSet<ItemDrop.ItemData>(inv.GetAllItems()),
                Made    = made.m_itemData.m_shared.m_name,
                Upgrade = UpgradeItem != null && UpgradeItem(__instance) != null
            };
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static void AfterCraft(Player player, Craft __state)
        {
            if (__state == null || player == null) { return; }
            try { Stamp(player, __state); }
            catch (System.Exception ex)
            {
                // Only the first failure is logged, so a repeating error cannot flood the log.
                // Crafting itself is never blocked.
                if (_failed) { return; }
                _failed = true;
                Plugin.Log.LogError("Blacksmithing hit an error after crafting: " + ex);
            }
        }

        private static void Stamp(Player player, Craft craft)
        {
            Inventory inv = player.GetInventory();

            // Factor is 0 to 1, stored as a whole percent; a level-37 crafter (factor 0.37) stamps
            // "37". A stamp is only written when this is above 0, so an unskilled craft leaves no
            // entry.
            int factor = Mathf.RoundToInt(Factor(player) * 100f);

            float gear = 0f;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Only pieces absent before the craft are judged. Items are matched by reference,
                // so a stack that merely grew is still counted as old.
                if (item == null || craft.Before.Contains(item)) { continue; }
                if (item.m_shared.m_name != craft.Made) { continue; }
                if (!Durable(item)) { continue; }

                if (factor > 0)
                {
                    // The invariant culture keeps the stamp readable by the parse in Sturdier on
                    // any locale.
                    item.m_customData[Key] = factor.ToString(CultureInfo.InvariantCulture);
                    // The stamp raises GetMaxDurability through Sturdier, so durability is
                    // refilled to the new maximum; otherwise the piece would come out looking
                    // worn.
                    item.m_durability = item.GetMaxDurability();
                }

                // An upgrade counts 1 plus 0.5 per quality level above the first, so a quality-3
                // upgrade gives 2. A fresh craft always counts 1.
                gear += craft.Upgrade ? 1f + 0.5f * Mathf.Max(0, item.m_quality - 1) : 1f;
            }

            // The skill gain for one craft is capped at 5.
            Raise(player, Mathf.Min(gear, 5f));
        }

        // ----------------------------------------------------- repairing a piece

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
        [HarmonyPriority(Priority.First)]
        private static void NoteRepair()
        {
            // Mending is emptied before the inactive return, so stale entries from an earlier call
            // can never be scored by the postfix.
            Mending.Clear();
            Player player = Player.m_localPlayer;
            if (!Active || player == null || player.GetInventory() == null) { return; }
            Worn.Clear();
            player.GetInventory().GetWornItems(Worn);
            foreach (ItemDrop.ItemData item in Worn)
            {
                if (Durable(item)) { Mending.Add(new KeyValuePair<ItemDrop.ItemData, float>(item, item.m_durability)); }
            }
            Worn.Clear();
        }

        // The worn items found before a repair, and their durability then.
        private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();
        private static readonly List<KeyValuePair<ItemDrop.ItemData, float>> Mending = new List<KeyValuePair<ItemDrop.ItemData, float>>();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
        private static void AfterRepairDone()
        {
            if (Mending.Count == 0) { return; }
            float mended = 0f;
            foreach (KeyValuePair<ItemDrop.ItemData, float> piece in Mending)
            {
                float max = piece.Key.GetMaxDurability();
                // Only a rise in durability counts, measured as a fraction of the maximum; a full
                // repair of one piece adds 1.
                if (max > 0f && piece.Key.m_durability > piece.Value) { mended += (piece.Key.m_durability - piece.Value) / max; }
            }
            Mending.Clear();
            // A gain is 1.5 per fully mended piece, capped at 3 per call.
            if (mended > 0f) { Raise(Player.m_localPlayer, Mathf.Min(mended * 1.5f, 3f)); }
        }

        // ----------------------------------------------------- a crafted piece

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), new[] { typeof(int) })]
        private static void Sturdier(ItemDrop.ItemData __instance, ref float __result)
        {
            // The cheapest checks come first, because this runs on every maximum-durability query.
            if (__instance == null || __instance.m_customData == null || __instance.m_customData.Count == 0) { return; }
            if (!Active || DurabilityAt100 == null) { return; }
            // Pieces listed in DurabilityLeftOut keep their plain maximum even when stamped.
            if (DurabilityLeftOut.Has(__instance)) { return; }
            string raw;
            int made;
            if (!__instance.m_customData.TryGetValue(Key, out raw) || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out made)) { return; }

            // With DurabilityAt100 at 50 and a stamp of 80, strength is 0.5 × 0.8 = 0.4, so the
            // maximum becomes 1.4 times the base. The setting is held to 0–200 and the stamp to
            // 0–100.
            float strength = Mathf.Clamp(DurabilityAt100.Value, 0, 200) / 100f * Mathf.Clamp(made, 0, 100) / 100f;
            if (strength > 0f) { __result *= 1f + strength; }
        }
    }
}
