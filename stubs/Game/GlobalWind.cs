// The game's plain stand-in: GlobalWind, which turns a particle system with the world's wind (no wind here).
using UnityEngine;

public partial class GlobalWind : MonoBehaviour
{
}
