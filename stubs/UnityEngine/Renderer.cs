// The engine's plain stand-in: the base of everything that draws; it holds its materials, property blocks and settings.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] _sharedMaterials = new Material[0];
        private Material[] _instancedMaterials;
        private readonly List<int> _blockIndices = new List<int>();
        private readonly List<MaterialPropertyBlock> _blocks = new List<MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;

        public bool forceRenderingOff { get; set; }

        /// <summary>
        /// Always false in this stub, unlike Unity, where it is true while any camera sees the
        /// renderer.
        /// </summary>
        public bool isVisible => false;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }

        public bool allowOcclusionWhenDynamic { get; set; } = true;

        public int sortingOrder { get; set; }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        /// <summary>
        /// These bounds are an empty box at the transform's position, and setting them does
        /// nothing. In Unity they enclose the drawn geometry, and a set value replaces the computed
        /// bounds.
        /// </summary>
        public virtual Bounds bounds
        {
            get => new Bounds(transform.position, Vector3.zero);
            set
            {
            }
        }

        public Material sharedMaterial
        {
            get => _sharedMaterials.Length > 0 ? _sharedMaterials[0] : null;
            set
            {
                if (_sharedMaterials.Length == 0)
                {
                    _sharedMaterials = new Material[1];
                }
                else
                {
                    _sharedMaterials = (Material[])_sharedMaterials.Clone();
                }
                _sharedMaterials[0] = value;
                _instancedMaterials = null;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_sharedMaterials.Clone();
            set
            {
                _sharedMaterials = value != null ? (Material[])value.Clone() : new Material[0];
                _instancedMaterials = null;
            }
        }

        public Material material
        {
            get
            {
                Material[] instances = materials;
                return instances.Length > 0 ? instances[0] : null;
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                if (_instancedMaterials == null || _instancedMaterials.Length != _sharedMaterials.Length)
                {
                    _instancedMaterials = new Material[_sharedMaterials.Length];
                    for (int i = 0; i < _sharedMaterials.Length; i++)
                    {
                        Material shared = _sharedMaterials[i];
                        _instancedMaterials[i] = shared == null ? null : Object.Instantiate(shared);
                        if (_instancedMaterials[i] != null)
                        {
                            _instancedMaterials[i].name = shared.name + " (Instance)";
                        }
                    }
                    _sharedMaterials = (Material[])_instancedMaterials.Clone();
                }
                return (Material[])_instancedMaterials.Clone();
            }
            set
            {
                sharedMaterials = value;
                _instancedMaterials = value != null ? (Material[])value.Clone() : null;
            }
        }

        public bool HasPropertyBlock() => _blocks.Count > 0;

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
            {
                return;
            }
            properties.Clear();
            int at = _blockIndices.IndexOf(materialIndex);
            if (at >= 0)
            {
                properties.CopyFrom(_blocks[at]);
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            int at = _blockIndices.IndexOf(materialIndex);
            if (at >= 0)
            {
                _blockIndices.RemoveAt(at);
                _blocks.RemoveAt(at);
            }
            if (properties == null || properties.isEmpty)
            {
                return;
            }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            _blockIndices.Add(materialIndex);
            _blocks.Add(copy);
        }

        internal static Bounds TransformBounds(Bounds local, Matrix4x4 matrix)
        {
            Vector3 center = matrix.MultiplyPoint3x4(local.center);
            Vector3 extents = local.extents;
            Vector3 axisX = matrix.MultiplyVector(new Vector3(extents.x, 0f, 0f));
            Vector3 axisY = matrix.MultiplyVector(new Vector3(0f, extents.y, 0f));
            Vector3 axisZ = matrix.MultiplyVector(new Vector3(0f, 0f, extents.z));
            var worldExtents = new Vector3(
                Mathf.Abs(axisX.x) + Mathf.Abs(axisY.x) + Mathf.Abs(axisZ.x),
                Mathf.Abs(axisX.y) + Mathf.Abs(axisY.y) + Mathf.Abs(axisZ.y),
                Mathf.Abs(axisX.z) + Mathf.Abs(axisY.z) + Mathf.Abs(axisZ.z));
            return new Bounds(center, worldExtents * 2f);
        }
    }

    public enum MotionVectorGenerationMode
    {
        Camera,
        Object,
        ForceNoMotion
    }
}
