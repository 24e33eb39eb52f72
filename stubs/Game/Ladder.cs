// The game's plain stand-in: Ladder, a ladder a character climbs (nothing more happens here).
using UnityEngine;

public partial class Ladder : MonoBehaviour
{
}
