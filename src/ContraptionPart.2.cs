using UnityEngine;

namespace CysaRa.Content;

// One holder on a contraption.
internal sealed class ContraptionPart : MonoBehaviour
{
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
