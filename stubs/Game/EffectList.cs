// The game's plain stand-in: EffectList.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EffectList
{
    public bool HasEffects()
    {
        return default;
    }
    public GameObject[] Create(Vector3 position, Quaternion rotation, Transform transform = null, float arg3 = 0, int arg4 = 0, ZDOID arg5 = default)
    {
        return default;
    }
    public EffectList.EffectData[] m_effectPrefabs = new EffectList.EffectData[0];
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
