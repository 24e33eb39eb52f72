/*
 * Stores a six-digit hex colour on each player-built piece's network data and recolours the piece
 * by overriding its "_Color" material value through the material manager. Painting writes the
 * value on this peer, and Tell then sends the piece ids and values in one routed call, so players
 * far from the building update at once. Tinted records every piece whose colour is currently
 * overridden, and Trying holds preview colours that take precedence over saved paint. Harmony
 * patches reapply paint when a piece loads and after a highlight resets, forget destroyed pieces,
 * and register the routed call at game start. A prefix on build input opens the paint panel
 * instead of the build menu. Init must run for a settings change to repaint or restore loaded
 * pieces.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class BuildPaint
    {
        /// <summary>
        /// The value is stored without a leading '#', so Read and Valid add one before parsing.
        /// </summary>
        internal const string TintKey = "MP_PieceTint";
        internal const string TintCall = "CysaRa_PieceTint";
        /// <summary>
        /// Matching uses these: the radius in world units around the target, and a cap of 40 pieces
        /// that counts the target itself.
        /// </summary>
        internal const float BrushRadius = 4f;
        internal const int BrushLimit = 40;

        /// <summary>
        /// On treats a missing setting as off.
        /// </summary>
        internal static Synced<bool> Enabled;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Only pieces in this set are ever reset, so pieces that were never painted keep their
        /// materials untouched.
        /// </summary>
        private static readonly HashSet<Piece> Tinted = new HashSet<Piece>();
        private static readonly Dictionary<Piece, Color> Trying = new Dictionary<Piece, Color>();
        /// <summary>
        /// Scratch list shared across calls; Matching clears it before and after use so it keeps no
        /// references to pieces.
        /// </summary>
        private static readonly List<Piece> Near = new List<Piece>();
        private static bool _hooked;
        /// <summary>
        /// Shared by Heard and ShowOnLoad, so only the first failure from either is logged.
        /// </summary>
        private static bool _failed;

        internal static bool On => Enabled != null && Enabled.Value;

        internal static void Init()
        {
            // Guards against subscribing Refresh twice if Init runs again.
            if (_hooked)
            {
                return;
            }

            _hooked = true;
            ConfigSync.Changed += Refresh;
        }

        /// <summary>
        /// Returns "" when the piece, its view or its data is missing, or when the stored string
        /// fails Valid, so callers can test Length &gt; 0.
        /// </summary>
        internal static string Read(Piece piece)
        {
            ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null)
            {
                return "";
            }

            string value = zdo.GetString(TintKey, "");
            return Valid(value) ? value : "";
        }

        internal static bool Valid(string value)
        {
            // "FF8800" passes, but "#FF8800" (seven characters) and "F80" (three) fail, even
            // though the parser would accept the short form.
            return !string.IsNullOrEmpty(value) && value.Length == 6 && ColorUtility.TryParseHtmlString("#" + value, out _);
        }

        internal static string Format(Color colour)
        {
            // Drops alpha and returns six hex digits without '#', so the result always passes
            // Valid.
            return ColorUtility.ToHtmlStringRGB(colour);
        }

        internal static bool TryColour(string value, out Color colour)
        {
            // If Valid fails, the parse is skipped and the colour stays white.
            colour = Color.white;
            return Valid(value) && ColorUtility.TryParseHtmlString("#" + value, out colour);
        }

        /// <summary>
        /// Keeps most of the chosen saturation and scales the brightness by the chosen value.
        /// </summary>
        internal static Color Tint(Color chosen)
        {
            // Pure red (h 0, s 1, v 1) becomes HSV(0, 0.9, 1) = (1, 0.1, 0.1), which is then
            // scaled by Lerp(0.35, 1.2, 1) = 1.2 to give (1.2, 0.12, 0.12). Black has saturation
            // 0, so it ends as white times 0.35, a grey of 0.35.
            Color.RGBToHSV(chosen, out var hue, out var saturation, out var value);
            Color deepened = Color.HSVToRGB(hue, Mathf.Clamp01(saturation * 0.9f), 1f) * Mathf.Lerp(0.35f, 1.2f, value);
            // The multiplication scales alpha as well, so it is set back to fully opaque.
            deepened.a = 1f;
            return deepened;
        }

        internal static bool Paintable(Piece piece)
        {
            // Paint lives in the piece's network data, so a piece needs a valid view as well as a
            // player placement.
            if (piece == null || !piece.IsPlacedByPlayer())
            {
                return false;
            }

            ZNetView view = piece.GetComponent<ZNetView>();
            return view != null && view.IsValid();
        }

        internal static bool Allowed(Piece piece, bool flash = false)
        {
            // Radius 0 checks only the piece's own position against private areas.
            return piece != null && PrivateArea.CheckAccess(piece.transform.position, 0f, flash, false);
        }

        /// <summary>
        /// Returns the target first, then matching neighbours nearest first. It returns an empty
        /// list when the target cannot be painted.
        /// </summary>
        internal static List<Piece> Matching(Piece target)
        {
            List<Piece> found = new List<Piece>();
            if (!Paintable(target))
            {
                return found;
            }

            found.Add(target);
            WearNTear damage = target.GetComponent<WearNTear>();
            Near.Clear();
            Piece.GetAllPiecesInRadius(target.transform.position, BrushRadius, Near);
            Vector3 from = target.transform.position;
            // Sorting by squared distance means that when more than the limit match, the closest
            // pieces are the ones kept.
            Near.Sort((a, b) => (a.transform.position - from).sqrMagnitude.CompareTo((b.transform.position - from).sqrMagnitude));
            foreach (Piece near in Near)
            {
                // The target is already counted, so at most 39 neighbours are added.
                if (found.Count >= BrushLimit)
                {
                    break;
                }

                if (near == null || near == target || found.Contains(near) || !Paintable(near))
                {
                    continue;
                }

                // The same category and material as the target.
                if (near.m_category != target.m_category)
                {
                    continue;
                }

                WearNTear nearDamage = near.GetComponent<WearNTear>();
                // Both pieces must either have or lack a WearNTear. If both lack one, the material
                // test below is skipped.
                if ((damage == null) != (nearDamage == null))
                {
                    continue;
                }

                if (damage != null && nearDamage.m_materialType != damage.m_materialType)
                {
                    continue;
                }

                // Not inside a private area they cannot touch.
                if (!Allowed(near, false))
                {
                    continue;
                }

                found.Add(near);
            }

            Near.Clear();
            return found;
        }

        /// <summary>
        /// A preview only recolours locally and is never written to network data; calling again
        /// replaces the colour.
        /// </summary>
        internal static void Try(Piece piece, Color colour)
        {
            if (piece == null)
            {
                return;
            }

            Trying[piece] = colour;
            Show(piece);
        }

        internal static void StopTrying()
        {
            // Keys are copied and cleared first, so each Show finds no preview and falls back to
            // the saved paint or a reset.
            List<Piece> pieces = new List<Piece>(Trying.Keys);
            Trying.Clear();
            foreach (Piece piece in pieces)
            {
                Show(piece);
            }
        }

        internal static void StopTrying(Piece piece)
        {
            if (piece != null && Trying.Remove(piece))
            {
                Show(piece);
            }
        }

        /// <summary>
        /// Takes ownership before setting the value; a null value stores "", which clears the
        /// paint. Write only shows the result locally, and Tell must be called separately for
        /// remote players.
        /// </summary>
        internal static void Write(Piece piece, string value)
        {
            ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return;
            }

            view.ClaimOwnership();
            view.GetZDO().Set(TintKey, value ?? "");
            Show(piece);
        }

        /// <summary>
        /// The ZDO sync only reaches players near the piece, and only pulls when the area loads. Tell the rest directly.
        /// </summary>
        internal static void Tell(List<Piece> pieces)
        {
            if (ZRoutedRpc.instance == null || pieces == null || pieces.Count == 0)
            {
                return;
            }

            // The layout is a count followed by an id and a value for each valid piece. The first
            // pass counts valid pieces so the count written matches the entries that follow.
            ZPackage package = new ZPackage();
            int valid = 0;
            foreach (Piece piece in pieces)
            {
                ZNetView v = piece != null ? piece.GetComponent<ZNetView>() : null;
                if (v != null && v.IsValid())
                {
                    valid++;
                }
            }
            package.Write(valid);
            foreach (Piece piece in pieces)
            {
                ZNetView v = piece != null ? piece.GetComponent<ZNetView>() : null;
                if (v != null && v.IsValid())
                {
                    package.Write(v.GetZDO().m_uid);
                    package.Write(v.GetZDO().GetString(TintKey, ""));
                }
            }

            try
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, TintCall, package);
            }
            catch (Exception ex)
            {
                // The sync only reaches players near the building, and does when the area loads. Others catch up then.
                Plugin.Log.LogWarning("Could not tell other players about fresh building paint, they see it when they next load the area: " + ex.Message);
            }
        }

        private static void Heard(long sender, ZPackage package)
        {
            try
            {
                if (package == null || ZNetScene.instance == null)
                {
                    return;
                }

                // The clamp keeps the loop between 0 and 512 passes. A count larger than the
                // entries actually sent makes a read throw, which the catch below handles.
                int total = Mathf.Clamp(package.ReadInt(), 0, 512);
                for (int i = 0; i < total; i++)
                {
                    ZDOID id = package.ReadZDOID();
                    string value = package.ReadString();
                    // Pieces not loaded on this peer are skipped. They pick up the saved value
                    // when their area loads.
                    GameObject instance = ZNetScene.instance.FindInstance(id);
                    Piece piece = instance != null ? instance.GetComponent<Piece>() : null;
                    if (piece != null)
                    {
                        // Uses the received value rather than local data. An invalid value acts as
                        // "", which restores a tinted piece, and a preview on the piece still
                        // wins.
                        Show(piece, Valid(value) ? value : "");
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("Could not read building paint sent by another player. This is only logged once. " + ex.Message);
                }
            }
        }

        internal static void Show(Piece piece)
        {
            Show(piece, Read(piece));
        }

        /// <summary>
        /// The order is preview first, then saved paint while the setting is on, and otherwise a
        /// reset only for pieces this class had tinted.
        /// </summary>
        private static void Show(Piece piece, string value)
        {
            if (piece == null || MaterialMan.instance == null)
            {
                return;
            }

            GameObject rendered = piece.gameObject;
            if (Trying.TryGetValue(piece, out Color trying))
            {
                MaterialMan.instance.SetValue(rendered, ColorId, Tint(trying), false);
                Tinted.Add(piece);
                return;
            }

            // With the setting off, saved paint is ignored and the piece falls through to the
            // reset.
            if (On && TryColour(value, out Color colour))
            {
                MaterialMan.instance.SetValue(rendered, ColorId, Tint(colour), false);
                Tinted.Add(piece);
                return;
            }

            if (Tinted.Remove(piece))
            {
                MaterialMan.instance.ResetValue(rendered, ColorId);
            }
        }

        /// <summary>
        /// Turning the setting off puts everything back to its own colours straight away.
        /// </summary>
        private static void Refresh()
        {
            if (MaterialMan.instance == null || Player.m_localPlayer == null)
            {
                return;
            }

            List<Piece> near = new List<Piece>();
            // The huge radius takes in every loaded piece. Only pieces already tinted or holding
            // paint are reshown, so turning the setting on paints them and turning it off restores
            // them.
            Piece.GetAllPiecesInRadius(Player.m_localPlayer.transform.position, 100000f, near);
            foreach (Piece piece in near)
            {
                if (piece != null && (Tinted.Contains(piece) || Read(piece).Length > 0))
                {
                    Show(piece);
                }
            }

            // Destroyed pieces compare equal to null in Unity, so this drops any stale entries.
            Tinted.RemoveWhere(piece => piece == null);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Listen()
        {
            // Clearing per session keeps pieces from an earlier world out of both collections.
            Tinted.Clear();
            Trying.Clear();
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            try
            {
                // If registration fails, painting still works locally, but routed paint from
                // others is not applied until the area loads.
                ZRoutedRpc.instance.Register<ZPackage>(TintCall, Heard);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Building paint could not be shared with other players this session: " + ex.Message);
            }
        }

        /// <summary>
        /// A piece is made from prefabs, so its renderers are fresh and nothing of the old colour is left to undo.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), "Awake")]
        private static void ShowOnLoad(Piece __instance)
        {
            // When the setting is off nothing is tinted, so there is nothing to undo.
            if (!On || __instance == null)
            {
                return;
            }

            try
            {
                if (Read(__instance).Length > 0)
                {
                    Show(__instance);
                }
            }
            catch (Exception ex)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("Could not show the paint on a building piece, it keeps its own colours. This is only logged once. " + ex.Message);
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), "OnDestroy")]
        private static void Forget(Piece __instance)
        {
            // Removing the piece from both collections stops them holding destroyed pieces.
            if (__instance != null)
            {
                Tinted.Remove(__instance);
                Trying.Remove(__instance);
            }
        }

        /// <summary>
        /// Resetting the highlight puts the piece's own colours back. Put the paint back after,
        /// without touching the saved value.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(WearNTear), "ResetHighlight")]
        private static void BackAfterHighlight(WearNTear __instance)
        {
            // Runs on every highlight reset, so it exits early when nothing is painted or
            // previewed.
            if (__instance == null || (Tinted.Count == 0 && Trying.Count == 0))
            {
                return;
            }

            Piece piece = __instance.GetComponent<Piece>();
            if (piece != null && (Tinted.Contains(piece) || Trying.ContainsKey(piece)))
            {
                Show(piece);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdateBuildGuiInput")]
        private static bool PaintInsteadOfMenu(Player __instance)
        {
            // Returning true lets the game's own build input run unchanged.
            if (!On || __instance != Player.m_localPlayer || ArmourPaint.Key == null || BuildPaintPanel.IsOpen)
            {
                return true;
            }

            KeyboardShortcut shortcut = ArmourPaint.Key.Value;
            // Painting needs the armour paint shortcut held, the BuildMenu button pressed, and the
            // piece selection closed.
            if (shortcut.MainKey == KeyCode.None || !Shortcuts.Held(shortcut) || !Keys.ButtonDown("BuildMenu") || Hud.IsPieceSelectionVisible())
            {
                return true;
            }

            Piece hovering = __instance.GetHoveringPiece();
            if (hovering == null)
            {
                return true;
            }

            if (!Paintable(hovering))
            {
                // Returning false swallows the press, so the build menu does not open even when
                // painting is refused.
                __instance.Message(MessageHud.MessageType.Center, Loc.T("buildpaint_not_built"));
                return false;
            }

            if (!Allowed(hovering, true))
            {
                __instance.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return false;
            }

            BuildPaintPanel.Open(hovering);
            return false;
        }
    }
}
