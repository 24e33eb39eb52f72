using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // Where things carried on the body sit: on the back and at the hip.
    internal struct CarriedBody
    {
        internal float BackY;
        internal float BackZ;
        internal float HipX;
        internal float HipY;
        internal float HipZ;
        internal float Gap;

        internal static CarriedBody Plain
        {
            // Offsets are in metres from the character's origin; Gap is the spacing left between
            // neighbouring carried pieces.
            get { return new CarriedBody { BackY = 1.3f, BackZ = -0.16f, HipX = 0.2f, HipY = 0.98f, HipZ = 0.02f, Gap = 0.015f }; }
        }
    }

    // One shape standing for an item, with its bounds, placement, axes and box.
    internal sealed class CarriedItem
    {
        internal int Slot;
        internal CarriedLie Lie;
        internal CarriedVec Min;
        internal CarriedVec Max;
        internal CarriedVec Position;
        internal CarriedVec AxisX;
        internal CarriedVec AxisY;
        internal CarriedVec AxisZ;
        internal CarriedBox Box;
        internal float Thick;
        internal bool Placed;
        internal CarriedVec[] Points;
        internal CarriedVec Tip;
    }
}
