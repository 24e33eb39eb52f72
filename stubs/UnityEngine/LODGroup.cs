// The engine's plain stand-in: a level-of-detail group; it holds its levels, size and reference point.
namespace UnityEngine
{
    /// <summary>
    /// Stores its own copies of the levels, and RecalculateBounds derives size and reference point
    /// from all the renderers' joint bounds. ForceLOD only records the index, where Unity switches
    /// the drawn level.
    /// </summary>
    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];

        public bool enabled { get; set; } = true;

        public Vector3 localReferencePoint { get; set; }

        public float size { get; set; } = 1f;

        public int lodCount => _lods.Length;

        internal int forcedLod { get; private set; } = -1;

        public LOD[] GetLODs() => CopyOf(_lods);

        public void SetLODs(LOD[] lods)
        {
            _lods = lods != null ? CopyOf(lods) : new LOD[0];
        }

        public void ForceLOD(int index)
        {
            forcedLod = index;
        }

        public void RecalculateBounds()
        {
            bool any = false;
            Bounds total = default;
            foreach (LOD lod in _lods)
            {
                if (lod.renderers == null)
                {
                    continue;
                }
                foreach (Renderer renderer in lod.renderers)
                {
                    if (renderer == null)
                    {
                        continue;
                    }
                    if (!any)
                    {
                        total = renderer.bounds;
                        any = true;
                    }
                    else
                    {
                        total.Encapsulate(renderer.bounds);
                    }
                }
            }
            if (!any)
            {
                return;
            }
            localReferencePoint = transform.InverseTransformPoint(total.center);
            Vector3 extent = total.size;
            size = Mathf.Max(extent.x, Mathf.Max(extent.y, extent.z));
        }

        private static LOD[] CopyOf(LOD[] lods)
        {
            var copy = new LOD[lods.Length];
            for (int i = 0; i < lods.Length; i++)
            {
                copy[i] = lods[i];
                copy[i].renderers = lods[i].renderers != null ? (Renderer[])lods[i].renderers.Clone() : null;
            }
            return copy;
        }
    }
}
