/*
 * Harmony patches that carry a spear's element look and loot marks onto its thrown projectile,
 * acting only for the local player's spears. The prefix on Projectile.OnHit checks whether the
 * launched spear is still in the thrower's inventory; if it is not, the prefix sets
 * LootMarks.Thrown to it, calls Forget on the thrower and passes true through __state. The
 * finalizer reads that flag to clear Thrown and call Forget again. The postfix on
 * FireProjectileBurst dresses the weapon's last projectile through ElementLook.Raise, using the
 * shared Made list as scratch space.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using RaritySys = CysaRa.Content.LootRarity;

namespace CysaRa.Patches
{
    /// <summary>
    /// The element look on a weapon usually lives on the equipped visual only, so a
    /// thrown spear flew as the plain one. Right after the throw, the local player's
    /// projectile is dressed in the spear's element look. While a thrown spear that has
    /// left the pack resolves its hit, the loot marks follow the thrown spear rather
    /// than the thrower's kit.
    /// </summary>
    [HarmonyPatch]
    internal static class ThrownElementPatches
    {
        /// <summary>
        /// Scratch list reused by every throw. It is cleared before Raise fills it and again in
        /// finally, so pieces from one throw never carry into the next.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>(4);
        /// <summary>
        /// Weapon and Owner may resolve to null. The prefix checks both and does nothing when
        /// either is missing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> Weapon =
            SafeAccess.FieldRef<Projectile, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Projectile, Character> Owner =
            SafeAccess.FieldRef<Projectile, Character>("m_owner");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static void CarryTheMarks(Projectile __instance, out bool __state)
        {
            __state = false;
            if (__instance == null || Weapon == null || Owner == null)
            {
                return;
            }
            Player thrower = Owner(__instance) as Player;
            ItemDrop.ItemData launched = Weapon(__instance);
            if (thrower == null || thrower != Player.m_localPlayer || launched?.m_shared == null
                || launched.m_shared.m_skillType != Skills.SkillType.Spears)
            {
                return;
            }
            Inventory pack = thrower.GetInventory();
            // A spear still in the pack means the thrower's own kit still holds it, so the marks
            // are left alone.
            if (pack != null && pack.ContainsItem(launched))
            {
                return;
            }
            Content.LootMarks.Thrown = launched;
            Content.LootMarks.Forget(thrower);
            // Set last, so the finalizer undoes only what this call actually changed.
            __state = true;
        }

        /// <summary>
        /// A finalizer runs even when OnHit throws, so Thrown is cleared either way. Returning
        /// __exception unchanged lets any error still propagate.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static Exception DropTheMarks(Exception __exception, bool __state)
        {
            if (__state)
            {
                Content.LootMarks.Thrown = null;
                if (Player.m_localPlayer != null)
                {
                    Content.LootMarks.Forget(Player.m_localPlayer);
                }
            }
            return __exception;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static void DressTheThrow(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            if (___m_character == null || ___m_character != Player.m_localPlayer || ___m_weapon?.m_shared == null
                || Content.LowSpec.Lighter)
            {
                return;
            }
            if (___m_weapon.m_shared.m_skillType != Skills.SkillType.Spears)
            {
                return;
            }
            GameObject thrown = ___m_weapon.m_lastProjectile;
            if (thrown == null)
            {
                return;
            }
            try
            {
                int rank = RaritySys.TierOf(___m_weapon);
                int lean = RaritySys.KindOf(___m_weapon);
                if (rank <= 0 || lean < 3)
                {
                    return;
                }
                Made.Clear();
                Content.ElementLook.Raise(thrown, ___m_weapon.m_shared, lean, rank, false, false, Made, 1f);
                // Static flag, so this message is logged once per session, on the first dressed
                // throw.
                if (_told is false)
                {
                    _told = true;
                    Plugin.Log.LogInfo("A thrown spear carries its " + Content.RarityGlow.NameOf(lean)
                        + " look while it flies (" + Made.Count + " piece(s)).");
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the throw goes on without its element
                // look.
                Plugin.Detail("A thrown spear could not carry its element look: " + ex.Message);
            }
            finally
            {
                Made.Clear();
            }
        }

        private static bool _told;
    }
}
