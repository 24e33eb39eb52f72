using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// How one kind of wild dragon looks: hide and glow colours, how lit and
    /// glossy it is, whether it gives off embers, its bulk, its frame and the
    /// parts added to its body.
    /// </summary>
    internal sealed class DragonStyle
    {
        /// <summary>
        /// The hide colour is what a recoloured Moder is tinted with; its grayscale, not its hue,
        /// decides whether a hide counts as pale.
        /// </summary>
        internal readonly Color Hide;
        internal readonly Color Glow;
        internal readonly float Lit;
        internal readonly float Gloss;
        internal readonly bool Embers;
        internal readonly float Bulk;
        /// <summary>
        /// Every frame value is a ratio to Moder's own, so 1 leaves that length or girth as it is.
        /// </summary>
        internal readonly DragonFrame Frame;

        /// <summary>The parts added to the body.</summary>
        internal readonly DragonPart[] Parts;

        internal DragonStyle(Color hide, Color glow, float lit, float gloss, bool embers, float bulk, DragonFrame frame, DragonPart[] parts)
        {
            Hide = hide;
            Glow = glow;
            Lit = lit;
            Gloss = gloss;
            Embers = embers;
            Bulk = bulk;
            Frame = frame;
            Parts = parts;
        }
    }

    /// <summary>
    /// Lengths and the four section girths of one body, relative to Moder's own.
    /// </summary>
    internal sealed class DragonFrame
    {
        /// <summary>
        /// Like the girths, each of these is a multiple of Moder's own length, with 1 meaning
        /// unchanged.
        /// </summary>
        internal readonly float Neck, Head, Tail, Leg, Wing;
        internal readonly float NeckGirth, Chest, Haunch, TailGirth;

        internal DragonFrame(float neck, float head, float tail, float leg, float wing, float neckGirth, float chest, float haunch, float tailGirth)
        {
            Neck = neck; Head = head; Tail = tail; Leg = leg; Wing = wing;
            NeckGirth = neckGirth; Chest = chest; Haunch = haunch; TailGirth = tailGirth;
        }

        /// <summary>The girth of the section a bone belongs to, or 1 for any other bone.</summary>
        internal float Girth(string bone)
        {
            // Bone names are matched exactly and case-sensitively, as the Moder skeleton names
            // them.
            switch (bone)
            {
                case "Neck": case "Neck2": case "Neck3": return NeckGirth;
                case "Spine1": case "Spine2": case "LeftShoulder": case "RightShoulder": return Chest;
                case "Hips": case "Spine": case "Hips.001": case "LeftUpLeg": case "RightUpLeg": return Haunch;
                case "Hips.002": case "Hips.003": case "Hips.004": case "Hips.005": return TailGirth;
                // Bones outside the four sections, such as the head, wings and lower legs, keep
                // Moder's girth.
                default: return 1f;
            }
        }
    }

    /// <summary>One addition: where it sits, how big and which way it lies.</summary>
    internal sealed class DragonPart
    {
        internal readonly string Source;
        internal readonly DragonPartFit Fit;
        internal readonly string Bone;
        internal readonly float Length;
        /// <summary>
        /// Side is stored as given; nothing here checks its range.
        /// </summary>
        internal readonly int Side;
        internal readonly Color Tint;
        internal readonly float Lit;

        internal DragonPart(string source, DragonPartFit fit, string bone, float length, int side, Color tint, float lit)
        {
            Source = source;
            Fit = fit;
            Bone = bone;
            Length = length;
            Side = side;
            Tint = tint;
            Lit = lit;
        }
    }
}
