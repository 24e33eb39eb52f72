// The game's plain stand-in: StaticPhysics, the component that settles world objects (rocks, logs) onto the ground.
using UnityEngine;

public partial class StaticPhysics : MonoBehaviour
{
    public bool m_pushUp = true;
    public bool m_fall = true;
    public bool m_checkSolids;
    public float m_fallCheckRadius;
}
