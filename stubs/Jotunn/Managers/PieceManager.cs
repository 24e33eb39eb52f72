// A small working replacement of the modding library Jotunn: puts added pieces into the piece tables their configs name, making categories where asked.
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Consts;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Keeps added pieces by prefab name and, once the object database has woken in a world, fills
    /// each piece from its config and puts it into the piece table it names, found through the tool
    /// item's build pieces or through a table prefab of that name. Pieces whose config names
    /// something still unknown wait in one set, and pieces whose table is unknown wait in another;
    /// GameHooks.ItemArrived calls RetryUnresolved to try both again. ReportUnresolved warns once
    /// per piece for each kind of lack, and a later success is then logged. A category given by
    /// name gets the first enum value after Piece.PieceCategory.Max that neither the game nor an
    /// earlier category uses, together with an English label token. Such a category becomes a tab
    /// of a table only when a piece of it is placed there. A piece added after registration is
    /// filled and placed at once, and then starts a retry.
    /// </summary>
    public class PieceManager
    {
        private static PieceManager _instance;

        public static PieceManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PieceManager();
                    GameHooks.Apply();
                }
                return _instance;
            }
        }

        public static event Action OnPiecesRegistered;

        internal readonly Dictionary<string, CustomPiece> Pieces = new Dictionary<string, CustomPiece>(StringComparer.Ordinal);

        // Categories added by name, with the value each was given after the game's own.
        internal readonly Dictionary<string, Piece.PieceCategory> PieceCategories =
            new Dictionary<string, Piece.PieceCategory>(StringComparer.Ordinal);

        // Pieces that name a station or ingredient not known yet, with those names; filled in again when an item comes.
        private readonly Dictionary<CustomPiece, List<string>> _unresolved = new Dictionary<CustomPiece, List<string>>();

        // Pieces whose piece table is not known yet (the table of a tool added later); placed when it comes.
        private readonly List<CustomPiece> _unplaced = new List<CustomPiece>();

        private readonly HashSet<string> _reported = new HashSet<string>(StringComparer.Ordinal);

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.IsValid())
            {
                Jotunn.Logger.LogWarning("A piece without a prefab or Piece component was not added.");
                return false;
            }
            string name = customPiece.PiecePrefab.name;
            if (Pieces.ContainsKey(name))
            {
                Jotunn.Logger.LogWarning("A piece named " + name + " is already added.");
                return false;
            }
            Pieces.Add(name, customPiece);
            if (!string.IsNullOrEmpty(customPiece.Category)) customPiece.Piece.m_category = GetOrAddCategory(customPiece.Category);
            PrefabManager.Cache.Add(customPiece.PiecePrefab);
            if (ZNetScene.instance != null) PrefabManager.Instance.RegisterToZNetScene(customPiece.PiecePrefab);
            if (ObjectDB.instance != null && GameHooks.ObjectDBRegistered)
            {
                RegisterPiece(customPiece);
                // A station that comes as a piece is named by recipes and pieces added before it.
                GameHooks.ItemArrived();
                if (GameHooks.Settled) ReportUnresolved();
            }
            return true;
        }

        internal CustomPiece GetPiece(string pieceName)
        {
            if (string.IsNullOrEmpty(pieceName)) return null;
            return Pieces.TryGetValue(pieceName, out CustomPiece piece) ? piece : null;
        }

        // The piece table of the tool named (Hammer, Hoe, Cultivator ...) or the table prefab of that name.
        internal PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject tool = null;
            if (ObjectDB.instance != null) tool = ObjectDB.instance.GetItemPrefab(name);
            if (tool == null) tool = PrefabManager.Instance.GetPrefab(name);
            ItemDrop drop = tool != null ? tool.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && drop.m_itemData.m_shared.m_buildPieces != null)
            {
                return drop.m_itemData.m_shared.m_buildPieces;
            }
            PieceTable table = PrefabManager.Cache.GetPrefab<PieceTable>(name);
            if (table == null) table = PrefabManager.Cache.GetPrefab<PieceTable>("_" + name + "PieceTable");
            return table;
        }

        public Piece.PieceCategory AddPieceCategory(string name)
        {
            return GetOrAddCategory(name);
        }

        internal Piece.PieceCategory? GetPieceCategory(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Enum.TryParse(name, false, out Piece.PieceCategory vanilla) && Enum.IsDefined(typeof(Piece.PieceCategory), vanilla)) return vanilla;
            return PieceCategories.TryGetValue(name, out Piece.PieceCategory added) ? added : (Piece.PieceCategory?)null;
        }

        // The label token the tab shows, e.g. "$jotunn_cat_yule" for the category "Yule".
        internal static string CategoryToken(string name)
        {
            StringBuilder token = new StringBuilder(Tokens.CategoryPrefix);
            foreach (char c in name ?? string.Empty) token.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
            return token.ToString();
        }

        internal Piece.PieceCategory GetOrAddCategory(string name)
        {
            Piece.PieceCategory? known = GetPieceCategory(name);
            if (known.HasValue) return known.Value;
            // The first value after the game's own that neither the game nor an added category uses.
            int next = (int)Piece.PieceCategory.Max + 1;
            while (Enum.IsDefined(typeof(Piece.PieceCategory), next) || PieceCategories.ContainsValue((Piece.PieceCategory)next)) next++;
            Piece.PieceCategory made = (Piece.PieceCategory)next;
            PieceCategories[name] = made;
            // The tab reads its own name until a translation says otherwise.
            LocalizationManager.Instance.JotunnLocalization.AddTranslation("English", new Dictionary<string, string> { { CategoryToken(name), name } });
            return made;
        }

        internal string LabelOf(Piece.PieceCategory category)
        {
            foreach (KeyValuePair<string, Piece.PieceCategory> added in PieceCategories)
            {
                if (added.Value == category) return "$" + CategoryToken(added.Key);
            }
            return category.ToString();
        }

        private void AddCategoryToTable(PieceTable table, Piece.PieceCategory category)
        {
            if (table == null) return;
            if (table.m_categories == null) table.m_categories = new List<Piece.PieceCategory>();
            if (table.m_categoryLabels == null) table.m_categoryLabels = new List<string>();
            if (table.m_categories.Contains(category)) return;
            table.m_categories.Add(category);
            table.m_categoryLabels.Add(LabelOf(category));
        }

        internal void RegisterAll()
        {
            _unplaced.Clear();
            foreach (CustomPiece piece in Pieces.Values) RegisterPiece(piece);
        }

        internal void FirePiecesRegistered()
        {
            GameHooks.Fire(OnPiecesRegistered, "PieceManager.OnPiecesRegistered");
        }

        internal void RegisterToZNetScene()
        {
            foreach (CustomPiece piece in Pieces.Values)
            {
                if (piece.PiecePrefab != null) PrefabManager.Instance.RegisterToZNetScene(piece.PiecePrefab);
            }
        }

        // Fills in again the pieces that named something unknown, now that more is known.
        internal void RetryUnresolved()
        {
            foreach (CustomPiece piece in new List<CustomPiece>(_unresolved.Keys))
            {
                Fill(piece);
                if (!_unresolved.ContainsKey(piece) && _reported.Contains(piece.ToString()))
                {
                    Jotunn.Logger.LogInfo("The piece " + piece + " found what it waited for and is complete now.");
                }
            }
            foreach (CustomPiece piece in _unplaced.ToArray())
            {
                if (!Place(piece)) continue;
                _unplaced.Remove(piece);
                if (_reported.Contains("table " + piece)) Jotunn.Logger.LogInfo("The piece " + piece + " found its piece table " + piece.PieceTable + " now.");
            }
        }

        // Says once for each piece what it still lacks.
        internal void ReportUnresolved()
        {
            foreach (KeyValuePair<CustomPiece, List<string>> pending in _unresolved)
            {
                if (!_reported.Add(pending.Key.ToString())) continue;
                Jotunn.Logger.LogWarning("The piece " + pending.Key + " names " + string.Join(", ", pending.Value) + ", which neither the game nor a plug-in has added, so that part of it is left out.");
            }
            foreach (CustomPiece piece in _unplaced)
            {
                if (!_reported.Add("table " + piece)) continue;
                Jotunn.Logger.LogWarning("The piece " + piece + " names the piece table " + piece.PieceTable + ", which is not known, so it is in no table.");
            }
        }

        private void Fill(CustomPiece customPiece)
        {
            if (customPiece.Config == null) return;
            List<string> missing = new List<string>();
            customPiece.Config.Fill(customPiece.Piece, missing);
            if (missing.Count > 0) _unresolved[customPiece] = missing;
            else _unresolved.Remove(customPiece);
        }

        private void RegisterPiece(CustomPiece customPiece)
        {
            Fill(customPiece);
            if (!Place(customPiece) && !_unplaced.Contains(customPiece)) _unplaced.Add(customPiece);
        }

        // Puts the piece into the table its config names; false while that table is not known.
        private bool Place(CustomPiece customPiece)
        {
            if (string.IsNullOrEmpty(customPiece.PieceTable)) return true;
            PieceTable table = GetPieceTable(customPiece.PieceTable);
            if (table == null) return false;
            if (table.m_pieces == null) table.m_pieces = new List<GameObject>();
            if (!table.m_pieces.Contains(customPiece.PiecePrefab)) table.m_pieces.Add(customPiece.PiecePrefab);
            if (customPiece.Piece != null && PieceCategories.ContainsValue(customPiece.Piece.m_category))
            {
                AddCategoryToTable(table, customPiece.Piece.m_category);
            }
            return true;
        }
    }
}
