using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Pressing the copy key with the hammer aimed at something built selects that
    /// piece in the build menu, turned and scaled the way the aimed one stands, so the next one
    /// goes up just like it. Building still costs what it always did.</summary>
    [HarmonyPatch]
    internal static class HammerCopy
    {
        // The game keeps these private, so they are reached by name and may be missing on
        // another build of it.
        private static readonly AccessTools.FieldRef<Player, PieceTable> Table = SafeAccess.FieldRef<Player, PieceTable>("m_buildPieces");
        /// <summary>
        /// These private members are looked up by name, and any of them may be null; every use
        /// checks first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> Known = SafeAccess.FieldRef<Player, HashSet<string>>("m_knownRecipes");
        private static readonly AccessTools.FieldRef<Player, int> Turns = SafeAccess.FieldRef<Player, int>("m_placeRotation");
        private static readonly AccessTools.FieldRef<Player, float> TurnSize = SafeAccess.FieldRef<Player, float>("m_placeRotationDegrees");
        private static readonly Action<Player> RebuildGhost = SafeAccess.Call<Action<Player>>(typeof(Player), "SetupPlacementGhost");
        private static readonly int CopyTickTiming = Timing.Part("Hammer copy after Player.Update");

        internal static Synced<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> Key;
        private static int _mask;
        private static bool _broken;

        /// <summary>Runs just after the game's own Update, so the ghost the game made this
        /// frame is the one being copied, never a leftover that has since been left behind.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void CopyTick(Player __instance)
        {
            long timing = Timing.Begin();
            try
            {
                // Only the local player copies; after one failure it stays off.
                if (_broken || __instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }
                try
                {
                    Tick(__instance);
                }
                catch (Exception ex)
                {
                    // Called from the game's own Update, so it has to keep flowing whatever this
                    // does, and one missed frame is not worth a message every one after it.
                    _broken = true;
                    Plugin.Log.LogError("Copy piece with the hammer tripped up and is off until the game restarts. " + ex);
                }
            }
            finally
            {
                Timing.Add(CopyTickTiming, timing);
            }
        }

        private static void Tick(Player player)
        {
            // An unbound key never triggers.
            if (Key == null || Key.Value.MainKey == KeyCode.None || !Shortcuts.Down(Key.Value))
            {
                return;
            }
            // Only in place mode, alive, and not while a blueprint is being placed or the rune
            // hand is held.
            if (Enabled == null || !Enabled.Value || player.IsDead() || !player.InPlaceMode()
                || Blueprints.Placing || RuneHand.Held(player))
            {
                return;
            }
            if (Ui.Busy() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
                || Hud.IsPieceSelectionVisible())
            {
                return; // typing it or acting on it should not set a piece down somewhere too
            }
            Copy(player);
        }

        private static string Local(string text)
        {
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        /// <summary>The piece under your eye, or null if you are not looking at one within the
        /// player's placing reach.</summary>
        internal static Piece Aimed(Player player)
        {
            if (GameCamera.instance == null)
            {
                return null;
            }
            // Zero means not yet built; the mask is built once on first use.
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
            }
            Transform head = GameCamera.instance.transform;
            // The ray reaches 50, but a hit beyond the player's placing reach from the eye still
            // counts as nothing.
            if (!Physics.Raycast(head.position, head.forward, out RaycastHit hit, 50f, _mask))
            {
                return null;
            }
            if (Vector3.Distance(hit.point, player.GetEyePoint()) > player.m_maxPlaceDistance)
            {
                return null;
            }
            // The collider may be a child, so the piece is found on its parents.
            return hit.collider.GetComponentInParent<Piece>();
        }

        private static void Copy(Player player)
        {
            // Somebody else's grid would rebuild it as this player's own, in the wrong place and
            // on the wrong clock, with nothing to say why.
            if (BuildModCompat.Editing())
            {
                // Copying is refused while another build mod is editing, with a message naming it.
                player.Message(MessageHud.MessageType.Center, Loc.T("blueprints_copy_editing", BuildModCompat.Found));
                return;
            }
            Piece aimed = Aimed(player);
            if (aimed == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("blueprints_copy_nothing"));
                return;
            }
            string name = Local(aimed.m_name);
            // The selected piece itself is not needed here, only whether it worked.
            string missed = SelectLike(player, aimed, out _);
            if (missed != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T(missed, name));
                return;
            }
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("blueprints_copy_done", name));
        }

        /// <summary>Selects in the build menu the piece the aimed one was built from: looks it up
        /// by the prefab's own name in the current table, selects it, and takes over the aimed
        /// piece's turn and scale. Returns the message key when it cannot, or null.</summary>
        internal static string SelectLike(Player player, Piece aimed, out Piece source)
        {
            source = null;
            // The table and its helpers are found by name, so a build of the game that has moved
            // any of it should say so rather than fail quietly.
            if (Table == null || Known == null || Turns == null || TurnSize == null || RebuildGhost == null
                || aimed == null)
            {
                return "blueprints_copy_other_tool";
            }
            PieceTable table = Table(player);
            // Matched by prefab name, which a placed copy shares with its table entry.
            string name = Utils.GetPrefabName(aimed.gameObject);
            if (RuneHand.Owns(table))
            {
                // The aimed piece has to be resolved back to the piece this table offers for it.
                GameObject offer = RuneHand.Offer(table, aimed);
                if (offer == null)
                {
                    return "grab_not_this";
                }
                name = offer.name;
            }
            if (table != null)
            {
                foreach (GameObject option in table.m_pieces)
                {
                    if (option != null && option.name == name)
                    {
                        source = option.GetComponent<Piece>();
                        break;
                    }
                }
            }
            // Repair and remove entries are never copied.
            if (source == null || source.m_repairPiece || source.m_removePiece)
            {
                source = null;
                return "blueprints_copy_other_tool";
            }
            // A piece already offered is selected directly; the grid and category are only needed
            // otherwise.
            if (table.GetPieceIndex(source, out Vector2Int grid, out Piece.PieceCategory category))
            {
                player.SetSelectedPiece(source);
            }
            else
            {
                // A piece not currently on offer is only brought in when the table is the rune
                // hand's or free building is on; otherwise the copy gives up.
                if (!RuneHand.Owns(table) && (Plugin.FreeBuilding == null || !Plugin.FreeBuilding.Value))
                {
                    source = null;
                    return "blueprints_copy_unknown";
                }
                // Refreshes what the table offers before looking again, then selects it by
                // category and place and rebuilds the ghost to match.
                table.UpdateAvailable(Known(player), player, false, true);
                if (!table.GetPieceIndex(source, out grid, out category))
                {
                    source = null;
                    return "blueprints_copy_unknown";
                }
                table.SetCategory(category);
                table.SetSelected(grid);
                RebuildGhost(player);
            }
            Face(player, aimed.transform.rotation);
            // The copy's scale is relative to the source prefab, with its x scale floored at 0.01
            // so a zero never divides: an aimed 2 over a source 1 adopts 2.
            PieceScale.Adopt(aimed.transform.localScale.x / Mathf.Max(0.01f, source.transform.localScale.x));
            return null;
        }

        /// <summary>Gives the build menu back its own set of pieces after the rune hand held it,
        /// and rebuilds the ghost if the player is still placing.</summary>
        internal static void Release(Player player)
        {
            // Only acts while the rune hand holds this player's table.
            if (Table == null || Known == null || player == null || !RuneHand.Owns(Table(player)))
            {
                return;
            }
            RuneHand.Clear();
            Table(player).UpdateAvailable(Known(player), player, false, true);
            if (RebuildGhost != null && player.InPlaceMode())
            {
                RebuildGhost(player);
            }
        }

        /// <summary>Aims the lift and turn clocks at a turn the placer has been shown, so that it
        /// carries on stepping from the piece that was copied rather than from wherever it was
        /// facing before.</summary>
        internal static void Face(Player player, Quaternion rotation)
        {
            // Private to the game, so a build that moves a field should cost this behaviour
            // rather than the mod.
            if (Turns == null || TurnSize == null)
            {
                return;
            }
            // At least 1 degree per step, so a zero or missing size never divides by zero.
            float step = Mathf.Max(1f, TurnSize(player));
            // Rounded to the nearest step: 95 degrees with 22.5 steps gives 4 turns, 90 degrees.
            Turns(player) = Mathf.RoundToInt(rotation.eulerAngles.y / step);
            PieceTilt.Adopt(rotation); // so lifting keeps the angle it just came up at.
            BuildModCompat.Adopt(player, rotation);
        }

        internal static int TurnsOf(Player player)
        {
            return Turns == null ? 0 : Turns(player);
        }

        internal static void SetTurns(Player player, int turns)
        {
            if (Turns != null)
            {
                Turns(player) = turns;
            }
        }
    }
}
