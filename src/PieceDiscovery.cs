/*
 * Notices gated recipes and build pieces that are switched on while a character is in the world,
 * and asks the game to rebuild that character's recipe and piece lists. Config sync and Jotunn
 * piece registration only set a pending flag. Tick must be called repeatedly and does the actual
 * scan. WasOn and MadeOn remember what was enabled at the last scan, so only newly enabled entries
 * count. A new local player reseeds both sets without asking for a refresh.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

// Turning a recipe or a piece on while the world is running used to do nothing until you reconnected.
// The game only fills its known-recipe and build lists when the player spawns, and the build menu keeps the tabs it found then.
internal static class PieceDiscovery
{
    private static Player _seededFor;
    private static bool _pending;

    /// <summary>
    /// Delegates are resolved by reflection and may be null. They are invoked with ?., so a missing
    /// method is skipped.
    /// </summary>
    private static readonly Action<Player> Relearn = SafeAccess.Call<Action<Player>>(typeof(Player), "UpdateKnownRecipesList");
    private static readonly Action<Player> Refresh = SafeAccess.Call<Action<Player>>(typeof(Player), "UpdateAvailablePiecesList");
    private static readonly HashSet<Piece> WasOn = new HashSet<Piece>();
    private static readonly List<PieceTable> Tables = new List<PieceTable>();
    private static readonly HashSet<Recipe> MadeOn = new HashSet<Recipe>();

    internal static void Init()
    {
        ConfigSync.Changed += Wake;
        PieceManager.OnPiecesRegistered += Wake;
    }

    private static void Wake()
    {
        _pending = true;
    }

    internal static void Tick()
    {
        Player player = Player.m_localPlayer;
        if (player == null || Game.instance == null)
        {
            // Leaving the world drops all state, so the next character starts with a fresh seed.
            _pending = false;
            _seededFor = null;
            WasOn.Clear();
            MadeOn.Clear();
            return;
        }
        if (!ReferenceEquals(player, _seededFor))
        {
            // Already readable when we first look, so nothing has changed since the game read them itself.
            _seededFor = player;
            WasOn.Clear();
            MadeOn.Clear();
            Scan(player);
            _pending = false;
            return;
        }
        // While ConfigSync.Pumping is set, _pending stays true and the scan runs on a later tick.
        if (!_pending || ConfigSync.Pumping) return;

        _pending = false;
        // Only newly enabled entries report a change. Disabling just removes them from the sets,
        // so switching something off asks nothing of the game.
        if (!Scan(player)) return;

        Relearn?.Invoke(player);
        Refresh?.Invoke(player);
        Plugin.Log?.LogInfo("A gated piece or recipe was switched on, so the game was asked again what this character can build and craft.");
    }

    private static bool Scan(Player player)
    {
        bool changed = ScanRecipes();
        Inventory inventory = player.GetInventory();
        if (inventory == null) return changed;

        // A reused scratch list, cleared before and after so it holds no tables between calls.
        Tables.Clear();
        inventory.GetAllPieceTables(Tables);
        foreach (PieceTable table in Tables)
        {
            if (table == null || table.m_pieces == null) continue;
            foreach (GameObject entry in table.m_pieces)
            {
                if (entry == null) continue;
                Piece piece = entry.GetComponent<Piece>();
                if (piece == null) continue;
                if (piece.m_enabled)
                {
                    if (WasOn.Add(piece)) changed = true;
                }
                else WasOn.Remove(piece);
            }
        }
        Tables.Clear();
        return changed;
    }

    private static bool ScanRecipes()
    {
        ObjectDB db = ObjectDB.instance;
        if (db == null || db.m_recipes == null) return false;
        bool changed = false;
        foreach (Recipe recipe in db.m_recipes)
        {
            if (recipe == null) continue;
            if (recipe.m_enabled)
            {
                // Add returns false for a recipe already seen, so only the first enabled sighting
                // counts.
                if (MadeOn.Add(recipe)) changed = true;
            }
            else MadeOn.Remove(recipe);
        }
        return changed;
    }
}
