/*
 * Holds the riding state of one tamed creature as plain fields. These are references to its
 * Tameable, saddle, character, network view and MountKind, the movement and jump values tied to
 * it, and measured size, seat, bone and visual data. Several boolean fields (Measured,
 * StarsSought, SaddleKnown, BonesSought, HeadSought) sit beside the values they describe.
 */
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace CysaRa.Content
{
    // The riding state of one tamed creature.
    internal sealed class Rideable
    {
        internal Tameable Tame;
        internal Sadle Saddle;
        internal Character Body;
        internal ZNetView View;
        internal MountKind Kind;
        /// <summary>
        /// The movement and jump fields below are plain copies with no link back to the body;
        /// changing one here alters nothing by itself.
        /// </summary>
        internal float BaseStamina;
        internal float Speed, RunSpeed, TurnSpeed, RunTurnSpeed;
        internal float JumpForce, JumpForward;
        internal bool Tuned;
        internal bool Mine;
        internal int Id;
        internal bool Measured;
        internal Vector3 RootScale;
        internal float Radius;
        internal float Height;
        internal Vector3 Center;
        internal float SwimDepth;
        internal float UseRange;
        internal Vector3 Detach;
        internal LevelEffects Stars;
        internal bool StarsSought;
        internal bool SaddleKnown;
        internal Vector3 SaddleHome;
        internal bool BonesSought;
        internal Transform BackLow, BackHigh, HeadBone;
        internal bool SeatFollowing;
        internal Vector3 SeatAt;
        internal Renderer[] Hidden;
        internal Transform SaddleLook;
        internal GameObject Hit, HeadHover;
        internal bool HeadSought;
        internal GameObject Barding;
        internal int BardingWorn;
        internal float Flee;
        internal float NextBite;
        /// <summary>
        /// Size and StarBase default to 1 and SaddleSize to one on every axis, so any scaling that
        /// uses them does nothing until they are set.
        /// </summary>
        internal float Size = 1f, StarBase = 1f;
        internal Vector3 SaddleSize = Vector3.one;
        internal bool Guarding;
        /// <summary>
        /// A time value paired with Guarding; this class itself never reads or compares it.
        /// </summary>
        internal float GuardUntil;
    }
}
