/*
 * A plain data holder with no behaviour of its own. It groups the meshes, their materials and
 * named parts, with extra objects that each have a parent name, position and rotation, plus
 * mirrored and folded entries that each carry a rotation. The lists are readonly references, so
 * their contents can change while the list objects cannot be replaced.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class WildDragonShape
    {
        internal int HostBones;
        internal readonly List<Mesh> Meshes = new List<Mesh>();
        internal readonly List<Material[]> Materials = new List<Material[]>();
        internal readonly List<string> Parts = new List<string>();

        internal readonly List<string> Extras = new List<string>();
        internal readonly List<string> ExtraParents = new List<string>();
        internal readonly List<Vector3> ExtraAt = new List<Vector3>();
        internal readonly List<Quaternion> ExtraTurn = new List<Quaternion>();

        internal readonly List<string> Mirrors = new List<string>();
        internal readonly List<Quaternion> MirrorRest = new List<Quaternion>();

        internal readonly List<string> Folds = new List<string>();
        internal readonly List<Quaternion> FoldTurns = new List<Quaternion>();
    }
}
