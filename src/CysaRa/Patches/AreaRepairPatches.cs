// Area repair: one repair press with the hammer also mends the damaged pieces within Area repair radius and, with Repair connected
// pieces on, every damaged piece joined to the one repaired; each at the cost of repairing it alone.
using System;
using System.Collections.Generic;
using CysaRa.Content;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches;

/// <summary>
/// The class attribute lets Harmony's patch-all pick this class up. The target is set on the
/// method.
/// </summary>
[HarmonyPatch]
internal static class AreaRepairPatches
{
    /// <summary>
    /// Null until assigned. While null, the joined walk counts as off.
    /// </summary>
    internal static Synced<bool> RepairJoined;

    // Crouching keeps a press to the one piece, as the game's own repair.
    internal static Func<bool> OnePiece = () => Player.m_localPlayer != null && Player.m_localPlayer.IsCrouching();

    /// <summary>
    /// MostWalked caps how many pieces the joined walk may queue. MostMended caps how many pieces
    /// one press repairs.
    /// </summary>
    private const int MostWalked = 2000;
    private const int MostMended = 200;
    // Pieces whose centres stand this close count as touching.
    private const float JoinReach = 2.5f;

    /// <summary>
    /// Below 100% health counts as damaged. A null piece is never damaged.
    /// </summary>
    internal static bool Damaged(WearNTear wear)
    {
        return wear != null && wear.GetHealthPercentage() < 1f;
    }

    /// <summary>
    /// Runs after the game's own repair. If that repair already brought the hovered piece to full
    /// health, Damaged skips it, so the game's repair is not charged twice.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
    private static void AfterRepair(Player __instance, ItemDrop.ItemData toolItem)
    {
        // The sweep runs only when the game's repair was done by the local player.
        if (__instance == null || __instance != Player.m_localPlayer)
        {
            return;
        }
        // Any exception is logged at debug level, so a failing sweep does not escape into the
        // game's Repair call.
        try
        {
            Sweep(__instance, toolItem);
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("Area repair: " + e.Message);
        }
    }

    private static void Sweep(Player player, ItemDrop.ItemData tool)
    {
        if (player == null || tool == null || OnePiece())
        {
            return;
        }
        // A missing setting reads as 0, which turns the radius part off.
        float radius = Plugin.AreaRepairRadius != null ? Plugin.AreaRepairRadius.Value : 0f;
        bool joined = RepairJoined != null && RepairJoined.Value;
        if (radius <= 0f && !joined)
        {
            return;
        }

        // wanted keeps the order in which pieces are found: radius first, then joined pieces
        // breadth-first. seen is shared by both passes, so a piece found both ways is listed once.
        List<WearNTear> wanted = new List<WearNTear>();
        HashSet<WearNTear> seen = new HashSet<WearNTear>();
        // found is reused as a scratch list and cleared before each neighbour lookup in the walk.
        List<Piece> found = new List<Piece>();
        if (radius > 0f)
        {
            // The radius is centred on the player, not on the hovered piece.
            Piece.GetAllPiecesInRadius(player.transform.position, radius, found);
            foreach (Piece piece in found)
            {
                WearNTear wear = piece != null ? piece.GetComponent<WearNTear>() : null;
                if (wear != null && seen.Add(wear) && Damaged(wear))
                {
                    wanted.Add(wear);
                }
            }
        }
        // The joined walk starts from the piece under the cursor. With nothing hovered, only the
        // radius pieces are mended.
        Piece start = player.GetHoveringPiece();
        if (joined && start != null)
        {
            // From piece to touching piece through the whole building.
            Queue<Piece> next = new Queue<Piece>();
            // walked counts pieces queued, start included. Once it reaches 2000 the loop ends, and
            // pieces still waiting in the queue are never checked.
            HashSet<Piece> walked = new HashSet<Piece> { start };
            next.Enqueue(start);
            while (next.Count > 0 && walked.Count < MostWalked)
            {
                Piece here = next.Dequeue();
                WearNTear wear = here.GetComponent<WearNTear>();
                if (wear != null && seen.Add(wear) && Damaged(wear))
                {
                    wanted.Add(wear);
                }
                found.Clear();
                Piece.GetAllPiecesInRadius(here.transform.position, JoinReach, found);
                foreach (Piece touching in found)
                {
                    if (touching != null && walked.Count < MostWalked && walked.Add(touching))
                    {
                        next.Enqueue(touching);
                    }
                }
            }
        }

        int mended = 0;
        // The no-cost cheat only lifts the crafting-station check below. Stamina, eitr and
        // durability are still spent.
        bool free = player.NoCostCheat();
        // Each mended piece costs one swing of the tool. For example, a hammer with 10 attack
        // stamina mending 5 pieces uses 50 stamina. A tool without attack data costs 0.
        float stamina = tool.m_shared != null && tool.m_shared.m_attack != null ? tool.m_shared.m_attack.m_attackStamina : 0f;
        float eitr = tool.m_shared != null && tool.m_shared.m_attack != null ? tool.m_shared.m_attack.m_attackEitr : 0f;
        foreach (WearNTear wear in wanted)
        {
            if (mended >= MostMended)
            {
                break;
            }
            // A piece may have been mended since the list was built, so it is checked again and
            // skipped at no cost.
            if (wear == null || !Damaged(wear))
            {
                continue;
            }
            Vector3 at = wear.transform.position;
            // Pieces inside a ward the player may not use are skipped.
            if (!PrivateArea.CheckAccess(at, 0f, false, false))
            {
                continue;
            }
            Piece piece = wear.GetComponent<Piece>();
            // The station must be in range of the piece's position, not the player's. A piece
            // needing a workbench with none nearby is skipped.
            if (piece != null && piece.m_craftingStation != null && !free
                && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, at))
            {
                continue;
            }
            // The sweep stops when the player runs out of stamina or eitr.
            if (!player.HaveStamina(stamina) || (eitr > 0f && !player.HaveEitr(eitr)))
            {
                // Break rather than skip: once the player can't pay for one piece, no later piece
                // in the list is tried.
                break;
            }
            // A repair that fails costs nothing and does not count.
            if (!wear.Repair())
            {
                continue;
            }
            player.UseStamina(stamina);
            if (eitr > 0f)
            {
                player.UseEitr(eitr);
            }
            if (tool.m_shared.m_useDurability)
            {
                // Each piece drains the tool by its drain times Game.m_durabilityRate, which
                // DurabilityPatches sets to the world rate times the loss multiplier. For example,
                // a drain of 1 at rate 1.5 over 10 pieces takes 15 durability, and the result
                // never goes below 0.
                tool.m_durability = Mathf.Max(0f, tool.m_durability - tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
            }
            mended++;
        }
        // The count covers only the sweep's pieces, not the one the game repaired.
        if (mended > 0)
        {
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("arearepair_mended", mended));
        }
    }
}
