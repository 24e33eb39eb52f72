using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal struct CarriedVec
    {
        internal float X;
        internal float Y;
        internal float Z;

        internal CarriedVec(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static CarriedVec operator +(CarriedVec a, CarriedVec b) { return new CarriedVec(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static CarriedVec operator -(CarriedVec a, CarriedVec b) { return new CarriedVec(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static CarriedVec operator -(CarriedVec a) { return new CarriedVec(-a.X, -a.Y, -a.Z); }
        public static CarriedVec operator *(CarriedVec a, float k) { return new CarriedVec(a.X * k, a.Y * k, a.Z * k); }

        internal static float Dot(CarriedVec a, CarriedVec b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

        internal static CarriedVec Cross(CarriedVec a, CarriedVec b)
        {
            return new CarriedVec(a.Y * b.Z - a.Z * b.Y,
                                  a.Z * b.X - a.X * b.Z,
                                  a.X * b.Y - a.Y * b.X);
        }

        internal float Length { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }

        internal CarriedVec Unit
        {
            get
            {
                float length = Length;
                // Very short vectors return zero instead of dividing by a near-zero length.
                return length > 1e-6f ? this * (1f / length) : new CarriedVec(0f, 0f, 0f);
            }
        }

        /// <summary>
        /// Any index other than 0 or 1 reads Z.
        /// </summary>
        internal float this[int i] { get { return i == 0 ? X : (i == 1 ? Y : Z); } }

        internal static CarriedVec Axis(int i, float sign)
        {
            return i == 0 ? new CarriedVec(sign, 0f, 0f) : (i == 1 ? new CarriedVec(0f, sign, 0f) : new CarriedVec(0f, 0f, sign));
        }
    }

    /// <summary>One loaded item and the way it is carried.</summary>
    internal sealed class CarriedPick
    {
        internal int Key;
        internal bool Held;             // in the left hand, pointing at the map, never on the body at all
        internal bool Tool;             // RightHand: swung and shouldered like any other tool
        internal bool Hip;              // LeftPack: a bundle at the hip, along the belt rather than up past the neck
        internal bool Back;             // BackTool, or a back or a hand-held shield: laid along the body
        internal bool Shield;           // a round, kite, throwing or tower shield rather than the usual flat drop
        internal float Recent;          // the moment it last came down to the ground, or was looked at with it there
        internal float Best;            // and how strongly it stood out on that second: the first to do so holds the honour
        internal int Order;             // its turn on the wall, by that honour strength: earlier is nearer the middle, where it is worth looking at
        internal int Before;            // pieces already laid between it and the middle of the wall, counting across both sides
        internal int Slot;              // the piece in CarriedShapes.Items that already shows it, reused rather than built again
    }

    /// <summary>An oriented box: a centre, three axes and the half extent along each.</summary>
    internal struct CarriedBox
    {
        internal CarriedVec Center;
        internal CarriedVec AxisX;
        internal CarriedVec AxisY;
        internal CarriedVec AxisZ;
        internal CarriedVec Half;

        internal CarriedVec Along(int i) { return i == 0 ? AxisX : (i == 1 ? AxisY : AxisZ); }

        // How far this box reaches from its centre along the given direction.
        internal float Reach(CarriedVec way)
        {
            // Sum of each axis projected onto the direction, scaled by its half extent; this
            // assumes the axes are unit length.
            return Math.Abs(CarriedVec.Dot(AxisX, way)) * Half.X
                 + Math.Abs(CarriedVec.Dot(AxisY, way)) * Half.Y
                 + Math.Abs(CarriedVec.Dot(AxisZ, way)) * Half.Z;
        }

        /// <summary>
        /// Low and High give the box's interval along the direction, as used for separating-axis
        /// overlap tests.
        /// </summary>
        internal float Low(CarriedVec way) { return CarriedVec.Dot(Center, way) - Reach(way); }
        internal float High(CarriedVec way) { return CarriedVec.Dot(Center, way) + Reach(way); }
    }
}
