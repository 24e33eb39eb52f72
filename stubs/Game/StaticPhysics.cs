// The game's plain stand-in: StaticPhysics, the component that settles world objects (rocks, logs) onto the ground.
using UnityEngine;

public partial class StaticPhysics : MonoBehaviour
{
}
