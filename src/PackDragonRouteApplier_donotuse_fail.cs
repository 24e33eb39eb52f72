/*
 * Declares two plain data holders: PackDragonType, whose five string fields are fixed once by its
 * constructor, and PackDragonFit, a mutable record whose fields any code in the assembly may set
 * and read.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using CysaRa;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class PackDragonType
    {
        internal readonly string Name;
        internal readonly string Back;
        internal readonly string Mouth;
        internal readonly string Neck;
        internal readonly string Tail;

        internal PackDragonType(string name, string back, string mouth, string neck, string tail)
        {
            Name = name;
            Back = back;
            Mouth = mouth;
            Neck = neck;
            Tail = tail;
        }
    }

    /// <summary>
    /// No constructor is declared, so every field starts at its default, null for strings and zero
    /// for numbers, until a caller assigns it.
    /// </summary>
    internal sealed class PackDragonFit
    {
        internal string Key;
        internal string Asset;
        internal string Type;
        internal int Stage;
        internal int Skins;
        internal int Bones;
        internal float ModerLength;
        internal float OwnLength;
        internal float Fit;
        internal int Aliases;
        internal string Why;
    }
}
