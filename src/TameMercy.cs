/*
 * While OnlyTheButcher is on, keeps a tame's health from being pushed below 1 by any hit except a
 * butcher blow. The ApplyDamage prefix marks the struck creature in _spared, and the SetHealth
 * prefix clamps health only for that marked creature. The finalizer puts back the previous mark
 * when ApplyDamage returns or throws, so nested calls unwind in order. The knockout code also uses
 * Sparable and ButcherBlow.
 */
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class TameMercy
    {
        internal static Synced<bool> OnlyTheButcher;

        /// <summary>
        /// A health value that is at or above Floor is left alone by Spare.
        /// </summary>
        internal const float Floor = 1f;

        private static Character _spared;

        private static bool On { get { return OnlyTheButcher != null && OnlyTheButcher.Value; } }

        /// <summary>
        /// Health that was already below 1 may fall no lower than it was. For example, before 30
        /// and new −5 gives 1; before 0.4 and new −2 gives 0.4.
        /// </summary>
        internal static float Spare(float health, float before)
        {
            if (health >= Floor) return health;
            return Mathf.Max(health, Mathf.Min(before, Floor));
        }

        internal static bool Sparable(Character character)
        {
            if (character == null || character.IsPlayer() || !character.IsTamed()) return false;
            if (CompanionFight.IsCompanion(character)) return false;
            var tame = character.GetComponent<Tameable>();
            // Summoned tames with an unsummon distance or logout timer are excluded, and so are
            // creatures with timed destruction.
            if (tame == null || tame.m_unsummonDistance > 0f || tame.m_unsummonOnOwnerLogoutSeconds > 0f) return false;
            return character.GetComponent<CharacterTimedDestruction>() == null;
        }

        /// <summary>
        /// True only when a player attacker holds a tamed-only weapon. The held item is read
        /// directly, and if that gives nothing, from the right-item prefab hash in the attacker's
        /// ZDO.
        /// </summary>
        internal static bool ButcherBlow(HitData hit)
        {
            Character attacker = hit == null ? null : hit.GetAttacker();
            if (attacker == null || !attacker.IsPlayer()) return false;
            ItemDrop.ItemData weapon = GameAccess.RightItem(attacker as Humanoid);
            if (weapon != null && weapon.m_shared != null) return weapon.m_shared.m_tamedOnly;
            var view = attacker.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || ObjectDB.instance == null) return false;
            int prefab = view.GetZDO().GetInt(ZDOVars.s_rightItem, 0);
            if (prefab == 0) return false;
            GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
            var drop = item == null ? null : item.GetComponent<ItemDrop>();
            return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && drop.m_itemData.m_shared.m_tamedOnly;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void Watch(Character __instance, HitData hit, out Character __state)
        {
            // The previous mark is saved in __state so the finalizer can restore it.
            __state = _spared;
            if (On && hit != null && Sparable(__instance) && !ButcherBlow(hit)) _spared = __instance;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static System.Exception Release(Character __state, System.Exception __exception)
        {
            _spared = __state;
            return __exception;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
        private static void HoldOn(Character __instance, ref float health)
        {
            // Only SetHealth calls on the creature being damaged are changed.
            if (_spared == null || __instance != _spared) return;
            health = Spare(health, __instance.GetHealth());
        }
    }
}
