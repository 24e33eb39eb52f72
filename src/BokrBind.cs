/*
 * Retargets a creature's rig for Bokr through the shared Gravejarl helper, using a bone-name table
 * in which every bone keeps its own name. Retarget only forwards the two GameObjects and the table
 * and returns the helper's result, with the reason in why.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal static class BokrBind
    {
        internal const string Tag = "MosskinOn_";

        /// <summary>
        /// Both the return value and the out reason come straight from
        /// GravejarlBind.RetargetCarryingWeights, given this class's Joints table.
        /// </summary>
        internal static bool Retarget(GameObject creature, GameObject ours, out string why)
        {
            // Each row of Joints pairs a name with itself. Spellings such as Thunmb1, Ring2.l.001
            // and uppoerleg must therefore match the rig's bone names character for character.
            return GravejarlBind.RetargetCarryingWeights(creature, ours, Joints, out why);
        }
        // the rig's bone names, each mapped to the same name
        internal static readonly string[,] Joints =
{
{ "Root", "Root" },
{ "Hip2", "Hip2" },
{ "Hip", "Hip" },
{ "Spine1", "Spine1" },
{ "Spine2", "Spine2" },
{ "Spine3", "Spine3" },
{ "Neck", "Neck" },
{ "Neck2", "Neck2" },
{ "Head", "Head" },
{ "Jaw", "Jaw" },
{ "LowerLip.l", "LowerLip.l" },
{ "LowerLip.r", "LowerLip.r" },
{ "Eyebrow.l", "Eyebrow.l" },
{ "Cheek.l", "Cheek.l" },
{ "Nose", "Nose" },
{ "Upperlip.l", "Upperlip.l" },
{ "Ear1.l", "Ear1.l" },
{ "Ear2.l", "Ear2.l" },
{ "Eyebrow.r", "Eyebrow.r" },
{ "Cheek.r", "Cheek.r" },
{ "Upperlip.r", "Upperlip.r" },
{ "Ear1.r", "Ear1.r" },
{ "Ear2.r", "Ear2.r" },
{ "Clavicle.l", "Clavicle.l" },
{ "Upperarm.l", "Upperarm.l" },
{ "Lowerarm.l", "Lowerarm.l" },
{ "Hand.l", "Hand.l" },
{ "Thunmb1.l", "Thunmb1.l" },
{ "Thumb2.l", "Thumb2.l" },
{ "Thumb3.l", "Thumb3.l" },
{ "Index1.l", "Index1.l" },
{ "Index2.l", "Index2.l" },
{ "Index3.l", "Index3.l" },
{ "Middle1.l", "Middle1.l" },
{ "Middle2.l", "Middle2.l" },
{ "Middle3.l", "Middle3.l" },
{ "Ring2.l", "Ring2.l" },
{ "Ring2.l.001", "Ring2.l.001" },
{ "Ring3.l", "Ring3.l" },
{ "Little1.l", "Little1.l" },
{ "Little2.l", "Little2.l" },
{ "Little3.l", "Little3.l" },
{ "Weapon.l", "Weapon.l" },
{ "Clavicle.r", "Clavicle.r" },
{ "Upperarm.r", "Upperarm.r" },
{ "Lowerarm.r", "Lowerarm.r" },
{ "Hand.r", "Hand.r" },
{ "Thunmb1.r", "Thunmb1.r" },
{ "Thumb2.r", "Thumb2.r" },
{ "Thumb3.r", "Thumb3.r" },
{ "Index1.r", "Index1.r" },
{ "Index2.r", "Index2.r" },
{ "Index3.r", "Index3.r" },
{ "Middle1.r", "Middle1.r" },
{ "Middle2.r", "Middle2.r" },
{ "Middle3.r", "Middle3.r" },
{ "Ring2.r", "Ring2.r" },
{ "Ring2.r.001", "Ring2.r.001" },
{ "Ring3.r", "Ring3.r" },
{ "Little1.r", "Little1.r" },
{ "Little2.r", "Little2.r" },
{ "Little3.r", "Little3.r" },
{ "Weapon.r", "Weapon.r" },
{ "uppoerleg.l", "uppoerleg.l" },
{ "lowerleg.l", "lowerleg.l" },
{ "foot.l", "foot.l" },
{ "footmid.l", "footmid.l" },
{ "footfront.l", "footfront.l" },
{ "uppoerleg.r", "uppoerleg.r" },
{ "lowerleg.r", "lowerleg.r" },
{ "foot.r", "foot.r" },
{ "footmid.r", "footmid.r" },
{ "footfront.r", "footfront.r" },
};
    }
}
