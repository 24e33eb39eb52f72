using UnityEngine;

namespace CysaRa.Content
{
    // Wearing the mage's own skeleton, for the same reason the grave-jarl wears Draugr_Hulk's:
    // a model rigged to one animator's bones stands still on another's.
    internal static class ThognBind
    {
        // Parts Thogn adds carry this prefix so they are not hidden with the donor's own.
        private const string Prefix = "MosskinOn_";

        internal static string Tag { get { return Prefix; } }

        internal static bool Retarget(GameObject creature, GameObject ours, out string why)
        {
            return GravejarlBind.RetargetCarryingWeights(creature, ours, Joints, out why);
        }

        // The donor mesh's bones and the prefab's joint under our root for each.
        internal static readonly string[,] Joints = new string[,]
        {
            { "Root", "Root" },
            { "hip", "hip" },
            { "spine1", "spine1" },
            { "spine2", "spine2" },
            { "spine3", "spine3" },
            { "neck", "neck" },
            { "head", "head" },
            { "jaw", "jaw" },
            { "l.shoulder", "l.shoulder" },
            { "l.upperarm", "l.upperarm" },
            { "l.lowerarm", "l.lowerarm" },
            { "l.hand", "l.hand" },
            { "r.shoulder", "r.shoulder" },
            { "r.upperarm", "r.upperarm" },
            { "r.lowerarm", "r.lowerarm" },
            { "r.hand", "r.hand" },
            { "l.upperleg", "l.upperleg" },
            { "l.lowerleg", "l.lowerleg" },
            { "l.foot", "l.foot" },
            { "l.footfront", "l.footfront" },
            { "r.upperleg", "r.upperleg" },
            { "r.lowerleg", "r.lowerleg" },
            { "r.foot", "r.foot" },
            { "r.footfront", "r.footfront" },
            { "hat1", "hat1" },
            { "hat2", "hat2" },
            { "hat3", "hat3" },
        };
    }
}
