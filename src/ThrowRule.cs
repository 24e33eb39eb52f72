/*
 * A sealed holder of numeric defaults, flags, text keys and delegate hooks with no behaviour of
 * its own; every field is mutable and is set by whoever builds an instance. The delegates take the
 * game's Character and ItemDrop.ItemData, so per-item logic can be plugged in beside the fixed
 * numbers.
 */
using System;
using System.Reflection.Emit;
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;

namespace CysaRa.Content
{
    internal sealed class ThrowRule
    {
        /// <summary>
        /// Fields without an initializer, such as this one, start at zero or false.
        /// </summary>
        internal float Stamina;
        internal float Range = 24f;
        internal float Speed = 30f;
        internal float BackSpeed = 34f;
        internal float BackShare = 0.6f;
        internal float Radius = 0.45f;
        internal int Fan = 1;
        internal float FanAngle = 12f;
        internal float Seek;
        internal float SeekShare;
        /// <summary>
        /// Refers to another instance of the same type, so rules can chain; it is null unless set.
        /// </summary>
        internal ThrowRule Twin;
        internal float TwinAngle;
        internal bool LeftHand;
        internal bool Hold;
        internal bool Keep;
        internal float Spin;
        internal float Life = 8f;
        internal float Leash = 80f;
        internal float Catch = 1.1f;
        internal float Turn = 900f;
        internal Vector3 LookOffset = Vector3.zero;
        internal Vector3 LookTurn = Vector3.zero;
        internal Color Glow = Color.clear;
        internal float SeekRange = 40f;
        internal string SeekStrike = "";
        internal float MeetAt = 0.5f;
        internal string FlyingKey = "throw_still_flying";
        internal float SplitAngle = 14f;
        /// <summary>
        /// Each hook, like Hits and Made below, defaults to null.
        /// </summary>
        internal Action<HitData> Shape;
        internal Action<Character, ItemDrop.ItemData, Vector3> Crossed;
        internal Func<Character, ItemDrop.ItemData, float> Reach;
        internal Func<Character, ItemDrop.ItemData, bool> Volley;
        internal Func<Character, ItemDrop.ItemData, int> Split;
        internal Action<Character, ItemDrop.ItemData, Character, bool> Struck;
        internal Action<Character, ItemDrop.ItemData> Caught;
        internal EffectList Hits;
        internal GameObject Made;
    }
}
