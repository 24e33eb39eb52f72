/*
 * Names the shared prefix for Thogn's own parts and the bone pairs used to move his body onto the
 * creature's skeleton, passing both to the shared retargeting code.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal static class ThognBind
    {
        private const string Prefix = "MosskinOn_";

        /// <summary>
        /// Renderers whose object name starts with this prefix are treated as Thogn's own and are
        /// never hidden by ThognLife's tidying.
        /// </summary>
        internal static string Tag
        {
            get { return Prefix; }
        }

        /// <summary>
        /// True when the body was moved onto the creature's skeleton; why holds the text describing
        /// the outcome for the log either way.
        /// </summary>
        internal static bool Retarget(GameObject creature, GameObject ours, out string why)
        {
            return GravejarlBind.RetargetCarryingWeights(creature, ours, Joints, out why);
        }

        // Bone names on the creature's rig and on ours, pair by pair.
        internal static readonly string[,] Joints =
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
            { "hat3", "hat3" }
        };
    }
}
