// The game's plain stand-in: Feast, the marker of a feast table piece.
using UnityEngine;

public partial class Feast : MonoBehaviour
{
}
