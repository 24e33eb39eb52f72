/*
 * Adds the Herbalist gear and hooks. Register builds a crafting table cloned from the first source
 * prefab that exists, plus two tonics cloned from meads with scaled copies of their status
 * effects. Apply toggles the table and the tonic recipes, and it runs on config sync and on
 * Jotunn's piece and item registration events. Two Harmony hooks on Pickable.Interact pass a flag
 * from prefix to postfix, so that picking a herb gives XP and maybe an extra herb. A hook on
 * SEMan.AddStatusEffect shortens potion effects on the local player.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class Herbalism
    {
        // Herb table, cloned from the prep table or the workbench.
        internal const string TablePrefab = "MP_HerbTable";
        internal const string DandelionTonic = "MP_TonicDandelion";
        internal const string ThistleTonic = "MP_TonicThistle";

        // Herbalist gives XP and an extra herb on picking herbs, and shortens potion effects.
        internal static Synced<bool> Enabled;
        /// <summary>
        /// The hooks need both the master toggle and the Herbalist skill pack. Apply only looks at
        /// the master toggle.
        /// </summary>
        internal static bool On { get { return Enabled != null && Enabled.Value && SkillsPack.IsOn(SkillsPack.Herbalist); } }

        private const float HerbXp = 1f;
        // Chance of an extra herb at full skill.
        private const float ExtraHerbAt100 = 0.5f;
        // Share of a potion's duration taken off at full skill, capped at 0.75.
        private const float QuickerMeadsAt100 = 0.3f;

        private static Piece _table;
        private static bool _registered;
        /// <summary>
        /// Tried in order: the prep table first, with the workbench as the fallback.
        /// </summary>
        static readonly string[] TableSources = { "piece_preptable", "piece_workbench" };
        /// <summary>
        /// Matched ordinally, and so case-sensitively, against the picked item's prefab name.
        /// </summary>
        internal static readonly HashSet<string> Herbs = new HashSet<string>(System.StringComparer.Ordinal) { "Dandelion", "Thistle" };
        // Tonic recipes built in Register() that Apply() enables or disables with the master toggle.
        private static readonly List<Recipe> Recipes = new List<Recipe>();

        internal static void Register()
        {
            // Keeps a second call from cloning the prefabs again or subscribing Apply more than
            // once.
            if (_registered)
            {
                return;
            }
            _registered = true;
            try
            {
                RegisterTable();
                // A potency of 0.6 scales every value of the copied effect. For example, a 120
                // second effect becomes 72 seconds.
                RegisterTonic(DandelionTonic, "MeadHealthMinor", "pack_tonic_dandelion", "Dandelion", 0.6f);
                RegisterTonic(ThistleTonic, "MeadStaminaMinor", "pack_tonic_thistle", "Thistle", 0.6f);
                Foraging.Register();
                // Apply listens to all three events, so the toggle holds after a config sync and
                // after the table and recipes exist.
                ConfigSync.Changed += Apply;
                PieceManager.OnPiecesRegistered += Apply;
                ItemManager.OnItemsRegistered += Apply;
            }
            catch (System.Exception e)
            {
                // A failure means no table and no tonics this session; the skill keeps working.
                Plugin.Log.LogError("Could not build the herb table or its tonics, so Herbalist has no table this session. The skill itself still rises. " + e.Message);
            }
        }

        private static void RegisterTable()
        {
            GameObject prefab = null;
            foreach (string source in TableSources)
            {
                if (PrefabManager.Instance.GetPrefab(source) != null)
                {
                    prefab = PrefabManager.Instance.CreateClonedPrefab(TablePrefab, source);
                    if (prefab != null)
                    {
                        // Stops at the first source that both exists and clones.
                        break;
                    }
                }
            }
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Could not clone a table for the herb table, so it will be unavailable.");
                return;
            }
            CraftingStation station = prefab.GetComponent<CraftingStation>();
            if (station != null)
            {
                station.m_name = Loc.Token("pack_herb_table");
                station.m_craftingSkill = SkillsPack.Herbalist;
                station.m_craftRequireRoof = false;
                station.m_craftRequireFire = false;
                station.m_showBasicRecipies = false;
                station.m_canRepair = false;
                // A range of 0 means the table lets nothing be built around it.
                station.m_rangeBuild = 0f;
            }
            var config = new PieceConfig();
            config.Name = Loc.Token("pack_herb_table");
            config.Description = Loc.Token("pack_herb_table_desc");
            config.PieceTable = PieceTables.Hammer;
            config.Category = PieceCategories.Crafting;
            config.CraftingStation = CraftingStations.Workbench;
            config.Requirements = new[]
            {
                new RequirementConfig { Item = "Wood", Amount = 10, Recover = true },
                new RequirementConfig { Item = "Dandelion", Amount = 5, Recover = false }
            };
            var piece = new CustomPiece(prefab, false, config);
            // _table is set only when the piece was accepted. Apply skips the table while it is
            // null.
            if (PieceManager.Instance.AddPiece(piece))
            {
                _table = piece.Piece;
                Plugin.Log.LogInfo("Registered the herb table.");
            }
        }

        private static void RegisterTonic(string name, string source, string key, string herb, float potency)
        {
            // The source is a mead prefab name. If it has no SE_Stats consume effect, the tonic is
            // skipped.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
            ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            SE_Stats original = item == null || item.m_itemData == null || item.m_itemData.m_shared == null
                ? null : item.m_itemData.m_shared.m_consumeStatusEffect as SE_Stats;
            if (item == null || original == null)
            {
                Plugin.Log.LogWarning("Could not clone " + source + " for " + name + ", so that tonic will be unavailable.");
                return;
            }

            // Tonics are cloned from the drinkable meads, with their own copy of the status effect
            // scaled by the potency.
            SE_Stats effect = Object.Instantiate(original);
            // Substring(3) drops the first three characters. "MP_TonicDandelion" becomes
            // "MP_SE_TonicDandelion".
            effect.name = "MP_SE_" + name.Substring(3);
            effect.m_name = Loc.Token(key);
            effect.m_healthOverTime *= potency;
            effect.m_staminaOverTime *= potency;
            effect.m_healthUpFront *= potency;
            effect.m_staminaUpFront *= potency;
            effect.m_ttl *= potency;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
            // Only the cloned prefab's shared data is pointed at the scaled copy.
            item.m_itemData.m_shared.m_consumeStatusEffect = effect;

            ItemConfig config = new ItemConfig();
            config.Name = Loc.Token(key);
            config.Description = Loc.Token(key + "_desc");
            config.CraftingStation = TablePrefab;
            config.MinStationLevel = 1;
            // One craft turns 3 herbs and 1 Honey into 2 tonics at the herb table.
            config.Amount = 2;
            config.Requirements = new[]
            {
                new RequirementConfig { Item = herb, Amount = 3 },
                new RequirementConfig { Item = "Honey", Amount = 1 }
            };
            var the = new CustomItem(prefab, false, config);
            // Only recipes that exist here are collected, so Apply can switch them on and off
            // later.
            if (the.Recipe?.Recipe != null)
            {
                Recipes.Add(the.Recipe.Recipe);
            }
            ItemManager.Instance.AddItem(the);
        }

        private static void Apply()
        {
            // Both the table and the recipes follow this one value.
            bool on = Enabled != null && Enabled.Value;
            if (_table != null)
            {
                _table.m_enabled = on;
            }
            foreach (Recipe recipe in Recipes)
            {
                if (recipe != null)
                {
                    recipe.m_enabled = on;
                }
            }
        }

        // Remembers whether the local player is about to pick an unpicked herb.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static void BeforeHerb(Pickable __instance, Humanoid character, out bool __state)
        {
            // The flag is taken before Interact runs, because the herb reads as picked afterwards.
            // It is true only for the local player, a listed herb, and a pickable that is not yet
            // picked. Harmony hands it to the postfix.
            __state = On && __instance != null && character != null && character == Player.m_localPlayer
                      && __instance.m_itemPrefab != null && Herbs.Contains(__instance.m_itemPrefab.name)
                      && !__instance.GetPicked();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static void PickedAHerb(Pickable __instance, bool __state, bool __result)
        {
            // The pick counts if the pickable now reads as picked or Interact returned true.
            if (!__state || __instance == null || (!__instance.GetPicked() && !__result))
            {
                return;
            }
            // With both factors at 1 the chance is 0.5. With a skill factor of 0.4 it is 0.5 × 0.4
            // = 0.2.
            float chance = ExtraHerbAt100 * SkillTuning.Of(SkillTuning.Herbalist, SkillTuning.HerbalistHerb)
                           * SkillsPack.Factor(SkillsPack.Herbalist);
            // Picking a herb raises the skill even when the extra herb misses.
            SkillsPack.Raise(SkillsPack.Herbalist, HerbXp);
            // Random.value lies in [0, 1], so a chance of 0 never gives a herb and a chance of 1
            // almost always does.
            if (Random.value >= chance)
            {
                return;
            }
            // Above the herb's own spot, so the two picks do not overlap.
            Vector3 at = __instance.transform.position + Vector3.up * 0.5f;
            // A fresh copy of the herb's item prefab, not taken from the pickable itself.
            GameObject extra = Object.Instantiate(__instance.m_itemPrefab, at, Quaternion.identity);
            ItemDrop drop = extra != null ? extra.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                // The "+1" text appears only when the spawned object has an ItemDrop.
                ItemDrop.OnCreateNew(drop, false);
                DamageText.instance?.ShowText(DamageText.TextType.Bonus, at, "+1", true);
            }
        }

        // Herbalist shortens every potion-category status effect applied to the local player.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        private static void SoonerNextDraught(SEMan __instance, StatusEffect __result)
        {
            // Effects added to any other character's SEMan are left untouched.
            if (!On || __result == null || __instance == null || Player.m_localPlayer == null
                || __instance != Player.m_localPlayer.GetSEMan())
            {
                return;
            }
            // The whole potion family, matched on the category name.
            if ((__result.m_category ?? "").IndexOf("potion", System.StringComparison.OrdinalIgnoreCase) < 0 || __result.m_ttl <= 0f)
            {
                return;
            }
            // This changes the ttl of the effect instance that was just added. With both factors
            // at 1, 0.3 is taken off, so 600 seconds becomes 420. If the product were 1.2, the cap
            // of 0.75 leaves 150 seconds.
            __result.m_ttl *= 1f - Mathf.Min(0.75f, QuickerMeadsAt100 * SkillTuning.Of(SkillTuning.Herbalist, SkillTuning.HerbalistMead)
                                                    * SkillsPack.Factor(SkillsPack.Herbalist));
        }
    }
}
