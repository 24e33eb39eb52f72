/*
 * Lets the local player wear a second utility item beside the regular Utility slot, counting as
 * worn without being equipped. A Harmony prefix on EquipItem refuses any item the side slot
 * claims. Postfixes add the side item's weight, eitr regen, modifier values, damage resistances
 * and durability drain. Its equip status effect is reconciled in Apply, which runs after the
 * game's UpdateEquipmentStatusEffects and from Refresh. Apply sets the shared _worn, which Live
 * reads for the stat patches and Forget clears, and Given records the effect Apply attributed to
 * the side item so it can be pulled later.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Plays a second utility item: worn beside the main Utility slot, with its effect,
    // weight, eitr and resistances.
    [HarmonyPatch]
    internal static class SideUtility
    {
        /// <summary>
        /// The side item as last seen by Apply; the stat postfixes use it only while
        /// EquipmentSlots.AtSide still confirms it is at the side.
        /// </summary>
        private static ItemDrop.ItemData _worn;
        /// <summary>
        /// Latches on the first error so Failed logs once; nothing in this class resets it.
        /// </summary>
        private static bool _failed;

        internal static ItemDrop.ItemData Worn { get { return _worn; } }

        // Reloading a character into a save whose side utility vanished would otherwise
        // leave its effect behind.
        internal static void Forget()
        {
            // Drops the record of given effects without touching the status effect manager, so the
            // next Apply has nothing of its own to remove.
            Given.Clear();
            _worn = null;
        }

        /// <summary>
        /// Yields the side item only for the local, living player, and null when the same item is
        /// also regularly equipped, so it never counts twice.
        /// </summary>
        private static ItemDrop.ItemData Current(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return null;
            ItemDrop.ItemData item = EquipmentSlots.SideItem();
            if (item == null) return null;
            return player.IsItemEquiped(item) ? null : item;
        }

        /// <summary>
        /// Unlike Current, this does not query SideItem again: it trusts the cached _worn and only
        /// confirms it is still at the side.
        /// </summary>
        private static ItemDrop.ItemData Live(Humanoid who)
        {
            if (_worn?.m_shared == null) return null;
            Player player = who as Player;
            if (player == null || player != Player.m_localPlayer) return null;
            return EquipmentSlots.AtSide(player, _worn) ? _worn : null;
        }

        // Called from the client's update loop so the effect goes off the instant the
        // second utility item comes off, without waiting for the next equipment refresh.
        internal static void Refresh(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            ItemDrop.ItemData item = Current(player);
            // Skips work when the item is unchanged and either an item is present or no effect is
            // recorded. For example, with item and _worn both null but Given still holding one
            // effect, it falls through so that effect gets pulled.
            if (item == _worn && (item != null || Given.Count == 0)) return;
            // Calling the game's UpdateEquipmentStatusEffects also runs the AlongsideWorn postfix,
            // so regular and side effects are settled together; without that handle, or if it
            // throws, Apply runs directly.
            if (UpdateEffects != null)
                try { UpdateEffects(player); } catch (Exception ex) { Failed(ex); Apply(player); }
            else Apply(player);
        }

        // An item the side slot takes is refused as a regular equip.
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool IntoSideSlot(Humanoid __instance, ItemDrop.ItemData item, ref bool __result, bool __runOriginal)
        {
            // Another prefix already cancelled the equip, so this one leaves the outcome alone.
            if (!__runOriginal) return true;
            Player player = __instance as Player;
            if (player == null || !EquipmentSlots.SideSlotTakes(player, item)) return true;
            // Reports the equip as failed, and returning false skips the original EquipItem.
            __result = false;
            if (Backpack.Is(item)) InventoryRows.Now();
            return false;
        }

        [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
        [HarmonyPostfix]
        private static void AlongsideWorn(Humanoid __instance)
        {
            Player player = __instance as Player;
            if (player != null && player == Player.m_localPlayer) Apply(player);
        }

        private static void Apply(Player player)
        {
            try
            {
                ItemDrop.ItemData item = Current(player);
                bool changed = item != _worn;
                _worn = item;
                // Effects granted by regular equipment; if the field handle is unavailable this is
                // null and every check below treats nothing as regularly worn.
                HashSet<StatusEffect> worn = EquipEffects != null ? EquipEffects(player) : null;
                StatusEffect effect = item?.m_shared != null ? item.m_shared.m_equipStatusEffect : null;
                SEMan man = player.GetSEMan();
                // Returning here leaves Given untouched, although _worn has already been updated.
                if (man == null) return;

                // A second utility item is not equipped, so it has to pull back only its
                // own effect, and only once.
                foreach (StatusEffect previous in new List<StatusEffect>(Given))
                    if (previous != null && previous != effect && (worn == null || !worn.Contains(previous)))
                        man.RemoveStatusEffect(previous.NameHash(), true);
                // The loop above removed each recorded effect that is neither the current side
                // effect nor granted by regular gear. For example, swapping side item A for B
                // removes A's effect unless a regular item also gives it. Given is then rebuilt
                // from scratch.
                Given.Clear();

                if (effect != null)
                {
                    // Adds the effect only if regular gear does not supply it and the manager does
                    // not already have it, so it is never added twice.
                    if ((worn == null || !worn.Contains(effect)) && !man.HaveStatusEffect(effect.NameHash()))
                        man.AddStatusEffect(effect);
                    // Recorded whether or not this call added it, so a later change can pull it.
                    Given.Add(effect);
                }

                // Logs only when a different, non-null item becomes the side item.
                if (changed && item != null)
                {
                    string name = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
                    Plugin.Log.LogInfo("Second utility slot: " + name + " is worn beside the utility slot, and its effect and stats count as worn.");
                }
            }
            catch (Exception ex) { Failed(ex); }
        }

        private static void Failed(Exception ex)
        {
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogError("The second utility slot tripped up. The item stays in its slot and nothing is lost, and this is only logged once. " + ex);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "GetEquipmentWeight")]
        [HarmonyPostfix]
        private static void Weight(Humanoid __instance, ref float __result)
        {
            ItemDrop.ItemData item = Live(__instance);
            if (item != null) __result += item.m_shared.m_weight;
        }

        [HarmonyPatch(typeof(Player), "GetEquipmentEitrRegenModifier")]
        [HarmonyPostfix]
        private static void Eitr(Player __instance, ref float __result)
        {
            ItemDrop.ItemData item = Live(__instance);
            if (item != null) __result += item.m_shared.m_eitrRegenModifier;
        }

        [HarmonyPatch(typeof(Player), "UpdateModifiers")]
        [HarmonyPostfix]
        private static void Modifiers(Player __instance)
        {
            ItemDrop.ItemData item = Live(__instance);
            // ModifierFields and ModifierValues are parallel arrays; each float field of the
            // item's shared data is added into the matching slot.
            if (item == null || ModifierFields == null || ModifierValues == null) return;
            try
            {
                System.Reflection.FieldInfo[] fields = ModifierFields();
                float[] values = ModifierValues(__instance);
                if (fields == null || values == null) return;
                // Bounded by the shorter array, so a length mismatch cannot index out of range.
                for (int n = 0; n < values.Length && n < fields.Length; n++)
                {
                    if (fields[n] == null) continue;
                    // Null handles are skipped above, and fields whose value is not a float are
                    // skipped by the pattern.
                    if (fields[n].GetValue(item.m_shared) is float add) values[n] += add;
                }
            }
            catch (Exception ex) { Failed(ex); }
        }

        [HarmonyPatch(typeof(Player), "ApplyArmorDamageMods")]
        [HarmonyPostfix]
        private static void Resists(Player __instance, ref HitData.DamageModifiers mods)
        {
            ItemDrop.ItemData item = Live(__instance);
            // Merges the side item's resistances into the modifiers being built for the player.
            if (item?.m_shared?.m_damageModifiers != null) mods.Apply(item.m_shared.m_damageModifiers);
        }

        [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
        [HarmonyPostfix]
        private static void Wear(Humanoid __instance, float dt)
        {
            ItemDrop.ItemData item = Live(__instance);
            // Only items that use durability wear down; Drain calls the game's
            // DrainEquipedItemDurability with this item and the frame's dt.
            if (item == null || !item.m_shared.m_useDurability || Drain == null) return;
            try { Drain(__instance, item, dt); } catch (Exception ex) { Failed(ex); }
        }

        /// <summary>
        /// Reflection handles into the game's internals; each may be null, and every user checks
        /// before calling.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, HashSet<StatusEffect>> EquipEffects =
            SafeAccess.FieldRef<Humanoid, HashSet<StatusEffect>>("m_equipmentStatusEffects");
        private static readonly AccessTools.FieldRef<Player, float[]> ModifierValues =
            SafeAccess.FieldRef<Player, float[]>("m_equipmentModifierValues");
        private static readonly AccessTools.FieldRef<System.Reflection.FieldInfo[]> ModifierFields =
            SafeAccess.StaticFieldRef<System.Reflection.FieldInfo[]>(typeof(Player), "s_equipmentModifierSourceFields");
        private static readonly Action<Humanoid> UpdateEffects =
            SafeAccess.Call<Action<Humanoid>>(typeof(Humanoid), "UpdateEquipmentStatusEffects");
        private static readonly Action<Humanoid, ItemDrop.ItemData, float> Drain =
            SafeAccess.Call<Action<Humanoid, ItemDrop.ItemData, float>>(typeof(Humanoid), "DrainEquipedItemDurability",
                typeof(ItemDrop.ItemData), typeof(float));
        /// <summary>
        /// Effects Apply has attributed to the side item, including ones already present when it
        /// recorded them.
        /// </summary>
        private static readonly HashSet<StatusEffect> Given = new HashSet<StatusEffect>();
    }
}
