// The game's plain stand-in: FootStepCollider, a collider that names the ground material footsteps on it sound of.
using UnityEngine;

public partial class FootStepCollider : MonoBehaviour
{
    public FootStep.GroundMaterial m_material;
}
