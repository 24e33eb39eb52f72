// A small working replacement of the modding library Jotunn: what each plug-in has added, for plug-ins that ask.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Jotunn.Utils
{
    public static class ModRegistry
    {
        public static IEnumerable<CustomPrefab> GetPrefabs()
        {
            return PrefabManager.Instance.Prefabs.Values.ToList();
        }

        public static IEnumerable<CustomItem> GetItems()
        {
            return ItemManager.Instance.Items.Values.ToList();
        }

        public static IEnumerable<CustomItem> GetItems(string modGuid)
        {
            return GetItems().Where(i => Owned(i, modGuid)).ToList();
        }

        public static IEnumerable<CustomPiece> GetPieces()
        {
            return PieceManager.Instance.Pieces.Values.ToList();
        }

        public static IEnumerable<CustomPiece> GetPieces(string modGuid)
        {
            return GetPieces().Where(p => Owned(p, modGuid)).ToList();
        }

        private static bool Owned(CustomEntity entity, string modGuid)
        {
            return entity != null && entity.SourceMod != null && entity.SourceMod.GUID == modGuid;
        }
    }

    // A prefab some plug-in added, with the plug-in it came from.
    public interface IModPrefab
    {
        BepInEx.BepInPlugin SourceMod { get; }
    }

    public static class ModQuery
    {
        private sealed class ModPrefab : IModPrefab
        {
            public BepInEx.BepInPlugin SourceMod { get; set; }
        }

        // The added prefab (item, piece, creature or plain prefab) of that name and the plug-in that added it; null for the game's own.
        public static IModPrefab GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            CustomItem item = ItemManager.Instance.GetItem(name);
            if (item != null) return new ModPrefab { SourceMod = item.SourceMod };
            CustomPiece piece = PieceManager.Instance.GetPiece(name);
            if (piece != null) return new ModPrefab { SourceMod = piece.SourceMod };
            CustomCreature creature = CreatureManager.Instance.GetCreature(name);
            if (creature != null) return new ModPrefab { SourceMod = creature.SourceMod };
            if (PrefabManager.Instance.Prefabs.TryGetValue(name, out CustomPrefab prefab)) return new ModPrefab { SourceMod = prefab.SourceMod };
            return null;
        }
    }
}
