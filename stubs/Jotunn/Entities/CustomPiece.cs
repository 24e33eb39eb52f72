// A small working replacement of the modding library Jotunn: a building piece a plug-in adds to a piece table.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece : CustomEntity
    {
        public GameObject PiecePrefab { get; private set; }

        public Piece Piece { get; private set; }

        internal string PieceTable { get; set; }

        internal string Category { get; set; }

        internal PieceConfig Config { get; private set; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            SetPrefab(piecePrefab);
            UseConfig(pieceConfig);
        }

        private void SetPrefab(GameObject prefab)
        {
            PiecePrefab = prefab;
            Piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        }

        private void UseConfig(PieceConfig pieceConfig)
        {
            Config = pieceConfig;
            if (pieceConfig == null) return;
            PieceTable = pieceConfig.PieceTable;
            Category = pieceConfig.Category;
            if (PiecePrefab != null) pieceConfig.Apply(PiecePrefab);
        }

        internal bool IsValid()
        {
            return PiecePrefab != null && Piece != null;
        }

        public override string ToString()
        {
            return PiecePrefab != null ? PiecePrefab.name : base.ToString();
        }
    }
}
