/*
 * Pairs the Red One model's bone names with the Charred warrior's and hands them to GravejarlBind,
 * reusing its fitting scale, shift and retargeting routine unchanged.
 */
using UnityEngine;

namespace CysaRa.Content
{
    // The Red One's bones, mapped onto the Charred warrior's.
    internal static class RedOneBind
    {
        /// <summary>
        /// Twenty-two pairs, each using the same name on both sides.
        /// </summary>
        internal static readonly string[,] Joints =
        {
            {"Hips","Hips"},        {"Spine","Spine"},      {"Spine1","Spine1"},
            {"Spine2","Spine2"},    {"Neck","Neck"},        {"Head","Head"},

            {"LeftShoulder","LeftShoulder"},  {"LeftArm","LeftArm"},
            {"LeftForeArm","LeftForeArm"},    {"LeftHand","LeftHand"},

            {"RightShoulder","RightShoulder"}, {"RightArm","RightArm"},
            {"RightForeArm","RightForeArm"},   {"RightHand","RightHand"},

            {"LeftUpLeg","LeftUpLeg"}, {"LeftLeg","LeftLeg"},   {"LeftFoot","LeftFoot"},
            {"LeftToeBase","LeftToeBase"},

            {"RightUpLeg","RightUpLeg"}, {"RightLeg","RightLeg"}, {"RightFoot","RightFoot"},
            {"RightToeBase","RightToeBase"},
        };

        internal static float FitScale => GravejarlBind.FitScale;
        internal static Vector3 FitShift => GravejarlBind.FitShift;

        /// <summary>
        /// The result and the reason in why come straight from GravejarlBind.Retarget, given this
        /// table.
        /// </summary>
        internal static bool Retarget(GameObject creature, GameObject ours, out string why)
            => GravejarlBind.Retarget(creature, ours, Joints, out why);
    }
}
