using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Beehives that say what stops them.
/// </summary>
[HarmonyPatch]
internal static class BeehiveSpace
{
    /// <summary>
    /// Player-side switch for the explanation; when off, Judge leaves the placement status
    /// untouched.
    /// </summary>
    internal static PlayerOption<bool> Check;

    /// <summary>Let a fly in. This is the synced half, because it changes what is true.</summary>
    internal static Synced<bool> IgnoreSpace;

    /// <summary>
    /// Seconds between cover searches while the ghost holds still; a new ghost or a move past 0.1 m
    /// asks again at once.
    /// </summary>
    private const float LookEvery = 0.2f;

    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
        SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

    private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
        SafeAccess.FieldRef<Player, Player.PlacementStatus>("m_placementStatus");

    /// <summary>A cover search every frame is a lot of asking for no change. Five a second is more than enough to read.</summary>
    private static GameObject _lookedAt;
    private static Vector3 _lookedFrom;
    private static float _nextLook;
    /// <summary>
    /// Last answer from Verdict, reused between searches: 0 fits, 1 wrong biome, 2 out of room.
    /// </summary>
    private static int _verdict;
    /// <summary>
    /// Frame on which Judge last blocked a hive; SayWhy speaks only on that same frame, so an old
    /// block never explains a later failure.
    /// </summary>
    private static int _blockedFrame = -1;
    private static int _blockedWhy;

    private static bool CheckOn => Check != null && Check.Value;

    internal static bool Ignoring => IgnoreSpace != null && IgnoreSpace.Value;

    /// <summary>0 fits, 1 is the wrong biome, 2 is out of room. Biome first, because that one has no settings to change.</summary>
    internal static int Verdict(Beehive hive, Vector3 at)
    {
        if (hive == null)
            return 0;
        // A hive with no biome set fits anywhere; otherwise the biome under the spot must share a
        // bit with the hive's mask.
        if (hive.m_biome != Heightmap.Biome.None
            && (Heightmap.FindBiome(at) & hive.m_biome) == 0)
            return 1;
        // With space ignored, or no cover limit or cover point, room is never the reason.
        if (Ignoring || hive.m_maxCover <= 0f || hive.m_coverPoint == null)
            return 0;

        Cover.GetCoverForPoint(hive.m_coverPoint.position, out float cover, out bool underRoof, 0.5f);
        // At or above the limit is too covered, so equal to m_maxCover already counts as no room.
        return cover >= hive.m_maxCover ? 2 : 0;
    }

    /// <summary>
    /// Whatever already decided the spot is no good is left alone.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    private static void Judge(Player __instance)
    {
        // Only the local player's ghost is judged, and only if both private fields were found.
        if (!CheckOn || __instance != Player.m_localPlayer || Ghost == null || Status == null)
            return;

        GameObject piece = Ghost(__instance);
        // A status the game already set is kept; only a spot it called Valid can be turned down
        // here.
        if (piece == null || !piece.activeSelf || Status(__instance) != Player.PlacementStatus.Valid)
            return;

        Beehive hive = piece.GetComponent<Beehive>();
        if (hive == null)
            return;

        Vector3 at = piece.transform.position;
        // 0.01 is the squared distance, so the ghost must move more than 0.1 m to force a fresh
        // search before the timer.
        if (piece != _lookedAt || Time.time >= _nextLook || (at - _lookedFrom).sqrMagnitude > 0.01f)
        {
            _lookedAt = piece;
            _lookedFrom = at;
            _nextLook = Time.time + LookEvery;
            _verdict = Verdict(hive, at);
        }
        if (_verdict == 0)
            return;

        Status(__instance) = _verdict == 1
            ? Player.PlacementStatus.WrongBiome
            : Player.PlacementStatus.MoreSpace;

        // The same tint a spot that is wrong for any other reason wears, rather
        // than a colour meaning one thing here and something else everywhere else.
        Piece made = piece.GetComponent<Piece>();
        if (made != null)
            made.SetInvalidPlacementHeightlight(true);

        _blockedFrame = Time.frameCount;
        _blockedWhy = _verdict;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    private static void SayWhy(Player __instance, bool __result)
    {
        // A successful placement, another player, or a block from an earlier frame gets no
        // message.
        if (__result || __instance != Player.m_localPlayer || _blockedFrame != Time.frameCount)
            return;

        __instance.Message(MessageHud.MessageType.Center,
            Loc.T(_blockedWhy == 1 ? "bees_wrong_biome" : "bees_need_space"));
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Beehive), nameof(Beehive.HaveFreeSpace))]
    private static bool AnySpace(ref bool __result)
    {
        // Returning true lets the game run its own space check.
        if (!Ignoring)
            return true;

        // Returning false skips the original method, so every hive reports free space.
        __result = true;
        return false;
    }
}
