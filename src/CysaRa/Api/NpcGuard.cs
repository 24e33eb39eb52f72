using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CysaRa.Api
{
    /// <summary>
    /// For an add-on that keeps a game character as a stand-in that must not be
    /// harmed. A character registered here takes no damage and never dies, no AI
    /// reads it as a foe, and no enemy bar is shown for it.
    /// </summary>
    public static class NpcGuard
    {
        /// <summary>
        /// Holds strong references, so a character stays in the set until Unregister, even after it
        /// is destroyed.
        /// </summary>
        private static readonly HashSet<Character> Kept = new HashSet<Character>();

        public static void Register(Character character) { if (character != null) Kept.Add(character); }
        public static void Unregister(Character character) { if (character != null) Kept.Remove(character); }
        public static bool IsGuarded(Character character) => character != null && Kept.Contains(character);

        /// <summary>
        /// Puts a character back to full health. Only the owner of the character
        /// changes it.
        /// </summary>
        public static void Refill(Character character)
        {
            if (character == null) return;
            try
            {
                var view = character.GetComponent<ZNetView>();
                // Only the owner writes health, so two machines never set conflicting values on
                // the synced character.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                // The new maximum never drops below 1, so a character that has 0 health still
                // comes back alive.
                float floor = UnityEngine.Mathf.Max(1, character.m_health);
                // For a level 1 character the maximum is lowered to its base health, for example
                // 40 when it carries 100, unless the two differ by 0.5 or less.
                if (character.GetLevel() <= 1 && character.GetMaxHealth() > floor + 0.5f) character.SetMaxHealth(floor);
                float has = character.GetMaxHealth();
                // Skips the write when health is already within 0.01 of the maximum, avoiding a
                // sync every time death is checked.
                if (UnityEngine.Mathf.Abs(character.GetHealth() - has) > 0.01f) character.SetHealth(has);
            }
            catch (Exception) { }
        }
    }

    /// <summary>The patches behind NpcGuard. Every one lets the game run as usual when the
    /// character is not guarded, so nothing else in the game is touched.</summary>
    [HarmonyPatch]
    internal static class NpcGuardPatches
    {
        // Nothing reaches a guarded character's health.
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "Damage")]
        static bool NoDamage(Character __instance) { return !NpcGuard.IsGuarded(__instance); }

        /// <summary>
        /// The network damage path is blocked too, so a hit sent from another machine does not get
        /// through.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "RPC_Damage")]
        static bool NoDamageRpc(Character __instance) { return !NpcGuard.IsGuarded(__instance); }

        [HarmonyPrefix, HarmonyPatch(typeof(Character), "ApplyDamage")]
        static bool NoApply(Character __instance) { return !NpcGuard.IsGuarded(__instance); }

        // A guarded character never dies; instead it is put back to full health.
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "CheckDeath")]
        static bool NoDeath(Character __instance)
        {
            // An unguarded character dies as usual.
            if (!NpcGuard.IsGuarded(__instance)) return true;
            NpcGuard.Refill(__instance);
            return false;
        }

        // A pairing that holds a guarded character is never read as foes.
        [HarmonyPostfix, HarmonyPatch(typeof(BaseAI), "IsEnemy", new System.Type[] { typeof(Character), typeof(Character) })]
        static void NoFoe(Character a, Character b, ref bool __result)
        {
            // Only turns a true result false; a pairing already not foes is left as it is.
            if (__result && (NpcGuard.IsGuarded(a) || NpcGuard.IsGuarded(b))) __result = false;
        }

        // A guarded character shows no enemy bar.
        [HarmonyPrefix, HarmonyPatch(typeof(EnemyHud), "ShowHud")]
        static bool NoBar(Character c) { return !NpcGuard.IsGuarded(c); }
    }
}
