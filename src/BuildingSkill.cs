using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The Building skill. A piece placed by the local player gets extra health for the builder's level, and that level is stored on the piece so the bonus
/// comes back every time the piece is loaded. Building with anything but the cultivator costs less stamina, repair reaches further, and both placing
/// and mending give skill XP.
///
/// The player bonuses only reach someone with the skill themselves, so only the local player's own actions are ever looked at.
/// </summary>
[HarmonyPatch]
internal static class BuildingSkill
{
    /// <summary>
    /// On for everyone in a hosted world and decided by the host.
    /// </summary>
    internal static Synced<bool> Enabled = null!;

    /// <summary>
    /// The ZDO key a built piece carries the builder's level under.
    /// </summary>
    internal const string BuiltKey = "MP_BuiltLevel";

    /// <summary>
    /// The bonuses at level 100, before the skill's tuning is applied.
    /// </summary>
    private const float HealthAt100 = 0.5f;
    /// <summary>
    /// The same tuning-scaled shape as health, but it scales with Factor() and is capped at 0.75
    /// where it is used.
    /// </summary>
    private const float StaminaSavedAt100 = 0.25f;
    private const float RepairReachAt100 = 0.5f;

    // The flat skill XP a placed piece and a repair that mended something give.
    private const float PlaceXp = 0.5f;
    private const float RepairXp = 0.25f;

    /// <summary>Nothing of it is on unless the option and the skill are both switched on.</summary>
    internal static bool On => Enabled != null && Enabled.Value && SkillsPack.IsOn(SkillsPack.Building);
    internal static float Factor() => On ? SkillsPack.Factor(SkillsPack.Building) : 0f;

    /// <summary>
    /// Level is clamped to 0..100, so a stored level above 100 gives no more than the level-100
    /// bonus. For example, level 40 with a tuning of 1 gives 1 + 0.5 × 0.4 = 1.2.
    /// </summary>
    internal static float HealthMultiplier(int level) =>
        1f + HealthAt100 * SkillTuning.Of(SkillTuning.Building, SkillTuning.BuildingHealth) * Mathf.Clamp01(level / 100f);

    /// <summary>
    /// This grows with the current skill factor, not with a stored level. At factor 0.6 and tuning
    /// 1 it gives 1 + 0.5 × 0.6 = 1.3, and with the skill off it is exactly 1.
    /// </summary>
    internal static float RepairReach() => 1f + RepairReachAt100 * SkillTuning.Of(SkillTuning.Building, SkillTuning.BuildingReach) * Factor();

    private static readonly AccessTools.FieldRef<Player, PieceTable> BuildPieces = SafeAccess.FieldRef<Player, PieceTable>("m_buildPieces");
    private static readonly AccessTools.FieldRef<WearNTear, float> LastRepair = SafeAccess.FieldRef<WearNTear, float>("m_lastRepair");

    /// <summary>
    /// A piece the local player just placed (and that is not a plan) is handed to Farming first. Then, with the skill on and for anything but a plant
    /// this player owns, the placement gives XP, and a level above zero is stored on the piece and raises its health.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    private static void BuiltByYou(Piece __instance, long uid)
    {
        Player player = Player.m_localPlayer;
        // The uid check means a piece credited to another player never gives this player XP or the
        // bonus. PlacingPiece limits this to an actual placement rather than any other SetCreator
        // call.
        if (__instance == null || player == null || uid != player.GetPlayerID() || !CysaRa.Patches.BuildPatches.PlacingPiece || Plans.IsPlan(__instance))
        {
            return;
        }

        // Farming judges what was just planted, so it is looked at here.
        FarmingSkill.Planted(__instance);

        // Everything below is this skill's own business and is off when it isn't switched on, while the call above stays on either way.
        if (!On || __instance.GetComponent<Plant>() != null)
        {
            return;
        }

        WearNTear? pieceWear = __instance.GetComponent<WearNTear>();
        ZNetView? pieceNet = __instance.GetComponent<ZNetView>();
        if (pieceWear == null || pieceNet == null || !pieceNet.IsValid() || !pieceNet.IsOwner())
        {
            return;
        }

        // Floor means a factor of 0.009 stores nothing, since 0.009 × 100 = 0.9, which floors to
        // 0.
        int level = Mathf.FloorToInt(Factor() * 100f);
        // XP is given even at level 0, so a beginner still learns from placing.
        SkillsPack.Raise(SkillsPack.Building, PlaceXp);

        // Only a level the builder has actually earned gets recorded on the piece.
        if (level <= 0)
        {
            return;
        }

        // The level is written to the ZDO before health is raised, so a later load through Awake
        // applies the same multiplier from the stored value.
        pieceNet.GetZDO().Set(BuiltKey, level);
        // This raises only the live component's health. On a reload the bonus comes back only
        // through SturdierWhenBuiltWell.
        pieceWear.m_health *= HealthMultiplier(level);
    }

