/*
 * Lets the local player resize a piece before placing it, shows that size on the ghost, and stores
 * it on the placed piece. A prefix on UpdatePlacementGhost reads keys and scales the ghost from
 * its own base scale. A transpiler sends the method's snap point localPosition reads through
 * Offset, so snap points scale along with it. A PlacePiece prefix arms _placing with the size, the
 * SetCreator postfix applies it once, and a finalizer clears the flag. KeepSize turns on scale
 * sync for pieces whose stored data already holds a scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

[HarmonyPatch]
internal static class PieceScale
{
    private const float Step = 0.1f;
    private const float FirstRepeat = 0.4f;
    private const float Repeat = 0.15f;
    private const float Widest = 4f;

    internal static Synced<bool> Enabled;
    internal static Synced<float> Limit;
    internal static ConfigEntry<KeyboardShortcut> BiggerKey;
    internal static ConfigEntry<KeyboardShortcut> SmallerKey;

    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");
    private static readonly AccessTools.FieldRef<ZDO> StartZdo = SafeAccess.StaticFieldRef<ZDO>(typeof(ZNetView), "m_initZDO");
    private static readonly MethodInfo LocalPosition = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.localPosition));
    private static readonly MethodInfo SnapOffset = AccessTools.Method(typeof(PieceScale), nameof(Offset));

    private static GameObject _ghost;
    private static float _size = 1f;
    private static float _shown = 1f;
    private static Vector3 _ghostBase = Vector3.one;
    private static int _frame = -1;
    private static int _held;
    private static float _next;

    private static float _placeSize = 1f;
    private static bool _placing;

    private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

    internal static bool On { get { return Enabled != null && Enabled.Value; } }

    /// <summary>
    /// Limit is clamped to 1–4 and defaults to 2. The size range is then 1/Most to Most, for
    /// example 0.5–2.
    /// </summary>
    private static float Most { get { return Limit == null ? 2f : Mathf.Clamp(Limit.Value, 1f, Widest); } }

    private static float Fit(float size)
    {
        float most = Most;
        // Rounds to hundredths before clamping: 1.234 becomes 1.23, and 2.5 becomes 2 when the
        // limit is 2.
        return Mathf.Clamp(Mathf.Round(size * 100f) / 100f, 1f / most, most);
    }

    internal static bool Scalable(Piece piece)
    {
        // Excludes terrain, repair and removal tools, water pieces, and anything with the listed
        // components or a Rigidbody.
        if (piece == null || piece.m_groundPiece || piece.m_cultivatedGroundOnly || piece.m_repairPiece || piece.m_removePiece || piece.m_waterPiece) return false;
        if (piece.GetComponent<Plant>() != null || piece.GetComponent<Ship>() != null || piece.GetComponent<Vagon>() != null
            || piece.GetComponent<ItemDrop>() != null || piece.GetComponent<Rigidbody>() != null) return false;
        if (piece.GetComponent<ShipyardPiece>() != null) return false;
        return piece.GetComponentInChildren<TerrainOp>(true) == null && piece.GetComponentInChildren<TerrainModifier>(true) == null;
    }

    // Resized ahead of the ghost's collider, snap positions and step size, so a snap lands against the resized piece.
    [HarmonyPrefix, HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    private static void SizeTheGhost(Player __instance)
    {
        if (!ReferenceEquals(__instance, Player.m_localPlayer) || Ghost == null) return;
        GameObject ghost = Ghost.Invoke(__instance);
        if (ghost == null)
        {
            _ghost = null;
            _shown = 1f;
            return;
        }
        if (!ReferenceEquals(ghost, _ghost))
        {
            _ghost = ghost;
            // The base is captured only when the ghost changes, so scaling multiplies the original
            // scale and not an already scaled one.
            _ghostBase = ghost.transform.localScale;
        }
        bool grow = On && Scalable(ghost.GetComponent<Piece>());
        if (grow && _frame != Time.frameCount)
        {
            _frame = Time.frameCount;
            ReadKeys(__instance);
        }
        // Offset reads _shown, which stays 1 for unscalable ghosts, so their snap points are
        // untouched.
        _shown = grow ? Fit(_size) : 1f;
        Vector3 wanted = _ghostBase * _shown;
        if (ghost.transform.localScale != wanted) ghost.transform.localScale = wanted;
    }

    [HarmonyTranspiler, HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    private static IEnumerable<CodeInstruction> ScaledSnapPoints(IEnumerable<CodeInstruction> instructions)
    {
        // Each call to the localPosition getter becomes a static call to Offset. Offset takes the
        // same Transform from the stack and returns a Vector3, so the stack shape stays unchanged.
        // Any swaps are kept even when the count differs from 2.
        int swapped = 0;
        foreach (CodeInstruction code in instructions)
        {
            if (LocalPosition != null && SnapOffset != null && code.Calls(LocalPosition))
            {
                code.opcode = OpCodes.Call;
                code.operand = SnapOffset;
                swapped++;
            }
            yield return code;
        }
        if (swapped != 2) Plugin.Log.LogWarning("Piece scaling found " + swapped + " snap point offsets in the placement ghost, expected 2.");
    }

    // Runs once for every snap point the ghost tries.
    private static Vector3 Offset(Transform snap)
    {
        Vector3 position = snap.localPosition;
        // Only snap points directly under the current ghost are scaled: (1,0,0) at 150% becomes
        // (1.5,0,0).
        if (_shown == 1f || _ghost == null || snap.parent != _ghost.transform) return position;
        return position * _shown;
    }

    private static void ReadKeys(Player player)
    {
        if (Ui.Busy() || Hud.IsPieceSelectionVisible())
        {
            _held = 0;
            return;
        }
        // One press back to 100%, without having to hold the two size keys down to get there.
        if (Plugin.ResetRotationKey != null && Plugin.ResetRotationKey.Value.MainKey != KeyCode.None && Shortcuts.Down(Plugin.ResetRotationKey.Value) && _size != 1f)
        {
            // Uses the reset-rotation shortcut, acts only when the size is not already 100%, and
            // skips the size keys for that frame.
            _size = 1f;
            Tell(player);
            return;
        }
        int direction = 0;
        if (Held(BiggerKey)) direction = 1;
        else if (Held(SmallerKey)) direction = -1;
        if (direction == 0) { _held = 0; return; }

        float now = Time.time;
        if (direction != _held) { _held = direction; _next = now + FirstRepeat; }
        else if (now >= _next) _next = now + Repeat;
        else return;

        // The inner Fit brings the stored size into the current limit first. With a limit of 2,
        // 1.95 + 0.1 gives 2.05, which is clamped to 2.
        _size = Fit(Fit(_size) + Step * direction);
        Tell(player);
    }

    private static void Tell(Player player)
    {
        string shown = Mathf.RoundToInt(Fit(_size) * 100f).ToString(CultureInfo.InvariantCulture);
        // Approximately catches either end of the range after rounding, so the message says the
        // limit was reached.
        bool stopped = Mathf.Approximately(Fit(_size), Most) || Mathf.Approximately(Fit(_size), 1f / Most);
        player.Message(MessageHud.MessageType.TopLeft, stopped ? Loc.T("roofs_scale_most", shown) : Loc.T("roofs_scale_size", shown));
    }

    private static bool Held(ConfigEntry<KeyboardShortcut> entry)
    {
        return entry != null && entry.Value.MainKey != KeyCode.None && Shortcuts.Held(entry.Value);
    }

    internal static float Size { get { return _size; } }

    internal static float SizeFor(Piece piece)
    {
        return On && Scalable(piece) ? Fit(_size) : 1f;
    }

    internal static void Adopt(float size)
    {
        // Ignored when the feature is off, or when the size is zero, negative or NaN.
        if (On && size > 0f && !float.IsNaN(size)) _size = Fit(size);
    }

    // Only our own placement.
    [HarmonyPrefix, HarmonyPatch(typeof(Player), "PlacePiece")]
    private static void PlacingStarts(Player __instance, Piece piece)
    {
        _placing = false;
        // The flag is reset first, so a stale value never carries into this placement. Blueprint
        // spawning does not use the size.
        if (!ReferenceEquals(__instance, Player.m_localPlayer) || Blueprints.Spawning || !On || !Scalable(piece)) return;
        float size = Fit(_size);
        // Nothing is armed at 100%, so ordinary placement is left alone.
        if (size == 1f) return;
        _placing = true;
        _placeSize = size;
    }

    // A throw in Player.PlacePiece would otherwise leave _placing set and resize the next piece any other path created.
    [HarmonyFinalizer, HarmonyPatch(typeof(Player), "PlacePiece")]
    private static Exception PlacingEnds(Exception __exception)
    {
        _placing = false;
        return __exception;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    private static void SizeThePiece(Piece __instance)
    {
        if (!_placing || __instance == null) return;
        // Cleared at the first SetCreator, so only one piece per placement takes the size.
        _placing = false;
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        // Set before SetLocalScale. The new scale multiplies the piece's current local scale.
        view.m_syncInitialScale = true;
        view.SetLocalScale(__instance.transform.localScale * _placeSize);
        string told = Utils.GetPrefabName(__instance.gameObject);
        // Logs once per prefab name for the session.
        if (Told.Add(told)) Plugin.Detail("Placed " + told + " at " + Mathf.RoundToInt(_placeSize * 100f) + "% size. The size is saved on the piece, so it loads at that size for everyone with CysaRa.");
    }

    [HarmonyPrefix, HarmonyPatch(typeof(ZNetView), "Awake")]
    private static void KeepSize(ZNetView __instance)
    {
        // Reads the view's starting data through a reflected static field. A zero scale there
        // means none was stored.
        if (__instance.m_syncInitialScale || StartZdo == null) return;
        ZDO zdo = StartZdo();
        if (zdo == null || zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero) == Vector3.zero) return;
        // Only pieces qualify. Physics bodies, ships and shipyard pieces keep their normal scale
        // handling.
        if (__instance.GetComponent<Piece>() == null || __instance.GetComponent<Rigidbody>() != null || __instance.GetComponent<Ship>() != null
            || __instance.GetComponent<ShipyardPiece>() != null) return;
        __instance.m_syncInitialScale = true;
    }
}
