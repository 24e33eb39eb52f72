// The game's plain stand-in: MagicaCloth2, the cloth component and its colliders (plain components holding their settings).
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    public class MagicaCloth : MonoBehaviour
    {
        public ClothSerializeData SerializeData = new ClothSerializeData();
        public int m_parameterChanges;

        /// <summary>
        /// This stub only counts calls. In MagicaCloth2, this call makes the running cloth take up
        /// its edited serialized settings.
        /// </summary>
        public void SetParameterChange()
        {
            m_parameterChanges++;
        }
    }

    public class ClothSerializeData
    {
        public ColliderCollisionConstraint.SerializeData colliderCollisionConstraint = new ColliderCollisionConstraint.SerializeData();
    }

    public class ColliderCollisionConstraint
    {
        public class SerializeData
        {
            public List<ColliderComponent> colliderList = new List<ColliderComponent>();
        }
    }

    public abstract class ColliderComponent : MonoBehaviour
    {
        public Vector3 size = Vector3.one;
        public Vector3 center;

        public void SetSize(Vector3 newSize)
        {
            size = newSize;
        }
    }

    public class MagicaPlaneCollider : ColliderComponent
    {
    }
}
