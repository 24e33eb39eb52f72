// The game's plain stand-in: EffectList.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class EffectList
{
    public bool HasEffects()
    {
        foreach (EffectList.EffectData effect in m_effectPrefabs)
        {
            if (effect != null && effect.m_enabled && effect.m_prefab != null)
            {
                return true;
            }
        }

        return false;
    }

    // Instantiates each enabled effect prefab at the point (under the parent when it attaches).
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID attachedTo = default)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectList.EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant))
            {
                continue;
            }

            // scale, attachedTo and each entry's m_randomRotation, m_scale, m_childTransform,
            // m_follow and inherit flags are ignored here, while the game's list uses them to
            // rotate, scale and place each effect.
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null)
            {
                instance.transform.SetParent(baseParent, true);
            }

            made.Add(instance);
        }

        return made.ToArray();
    }

    public EffectList.EffectData[] m_effectPrefabs = new EffectList.EffectData[0];

    [Serializable]
    public partial class EffectData
    {
        public bool m_attach;
        public string m_childTransform = "";
        public bool m_enabled;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public GameObject m_prefab;
        public bool m_randomRotation;
        public bool m_scale;
        public int m_variant;
    }
}
