// A small working replacement of the modding library Jotunn: a building piece a plug-in adds to a piece table.
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece : CustomEntity
    {
        public GameObject PiecePrefab { get; private set; }

        public Piece Piece { get; private set; }

        public string PieceTable { get; set; }

        public string Category { get; set; }

        public bool FixReference { get; set; }

        public bool FixConfig { get; set; }

        internal PieceConfig Config { get; private set; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            SetPrefab(piecePrefab);
            FixReference = fixReference;
            UseConfig(pieceConfig);
        }

        public CustomPiece(GameObject piecePrefab, string pieceTable, bool fixReference)
        {
            SetPrefab(piecePrefab);
            PieceTable = pieceTable;
            FixReference = fixReference;
        }

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            SetPrefab(PrefabManager.Instance.CreateClonedPrefab(name, baseName));
            UseConfig(pieceConfig);
        }

        public CustomPiece(string name, bool addZNetView, PieceConfig pieceConfig)
        {
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(name, addZNetView);
            if (prefab != null) prefab.GetOrAddComponent<Piece>();
            SetPrefab(prefab);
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

        public bool IsValid()
        {
            return PiecePrefab != null && Piece != null;
        }

        public static bool IsCustomPiece(string prefabName)
        {
            return PieceManager.Instance.GetPiece(prefabName) != null;
        }

        public override string ToString()
        {
            return PiecePrefab != null ? PiecePrefab.name : base.ToString();
        }
    }
}
