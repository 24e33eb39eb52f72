using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The community bounty board: a buildable piece that opens the bounties page of
/// the book when used. The contracts themselves stay with <see cref="SagaBounties"/>.
/// </summary>
internal static class BountyBoard
{
    internal const string PrefabName = "MP_BountyBoard";

    // The reference model the board is cloned from (see BountyBoardModel).
    private const string BasePrefab = "sign";

    private static bool _hooked;
    private static bool _registered;

    // Every piece made from the prefab, switched on and off with bounties.
    private static readonly List<Piece> Pieces = new List<Piece>();

    internal static void Init()
    {
        if (_hooked)
        {
            return;
        }

        _hooked = true;
        // Register needs the vanilla sign prefab, so it waits for vanilla prefabs to load; Apply
        // runs again whenever pieces or synced config change.
        Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Register;
        Jotunn.Managers.PieceManager.OnPiecesRegistered += Apply;
        ConfigSync.Changed += Apply;
    }

    /// <summary>
    /// One switch: with bounties on the board can be built; with them off it
    /// cannot.
    /// </summary>
    internal static void Apply()
    {
        bool on = SagaBounties.On;
        foreach (Piece piece in Pieces)
        {
            if (piece != null)
            {
                // A disabled piece cannot be built. Boards already built are left standing.
                piece.m_enabled = on;
            }
        }
    }

    private static void Register()
    {
        if (_registered)
        {
            return;
        }

        _registered = true;

        try
        {
            // Cloned from a real wooden sign and then drawn over, so it sits on the
            // ground like the game's own furniture.
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefab);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Could not clone 'sign', so the bounty board is left out. Village traders still hand out bounties.");
                return;
            }

            Sign vanilla = prefab.GetComponent<Sign>();
            if (vanilla != null)
            {
                // The sign's own component is removed so that using the board goes to
                // BountyBoardPost instead of editing text.
                UnityEngine.Object.DestroyImmediate(vanilla, true);
            }

            if (!BountyBoardModel.Build(prefab))
            {
                // No model built: a bigger sign stands in.
                prefab.transform.localScale *= 1.5f;
            }

            prefab.AddComponent<BountyBoardPost>();

            Jotunn.Entities.CustomPiece piece = new Jotunn.Entities.CustomPiece(prefab, false, new Jotunn.Configs.PieceConfig
            {
                Name = Loc.Token("bounty_board_name"),
                Description = Loc.Token("bounty_board_desc"),
                PieceTable = Jotunn.Configs.PieceTables.Hammer,
                Category = Jotunn.Configs.PieceCategories.Misc,
                CraftingStation = Jotunn.Configs.CraftingStations.Workbench,
                Requirements = new[]
                {
                    new Jotunn.Configs.RequirementConfig { Item = "Wood", Amount = 10, Recover = true },
                    new Jotunn.Configs.RequirementConfig { Item = "Flint", Amount = 2, Recover = true },
                },
            });

            // Kept so the switch can reach it.
            if (piece.Piece != null)
            {
                Pieces.Add(piece.Piece);
            }

            // The piece is added to Pieces even if the manager turns it down.
            if (Jotunn.Managers.PieceManager.Instance.AddPiece(piece))
            {
                Plugin.Log.LogInfo("Registered the bounty board.");
            }

            Apply();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not make the bounty board, so it is left out. Village traders still hand out bounties. " + e.Message);
        }
    }
}

/// <summary>
/// What makes a placed board work: using it opens the bounties page of the book.
/// </summary>
internal sealed class BountyBoardPost : MonoBehaviour, Hoverable, Interactable
{
    private void Start()
    {
        // Settled now and once more after a short delay.
        ZNetView view = GetComponent<ZNetView>();
        // Only placed boards with a live network view settle; the build ghost is skipped.
        if (view != null && view.IsValid())
        {
            BountyBoardModel.Settle(gameObject);
            Invoke(nameof(Settle), 3f);
        }
    }

    private void Settle()
    {
        BountyBoardModel.Settle(gameObject);
    }

    public string GetHoverText()
    {
        string text = Loc.Token("bounty_board_name");
        if (SagaBounties.On)
        {
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.Token("bounty_board_read");
        }
        else
        {
            text += "\n" + Loc.Token("bounty_board_quiet");
        }

        return SagaRecord.Localize(text);
    }

    public string GetHoverName()
    {
        return SagaRecord.Localize(Loc.Token("bounty_board_name"));
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the key does nothing, and only the local player's own use opens the book.
        if (hold || user == null || user != Player.m_localPlayer)
        {
            return false;
        }

        if (!SagaBounties.On)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("bounty_off"));
            return false;
        }

        SagaBook.Open('b', transform.position, "bounties");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
