using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Shields listed here get a child of their attached model set to a fixed position, rotation and scale each time the
    /// game attaches them, so they sit right when worn. A shield not listed is held exactly as the game holds it.
    /// </summary>
    [HarmonyPatch]
    internal static class ShieldFit
    {
        private sealed class Fit
        {
            public string Child;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }

        // Each shield's own numbers, keyed by the shield's prefab name.
        private static readonly Dictionary<string, Fit> ByName = new Dictionary<string, Fit>
        {
            ["ShieldIronSquare"] = new Fit { Child = "default", Position = new Vector3(0.108f, 0.04f, -0.445f), Rotation = new Quaternion(0.7292f, 0.019f, 0.137f, 0.6702f), Scale = Vector3.one },
        };

        // The same table keyed by the name's stable hash, which is what the game attaches by, filled the first time
        // anything is attached.
        private static readonly Dictionary<int, Fit> ByHash = new Dictionary<int, Fit>();
        private static bool _hashed;

        /// <summary>Sets the listed child of an attached shield to its fit.</summary>
        [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
        [HarmonyPostfix]
        private static void FitShield(int itemHash, GameObject __result)
        {
            // Zero means no item is attached, so there is nothing to fit.
            if (__result == null || itemHash == 0) { return; }
            if (!_hashed)
            {
                _hashed = true;
                // Hashed on first attach rather than on load, so the game's hash function is not
                // called before it is needed.
                foreach (var pair in ByName) { ByHash[StringExtensionMethods.GetStableHashCode(pair.Key)] = pair.Value; }
            }
            if (!ByHash.TryGetValue(itemHash, out var fit)) { return; }
            // Found by name directly under the attached model; a model without that child is left
            // as the game placed it.
            var child = __result.transform.Find(fit.Child);
            if (child == null) { return; }
            child.localPosition = fit.Position;
            child.localRotation = fit.Rotation;
            child.localScale = fit.Scale;
        }
    }
}
