/*
 * Holds per-part data with no behaviour of its own; the shown code reads Kind, where 22 marks a
 * construct head.
 */
using UnityEngine;

namespace CysaRa.Content;

internal sealed class ContraptionPart : MonoBehaviour
{
    internal int Index;
    internal int Kind;
    internal float Mass;
    internal float Density;
    internal float Height;
    internal Light Glow;
    internal Light Lamp;
    internal LineRenderer Line;

    internal bool Merged;

    internal bool Grounded;

    internal RuneAnimPart Anim;
}
