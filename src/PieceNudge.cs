/*
 * Lets the local player raise or lower the placement ghost by a configured step, up to 2 units
 * either way, with key repeat. A postfix on UpdatePlacementGhost shifts the ghost after the game
 * has placed it, reading keys at most once per frame. It also marks placement invalid when a piece
 * that forbids water is moved below the water level. The offset is cleared when the feature is off
 * or the piece cannot be moved.
 */
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// One key press per step while the ghost is shown, and the value is reset to zero every time a different piece is selected.
[HarmonyPatch]
internal static class PieceNudge
{
    internal static Synced<bool> Enabled;
    internal static ConfigEntry<KeyboardShortcut> UpKey;
    internal static ConfigEntry<KeyboardShortcut> DownKey;
    internal static ConfigEntry<float> Step;

    /// <summary>
    /// Seconds before the first repeat, and between later repeats, while a key stays held.
    /// </summary>
    private const float FirstRepeat = 0.4f;
    private const float Repeat = 0.12f;
    private const float Most = 2f;

    private static float _offset;
    private static string _pieceName;
    private static int _held;
    private static float _next;

    internal static float Offset
    {
        get { return _offset; }
    }

    /// <summary>
    /// Private fields reached by reflection. Either may be null, and the code checks for that
    /// before use.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = SafeAccess.FieldRef<Player, Player.PlacementStatus>("m_placementStatus");
    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

    private static bool On { get { return Enabled != null && Enabled.Value; } }

    [HarmonyPostfix, HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    private static void MoveTheGhost(Player __instance)
    {
        // Without the ghost field nothing is done, so the offset is not touched either.
        if (!ReferenceEquals(__instance, Player.m_localPlayer) || Ghost == null) return;
        if (!On)
        {
            _offset = 0f;
            return;
        }
        GameObject ghost = Ghost.Invoke(__instance);
        Piece piece = ghost != null ? ghost.GetComponent<Piece>() : null;
        if (!Movable(piece))
        {
            _offset = 0f;
            _pieceName = null;
            return;
        }
        // The ghost's object name serves as the piece's identity for the reset.
        if (ghost.name != _pieceName)
        {
            _pieceName = ghost.name;
            _offset = 0f;
        }
        // Keeps key repeat to one step per frame, even if the method runs more than once in a
        // frame.
        if (_frame != Time.frameCount)
        {
            _frame = Time.frameCount;
            ReadKeys(__instance);
        }
        // A zero offset or an inactive ghost is left exactly where the game put it.
        if (_offset == 0f || !ghost.activeSelf) return;
        ghost.transform.position += Vector3.up * _offset;
        // Only turns Valid into Invalid, judged by the water level at the shifted position.
        if (piece.m_noInWater && Status != null && Status.Invoke(__instance) == Player.PlacementStatus.Valid
            && Floating.GetLiquidLevel(ghost.transform.position, 1f, LiquidType.Water) > ghost.transform.position.y)
            Status.Invoke(__instance) = Player.PlacementStatus.Invalid;
    }

    private static bool Movable(Piece piece)
    {
        // Pieces tied to ground, water, ceiling or teleport areas, and plants or terrain editors,
        // are never shifted.
        if (piece == null || piece.m_groundPiece || piece.m_cultivatedGroundOnly || piece.m_repairPiece || piece.m_removePiece
            || piece.m_groundOnly || piece.m_waterPiece || piece.m_inCeilingOnly || piece.m_onlyInTeleportArea) return false;
        return piece.GetComponent<Plant>() == null && piece.GetComponentInChildren<TerrainOp>() == null && piece.GetComponentInChildren<TerrainModifier>() == null;
    }

    private static int _frame = -1;

    private static void ReadKeys(Player player)
    {
        if (Ui.Busy() || Hud.IsPieceSelectionVisible()) { _held = 0; return; }
        int direction = 0;
        if (Held(UpKey)) direction = 1;
        else if (Held(DownKey)) direction = -1;
        if (direction == 0) { _held = 0; return; }

        float now = Time.time;
        // A new direction steps at once and waits 0.4 s, while holding steps every 0.12 s. Up wins
        // when both keys are held.
        if (direction != _held) { _held = direction; _next = now + FirstRepeat; }
        else if (now >= _next) _next = now + Repeat;
        else return;
        float step = Mathf.Clamp(Step != null ? Step.Value : 0.1f, 0.01f, 1f);
        // The step is clamped to 0.01–1, or 0.1 when unset. Rounding to thousandths stops drift:
        // 0.3 + 0.1 gives exactly 0.4, and the result is clamped to ±2.
        _offset = Mathf.Clamp(Mathf.Round((_offset + step * direction) * 1000f) / 1000f, -Most, Most);
        // Magnitude only, with at most two decimals; the direction picks the message.
        string shown = Mathf.Abs(_offset).ToString("0.##", CultureInfo.InvariantCulture);
        player.Message(MessageHud.MessageType.TopLeft, _offset > 0f ? Loc.T("mech_nudge_up", shown) : _offset < 0f ? Loc.T("mech_nudge_down", shown) : Loc.T("mech_nudge_level"));
    }

    private static bool Held(ConfigEntry<KeyboardShortcut> entry)
    {
        return entry != null && entry.Value.MainKey != KeyCode.None && Shortcuts.Held(entry.Value);
    }
}
