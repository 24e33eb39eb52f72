using UnityEngine;

namespace CysaRa.Content;

// One holder on a contraption.
internal sealed class ContraptionPart : MonoBehaviour
{
    // The kinds of the moving parts, as Contraptions' part table numbers them.
    internal const int Wheel = 3;
    internal const int Steer = 10;
    internal const int Hover = 11;
    internal const int Level = 12;
    internal const int Follow = 13;
    internal const int Sled = 14;
    internal const int WheelSled = 15;

    internal int Index;
    /// <summary>
    /// Kind 22 marks a construct head holder, checked by ConstructHead and ConstructHold.
    /// </summary>
    internal int Kind;
    internal float Mass;
    internal float Density;
    internal float Height;

    internal Light Glow;
    internal Light Lamp;
    internal LineRenderer Line;

    internal bool Merged;

    // A loose holder resting on the ground rather than hanging off a post.
    internal bool Grounded;

    internal RuneAnimPart Anim;
}
