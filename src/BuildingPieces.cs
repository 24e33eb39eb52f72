// CysaRa's shared helpers for the building pieces it makes: the hot tub's water look, a flat water surface, and the detailed-log note of a borrowed look.
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class BuildingPieces
    {
        /// <summary>The game piece whose water the water pieces borrow.</summary>
        private const string HotTub = "piece_bathtub";

        private static Material _water;
        private static readonly Dictionary<string, Mesh> Surfaces = new Dictionary<string, Mesh>(StringComparer.Ordinal);

        /// <summary>
        /// CysaRa's own pieces (named MP_...) are built with their snap points laid out by hand, so extra points
        /// added over the hammer's pieces leave them alone.
        /// </summary>
        internal static bool KeepsOwnSnapPoints(string prefabName)
        {
            return prefabName != null && prefabName.StartsWith("MP_", StringComparison.Ordinal);
        }

        /// <summary>The hot tub's water material, found once; null when the game has no hot tub or it shows no water.</summary>
        internal static Material WaterMaterial()
        {
            if (_water != null) return _water;
            GameObject tub = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(HotTub) : null;
            if (tub == null && ZNetScene.instance != null) tub = ZNetScene.instance.GetPrefab(HotTub);
            if (tub == null) return null;
            foreach (Renderer renderer in tub.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer || renderer.sharedMaterials == null) continue;
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null) continue;
                    if (material.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0
                        || renderer.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _water = material;
                        return _water;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A flat square of water lying on the piece's own ground, reaching half out to each side, facing up;
        /// one mesh per name, made once.
        /// </summary>
        internal static Mesh WaterSurface(string name, float half)
        {
            string key = name + "/" + half.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            if (Surfaces.TryGetValue(key, out Mesh made) && made != null) return made;
            var mesh = new Mesh { name = name };
            mesh.vertices = new[]
            {
                new Vector3(-half, 0f, -half),
                new Vector3(-half, 0f, half),
                new Vector3(half, 0f, half),
                new Vector3(half, 0f, -half),
            };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            Surfaces[key] = mesh;
            return mesh;
        }

        /// <summary>Notes in the detailed log which game material a piece borrowed for its look, or that it found none.</summary>
        internal static void TellLook(string piece, Material look)
        {
            Plugin.Detail(look != null
                ? "The " + piece + " wears the game's '" + look.name + "' material."
                : "The " + piece + " found no game material to borrow and shows a plain look.");
        }
    }
}
