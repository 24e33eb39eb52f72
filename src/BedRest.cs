/*
 * Lets the local player alt-use a bed to sleep in it without making it their spawn point, and adds
 * a hover line saying so. A Harmony prefix on Bed.Interact takes over only the alt, non-repeat use
 * and runs vanilla's private checks for enemies, exposure, fire and wetness through cached
 * delegates before attaching the player. When the setting is off or a delegate was not found, the
 * call passes through untouched. UnclaimedOnly narrows resting to unclaimed beds and the player's
 * own.
 */
using System;
using HarmonyLib;

namespace CysaRa.Content
{
    /// <summary>
    /// Sleeping in a bed that is not your current respawn point, without
    /// claiming it.
    /// </summary>
    [HarmonyPatch]
    internal static class BedRest
    {
        /// <summary>
        /// Synced settings; a null or false value leaves beds untouched.
        /// </summary>
        internal static Synced<bool> SleepWithoutSpawn;
        internal static Synced<bool> UnclaimedOnly;
        private static bool On { get { return SleepWithoutSpawn != null && SleepWithoutSpawn.Value; } }
        private static bool OnlyFree { get { return UnclaimedOnly != null && UnclaimedOnly.Value; } }

        /// <summary>
        /// All four reflected gate checks must be found, or both patches stand aside rather than
        /// attaching a player without them.
        /// </summary>
        private static bool Ready
        {
            get
            {
                return CheckEnemies != null && CheckExposure != null && CheckFire != null && CheckWet != null;
            }
        }

        /// <summary>
        /// Whether a player may rest in a bed: an unclaimed bed is everyone's,
        /// a bed with an owner is only its owner's when only free beds count.
        /// An owner id of 0 reads an unclaimed bed.
        /// </summary>
        internal static bool MayRest(long owner, long me, bool onlyFree)
        {
            // With onlyFree true, owner 42 and me 7 give false, while owner 0 or 7 gives true;
            // with onlyFree false any owner is allowed.
            return !onlyFree || owner == 0L || owner == me;
        }

        /// <summary>
        /// Owner id from the bed's ZDO, 0 when unclaimed, or -1 without a valid view, which both
        /// patches treat as leaving the bed to vanilla.
        /// </summary>
        private static long OwnerOf(Bed bed)
        {
            ZNetView view = bed != null ? bed.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return -1L;
            }
            return view.GetZDO().GetLong(ZDOVars.s_owner, 0L);
        }

        private static bool IsCurrentSpawn(Bed bed)
        {
            return bed != null && bed.IsCurrent();
        }

        /// <summary>
        /// Low priority so other prefixes run first; returning __runOriginal keeps any skip they
        /// already chose.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(Bed), "Interact")]
        private static bool RestWithoutClaiming(Bed __instance, Humanoid human, bool repeat, bool alt, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal || repeat || !alt || !On || !Ready || __instance == null
                || __instance.m_spawnPoint == null)
            {
                return __runOriginal;
            }
            Player player = human as Player;
            // Only the local player's own use is taken over; any other use goes to vanilla.
            if (player == null || player != Player.m_localPlayer || Game.instance == null)
            {
                return true;
            }
            long owner = OwnerOf(__instance);
            if (owner < 0L)
            {
                return true;
            }
            long me = Game.instance.GetPlayerProfile().GetPlayerID();
            // Resting in the bed that already is the player's spawn is plain vanilla sleep.
            if (owner == me && IsCurrentSpawn(__instance))
            {
                return true;
            }
            // From here vanilla never runs, so __result is set before any of the early returns
            // below.
            __result = false;
            if (!MayRest(owner, me, OnlyFree))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("bedrest_taken"));
                return false;
            }
            if (!EnvMan.CanSleep())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
                return false;
            }
            // The gates are evaluated in turn and the first false one stops the rest.
            if (!CheckEnemies(__instance, player) || !CheckExposure(__instance, player)
                || !CheckFire(__instance, player) || !CheckWet(__instance, player))
            {
                return false;
            }
            // Attaches to the bed's spawn point with attach_bed and a 0.5 upward offset; the bed's
            // owner and the spawn are not changed here.
            human.AttachStart(__instance.m_spawnPoint, __instance.gameObject, true, true, false,
                "attach_bed", new UnityEngine.Vector3(0f, 0.5f, 0f), null);
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Bed), "GetHoverText")]
        private static void SayHowToRest(Bed __instance, ref string __result)
        {
            // Adds the rest hint under the same conditions the prefix acts on; empty hover text is
            // left alone.
            if (!On || !Ready || string.IsNullOrEmpty(__result)
                || Game.instance == null || Localization.instance == null)
            {
                return;
            }
            long owner = OwnerOf(__instance);
            if (owner < 0L)
            {
                return;
            }
            long me = Game.instance.GetPlayerProfile().GetPlayerID();
            // && binds tighter than ||, so the line is skipped for the player's own current spawn
            // bed or for any bed MayRest refuses.
            if (owner == me && IsCurrentSpawn(__instance) || !MayRest(owner, me, OnlyFree))
            {
                return;
            }
            __result = __result + "\n" + Localization.instance.Localize(Loc.T("bedrest_hover"));
        }

        // The vanilla gate methods are private; cached reflection reads the
        // same results the original Interact acts on.
        private static readonly Func<Bed, Player, bool> CheckEnemies = SafeAccess.Call<Func<Bed, Player, bool>>(typeof(Bed), "CheckEnemies");
        private static readonly Func<Bed, Player, bool> CheckExposure = SafeAccess.Call<Func<Bed, Player, bool>>(typeof(Bed), "CheckExposure");
        private static readonly Func<Bed, Player, bool> CheckFire = SafeAccess.Call<Func<Bed, Player, bool>>(typeof(Bed), "CheckFire");
        private static readonly Func<Bed, Player, bool> CheckWet = SafeAccess.Call<Func<Bed, Player, bool>>(typeof(Bed), "CheckWet");
    }
}
