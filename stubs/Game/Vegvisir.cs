// The game's plain stand-in: Vegvisir, a rune stone that marks a boss location on the map (nothing more happens here).
using UnityEngine;

public partial class Vegvisir : MonoBehaviour
{
}
