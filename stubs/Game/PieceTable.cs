// The game's plain stand-in: PieceTable, a build tool's list of piece prefabs, its categories, which pieces the player
// may place now (by category) and the selected one.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PieceTable : MonoBehaviour
{
    public const int c_gridWidth = 15;

    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public bool m_canRemovePieces = true;
    public bool m_canRemoveFeasts;
    public bool m_hideAdvancedMenu;
    public Skills.SkillType m_skill = Skills.SkillType.None;

    [NonSerialized]
    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    [NonSerialized]
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    [NonSerialized]
    public Piece.PieceCategory m_selectedCategory;
    [NonSerialized]
    public Vector2Int[] m_selectedPiece = new Vector2Int[(int)Piece.PieceCategory.Max];

    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++)
        {
            m_availablePiecesByCategory.Add(new List<Piece>());
        }
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled)
            {
                continue;
            }
            // player and hideUnavailable are ignored here. In the game, hideUnavailable also
            // leaves out pieces missing any of their materials from the player's inventory
            // (RequirementMode.CanAlmostBuild).
            if (!noPlacementCost && knownRecipies != null && !knownRecipies.Contains(piece.m_name))
            {
                continue;
            }
            m_availablePieces.Add(piece);
            m_availablePiecesByCategory[CategoryIndex(piece.m_category)].Add(piece);
        }
    }

    private int CategoryIndex(Piece.PieceCategory category)
    {
        int index = (int)category;
        return index >= 0 && index < (int)Piece.PieceCategory.Max ? index : 0;
    }

    private List<Piece> Available(Piece.PieceCategory category)
    {
        int index = CategoryIndex(category);
        return index < m_availablePiecesByCategory.Count ? m_availablePiecesByCategory[index] : new List<Piece>();
    }

    public int GetAvailablePiecesInCategory(Piece.PieceCategory category)
    {
        return Available(category).Count;
    }

    public int GetAvailablePiecesInSelectedCategory()
    {
        return GetAvailablePiecesInCategory(m_selectedCategory);
    }

    // Takes the category's value (src passes (int)category).
    public void SetCategory(int index)
    {
        m_selectedCategory = (Piece.PieceCategory)Mathf.Clamp(index, 0, (int)Piece.PieceCategory.Max - 1);
    }

    public void SetCategory(Piece.PieceCategory category)
    {
        m_selectedCategory = category;
    }

    public Vector2Int GetSelectedIndex()
    {
        return m_selectedPiece[CategoryIndex(m_selectedCategory)];
    }

    public void SetSelected(Vector2Int p)
    {
        m_selectedPiece[CategoryIndex(m_selectedCategory)] = p;
    }

    public Piece GetPiece(Piece.PieceCategory category, Vector2Int p)
    {
        List<Piece> pieces = Available(category);
        int index = p.y * c_gridWidth + p.x;
        return index >= 0 && index < pieces.Count ? pieces[index] : null;
    }

    public Piece GetSelectedPiece()
    {
        return GetPiece(m_selectedCategory, GetSelectedIndex());
    }

    public GameObject GetSelectedPrefab()
    {
        Piece piece = GetSelectedPiece();
        return piece != null ? piece.gameObject : null;
    }

    public bool GetPieceIndex(Piece p, out Vector2Int index, out Piece.PieceCategory category)
    {
        string name = Utils.GetPrefabName(p.gameObject);
        for (int c = 0; c < m_availablePiecesByCategory.Count; c++)
        {
            List<Piece> pieces = m_availablePiecesByCategory[c];
            for (int i = 0; i < pieces.Count; i++)
            {
                if (pieces[i] == p || Utils.GetPrefabName(pieces[i].gameObject) == name)
                {
                    index = new Vector2Int(i % c_gridWidth, i / c_gridWidth);
                    category = (Piece.PieceCategory)c;
                    return true;
                }
            }
        }
        index = Vector2Int.zero;
        category = Piece.PieceCategory.Misc;
        return false;
    }

    private void Move(int dx, int dy)
    {
        int count = GetAvailablePiecesInSelectedCategory();
        if (count == 0)
        {
            return;
        }
        Vector2Int at = GetSelectedIndex();
        int index = Mathf.Clamp((at.y + dy) * c_gridWidth + at.x + dx, 0, count - 1);
        SetSelected(new Vector2Int(index % c_gridWidth, index / c_gridWidth));
    }

    public void UpPiece() => Move(0, -1);

    public void DownPiece() => Move(0, 1);
}
