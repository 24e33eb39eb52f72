// The game's plain stand-in: InstanceRenderer, the component drawing many copies of a mesh (grass clutter).
using System.Collections.Generic;
using UnityEngine;

public partial class InstanceRenderer : MonoBehaviour
{
    public Material m_material;
    public Vector3 m_scale = Vector3.one;
    public List<Vector4> m_instances = new List<Vector4>();

    public void AddInstance(Vector3 pos, Quaternion rot, float scale)
    {
        m_instances.Add(new Vector4(pos.x, pos.y, pos.z, scale));
    }

    public void Clear()
    {
        m_instances.Clear();
    }
}
