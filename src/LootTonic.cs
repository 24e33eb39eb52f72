// The hunting tonic (MP_TonicHunter), brewed at the herb table: while it is on you, what you kill drops half again as much. It also feeds the herb ward's repel fire.
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Register runs once at startup, and Tick refreshes the _hunting flag that the drop postfix
    /// reads. A kill made just after the tonic wears off can therefore still get the bonus until
    /// the next Tick clears the flag.
    /// </summary>
    [HarmonyPatch]
    internal static class LootTonic
    {
        internal const string PrefabName = "MP_TonicHunter";
        private const string EffectName = "MP_SE_TonicHunter";
        private const string Source = "MeadStaminaMinor";
        private const string Key = "pack_tonic_hunter";
        /// <summary>What a kill made under the tonic drops more, as a share of each stack (at least one more).</summary>
        private const float MoreLoot = 0.5f;
        /// <summary>
        /// Scales the cloned mead's stamina gain, both up front and over time, and its duration;
        /// its health parts are set to zero below. For example, a source duration of 600 s becomes
        /// 360 s.
        /// </summary>
        private const float Potency = 0.6f;

        internal static Synced<bool> Enabled;

        /// <summary>Needs its own setting and the herbalism feature (the Herbalist skill) on.</summary>
        internal static bool On => Enabled != null && Enabled.Value && Herbalism.On;

        /// <summary>
        /// Hashed once, so Tick's HaveStatusEffect check is an int lookup; it matches only because
        /// Register gives the cloned effect this same name.
        /// </summary>
        private static readonly int EffectHash = EffectName.GetStableHashCode();
        private static Recipe _recipe;
        private static bool _registered;
        /// <summary>
        /// Cached by Tick, so each GenerateDropList call reads a bool instead of querying the local
        /// player's status effects.
        /// </summary>
        private static bool _hunting;

        internal static void Register()
        {
            if (_registered) return;
            _registered = true;
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, Source);
            ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            SE_Stats original = item?.m_itemData?.m_shared?.m_consumeStatusEffect as SE_Stats;
            // When the clone fails or the source mead has no SE_Stats effect, nothing is added,
            // _recipe stays null, and Tick's recipe line then does nothing.
            if (item == null || original == null)
            {
                Plugin.Log.LogWarning("Could not clone " + Source + " for the hunting tonic, so it will be unavailable.");
                return;
            }
            // Instantiate makes a separate copy of the effect, so the mead keeps its own values
            // while the copy is reduced.
            SE_Stats effect = Object.Instantiate(original);
            effect.name = EffectName;
            effect.m_name = Loc.Token(Key);
            effect.m_healthOverTime = 0f;
            effect.m_staminaOverTime *= Potency;
            effect.m_healthUpFront = 0f;
            effect.m_staminaUpFront *= Potency;
            effect.m_ttl *= Potency;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
            // Points the cloned item at the reduced copy; without this, drinking the tonic would
            // apply the original mead's effect and EffectHash would never be found.
            item.m_itemData.m_shared.m_consumeStatusEffect = effect;

            ItemConfig config = new ItemConfig
            {
                Name = Loc.Token(Key),
                Description = Loc.Token(Key + "_desc"),
                CraftingStation = Herbalism.TablePrefab,
                MinStationLevel = 1,
                Amount = 2,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Thistle", Amount = 2 },
                    new RequirementConfig { Item = "Dandelion", Amount = 2 },
                    new RequirementConfig { Item = "Honey", Amount = 1 }
                }
            };
            CustomItem tonic = new CustomItem(prefab, false, config);
            // Kept so Tick can enable or disable the recipe as On changes; it is null if Jotunn
            // built no recipe, and then the item stays craftable.
            _recipe = tonic.Recipe?.Recipe;
            ItemManager.Instance.AddItem(tonic);
        }

        /// <summary>Once a second: the recipe follows the switch, and whether the local player is under the tonic.</summary>
        internal static void Tick()
        {
            if (_recipe != null) _recipe.m_enabled = On;
            Player player = Player.m_localPlayer;
            _hunting = On && player != null && player.GetSEMan() != null && player.GetSEMan().HaveStatusEffect(EffectHash);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static void MoreFromTheHunt(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            if (!_hunting || __instance == null || __result == null || __result.Count == 0) return;
            Character body = __instance.GetComponent<Character>();
            if (body == null || body.IsPlayer() || body.IsTamed() || body.m_lastHit == null) return;
            // Only kills whose last hit came from this client's own player count, since _hunting
            // describes only the local player.
            if (body.m_lastHit.GetAttacker() != Player.m_localPlayer) return;
            for (int i = 0; i < __result.Count; i++)
            {
                KeyValuePair<GameObject, int> drop = __result[i];
                if (drop.Key == null || drop.Value <= 0) continue;
                // Adds half the stack, rounded, but at least one. For example, a stack of 4 adds 2
                // to make 6, and a stack of 1 rounds 0.5 to 0, is raised to 1, and becomes 2.
                __result[i] = new KeyValuePair<GameObject, int>(drop.Key, drop.Value + Mathf.Max(1, Mathf.RoundToInt(drop.Value * MoreLoot)));
            }
        }
    }
}
