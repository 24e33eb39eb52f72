// The game's plain stand-in: SnapToGround, which puts its object on the ground (ZoneSystem's ground height) plus m_offset.
using UnityEngine;

public partial class SnapToGround : MonoBehaviour
{
    public float m_offset;

    public void Awake()
    {
        if (ZoneSystem.instance == null)
        {
            return;
        }
        Vector3 position = transform.position;
        position.y = ZoneSystem.instance.GetGroundHeight(position) + m_offset;
        transform.position = position;
    }
}
