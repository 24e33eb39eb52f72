// The game's plain stand-in: CamShaker, a camera shake an effect carries (no camera moves here).
using UnityEngine;

public partial class CamShaker : MonoBehaviour
{
    public float m_strength = 1f;
}
