/*
 * Lets the wearer of a supporter legendary raise its Full Moon state by landing melee hits, and
 * passes a legend's change between forms on to its moon turn. A Harmony prefix on Character.Damage
 * decides whether the hit counts, and hands that answer to the postfix through __state. The
 * postfix then raises the moon at most once per attack of the local player. Form changes reach
 * Turned only after Listen has subscribed it to LegendForms.Turned.
 */
using HarmonyLib;

namespace CysaRa.Content
{
    // The wearer's landed hits raise the Full Moon's state, and a legend's turn between forms is
    // passed on to its moon turn.
    [HarmonyPatch]
    internal static class CrescentPowers
    {
        /// <summary>
        /// Set once Listen has subscribed, so a second call cannot add the handler twice and make
        /// each turn fire twice.
        /// </summary>
        static bool _listening;

        internal static void Listen()
        {
            if (_listening) return;
            _listening = true;
            LegendForms.Turned += Turned;
        }

        static void Turned(Player player, Legend legend, ItemDrop.ItemData item)
        {
            // Only the local player's own turns count; legends held by other players are ignored.
            if (player == null || legend == null || item == null || player != Player.m_localPlayer) return;
            try { LegendLibrary.StateOf<MoonTurn>(legend, "moon_turn")?.Turned(player, item, LegendForms.Greater); }
            catch (System.Exception error) { Plugin.Detail("Supporter legendaries: " + legend.Prefab + " could not cut on the turn (" + error.Message + ")."); }
        }

        /// <summary>
        /// The last attack that raised the moon, so an attack striking several targets raises it
        /// only once.
        /// </summary>
        static Attack _lastLanded;

        // The local player's landed melee hits raise the Full Moon's state.
        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            // The postfix reads this even when the prefix returns early, so it starts as false.
            __state = false;
            if (__instance == null || hit == null || hit.m_ranged || __instance.IsPlayer() || __instance.IsDead()) return;
            var local = Player.m_localPlayer;
            // Only melee hits by the local player on a living non-player character are marked as
            // counting.
            __state = local != null && GameAccess.ByLocal(hit, local);
        }

        /// <summary>
        /// Reads the attack the humanoid is currently performing, which is used as the per-swing
        /// key.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");

        [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static void Landed(Character __instance, HitData hit, bool __state)
        {
            // Hits made while ReturningThrow.Striking is set do not raise the moon.
            if (!__state || __instance == null || hit == null || ReturningThrow.Striking) return;
            var local = Player.m_localPlayer;
            var weapon = local != null ? local.GetCurrentWeapon() : null;
            var legend = (object)weapon == null ? null : SupporterLegendaries.Of(weapon);
            var moon = LegendLibrary.StateOf<FullMoon>(legend, "full_moon");
            if (moon == null) return;
            var attack = CurrentAttack != null ? CurrentAttack(local) : null;
            // A repeat of the same attack object means this swing has already raised the moon.
            if ((object)attack == null || (object)attack == (object)_lastLanded) return;
            _lastLanded = attack;
            try { moon.Land(local, weapon, legend); }
            catch (System.Exception error) { Plugin.Detail("Supporter legendaries: " + legend.Prefab + " could not raise the full moon (" + error.Message + ")."); }
        }
    }
}
