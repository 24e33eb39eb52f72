using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    // How long a door stays open, and what is keeping it open.
    internal sealed class Opened
    {
        internal float Until;
        // How many steps of each kind are standing in the door's way.
        private readonly Dictionary<HitData.DamageType, int> _steps =
            new Dictionary<HitData.DamageType, int>();

        // Missing kinds give zero, so summing over all of them is safe for a door that never saw some of them.
        internal int StepsOf(HitData.DamageType kind) { int n; return _steps.TryGetValue(kind, out n) ? n : 0; }
        /// <summary>
        /// Every add counts at least one step, so zero or negative amounts still add one.
        /// </summary>
        internal void Add(HitData.DamageType kind, int many) { _steps[kind] = StepsOf(kind) + Mathf.Max(1, many); }

        /// <summary>
        /// An Until at or before the current time counts as spent.
        /// </summary>
        internal bool Spent { get { return Time.time > Until; } }
    }
}
