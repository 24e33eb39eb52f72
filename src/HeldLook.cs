/*
 * Plain state holder with no methods: a host object, a kind that starts at -1, flags, counters, an
 * Etched instance and lists with room for four shells and two auras.
 */
using System.Collections.Generic;
using HarmonyLib;
using static CysaRa.Content.RarityEtch;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class HeldLook
    {
        internal GameObject Host;
        internal int Kind = -1;

        internal float Loud = 1f;
        internal int Tier;
        internal bool Near;
        internal bool Built;
        internal readonly List<GameObject> Shells = new List<GameObject>(4);
        internal readonly List<GameObject> Auras = new List<GameObject>(2);
        internal readonly Etched Etched = new Etched();
        internal bool Painted;
        internal bool WantsAura;
        internal int Tries;
        internal int Etch;
        internal bool Supporter;
    }
}
