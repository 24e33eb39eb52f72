// The Farming skill's own effects: what the local player plants is marked to grow faster by their skill, planting trains it, crops they pick may give one more, and the harvest reaches further.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class FarmingSkill
    {
        internal static Synced<bool> Enabled;

        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>The growth mark on a plant: the planter's skill factor (0..1) when it was set.</summary>
        private const string GrowthKey = "mp_farming_growth";
        /// <summary>At full skill and tuning a marked plant grows this much faster (its time shrinks by this share).</summary>
        private const float GrowthAt100 = 0.25f;
        /// <summary>At full skill and tuning the harvest reaches this much further.</summary>
        private const float ReachAt100 = 0.5f;
        private const float PlantXp = 0.5f;
        /// <summary>At full skill and tuning, the chance a picked crop gives one more.</summary>
        private const float CropAt100 = 0.25f;
        private const float PickXp = 0.25f;

        /// <summary>What the cultivator's plants grow into, by prefab name: picking one of these is a harvest.</summary>
        private static HashSet<string> _crops;

        private static readonly int GrowthHash = GrowthKey.GetStableHashCode();

        /// <summary>The local player's Farming, 0..1.</summary>
        internal static float Factor()
        {
            Player player = Player.m_localPlayer;
            return player == null ? 0f : Mathf.Clamp01(player.GetSkillFactor(Skills.SkillType.Farming));
        }

        /// <summary>A harvest radius, made longer by the local player's Farming while the skill is on.</summary>
        internal static float ReachBonus(float radius)
        {
            if (!On) return radius;
            return radius * (1f + ReachAt100 * SkillTuning.Of(SkillTuning.Farming, SkillTuning.FarmingReach) * Factor());
        }

        /// <summary>Stores the planter's skill factor on what they planted, so it grows faster for everyone who sees it.</summary>
        internal static void MarkGrowth(GameObject planted, float factor)
        {
            if (!On || planted == null || factor <= 0f) return;
            ZNetView view = planted.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            view.GetZDO().Set(GrowthHash, Mathf.Clamp01(factor));
        }

        /// <summary>A piece the local player just placed: a plant is marked by their skill and trains it.</summary>
        internal static void Planted(Piece piece)
        {
            if (!On || piece == null || piece.GetComponent<Plant>() == null) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            MarkGrowth(piece.gameObject, Factor());
            player.RaiseSkill(Skills.SkillType.Farming, PlantXp);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Plant), "GetGrowTime")]
        private static void MarkedGrowsFaster(Plant __instance, ref float __result)
        {
            if (!On || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            float factor = __instance.m_nview.GetZDO().GetFloat(GrowthHash, 0f);
            if (factor <= 0f) return;
            float share = Mathf.Min(0.9f, GrowthAt100 * SkillTuning.Of(SkillTuning.Farming, SkillTuning.FarmingGrowth) * factor);
            __result *= 1f - share;
        }

        private static bool IsCrop(Pickable pickable)
        {
            if (_crops == null || _crops.Count == 0)
            {
                _crops = new HashSet<string>(System.StringComparer.Ordinal);
                PieceTable table = ObjectDB.instance?.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                if (table?.m_pieces != null)
                {
                    foreach (GameObject piece in table.m_pieces)
                    {
                        Plant plant = piece != null ? piece.GetComponent<Plant>() : null;
                        if (plant?.m_grownPrefabs == null) continue;
                        foreach (GameObject grown in plant.m_grownPrefabs)
                            if (grown != null) _crops.Add(grown.name);
                    }
                }
            }
            return _crops.Contains(Utils.GetPrefabName(pickable.gameObject));
        }

        // Remembers whether the local player is about to pick an unpicked crop.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static void BeforeCrop(Pickable __instance, Humanoid character, out bool __state)
        {
            __state = On && __instance != null && character != null && character == Player.m_localPlayer
                      && __instance.m_itemPrefab != null && !__instance.GetPicked() && IsCrop(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static void PickedACrop(Pickable __instance, bool __state, bool __result)
        {
            if (!__state || __instance == null || (!__instance.GetPicked() && !__result)) return;
            Player.m_localPlayer.RaiseSkill(Skills.SkillType.Farming, PickXp);
            float chance = CropAt100 * SkillTuning.Of(SkillTuning.Farming, SkillTuning.FarmingCrop) * Factor();
            if (Random.value >= chance) return;
            Vector3 at = __instance.transform.position + Vector3.up * 0.5f;
            GameObject extra = Object.Instantiate(__instance.m_itemPrefab, at, Quaternion.identity);
            ItemDrop drop = extra != null ? extra.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                ItemDrop.OnCreateNew(drop, false);
                DamageText.instance?.ShowText(DamageText.TextType.Bonus, at, "+1", true);
            }
        }
    }
}
