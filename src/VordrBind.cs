/*
 * Matches this creature's own skinned parts, found by a name prefix, to the Abomination skeleton
 * through a joint table in which each pair uses the same bone name on both sides. The binding
 * itself is done by GravejarlBind.Retarget, which is given this table and VordrCloth.Drape.
 * Weights is a read-only report on parts already attached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Binds his own parts, named with the prefix below, onto the Abomination's bones.
    internal static class VordrBind
    {
        /// <summary>
        /// The match is ordinal and case-sensitive, so only parts whose GameObject name starts with
        /// exactly this text are counted by Weights.
        /// </summary>
        private const string Prefix = "MosskinOn_";

        internal static string Tag { get { return Prefix; } }

        internal static float FitScale { get { return GravejarlBind.FitScale; } }

        /// <summary>
        /// Success and the reason text come entirely from GravejarlBind, with this class's table
        /// and cloth step passed in.
        /// </summary>
        internal static bool Retarget(GameObject creature, GameObject ours, out string why)
            => GravejarlBind.Retarget(creature, ours, Joints, VordrCloth.Drape, out why);

        // How many of his parts are on the creature, and how many distinct bones
        // carry the heaviest weight of their vertices.
        internal static string Weights(GameObject creature)
        {
            if (creature == null) return "nothing to read.";
            // Keys are boneIndex0 values, which index each renderer's own bones array. Indices
            // from different parts therefore share keys, and the report counts distinct indices.
            var heaviest = new Dictionary<int, int>();
            int parts = 0;
            foreach (SkinnedMeshRenderer skin in creature.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skin.sharedMesh == null || !skin.gameObject.name.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                parts++;
                BoneWeight[] weights = skin.sharedMesh.boneWeights;
                foreach (BoneWeight weight in weights)
                {
                    // For a new index TryGetValue leaves count at 0, so the first vertex stores 1.
                    // For example, indices 3, 3, 5 give {3:2, 5:1}, which is reported as 2.
                    int count;
                    heaviest.TryGetValue(weight.boneIndex0, out count);
                    heaviest[weight.boneIndex0] = count + 1;
                }
            }
            // Only the number of keys is reported, not the per-bone vertex counts.
            return parts + " part(s), " + heaviest.Count + " distinct bones carry the heaviest weight.";
        }

        //               Ours            Abomination
        internal static readonly string[,] Joints =
        {
            { "root",           "root" },
            { "hip",            "hip" },
            { "spine1",         "spine1" },
            { "head",           "head" },
            { "l.shoulder",     "l.shoulder" },
            { "l.upperarm",     "l.upperarm" },
            { "l.lowerarm",     "l.lowerarm" },
            { "l.hand",         "l.hand" },
            { "r.shoulder",     "r.shoulder" },
            { "r.upperarm",     "r.upperarm" },
            { "r.lowerarm",     "r.lowerarm" },
            { "r.hand",         "r.hand" },
            { "spine1.002",     "spine1.002" },
            { "spine1.003",     "spine1.003" },
            { "l.upperleg",     "l.upperleg" },
            { "l.lowerleg",     "l.lowerleg" },
            { "l.foot",         "l.foot" },
            { "r.upperleg",     "r.upperleg" },
            { "r.lowerleg",     "r.lowerleg" },
            { "r.foot",         "r.foot" },
            { "root1.003",      "root1.003" },
            { "root1.004",      "root1.004" },
            { "root1.006",      "root1.006" },
            { "root1.007",      "root1.007" },
            { "hip.002",        "hip.002" },
            { "hip.003",        "hip.003" },
            { "hip.004",        "hip.004" },
            { "hip.005",        "hip.005" },
        };
    }
}
