// The game's plain stand-in: Demister, the light that clears the mist around it (nothing more happens here).
using UnityEngine;

public partial class Demister : MonoBehaviour
{
}
