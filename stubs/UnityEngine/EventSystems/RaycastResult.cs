// The engine's plain stand-in: a UI raycast result.
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}
