using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Area blasts spare your own.
    ///
    /// Both a projectile's explosion and an Aoe skip any target that
    /// the factions say must be spared from the owner's area damage.
    /// </summary>
    [HarmonyPatch]
    internal static class FolkSpare
    {
        private static readonly AccessTools.FieldRef<Projectile, Character>
            ShotOwner = SafeAccess.FieldRef<Projectile, Character>("m_owner");

        private static readonly AccessTools.FieldRef<Aoe, Character>
            AreaOwner = SafeAccess.FieldRef<Aoe, Character>("m_owner");

        /// <summary>
        /// How deep we are inside a projectile's explosion, so a target
        /// check during it is known to be part of the blast.
        /// </summary>
        private static int _splash;

        /// <summary>
        /// _splash counts nesting, so an explosion started inside another still counts as a blast
        /// until both end.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "DoAOE")]
        private static void SplashBegins() { _splash++; }

        /// <summary>
        /// A finalizer runs even when DoAOE throws, so the counter cannot stay raised; the
        /// exception is passed on unchanged.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Projectile), "DoAOE")]
        private static Exception SplashEnds(Exception __exception)
        {
            if (_splash > 0) _splash--;

            return __exception;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), "IsValidTarget")]
        private static void SpareFromSplash(
            Projectile __instance, IDestructible destr, ref bool __result)
        {
            // Only targets already valid and checked during an explosion are filtered; a direct
            // hit is left as it was.
            if (!__result || _splash <= 0 || __instance == null || ShotOwner == null)
                return;

            Character target = destr as Character;
            if (target == null) return;

            if (Factions.SparedFromArea(ShotOwner(__instance), target))
                __result = false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Aoe), "ShouldHit")]
        private static void SpareFromArea(Aoe __instance, Collider collider, ref bool __result)
        {
            if (!__result || __instance == null || collider == null || AreaOwner == null)
                return;

            // The collider may belong to a child object; FindHitObject gives the object that owns
            // the hit.
            GameObject go = Projectile.FindHitObject(collider);
            Character target = go != null ? go.GetComponent<Character>() : null;
            if (target == null) return;

            if (Factions.SparedFromArea(AreaOwner(__instance), target))
                __result = false;
        }
    }
}
