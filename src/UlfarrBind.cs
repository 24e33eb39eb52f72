/*
 * Names the joints Ulfarr's model shares with the Fenring's skeleton and hands them to the shared
 * retargeting in GravejarlBind. Each row of Joints pairs a joint name on the creature with one on
 * his own model, and here every pair uses the same name. UlfarrDeath reads the second column to
 * learn rest poses. Tag is the prefix that marks his own added parts, and UlfarrDeath's Cover
 * always leaves those visible, while UlfarrLife's Tidy does so only once binding has succeeded.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal static class UlfarrBind
    {
        /// <summary>
        /// Also names the eye light and is used to find the frost growth, so those parts must keep
        /// names that start with it.
        /// </summary>
        private const string Prefix = "MosskinOn_";

        // Which of the Fenring's named joints he wears, and what they are called on his own.
        internal static readonly string[,] Joints = new string[,]
        {
            { "Hips", "Hips" }, { "Spine", "Spine" }, { "Spine1", "Spine1" }, { "Spine2", "Spine2" },
            { "Neck", "Neck" }, { "Head", "Head" }, { "Jaw", "Jaw" },
            { "RightShoulder", "RightShoulder" }, { "RightArm", "RightArm" }, { "RightForeArm", "RightForeArm" },
            { "RightHand", "RightHand" },
            { "RightHandThumb1", "RightHandThumb1" }, { "RightHandThumb2", "RightHandThumb2" }, { "RightHandThumb3", "RightHandThumb3" },
            { "RightHandIndex1", "RightHandIndex1" }, { "RightHandIndex2", "RightHandIndex2" }, { "RightHandIndex3", "RightHandIndex3" },
            { "RightHandMiddle1", "RightHandMiddle1" }, { "RightHandMiddle2", "RightHandMiddle2" }, { "RightHandMiddle3", "RightHandMiddle3" },
            { "RightHandRing1", "RightHandRing1" }, { "RightHandRing2", "RightHandRing2" }, { "RightHandRing3", "RightHandRing3" },
            { "RightHandPinky1", "RightHandPinky1" }, { "RightHandPinky2", "RightHandPinky2" }, { "RightHandPinky3", "RightHandPinky3" },
            { "LeftShoulder", "LeftShoulder" }, { "LeftArm", "LeftArm" }, { "LeftForeArm", "LeftForeArm" },
            { "LeftHand", "LeftHand" },
            { "LeftHandThumb1", "LeftHandThumb1" }, { "LeftHandThumb2", "LeftHandThumb2" }, { "LeftHandThumb3", "LeftHandThumb3" },
            { "LeftHandIndex1", "LeftHandIndex1" }, { "LeftHandIndex2", "LeftHandIndex2" }, { "LeftHandIndex3", "LeftHandIndex3" },
            { "LeftHandMiddle1", "LeftHandMiddle1" }, { "LeftHandMiddle2", "LeftHandMiddle2" }, { "LeftHandMiddle3", "LeftHandMiddle3" },
            { "LeftHandRing1", "LeftHandRing1" }, { "LeftHandRing2", "LeftHandRing2" }, { "LeftHandRing3", "LeftHandRing3" },
            { "LeftHandPinky1", "LeftHandPinky1" }, { "LeftHandPinky2", "LeftHandPinky2" }, { "LeftHandPinky3", "LeftHandPinky3" },
            { "RightUpLeg", "RightUpLeg" }, { "Rightmidleg", "Rightmidleg" }, { "RightLowLeg", "RightLowLeg" },
            { "RightFoot", "RightFoot" }, { "RightToeBase", "RightToeBase" },
            { "Tail1", "Tail1" }, { "Tail2", "Tail2" }, { "Tail3", "Tail3" }, { "Tail4", "Tail4" },
            { "LeftUpLeg", "LeftUpLeg" }, { "Leftmidleg", "Leftmidleg" }, { "LeftLowLeg", "LeftLowLeg" },
            { "LeftFoot", "LeftFoot" }, { "LeftToeBase", "LeftToeBase" },
        };

        /// <summary>
        /// Read-only access to the prefix for the other Ulfarr classes.
        /// </summary>
        internal static string Tag { get { return Prefix; } }

        /// <summary>
        /// Returns whatever GravejarlBind.Retarget returns for this joint table, with its note in
        /// why. UlfarrLife passes his own object and its UlfarrBody child, and UlfarrDeath passes
        /// the ragdoll and a fresh copy of the model.
        /// </summary>
        internal static bool Retarget(GameObject creature, GameObject ours, out string why)
        {
            return GravejarlBind.Retarget(creature, ours, Joints, out why);
        }
    }
}
