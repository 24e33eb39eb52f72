/*
 * Describes one kind of rideable creature as a bag of mutable fields with no behaviour of its own.
 * Several fields carry defaults (a scale, size and tint of one, a use range of 5, a back share of
 * one half, tier and station level 1), so a kind only needs to set what differs.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The settings of one kind of rideable creature.
    /// </summary>
    internal sealed class MountKind
    {
        internal string Creature;
        internal string Saddle;
        /// <summary>
        /// MountReach.Ready refuses to mount any creature whose kind does not have this set, even
        /// when it is tamed and saddled.
        /// </summary>
        internal bool Grafted;
        internal string NameKey;
        internal string DescKey;
        internal string Station;
        internal RequirementConfig[] Recipe;
        /// <summary>
        /// Defaults to the asksvin saddle name and attach animation below, so a kind that sets
        /// neither shares both.
        /// </summary>
        internal string BaseSaddle = "SaddleAsksvin";
        internal int StationLevel = 1;
        internal int MaxTier = 1;
        internal float Scale = 1f;
        internal float UseRange = 5f;
        internal string Animation = "attach_asksvin";
        internal Color Tint = Color.white;
        internal float Size = 1;
        internal float Grown = 1;
        internal float Tallest = 1;
        internal float BackShare = 0.5f;
        internal string SeatBone;
        internal float Base;
        internal float Seat;
        internal float Forward;
        internal float Walk;
        internal float Run;
        internal float Turn;
        internal float RunTurn;
        internal float Stamina;
        internal float RunDrain;
        internal float SwimDrain;
        internal float Regen;
        internal float RegenHungry;
        internal float Jump;
        internal float JumpCost;
        internal float Carry;
        internal bool Pulls;
        internal Vector3 Hitch;
        internal ItemDrop Item; internal GameObject Look;
        internal bool Sized; internal float Top; internal float Middle; internal float Bulk;
        /// <summary>
        /// A delegate rather than a stored flag, so its answer is computed anew on each call.
        /// </summary>
        internal Func<bool> Gate;
        internal Vector3 Box;
        internal bool OffSide;
        internal bool Fitted;
        internal bool Heavy;
        internal float LookLow; internal float LookHigh;
        internal bool LiveSeat;
        internal string BackBone;
        internal string HeadBone;
        internal float SpineSpan; internal float BackLift; internal float HeadRoom;
        internal string[] HideWhileRiding;
        internal Recipe Crafted;
    }
}