    /// <summary>
    /// Gives a loaded piece the health bonus for the level stored on it, if any.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
    private static void SturdierWhenBuiltWell(WearNTear __instance)
    {
        // With the skill switched off, stored levels stay on the ZDO but give no bonus until it is
        // on again.
        if (!On || __instance == null)
        {
            return;
        }

        ZNetView? net = __instance.GetComponent<ZNetView>();
        ZDO? zdo = net != null ? net.GetZDO() : null;
        if (zdo == null)
        {
            return;
        }

        int level = zdo.GetInt(BuiltKey, 0);
        if (level > 0)
        {
            __instance.m_health *= HealthMultiplier(level);
        }
    }

    /// <summary>
    /// Steadier hands on a build: the local player's stamina cost for building is lowered, by at most 75%, for every build table except the cultivator's.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.GetBuildStamina))]
    private static void SteadierHands(Player __instance, ref float __result)
    {
        // A null FieldRef means the field lookup failed, so the cost is left untouched rather than
        // risking a throw every frame.
        if (!On || BuildPieces == null || __instance == null || __instance != Player.m_localPlayer)
        {
            return;
        }

        PieceTable? pieces = BuildPieces(__instance);
        // The cultivator's table is identified by its Farming skill type, not by name.
        if (pieces != null && pieces.m_skill != Skills.SkillType.Farming)
        {
            __result *= 1f - Mathf.Min(0.75f, StaminaSavedAt100 * SkillTuning.Of(SkillTuning.Building, SkillTuning.BuildingStamina) * Factor());
        }
    }

    /// <summary>Repair reaches further: the piece the hammer would mend is looked for out to the longer reach, and the placing reach is put back after.</summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Player), "UpdateWearNTearHover")]
    private static void LongerRepairReach(Player __instance, out float __state)
    {
        __state = __instance.m_maxPlaceDistance;
        __instance.m_maxPlaceDistance *= RepairReach();
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Player), "UpdateWearNTearHover")]
    private static void PlacingReachAgain(Player __instance, float __state)
    {
        __instance.m_maxPlaceDistance = __state;
    }

    /// <summary>Remembers the damaged piece the local player is about to repair and its last repair time, so the postfix can tell whether it was mended.</summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.Repair))]
    private static void BeforeMending(Player __instance, Piece repairPiece, out (WearNTear? target, float before) __state)
    {
        __state = (null, 0f);

        // Only the local player's own repairs count towards the skill.
        if (!On || __instance == null || __instance != Player.m_localPlayer)
        {
            return;
        }

        Piece? target = __instance.GetHoveringPiece();
        WearNTear? wear = target != null ? target.GetComponent<WearNTear>() : null;
        if (wear != null && LastRepair != null && CysaRa.Patches.AreaRepairPatches.Damaged(wear))
        {
            // The ZDO is not looked at. The postfix compares the raw m_lastRepair value, so only a
            // repair that actually stamps the time counts.
            __state = (wear, LastRepair(wear));
        }
    }

    /// <summary>
    /// A repair whose target's last repair time changed gives Building XP.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Repair))]
    private static void LearnFromMending((WearNTear? target, float before) __state)
    {
        // A default state has no target, so a repair skipped by the prefix gives nothing. Touching
        // an undamaged piece never records a target either.
        if (__state.target != null && LastRepair(__state.target) != __state.before)
        {
            SkillsPack.Raise(SkillsPack.Building, RepairXp);
        }
    }
}
