/*
 * Adds a companion's worn armour, scaled by a configured share, to the hits it takes. A prefix on
 * Character.RPC_Damage records the incoming HitData and the armour amount in thread-static fields.
 * A postfix on HitData.ApplyResistance then applies that armour only to that same hit object,
 * right after resistances. A finalizer on RPC_Damage clears the record whether or not the call
 * throws. The first applied hit is logged.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // A companion's worn armour, scaled by a configurable share, is applied to hits it takes after resistances.
    // It speaks once, in the log.
    [HarmonyPatch]
    internal static class CompanionArmour
    {
        internal static Synced<bool> Enabled;
        internal static Synced<int> Strength;

        // The hit an RPC_Damage is processing on a companion and the armour to apply to it, per thread.
        [ThreadStatic]
        private static HitData _hit;
        [ThreadStatic]
        private static float _armour;
        /// <summary>
        /// Not thread-static, unlike the hit fields; once it is set, later hits write no log line.
        /// </summary>
        private static bool _told;

        internal static bool On => Enabled != null && Enabled.Value;
        /// <summary>
        /// Strength is clamped to 10–100 percent, so 150 gives 1.0 and 5 gives 0.1. With no setting
        /// the share is 0.5.
        /// </summary>
        internal static float Share => Strength == null ? 0.5f : Mathf.Clamp(Strength.Value, 10, 100) / 100f;

        internal static float Worn(Humanoid body)
        {
            if (body == null) return 0f;
            return Piece(body, Chest) + Piece(body, Legs) + Piece(body, Helmet) + Piece(body, Cape);
        }

        private static float Piece(Humanoid body, AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> slot)
        {
            // A null accessor or an empty slot adds 0, and negative armour is raised to 0.
            if (slot == null) return 0f;
            ItemDrop.ItemData item = slot.Invoke(body);
            return item != null && item.m_shared != null ? Mathf.Max(0f, item.GetArmor()) : 0f;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Before(Character __instance, HitData hit)
        {
            // Cleared first so that a hit left from an earlier call on this thread is never
            // matched.
            _hit = null;
            if (!On || hit == null || __instance == null || __instance.IsPlayer()
                || !CompanionFight.IsCompanion(__instance) || !(__instance is Humanoid body)) return;
            float granted = Worn(body) * Share;
            if (granted <= 0f) return;
            _hit = hit;
            _armour = granted;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static Exception After(Exception __exception)
        {
            _hit = null;
            return __exception;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(HitData), "ApplyResistance")]
        private static void Armour(HitData __instance)
        {
            if (_hit == null || __instance != _hit) return;
            // Cleared before applying, so a second ApplyResistance on the same hit does not add
            // the armour again.
            _hit = null;
            __instance.ApplyArmor(_armour);
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo("Companion armour counts: a companion wearing " + Mathf.RoundToInt(_armour).ToString()
                    + " armour after Companion armour strength took a hit, and its armour took the edge off it the way yours does. Companion armour protects is on.");
            }
        }

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Chest = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Legs = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_legItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Helmet = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Cape = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
    }
}
