// The game's plain stand-in: Vine, a grown vine piece (nothing more happens here).
using UnityEngine;

public partial class Vine : MonoBehaviour
{
}
