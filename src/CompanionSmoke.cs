using HarmonyLib;

namespace CysaRa.Content
{
    // Smoke is kept off the barracks companions. Players and other creatures are untouched.
    [HarmonyPatch]
    internal static class CompanionSmoke
    {
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Reads false until the synced setting is assigned, so the patch leaves everything alone
        /// before config sync.
        /// </summary>
        private static bool On => Enabled != null && Enabled.Value;

        // Prefix the character's smoke update, drop the smoked status from a barracks companion and
        // skip the vanilla update, so no smoke ever builds on one.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateSmoke))]
        private static bool NoSmokeForCompanions(Character __instance)
        {
            // Only the barracks companions' group is handled. Players, the steward (a different
            // group) and other creatures run the vanilla update.
            if (!On || __instance == null || __instance.IsPlayer() || __instance.m_group != "CysaRaCompanion")
            {
                return true;
            }
            var se = __instance.GetSEMan();
            if (se != null && se.HaveStatusEffect(SEMan.s_statusEffectSmoked))
            {
                se.RemoveStatusEffect(SEMan.s_statusEffectSmoked, true);
            }
            // Returning false skips the vanilla smoke update entirely, so nothing is accumulated
            // for the companion.
            return false;
        }
    }
}
